/*
 * Wraps a TCP client that asks a remote service for random values, sending pipe-delimited text
 * requests that end in "|Ed" and reading replies up to "|Ed\0". Every request method takes the
 * same path: clear the client's received text, connect if needed, send, poll the client's received
 * flag every 2 ms until a per-attempt deadline, repeat up to the configured attempt count, then
 * cut the reply at its terminator. All three request methods share one client object with its
 * received text and flag, and nothing here locks around them. Failures are logged and returned as
 * -1 (or a "-1|..." string) rather than thrown.
 */
using System;


using System.Text;
using System.Threading;

using System.Net.Sockets;

using CreateLogFiles;

namespace RNGClient_Lib.RNGClient_TCP
{
    public class RNG_Random : IDisposable
    {
        private bool _disposed;

        /// <summary>
        /// Shared by every request method; its m_strReceivedData and m_bAlDataRecieved fields carry
        /// each reply back to this class.
        /// </summary>
        private RNGTCPClient _mRngClientSocket = null;

        private readonly LogFiles _mOLogFile = null;
        /// <summary>
        /// Seconds to wait for a reply after each send; with the defaults (1 s, 1 attempt) a call
        /// gives up after about one second.
        /// </summary>
        private double _dTimeOutSecs = 1;
        /// <summary>
        /// Number of send-and-wait attempts per request; zero or a negative value means nothing is
        /// sent and the call takes the timeout path.
        /// </summary>
        private int _iTryAmount = 1;
        /// <summary>
        /// Copied to the client's m_iSendTimeOut_ms only by the constructors.
        /// </summary>
        private int _iSendTimeoutms = 500;

        public RNG_Random(string strServerIP, string strServerPort)
        {
            // The log is created before the try block so the catch below can write to it.
            if (_mOLogFile == null)
            {
                _mOLogFile = new LogFiles("RNGClient_Lib", "true", false);
            }
            try
            {
                _mRngClientSocket = new RNGTCPClient();
                // When either string is empty the client is created but no endpoint is set and no
                // connection is attempted.
                if (strServerIP != string.Empty && strServerPort != string.Empty)
                {
                    _mRngClientSocket.m_iSendTimeOut_ms = _iSendTimeoutms;
                    _mRngClientSocket.SetupIPPort(strServerIP, strServerPort);
                    _mRngClientSocket.Connect();
                }
            }
            catch (Exception ex)
            {
                // A failed connection is only logged; the instance is still usable and later
                // requests try Connect again.
                _mOLogFile.ErrorLog("", "Error RNG_Random1 Connected Svr : " + _mRngClientSocket.IsSocketConnected().ToString() + "\r\nError Msg : " + ex.Message);
            }

        }
        /// <summary>
        /// Same as the two-argument constructor, but sets the per-attempt wait, attempt count and
        /// send timeout first. Example: 1.5 s and 3 attempts give roughly 4.5 s of polling before a
        /// request reports a timeout.
        /// </summary>
        public RNG_Random(string strServerIP, string strServerPort, double dTimeOutSec, int iTryAmount, int iSendTimeOut)
        {
            if (_mOLogFile == null)
            {
                _mOLogFile = new LogFiles("RNGClient_Lib", "true", false);
            }
            try
            {
                _dTimeOutSecs = dTimeOutSec;
                _iTryAmount = iTryAmount;
                _iSendTimeoutms = iSendTimeOut;

                _mRngClientSocket = new RNGTCPClient();
                if (strServerIP != string.Empty && strServerPort != string.Empty)
                {
                    _mRngClientSocket.m_iSendTimeOut_ms = _iSendTimeoutms;
                    _mRngClientSocket.SetupIPPort(strServerIP, strServerPort);
                    _mRngClientSocket.Connect();
                }
            }
            catch (Exception ex)
            {
                _mOLogFile.ErrorLog("", "Error RNG_Random2 Connected Svr : " + _mRngClientSocket.IsSocketConnected().ToString() + "\r\nError Msg : " + ex.Message);
            }
        }

