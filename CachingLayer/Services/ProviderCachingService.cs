/*
 * Wraps an ICacheLayer with cache operations for account data, each offered in sync and async
 * form. The constructor reads the CachingConfiguration section once and sets _enabled. Every
 * public method checks that flag first and returns default or does nothing when caching is off.
 * Otherwise a method builds a key from a topic prefix and its arguments and picks a lifetime from
 * the first configured instance. It then hands off to the private Get/Set helpers or straight to
 * CacheInstance, which must be assigned before any call made while caching is enabled.
 */
using CachingLayer.ConfigSection;
using CachingLayer.Interfaces;
using log4net;
using System;
using System.Configuration;
using System.Threading.Tasks;

namespace CachingLayer.Services
{
    /// <summary>
    /// Holds no cached data itself, only the enabled flag, the configuration collection and the
    /// backing ICacheLayer.
    /// </summary>
    public class ProviderCachingService : IProviderCache
    {
        /// <summary>
        /// Static, so one named log4net logger is shared by every instance; the constructor is its
        /// only user here.
        /// </summary>
        private static readonly ILog pLog = LogManager.GetLogger("caching-provider");
        /// <summary>
        /// Starts false and is set only at the end of the constructor, so it becomes true only when
        /// the section has instances and the first one is Enabled; nothing else changes it
        /// afterwards.
        /// </summary>
        private bool _enabled;
        
        private CachingConfigurationInstanceCollection _cacheConfig;
        private ICacheLayer _cacheLayer;

        #region Constructors
        /// <summary>
        /// Reads the section once per instance; on either early return _enabled stays false, which
        /// turns every method into a no-op that returns default.
        /// </summary>
        public ProviderCachingService()
        {
            // The "as" cast yields null when the section is missing or of another type, which
            // leaves the collection null for the check below.
            CacheConfig section = ConfigurationManager.GetSection("CachingConfiguration") as CacheConfig;
            CacheConfigInstances = section?.CachingInstances;
            if (CacheConfigInstances == null)
            {
                // Logs the exception object rather than throwing it, so construction still
                // succeeds, with caching off.
                pLog.Error(new ArgumentNullException("The CacheConfig is not set"));
                return;
            }

            // Only the first instance is consulted, here and for every cache lifetime read below.
            if (!CacheConfigInstances[0].Enabled)
            {
                pLog.Warn("Caching is not enabled. Set enabled='true' in config file section");
                return;
            }
            // Enabled is already known to be true at this point, so this simply sets the flag.
            _enabled = CacheConfigInstances[0].Enabled;
        }
        #endregion

        /// <summary>
        /// Make sure the cache is connected.
        /// </summary>
        /// <returns>Whether or not the cache was connected.</returns>
        public Task<bool> IsConnected()
        {
            // When disabled, answers false without touching CacheInstance, which may be null in
            // that case.
            if (!_enabled)
            {
                return Task.FromResult<bool>(false);
            }

            return CacheInstance.IsConnected();
        }

        #region CacheConfigInstances
        /// <summary>
        /// Public setter; a replacement collection changes the lifetimes read on later calls, but
        /// _enabled is not recomputed from it.
        /// </summary>
        public CachingConfigurationInstanceCollection CacheConfigInstances
        {
            get { return _cacheConfig; }
            set { _cacheConfig = value; }
        }
        #endregion

        #region CacheProvider
        /// <summary>
        /// Every enabled path dereferences this, so it must be assigned before use; the constructor
        /// never sets it.
        /// </summary>
        public ICacheLayer CacheInstance
        {
            get { return _cacheLayer; }
            set { _cacheLayer = value; }
        }
        #endregion

        #region public methods
        #region Customer details

        public async Task CacheCustomerDetailsAsync<T>(string accountNumber, T data)
        {
            if (!_enabled)
                return;

            // The sync and async variants build the same key, so data stored by one is read by the
            // other.
            var keyName = $"details-{accountNumber}";
            // Only an absolute lifetime is passed, so unusedExpireTime stays null.
            await SetAsync(keyName, data, CacheConfigInstances[0].Provider_CustomerDetailsCacheTime);
        }

        public void CacheCustomerDetails<T>(string accountNumber, T data)
        {
            if (!_enabled)
                return;

            var keyName = $"details-{accountNumber}";
            Set(keyName, data, CacheConfigInstances[0].Provider_CustomerDetailsCacheTime);
        }

        /// <summary>
        /// When disabled, returns default(T), for example null for a reference type or 0 for int,
        /// so a default result alone does not show whether caching is on.
        /// </summary>
        public async Task<T> GetCachedCustomerDetailsAsync<T>(string accountNumber)
        {
            if (!_enabled)
                return default;

            var keyName = $"details-{accountNumber}";
            return await GetAsync<T>(keyName);
        }

        public T GetCachedCustomerDetails<T>(string accountNumber)
        {
            if (!_enabled)
                return default;

            var keyName = $"details-{accountNumber}";
            return Get<T>(keyName);
        }
        #endregion

        #region Points balance

