/*
 * Hosts a Fleck WebSocket server that keeps a shared list of open connections and relays each
 * non-empty text message to every available connection, including the sender. When a socket opens,
 * it is recorded with its client IP and sent a JSON object whose SESSION is its connection id.
 * When it closes, the entry with that id is removed. Start must be called after construction, and
 * every read or write of the list happens under a lock on the list itself.
 */
using Fleck;
using Newtonsoft.Json;
using System.Collections.Generic;
using WebsocketLayer.DTO;

namespace WebsocketLayer
{
    public class Server
    {
        /// ---------------------------------------------------------------
        /// <summary>
        /// Members.
        /// </summary>
        /// ---------------------------------------------------------------
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private int m_port;
        private WebSocketServer m_server;
        /// <summary>
        /// Static, so it is shared by all Server instances, and each constructor call replaces it
        /// with a new empty list.
        /// </summary>
        private static List<ConnectionDetail> _connections;

        /// <summary>
        /// With no argument the server listens on 9612.
        /// </summary>
        public Server(int port = 9612)
        {
            m_port = port;
            _connections = new List<ConnectionDetail>();
        }

        public void Start()
        {
            m_server = new WebSocketServer("ws://0.0.0.0:" + m_port);
            m_server.RestartAfterListenError = true;
            m_server.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    log.Info("New socket connection : " + socket.ConnectionInfo.ClientIpAddress + " UID : " + socket.ConnectionInfo.Id);
                    lock (_connections)
                    {
                        _connections.Add(new ConnectionDetail()
                        {
                            PUBLIC_IP = socket.ConnectionInfo.ClientIpAddress,
                            Socket = socket
                        });
                        log.Info("Connection Added");

                        // The client learns its connection id, which is the same key OnClose uses
                        // to find its entry.
                        SocketConnectionDTO model = new SocketConnectionDTO()
                        {
                            SESSION = socket.ConnectionInfo.Id
                        };
                        string json = JsonConvert.SerializeObject(model);
                        socket.Send(json);
                    }
                };
                socket.OnClose = () =>
                {
                    lock (_connections)
                    {
                        if (_connections != null)
                        {
                            // Scans backwards and stops at the first match, so at most one entry
                            // per id is removed.
                            for (int i = _connections.Count - 1; i >= 0; i--)
                            {
                                if(_connections[i].Socket.ConnectionInfo.Id == socket.ConnectionInfo.Id)
                                {
                                    _connections.RemoveAt(i);
                                    break;
                                }
                            }
                        }

                        log.Info("Socket connection closed : " + socket.ConnectionInfo.Id);                    
                    }
                };
                socket.OnMessage = message =>
                {
                    // Null or empty messages are logged and dropped, never relayed.
                    if(string.IsNullOrEmpty(message))
                    {
                        log.Info("EMPTY MESSAGE Receieved: " + message);
                        return;
                    }
                    log.Info("Message Receieved: " + message);
                    // A message that fails to parse as MessageDTO is only logged, and it is still
                    // relayed below.
                    try
                    {
                        MessageDTO decodedMessage = JsonConvert.DeserializeObject<MessageDTO>(message);

                    }
                    catch (System.Exception er)
                    {
                        log.Warn("Websocket Message Error", er);
                    }


                    lock (_connections)
                    {
                        // The raw text is forwarded unchanged, skipping sockets whose IsAvailable
                        // is false.
                        foreach (var conn in _connections)
                        {
                            if (conn.Socket.IsAvailable)
                            {
                                conn.Socket.Send(message);
                            }
                        }
                    }
                };
            });
        }
    }
}
