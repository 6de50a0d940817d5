/*
 * Data shapes: a public IP paired with its Fleck socket, a session Guid, and an empty message
 * type.
 */
using Fleck;
using System;

namespace WebsocketLayer.DTO
{
    public class ConnectionDetail
    {
        public string PUBLIC_IP { get; set; }
        public IWebSocketConnection Socket { get; set; }
    }

    public class SocketConnectionDTO
    {
        public Guid SESSION { get; set; }
    }

    public class MessageDTO
    {
    }
}
