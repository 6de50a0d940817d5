/*
 * Keeps one TCP connection to a server, sends ASCII requests on it and gathers each reply through
 * a chain of asynchronous receives. Callers set the endpoint with SetupIPPort, call Connect, then
 * call SendMessage, which clears the shared reply fields. Each receive callback appends decoded
 * text to m_strReceivedData and sets m_bAlDataRecieved once the reply looks complete, then starts
 * the next receive. The loop stops when the peer closes, Disconnect runs or an error is caught,
 * and a connection reset makes it connect again. Failures are written to the log file instead of
 * being thrown to the caller.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Text;
using CreateLogFiles;

namespace RNGClient_Lib.RNGClient_TCP
{
    /// <summary>
    /// The receive callback runs on a thread-pool thread and writes m_strReceivedData,
    /// m_bAlDataRecieved and _mClientSocket, which the caller's thread also reads and resets.
    /// </summary>
    public class RNGTCPClient
    {
        //EventHandler
        public delegate void ReConnectHandler(RNGTCPClient m, EventArgs e);

        //The event
        public event ReConnectHandler _mReconnectEvent;

        //LogFiles
        private readonly LogFiles _mOLogFile;
        /// <summary>
        /// Copied to the socket's SendTimeout only after a successful Connect, so a change takes
        /// effect on the next connect.
        /// </summary>
        public int m_iSendTimeOut_ms = 500;
        private Socket _mClientSocket;
        private IPAddress _mIPSvrAdress;
        /// <summary>
        /// Used when SetupIPPort is never called or its port text cannot be converted.
        /// </summary>
        private int _mIPort = 8220;
        private AsyncCallback _mPfnCallBack;
        private IAsyncResult _mResult;

        /// <summary>
        /// Set by the receive callback when a reply is complete and cleared by SendMessage, so a
        /// caller can poll it after sending.
        /// </summary>
        public bool m_bAlDataRecieved;
        public string m_strReceivedData;

        //Constructor
        public RNGTCPClient()
        {
            _mIPSvrAdress = null;
            _mClientSocket = null;
            m_strReceivedData = string.Empty;
            if (_mOLogFile == null)
            {
                // The one log file created here is shared by every catch block in the class.
                _mOLogFile = new LogFiles("RNGClient_Lib", "true", false);
            }
        }

        //Destructor
        ~RNGTCPClient()
        {
            // The finalizer closes a socket the caller never disconnected.
            if (_mClientSocket != null)
            {
                _mClientSocket.Close();
                _mClientSocket = null;
            }
        }

        #region Property For TCP
        public bool IsSocketConnected()
        {
            // Disconnect and a zero-byte receive set the field to null, so this returns false
            // after either even before the socket's own flag is checked.
            return (_mClientSocket != null) && (_mClientSocket.Connected);
        }

        public void SetupIPPort( string strSvrIP, string strSvrPort)
        {
            try
            {
                // The address is parsed first, so bad address text leaves both fields unchanged,
                // while a bad port leaves only the port at its earlier value.
                _mIPSvrAdress = IPAddress.Parse(strSvrIP);
                _mIPort = Convert.ToInt32(strSvrPort);
            }
            catch (Exception ex)
            {
                _mOLogFile.ErrorLog("", "RNGTCPClient -SetupIPPort: " + ex.Message);
            }
        }
        #endregion

        #region Subscribe and publish events
        private static void Subscribe(RNGTCPClient client)
        {
            // Attaches ReConnectEvtHandler, so raising _mReconnectEvent calls Connect on the same
            // client.
            client._mReconnectEvent += ReConnectEvtHandler;
        }

        private static void ReConnectEvtHandler(RNGTCPClient client, EventArgs e)
        {
            client.Connect();
        }

        #endregion

        //Connect to server method
        public void Connect()
        {
            try
            {
                Subscribe(this);

                // A socket from an earlier connect is closed before its replacement is made.
                _mClientSocket?.Close();

                //Initialise the Socket
                _mClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                //Initialise end points 
                var iPEndPoint = new IPEndPoint(_mIPSvrAdress, _mIPort);
                // This is a blocking connect; a refused or unreachable server raises a
                // SocketException that the first catch logs.
                _mClientSocket.Connect(iPEndPoint);

                // The receive loop is only started once the connect has succeeded.
                if (_mClientSocket.Connected)
                {
                    //wait for data
                    WaitForData();
                    _mClientSocket.SendTimeout = m_iSendTimeOut_ms;
                }
            }
            catch (SocketException se)
            {
                string str;

                str = "\nConnection failed, is the server running?\n" + se.Message;
                _mOLogFile.ErrorLog("", "RNGTCPClient - Connect(SocketException): " + str);
            }
            catch (ObjectDisposedException soe)
            {
                string str;

                str = "\nConnect: Socket Closed !\n" + soe.Message;
                _mOLogFile.ErrorLog("", "RNGTCPClient - Connect(ObjectDisposedException): " + str);
            }
            catch (Exception ex)
            {
                string str = ex.Message;
                _mOLogFile.ErrorLog("", "RNGTCPClient - Connect(Exception): " + str);
            }
        }

        public void SendMessage(string strSendMsg)
        {
            try
            {
                // Encoding.ASCII replaces characters outside ASCII with '?'.
                byte[] byData = Encoding.ASCII.GetBytes(strSendMsg);

                // With no socket, nothing is sent and nothing is logged.
                if (_mClientSocket != null)
                {
                    // Both fields are reset before the send so the callback builds the reply for
                    // this message from empty.
                    m_bAlDataRecieved = false;
                    m_strReceivedData = "";

                    _mClientSocket.Send(byData);
                }
            }
            catch (SocketException se)
            {
                _mOLogFile.ErrorLog("", "RNGTCPClient - SendMessage(SocketException): " + se.Message);
            }
            catch (Exception ex)
            {
                string str = ex.Message;
                _mOLogFile.ErrorLog("", "RNGTCPClient - SendMessage(Exception): " + str);
            }
        }

        private void WaitForData()
        {
            try
            {
                if (_mPfnCallBack == null)
                {
                    _mPfnCallBack = OnDataReceived;
                }
                // Each read gets its own packet holding the socket it was started on, so the
                // callback works on that socket even if _mClientSocket has since been replaced.
                var theSocPkt = new SocketPacket();
                theSocPkt.m_thisSocket = _mClientSocket;
                //start listening to the data asynchronously
                _mResult = _mClientSocket.BeginReceive(theSocPkt.m_dataBuffer,
                                                        0, theSocPkt.m_dataBuffer.Length,
                                                        SocketFlags.None,
                                                        OnDataReceived,
                                                        theSocPkt);
            }
            catch (SocketException se)
            {
                _mOLogFile.ErrorLog("", "RNGTCPClient - WaitForData(SocketException): " + se.Message);
            }
            catch (Exception ex)
            {
                string str = ex.Message;
                _mOLogFile.ErrorLog("", "RNGTCPClient - WaitForData(Exception): " + str);
            }
        }

        private void OnDataReceived(IAsyncResult asyn)
        {
            try
            {
                var theSockId = (SocketPacket) asyn.AsyncState;

                // After Disconnect the socket reports not connected. The loop then ends without
                // calling WaitForData again.
                if (theSockId.m_thisSocket.Connected)
                {
                    //end receive...
                    int iRx = theSockId.m_thisSocket.EndReceive(asyn);

                    // Zero bytes means the server closed the connection: the socket is closed and
                    // the loop ends, so the next request connects again. The current socket is also
                    // dropped, as Disconnect does, so IsSocketConnected does not rest on the
                    // Connected flag of a closed socket (Mono can still report it as connected).
                    if (iRx == 0)
                    {
                        theSockId.m_thisSocket.Close();
                        // The field is cleared only if it still holds this socket, so a newer
                        // socket made by a reconnect is kept.
                        if (theSockId.m_thisSocket == _mClientSocket)
                        {
                            _mClientSocket = null;
                        }
                        return;
                    }

                    char[] chars;
                    if (theSockId.m_thisSocket.Available == 0)
                    {
                        chars = new char[iRx + 1];
                    }
                    else
                    {
                        chars = new char[iRx];
                    }

                    //Decoder class used to convert array of bytes into a set of characters.
                    Decoder d = Encoding.UTF8.GetDecoder();
                    d.GetChars(theSockId.m_dataBuffer, 0, iRx, chars, 0);
                    string strReceiveData = new string(chars);
                    // Chunks keep accumulating across callbacks until SendMessage clears the text.
                    m_strReceivedData += strReceiveData;

                    var strReceiveLines = m_strReceivedData.Split('|');


                    // Example: a reply "A|B|Ed" splits into "A", "B" and "Ed"; the last part
                    // contains "Ed", so the reply counts as finished, whereas "A|Ed|" ends in an
                    // empty part and does not.
                    if (strReceiveLines[strReceiveLines.Length - 1].Contains("Ed"))
                    {
                        // Available is the count of bytes already waiting on the socket; zero
                        // means no further chunk is queued at this moment.
                        if (theSockId.m_thisSocket.Available == 0)
                        {
                            m_bAlDataRecieved = true;
                        }
                    }

                    //continue to wait for data

                    WaitForData();
                }
            }
            catch (ObjectDisposedException object_disposed_Exception)
            {
                string str = object_disposed_Exception.Message;
                _mOLogFile.ErrorLog("", "RNGTCPClient - OnDataReceived(ObjectDisposedException): " + str);
            }
            catch (SocketException se)
            {
                _mOLogFile.ErrorLog("", "RNGTCPClient - OnDataReceived(SocketException): " + se.ErrorCode + " | " + se.Message);
                // 10054 is the Winsock code for a connection reset by the peer; other socket
                // errors only end the loop after logging.
                if (se.ErrorCode == 10054)
                {
                    _mOLogFile.ErrorLog("", "RNGTCPClient - OnDataReceived(SocketException): ReConnect ");
                    // Connect closes the old socket, creates a new one and starts a new receive
                    // loop.
                    Connect();
                }
            }
        }

        public void Disconnect()
        {
            try
            {
                // A second call finds the field null and does nothing.
                if (_mClientSocket != null)
                {
                    _mClientSocket.Close();
                    _mClientSocket = null;
                }
            }
            catch (Exception se)
            {
                _mOLogFile.ErrorLog("", "RNGTCPClient - OnDataReceived(Exception): " + se.Message);
            }
        }

        /// <summary>
        /// Per-read state; the 1024-byte buffer caps each chunk, so longer replies arrive over
        /// several callbacks.
        /// </summary>
        private class SocketPacket
        {
            public readonly byte[] m_dataBuffer = new byte[1024];
            public Socket m_thisSocket;
        }

        /// <summary>
        /// Returns the first address DNS lists for the local host name, which can be IPv4 or IPv6,
        /// or an empty string when the list is empty.
        /// </summary>
        public static string GetIP()
        {
            string strHostName = Dns.GetHostName();
            IPHostEntry ipEntry = Dns.GetHostEntry(strHostName);

            string strAddr = "";

            // The loop body returns on its first pass, so only the first address is ever read.
            foreach (IPAddress ipAddress in ipEntry.AddressList)
            {
                strAddr = ipAddress.ToString();
                return strAddr;
            }
            return strAddr;
        }
    }
}
