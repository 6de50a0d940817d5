/*
 * Maps a CachingServerType value to a new cache service object, creating a fresh instance on every
 * call.
 */
using CachingLayer.ConfigSection;
using CachingLayer.Enumerations;
using CachingLayer.Interfaces;
using CachingLayer.Services;

namespace CachingLayer
{
    public class CacheFactory
    {
        public static ICacheLayer CreateCacheInstance(CachingServerType type)
        {
            switch (type)
            {
                case CachingServerType.Redis:
                    return new RedisCacheService();

                case CachingServerType.InMemoryCache:
                    return new InMemoryCacheService();

                case CachingServerType.Mongo:
                    return new MongoCacheService();

                // Any other enum value yields null, so callers must check the result before
                // calling ConnectAsync on it.
                default:
                    return null;
            }
        }
    }
}
