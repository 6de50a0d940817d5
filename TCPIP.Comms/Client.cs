/*
 * Wraps one TCP connection, either dialed out with BeginConnect or an already accepted socket
 * handed in by a server, and drives it with the socket's asynchronous Begin/End calls. EndConnect
 * marks the link live and starts the receive loop. In that loop each EndReceive appends decoded
 * text to m_stringBuffer, splits it into messages by the configured TCP_IP_PROCESS_TYPE framing,
 * queues them in m_inMessages and re-arms BeginReceive. BeginSend encodes a string and has EndSend
 * report how many ETX-terminated messages it carried. Error paths in the socket methods end in
 * Disconnect, which clears the flags, closes the socket and raises Disconnected through
 * OnTCIPIPClientEvent, invoked with no null check.
 */
namespace TCPIP.Comms
{
	using System;
	using System.Net;
	using System.Net.Sockets;
	using System.Collections;
	using System.Collections.Generic;
	using System.Text;
	using System.Runtime.InteropServices;
	using log4net;
	using System.Configuration;
	using System.Threading;

	public sealed class Client
	{
		/// <summary>
		/// Set by BeginConnect or assigned directly by the accepting server; Disconnect closes it
		/// and sets it to null, which every Begin/End method checks first.
		/// </summary>
		public Socket m_socket = null;
		/// <summary>
		/// Each framed message parsed from the stream is enqueued here; nothing in this class
		/// dequeues, so its Count keeps the total until someone drains it.
		/// </summary>
		public Queue<string> m_inMessages = new Queue<string>();
		/// <summary>
		/// This class's own view of the link, checked together with Socket.Connected before every
		/// read or send.
		/// </summary>
		public bool m_socketConnected = false;
		/// <summary>
		/// Set before the asynchronous connect starts, so a second BeginConnect while one is
		/// pending does nothing.
		/// </summary>
		public bool m_socketConnecting = false;
		public DateTime m_timeConnected = DateTime.MinValue;
		/// <summary>
		/// Not updated in this class; the server's event handler stamps it on every client event.
		/// </summary>
		public DateTime m_timeLastTran = DateTime.MinValue;
		public string m_clientName = String.Empty;
		/// <summary>
		/// Framing mode: STXETX, RAW or RN. Both constructors overwrite this default with the app
		/// setting, and a missing setting (null) or any other value is handled as RAW.
		/// </summary>
		public string m_ProcessType = "RAW";

		/// <summary>
		/// Shared by every read, so only one receive may be outstanding at a time; a single
		/// EndReceive returns at most 4096 bytes.
		/// </summary>
		private byte[] m_byteBuffer = new byte[4096];
		/// <summary>
		/// Holds decoded text that has not yet formed a complete message; partial frames stay here
		/// between reads.
		/// </summary>
		public StringBuilder m_stringBuffer = new StringBuilder();
		private IPAddress m_iPAddress = null;
		private int m_iPPort = -1;
		/// <summary>
		/// Keep-alive idle time and probe interval in milliseconds; the -1 default becomes
		/// 4294967295 when cast to uint.
		/// </summary>
		private int m_tcpIpKeepAlive = -1;
		private Thread m_threadReview = null;
		public event TCPIPClientEvent OnTCIPIPClientEvent;
		/// <summary>
		/// Wired to Disconnect in both constructors, so Review can run Disconnect on a thread-pool
		/// thread with BeginInvoke.
		/// </summary>
		private event TCPIPDisconnectEvent OnTCPIPDisconnectEvent;
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger("tcpip");

		/// <summary>
		/// Leaves address, port and keep-alive at their defaults; the caller supplies an already
		/// connected socket through m_socket.
		/// </summary>
		public Client()
		{
			OnTCPIPDisconnectEvent += new TCPIPDisconnectEvent(Disconnect);
			m_ProcessType = ConfigurationManager.AppSettings["TCP_IP_PROCESS_TYPE"];
		}

