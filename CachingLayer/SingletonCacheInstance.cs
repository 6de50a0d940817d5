/*
 * Holds process-wide static references to one cache service and to a provider cache built on it,
 * both configured from the CachingConfiguration section. Initialise must run before these
 * properties are read; it picks the backend, connects synchronously and records the connection
 * result.
 */
using System.Configuration;
using CachingLayer.ConfigSection;
using CachingLayer.Interfaces;
using CachingLayer.Enumerations;
using CachingLayer.Services;
using System;

namespace CachingLayer
{
    public class SingletonCacheInstance
    {
        public static ICacheLayer CacheInstance { get; set; }

        public static IProviderCache ProviderCache { get; set; }

        public static bool IsConnected { get; set; }

        public static void Initialise()
        {
            CacheConfig sectionConfig = (CacheConfig)ConfigurationManager.GetSection("CachingConfiguration");
            // Compares the first instance's CacheType case-insensitively: "redis" and "mongo"
            // select those backends, and any other value falls back to the in-memory cache.
            if (sectionConfig.CachingInstances[0].CacheType.ToLower() == "redis")
                CacheInstance = CacheFactory.CreateCacheInstance(CachingServerType.Redis);
            else if (sectionConfig.CachingInstances[0].CacheType.ToLower() == "mongo")
                CacheInstance = CacheFactory.CreateCacheInstance(CachingServerType.Mongo);
            else
                CacheInstance = CacheFactory.CreateCacheInstance(CachingServerType.InMemoryCache);

            // Blocks on the asynchronous connect; a false result is stored rather than thrown.
            IsConnected = CacheInstance.ConnectAsync().Result;

            ProviderCache = new ProviderCachingService();
            ProviderCache.CacheConfigInstances = sectionConfig.CachingInstances;
            ProviderCache.CacheInstance = CacheInstance;
        }


        /// <summary>
        /// The caller chooses the backend here, and the provider cache's CacheConfigInstances is
        /// left unassigned.
        /// </summary>
        public static void Initialise(CachingServerType type)
        {
            CacheConfig sectionConfig = (CacheConfig)ConfigurationManager.GetSection("CachingConfiguration");

            CacheInstance = CacheFactory.CreateCacheInstance(type);
            IsConnected = CacheInstance.ConnectAsync().Result;

            ProviderCache = new ProviderCachingService();
            ProviderCache.CacheInstance = CacheInstance;
        }
    }
}
