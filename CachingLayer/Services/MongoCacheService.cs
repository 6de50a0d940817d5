/*
 * Stores cache entries as documents in a MongoDB collection through the MongoCRUD data layer,
 * keyed by record id, with the value held as JSON text and an optional expiry time. ConnectAsync
 * must run first: it loads the single CachingConfiguration instance, records whether caching is
 * enabled and creates the data layer that the other methods use. Reads remove a record they find
 * past its expiry. Most operations catch their exceptions, log them and return a default, null or
 * false instead of throwing. Sets insert only when the key is absent, while refreshes upsert.
 */
using CachingLayer.ConfigSection;
using CachingLayer.DAL;
using CachingLayer.Interfaces;
using log4net;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;

namespace CachingLayer.Services
{
    public class MongoCacheService : ICacheLayer, IDisposable
    {

        /// <summary>
        /// One logger shared by all instances; most failures end up here instead of reaching
        /// callers.
        /// </summary>
        private static readonly ILog pLog = LogManager.GetLogger("caching-provider");

        private MongoClient _client;
        /// <summary>
        /// Created by ConnectAsync; until then it is null, and the data methods fall into their
        /// catch blocks, logging and returning their defaults.
        /// </summary>
        private MongoCRUD _db;
        private string ConnectionString = "";

        /// <summary>
        /// Document shape for one cache entry; Key carries BsonId, so it maps to the document _id,
        /// which keeps keys unique within the collection.
        /// </summary>
        public class CacheRecord
        {
            public CacheRecord()
            {
                // Stamps the creation time whenever a record is built, including the replacement
                // record that a refresh writes.
                createdAt = DateTime.Now;
            }
            [BsonId]
            public string Key { get; set; }
            public string data { get; set; }
            public DateTime createdAt { get; set; }
            /// <summary>
            /// Null means the read-side check never treats the record as expired.
            /// </summary>
            public DateTime? expireAt { get; set; }
        }
        /// <summary>
        /// Collection name passed to every data-layer call.
        /// </summary>
        public string _table = "cacheItems";
        private string _databaseName = "Incenti5Cache";
        private CacheConfig _configuration;
        private bool _enabled;
        public CacheConfig Configuration { get => _configuration; private set => _configuration = value; }

