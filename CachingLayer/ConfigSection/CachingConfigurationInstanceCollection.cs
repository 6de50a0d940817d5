/*
 * Lets the configuration system read the instances list. CreateNewElement supplies a blank element
 * for each entry, GetElementKey identifies each entry by its CacheType, and the indexer returns
 * entries by position.
 */
using System.Configuration;

namespace CachingLayer.ConfigSection
{
    /// <summary>
    /// The "instances" list of the CachingConfiguration section, one element per cache type.
    /// </summary>
    public class CachingConfigurationInstanceCollection : ConfigurationElementCollection
    {
        public CachingConfigurationInstanceElement this[int index]
        {
            get
            {
                return (CachingConfigurationInstanceElement)BaseGet(index);
            }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new CachingConfigurationInstanceElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // Entries are keyed by cache type, not by position, so two entries with the same
            // CacheType share one key.
            return ((CachingConfigurationInstanceElement)element).CacheType;
        }
    }
}
