// Starts one stand-in host on 127.0.0.1: TcpHosts rng|dirng|licence|edraw <port>, or TcpHosts mail|analytics <port> <dir>.
using System;
using System.Threading;

namespace TcpHosts
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[1]);
            if (args[0] == "mail" || args[0] == "analytics") (args[0] == "mail" ? new MailHost() : (HttpHost)new AnalyticsHost()).Start(port, args[2]);
            else
            {
                TcpHost host = args[0] == "rng" ? new RngHost() : args[0] == "dirng" ? new DirngHost()
                    : args[0] == "licence" ? new LicenceHost() : args[0] == "edraw" ? (TcpHost)new EdrawHost()
                    : throw new ArgumentException("kind: rng, dirng, licence, edraw, mail or analytics");
                host.Start(port);
            }
            Console.WriteLine(args[0] + " stand-in on 127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
