// Stand-in for the Fleck websocket server package (not served here): only the members
// WebsocketLayer.Server uses, with the RFC 6455 handshake and text framing over TcpListener.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck
{
    public interface IWebSocketConnectionInfo
    {
        string ClientIpAddress { get; }
        Guid Id { get; }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        bool IsAvailable { get; }
        Task Send(string message);
    }

    public class WebSocketServer : IDisposable
    {
        private readonly TcpListener _listener;
        public bool RestartAfterListenError { get; set; }

        public WebSocketServer(string location)
        {
            Uri uri = new Uri(location);
            _listener = new TcpListener(IPAddress.Parse(uri.Host), uri.Port);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = _listener.AcceptTcpClient(); }
                    catch (Exception) { if (RestartAfterListenError) continue; return; }
                    WebSocketConnection conn = new WebSocketConnection(client);
                    config(conn);
                    new Thread(conn.Run) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            RestartAfterListenError = false;
            _listener.Stop();
        }
    }

    internal class WebSocketConnection : IWebSocketConnection, IWebSocketConnectionInfo
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private bool _open;

        public WebSocketConnection(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
            ClientIpAddress = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
            Id = Guid.NewGuid();
            OnOpen = () => { };
            OnClose = () => { };
            OnMessage = m => { };
        }

        public Action OnOpen { get; set; }
        public Action OnClose { get; set; }
        public Action<string> OnMessage { get; set; }
        public IWebSocketConnectionInfo ConnectionInfo { get { return this; } }
        public string ClientIpAddress { get; private set; }
        public Guid Id { get; private set; }
        public bool IsAvailable { get { return _open && _client.Connected; } }

        public void Run()
        {
            try
            {
                string request = ReadHeaders();
                string key = null;
                foreach (string line in request.Split(new[] { "\r\n" }, StringSplitOptions.None))
                    if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                        key = line.Substring(18).Trim();
                // The version header and any requested subprotocols are neither checked nor
                // negotiated, while Fleck rejects versions it does not support and picks a
                // subprotocol from SupportedSubProtocols.
                if (key == null) { _client.Close(); return; }
                string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(
                    Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\n" +
                    "Connection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                _stream.Write(reply, 0, reply.Length);
                _open = true;
                OnOpen();
                MemoryStream message = new MemoryStream();
                while (true)
                {
                    byte[] head = ReadExact(2);
                    int opcode = head[0] & 0x0f;
                    long length = head[1] & 0x7f;
                    if (length == 126) { byte[] b = ReadExact(2); length = (b[0] << 8) | b[1]; }
                    else if (length == 127) { byte[] b = ReadExact(8); length = 0; foreach (byte x in b) length = (length << 8) | x; }
                    byte[] mask = (head[1] & 0x80) != 0 ? ReadExact(4) : null;
                    byte[] payload = ReadExact((int)length);
                    if (mask != null)
                        for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
                    if (opcode == 8) { SendFrame(8, payload); break; }
                    if (opcode == 9) { SendFrame(10, payload); continue; }
                    if (opcode == 10) continue;
                    message.Write(payload, 0, payload.Length);
                    if ((head[0] & 0x80) != 0)
                    {
                        // Binary messages (opcode 2) are read and then dropped without notice,
                        // while Fleck hands them to the connection's OnBinary handler.
                        if (opcode == 1 || opcode == 0) OnMessage(Encoding.UTF8.GetString(message.ToArray()));
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception) { }
            // A handshake, framing or socket failure ends in the empty catch and only closes the
            // connection, while Fleck also reports it through OnError.
            bool wasOpen = _open;
            _open = false;
            _client.Close();
            if (wasOpen) OnClose();
        }

        public Task Send(string message)
        {
            return Task.Run(() => { if (IsAvailable) SendFrame(1, Encoding.UTF8.GetBytes(message)); });
        }

        private void SendFrame(int opcode, byte[] payload)
        {
            MemoryStream frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | opcode));
            if (payload.Length < 126) frame.WriteByte((byte)payload.Length);
            else if (payload.Length < 65536) { frame.WriteByte(126); frame.WriteByte((byte)(payload.Length >> 8)); frame.WriteByte((byte)payload.Length); }
            else { frame.WriteByte(127); for (int i = 7; i >= 0; i--) frame.WriteByte((byte)((long)payload.Length >> (8 * i))); }
            frame.Write(payload, 0, payload.Length);
            lock (_stream) _stream.Write(frame.ToArray(), 0, (int)frame.Length);
        }

        private string ReadHeaders()
        {
            StringBuilder sb = new StringBuilder();
            while (!sb.ToString().EndsWith("\r\n\r\n"))
            {
                int b = _stream.ReadByte();
                if (b < 0) throw new IOException("closed");
                sb.Append((char)b);
            }
            return sb.ToString();
        }

        private byte[] ReadExact(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = _stream.Read(buffer, read, count - read);
                if (n <= 0) throw new IOException("closed");
                read += n;
            }
            return buffer;
        }
    }
}
