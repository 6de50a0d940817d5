/*
 * Sends framed text commands over one shared TCP connection to a remote display service, for
 * drawing actions and browser launch and stop. The constructor builds the shared static Client,
 * starts connecting and arms a 30-second timer that reconnects whenever the socket is down. Client
 * events are handled here and keep the static Connected flag current. The static Send methods all
 * go through the one m_client, so an instance must be built first.
 */
using System;
using System.Configuration;
using System.Text;
using System.Threading;

namespace TCPIP.Comms.Consumer
{
    /// <summary>
    /// Client class to connect to remote connections. 
    /// </summary>
    public class EdrawClient
    {
        /// <summary>
        /// Logger named "drawmessage"; all connection and message logging goes here.
        /// </summary>
        private static readonly log4net.ILog mLog = log4net.LogManager.GetLogger("drawmessage");

        /// <summary>
        /// Tcp/Ip communications protocol
        /// </summary>
        static public Client m_client = null;
        private static string m_useConsumer = "";
        /// <summary>
        /// Set and cleared only by the client event handler, so it reflects the last connect or
        /// lost event seen.
        /// </summary>
        public static bool Connected = false;
        public System.Timers.Timer _reconnectTimer;
        public EdrawClient(string useConsumer, string name, string ip, string port)
        {
            // The client, event hook and timer are created only when USE_TCP is "1"; otherwise
            // m_client is never assigned.
            if (ConfigurationManager.AppSettings["USE_TCP"] == "1")
            {
                mLog.Info("[TCPIP_EVENT] CIS CONNECTED");
                int keepAlive = int.Parse(ConfigurationManager.AppSettings["USE_TCP_KEEP_ALIVE"]);
                m_client = new Client(ip, int.Parse(port), keepAlive, false);
                // The handler must be attached before BeginConnect so the connect result reaches
                // it.
                m_client.OnTCIPIPClientEvent += new TCPIPClientEvent(M_client_OnTCIPIPClientEvent);
                m_client.BeginConnect();
                StartTimer();
            }
        }
        /// <summary>
        /// Fires every 30 000 ms until stopped; each tick runs the reconnect check.
        /// </summary>
        private void StartTimer() {
            _reconnectTimer = new System.Timers.Timer();
            _reconnectTimer.Interval = (30 * 1000);
            _reconnectTimer.Enabled = true;
            _reconnectTimer.Elapsed += _reconnectTimer_Elapsed;
            _reconnectTimer.Start();
        }
        private void _reconnectTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
           // Checks the Client's own socket state rather than the Connected flag, then starts a
           // new connect attempt if the socket is down.
           if (!m_client.m_socketConnected)
                     m_client.BeginConnect();

        }
        private void M_client_OnTCIPIPClientEvent(Client clientSocket, ClientEventType clientEventType, int messageCount, string message)
        {
            // Only connect-succeeded and connection-lost change state; every other event type is
            // ignored.
            switch (clientEventType)
            {
                case ClientEventType.kClientEvent_ConnectSucceeded:
                    mLog.Info("[TCPIP_EVENT] CIS CONNECTED");
                    Connected = true;
                    break;
                default:
                    break;
                case ClientEventType.kClientEvent_ConnectionLost:
                    mLog.Error("[TCPIP CONNECTION CLOSED] CIS has closed the connection. " + message);
                    Connected = false;
                    break;
            }
        }

        //Metodo estatico para enviar mensajes edraw
        static public void SendShow()
        {
            StringBuilder mess = new StringBuilder();
            // Each message is wrapped in ASCII STX (0x02) and ETX (0x03) control characters, with
            // KEY="value" attributes in between.
            mess.Append("\x0002");
            mess.Append(@"EXC=""EDRAW"" GAMETYPE=""GFTG"" ACTION=""SHOW""");
            mess.Append("\x0003");
            m_client.BeginSend(mess.ToString());
        }
        