        public async Task CachePointsBalanceAsync<T>(string accountNumber, T data)
        {
            if (!_enabled)
                return;

            var keyName = $"balance-{accountNumber}";
            await SetAsync(keyName, data, CacheConfigInstances[0].Provider_BalancesCacheTime);
        }

        public void CachePointsBalance<T>(string accountNumber, T data)
        {
            if (!_enabled)
                return;

            var keyName = $"balance-{accountNumber}";
            Set(keyName, data, CacheConfigInstances[0].Provider_BalancesCacheTime);
        }

        public async Task<T> GetCachedPointsBalanceAsync<T>(string accountNumber)
        {
            if (!_enabled)
                return default;

            var keyName = $"balance-{accountNumber}";
            return await GetAsync<T>(keyName);
        }

        public T GetCachedPointsBalance<T>(string accountNumber)
        {
            if (!_enabled)
                return default;

            var keyName = $"balance-{accountNumber}";
            return Get<T>(keyName);
        }

        /// <summary>
        /// Removal exists only for the balance topic and uses the same "balance-" prefix as
        /// CachePointsBalance, so it hits the entry that method stored.
        /// </summary>
        public async Task RemovePointsBalanceAsync(string accountNumber)
        {
            if (!_enabled)
                return;

            var keyName = $"balance-{accountNumber}";
            await CacheInstance.RemoveRecordAsync(keyName);
        }

        public void RemovePointsBalance(string accountNumber)
        {
            if (!_enabled)
                return;

            var keyName = $"balance-{accountNumber}";
            CacheInstance.RemoveRecord(keyName);
        }
        #endregion

        #region Points earned

        public async Task CachePointsEarnedAsync<T>(string accountNumber, DateTime earnStartDate, DateTime earnEndDate, T data)
        {
            if (!_enabled)
                return;

            // The key has minute precision because "HH:mm" drops seconds, so two ranges that
            // differ only in seconds share one entry. In .NET custom formats "/" and ":" become
            // the current culture's date and time separators, so the key text can differ between
            // cultures.
            var keyName = $"points-{accountNumber}-{earnStartDate.ToString("yyyy/MM/dd-HH:mm")}-{earnEndDate.ToString("yyyy/MM/dd-HH:mm")}";

            // A range ending now or later gets the default lifetime; a range that has already
            // ended uses the earning-history lifetime. DateTime comparison ignores Kind and
            // compares ticks against local time. Example: an end time later today, checked in the
            // morning, takes the default lifetime; an end time of yesterday takes the history
            // lifetime.
            if (earnEndDate >= DateTime.Now)
            {
                await SetAsync(keyName, data, CacheConfigInstances[0].Provider_DefaultCacheTime);
            }
            else
            {
                await SetAsync(keyName, data, CacheConfigInstances[0].Provider_EarningHistoryCacheTime);
            }
        }

        public void CachePointsEarned<T>(string accountNumber, DateTime earnStartDate, DateTime earnEndDate, T data)
        {
            if (!_enabled)
                return;

            var keyName = $"points-{accountNumber}-{earnStartDate.ToString("yyyy/MM/dd-HH:mm")}-{earnEndDate.ToString("yyyy/MM/dd-HH:mm")}";

            if (earnEndDate >= DateTime.Now)
            {
                Set(keyName, data, CacheConfigInstances[0].Provider_DefaultCacheTime);
            }
            else
            {
                Set(keyName, data, CacheConfigInstances[0].Provider_EarningHistoryCacheTime);
            }
        }

        public async Task<T> GetCachedPointsEarnedAsync<T>(string accountNumber, DateTime earnStartDate, DateTime earnEndDate)
        {
            if (!_enabled)
                return default;

            // The format must match the Cache methods exactly, or lookups miss the stored entry.
            var keyName = $"points-{accountNumber}-{earnStartDate.ToString("yyyy/MM/dd-HH:mm")}-{earnEndDate.ToString("yyyy/MM/dd-HH:mm")}";
            return await GetAsync<T>(keyName);
        }

        public T GetCachedPointsEarned<T>(string accountNumber, DateTime earnStartDate, DateTime earnEndDate)
        {
            if (!_enabled)
                return default;

            var keyName = $"points-{accountNumber}-{earnStartDate.ToString("yyyy/MM/dd-HH:mm")}-{earnEndDate.ToString("yyyy/MM/dd-HH:mm")}";
            return Get<T>(keyName);
        }
        #endregion

        #region Visits

        public async Task CacheVisitAsync<T>(string accountNumber, DateTime earnStartDate, DateTime earnEndDate, T data)
        {
            if (!_enabled)
                return;

            // Same key layout as points earned but with the "visits-" prefix, so the two topics
            // never collide for equal arguments.
            var keyName = $"visits-{accountNumber}-{earnStartDate.ToString("yyyy/MM/dd-HH:mm")}-{earnEndDate.ToString("yyyy/MM/dd-HH:mm")}";

            //If the end date is after now, then those results are still within our grace period so use the default cache value
            if (earnEndDate >= DateTime.Now)
            {
                await SetAsync(keyName, data, CacheConfigInstances[0].Provider_DefaultCacheTime);
            }
            else
            {
                await SetAsync(keyName, data, CacheConfigInstances[0].Provider_EarningHistoryCacheTime);
            }
        }

