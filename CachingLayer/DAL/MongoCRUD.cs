using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using log4net;
using MongoDB.Driver;
using MongoDB.Bson;

namespace CachingLayer.DAL
{
    /// <summary>
    /// Holder for the mongoDB cache provider
    /// </summary>
    public class MongoCRUD
    {
        /// <summary>
        /// Declare local veriable to hold mongo provider
        /// </summary>
        private IMongoDatabase db;

        /// <summary>
        /// Logger for this provider
        /// </summary>
        private static readonly ILog pLog = LogManager.GetLogger("caching-provider");

        /// <summary>
        /// Constructor to start a new instance of this caching/mongodb provider class
        /// </summary>
        /// <param name="database">The mongo database</param>
        /// <param name="connectionString">The connection string to the database</param>
        public MongoCRUD(string database, string connectionString)
        {
            // The client is created once per instance and reused for every call on this object.
            var client = new MongoClient(connectionString);
            db = client.GetDatabase(database);
        }

        /// <summary>
        /// Check if we are connected to the dataabase or not
        /// </summary>
        /// <returns>true or false if connected</returns>
        public Task<bool> IsConnected()
        {
            bool isConnected = false;
            try
            {
                // The ping is only to check reachability; its reply is not read.
                var task = db.RunCommandAsync((Command<BsonDocument>)"{ping:1}");

                // Waits as long as the client's own server selection timeout, so a cold connection
                // has time to open; a server that is down fails the ping within that timeout.
                isConnected = task.Wait(db.Client.Settings.ServerSelectionTimeout);

                return Task.FromResult(isConnected);
            }
            catch (Exception e)
            {
                // Exceptions from the ping, including ones surfaced by the wait, are logged and
                // reported as not connected rather than thrown.
                pLog.Error("Failed to connect and test if database is connected", e);
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Insert a record from the database
        /// </summary>
        /// <typeparam name="T">The record type</typeparam>
        /// <param name="table">The name of the table</param>
        /// <param name="record">The record we want to insert</param>
        /// <param name="absoluteExpireTime">The time in minutes at which this record expires</param>
        /// <returns>void</returns>
        public async Task InsertRecordAsync<T>(string table, T record, TimeSpan? absoluteExpireTime)
        {
            // Every operation first blocks on the ping and does nothing silently when the server
            // is down.
            if (!IsConnected().Result)
            {
                return;
            }
            
            var collection = db.GetCollection<T>(table);
            // The expiry argument is not written to the record; any expiry must already be on the
            // record itself.
            await collection.InsertOneAsync(record);
        }

        /// <summary>
        /// Insert a record from the database synchronisiously
        /// </summary>
        /// <typeparam name="T">The record type</typeparam>
        /// <param name="table">The name of the table</param>
        /// <param name="record">The record we want to insert</param>
        /// <param name="absoluteExpireTime">The time in minutes at which this record expires</param>
        /// <returns>void</returns>
        public void InsertRecord<T>(string table, T record, TimeSpan? absoluteExpireTime)
        {
            if (!IsConnected().Result)
            {
                return;
            }

            var collection = db.GetCollection<T>(table);
            collection.InsertOne(record);
        }

        /// <summary>
        /// Returns null, not an empty list, when not connected, so callers must check for null.
        /// </summary>
        public async Task<List<T>> LoadRecordsAsync<T>(string table)
        {
            if (!IsConnected().Result)
            {
                return null;
            }

            var collection = db.GetCollection<T>(table);
            // An empty BsonDocument filter matches every document in the collection.
            return (await collection.FindAsync(new BsonDocument())).ToList();
        }

        /// <summary>
        /// Load all records of a given type from the database synchronisiously
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <param name="table">The name of the table</param>
        /// <returns>The list of records</returns>
        public List<T> LoadRecords<T>(string table)
        {
            if (!IsConnected().Result)
            {
                return null;
            }

            var collection = db.GetCollection<T>(table);
            return collection.Find(new BsonDocument()).ToList();
        }

        /// <summary>
        /// Return the cached record for the given id
        /// </summary>
        /// <typeparam name="T">The type of object we are expecting to get returned</typeparam>
        /// <param name="table">The name of the table</param>
        /// <param name="key">The id value that is cached</param>
        /// <returns>The value associated with key, or null if key does not exist</returns>
        public async Task<T> GetByKeyAsync<T>(string table, string key)
        {
            if (!IsConnected().Result)
            {
                return default(T);
            }

            var collection = db.GetCollection<T>(table);
            // Matches a field named "Key", while the upsert methods match on "_id"; both must hold
            // the same value for records to be found after an upsert.
            var filter = Builders<T>.Filter.Eq("Key", key);
            try
            {
                // Query errors, including documents that do not map to T, are swallowed and
                // returned as default.
                return await collection.Find(filter).FirstOrDefaultAsync();
            }
            catch (Exception)
            {
                return default;
            }
        }

        /// <summary>
        /// Return the cached record for the given id in a synchronious manner
        /// </summary>
        /// <typeparam name="T">The type of object we are expecting to get returned</typeparam>
        /// <param name="table">The name of the table</param>
        /// <param name="key">The id value that is cached</param>
        /// <returns>The value associated with key, or null if key does not exist</returns>
        public T GetByKey<T>(string table, string key)
        {
            if (!IsConnected().Result)
            {
                return default(T);
            }

            var collection = db.GetCollection<T>(table);
            var filter = Builders<T>.Filter.Eq("Key", key);
            // Unlike the async version, errors here are not caught.
            return collection.Find(filter).FirstOrDefault();
        }

        /// <summary>
        /// Insert or replace a record in the database
        /// </summary>
        /// <typeparam name="T">The record type</typeparam>
        /// <param name="table">The name of the table</param>
        /// <param name="key">The id of the record</param>
        /// <param name="record">The record we want to insert</param>
        /// <param name="absoluteExpireTime">The time in minutes at which this record expires</param>
        /// <returns>void</returns>
        public async Task UpsertAsync<T>(string table, string key, T record, TimeSpan? absoluteExpireTime)
        {
            if (!IsConnected().Result)
            {
                return;
            }

            var collection = db.GetCollection<T>(table);

            // IsUpsert inserts a new document when no "_id" matches the key.
            var upsert = new ReplaceOptions
            {
                IsUpsert = true
            };

            // The expiry argument is not applied; expiry depends on the record's own expireAt
            // field.
            await collection.ReplaceOneAsync(new BsonDocument("_id", key), record, upsert);
        }

        /// <summary>
        /// Insert or replace a record in the database
        /// </summary>
        /// <typeparam name="T">The record type</typeparam>
        /// <param name="table">The name of the table</param>
        /// <param name="key">The id of the record</param>
        /// <param name="record">The record we want to insert</param>
        /// <param name="absoluteExpireTime">The time in minutes at which this record expires</param>
        /// <returns>void</returns>
        public void Upsert<T>(string table, string key, T record, TimeSpan? absoluteExpireTime)
        {
            if (!IsConnected().Result)
            {
                return;
            }

            var collection = db.GetCollection<T>(table);

            var upsert = new ReplaceOptions
            {
                IsUpsert = true
            };

            collection.ReplaceOne(new BsonDocument("_id", key), record, upsert);
        }

        /// <summary>
        /// Delete a record from the database. Requires a match on value stored in a field named 'Key'
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <param name="table">The name of the table</param>
        /// <returns>void</returns>
        public async Task DeleteKeyAsync<T>(string table, string key)
        {
            if (!IsConnected().Result)
            {
                return;
            }

            var collection = db.GetCollection<T>(table);
            var filter = Builders<T>.Filter.Eq("Key", key);
            // Removes only the first match if several documents share the same Key.
            await collection.DeleteOneAsync(filter);
        }

        /// <summary>
        /// Delete a record from the database synchronisiously. Requires a match on value stored in a field named 'Key'
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <param name="table">The name of the table</param>
        /// <returns>void</returns>
        public void DeleteKey<T>(string table, string key)
        {
            if (!IsConnected().Result)
            {
                return;
            }

            var collection = db.GetCollection<T>(table);
            var filter = Builders<T>.Filter.Eq("Key", key);
            collection.DeleteOne(filter);
        }

        /// <summary>
        /// Flush all the records from a collectino in the database
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <param name="table">The name of the table</param>
        /// <returns>void</returns>
        public async Task FlushCollecionAsync<T>(string table)
        {
            if (!IsConnected().Result)
            {
                return;
            }

            var collection = db.GetCollection<T>(table);
            // Removes every document but keeps the collection and its indexes.
            await collection.DeleteManyAsync(new BsonDocument());
        }

        /// <summary>
        /// Flush all the records from a collectino synchronisiously in the database
        /// </summary>
        /// <typeparam name="T">Type of record</typeparam>
        /// <param name="table">The name of the table</param>
        /// <returns>void</returns>
        public void FlushCollecion<T>(string table)
        {
            if (!IsConnected().Result)
            {
                return;
            }

            var collection = db.GetCollection<T>(table);
            collection.DeleteMany(new BsonDocument());
        }

        /// <summary>
        /// Delete all expired records in a collecion from the database
        /// </summary>
        /// <param name="table">The name of the table</param>
        /// <returns>void</returns>
        public async Task DeleteExpiredCacheRecordsAsync(string table)
        {
            if (!IsConnected().Result)
            {
                return;
            }

            // Untyped documents let expired entries be removed without knowing the record type.
            var collection = db.GetCollection<BsonDocument>(table);

            //Remove cache entries that have reached absolute timeout expiration
            var filter = Builders<BsonDocument>.Filter.AnyLte("expireAt", DateTime.Now.ToUniversalTime());
            // Documents without an expireAt field are not matched and so are never removed here.
            // The time is compared in UTC.
            await collection.DeleteManyAsync(filter);
        }

        /// <summary>
        /// Delete all expired records in a collecion from the database synchronisiously
        /// </summary>
        /// <param name="table">The name of the table</param>
        /// <returns>void</returns>
        public void DeleteExpiredCacheRecords(string table)
        {
            if (!IsConnected().Result)
            {
                return;
            }

            var collection = db.GetCollection<BsonDocument>(table);

            //Remove cache entries that have reached absolute timeout expiration
            var filter = Builders<BsonDocument>.Filter.AnyLte("expireAt", DateTime.Now);
            // DateTime.Now is local time; the driver converts it to UTC when building the filter.
            collection.DeleteMany(filter);
        }

        /// <summary>
        /// Delete a record from the database. Requires a match on value stored in a field named 'Key'
        /// </summary>
        /// <param name="table">The name of the table</param>
        /// <param name="key">The id of the row to delete</param>
        /// <returns>void</returns>
        public async Task DeleteKeyGenericAsync(string table, string key)
        {
            if (!IsConnected().Result)
            {
                return;
            }

            var collection = db.GetCollection<BsonDocument>(table);
            var filter = Builders<BsonDocument>.Filter.Eq("Key", key);
            // Untyped variant of DeleteKeyAsync for when the record type is not known.
            await collection.DeleteOneAsync(filter);
        }

        /// <summary>
        /// Delete a record from the database synchronisiously. Requires a match on value stored in a field named 'Key' of type string
        /// </summary>
        /// <param name="table">The name of the table</param>
        /// <param name="key">The id of the row to delete</param>
        /// <returns>void</returns>
        public void DeleteKeyGeneric(string table, string key)
        {
            if (!IsConnected().Result)
            {
                return;
            }

            var collection = db.GetCollection<BsonDocument>(table);
            var filter = Builders<BsonDocument>.Filter.Eq("Key", key);
            collection.DeleteOne(filter);
        }
    }
}
