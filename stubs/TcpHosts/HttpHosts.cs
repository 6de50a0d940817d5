// Stand-ins for the HTTP services, each an HttpListener on 127.0.0.1 keeping every accepted POST body as a file in a folder:
// MailHost is the SendGrid mail API (POST /v3/mail/send, answered 202); AnalyticsHost is the analytics service (a JSON
// report object, answered "true"; any other body is answered "false").
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace TcpHosts
{
    public abstract class HttpHost : IDisposable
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

        protected abstract void Handle(HttpListenerContext c, string body);

        protected void Keep(string kind, string body) => File.WriteAllText(Path.Combine(_dir, kind + "-" + Guid.NewGuid() + ".json"), body);

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext c = _listener.GetContext();
                    using (StreamReader body = new StreamReader(c.Request.InputStream))
                        Handle(c, c.Request.HttpMethod == "POST" ? body.ReadToEnd() : null);
                    c.Response.Close();
                }
            }
            catch (Exception) { }
        }
    }

    public class MailHost : HttpHost
    {
        protected override void Handle(HttpListenerContext c, string body)
        {
            bool send = body != null && c.Request.Url.AbsolutePath == "/v3/mail/send";
            if (send) Keep("mail", body);
            c.Response.StatusCode = send ? 202 : 404;
        }
    }

    public class AnalyticsHost : HttpHost
    {
        protected override void Handle(HttpListenerContext c, string body)
        {
            bool kept = false;
            try { JObject.Parse(body); kept = true; } catch (Exception) { }
            if (kept) Keep("report", body);
            byte[] answer = Encoding.UTF8.GetBytes(kept ? "true" : "false");
            c.Response.OutputStream.Write(answer, 0, answer.Length);
        }
    }
}
