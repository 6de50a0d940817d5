// Stand-ins for the TCP hosts: a listener on 127.0.0.1 that answers each whole request it reads.
// RngHost: TICKET/VIDEO/POKER requests, "value|Ed" replies (-1 when the range can't be drawn).
// DirngHost: STX/ETX KEY="value" frames, REGISTERRNG, GETRNGNUMBERS, DEREGISTERRNG with STATUS and NUMBERS.
// LicenceHost: answers every licence request with VALUE="false"; it always refuses.
// EdrawHost: the Edraw/CIS display, logs every STX/ETX frame and answers nothing.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TcpHosts
{
    public abstract class TcpHost : IDisposable
    {
        private TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly Random _random = new Random();

        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_clients) _clients.ForEach(c => c.Close());
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    lock (_clients) _clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { }
        }

        private void Serve(TcpClient client)
        {
            StringBuilder buffer = new StringBuilder();
            byte[] bytes = new byte[4096];
            try
            {
                NetworkStream stream = client.GetStream();
                int n;
                while ((n = stream.Read(bytes, 0, bytes.Length)) > 0)
                {
                    buffer.Append(Encoding.UTF8.GetString(bytes, 0, n));
                    for (string request = Next(buffer); request != null; request = Next(buffer))
                    {
                        string reply = Answer(request);
                        if (reply == null) continue;
                        byte[] data = Encoding.UTF8.GetBytes(reply);
                        stream.Write(data, 0, data.Length);
                    }
                }
            }
            catch (Exception) { }
            client.Close();
        }

        protected virtual string End => "\u0003";

        private string Next(StringBuilder buffer)
        {
            string text = buffer.ToString();
            int i = text.IndexOf(End);
            if (i < 0) return null;
            buffer.Remove(0, i + End.Length);
            return text.Substring(0, i + End.Length);
        }

        protected abstract string Answer(string request);

        protected static Dictionary<string, string> Pairs(string frame)
        {
            Dictionary<string, string> pairs = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(frame, "\"?(\\w+)\"?=\"([^\"]*)\"")) pairs[m.Groups[1].Value] = m.Groups[2].Value;
            return pairs;
        }

        /// <summary>count numbers in min..max (both included), all different unless replace; null if impossible.</summary>
        protected List<int> Draw(int min, int max, int count, bool replace)
        {
            if (min > max || !replace && count > max - min + 1L) return null;
            List<int> drawn = new List<int>();
            lock (_random)
                while (drawn.Count < count)
                {
                    int n = _random.Next(min, max + 1);
                    if (replace || !drawn.Contains(n)) drawn.Add(n);
                }
            return drawn;
        }
    }

    public class RngHost : TcpHost
    {
        protected override string End => "|Ed";

        protected override string Answer(string request)
        {
            string[] f = request.Split('|');
            List<int> drawn = f[0] == "POKER" ? Draw(int.Parse(f[1]), int.Parse(f[2]), int.Parse(f[3]), f[4] == "1")
                : Draw(int.Parse(f[1]), int.Parse(f[2]), 1, true);
            return (drawn == null ? "-1" : string.Join(",", drawn)) + "|Ed";
        }
    }

    public class DirngHost : TcpHost
    {
        private readonly Dictionary<string, int[]> _ranges = new Dictionary<string, int[]>();

        protected override string Answer(string frame)
        {
            Dictionary<string, string> p = Pairs(frame);
            string name = p["RNGNAME"], numbers = null;
            bool ok = false;
            lock (_ranges)
                switch (p["EXC"])
                {
                    case "REGISTERRNG":
                        Match r = Regex.Match(p["RANGE"], "^(-?\\d+)-(-?\\d+)$");
                        int min = int.Parse(r.Groups[1].Value), max = int.Parse(r.Groups[2].Value);
                        if (ok = min <= max) _ranges[name] = new[] { min, max };
                        break;
                    case "GETRNGNUMBERS":
                        List<int> drawn = _ranges.TryGetValue(name, out int[] range)
                            ? Draw(range[0], range[1], int.Parse(p["QUANTITY"]), p["REPLACEMENT"] == "true") : null;
                        if (ok = drawn != null) numbers = string.Join(",", drawn);
                        break;
                    case "DEREGISTERRNG":
                        ok = _ranges.Remove(name);
                        break;
                }
            return "\u0002SRC=\"DRRNG\" DST=\"" + p["SRC"] + "\" EXC=\"" + p["EXC"] + "\" RNGNAME=\"" + name + "\" STATUS=\""
                + (ok ? "OK" : "ERROR") + "\"" + (numbers == null ? "" : " NUMBERS=\"" + numbers + "\"") + "\u0003";
        }
    }

    public class LicenceHost : TcpHost
    {
        protected override string Answer(string frame)
        {
            Dictionary<string, string> p = Pairs(frame);
            return "\u0002EXC=\"" + p["EXC"] + "\" COMMAND=\"" + p["COMMAND"] + "\" VALUE=\"false\"\u0003";
        }
    }

    public class EdrawHost : TcpHost
    {
        public readonly ConcurrentQueue<string> Frames = new ConcurrentQueue<string>();

        protected override string Answer(string frame)
        {
            Frames.Enqueue(frame);
            Console.WriteLine("[edraw] " + frame.Replace("\u0002", "<STX>").Replace("\u0003", "<ETX>"));
            return null;
        }
    }
}
