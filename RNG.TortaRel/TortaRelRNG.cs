#region Using directives

using log4net;

using RNG.Common.Interfaces;

using RNGClient_Lib.RNGClient_TCP;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

#endregion 

namespace RNG.TortaRel
{
    public class TortaRelRNG : IRNG, IDisposable
    {
        public TortaRelRNG()
        {
        }

        private RNG_Random Client;

        private static readonly ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private string _ip;  
        private string _port;

        public bool Connect(bool websocket, string source, string ip, string port)
        {
            _ip = ip;
            _port = port;
            Client = new RNG_Random(ip, port);
            if (Random(1, 10) < 0)
            {
                return false;
            }

            return true;
        }

        public int Random(int start, int end)
        {
            // RNG_TicketDraw returns -1 for a failed draw; up to three attempts are made before
            // timing out.
            int x = -1;
            for (int i = 0; i < 3; i++)
            {
                x = Client.RNG_TicketDraw(start, end);
                if(x != -1)
                {
                    break;
                }
            }

            if (x == -1)
            {
                log.Error($"[RNG] Failed to get a RNG result after 3 retries. IP : {_ip} PORT : {_port}");
                throw new TimeoutException("Could not retrieve valid RNG data after 3 retries");
            }

            return x;
        }

        /// <summary>
        /// Draws counter values one at a time, each with its own three attempts; a single failed
        /// draw throws and discards the values drawn so far.
        /// </summary>
        public List<int> RandomFrequency(int counter, int start, int end)
        {
            List<int> list = new List<int>();
            while (counter != 0)
            {
                int n = -1;
                for (int i = 0; i < 3; i++)
                {
                    n = Client.RNG_TicketDraw(start, end);
                    if (n != -1)
                    {
                        break;
                    }
                }

                if (n == -1)
                {
                    log.Error($"[RNG] Failed to get a RNG result after 3 retries. IP : {_ip} PORT : {_port}");
                    throw new TimeoutException("Could not retrieve valid RNG data after 3 retries");
                }

                counter--;
                list.Add(n);
            }

            return list;
        }

        public int GetRandomWithExclusion(RandomizeWithExclusionRequest request)
        {
            int data = -1;
            try
            {
                bool result = true;

                // Redraws until the value is outside ExclusionList, so the list must leave at
                // least one value in range or this never returns.
                while (result)
                {
                    data = Random(request.Start, request.End);
                    result = request.ExclusionList.Contains(data);
                }
                return data;
            }
            catch(TimeoutException e)
            {
                throw e;
            }
        }

        public List<int> RandomizeList(RandomizeListRequest request)
        {
            List<int> list = request.RandomizeList;
            try
            {
                if (list == null)
                {
                    return list;
                }

                int start = 0;
                // Moves a random element from the unpicked front (indices 0..i) to the end, so the
                // final order is the pick order. For [a,b,c], picks 1,0,0 give [b,a,c]. The
                // request's list is reordered in place and a copy is returned.
                for (int i = list.Count - 1; i > -1; i--)
                {
                    int num = Random(start, i);
                    list.Add(list[num]);
                    list.Remove(list[num]);
                }

                return list.ToList();
            }
            catch(TimeoutException e)
            {
                throw e;
            }
        }

        public bool Disconnect()
        {
            // Any exception from Dispose is reported as false rather than thrown.
            try
            {
                Client.Dispose();
                return true;
            }
            catch (Exception ex2)
            {
                _ = ex2.Message;
            }
            return false;
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