		public Client(string ipAddress, int port, int tcpIpKeepAlive, bool log)
		{
			// IPAddress.Parse throws FormatException on malformed text, so construction fails
			// before any socket exists.
			m_iPAddress = IPAddress.Parse(ipAddress);
			m_iPPort = port;
			m_tcpIpKeepAlive = tcpIpKeepAlive;
			OnTCPIPDisconnectEvent += new TCPIPDisconnectEvent(Disconnect);

			m_ProcessType = ConfigurationManager.AppSettings["TCP_IP_PROCESS_TYPE"];
		}

		/// <summary>
		/// Starts an asynchronous connect only when none is live or pending; completion arrives in
		/// EndConnect on a thread-pool thread. Any exception, including a SocketException from the
		/// keep-alive IOControl, is logged and passed to Disconnect, which also clears the
		/// connecting flag.
		/// </summary>
		public void BeginConnect()
		{
			log.Info("[TCPIP CLIENT] BEGIN CONNECT. " + DateTime.Now.ToString("g") + " " + this.m_clientName);
			log.Info("[TCPIP CLIENT] KEEP ALIVE. " + (uint)m_tcpIpKeepAlive);
			try
			{
				if (!m_socketConnected && !m_socketConnecting)
				{
					m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					m_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
					SetKeepAlive(m_socket, true, (uint)m_tcpIpKeepAlive, (uint)m_tcpIpKeepAlive);
					AsyncCallback asyncCallback = new AsyncCallback(EndConnect);

					m_socketConnecting = true;
					m_socket.BeginConnect(new IPEndPoint(m_iPAddress, m_iPPort), asyncCallback, null);
				}
			}
			catch (ObjectDisposedException ex)
			{
				log.Error("[TCPIP CLIENT] " + ex.Message + " occured during BeginConnect", ex);
				Disconnect();
			}
			catch (NullReferenceException ex)
			{
				log.Error("[TCPIP CLIENT] " + ex.Message + " occured during BeginConnect", ex);
				Disconnect();
			}
			catch (SocketException ex)
			{
				log.Error("[TCPIP CLIENT] " + ex.Message + " occured during BeginConnect", ex);
				Disconnect();
			}
			catch (Exception ex)
			{
				Disconnect();
				log.Error("[TCPIP CLIENT] " + ex.Message + " occured during BeginConnect", ex);
			}
		}

		/// <summary>
		/// Builds the three-uint structure that IOControlCode.KeepAliveValues expects: on/off flag,
		/// idle time before the first probe, then interval between probes, each 4 bytes in machine
		/// byte order. For example on=true, time=30000, interval=30000 gives 12 bytes holding 1,
		/// 30000, 30000.
		/// </summary>
		public static void SetKeepAlive(Socket s, bool on, uint time, uint interval)
		{
			uint uintSize = 0;
			int size = Marshal.SizeOf(uintSize);
			byte[] keepAlive = new byte[size * 3];
			BitConverter.GetBytes((uint)(on ? 1 : 0)).CopyTo(keepAlive, 0);
			BitConverter.GetBytes(time).CopyTo(keepAlive, size);
			BitConverter.GetBytes(interval).CopyTo(keepAlive, size * 2);
			s.IOControl(IOControlCode.KeepAliveValues, keepAlive, null);
		}

		/// <summary>
		/// Arms one read into m_byteBuffer; EndReceive calls this again after each chunk, forming
		/// the receive loop, which ends quietly once either connected check fails.
		/// </summary>
		public void BeginReceive()
		{
			if (m_socket == null) return;
			try
			{
				if (m_socket.Connected && m_socketConnected)
				{
					AsyncCallback asyncCallback = new AsyncCallback(EndReceive);
					m_socket.BeginReceive(m_byteBuffer, 0, m_byteBuffer.Length, SocketFlags.None, asyncCallback, null);
				}
			}
			catch (ObjectDisposedException ex)
			{
				log.Error("[TCPIP CLIENT] " + ex.Message + " occured during BeginReceive", ex);
				Disconnect();
			}
			catch (NullReferenceException ex)
			{
				log.Error("[TCPIP CLIENT] " + ex.Message + " occured during BeginReceive", ex);
				Disconnect();
			}
			catch (SocketException ex)
			{
				log.Error("[TCPIP CLIENT] " + ex.Message + " occured during BeginReceive", ex);
				Disconnect();
			}
			catch (Exception ex)
			{
				Disconnect();
				log.Error("[TCPIP CLIENT] " + ex.Message + " occured during Begin Receive", ex);
			}
		}

