/*
 * Declares the event kinds and delegate signatures shared by Client and Server. The k-prefixed and
 * Message members of ClientEventType share values with Connected, Disconnected and Received, so a
 * switch treats them identically.
 */
namespace TCPIP.Comms
{
	using System;
	using System.Net.Sockets;

	public enum ClientEventType { Connected, Disconnected, Received, Sent, kClientEvent_ConnectSucceeded = Connected, kClientEvent_ConnectionLost = Disconnected, Message = Received };
	public enum ServerEventType { ClientConnected, ClientDisconnected, ReceiveFromClient, SentToClient, ServerStarted, ServerStoped, ServerPollStarted };
	public delegate void TCPIPBroadcastEvent(string message);
	public delegate void TCPIPClientEvent(Client clientSocket, ClientEventType clientEventType, int messageCount, String message);
	public delegate void TCPIPDisconnectEvent();
	public delegate void TCPIPServerEvent(Server s, Client c, ServerEventType e);
}
