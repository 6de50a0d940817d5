/*
 * Adapts a TCP random-number client to the IRNG interface, producing single draws, batches of
 * draws, draws that skip listed values, and list shuffles. Connect must run first, since it
 * creates the client every draw uses and makes a test draw. Each draw tries the client up to three
 * times, treats -1 as failure, and throws TimeoutException after three failures. Disconnect and
 * Dispose release the client.
 */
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

        /// <summary>
        /// These are kept only so the retry-failure log messages can name the endpoint.
        /// </summary>
        private string _ip;  
        private string _port;

        public bool Connect(bool websocket, string source, string ip, string port)
        {
            _ip = ip;
            _port = port;
            Client = new RNG_Random(ip, port);
            // If the test draw stays -1 after three attempts, Random throws TimeoutException out
            // of Connect rather than reaching this check.
            if (Random(1, 10) < 0)
            {
                return false;
            }

            return true;
        }

        public int Random(int start, int end)
        {
            // The loop stops at the first draw that is not -1, so later attempts run only after a
            // failure.
            int draw = -1;
            for (int i = 0; i < 3; i++)
            {
                draw = Client.RNG_TicketDraw(start, end);
                if(draw != -1)
                {
                    break;
                }
            }

            if (draw == -1)
            {
                log.Error($"[RNG] Failed to get a RNG result after 3 retries. IP : {_ip} PORT : {_port}");
                throw new TimeoutException("Could not retrieve valid RNG data after 3 retries");
            }

            return draw;
        }

        public List<int> RandomFrequency(int counter, int start, int end)
        {
            List<int> list = new List<int>();
            // A counter of zero returns an empty list, and each pass adds one draw.
            while (counter != 0)
            {
                int draw = -1;
                for (int i = 0; i < 3; i++)
                {
                    draw = Client.RNG_TicketDraw(start, end);
                    if (draw != -1)
                    {
                        break;
                    }
                }

                if (draw == -1)
                {
                    log.Error($"[RNG] Failed to get a RNG result after 3 retries. IP : {_ip} PORT : {_port}");
                    throw new TimeoutException("Could not retrieve valid RNG data after 3 retries");
                }

                counter--;
                list.Add(draw);
            }

            return list;
        }

        public int GetRandomWithExclusion(RandomizeWithExclusionRequest request)
        {
            int data = -1;
            try
            {
                bool excluded = true;

                // Draws repeat while the drawn value appears in ExclusionList, so the returned
                // value is never in that list.
                while (excluded)
                {
                    data = Random(request.Start, request.End);
                    excluded = request.ExclusionList.Contains(data);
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
                // This shuffles the caller's list in place by moving the element at a drawn index
                // to the end on each pass. For [5,6,7], drawing 0, then 1, then 0 moves 5, then 7,
                // then 6, giving [5,7,6]. ToList then returns a copy.
                for (int i = list.Count - 1; i > -1; i--)
                {
                    int randomIndex = Random(start, i);
                    list.Add(list[randomIndex]);
                    list.Remove(list[randomIndex]);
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
            try
            {
                // Any exception from disposing the client is swallowed and reported as false.
                Client.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                _ = ex.Message;
            }
            return false;
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