        /// <summary>
        /// The configuration section must exist and hold exactly one instance. A disabled instance
        /// returns false without creating the data layer, leaving _enabled false. A missing Server
        /// throws inside the try, so, like any other error, it is logged and reported as false
        /// rather than thrown.
        /// </summary>
        public Task<bool> ConnectAsync()
        {
            try
            {

                // Setting this through the property also fills _configuration, which
                // SetRecordAsync later reads for the default cache time.
                Configuration = (CacheConfig)ConfigurationManager.GetSection("CachingConfiguration");

                if (Configuration == null)
                {
                    throw new ConfigurationErrorsException("The app.config/web.config file does not include a CachingConfiguration element");
                }
                if (Configuration.CachingInstances == null || Configuration.CachingInstances.Count == 0)
                {
                    throw new ConfigurationErrorsException("The app.config/web.config file does not include any CachingConfiguration instances");
                }
                if (Configuration.CachingInstances.Count > 1)
                {
                    throw new ConfigurationErrorsException("The app.config/web.config file can only include one CachingConfiguration instance");
                }
                if (Configuration.CachingInstances[0].Enabled == false)
                {
                    return Task.FromResult(false);
                }

                if (string.IsNullOrEmpty(Configuration.CachingInstances[0].Server))
                {
                    throw new ConfigurationErrorsException("The Server attribute for redis instance is null.");
                }

                // Always true at this point, because a disabled instance has already returned.
                _enabled = Configuration.CachingInstances[0].Enabled;
                ConnectionString = Configuration.CachingInstances[0].Server;
                var mongoSettings = MongoClientSettings.FromConnectionString(ConnectionString);
                mongoSettings.ServerApi = new ServerApi(ServerApiVersion.V1);

                _db = new MongoCRUD(_databaseName, ConnectionString);
                return Task.FromResult(true);


            }
            catch (Exception ex)
            {
                pLog.Error("Failed to connect", ex);
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Returns false without touching _db unless ConnectAsync has marked the instance enabled,
        /// so calling it before connecting or with caching disabled does not dereference the unset
        /// data layer.
        /// </summary>
        public Task<bool> IsConnected()
        {
            if (!_enabled)
            {
                return Task.FromResult(false);
            }

            return _db.IsConnected();
        }

        /// <summary>
        /// Reconnecting rereads the configuration and replaces the data layer with a new one.
        /// </summary>
        public Task ForceReconnectAsync()
        {
            return ConnectAsync();
        }
        public void ForceReconnect()
        {
            throw new NotImplementedException();
        }


        /// <summary>
        /// Returns default(T) for a missing key, an expired one or any exception, so a null result
        /// does not tell these cases apart.
        /// </summary>
        public async Task<T> GetRecordAsync<T>(string recordId)
        {
            try
            {
                // Calls the data layer's expired-record cleanup on the collection before each
                // lookup.
                _db.DeleteExpiredCacheRecords(_table);
                CacheRecord record = await _db.GetByKeyAsync<CacheRecord>(_table, recordId);
                 
                if (record == null)
                {
                    return default(T);
                }
                //if record expired, remove it
                if (record.expireAt != null && record.expireAt.Value < DateTime.Now.ToUniversalTime())
                {
                    // expireAt is compared with the current UTC time; the MongoDB driver stores
                    // and returns DateTime values in UTC, so both sides of the comparison are in
                    // UTC.
                    await this.RemoveRecordAsync(recordId);
                    return default(T);

                }

                return JsonConvert.DeserializeObject<T>(record.data);
            }
            catch (Exception ex)
            {
                pLog.Error("Failed to get record " + recordId, ex);
                return default(T);
            }
        }
        /// <summary>
        /// Blocking twin of GetRecordAsync, with the same cleanup, expiry check and error handling.
        /// </summary>
        public T GetRecord<T>(string recordId)
        {
            try
            {
                _db.DeleteExpiredCacheRecords(_table);
                CacheRecord record = _db.GetByKey<CacheRecord>(_table, recordId);
                if (record == null)
                {
                    return default(T);
                }
                //if record expired, remove it
                if (record.expireAt != null && record.expireAt.Value < DateTime.Now.ToUniversalTime())
                {
                    this.RemoveRecord(recordId);
                    return default(T);

                }

               return JsonConvert.DeserializeObject<T>(record.data);
            }
            catch (Exception ex)
            {
                pLog.Error("Failed to get record " + recordId, ex);
                return default(T);
            }
        }

        /// <summary>
        /// Returns the raw stored record, not a deserialized value; null means either that the key
        /// is absent or that the lookup failed, and SetRecordAsync treats both the same way.
        /// </summary>
        public async Task<CacheRecord> ExistsAsync(string recordId)
        {
            try
            {
                return await _db.GetByKeyAsync<CacheRecord>(_table, recordId);
            }
            catch (Exception ex)
            {
                pLog.Error("Failed execute method ExistsAsync, for recordId: " + recordId, ex);
                return null;
            }

        }

        /// <summary>
        /// Blocking twin of ExistsAsync; SetRecord relies on its null result to decide whether to
        /// insert.
        /// </summary>
        public CacheRecord Exists(string recordId)
        {
            try
            {
                return _db.GetByKey<CacheRecord>(_table, recordId);
            }
            catch (Exception ex)
            {
                pLog.Error("Failed execute method Exists, for recordId: " + recordId, ex);
                return null;
            }
        }

        /// <summary>
        /// Always writes through an upsert, so it both replaces an existing key and creates a
        /// missing one. Without absoluteExpireTime, expireAt stays null and the record stops
        /// expiring even if it had an expiry before. No configured default is applied here.
        /// </summary>
        public async Task RefreshRecordAsync<T>(string recordId, T data, TimeSpan? absoluteExpireTime = null, TimeSpan? unusedExpireTime = null)
        {
            try
            {

                CacheRecord newRecord = new CacheRecord();
                newRecord.Key = recordId;
                if (absoluteExpireTime != null)
                {
                    newRecord.expireAt = DateTime.Now.Add(absoluteExpireTime.Value);
                }

                newRecord.data = JsonConvert.SerializeObject(data);
                // absoluteExpireTime is passed to the data layer as well as being folded into
                // expireAt.
                await _db.UpsertAsync(_table, recordId, newRecord, absoluteExpireTime);
                
            }
            catch (Exception ex)
            {
                pLog.Error("Failed to execute method RefreshRecordAsync for recordId : " + recordId, ex);

            }
            
        }
        /// <summary>
        /// Blocking twin of RefreshRecordAsync, with the same upsert and expiry behavior.
        /// </summary>
        public void RefreshRecord<T>(string recordId, T data, TimeSpan? absoluteExpireTime = null, TimeSpan? unusedExpireTime = null)
        {
            try
            {

                CacheRecord newRecord = new CacheRecord();
                newRecord.Key = recordId;
                if (absoluteExpireTime != null)
                {
                    newRecord.expireAt = DateTime.Now.Add(absoluteExpireTime.Value);
                }

                newRecord.data = JsonConvert.SerializeObject(data);
                _db.Upsert(_table, recordId, newRecord, absoluteExpireTime);

            }
            catch (Exception ex)
            {
                pLog.Error("Failed to execute method RefreshRecord for recordId : " + recordId, ex);

            }

        }

        /// <summary>
        /// A failed delete is logged and swallowed, so callers, including the expired-record path
        /// in GetRecordAsync, carry on as if it had succeeded.
        /// </summary>
        public async Task RemoveRecordAsync(string recordId)
        {
            try
            {
                await _db.DeleteKeyAsync<CacheRecord>(_table, recordId);
            }
            catch (Exception ex)
            {
                pLog.Error("Failed to execute method RemoveRecordAsync for recordId : " + recordId, ex);
            }

        }
        public void RemoveRecord(string recordId)
        {
            try
            {
                _db.DeleteKey<CacheRecord>(_table, recordId);
            }
            catch (Exception ex)
            {
                pLog.Error("Failed to execute method RemoveRecord for recordId : " + recordId, ex);
            }

        }

        /// <summary>
        /// Inserts only when no record with this key is found; an existing key keeps its old value
        /// and expiry, so use RefreshRecordAsync to overwrite one. All failures, including
        /// serialization errors, are logged and swallowed.
        /// </summary>
        public async Task SetRecordAsync<T>(string recordId, T data, TimeSpan? absoluteExpireTime = null, TimeSpan? unusedExpireTime = null)
        {
            try
            {
                CacheRecord record = new CacheRecord();
                record.Key = recordId;
                if (absoluteExpireTime != null)
                {
                    record.expireAt = DateTime.Now.Add(absoluteExpireTime.Value);
                }
                else
                {
                    // Without an explicit time the configured default is used; for example, a
                    // default of 20 minutes stores an expiry 20 minutes from now. This reads the
                    // configuration loaded by ConnectAsync; if that has not run, the resulting
                    // exception is caught below and nothing is stored.
                    record.expireAt = DateTime.Now.Add(_configuration.CachingInstances[0].SystemObjectCache_DefaultCacheTime);
                }

                try
                {
                    // Reference loops are skipped instead of failing serialization, and the JSON
                    // is written indented.
                    record.data = JsonConvert.SerializeObject(data,new JsonSerializerSettings() {ReferenceLoopHandling = ReferenceLoopHandling.Ignore,  Formatting = Formatting.Indented });
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                // ExistsAsync also returns null when the lookup itself fails, so a failed check
                // still leads to an insert attempt.
                if (await ExistsAsync(recordId) == null)
                {
                    // Passes the caller's absoluteExpireTime, which is null when the configured
                    // default filled expireAt.
                    await _db.InsertRecordAsync(_table, record, absoluteExpireTime);
                }
            }
            catch (Exception ex)
            {
                pLog.Error("Failed to execute method SetRecordAsync for recordId : " + recordId, ex);
            }
        }

        /// <summary>
        /// Differs from SetRecordAsync in three ways. No configured default is applied, so omitting
        /// absoluteExpireTime stores a non-expiring record. Serialization uses the default
        /// settings. There is no catch, so serialization or insert exceptions reach the caller.
        /// </summary>
        public void SetRecord<T>(string recordId, T data, TimeSpan? absoluteExpireTime = null, TimeSpan? unusedExpireTime = null)
        {
            CacheRecord record = new CacheRecord();
            record.Key = recordId;
            if (absoluteExpireTime != null)
            {
                record.expireAt = DateTime.Now.Add(absoluteExpireTime.Value);
            }

            record.data = JsonConvert.SerializeObject(data);
            if (Exists(recordId) == null)
            {
                _db.InsertRecord(_table, record, absoluteExpireTime);
            }
        }

        public Task CloseConnectionAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns each record's key; errors give null.
        /// </summary>
        public async Task<List<string>> GetAllKeysAsync()
        {
            try
            {
                List<string> lsRetval = new List<string>();

                var lsRecords = await _db.LoadRecordsAsync<CacheRecord>(_table);
                // An empty collection gives an empty list; null is returned only when an exception
                // occurs.
                if(lsRecords.Any())
                {
                    foreach (CacheRecord o in lsRecords)
                    {
                        lsRetval.Add(o.Key);
                    }
                }

                return lsRetval;
            }
            catch (Exception ex)
            {
                pLog.Error("Failed to execute method GetAllKeysAsync" , ex);
                return null;
            }
        }
        public List<string> GetAllKeys()
        {
            try
            {
                List<string> lsRetval = new List<string>();

                // Blocking twin of GetAllKeysAsync, with the same empty-list and null-on-error
                // results.
                var lsRecords =  _db.LoadRecords<CacheRecord>(_table);
                if (lsRecords.Any())
                {
                    foreach (CacheRecord o in lsRecords)
                    {
                        lsRetval.Add(o.Key);
                    }
                }

                return lsRetval;
            }
            catch (Exception ex)
            {
                pLog.Error("Failed to execute method GetAllKeys", ex);
                return null;
            }
        }

        /// <summary>
        /// Empties the cache collection through the data layer; failures are only logged.
        /// </summary>
        public async Task FlushDatabaseAsync()
        {
            try
            {
                await _db.FlushCollecionAsync<CacheRecord>(_table);
            }
            catch (Exception ex)
            {
                pLog.Error("Failed to execute method FlushDatabaseAsync", ex);

            }
        }
        public void FlushDatabase()
        {
            try
            {
                _db.FlushCollecion<CacheRecord>(_table);
            }
            catch (Exception ex)
            {
                pLog.Error("Failed to execute method FlushDatabase", ex);

            }
        }

        public void Dispose()
        {

        }
    }
}
