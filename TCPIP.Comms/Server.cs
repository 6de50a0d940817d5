/*
 * Accepts TCP connections on a dedicated listener thread, wraps each accepted socket in a Client
 * and keeps it in m_connectedClients, whose lock guards every add, remove and iteration. Client
 * events go through one private handler that stamps the last-activity time, updates the message
 * counters and re-raises them as ServerEventType events. Broadcasts run on a thread-pool thread
 * against a snapshot of the client list. A five-second timer calls Start repeatedly, which starts
 * a new listener after the old one stops and otherwise raises ServerPollStarted.
 */
namespace TCPIP.Comms
{
	using System;
	using System.Net;
	using System.Net.Sockets;
	using System.Collections.Generic;
	using System.Threading;
	using System.Runtime;
	using log4net;
	using TCPIP.Comms;
	using System.Timers;


	

	public sealed class Server
	{
		public object Parent;
		public long m_messageInCounter = 0;
		public long m_messageOutCounter = 0;
		public List<Client> m_connectedClients = new List<Client>();
		public string m_serverName = String.Empty;

		private static readonly log4net.ILog log = log4net.LogManager.GetLogger("tcpip");
		private Socket m_socket = null;
		private IPAddress m_iPAddress = null;
		private int m_iPPort = -1;
		private int m_tcpIpKeepAlive = -1;
		private Thread m_threadListener = null;
		private Thread m_threadReview = null;
		public event TCPIPServerEvent OnTCIPIPServerEvent;
		private event TCPIPBroadcastEvent OnTCPIPBroadcastEvent;

		private System.Timers.Timer m_timerReconnect;
		private System.Timers.Timer m_timerDeleteLogs;

		/// <summary>
		/// Starts the reconnect timer at once, so Start runs within five seconds even if the owner
		/// never calls it; Start raises OnTCIPIPServerEvent, so handlers are expected to be
		/// attached before the first tick.
		/// </summary>
		public Server(string serverName, string serverIPAddress, int serverPort, int tcpIpKeepAlive, bool log, string logRetentionDays)
		{
			m_serverName = serverName;
			m_iPAddress = IPAddress.Parse(serverIPAddress);
			m_iPPort = serverPort;
			m_tcpIpKeepAlive = tcpIpKeepAlive;
			OnTCPIPBroadcastEvent += new TCPIPBroadcastEvent(BroadcastHandler);

			//Timers
			m_timerReconnect = new System.Timers.Timer();
			m_timerReconnect.Interval = 5000;
			m_timerReconnect.AutoReset = true;
			m_timerReconnect.Elapsed += new ElapsedEventHandler(m_timerReconnect_Elapsed);
			m_timerReconnect.Start();
		}	


		/// <summary>
		/// Creates a listener thread only when none is recorded; Stop nulls the field, which is how
		/// a later timer tick resumes listening after a bind or accept failure. Any exception,
		/// including one thrown by an event handler, leads to Stop.
		/// </summary>
		public void Start()
		{
			try
			{
				if (m_threadListener == null)
				{
					m_threadListener = new Thread(new ThreadStart(Listen));
					m_threadListener.Start();
					log.Info("[TCPIP SERVER] Started");
					OnTCIPIPServerEvent(this, null, ServerEventType.ServerStarted);
				}
				else
				{
					OnTCIPIPServerEvent(this, null, ServerEventType.ServerPollStarted);
				}
			}
			catch (Exception ex)
			{
				Stop();
				log.Error("[TCPIP SERVER] " + ex.Message + " occured during Start", ex);
			}
		}

		/// <summary>
		/// Aborts the listener and review threads, disconnects every client and closes the
		/// listening socket, then waits in 100 ms steps for each thread to end. When Listen's error
		/// path calls Stop on the listener thread, aborting that thread throws at once into the
		/// ThreadAbortException catch, and the finally block still clears the fields and raises
		/// ServerStoped.
		/// </summary>
		public void Stop()
		{
			log.Info("[TCPIP SERVER] Stopping");
			try
			{
				if (m_threadListener != null) { m_threadListener.Abort(); }
				if (m_threadReview != null) { m_threadReview.Abort(); }
				DisconnectClients();
				if (m_socket != null) { m_socket.Close(); m_socket = null; }
				if (m_threadListener != null)
				{
					while (m_threadListener.IsAlive)
					{
						Thread.Sleep(100);
					}
					m_threadListener = null;
				}
				if (m_threadReview != null)
				{
					while (m_threadReview.IsAlive)
					{
						Thread.Sleep(100);
					}
					m_threadReview = null;
				}
			}
			catch (ThreadAbortException)
			{
				return;
			}
			catch (Exception ex)
			{
				log.Error("[TCPIP SERVER]" + ex.Message + " occured during Stop");
				return;
			}
			finally
			{
				m_socket = null;
				m_threadListener = null;
				m_threadReview = null;
				OnTCIPIPServerEvent(this, null, ServerEventType.ServerStoped);
				log.Info("[TCPIP SERVER] Stopped");
			}
		}