		/// <summary>
		/// The number of ETX characters travels as the async state so EndSend can report how many
		/// framed messages went out.
		/// </summary>
		public void BeginSend(string message)
		{
			if (m_socket == null) return;
			try
			{
				if (m_socket.Connected && m_socketConnected)
				{
					Byte[] abytMessage = Encoding.Default.GetBytes(message);
					AsyncCallback asyncCallback = new AsyncCallback(EndSend);
					int messageCount = MessageCount(message);
					IAsyncResult asyncResult = m_socket.BeginSend(abytMessage, 0, abytMessage.Length, SocketFlags.None, asyncCallback, messageCount);
					if (asyncResult != null)
					{
						// WaitOne returns false after 100 ms without throwing, so a slow send
						// continues in the background and the caller is held no longer than that.
						asyncResult.AsyncWaitHandle.WaitOne(100, true);
					}
				}
			}
			catch (ObjectDisposedException ex)
			{
				log.Error("[TCPIP CLIENT] " + ex.Message + " occured during BeginSend", ex);
				Disconnect();
			}
			catch (NullReferenceException ex)
			{
				log.Error("[TCPIP CLIENT] " + ex.Message + " occured during BeginSend", ex);
				Disconnect();
			}
			catch (SocketException ex)
			{
				log.Error("[TCPIP CLIENT] " + ex.Message + " occured during BeginSend", ex);
				Disconnect();
			}
			catch (Exception ex)
			{
				Disconnect();
				log.Error("[TCPIP CLIENT] " + ex.Message + " occured during Begin Send", ex);
			}
		}

		/// <summary>
		/// Reached from error paths in the socket methods, from a zero-byte read and from the
		/// server. Teardown runs only while m_socketConnected is set, but the finally block runs on
		/// every call, so each call raises Disconnected again.
		/// </summary>
		public void Disconnect()
		{
			log.Info($"[DISCONNECTED FROM CIS] INCENTI5 CLOSED THE CONNECTION. {DateTime.Now.ToString("g")}");

			try
			{
				// A connect that failed before it was made leaves no connection, but its flag is cleared too.
				m_socketConnecting = false;
				if (m_socketConnected)
				{
					m_socketConnected = false;
					m_socketConnecting = false;

					if (m_threadReview != null)
					{
						m_threadReview.Abort();
						m_threadReview = null;
					}
					if (m_socket != null)
					{
						if (m_socket.Connected)
						{
							// Shutdown stops sends and receives before the socket is disconnected
							// and closed; Disconnect(false) marks the socket as not reusable.
							m_socket.Shutdown(SocketShutdown.Both);
							m_socket.Disconnect(false);
						}

						m_socket.Close();
						m_socket = null;
					}
				}
			}
			catch (Exception ex)
			{
				log.Error("[TCPIP CLIENT] " + ex.Message + " occured during Disconnect", ex);
			}
			finally
			{
				m_threadReview = null;
				m_socket = null;
				// The server's handler responds to this by removing the client from its list.
				OnTCIPIPClientEvent(this, ClientEventType.Disconnected, 0, "");
			}
		}

