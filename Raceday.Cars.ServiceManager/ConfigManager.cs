/*
 * Reads the RacedayCarsAddress app setting once, in the static constructor, and exposes it as
 * RacedayServiceUri. BindingType is set to nettcp when the address starts with "net.tcp" in any
 * letter case, and to http otherwise.
 */
using Raceday.Cars.ServiceManager.Utils;
using System;
using System.Configuration;
using System.ServiceModel;
using log4net;

namespace Raceday.Cars.ServiceManager
{
    public class ConfigManager
    {
        private static readonly ILog pLog = LogManager.GetLogger("raceday");
        public static BindingFactory.bindingTypes BindingType { get; set; }

        public static string RacedayServiceUri;

        static ConfigManager()
        {
            string lAddress = ConfigurationManager.AppSettings["RacedayCarsAddress"];

            if (String.IsNullOrEmpty(lAddress))
            {
                pLog.Fatal("[ConfigManager] Config is null or empty. Check Server AppSettings for key RacedayCarsAddress");
                // On a missing or empty setting, both members keep their default values, so
                // RacedayServiceUri stays null.
                return;
            }

            if (lAddress.ToLower().StartsWith("net.tcp"))
            {
                BindingType = BindingFactory.bindingTypes.nettcp;
            }
            else
            {
                BindingType = BindingFactory.bindingTypes.http;
            }

            RacedayServiceUri = lAddress;

        }
    }
}
