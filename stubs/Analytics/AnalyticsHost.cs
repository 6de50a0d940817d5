// Analytics service stand-in: HttpListener on 127.0.0.1; each POSTed report (a JSON object) is written to a file in a
// folder and answered "true"; a body that is not a JSON object is answered "false". Usage: mono AnalyticsHost.exe <port> <dir>
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace AnalyticsHost
{
    public class AnalyticsHost : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private string _dir;

        public static void Main(string[] args)
        {
            new AnalyticsHost().Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("analytics stand-in on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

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
                    bool kept = false;
                    if (c.Request.HttpMethod == "POST")
                        using (StreamReader body = new StreamReader(c.Request.InputStream))
                        {
                            string report = body.ReadToEnd();
                            try { JObject.Parse(report); kept = true; } catch (Exception) { }
                            if (kept) File.WriteAllText(Path.Combine(_dir, "report-" + Guid.NewGuid() + ".json"), report);
                        }
                    byte[] answer = Encoding.UTF8.GetBytes(kept ? "true" : "false");
                    c.Response.OutputStream.Write(answer, 0, answer.Length);
                    c.Response.Close();
                }
            }
            catch (Exception) { }
        }
    }
}
