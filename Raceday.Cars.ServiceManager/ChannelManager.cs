using log4net;
using System;
using System.ServiceModel;

namespace Raceday.Cars.ServiceManager
{
    public class ChannelManager
    {
        private static readonly ILog pLog = LogManager.GetLogger("raceday");
        /// <summary>
        /// Creates and opens a proxy. On any failure it aborts the factory, logs the error and its
        /// inner exception, then returns default(T), so callers must check for null rather than catch.
        /// </summary>
        public static T CreateChannel<T>(System.ServiceModel.Channels.Binding binding, string endpointAddress)
        {
            ChannelFactory<T> factory = null;
            try
            {
                factory = new ChannelFactory<T>
                           (binding,
                           endpointAddress);
                T serviceProxy = factory.CreateChannel();
                ((ICommunicationObject)serviceProxy).Open();
                return serviceProxy;
            }
            catch (Exception e)
            {
                factory?.Abort();
                pLog.Error("[ChannelManager] CreateChannel", e);
                if(e.InnerException != null)
                {
                    pLog.Error("[RACEDAY] CreateChannel --> INNER", e.InnerException); 
                }
            }

            return default(T);
        }


        /// <summary>
        /// Closes the proxy. A failure to close aborts the proxy and is logged and swallowed, never
        /// rethrown.
        /// </summary>
        public static void CloseChannel<T>(T channel)
        {
            try
            {
                ((ICommunicationObject)channel).Close();
            }
            catch (Exception e)
            {
                (channel as ICommunicationObject)?.Abort();
                pLog.Error("[ChannelManager] CloseChannel", e);
                if (e.InnerException != null)
                {
                    pLog.Error("[ChannelFactory] CloseChannel --> INNER", e.InnerException);
                }
            }
        }
    }
}
