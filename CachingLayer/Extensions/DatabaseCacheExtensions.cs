using Newtonsoft.Json;
using StackExchange.Redis;
using System;
using System.Threading.Tasks;

namespace CachingLayer.Extensions
{
    /// <summary>
    /// Holder for the redis cache provider extensions
    /// </summary>
    public static class DatabaseCacheExtensions
    {
        #region Async Methods

        /// <summary>
        /// Asynchonously refresh a record in the cache without updating the key
        /// </summary>
        /// <param name="cache">Database connection in which to refresh the value with the given key</param>
        /// <param name="recordId">The id value of the record (used as key)</param>
        /// <param name="data">the data to add to the cache</param>
        /// <param name="absoluteExpireTime">The absolute expire time. (defaults to 60 seconds)</param>
        /// <param name="unusedExpireTime">The record unused expire time. (defaults to null)</param>
        /// <returns>A Task object</returns>
        public static async Task DI_RefreshRecordAsync<T>(this IDatabase cache, string recordId, T data, TimeSpan? absoluteExpireTime = null, TimeSpan? unusedExpireTime = null)
        {
            // The value is stored as a JSON string, so any type Json.NET can round-trip works; a
            // null data serializes to the text "null".
            var jsonData = JsonConvert.SerializeObject(data);
            // A null expiry becomes 60 seconds here, unlike the set methods, so a refresh never
            // leaves a key without expiry. The unused expire time is ignored.
            await cache.StringSetAsync(recordId, jsonData, (absoluteExpireTime == null) ? TimeSpan.FromSeconds(60) : absoluteExpireTime);
        }

        /// <summary>
        /// Asynchonously store a record in the cache
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <param name="cache">Database connection in which to add the cache record</param>
        /// <param name="recordId">The id value of the record (used as key)</param>
        /// <param name="data">the data to add to the cache</param>
        /// <param name="absoluteExpireTime">The absolute expire time. (defaults to no expiry)</param>
        /// <param name="unusedExpireTime">The record unused expire time. (defaults to null)</param>
        /// <returns>A task that represents the work queued to execute in the ThreadPool.</returns>
        public static async Task DI_SetRecordAsync<T>(this IDatabase cache, string recordId, T data, TimeSpan? absoluteExpireTime = null, TimeSpan? unusedExpireTime = null)
        {
            // Serialized the same way as the refresh methods so the get methods can read records
            // written by either.
            var jsonData = JsonConvert.SerializeObject(data);
            // A null expiry is passed through, so the key never expires unless a later write sets
            // one. The unused expire time is ignored.
            await cache.StringSetAsync(recordId, jsonData, absoluteExpireTime, flags: CommandFlags.None);
        }

        /// <summary>
        /// Asynchonously return the cached record for the given id
        /// </summary>
        /// <typeparam name="T">The type of object we are expecting to get returned</typeparam>
        /// <param name="cache">Database connection in which to get the record</param>
        /// <param name="recordId">The id value that is cached</param>
        /// <returns>A task that represents the work queued to execute in the ThreadPool. Task<T> containing the value associated with key, or null if key does not exist</returns>
        public static async Task<T> DI_GetRecordAsync<T>(this IDatabase cache, string recordId)
        {
            // A missing key comes back as a null RedisValue, which the string check below treats
            // as empty.
            var jsonData = await cache.StringGetAsync(recordId, flags: CommandFlags.None);

            // Missing or empty values yield default(T), so callers cannot tell a missing key from
            // a stored default for value types.
            if (string.IsNullOrEmpty(jsonData))
                return default(T);

            // A value of another shape than T throws here; nothing catches it.
            return JsonConvert.DeserializeObject<T>(jsonData);
        }

        /// <summary>
        /// Asynchonously remove a record from the cache
        /// </summary>
        /// <param name="cache">Database connection in which to remove the given key</param>
        /// <param name="recordId">The Id of the record</param>
        /// <returns>A Task that represents the work queued to execute in the ThreadPool.</returns>
        public static async Task DI_RemoveRecordAsync(this IDatabase cache, string recordId)
        {
            // Deleting a key that does not exist is not an error.
            await cache.KeyDeleteAsync(recordId, CommandFlags.None);
        }

        #endregion Async Methods

        #region Sync Methods

        /// <summary>
        /// Refresh a record in the cache without updating the key
        /// </summary>
        /// <param name="cache">Database connection in which to refresh the value with the given key</param>
        /// <param name="recordId">The id value of the record (used as key)</param>
        /// <param name="data">the data to add to the cache</param>
        /// <param name="absoluteExpireTime">The absolute expire time. (defaults to 60 seconds)</param>
        /// <param name="unusedExpireTime">The record unused expire time. (defaults to null)</param>
        public static void DI_RefreshRecord<T>(this IDatabase cache, string recordId, T data, TimeSpan? absoluteExpireTime = null, TimeSpan? unusedExpireTime = null)
        {
            var jsonData = JsonConvert.SerializeObject(data);
            // Same 60 second default as the async refresh; keep the two in step.
            cache.StringSet(recordId, jsonData, (absoluteExpireTime == null) ? TimeSpan.FromSeconds(60) : absoluteExpireTime);
        }
        /// <summary>
        /// Store a record in the cache
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <param name="cache">Database connection in which to add the cache record</param>
        /// <param name="recordId">The id value of the record (used as key)</param>
        /// <param name="data">the data to add to the cache</param>
        /// <param name="absoluteExpireTime">The absolute expire time. (defaults to no expiry)</param>
        /// <param name="unusedExpireTime">The record unused expire time. (defaults to null)</param>
        public static void DI_SetRecord<T>(this IDatabase cache, string recordId, T data, TimeSpan? absoluteExpireTime = null, TimeSpan? unusedExpireTime = null)
        {
            var jsonData = JsonConvert.SerializeObject(data);
            // Null expiry means the key persists with no time limit.
            cache.StringSet(recordId, jsonData, absoluteExpireTime, flags: CommandFlags.None);
        }

        /// <summary>
        /// Return the cached record for the given id
        /// </summary>
        /// <typeparam name="T">The type of object we are expecting to get returned</typeparam>
        /// <param name="cache">Database connection in which to get the record</param>
        /// <param name="recordId">The id value that is cached</param>
        /// <returns>The value associated with key, or the default value if key does not exist</returns>
        public static T DI_GetRecord<T>(this IDatabase cache, string recordId)
        {
            var jsonData = cache.StringGet(recordId, flags: CommandFlags.None);

            // Missing and empty values both give default(T).
            if (string.IsNullOrEmpty(jsonData))
                return default(T);

            // Deserialization failures propagate to the caller.
            return JsonConvert.DeserializeObject<T>(jsonData);
        }

        /// <summary>
        /// Remove a record from the cache
        /// </summary>
        /// <param name="cache">Database connection in which to remove the given key</param>
        /// <param name="recordId">The Id of the record</param>
        /// <returns>void</returns>
        public static void DI_RemoveRecord(this IDatabase cache, string recordId)
        {
            // Returns no result, so callers cannot see whether a key was removed.
            cache.KeyDelete(recordId, CommandFlags.None);
        }

        #endregion Sync Methods
    }
}
