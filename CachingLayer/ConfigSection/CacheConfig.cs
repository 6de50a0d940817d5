/*
 * Binds a custom configuration section whose "instances" collection holds one element per cache
 * setup. Each element carries required attributes: a type string marked as its key, enable flags,
 * a server string, and several cache durations. The duration getters turn the stored value into a
 * string and parse it with TimeSpan.Parse, so text that cannot be parsed only throws when the
 * property is read.
 */
using System;
using System.Configuration;

namespace CachingLayer.ConfigSection
{
    public class CacheConfig : ConfigurationSection
    {
        /// <summary>
        /// The base indexer returns object, so the stored collection is cast to its declared type.
        /// </summary>
        [ConfigurationProperty("instances")]
        [ConfigurationCollection(typeof(CachingConfigurationInstanceCollection))]
        public CachingConfigurationInstanceCollection CachingInstances
        { get { return (CachingConfigurationInstanceCollection)base["instances"]; } }
    }

    public class CachingConfigurationInstanceElement : ConfigurationElement
    {
        [ConfigurationProperty("type", IsRequired = true, IsKey = true)]
        public string CacheType { get { return (string)this["type"]; } set { this["type"] = value; } }

        /// <summary>
        /// Every attribute here is required, so an element that omits one fails when the section
        /// loads.
        /// </summary>
        [ConfigurationProperty("enabled", IsRequired = true)]
        public Boolean Enabled { get { return (Boolean)this["enabled"]; } set { this["enabled"] = value; } }

        [ConfigurationProperty("systemObjectCache", IsRequired = true)]
        public Boolean SystemObjectCache { get { return (Boolean)this["systemObjectCache"]; } set { this["systemObjectCache"] = value; } }

        /// <summary>
        /// For example, "00:05:00" reads back as five minutes. The setter stores the TimeSpan
        /// itself, and the getter goes back through its string form.
        /// </summary>
        [ConfigurationProperty("systemObjectCache_defaultCacheTime", IsRequired = true)]
        public TimeSpan SystemObjectCache_DefaultCacheTime { get { return TimeSpan.Parse(this["systemObjectCache_defaultCacheTime"].ToString()); } set { this["systemObjectCache_defaultCacheTime"] = value; } }

        [ConfigurationProperty("server", IsRequired = true)]
        public string Server { get { return (string)this["server"]; } set { this["server"] = value; } }

        [ConfigurationProperty("provider_defaultCacheTime", IsRequired = true)]
        public TimeSpan Provider_DefaultCacheTime { get { return TimeSpan.Parse(this["provider_defaultCacheTime"].ToString()); } set { this["provider_defaultCacheTime"] = value; } }

        [ConfigurationProperty("provider_customerDetailsCacheTime", IsRequired = true)]
        public TimeSpan Provider_CustomerDetailsCacheTime { get { return TimeSpan.Parse(this["provider_customerDetailsCacheTime"].ToString()); } set { this["provider_customerDetailsCacheTime"] = value; } }

        [ConfigurationProperty("provider_earningHistoryCacheTime", IsRequired = true)]
        public TimeSpan Provider_EarningHistoryCacheTime { get { return TimeSpan.Parse(this["provider_earningHistoryCacheTime"].ToString()); } set { this["provider_earningHistoryCacheTime"] = value; } }

        /// <summary>
        /// Read in the same way as the other durations above.
        /// </summary>
        [ConfigurationProperty("provider_balancesCacheTime", IsRequired = true)]
        public TimeSpan Provider_BalancesCacheTime { get { return TimeSpan.Parse(this["provider_balancesCacheTime"].ToString()); } set { this["provider_balancesCacheTime"] = value; } }
    }
}