		public void BaseBroadcast(string message)
		{
			try
			{
				// BeginInvoke runs BroadcastHandler on a thread-pool thread and returns at once;
				// errors inside the handler are logged there, not here.
				OnTCPIPBroadcastEvent.BeginInvoke(message, null, null);
			}
			catch (Exception ex)
			{
				log.Error("[TCPIP SERVER]" + ex.Message + " occured during Broadcast");
			}
		}

		/// <summary>
		/// ExclusiveAddressUse keeps other sockets off the port, and the backlog allows 1000
		/// pending connections. The loop runs while its own thread is alive, so it ends only
		/// through an exception; a bind, accept or socket failure calls Stop, after which the
		/// reconnect timer starts a new listener.
		/// </summary>
		private void Listen()
		{
			try
			{
				m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				m_socket.ExclusiveAddressUse = true;
				m_socket.Bind(new IPEndPoint(m_iPAddress, m_iPPort));
				m_socket.Listen(1000);
				while ((m_threadListener != null) && (m_threadListener.IsAlive))
				{
					Socket socket = m_socket.Accept();
					CreateNewClientSocket(socket);
				}
			}
			catch (ThreadAbortException)
			{
			}
			catch (ObjectDisposedException)
			{
				Stop();
			}
			catch (NullReferenceException)
			{
				Stop();
			}
			catch (SocketException)
			{
				Stop();
			}
			catch (Exception ex)
			{
				Stop();
				log.Error("[TCPIP SERVER] " + ex.Message + " occured during Listen", ex);
			}
		}

		/// <summary>
		/// Stops the timers only; the listener and clients are left running until Stop is called.
		/// </summary>
		public void Destroy()
        {
			m_timerDeleteLogs?.Stop();
			m_timerReconnect?.Stop();

			m_timerDeleteLogs = null;
			m_timerReconnect = null;
		}

		/// <summary>
		/// Every ten seconds runs DisconnectNotValid on each listed client while holding the list
		/// lock.
		/// </summary>
		private void Review()
		{
			try
			{

				while ((m_threadReview != null) && (m_threadReview.IsAlive))
				{
					if (m_connectedClients.Count > 0)
					{
						lock (m_connectedClients)
						{
							foreach (Client clientSocket in m_connectedClients)
							{
								if (clientSocket != null)
								{
									clientSocket.DisconnectNotValid();
								}
							}
						}
					}
					Thread.Sleep(10000);
				}
			}
			catch (ThreadAbortException)
			{
			}
			catch (Exception ex)
			{
				log.Error("[TCPIP SERVER]" + ex.Message + " occured during Review", ex);
			}
		}

		/// <summary>
		/// Sets the same keep-alive options a dialing Client uses, makes the socket non-blocking
		/// with Nagle left on and a 4096-byte send buffer, and subscribes the server's handler
		/// before listing the client. m_socketConnected is set by hand because no EndConnect runs
		/// for accepted sockets, and it must be true before BeginReceive or no read is armed.
		/// </summary>
		private void CreateNewClientSocket(Socket socket)
		{
			try
			{
				Client clientSocket = new Client();
				clientSocket.m_socket = socket;
				clientSocket.m_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
				Client.SetKeepAlive(clientSocket.m_socket, true, (uint)m_tcpIpKeepAlive, (uint)m_tcpIpKeepAlive);
				clientSocket.m_socket.Blocking = false;
				clientSocket.m_socket.NoDelay = false;
				clientSocket.m_socket.SendBufferSize = 4096;
				clientSocket.m_timeConnected = DateTime.Now;

				clientSocket.OnTCIPIPClientEvent += new TCPIPClientEvent(OnTCIPIPClientEvent);
				clientSocket.m_socketConnected = true;
				lock (m_connectedClients)
				{
					m_connectedClients.Add(clientSocket);
				}
				clientSocket.BeginReceive();
				OnTCIPIPServerEvent(this, clientSocket, ServerEventType.ClientConnected);
			}
			catch (Exception ex)
			{
				log.Error("[TCPIP SERVER]" + ex.Message + " occured during Create New Client Socket", ex);
			}
		}

		private void DisconnectClients()
		{
			try
			{
				lock (m_connectedClients)
				{
					foreach (Client clientSocket in m_connectedClients)
					{
						DisconnectClient(clientSocket);
					}
				}
			}
			catch (Exception ex)
			{
				log.Error("[TCPIP SERVER]" + ex.Message + " occured during DisconnectClients", ex);
			}
		}

		private void DisconnectClient(Client clientSocket)
		{
			try
			{
				if (clientSocket != null)
				{
					// Only a client that still reports connected is disconnected, so teardown is
					// not repeated for one already closed.
					if ((clientSocket.m_socket != null) && (clientSocket.m_socket.Connected && (clientSocket.m_socketConnected)))
					{
						clientSocket.Disconnect();
					}
				}
			}
			catch (Exception ex)
			{
				log.Error("[TCPIP SERVER]" + ex.Message + " occured during Disconnect Client", ex);
			}
		}

