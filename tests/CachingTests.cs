/*
 * Tests the caching layer on three stores: in-memory, a redis-server process and the Mongo stub.
 * The Hosts fixture starts redis-server and the stub once for the whole class on free ports, then
 * waits until both accept TCP connections. Tests that depend on configuration pass their body to
 * InDomain. InDomain rewrites the first instance of the CachingConfiguration section, saves it to
 * a temporary file, and runs the body in a new AppDomain that uses that file, passing the server
 * type as domain data. If the body throws, the exception text comes back and fails an assert. The
 * other tests use MongoCRUD or the Redis IDatabase extensions directly.
 */
using CachingLayer;
using CachingLayer.DAL;
using CachingLayer.Enumerations;
using CachingLayer.Extensions;
using CachingLayer.Interfaces;
using CachingLayer.Services;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;
using Record = CachingLayer.Services.MongoCacheService.CacheRecord;

namespace Backend.Tests
{
    /// <summary>
    /// Caching on its three stores: memory, redis-server on a free port, the Mongo stand-in in-process.
    /// The code reads one CachingConfiguration instance, so each test that reads it runs in its own
    /// AppDomain whose config is this App.config with the instance's type, server and enabled set.
    /// </summary>
    public class CachingTests : IClassFixture<CachingTests.Hosts>
    {
        public class Hosts : IDisposable
        {
            /// <summary>
            /// Both ports are chosen once per fixture, and every InDomain call uses them to build
            /// the default server strings.
            /// </summary>
            public readonly int RedisPort = CommsTests.FreePort(), MongoPort = CommsTests.FreePort();
            public readonly IDatabase Redis;
            readonly Process redis;

            public Hosts()
            {
                // Saving is turned off with an empty --save and the log goes to /dev/null, so this
                // needs redis-server on the PATH of a Unix-like host.
                redis = Process.Start(new ProcessStartInfo("redis-server", $"--port {RedisPort} --bind 127.0.0.1 --save \"\" --logfile /dev/null") { UseShellExecute = false });
                // The stub runs in this process on a background thread, so it ends with the test
                // process and has nothing to kill in Dispose.
                new Thread(() => MongoStub.Main(new[] { MongoPort.ToString() })) { IsBackground = true }.Start();
                // The fixture waits until both ports accept connections before connecting, so the
                // multiplexer never starts against a server that isn't listening yet.
                CommsTests.WaitFor(() => Listening(RedisPort) && Listening(MongoPort));
                Redis = ConnectionMultiplexer.Connect("127.0.0.1:" + RedisPort).GetDatabase();
            }

            public void Dispose() { redis.Kill(); }

            /// <summary>
            /// Listening opens a TCP connection and closes it at once. A SocketException means
            /// nothing is listening on that port yet.
            /// </summary>
            static bool Listening(int port)
            {
                try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; }
            }
        }

        static readonly DateTime Past = new DateTime(2020, 1, 1), Future = new DateTime(2100, 1, 1);
        readonly Hosts hosts;

        public CachingTests(Hosts hosts) { this.hosts = hosts; }

        /// <summary>
        /// Type is only meaningful inside a domain made by InDomain. Elsewhere GetData returns
        /// null, and unboxing null to the enum throws.
        /// </summary>
        static CachingServerType Type => (CachingServerType)AppDomain.CurrentDomain.GetData("data");

        void InDomain(string type, CrossAppDomainDelegate body, bool enabled = true, string server = null, bool section = true)
        {
            // InDomain starts from the config file of the running domain, which is the test
            // assembly's App.config.
            XDocument config = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            XElement instance = config.Root.Element("CachingConfiguration").Element("instances").Element("add");
            instance.SetAttributeValue("type", type);
            instance.SetAttributeValue("enabled", enabled);
            // An explicit server wins. Otherwise Redis gets host and port with connectRetry=2,
            // Mongo gets a mongodb URI on the stub's port, and InMemoryCache gets an empty string.
            instance.SetAttributeValue("server", server ?? (type == "Redis" ? "127.0.0.1:" + hosts.RedisPort + ",connectRetry=2" : type == "Mongo" ? "mongodb://127.0.0.1:" + hosts.MongoPort : ""));
            // Without the section, both the section declaration and the CachingConfiguration
            // element are removed, so the instance edits above are dropped too.
            if (!section)
            {
                config.Root.Element("configSections").Remove();
                config.Root.Element("CachingConfiguration").Remove();
            }
            // Enum.Parse maps the store name to the enum member, for example "Redis" to
            // CachingServerType.Redis. A name that is not a member throws before any domain is
            // made.
            InDomain(config, Enum.Parse(typeof(CachingServerType), type), body);
        }