		/// <summary>
		/// Checks Socket.Connected instead of calling Socket.EndConnect, so a failed connect throws
		/// nothing and lands in the else branch, which closes the socket and clears the flags
		/// without raising any event.
		/// </summary>
		private void EndConnect(IAsyncResult asyncResult)
		{
			if (m_socket == null) return;
			try
			{
				if (m_socket.Connected)
				{
					// Must be set before BeginReceive, which arms no read unless m_socketConnected
					// is true.
					m_socketConnected = true;
					m_socketConnecting = false;
					m_timeConnected = DateTime.Now;
					BeginReceive();
					BeginReview();
					OnTCIPIPClientEvent(this, ClientEventType.Connected, 0, "");
					log.Info($"[TCPIP CLIENT] End Connect. Socket Connected {ClientEventType.Connected.ToString()}");
				}
				else
				{
					log.Info($"[TCPIP CLIENT] End Connect. Socket Disconnected {ClientEventType.Connected.ToString()}");
					m_socketConnected = false;
					m_socketConnecting = false;
					m_socket.Close();
				}
			}
			catch (ObjectDisposedException)
			{
				Disconnect();
			}
			catch (NullReferenceException)
			{
				Disconnect();
			}
			catch (SocketException)
			{
				Disconnect();
			}
			catch (Exception ex)
			{
				Disconnect();
				log.Error("[TCPIP CLIENT] " + ex.Message + " occured during End Connect", ex);
			}
		}

		/// <summary>
		/// Completes a read, appends its text, then runs the framing chosen by m_ProcessType. The
		/// Received event fires once per chunk, carrying all messages completed in it concatenated,
		/// not once per message. A zero-byte read means the peer closed and goes to Disconnect
		/// instead of re-arming.
		/// </summary>
		private void EndReceive(IAsyncResult asyncResult)
		{
			if (m_socket == null) return;
			try
			{
				if (m_socket.Connected && m_socketConnected)
				{
					int byteCount = m_socket.EndReceive(asyncResult);
					if (byteCount > 0)
					{
						m_stringBuffer.Append(Encoding.Default.GetString(m_byteBuffer, 0, byteCount));
						string message = "";

						if (this.m_ProcessType == "STXETX")
						{
							// The UTF-16 XML declaration is removed from the whole buffer before
							// splitting, so it never appears inside a framed message.
							m_stringBuffer.Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", "");
							if (SplitMessagesETX(m_inMessages, m_stringBuffer, ref message))
							{
								OnTCIPIPClientEvent(this, ClientEventType.Received, 0, message);
							}
						}
						else if (this.m_ProcessType == "RAW")
						{
							if (ProcessMessageRaw(m_inMessages, m_stringBuffer, ref message))
							{
								OnTCIPIPClientEvent(this, ClientEventType.Received, 0, message);
							}
						}
						else if (this.m_ProcessType == "RN")
						{
							if (SplitMessagesRN(m_inMessages, m_stringBuffer, ref message))
							{
								OnTCIPIPClientEvent(this, ClientEventType.Received, 0, message);
							}
						}
						else
						{
							if (ProcessMessageRaw(m_inMessages, m_stringBuffer, ref message))
							{
								OnTCIPIPClientEvent(this, ClientEventType.Received, 0, message);
							}
						}



						// Re-armed only after parsing, so m_byteBuffer and m_stringBuffer are
						// never touched by two reads at once.
						BeginReceive();
					}
					else
					{
						Disconnect();
					}
				}
			}
			catch (ObjectDisposedException)
			{
				Disconnect();
			}
			catch (NullReferenceException)
			{
				Disconnect();
			}
			catch (SocketException)
			{
				Disconnect();
			}
			catch (Exception ex)
			{
				Disconnect();
				log.Error("[TCPIP CLIENT] " + ex.Message + " occured during End Receive", ex);
			}
		}