		/// <summary>
		/// Shares its name with Client's event and is the method CreateNewClientSocket subscribes
		/// to it; every client event refreshes m_timeLastTran before dispatch.
		/// </summary>
		private void OnTCIPIPClientEvent(Client clientSocket, ClientEventType clientEventType, int messageCount, string message)
		{
			try
			{
				clientSocket.m_timeLastTran = DateTime.Now;
				switch (clientEventType)
				{
					case ClientEventType.Connected:
						{
							log.Info("[TCPIP SERVER] Client connected");
							Connected();
						}
						break;
					case ClientEventType.Disconnected:
						{
							log.Info("[TCPIP SERVER] Client disconnected");
							Disconnected(clientSocket);
						}
						break;
					case ClientEventType.Received:
						{
							log.Info("[TCPIP SERVER] Client message receieved : " + message);
							Received(clientSocket, message);
						}
						break;
					case ClientEventType.Sent:
						{
							log.Info("[TCPIP SERVER] Client message sending");
							Sent(clientSocket, messageCount);
						}
						break;
				}
			}
			catch (Exception ex)
			{
				log.Error("[TCPIP SERVER]" + ex.Message + " occured during OnTCPIPClientEvent", ex);
			}
		}

		private void m_timerReconnect_Elapsed(object sender, ElapsedEventArgs e)
		{
			try
			{
				// The timer is stopped during the call so a slow Start cannot overlap the next
				// tick.
				m_timerReconnect.Stop();

				// Start polls a running listener and starts one that has stopped.
				Start();

				m_timerReconnect.Start();
			}
			catch (Exception ex)
			{
				log.Error("[TCPIP SERVER]" + ex.Message + " occured during Reconnect Tick", ex);
			}
		}
		
		/// <summary>
		/// Null or empty messages are dropped. The out counter rises by one per broadcast that
		/// reached at least one valid client, whatever the client count, and each Sent event later
		/// adds its ETX count as well.
		/// </summary>
		private void BroadcastHandler(string message)
		{
			if (string.IsNullOrEmpty(message)) return;
			try
			{
				bool sent = false;
				// A copy is sent to, so clients connecting or leaving meanwhile do not change the list being read.
				Client[] clients;
				lock (m_connectedClients)
				{
					clients = m_connectedClients.ToArray();
				}
				foreach (Client clientSocket in clients)
				{
					if (!ValidClient(clientSocket))
					{
						log.Error("[TCPIP SERVER] The client socket is not valid.");
						continue;
					}
					sent = true;
					clientSocket.BeginSend(message);
				}
				if (sent)
				{
					Interlocked.Add(ref m_messageOutCounter, 1);
				}
			}
			catch (Exception ex)
			{
				log.Error("[TCPIP SERVER] "+ String.Format("Exception {0} occured during Broadcast Handler", ex.Message));
			}
		}

		private bool ValidClient(Client clientSocket)
		{
			if (clientSocket == null) return false;
			if (clientSocket.Valid()) return true;
			return false;
		}

		private void Connected()
		{
		}

		private void Disconnected(Client clientSocket)
		{
			if (clientSocket == null) 
			{
				log.Error("[TCPIP SERVER] The client is blank.");
				return;
			};
			try
			{
				lock (m_connectedClients)
				{
					// List.Remove leaves the list unchanged when the client is not listed, so a
					// repeated Disconnected event changes nothing here but still raises
					// ClientDisconnected.
					m_connectedClients.Remove(clientSocket);
				}
				OnTCIPIPServerEvent(this, clientSocket, ServerEventType.ClientDisconnected);
			}
			catch (Exception)
			{ }
		}

		private void Received(Client clientSocket, string message)
		{
			GC.Collect(0, GCCollectionMode.Forced);

			try
			{
				// Adds the current length of the client's m_inMessages queue, not the number of
				// new messages, so the total depends on whether subscribers drain that queue.
				Interlocked.Add(ref m_messageInCounter, clientSocket.m_inMessages.Count);
				OnTCIPIPServerEvent(this, clientSocket, ServerEventType.ReceiveFromClient);
			}
			catch (Exception ex)
			{
				log.Error("[TCPIP SERVER] " + ex.Message + " occured during Received", ex);
			}
		}

		private void Sent(Client clientSocket, int messageCount)
		{
			GC.Collect(0, GCCollectionMode.Forced);

			try
			{
				// messageCount is the ETX count carried from BeginSend through EndSend.
				Interlocked.Add(ref m_messageOutCounter, messageCount);
				OnTCIPIPServerEvent(this, clientSocket, ServerEventType.SentToClient);
			}
			catch (Exception ex)
			{
				log.Error("[TCPIP SERVER] " + ex.Message + " occured during Sent", ex);
			}
		}

		public void BaseBroadcasts(List<string> messages)
		{
			GC.Collect(0, GCCollectionMode.Forced);

			// Each message gets its own thread-pool call through BaseBroadcast, so sends of
			// different messages may reach clients in any order.
			foreach (string message in messages)
			{
				BaseBroadcast(message);
			}
		}
    }
}
