/*
 * Keeps a TCP connection to a license server open and regularly asks it whether the license is
 * valid. The constructor creates the shared static client, subscribes to its events, starts
 * connecting and starts two timers. One timer resends the request every configured number of
 * minutes. The other retries the connection every 30 seconds. Each connect sends a request at
 * once, and each reply that names the expected executable has its VALUE raised through the static
 * OnLicenseProcessed event.
 */
using System;
using System.Text;
using TCPIP.Comms;
using System.Timers;
using System.Configuration;

namespace TCPIP.Comms.License
{
    public class LicenseClient
    {
        /// <summary>
        /// Static, so SendLicenseRequest uses whichever client the most recent constructor created.
        /// </summary>
        public static Client m_client = null;
        static string m_useConsumer = "";

        public static event LicenseProcessed OnLicenseProcessed;

        public delegate void LicenseProcessed(bool valid);

        public static bool Connected = false;
        public Timer _timer;
        public Timer _reconnectTimer;
        public LicenseClient(string useConsumer, string name, string ip, string port)
        {
            // int.Parse throws if the port string is not an integer.
            m_client = new Client(ip, int.Parse(port), 5, false);

            m_client.OnTCIPIPClientEvent += M_client_OnTCIPIPClientEvent;

            m_client.BeginConnect();

            StartTimer();
        }

        private void StartTimer()
        {
            int timerInterval = 60;
            // A missing, non-numeric, zero or negative setting falls back to 60 minutes, so "15"
            // gives 15 * 60 * 1000 = 900000 ms.
            if (!int.TryParse(ConfigurationManager.AppSettings["LicenseCheckMinutes"], out timerInterval) || timerInterval <= 0)
            {
                timerInterval = 60;
            }
            _timer = new Timer();

            _timer.Interval = (double)(timerInterval * 60 * 1000);
            _timer.Enabled = true;
            _timer.Elapsed += _timer_Elapsed;

            _timer.Start();

            _reconnectTimer = new Timer();

            _reconnectTimer.Interval = 30 * 1000;
            _reconnectTimer.Enabled = true;
            _reconnectTimer.Elapsed += _reconnectTimer_Elapsed;
            _reconnectTimer.Start();
        }

        private void _reconnectTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The client's own socket flag decides whether to reconnect, so an open connection is
            // left alone.
            if (!m_client.m_socketConnected)
            {
                m_client.BeginConnect();
            }
        }

        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            SendLicenseRequest();
        }

        private void M_client_OnTCIPIPClientEvent(Client clientSocket, ClientEventType clientEventType, int messageCount, string message)
        {
            switch (clientEventType)
            {                
                case ClientEventType.Connected:                    
                    Connected = true;
                    SendLicenseRequest();
                    break;
                case ClientEventType.Disconnected:
                    Connected = false;
                    // Reconnects at once; the 30-second timer keeps retrying if this attempt
                    // fails.
                    m_client.BeginConnect();
                    break;
                case ClientEventType.Message:
                    ProcessLicenseRequest(message);                  
                    break;
            }
        }

        public static void SendLicenseRequest()
        {
            StringBuilder sbBuiltString = new StringBuilder();
            // Frame: STX, then space-separated quoted key=value pairs (char 34 is a double quote),
            // then ETX, e.g. STX"EXC"="INCENTI5" "PRODUCT"="INCENTI5"
            // "COMMAND"="LICENSEREQUEST"ETX.
            sbBuiltString.Append(((char)2).ToString());

            sbBuiltString.Append(((char)34).ToString() + "EXC" + ((char)34).ToString() + "=" + ((char)34).ToString() + "INCENTI5" + ((char)34).ToString() + " ");
            sbBuiltString.Append(((char)34).ToString() + "PRODUCT" + ((char)34).ToString() + "=" + ((char)34).ToString() + "INCENTI5" + ((char)34).ToString() + " ");
            sbBuiltString.Append(((char)34).ToString() + "COMMAND" + ((char)34).ToString() + "=" + ((char)34).ToString() + "LICENSEREQUEST" + ((char)34).ToString());

            sbBuiltString.Append(((char)3).ToString());

            m_client.BeginSend(sbBuiltString.ToString());
        }

        public void ProcessLicenseRequest(string strMessage)
        {
            bool valid = false;

            // The STX and ETX framing bytes are removed before key lookup.
            strMessage = strMessage.Replace(((char)2).ToString(), "").Replace(((char)3).ToString(), "");

            string strExcecutableName = GenFunc.NetworkUtilities.ProcessParameter("EXC", strMessage);
            // Replies with no EXC, or for another executable, return without raising the event.
            if (string.IsNullOrEmpty(strExcecutableName)) { return; }
            if (strExcecutableName != "INCENTI5") { return; }

            // A missing or unparsable VALUE leaves valid false, so the event reports an invalid
            // license.
            bool.TryParse(GenFunc.NetworkUtilities.ProcessParameter("VALUE", strMessage),out valid);

            if(OnLicenseProcessed != null)
            {
                OnLicenseProcessed(valid);
            }

        }
    }
}
