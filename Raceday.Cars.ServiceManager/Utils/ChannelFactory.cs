using log4net;
using Raceday.Cars.ServiceManager.Utils;
using System;
using System.ServiceModel;

namespace Raceday.Cars.ServiceManager.Utils
{
    public class ChannelFactory
    {
        /// <summary>
        /// Creates and opens a channel. On failure it aborts the factory, logs the exception and its
        /// inner exception and returns default(T), which is null for interface contracts, instead of throwing.
        /// </summary>
        public static T CreateChannel<T>(System.ServiceModel.Channels.Binding binding, string endpointAddress)
        {
            System.ServiceModel.ChannelFactory<T> factory = null;
            try
            {
                factory = new System.ServiceModel.ChannelFactory<T>(binding, endpointAddress);
                T channel = factory.CreateChannel();
                ((ICommunicationObject)channel).Open();
                return channel;
            }
            catch (Exception lExc)
            {
                factory?.Abort();
                pLog.Error("[ChannelFactory] CreateChannel", lExc);
                if (lExc.InnerException != null)
                {
                    pLog.Error("[ChannelFactory] CreateChannel --> INNER", lExc.InnerException);
                }
            }
            return default(T);
        }

        /// <summary>
        /// Close errors abort the channel and are logged, not thrown, so calling this from a finally block cannot replace
        /// an earlier exception. A null channel also ends up in this catch.
        /// </summary>
        public static void CloseChannel<T>(T channel)
        {
            try
            {
                ((ICommunicationObject)channel).Close();
            }
            catch (Exception lExc)
            {
                (channel as ICommunicationObject)?.Abort();
                pLog.Error("[ChannelFactory] CloseChannel", lExc);
                if (lExc.InnerException != null)
                {
                    pLog.Error("[ChannelFactory] CloseChannel --> INNER", lExc.InnerException);
                }
            }
        }

        private static readonly ILog pLog = LogManager.GetLogger("raceday");
    }
}
