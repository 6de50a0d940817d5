using CachingLayer.ConfigSection;
using CachingLayer.Extensions;
using CachingLayer.Interfaces;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace CachingLayer.Services
{
    public partial class RedisCacheService : ICacheLayer
    {
        /// <summary>
        /// Taken from the Server attribute at connect time and used for every later connection,
        /// including reconnects.
        /// </summary>
        private string ConnectionString;
        private CacheConfig _configuration;

        public CacheConfig Configuration
        {
            get { return _configuration; }
            private set { _configuration = value; }
        }

        //Related to init
        private Lazy<ConnectionMultiplexer> lazyConnection;

        /// <summary>
        /// Make sure the cache is connected.
        /// </summary>
        /// <returns>Whether or not the cache was connected.</returns>
        async public Task<bool> ConnectAsync()
        {
            //Configure Redis based on the settings
            try
            {
                CacheConfig configuration = ConfigurationManager.GetSection("CachingConfiguration") as CacheConfig;
                //Check that the cache config defaults are defined
                if (configuration == null)
                {
                    // Configuration problems are raised as exceptions only to be caught below, so
                    // ConnectAsync turns all of them into a false result.
                    throw new ConfigurationErrorsException("The app.config/web.config file does not include a CachingConfiguration element");
                }
                //Check that the app has defined the instances
                if (configuration.CachingInstances == null || configuration.CachingInstances.Count == 0)
                {
                    throw new ConfigurationErrorsException("The app.config/web.config file does not include any CachingConfiguration instances");
                }
                //Check that the app only has one instance (there is only one radis instance per process)
                if (configuration.CachingInstances.Count > 1)
                {
                    // Exactly one instance is accepted because the connection fields here are per
                    // service, not per instance.
                    throw new ConfigurationErrorsException("The app.config/web.config file can only include one CachingConfiguration instance");
                }
                if (!configuration.CachingInstances[0].Enabled)
                {
                    // Disabled config returns false without creating a connection, so later record
                    // calls will fail on a null Connection.
                    return false;
                }
                if (String.IsNullOrEmpty(configuration.CachingInstances[0].Server))
                {
                    throw new ConfigurationErrorsException("The Server attribute for redis instance is null.");
                }
                ConnectionString = configuration.CachingInstances[0].Server;
                // The lazy connection is built but not read by the shown code; the live connection
                // is the one InitializeAsync opens.
                lazyConnection = CreateConnection();

                await InitializeAsync();

                return true;
            }
            catch (Exception)
            {
                // The exception is dropped without being logged; only the false result reaches the
                // caller.
                return false;
            }
        }

        #region IsConnected
        public Task<bool> IsConnected()
        {
            // Always true, whatever the real connection state.
            return Task.FromResult<bool>(true);
        }
        #endregion

        #region RefreshRecord
        async public Task RefreshRecordAsync<T>(string recordId, T data,
            TimeSpan? absoluteExpireTime = null,
            TimeSpan? unusedExpireTime = null)
        {
            IDatabase cache = await GetDatabaseAsync();

            await cache.DI_RefreshRecordAsync(recordId, data, absoluteExpireTime, unusedExpireTime);
        }

        public void RefreshRecord<T>(string recordId, T data,
            TimeSpan? absoluteExpireTime = null,
            TimeSpan? unusedExpireTime = null)
        {
            // Blocks on the async call with .Result; faults come back wrapped in
            // AggregateException.
            IDatabase cache = GetDatabaseAsync().Result;

            cache.DI_RefreshRecord(recordId, data, absoluteExpireTime, unusedExpireTime);
        }
        #endregion

        #region SetRecord
        async public Task SetRecordAsync<T>(string recordId, T data,
            TimeSpan? absoluteExpireTime = null,
            TimeSpan? unusedExpireTime = null)
        {
            IDatabase cache = await GetDatabaseAsync();

            await cache.DI_SetRecordAsync(recordId, data, absoluteExpireTime, unusedExpireTime);
        }

        public void SetRecord<T>(string recordId, T data,
            TimeSpan? absoluteExpireTime = null,
            TimeSpan? unusedExpireTime = null)
        {
            IDatabase cache = GetDatabaseAsync().Result;

            cache.DI_SetRecord(recordId, data, absoluteExpireTime, unusedExpireTime);
        }
        #endregion

        #region GetRecord
        async public Task<T> GetRecordAsync<T>(string recordId)
        {
            IDatabase cache = await GetDatabaseAsync();

            return await cache.DI_GetRecordAsync<T>(recordId);
        }

        public T GetRecord<T>(string recordId)
        {
            IDatabase cache = GetDatabaseAsync().Result;

            return cache.DI_GetRecord<T>(recordId);
        }
        #endregion

        #region RemoveRecord
        async public Task RemoveRecordAsync(string recordId)
        {
            IDatabase cache = await GetDatabaseAsync();

            await cache.DI_RemoveRecordAsync(recordId);
        }

        public void RemoveRecord(string recordId)
        {
            IDatabase cache = GetDatabaseAsync().Result;

            cache.DI_RemoveRecord(recordId);
        }
        #endregion

        #region FlushDatabase
        async public Task FlushDatabaseAsync()
        {
            IDatabase cache = await GetDatabaseAsync();

            // Clears every key in the selected database, not just this service's prefixes.
            await cache.ExecuteAsync("flushdb");
        }
        public void FlushDatabase()
        {
            IDatabase cache = GetDatabaseAsync().Result;

            cache.Execute("flushdb");
        }

        #endregion

        #region GetAllKeys
        async public Task<List<string>> GetAllKeysAsync()
        {
            List<string> retVal = new List<string>();

            await GetDatabaseAsync();
            // The server is the connection's own endpoint, whatever form the Server setting takes.
            EndPoint endPoint = (await GetEndPointsAsync())[0];
            // Scans database -1 (the connection default) in pages of 250 with no pattern, so every
            // key is returned and the result can be large.
            var keys = (await GetServerAsync(endPoint)).Keys(-1, default(RedisValue), 250, 0L, 0, CommandFlags.None);
            retVal.AddRange(keys.Select(key => (string)key).ToList());

            return retVal;
        }

        public List<string> GetAllKeys()
        {
            List<string> retVal = new List<string>();

            // Called only so the retry and connection path has run before the server is looked up;
            // the result is discarded.
            _ = GetDatabaseAsync().Result;

            EndPoint endPoint = GetEndPointsAsync().Result[0];

            var keys = GetServerAsync(endPoint).Result.Keys(-1, default(RedisValue), 250, 0L, 0, CommandFlags.None);
            retVal.AddRange(keys.Select(key => (string)key).ToList());

            return retVal;
        }
        #endregion
        #region ForceReconnect
        async public Task ForceReconnectAsync()
        {
            var utcNow = DateTimeOffset.UtcNow;
            // Interlocked read because the tick count is written under the semaphore but read here
            // without it.
            long previousTicks = Interlocked.Read(ref _lastReconnectTicks);
            var previousReconnectTime = new DateTimeOffset(previousTicks, TimeSpan.Zero);
            TimeSpan elapsedSinceLastReconnect = utcNow - previousReconnectTime;

            // If we failed to connect that long ago, no need to repeat, let's just go.
            if (elapsedSinceLastReconnect < ReconnectMinInterval)
            {
                return;
            }

            // Wait to reconnect.
            try
            {
                // WaitAsync with a timeout returns false rather than throwing on timeout; another
                // reconnect still holds the lock, so this one leaves it to that one.
                if (!await _reconnectSemaphore.WaitAsync(RestartConnectionTimeout))
                {
                    return;
                }
            }
            catch
            {
                // Couldn't acquire exclusive lock.
                return;
            }

            try
            {
                // Recalulate after wait period
                utcNow = DateTimeOffset.UtcNow;
                elapsedSinceLastReconnect = utcNow - previousReconnectTime;

                // Initialize if not started or this is first error
                if (_firstErrorTime == DateTimeOffset.MinValue)
                {
                    _firstErrorTime = utcNow;
                    _previousErrorTime = utcNow;
                    return;
                }

                // If we tried to connect too recently, bail out.
                if (elapsedSinceLastReconnect < ReconnectMinInterval)
                {
                    return;
                }

                TimeSpan elapsedSinceFirstError = utcNow - _firstErrorTime;
                TimeSpan elapsedSinceMostRecentError = utcNow - _previousErrorTime;

                // Reconnect only when errors have gone on for at least 30 seconds and the last one
                // was at most 30 seconds ago. Errors at 0 s and 35 s reconnect; a gap of 40 s
                // between errors does not.
                bool shouldReconnect =
                    elapsedSinceFirstError >= ReconnectErrorThreshold // Make sure we've accumulated a decent number of errors
                    && elapsedSinceMostRecentError <= ReconnectErrorThreshold; // Make sure the errors are recent enough

                // Update the previousErrorTime.
                _previousErrorTime = utcNow;

                if (!shouldReconnect)
                {
                    return;
                }

                // Ok, we're going to replace the connection, reset errors.
                _firstErrorTime = DateTimeOffset.MinValue;
                _previousErrorTime = DateTimeOffset.MinValue;

                var oldConnection = _connection;

                await CloseSpecificConnectionAsync(oldConnection);
                // Must be null before CreateConnectionAsync, which otherwise returns the existing
                // connection, closed here, without reconnecting.
                _connection = null;

                _connection = await CreateConnectionAsync();
                // Recorded only after a successful swap, so a failed connect can be retried
                // without waiting the 60-second minimum.
                Interlocked.Exchange(ref _lastReconnectTicks, utcNow.UtcTicks);
            }
            finally
            {
                _reconnectSemaphore.Release();
            }
        }
        #endregion
        #region CloseConnection
        async public Task CloseConnectionAsync()
        {
            await CloseCurrentConnectionAsync();
            // Cleared so that a later ConnectAsync opens a new connection.
            _connection = null;
            _didInitialize = false;
        }
        #endregion

        #region Connection
        /// <summary>
        /// Creates a lazily opened connection
        /// </summary>
        private Lazy<ConnectionMultiplexer> CreateConnection()
        {
            return new Lazy<ConnectionMultiplexer>(() =>
            {
                return ConnectionMultiplexer.Connect(ConnectionString);
            });
        }

        private ConnectionMultiplexer Connection { get { return _connection; } }

        private long _lastReconnectTicks = DateTimeOffset.MinValue.UtcTicks;
        private DateTimeOffset _firstErrorTime = DateTimeOffset.MinValue;
        private DateTimeOffset _previousErrorTime = DateTimeOffset.MinValue;

        private SemaphoreSlim _reconnectSemaphore = new SemaphoreSlim(initialCount: 1, maxCount: 1);
        private SemaphoreSlim _initSemaphore = new SemaphoreSlim(initialCount: 1, maxCount: 1);

        private ConnectionMultiplexer _connection;
        private bool _didInitialize = false;

        #endregion
        #region Consts
        /// <summary>
        /// At most one reconnect per 60 seconds.
        /// </summary>
        private TimeSpan ReconnectMinInterval => TimeSpan.FromSeconds(60);
        private TimeSpan ReconnectErrorThreshold => TimeSpan.FromSeconds(30);
        private TimeSpan RestartConnectionTimeout => TimeSpan.FromSeconds(15);

        /// <summary>
        /// Read by BasicRetryAsync.
        /// </summary>
        private int RetryMaxAttempts => 5;
        #endregion


        async private Task InitializeAsync()
        {
            if (_didInitialize)
            {
                return;
            }

            _connection = await CreateConnectionAsync();
            _didInitialize = true;
        }

        async private Task<ConnectionMultiplexer> CreateConnectionAsync()
        {
            // Returns the current connection when one exists, so callers wanting a fresh one must
            // clear _connection first.
            if (_connection != null)
            {
                return _connection;
            }

            try
            {
                // As with reconnect, a timed-out wait returns false instead of throwing; the
                // connection stays to the caller that holds the lock.
                if (!await _initSemaphore.WaitAsync(RestartConnectionTimeout))
                {
                    return _connection;
                }
            }
            catch
            {
                // We failed to init-- we know _connection is still null, just return it.
                return _connection;
            }

            try
            {
                // Checked again after the wait because another caller may have connected while
                // this one was blocked.
                if (_connection != null)
                {
                    // We failed to init, someone else who had the semaphore succeeded. We can simply return that.
                    return _connection;
                }

                return await ConnectionMultiplexer.ConnectAsync(ConnectionString);
            }
            finally
            {
                _initSemaphore.Release();
            }
        }

        async private Task CloseCurrentConnectionAsync()
        {
            if (Connection == null)
            {
                return;
            }
            try
            {
                // Wait for things to squeeze out...
                await Connection.CloseAsync();
            }
            catch (Exception)
            {
                // Ignore any errors from this. The multiplexer is differently busted than Connection is.
            }
        }

        /// <summary>
        /// Takes the connection as a parameter so the one being replaced is closed, even if
        /// _connection changes meanwhile.
        /// </summary>
        async private Task CloseSpecificConnectionAsync(ConnectionMultiplexer oldConnection)
        {
            if (oldConnection == null)
            {
                return;
            }

            try
            {
                await oldConnection.CloseAsync();
            }
            catch (Exception)
            {
                // Ignore any errors from this. The multiplexer is differently busted than _connection is.
            }
        }

        async private Task<IDatabase> GetDatabaseAsync()
        {
            // Connection is read inside the lambda, so each retry picks up a connection swapped in
            // by a reconnect.
            return await BasicRetryAsync(() => Connection.GetDatabase());
        }

        async private Task<EndPoint[]> GetEndPointsAsync()
        {
            return await BasicRetryAsync(() => Connection.GetEndPoints());
        }

        //Added for testing all keys
        async private Task<IServer> GetServerAsync(EndPoint endPoint)
        {
            return await BasicRetryAsync(() => Connection.GetServer(endPoint));
        }

    }
}