		/// <summary>
		/// Reports the ETX count carried in AsyncState as the Sent event's messageCount; nothing is
		/// reported if the link dropped before completion.
		/// </summary>
		private void EndSend(IAsyncResult asyncResult)
		{
			if (m_socket == null) return;
			try
			{
				if (m_socket.Connected && m_socketConnected)
				{
					m_socket.EndSend(asyncResult);
					int messageCount = (int)asyncResult.AsyncState;
					OnTCIPIPClientEvent(this, ClientEventType.Sent, messageCount, "");
				}
			}
			catch (ObjectDisposedException)
			{
				Disconnect();
			}
			catch (NullReferenceException)
			{
				Disconnect();
			}
			catch (SocketException)
			{
				Disconnect();
			}
			catch (Exception ex)
			{
				Disconnect();
				log.Error("[TCPIP CLIENT] " + ex.Message + " occured during End Send", ex);
			}
		}

		private void BeginReview()
		{
		}

		/// <summary>
		/// Sleeps in five-second steps while the thread, socket and flag all look live. A disposed
		/// or null socket raises the private disconnect event asynchronously so Disconnect runs on
		/// another thread, and an abort is swallowed so the thread ends quietly.
		/// </summary>
		private void Review()
		{
			if (m_socket == null) return;
			try
			{
				while ((m_threadReview != null) && (m_threadReview.IsAlive) && (m_socket.Connected) && (m_socketConnected))
				{
					Thread.Sleep(5000);
				}
			}
			catch (ThreadAbortException)
			{
			}
			catch (ObjectDisposedException)
			{
				OnTCPIPDisconnectEvent.BeginInvoke(null, null);
			}
			catch (NullReferenceException)
			{
				OnTCPIPDisconnectEvent.BeginInvoke(null, null);
			}
			catch (Exception ex)
			{
				OnTCPIPDisconnectEvent.BeginInvoke(null, null);
				log.Error("[TCPIP CLIENT] " + ex.Message + " occured during Review", ex);
			}
		}

		/// <summary>
		/// Splits after each closing Signage tag, keeping the tag, since pos + 10 is the tag's
		/// length. For "&lt;Signage&gt;a&lt;/Signage&gt;&lt;Sig" it takes
		/// "&lt;Signage&gt;a&lt;/Signage&gt;" and leaves "&lt;Sig" buffered. Messages recognised by
		/// ProcessStandardMessages join the concatenated text but are not queued.
		/// </summary>
		private bool SplitMessagesXML(Queue<string> messageQueue, StringBuilder stringBuffer, ref string concatinatedMessage)
		{
			bool bProcessedMessage = false;
			int pos = -1;
			string localStringBuffer = stringBuffer.ToString();

			pos = localStringBuffer.IndexOf("</Signage>");
			while (pos != -1)
			{
				string message = localStringBuffer.Substring(0, pos + 10);
				concatinatedMessage = concatinatedMessage + message;
				if (!ProcessStandardMessages(message))
				{
					messageQueue.Enqueue(message);
				}
				stringBuffer.Remove(0, pos + 10);
				localStringBuffer = stringBuffer.ToString();
				pos = localStringBuffer.IndexOf("</Signage>");
				bProcessedMessage = true;
			}
			return bProcessedMessage;
		}

		/// <summary>
		/// Splits at each carriage return and drops it. A CR at position 0 queues an empty message
		/// that adds nothing to the concatenated text. For "A\r\nB\r" it queues "A", then the
		/// remaining "\nB" is trimmed to "B", leaving an empty buffer.
		/// </summary>
		private bool SplitMessagesRN(Queue<string> messageQueue, StringBuilder stringBuffer, ref string concatinatedMessage)
		{
			bool bProcessedMessage = false;
			int pos = -1;
			string localStringBuffer = stringBuffer.ToString();

			pos = localStringBuffer.IndexOf("\r");
			while (pos != -1)
			{
				if (pos == 0)
				{
					string message = "";
					messageQueue.Enqueue(message);
					stringBuffer.Remove(0, pos + 1);
					localStringBuffer = stringBuffer.ToString();
					pos = localStringBuffer.IndexOf("\r");
					bProcessedMessage = true;
				}
				else
				{
					// The line feed of a CR LF ending is left after the CR, so it is trimmed from the next message.
					string message = localStringBuffer.Substring(0, pos).TrimStart('\n');
					concatinatedMessage = concatinatedMessage + message;
					messageQueue.Enqueue(message);
					stringBuffer.Remove(0, pos + 1);
					localStringBuffer = stringBuffer.ToString();
					pos = localStringBuffer.IndexOf("\r");
					bProcessedMessage = true;
				}
			}
			return bProcessedMessage;
		}

