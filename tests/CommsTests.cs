/*
 * Exercises the TCP Client and Server in each framing mode, retrying a connect after a failure,
 * restarting a server whose listener could not bind, and the websocket relay. FreePort and WaitFor
 * are shared helpers that other test classes also call. Each TCP test gets its own port, wires
 * event handlers that copy queued messages into concurrent queues, and polls until those queues
 * fill. Cleanup in finally blocks makes sure a failed assertion still tears down both ends.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TCPIP.Comms;
using Xunit;

namespace Backend.Tests
{
    public class CommsTests
    {
        /// <summary>
        /// Binding to port 0 makes the OS pick an unused port; the listener is stopped straight
        /// away, so only the number is returned.
        /// </summary>
        internal static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Polls every 20 ms until the condition holds or the deadline passes. The final Assert
        /// evaluates the condition once more, so a condition with side effects, like the connect
        /// attempt below, runs one extra time.
        /// </summary>
        internal static void WaitFor(Func<bool> condition, int ms = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!condition() && DateTime.Now < end) Thread.Sleep(20);
            Assert.True(condition(), "timed out");
        }

        /// <summary>
        /// RAW passes bytes through as one message. STXETX drops the XML declaration before the
        /// first STX and keeps each frame with its markers. In RN, a lone \r ends a message, so
        /// "\r\r" yields an empty one, while \r\n counts as a single terminator.
        /// </summary>
        [Theory]
        [InlineData("RAW", "\u0002A\u0003\u0002B", new[] { "\u0002A\u0003\u0002B" })]
        [InlineData("STXETX", "<?xml version=\"1.0\" encoding=\"utf-16\"?>\u0002A\u0003\u0002B\u0003", new[] { "\u0002A\u0003", "\u0002B\u0003" })]
        [InlineData("RN", "one\r\rtwo\r", new[] { "one", "", "two" })]
        [InlineData("RN", "one\r\ntwo\r\n", new[] { "one", "two" })]
        public void ClientAndServer_ExchangeMessages_WithEachFraming(string processType, string sent, string[] expected)
        {
            int port = FreePort();
            Server server = new Server("test", "127.0.0.1", port, 5000, false, "1");
            ConcurrentQueue<string> atServer = new ConcurrentQueue<string>();
            server.OnTCIPIPServerEvent += (s, c, e) =>
            {
                // Framing is set on each server-side client object when it connects, before any
                // data arrives.
                if (e == ServerEventType.ClientConnected) c.m_ProcessType = processType;
                // One receive event can carry several parsed messages, so the queue is drained
                // fully each time.
                if (e == ServerEventType.ReceiveFromClient) while (c.m_inMessages.Count > 0) atServer.Enqueue(c.m_inMessages.Dequeue());
            };
            server.Start();
            Client client = new Client("127.0.0.1", port, 5000, false) { m_ProcessType = processType };
            ConcurrentQueue<string> atClient = new ConcurrentQueue<string>();
            bool connected = false;
            client.OnTCIPIPClientEvent += (c, type, count, message) =>
            {
                if (type == ClientEventType.Connected) connected = true;
                if (type == ClientEventType.Received) while (c.m_inMessages.Count > 0) atClient.Enqueue(c.m_inMessages.Dequeue());
            };
            try
            {
                // The server binds on its own thread, so connecting is retried until it listens.
                WaitFor(() => { client.BeginConnect(); Thread.Sleep(50); return connected && server.m_connectedClients.Count == 1; });
                client.BeginSend(sent);
                WaitFor(() => atServer.Count >= expected.Length);
                Assert.Equal(expected, atServer.ToArray());

                // The same payload goes back through the server, so the client-side parser is
                // checked against the same expected split.
                server.BaseBroadcast(sent);
                WaitFor(() => atClient.Count >= expected.Length);
                Assert.Equal(expected, atClient.ToArray());
            }
            finally
            {
                client.Disconnect();
                server.Destroy();
                server.Stop();
            }
        }

        [Fact]
        public void Client_ConnectThatFailsBeforeItStarts_CanBeTriedAgain()
        {
            // 70000 is above the 65535 TCP port limit, so the connect fails before any socket work
            // starts. The assertion checks the connecting flag was reset, so a later BeginConnect
            // is not blocked.
            Client client = new Client("127.0.0.1", 70000, 5000, false);
            client.OnTCIPIPClientEvent += (c, type, count, message) => { };
            client.BeginConnect();
            Assert.False(client.m_socketConnecting);
        }

        [Fact]
        public void Server_WhoseListenerFailed_IsStartedAgainByTheReconnectTimer()
        {
            // A listener already holding the port makes the server's bind fail, which it reports
            // as ServerStoped.
            TcpListener busy = new TcpListener(IPAddress.Loopback, 0);
            busy.Start();
            int port = ((IPEndPoint)busy.LocalEndpoint).Port;
            Server server = new Server("test", "127.0.0.1", port, 5000, false, "1");
            bool stopped = false;
            server.OnTCIPIPServerEvent += (s, c, e) => stopped |= e == ServerEventType.ServerStoped;
            try
            {
                server.Start();
                WaitFor(() => stopped);
                busy.Stop();
                // Connects succeed only once the server's own timer has started its listener
                // again, now that the port is free. The timeout is longer to allow for that timer.
                WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }, 15000);
            }
            finally
            {
                server.Destroy();
                server.Stop();
            }
        }

        [Fact]
        public void WebsocketServer_RelaysMessagesBetweenClients()
        {
            int port = FreePort();
            new WebsocketLayer.Server(port).Start();
            using (ClientWebSocket a = new ClientWebSocket())
            using (ClientWebSocket b = new ClientWebSocket())
            {
                Uri uri = new Uri("ws://127.0.0.1:" + port);
                a.ConnectAsync(uri, CancellationToken.None).Wait();
                // Each websocket client first receives a message containing "SESSION" before
                // anything else.
                Assert.Contains("\"SESSION\"", Receive(a));
                b.ConnectAsync(uri, CancellationToken.None).Wait();
                Assert.Contains("\"SESSION\"", Receive(b));

                string message = "{\"kiosk\":1}";
                a.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                // The message from a reaches b and is also echoed back to a.
                Assert.Equal(message, Receive(b));
                Assert.Equal(message, Receive(a));
            }
        }

        /// <summary>
        /// Returns only what a single receive call delivers, up to 4096 bytes, and fails if nothing
        /// arrives within 5 seconds.
        /// </summary>
        private static string Receive(ClientWebSocket socket)
        {
            byte[] buffer = new byte[4096];
            Task<WebSocketReceiveResult> result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
            Assert.True(result.Wait(5000));
            return Encoding.UTF8.GetString(buffer, 0, result.Result.Count);
        }
    }
}