        static public void SendInit(string url)
        {
            // The setting is in minutes and is turned into seconds for AUTOCLOSECHROMESEC.
            string sTime = ConfigurationManager.AppSettings["AutoCloseTime_mm"];
            // If the setting is missing or empty, 1800 seconds is used unchanged.
            int iTime = 1800;
            if (!String.IsNullOrEmpty(sTime)) {
                // For example "5" gives 300 seconds; a value TryParse cannot read leaves iTime at
                // 0, so 0 is sent.
                Int32.TryParse(sTime, out iTime); iTime *= 60;
            }

            StringBuilder mess = new StringBuilder();
            // The flags go in one attribute, separated by "; ".
            string chromeFlags = "--autoplay-policy=no-user-gesture-required; --kiosk; --icognito; --disk-cache-dir=/dev/null; --disk-cache-size=1";

            mess.Append("\x0002");
            // TERMINALACTION and TERMINALLIST are sent as empty strings through the {""}
            // interpolations.
            mess.Append($@"EXC=""CIS"" COMMAND=""LAUNCHCHROME"" AUTOCLOSECHROMESEC=""{iTime}"" URL=""{url}"" TERMINALACTION=""{""}"" TERMINALLIST=""{""}"" CHROMEFLAGS=""{chromeFlags}""");
            mess.Append("\x0003");
            mLog.Debug("[Init Message] " + mess.ToString());
            m_client.BeginSend(mess.ToString());

        }
        static public void SendClose()
        {
            StringBuilder mess = new StringBuilder();
            mess.Append("\x0002");
            // AUTOCLOSECHROMESEC is sent as 0 along with the stop command.
            mess.Append(@"EXC=""CIS"" COMMAND=""STOPCHROME"" AUTOCLOSECHROMESEC=""0""");
            mess.Append("\x0003");
            m_client.BeginSend(mess.ToString());
        }
        static public void SendHide()
        {
            StringBuilder mess = new StringBuilder();
            mess.Append("\x0002");
            mess.Append(@"EXC=""EDRAW"" GAMETYPE=""GFTG"" ACTION=""HIDE""");
            mess.Append("\x0003");
            m_client.BeginSend(mess.ToString());
        }
        static public void SendReset()
        {
            StringBuilder mess = new StringBuilder();
            mess.Append("\x0002");
            mess.Append(@"EXC=""EDRAW"" GAMETYPE=""GFTG"" ACTION=""RESET""");
            mess.Append("\x0003");
            m_client.BeginSend(mess.ToString());
        }

      
        static public void SendPause()
        {
            StringBuilder mess = new StringBuilder();
            mess.Append("\x0002");
            mess.Append(@"EXC=""EDRAW"" GAMETYPE=""GFTG"" ACTION=""PAUSE""");
            mess.Append("\x0003");
            m_client.BeginSend(mess.ToString());
        }
        static public void SendContinue()
        {
            StringBuilder mess = new StringBuilder();
            mess.Append("\x0002");
            mess.Append(@"EXC=""EDRAW"" GAMETYPE=""GFTG"" ACTION=""CONTINUE""");
            mess.Append("\x0003");
            m_client.BeginSend(mess.ToString());
        }
        /// <summary>
        /// The seconds value is written as its decimal text in the TIME attribute.
        /// </summary>
        static public void SendAddTime(int seconds)
        {
            StringBuilder mess = new StringBuilder();
            mess.Append("\x0002");
            mess.Append($@"EXC=""EDRAW"" GAMETYPE=""GFTG"" ACTION=""ADDTIME"" TIME=""{seconds}""");
            mess.Append("\x0003");
            m_client.BeginSend(mess.ToString());
        }
        static public void SendWinner(string ticketNumber, string account, string guestName, string prizeName)
        {
            StringBuilder mess = new StringBuilder();
            mess.Append("\x0002");
            // The ticket, account, guest and prize values are put into the quoted attributes
            // exactly as given.
            mess.Append(@"EXC=""EDRAW"" GAMETYPE=""GFTG"" ACTION=""START"" CARD=""" + ticketNumber + @""" MVGNUMBER=""" + account + @""" NAME=""" + guestName + @""" PRIZE=""" + prizeName + @"""");
            mess.Append("\x0003");
            m_client.BeginSend(mess.ToString());
        }

        /// <summary>
        /// Sends ACTION="STOP" to the drawing display.
        /// </summary>
        static public void SendWon()
        {
            StringBuilder mess = new StringBuilder();
            mess.Append("\x0002");
            mess.Append(@"EXC=""EDRAW"" GAMETYPE=""GFTG"" ACTION=""STOP""");
            mess.Append("\x0003");
            m_client.BeginSend(mess.ToString());
        }

       
    }
}