		/// <summary>
		/// Treats everything received so far as one message: the whole buffer is queued and
		/// cleared, so RAW mode never keeps a partial frame and always returns true, raising
		/// Received on every chunk.
		/// </summary>
		private bool ProcessMessageRaw(Queue<string> messageQueue, StringBuilder stringBuffer, ref string rawMessage)
		{
			rawMessage = stringBuffer.ToString();
			stringBuffer.Clear();
			messageQueue.Enqueue(rawMessage);

			return true;
		}

		/// <summary>
		/// Splits after each ETX (character code 3), keeping the ETX in the message. For
		/// "\x02A\x03\x02B" it queues "\x02A\x03" and leaves "\x02B" for the next read. Returns
		/// true only when at least one message completed, so a chunk with no ETX raises no event.
		/// </summary>
		private bool SplitMessagesETX(Queue<string> messageQueue, StringBuilder stringBuffer, ref string concatinatedMessage)
		{
			bool bProcessedMessage = false;
			int pos = -1;
			string localStringBuffer = stringBuffer.ToString();

			pos = localStringBuffer.IndexOf((char)3);
			while (pos != -1)
			{
				string message = localStringBuffer.Substring(0, pos + 1);
				concatinatedMessage = concatinatedMessage + message;
				messageQueue.Enqueue(message);
				stringBuffer.Remove(0, pos + 1);
				localStringBuffer = stringBuffer.ToString();
				pos = localStringBuffer.IndexOf((char)3);
				bProcessedMessage = true;
			}
			return bProcessedMessage;
		}

		/// <summary>
		/// MYNAMEIS is tested first, so a message holding both keywords is read as a name. The name
		/// is everything after the 8-letter keyword minus the final character: "xMYNAMEISDesk1&gt;"
		/// gives "Desk1". PING anywhere in the text counts as well.
		/// </summary>
		private bool ProcessStandardMessages(string message)
		{
			bool bStandardMessage = false;
			if (message.IndexOf("MYNAMEIS") > -1)
			{
				m_clientName = message.Substring(message.IndexOf("MYNAMEIS") + 8);
				m_clientName = m_clientName.Substring(0, m_clientName.Length - 1);
				bStandardMessage = true;
			}
			else if (message.IndexOf("PING") > -1)
			{
				bStandardMessage = true;
			}
			return bStandardMessage;
		}

		/// <summary>
		/// Counts ETX characters one per framed message; text without any ETX counts as 0, and
		/// "\x02A\x03\x02B\x03" gives 2.
		/// </summary>
		private int MessageCount(string message)
		{
			int messages = 0;
			int position = message.IndexOf((char)3);
			while (position != -1)
			{
				messages++;
				position = message.IndexOf((char)3, position + 1);
			}
			return messages;
		}

		private void Error(string message)
		{
		}

		/// <summary>
		/// Same three checks as Valid, but the first failing one forces Disconnect and returns
		/// true.
		/// </summary>
		public bool DisconnectNotValid()
		{
			if (m_socket == null) { Disconnect(); return true; }
			if (!m_socket.Connected) { Disconnect(); return true; }
			if (!m_socketConnected) { Disconnect(); return true; }
			return false;
		}

		/// <summary>
		/// Needs the socket to exist, the socket to report itself connected and this class's own
		/// flag; any one false means the server will not send to it.
		/// </summary>
		public bool Valid()
		{
			if (m_socket == null) return false;
			if (!m_socket.Connected) return false;
			if (!m_socketConnected) return false;
			return true;
		}
	}
}
