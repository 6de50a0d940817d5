// Stand-in for the SendGrid mail API: HttpListener on 127.0.0.1 taking POST /v3/mail/send,
// writing each mail (its JSON body) to a file in a folder and answering 202 Accepted.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace TcpHosts
{
    public class MailHost : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private string _dir;

        public void Start(int port, string dir)
        {
            _dir = Directory.CreateDirectory(dir).FullName;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() => _listener.Close();

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext c = _listener.GetContext();
                    bool send = c.Request.HttpMethod == "POST" && c.Request.Url.AbsolutePath == "/v3/mail/send";
                    if (send)
                        using (StreamReader body = new StreamReader(c.Request.InputStream))
                            File.WriteAllText(Path.Combine(_dir, "mail-" + Guid.NewGuid() + ".json"), body.ReadToEnd());
                    c.Response.StatusCode = send ? 202 : 404;
                    c.Response.Close();
                }
            }
            catch (Exception) { }
        }
    }
}