        public void CacheVisit<T>(string accountNumber, DateTime earnStartDate, DateTime earnEndDate, T data)
        {
            if (!_enabled)
                return;

            var keyName = $"visits-{accountNumber}-{earnStartDate.ToString("yyyy/MM/dd-HH:mm")}-{earnEndDate.ToString("yyyy/MM/dd-HH:mm")}";

            if (earnEndDate >= DateTime.Now)
            {
                Set(keyName, data, CacheConfigInstances[0].Provider_DefaultCacheTime);
            }
            else
            {
                Set(keyName, data, CacheConfigInstances[0].Provider_EarningHistoryCacheTime);
            }
        }

        public async Task<T> GetCachedVisitAsync<T>(string accountNumber, DateTime earnStartDate, DateTime earnEndDate)
        {
            if (!_enabled)
                return default;

            var keyName = $"visits-{accountNumber}-{earnStartDate.ToString("yyyy/MM/dd-HH:mm")}-{earnEndDate.ToString("yyyy/MM/dd-HH:mm")}";
            return await GetAsync<T>(keyName);
        }

        public T GetCachedVisit<T>(string accountNumber, DateTime earnStartDate, DateTime earnEndDate)
        {
            if (!_enabled)
                return default;

            var keyName = $"visits-{accountNumber}-{earnStartDate.ToString("yyyy/MM/dd-HH:mm")}-{earnEndDate.ToString("yyyy/MM/dd-HH:mm")}";
            return Get<T>(keyName);
        }

        #endregion

        #region Special dates

        /// <summary>
        /// Special dates always use the default lifetime, with no check on dates as in the ranged
        /// topics.
        /// </summary>
        public async Task CacheSpecialDatesAsync<T>(string accountNumber, T data)
        {
            if (!_enabled)
                return;

            var keyName = $"dates-{accountNumber}";
            await SetAsync(keyName, data, CacheConfigInstances[0].Provider_DefaultCacheTime);
        }

        public void CacheSpecialDates<T>(string accountNumber, T data)
        {
            if (!_enabled)
                return;

            var keyName = $"dates-{accountNumber}";
            Set(keyName, data, CacheConfigInstances[0].Provider_DefaultCacheTime);
        }

        public async Task<T> GetCachedSpecialDatesAsync<T>(string accountNumber)
        {
            if (!_enabled)
                return default;

            var keyName = $"dates-{accountNumber}";
            return await GetAsync<T>(keyName);
        }

        public T GetCachedSpecialDates<T>(string accountNumber)
        {
            if (!_enabled)
                return default;

            var keyName = $"dates-{accountNumber}";
            return Get<T>(keyName);
        }

        #endregion

        #region Revenue centers
        public async Task CacheRevenueCentersAsync<T>(T data)
        {
            if (!_enabled)
                return;

            // The key has no account part, so one shared entry serves all accounts.
            var keyName = "revenue-centers";
            // default for TimeSpan? is null, so both absolute and sliding expiry reach the cache
            // layer as null.
            await SetAsync(keyName, data, default);
        }

        public void CacheRevenueCenters<T>(T data)
        {
            if (!_enabled)
                return;

            var keyName = "revenue-centers";
            Set(keyName, data, default);
        }

        public async Task<T> GetCachedRevenueCentersAsync<T>()
        {
            if (!_enabled)
                return default;

            var keyName = "revenue-centers";
            return await GetAsync<T>(keyName);
        }

        public T GetCachedRevenueCenters<T>()
        {
            if (!_enabled)
                return default;

            var keyName = "revenue-centers";
            return Get<T>(keyName);
        }
        #endregion
        #endregion

        #region private methods
        /// <summary>
        /// Repeats the _enabled check, so it returns default without touching CacheInstance even
        /// when called from a path that skipped the guard.
        /// </summary>
        private async Task<T> GetAsync<T>(string key)
        {
            if (!_enabled)
                return default;

            return await CacheInstance.GetRecordAsync<T>(key);
        }

        private T Get<T>(string key)
        {
            if (!_enabled)
                return default;

            return CacheInstance.GetRecord<T>(key);
        }

        /// <summary>
        /// Both times are forwarded unchanged; every caller here passes only the absolute one,
        /// leaving unusedExpireTime null.
        /// </summary>
        private async Task SetAsync<T>(string key, T data, TimeSpan? absoluteExpireTime = null, TimeSpan? unusedExpireTime = null)
        {
            if (!_enabled)
                return;

            await CacheInstance.SetRecordAsync(key, data, absoluteExpireTime, unusedExpireTime);
        }

        private void Set<T>(string key, T data, TimeSpan? absoluteExpireTime = null, TimeSpan? unusedExpireTime = null)
        {
            if (!_enabled)
                return;

            CacheInstance.SetRecord(key, data, absoluteExpireTime, unusedExpireTime);
        }
        #endregion
    }
}
