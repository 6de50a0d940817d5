using CachingLayer.ConfigSection;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CachingLayer.Interfaces
{
    /// <summary>
    /// A layer of abstraction to our caching interfaces, also allows us to supply an interface to legacy code. 
    /// Please note that PCI/PII information should not go into the cache - If it has to for method completion, 
    /// please hash it out first
    /// </summary>
    public interface ICacheLayer
    {
        /// <summary>
        /// Cache layer configuration
        /// </summary>
        CacheConfig Configuration { get; }

        //----------------------------------------------------------------------------------//
        //Sub and maint level methods
        //----------------------------------------------------------------------------------//

        /// <summary>
        /// Check if the cache instance is connected to a cache server
        /// </summary>
        Task<Boolean> IsConnected();

        /// <summary>
        /// Open the connection to the given cache server
        /// </summary>
        Task<Boolean> ConnectAsync();

        //----------------------------------------------------------------------------------//
        // Database object methods
        //----------------------------------------------------------------------------------//

        /// <summary>
        /// Asynchonously refresh the value of a record in the cache without updating the key
        /// </summary>
        /// <param name="recordId">The id value of the record (used as key)</param>
        /// <param name="data">the data to add to the cache</param>
        /// <param name="absoluteExpireTime">The absolute expire time. (defaults to 60 seconds)</param>
        /// <param name="unusedExpireTime">The record unused expire time. (defaults to null)</param>
        /// <returns>A Task object</returns>
        Task RefreshRecordAsync<T>(string recordId, T data, TimeSpan? absoluteExpireTime = null, TimeSpan? unusedExpireTime = null);

        /// <summary>
        /// Refresh the value of a record in the cache synchronously without updating the key
        /// </summary>
        /// <param name="recordId">The id value of the record (used as key)</param>
        /// <param name="data">the data to add to the cache</param>
        /// <param name="absoluteExpireTime">The absolute expire time. (defaults to 60 seconds)</param>
        /// <param name="unusedExpireTime">The record unused expire time. (defaults to null)</param>
        void RefreshRecord<T>(string recordId, T data, TimeSpan? absoluteExpireTime = null, TimeSpan? unusedExpireTime = null);

        /// <summary>
        /// Asynchonously store a record in the cache
        /// </summary>
        /// <param name="recordId">The id value of the record (used as key)</param>
        /// <param name="data">the data to add to the cache</param>
        /// <param name="absoluteExpireTime">The absolute expire time. (defaults to 60 seconds)</param>
        /// <param name="unusedExpireTime">The record unused expire time. (defaults to null)</param>
        /// <returns>A Task that represents the work queued to execute in the ThreadPool.</returns>
        Task SetRecordAsync<T>(string recordId, T data, TimeSpan? absoluteExpireTime = null, TimeSpan? unusedExpireTime = null);

        /// <summary>
        /// Store a record in the cache Synchronously
        /// </summary>
        /// <param name="recordId">The id value of the record (used as key)</param>
        /// <param name="data">the data to add to the cache</param>
        /// <param name="absoluteExpireTime">The absolute expire time. (defaults to 60 seconds)</param>
        /// <param name="unusedExpireTime">The record unused expire time. (defaults to null)</param>
        void SetRecord<T>(string recordId, T data, TimeSpan? absoluteExpireTime = null, TimeSpan? unusedExpireTime = null);

        /// <summary>
        /// Asynchonously return the cached record for the given id
        /// </summary>
        /// <param name="recordId">The id value that is cached</param>
        /// <returns>Task<T> containing the value associated with key, or null if key does not exist</returns>
        /// <exception cref="Exception">exceptions</exception>
        Task<T> GetRecordAsync<T>(string recordId);

        /// <summary>
        /// Return the cached record synchronously for the given id
        /// </summary>
        /// <param name="recordId">The id value that is cached</param>
        T GetRecord<T>(string recordId);

        /// <summary>
        /// Asynchonously remove a record from the cache
        /// </summary>
        /// <param name="recordId">key to delete</param>
        /// <returns>A Task that represents the work queued to execute in the ThreadPool.</returns>
        Task RemoveRecordAsync(string recordId);

        /// <summary>
        /// Remove a record from the cache synchronously
        /// </summary>
        /// <param name="recordId">key to delete</param>
        void RemoveRecord(string recordId);

        //----------------------------------------------------------------------------------//
        //Caching management methods
        //----------------------------------------------------------------------------------//

        /// <summary>
        /// Force the cache to disconnect and the reconnect ot the cache server
        /// </summary>
        /// <returns>Task</returns>
        Task ForceReconnectAsync();

        /// <summary>
        /// Force the cache to disconnect and the reconnect ot the cache server
        /// </summary>
        void ForceReconnect();

        /// <summary>
        /// Asynchoniously close the connection to the cache server
        /// </summary>
        /// <returns>Task</returns>
        Task CloseConnectionAsync();

        /// <summary>
        /// Asynchoniously clear all records in the cache
        /// </summary>
        Task FlushDatabaseAsync();

        /// <summary>
        /// Clear all records in the cache
        /// </summary>
        void FlushDatabase();

        /// <summary>
        /// Asynchoniously get all the record keys
        /// </summary>
        /// <returns>Task</returns>
        Task<List<string>> GetAllKeysAsync();

        /// <summary>
        /// Get all the record keys
        /// </summary>
        /// <returns>The list of keys</returns>
        List<string> GetAllKeys();
    }
}