        /// <summary>
        /// Runs body in its own AppDomain whose config file is the given one; data is there as GetData("data").
        /// </summary>
        public static void InDomain(XDocument config, object data, CrossAppDomainDelegate body)
        {
            string file = Path.GetTempFileName();
            config.Save(file);
            // The new domain shares this base directory, so it loads the same assemblies, but it
            // reads configuration only from the temporary file.
            AppDomain domain = AppDomain.CreateDomain("config", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = file });
            try
            {
                domain.SetData("data", data);
                domain.SetData("body", body);
                domain.DoCallBack(Run);
                // A null error means the body finished. Otherwise the stored exception text
                // becomes the failure message.
                Assert.True(domain.GetData("error") == null, (string)domain.GetData("error"));
            }
            finally
            {
                // Left loaded: unloading a domain whose driver threads still run crashes Mono.
                File.Delete(file);
            }
        }

        static void Run()
        {
            // Run executes inside the new domain. It records any exception as text instead of
            // letting DoCallBack throw it.
            try { ((CrossAppDomainDelegate)AppDomain.CurrentDomain.GetData("body"))(); }
            catch (Exception e) { AppDomain.CurrentDomain.SetData("error", e.ToString()); }
        }

        [Theory, InlineData("InMemoryCache"), InlineData("Redis"), InlineData("Mongo")]
        public void Initialise_ProviderCache_CachesGetsAndRemovesABalance(string type) => InDomain(type, () =>
        {
            SingletonCacheInstance.Initialise();
            Assert.True(SingletonCacheInstance.IsConnected);
            Assert.StartsWith(Type.ToString(), SingletonCacheInstance.CacheInstance.GetType().Name);
            IProviderCache cache = SingletonCacheInstance.ProviderCache;
            // The test polls until the store reports a connection before writing the balance.
            CommsTests.WaitFor(() => cache.IsConnected().Result);
            cache.CachePointsBalanceAsync("1001", 250m).Wait();
            Assert.Equal(250m, cache.GetCachedPointsBalance<decimal>("1001"));
            cache.RemovePointsBalance("1001");
            // A removed balance reads back as 0m, not as an error.
            Assert.Equal(0m, cache.GetCachedPointsBalanceAsync<decimal>("1001").Result);
        });

        [Theory, InlineData("InMemoryCache"), InlineData("Redis"), InlineData("Mongo")]
        public void CacheFactory_CacheLayer_SetsGetsRefreshesRemovesListsAndFlushes(string type) => InDomain(type, () =>
        {
            ICacheLayer cache = CacheFactory.CreateCacheInstance(Type);
            Assert.True(cache.ConnectAsync().Result);
            CommsTests.WaitFor(() => cache.IsConnected().Result);
            // The Redis server and the Mongo stub are shared across tests, so the store is flushed
            // first and the key list below holds only a and b.
            cache.FlushDatabaseAsync().Wait();
            cache.SetRecord("a", new List<int> { 1, 2 });
            cache.SetRecordAsync("b", "x", TimeSpan.FromMinutes(1)).Wait();
            Assert.Equal(new[] { 1, 2 }, cache.GetRecord<List<int>>("a"));
            cache.RefreshRecordAsync("a", new List<int> { 3 }, TimeSpan.FromMinutes(1)).Wait();
            Assert.Equal(new[] { 3 }, cache.GetRecordAsync<List<int>>("a").Result);
            Assert.Equal(new[] { "a", "b" }, cache.GetAllKeys().OrderBy(k => k));
            cache.RemoveRecordAsync("b").Wait();
            Assert.Null(cache.GetRecord<string>("b"));
            cache.FlushDatabase();
            Assert.Empty(cache.GetAllKeysAsync().Result);
            // Closing and then connecting again checks that the layer can reconnect after
            // CloseConnectionAsync.
            cache.CloseConnectionAsync().Wait();
            Assert.True(cache.ConnectAsync().Result);
            cache.SetRecord("c", 5);
            Assert.Equal(5, cache.GetRecord<int>("c"));
        });

        [Fact]
        public async Task MongoCRUD_InsertsLoadsUpsertsDeletesAndSweepsExpired()
        {
            MongoCRUD db = new MongoCRUD("crud", "mongodb://127.0.0.1:" + hosts.MongoPort);
            // The minutes argument sets the expiry relative to now, so -1 makes a record that is
            // already expired.
            Record Rec(string key, string data, int minutes) => new Record { Key = key, data = data, expireAt = DateTime.Now.AddMinutes(minutes) };
            await db.InsertRecordAsync("t", Rec("old", "1", -1), null);
            db.InsertRecord("t", Rec("a", "1", 5), null);
            await db.UpsertAsync("t", "a", Rec("a", "2", 5), null);
            db.Upsert("t", "b", Rec("b", "3", 5), null);
            Assert.Equal("2", (await db.GetByKeyAsync<Record>("t", "a")).data);
            // Three records: old, a and b. The upsert of a replaced the first a rather than adding
            // another.
            Assert.Equal(3, db.LoadRecords<Record>("t").Count);
            await db.DeleteExpiredCacheRecordsAsync("t");
            db.DeleteKey<Record>("t", "b");
            // The sweep removes old, and the delete removes b, which leaves only a.
            Assert.Equal(new[] { "a" }, (await db.LoadRecordsAsync<Record>("t")).Select(r => r.Key));
            Assert.Null(db.GetByKey<Record>("t", "b"));
        }

        [Fact]
        public async Task DatabaseCacheExtensions_SetKeepsTheKey_RefreshDefaultsToAMinute()
        {
            IDatabase db = hosts.Redis;
            db.DI_SetRecord("ext", new List<string> { "a" });
            // A null time to live shows that DI_SetRecord stores the key with no expiry.
            Assert.Null(db.KeyTimeToLive("ext"));
            Assert.Equal(new[] { "a" }, await db.DI_GetRecordAsync<List<string>>("ext"));
            await db.DI_RefreshRecordAsync("ext", new List<string> { "b" });
            // A refresh without an expiry gives about a minute. The range allows for time spent
            // since the call.
            Assert.InRange(db.KeyTimeToLive("ext").Value.TotalSeconds, 50, 60);
            await db.DI_SetRecordAsync("ext", "c", TimeSpan.FromMinutes(5));
            db.DI_RefreshRecord("ext", "d", TimeSpan.FromMinutes(2));
            // The 2-minute refresh replaces the 5-minute expiry set just before, giving 110 to 120
            // seconds.
            Assert.InRange(db.KeyTimeToLive("ext").Value.TotalSeconds, 110, 120);
            Assert.Equal("d", db.DI_GetRecord<string>("ext"));
            await db.DI_RemoveRecordAsync("ext");
            Assert.Null(db.DI_GetRecord<string>("ext"));
        }

        [Theory, InlineData("Redis"), InlineData("Mongo")]
        public void DisabledInstance_DoesNotConnect_AndTheProviderCacheKeepsNothing(string type) => InDomain(type, () =>
        {
            SingletonCacheInstance.Initialise();
            Assert.False(SingletonCacheInstance.IsConnected);
            IProviderCache cache = SingletonCacheInstance.ProviderCache;
            Assert.False(cache.IsConnected().Result);
            cache.CacheCustomerDetails("1001", "Ann");
            // With the instance disabled, nothing is cached, so the lookup gives null.
            Assert.Null(cache.GetCachedCustomerDetails<string>("1001"));
        }, enabled: false);

        [Fact]
        public void WithoutTheSection_TheProviderCacheIsOff() => InDomain("InMemoryCache", () =>
        {
            // The service is built directly because, without the section, there is no configured
            // instance to initialise.
            IProviderCache cache = new ProviderCachingService();
            Assert.False(cache.IsConnected().Result);
            Assert.Null(cache.GetCachedCustomerDetails<string>("1001"));
        }, section: false);

        [Fact]
        public void InMemoryCache_ThreadsSettingReadingAndRemovingShareOneLock() => InDomain("InMemoryCache", () =>
        {
            ICacheLayer cache = new InMemoryCacheService();
            // Each of the 40000 iterations sets k i, reads k i/2 and removes the key again when i
            // is odd. That leaves the 20000 even keys, provided every set, get and remove sees a
            // consistent store.
            Parallel.For(0, 40000, i =>
            {
                cache.SetRecord("k" + i, i);
                cache.GetRecord<int>("k" + (i / 2));
                if (i % 2 == 1) cache.RemoveRecord("k" + i);
            });
            Assert.Equal(20000, cache.GetAllKeys().Count);
        });

        [Fact]
        public void MissingServer_RedisFailsToConnect_MongoConnectsButKeepsNothing()
        {
            // Nothing is started on this port, so both stores point at a server that is absent.
            int port = CommsTests.FreePort();
            InDomain("Redis", () =>
            {
                SingletonCacheInstance.Initialise();
                Assert.False(SingletonCacheInstance.IsConnected);
            }, server: "127.0.0.1:" + port + ",connectTimeout=500,connectRetry=1");
            InDomain("Mongo", () =>
            {
                SingletonCacheInstance.Initialise();
                IProviderCache cache = SingletonCacheInstance.ProviderCache;
                Assert.False(cache.IsConnected().Result);
                cache.CachePointsBalance("1001", 5);
                // Nothing was kept, so the balance reads as the default 0.
                Assert.Equal(0, cache.GetCachedPointsBalance<int>("1001"));
            }, server: "mongodb://127.0.0.1:" + port + "/?serverSelectionTimeoutMS=500");
        }

        [Fact]
        public void ProviderCache_PicksTheConfiguredExpiryForEachKindOfData()
        {
            InDomain("Redis", () =>
            {
                SingletonCacheInstance.Initialise();
                IProviderCache cache = SingletonCacheInstance.ProviderCache;
                cache.CacheCustomerDetails("7", "Ann");
                cache.CachePointsBalance("7", 1);
                cache.CachePointsEarnedAsync("7", Past, Past.AddDays(1), 1).Wait();
                cache.CacheVisit("7", Past, Future, 1);
                cache.CacheSpecialDatesAsync("7", 1).Wait();
                cache.CacheRevenueCenters(1);
            });
            // The keys follow the provider's date format. Past becomes 2020/01/01-00:00, so the
            // points key is points-7-2020/01/01-00:00-2020/01/02-00:00.
            string[] keys = { "details-7", "balance-7", $"points-7-{Past:yyyy/MM/dd-HH:mm}-{Past.AddDays(1):yyyy/MM/dd-HH:mm}", $"visits-7-{Past:yyyy/MM/dd-HH:mm}-{Future:yyyy/MM/dd-HH:mm}", "dates-7", "revenue-centers" };
            // KeyExists on an array returns how many of the keys exist, so the test expects 6 when
            // every kind of data was written.
            Assert.Equal(keys.Length, hosts.Redis.KeyExists(keys.Select(k => (RedisKey)k).ToArray()));
            // App.config: customer details 20 min, balances 40, earning history (closed range) 30, default 10; revenue centres none.
            Assert.Equal(new double?[] { 20, 40, 30, 10, 10, null }, keys.Select(k => hosts.Redis.KeyTimeToLive(k)).Select(t => t == null ? null : (double?)Math.Round(t.Value.TotalMinutes)));
        }
    }
}
