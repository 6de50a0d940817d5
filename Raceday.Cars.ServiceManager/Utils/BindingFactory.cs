/*
 * Builds the WCF binding that ConfigManager.BindingType selects, with security mode None for both
 * HTTP and TCP.
 */
using Raceday.Cars.ServiceManager.Utils;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Raceday.Cars.ServiceManager.Utils
{
    public class BindingFactory
    {
        public enum bindingTypes
        {
            http,
            nettcp
        }

        public static Binding CreateBinding()
        {
            Binding returnVal = null;

            // A value outside both cases leaves returnVal null, so the caller gets null instead of
            // an exception.
            switch (ConfigManager.BindingType)
            {
                case bindingTypes.http:
                    returnVal = new BasicHttpBinding(BasicHttpSecurityMode.None);
                    break;

                case bindingTypes.nettcp:
                    returnVal = new NetTcpBinding(SecurityMode.None);
                    break;
            }

            return returnVal;
        }
    }
}