        public void Dispose()
        {
            // Disconnects before marking the instance disposed, so the socket is closed whenever
            // Dispose is called.
            DoneUsingRNG();

            Dispose(true);

            GC.SuppressFinalize(this);
        }

        ~RNG_Random()
        {

        }
        #region IDisposable Members

        /// <summary>
        /// Only records that disposal happened; releasing the socket is done by DoneUsingRNG in the
        /// public Dispose.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
            }
            _disposed = true;
        }

        #endregion //IDisposable Members

        /// <summary>
        /// Reuses the existing client if there is one, closes it when connected, then points it at
        /// the new endpoint. The result is the live connection state, so it is false after any
        /// logged exception or when either string is empty.
        /// </summary>
        public bool ReConnectRNGServer(string strServerIP, string strServerPort)
        {
            try
            {
                if (_mRngClientSocket == null)
                {
                    _mRngClientSocket = new RNGTCPClient();
                }
                if (_mRngClientSocket.IsSocketConnected())
                {
                    _mRngClientSocket.Disconnect();
                }

                if (strServerIP != string.Empty && strServerPort != string.Empty)
                {
                    _mRngClientSocket.SetupIPPort(strServerIP, strServerPort);
                    _mRngClientSocket.Connect();
                }
            }
            catch (Exception ex)
            {
                _mOLogFile.ErrorLog("", "Error ReConnectRNGServer Connected Svr : " + _mRngClientSocket.IsSocketConnected().ToString() + "\r\nError Msg : " + ex.Message);
            }

            return _mRngClientSocket.IsSocketConnected();
        }

        public bool IsOK()
        {
            return _mRngClientSocket.IsSocketConnected();
        }
        /// <summary>
        /// Used by Dispose; other calls on this instance afterwards go through IsSocketConnected
        /// and reconnect on demand.
        /// </summary>
        public void DoneUsingRNG()
        {
            _mRngClientSocket.Disconnect();
        }

        /// <summary>
        /// Requests one integer in a range. Example: (1, 6) sends "VIDEO|1|6|Ed"; a reply "4|Ed\0"
        /// yields 4. Any timeout, parse failure or exception returns -1.
        /// </summary>
        public int RNG_Next(int iminValue, int imaxValue)
        {
            int iNextValue = -1;
            bool bRecieveSucceed = false;
            // Starts true so an already connected socket skips the Connect step and goes straight
            // to sending.
            bool bIsSocketConnected = true;
            string sSendMessage = "";

            string strResult = "";
            try
            {
                sSendMessage = "VIDEO|" + iminValue.ToString() + "|" + imaxValue.ToString() + "|Ed";

                // The parse and the error logs below both read this same field, so it is emptied
                // before the request goes out.
                _mRngClientSocket.m_strReceivedData = "";
                // Only one Connect is tried per call; if it fails, no message is sent and the call
                // ends on the timeout path.
                if (!_mRngClientSocket.IsSocketConnected())
                {
                    _mRngClientSocket.Connect();
                    bIsSocketConnected = _mRngClientSocket.IsSocketConnected();
                }

                if (bIsSocketConnected)
                {
                    for (int i = 0; i < _iTryAmount; i++)
                    {
                        // Each attempt resends the whole request and gets a fresh deadline.
                        _mRngClientSocket.SendMessage(sSendMessage);
                        DateTime dDataTimeOut = System.DateTime.Now;
                        dDataTimeOut = dDataTimeOut.AddSeconds(_dTimeOutSecs);
                        // This class only reads the flag; nothing in this file sets it.
                        while (_mRngClientSocket.m_bAlDataRecieved != true && dDataTimeOut > System.DateTime.Now)
                        {
                            Thread.Sleep(2);
                        }
                        if (_mRngClientSocket.m_bAlDataRecieved == true)
                        {
                            bRecieveSucceed = _mRngClientSocket.m_bAlDataRecieved;
                            break;
                        }
                    }

                }
                if (bRecieveSucceed == true)
                {
                    // Keeps text before the first "|Ed\0". If the terminator is missing, IndexOf
                    // gives -1, Substring throws, and the general catch returns -1.
                    strResult = _mRngClientSocket.m_strReceivedData.Substring(0, _mRngClientSocket.m_strReceivedData.IndexOf("|Ed\0"));
                    // A reply such as "abc|Ed\0" reaches here as "abc" and raises FormatException.
                    iNextValue = Convert.ToInt32(strResult);
                }
                else
                {
                    iNextValue = -1;
                    _mOLogFile.ErrorLog("", "Error RNG_Next : Client - Time out from server");
                }
            }
            catch (FormatException e)
            {
                Console.WriteLine("RNG_Next ERROR FORMAT : {0}  --> " + strResult, e.Message);
                iNextValue = -1;
                _mOLogFile.ErrorLog("", "Error(FormatException) RNG_Next : RNG_Next ERROR FORMAT : {0}  --> " + strResult + "\r\n Msg : " + e.Message);
            }
            catch (Exception exc)
            {
                string strExc = "";
                strExc = iminValue.ToString() + "|" + imaxValue.ToString() + " - " + _mRngClientSocket.m_strReceivedData;
                Console.WriteLine("RNG_Next ERROR : {0} - " + strExc, exc.Message);
                iNextValue = -1;
                _mOLogFile.ErrorLog("", "Error(Exception) RNG_Next : " + strExc + "\r\nMsg : " + exc.Message);
            }

            return iNextValue;
        }

        /// <summary>
        /// Requests a set of values, e.g. (1, 52, 5, false) sends "POKER|1|52|5|0|Ed". The reply
        /// text before "|Ed\0" is returned unparsed; failures return "-1|" followed by a reason.
        /// </summary>
        public string RNG_GetDeck(int iminValue, int imaxValue, int iResultAmount, bool bReuseCards)
        {
            bool bRecieveSucceed = false;
            bool bIsSocketConnected = true;
            StringBuilder sbSendMessage = new StringBuilder();

            string strResult = "";
            try
            {
                sbSendMessage.Append("POKER|");
                sbSendMessage.Append(iminValue.ToString());
                sbSendMessage.Append('|');
                sbSendMessage.Append(imaxValue.ToString());
                sbSendMessage.Append('|');
                sbSendMessage.Append(iResultAmount.ToString());
                sbSendMessage.Append('|');
                // The reuse choice travels as a single digit, 1 or 0.
                sbSendMessage.Append(bReuseCards ? '1' : '0');
                sbSendMessage.Append("|Ed");

                _mRngClientSocket.m_strReceivedData = "";

                if (!_mRngClientSocket.IsSocketConnected())
                {
                    _mRngClientSocket.Connect();
                    bIsSocketConnected = _mRngClientSocket.IsSocketConnected();
                }

                if (bIsSocketConnected)
                {
                    for (int i = 0; i < _iTryAmount; i++)
                    {
                        _mRngClientSocket.SendMessage(sbSendMessage.ToString());

                        DateTime dDataTimeOut = System.DateTime.Now;
                        dDataTimeOut = dDataTimeOut.AddSeconds(_dTimeOutSecs);
                        while (_mRngClientSocket.m_bAlDataRecieved != true && System.DateTime.Now < dDataTimeOut)
                        {
                            Thread.Sleep(2);
                        }
                        if (_mRngClientSocket.m_bAlDataRecieved == true)
                        {
                            // Setting the counter to the attempt count ends the retry loop, just
                            // as break does in RNG_Next.
                            i = _iTryAmount;
                            bRecieveSucceed = _mRngClientSocket.m_bAlDataRecieved;

                        }
                    }
                }

                if (bRecieveSucceed == true)
                {
                    strResult = _mRngClientSocket.m_strReceivedData.Substring(0, _mRngClientSocket.m_strReceivedData.IndexOf("|Ed\0"));
                }
                else
                {
                    // Callers can detect failure by the leading "-1|" field, the same shape every
                    // failure path here returns.
                    strResult = "-1" + "|" + "Client - Time out from server.";
                    _mOLogFile.ErrorLog("", "Error RNG_GetDeck : Client - Time out from server");
                }
            }
            catch (FormatException e)
            {
                strResult = "-1" + "|" + "Client - " + e.Message;
                _mOLogFile.ErrorLog("", "Error(FormatException) RNG_GetDeck : RNG_Next ERROR FORMAT : {0}  --> " + strResult + "\r\n Msg : " + e.Message);
            }
            catch (Exception exc)
            {
                strResult = "-1" + "|" + "Client - " + exc.Message;
                string strExc = "";
                strExc = iminValue.ToString() + "|" + imaxValue.ToString() + " - " + _mRngClientSocket.m_strReceivedData;
                _mOLogFile.ErrorLog("", "Error(Exception) RNG_GetDeck : " + strExc + "\r\nMsg : " + exc.Message);
            }

            return strResult;
        }

        /// <summary>
        /// Requests one number between the two bounds, e.g. (100, 200) sends "TICKET|100|200|Ed";
        /// the reply is parsed exactly as in RNG_Next and every failure returns -1.
        /// </summary>
        public int RNG_TicketDraw(int iTicketStart, int iTicketEnd)
        {
            int iTicketDraw = -1;
            bool bRecieveSucceed = false;
            bool bIsSocketConnected = true;
            string sSendMessage = "";

            string strResult = "";
            try
            {
                sSendMessage = "TICKET|" + iTicketStart.ToString() + "|" + iTicketEnd.ToString() + "|Ed";

                _mRngClientSocket.m_strReceivedData = "";
                if (!_mRngClientSocket.IsSocketConnected())
                {
                    _mRngClientSocket.Connect();
                    bIsSocketConnected = _mRngClientSocket.IsSocketConnected();
                }

                if (bIsSocketConnected)
                {
                    for (int i = 0; i < _iTryAmount; i++)
                    {
                        _mRngClientSocket.SendMessage(sSendMessage);
                        DateTime dDataTimeOut = System.DateTime.Now;
                        dDataTimeOut = dDataTimeOut.AddSeconds(_dTimeOutSecs);
                        while (_mRngClientSocket.m_bAlDataRecieved != true && dDataTimeOut > System.DateTime.Now)
                        {
                            Thread.Sleep(2);
                        }
                        if (_mRngClientSocket.m_bAlDataRecieved == true)
                        {
                            i = _iTryAmount;
                            bRecieveSucceed = _mRngClientSocket.m_bAlDataRecieved;
                        }
                    }
                }
                if (bRecieveSucceed == true)
                {
                    // A reply without the "|Ed\0" terminator makes Substring throw, which the
                    // general catch turns into -1.
                    strResult = _mRngClientSocket.m_strReceivedData.Substring(0, _mRngClientSocket.m_strReceivedData.IndexOf("|Ed\0"));
                    iTicketDraw = Convert.ToInt32(strResult);
                }
                else
                {
                    iTicketDraw = -1;
                    _mOLogFile.ErrorLog("", "Error RNG_TicketDraw : Client - Time out from server");
                }
            }
            catch (FormatException e)
            {
                Console.WriteLine("RNG_TicketDraw ERROR FORMAT : {0}  --> " + strResult, e.Message);
                iTicketDraw = -1;
                _mOLogFile.ErrorLog("", "Error(FormatException) RNG_TicketDraw : RNG_Next ERROR FORMAT : {0}  --> " + strResult + "\r\n Msg : " + e.Message);
            }
            catch (Exception exc)
            {
                string strExc = "";
                strExc = iTicketStart.ToString() + "|" + iTicketEnd.ToString() + " - " + _mRngClientSocket.m_strReceivedData;
                Console.WriteLine("RNG_TicketDraw ERROR : {0} - " + strExc, exc.Message);
                iTicketDraw = -1;
                _mOLogFile.ErrorLog("", "Error(Exception) RNG_TicketDraw : " + strExc + "\r\nMsg : " + exc.Message);
            }

            return iTicketDraw;
        }
    }
}
