/*
 * Keeps cache entries in a process-wide static dictionary of JSON strings, each with an optional
 * absolute expiry, so every instance of the service sees the same records. Writes serialize the
 * value with Json.NET and stamp an expiry from the local clock. Reads deserialize a fresh copy, so
 * mutating a returned object does not change the cached value. Expiry is lazy: nothing runs on a
 * timer, and entries are removed only when a read hits an expired key. The connection methods do
 * nothing and report success, since there is no server.
 */
using CachingLayer.ConfigSection;
using CachingLayer.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CachingLayer.Services
{
    public class InMemoryCacheService : ICacheLayer
    {
        /// <summary>
        /// Static, so records outlive any single service instance and are shared by all of them;
        /// values are held as JSON text, not as the original objects.
        /// </summary>
        private static Dictionary<string, CacheObject> _cacheDB = new Dictionary<string, CacheObject>();
        /// <summary>
        /// Every read and write of _cacheDB takes this lock, so threads sharing the records cannot
        /// corrupt the dictionary; a flush swaps the dictionary but not the lock.
        /// </summary>
        private static readonly object _cacheLock = new object();
        private CacheConfig _configuration;
        public CacheConfig Configuration { get => _configuration; private set => _configuration = value; }

        /// <summary>
        /// Creates the store only when it is null; existing records are kept, so calling this again
        /// does not clear the cache.
        /// </summary>
        public Task<bool> ConnectAsync()
        {
            if (_cacheDB == null)
                _cacheDB = new Dictionary<string, CacheObject>();
            return Task.FromResult(true);
        }

        /// <summary>
        /// Always true because there is no remote server that could drop the connection.
        /// </summary>
        public Task<bool> IsConnected()
        {
            return Task.FromResult(true);
        }

        public Task ForceReconnectAsync()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Returns default(T) both for a missing key and for an expired one, so callers cannot tell
        /// the two apart; a stored null value also comes back as default.
        /// </summary>
        public Task<T> GetRecordAsync<T>(string recordId)
        {
            lock (_cacheLock)
            {
                if (_cacheDB.ContainsKey(recordId))
                {
                    // An entry with a null expiry never expires; otherwise it counts as expired
                    // once its time is at or before now. For example, an entry set with a
                    // 10-minute expiry at time t reads as missing from t plus 10 minutes on.
                    if (_cacheDB[recordId].ExpireDateTime != null && _cacheDB[recordId].ExpireDateTime <= DateTime.Now)
                    {
                        _cacheDB.Remove(recordId);
                        // After finding one expired key, sweeps the rest of the store under the
                        // same lock, walking from the last index down so that a removal only
                        // shifts positions already checked.
                        for (int i = _cacheDB.Count - 1; i >= 0; i--)
                        {
                            KeyValuePair<string, CacheObject> o = _cacheDB.ElementAt(i);
                            if (o.Value.ExpireDateTime != null && o.Value.ExpireDateTime <= DateTime.Now)
                            {
                                _cacheDB.Remove(o.Key);

                            }
                        }


                        return Task.FromResult(default(T));
                    }
                    return Task.FromResult(JsonConvert.DeserializeObject<T>(_cacheDB[recordId].JsonData));
                }
                else
                {
                    return Task.FromResult(default(T));
                }
            }
        }

        /// <summary>
        /// Blocking twin of GetRecordAsync, with the same lookup, lazy expiry and sweep.
        /// </summary>
        public T GetRecord<T>(string recordId)
        {
            lock (_cacheLock)
            {
                if (_cacheDB.ContainsKey(recordId))
                {
                    if (_cacheDB[recordId].ExpireDateTime != null && _cacheDB[recordId].ExpireDateTime <= DateTime.Now)
                    {
                        _cacheDB.Remove(recordId);
                        for (int i = _cacheDB.Count - 1; i >= 0; i--)
                        {
                            KeyValuePair<string, CacheObject> o = _cacheDB.ElementAt(i);
                            if (o.Value.ExpireDateTime != null && o.Value.ExpireDateTime <= DateTime.Now)
                            {
                                _cacheDB.Remove(o.Key);

                            }
                        }


                        return default(T);
                    }
                    return JsonConvert.DeserializeObject<T>(_cacheDB[recordId].JsonData);
                }
                else
                {
                    return default(T);
                }
            }
        }


        /// <summary>
        /// Only replaces a record that already exists; a missing key stays absent. The expiry is
        /// recomputed from now, and without absoluteExpireTime the record becomes non-expiring even
        /// if it had an expiry before.
        /// </summary>
        public Task RefreshRecordAsync<T>(string recordId, T data, TimeSpan? absoluteExpireTime = null, TimeSpan? unusedExpireTime = null)
        {
            lock (_cacheLock)
            {
                // If serialization throws, the exception propagates before the store is touched.
                string jsonData = JsonConvert.SerializeObject(data);
                if (_cacheDB.ContainsKey(recordId))
                {

                    DateTime? expireDateTime = null;
                    if (absoluteExpireTime.HasValue)
                    {
                        expireDateTime = DateTime.Now.Add(absoluteExpireTime.Value);
                    }
                    _cacheDB[recordId] = new CacheObject() { ExpireDateTime = expireDateTime, JsonData = jsonData };
                }
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Blocking counterpart of RefreshRecordAsync, with the same update-only rule and expiry
        /// handling.
        /// </summary>
        public void RefreshRecord<T>(string recordId, T data, TimeSpan? absoluteExpireTime = null, TimeSpan? unusedExpireTime = null)
        {
            lock (_cacheLock)
            {
                string jsonData = JsonConvert.SerializeObject(data);
                if (_cacheDB.ContainsKey(recordId))
                {

                    DateTime? expireDateTime = null;
                    if (absoluteExpireTime.HasValue)
                    {
                        expireDateTime = DateTime.Now.Add(absoluteExpireTime.Value);
                    }
                    _cacheDB[recordId] = new CacheObject() { ExpireDateTime = expireDateTime, JsonData = jsonData };
                }
            }
        }
        /// <summary>
        /// Removing an absent key does nothing rather than raising an error.
        /// </summary>
        public Task RemoveRecordAsync(string recordId)
        {
            lock (_cacheLock)
            {
                if (_cacheDB.ContainsKey(recordId))
                {
                    _cacheDB.Remove(recordId);
                }
                return Task.CompletedTask;
            }
        }

        public void RemoveRecord(string recordId)
        {
            lock (_cacheLock)
            {
                if (_cacheDB.ContainsKey(recordId))
                {
                    _cacheDB.Remove(recordId);
                }
            }
        }

        /// <summary>
        /// Upsert: overwrites an existing key or adds a new one. In both cases the expiry is now
        /// plus absoluteExpireTime, or none when that is null. For example, 30 seconds gives an
        /// entry that reads as missing from 30 seconds after this call.
        /// </summary>
        public Task SetRecordAsync<T>(string recordId, T data, TimeSpan? absoluteExpireTime = null, TimeSpan? unusedExpireTime = null)
        {
            lock (_cacheLock)
            {
                string jsonData = JsonConvert.SerializeObject(data);
                if (_cacheDB.ContainsKey(recordId))
                {

                    DateTime? expireDateTime = null;
                    if (absoluteExpireTime.HasValue)
                    {
                        expireDateTime = DateTime.Now.Add(absoluteExpireTime.Value);
                    }
                    _cacheDB[recordId] = new CacheObject() { ExpireDateTime = expireDateTime, JsonData = jsonData };
                }
                else
                {
                    DateTime? expireDateTime = null;
                    if (absoluteExpireTime.HasValue)
                    {
                        expireDateTime = DateTime.Now.Add(absoluteExpireTime.Value);
                    }
                    _cacheDB.Add(recordId, new CacheObject() { ExpireDateTime = expireDateTime, JsonData = jsonData });
                }

                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Blocking counterpart of SetRecordAsync, with the same upsert and expiry rules.
        /// </summary>
        public void SetRecord<T>(string recordId, T data, TimeSpan? absoluteExpireTime = null, TimeSpan? unusedExpireTime = null)
        {
            lock (_cacheLock)
            {
                string jsonData = JsonConvert.SerializeObject(data);
                if (_cacheDB.ContainsKey(recordId))
                {

                    DateTime? expireDateTime = null;
                    if (absoluteExpireTime.HasValue)
                    {
                        expireDateTime = DateTime.Now.Add(absoluteExpireTime.Value);
                    }
                    _cacheDB[recordId] = new CacheObject() { ExpireDateTime = expireDateTime, JsonData = jsonData };
                }
                else
                {
                    DateTime? expireDateTime = null;
                    if (absoluteExpireTime.HasValue)
                    {
                        expireDateTime = DateTime.Now.Add(absoluteExpireTime.Value);
                    }
                    _cacheDB.Add(recordId, new CacheObject() { ExpireDateTime = expireDateTime, JsonData = jsonData });
                }
            }
        }

        /// <summary>
        /// There is nothing to close for an in-process store.
        /// </summary>
        public Task CloseConnectionAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Swaps in a new dictionary instead of clearing.
        /// </summary>
        public Task FlushDatabaseAsync()
        {
            // The reference is swapped under the lock, so a caller already inside the lock
            // finishes against the old dictionary and every later caller sees the empty one.
            lock (_cacheLock)
            {
                _cacheDB = new Dictionary<string, CacheObject>();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Blocking counterpart of FlushDatabaseAsync.
        /// </summary>
        public void FlushDatabase()
        {
            lock (_cacheLock)
            {
                _cacheDB = new Dictionary<string, CacheObject>();
            }
        }

        /// <summary>
        /// Copies the keys while holding the lock, so later writes do not change the returned list;
        /// expired entries that have not yet been swept are included.
        /// </summary>
        public Task<List<string>> GetAllKeysAsync()
        {
            lock (_cacheLock)
            {
                return Task.FromResult(_cacheDB.Keys.ToList());
            }
        }
        public List<string> GetAllKeys()
        {
            lock (_cacheLock)
            {
                return _cacheDB.Keys.ToList();
            }
        }

        public void ForceReconnect()
        {
        }

        /// <summary>
        /// One stored value: its JSON text and the local time from which reads treat it as gone, or
        /// null for no expiry.
        /// </summary>
        private class CacheObject
        {
            public DateTime? ExpireDateTime { get; set; }
            public string JsonData { get; set; }
        }
    }
}
