/*
 * Connects the provider interface to a remote guest-loyalty service through ServiceCaller, and
 * keeps service results in the process-wide SingletonCacheInstance.ProviderCache. Each lookup
 * checks the cache first. On a miss it blocks on the service call and caches the response only if
 * Success is true. On a hit it returns the cached object with LoadedFromCache set. Redemptions
 * remove cached balances before calling the service, and payments go straight to the service.
 * Every supported call times itself with a Stopwatch, writes a debug line and passes the timing to
 * LogServiceTiming, which can store a ServiceTiming row tagged with this instance's session Guid.
 */
using CachingLayer;
using DataAccess.Context;
using DataAccess.DataSource;
using log4net;
using Models.System;
using Models.System.DTO.Provider;
using Models.System.Enumerations.Payments;
using Provider.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Provider.VALVIVEL
{
    /// <summary>
    /// Adapter from the provider interface to the VALVIVEL service. Each lookup opens its own
    /// ServiceCaller for that call, checks the shared provider cache first, and never throws.
    /// Failures come back as a DTO with Success false and the exception message in TechnicalError.
    /// </summary>
    public class DataHeader : IProviderHeader, IDisposable
    {
        /// <summary>
        /// Static, so every DataHeader instance writes to the same logger named "provider".
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("provider");
        private object _client;
        /// <summary>
        /// Set once per instance in the constructor. Every timing row written by this instance
        /// carries this Guid, so the rows from one DataHeader can be grouped together.
        /// </summary>
        private Guid _sessionGroup;
        /// <summary>
        /// Set only by the constructor. Each method builds a new ServiceCaller from this address
        /// and keeps no connection between calls.
        /// </summary>
        private readonly string _serverAddress = "";
        /// <summary>
        /// Fixed module tag passed to every LogServiceTiming call, next to the per-method section
        /// label.
        /// </summary>
        private string _module = "PROVIDER";

        /// <summary>
        /// Creates the session Guid first, because the TestConnection call that follows already
        /// logs a "CONNECTION" timing row under it.
        /// </summary>
        public DataHeader(string strServerAddress)
        {
            this._sessionGroup = Guid.NewGuid();
            this._serverAddress = strServerAddress;
            // The returned bool is discarded. TestConnection catches its own exceptions, so an
            // unreachable service is only logged and construction still succeeds.
            this.TestConnection();
        }

        public GuestBalanceDTO GetGuestBalancesByAccountNumber(bool includeGuestInfo, string strAccountNumber)
        {
            // Created before the try block so the catch always has an object to mark as failed,
            // even when the exception comes before any response is assigned.
            GuestBalanceDTO retVal = new GuestBalanceDTO();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                // The client is created before the cache lookup, so a cache hit still constructs
                // and disposes one. The using block disposes it on both the success and exception
                // paths.
                using (var client = new ServiceCaller(this._serverAddress))
                {
                    // The cache key is the number alone, so includeGuestInfo has no part in it. A
                    // hit without guest info does not answer a call that asks for it.
                    GuestBalanceDTO cacheGBalance = SingletonCacheInstance.ProviderCache.GetCachedPointsBalance<GuestBalanceDTO>(strAccountNumber);
                    // Example: a cached balance whose GuestInfo is null answers a call with
                    // includeGuestInfo false. The same entry forces a service call when
                    // includeGuestInfo is true, and a successful response then replaces it.
                    if (cacheGBalance == null || (includeGuestInfo && cacheGBalance.GuestInfo == null))
                    {
                        // Result blocks this thread until the service call finishes. A failed call
                        // surfaces here as an exception and is handled by the catch below.
                        retVal = client.GetGuestBalancesByAccountNumber(includeGuestInfo, strAccountNumber).Result;
                        // Only a successful response is stored, so a failure is asked again on
                        // the next call.
                        if (retVal.Success)
                        {
                            SingletonCacheInstance.ProviderCache.CachePointsBalance(strAccountNumber, retVal);
                        }
                    }
                    else
                    {
                        retVal = cacheGBalance;
                        // The flag is set on the object the cache handed back, and that same
                        // object is returned to the caller.
                        retVal.LoadedFromCache = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Overwrites the fields of whatever retVal refers to at this point: the fresh DTO,
                // or a response already assigned before a later step threw.
                retVal.Success = false;
                retVal.Errors = new List<string> { "Failed to GetGuestBalancesByAccountNumber" };
                retVal.TechnicalError = ex.Message;
                log.Error("[Provider.VALVIVEL] Failed to GetGuestBalancesByAccountNumber", ex);
            }
            sw.Stop();
            // Formats the elapsed time as hours, minutes, seconds and hundredths. For example, 1
            // second and 234 ms gives Seconds 1 and 234 / 10 = 23, so the text is "00:00:01.23".
            string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}", sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds, sw.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.VALVIVEL] GetGuestBalancesByAccountNumber : " + elapsedTime);
            // Runs on both the success and failure paths, so a failed call is still timed.
            this.LogServiceTiming(this._sessionGroup, this._module, "BALANCE-ACCOUNT", sw);
            return retVal;
        }


        public GuestBalanceDTO GetGuestBalancesByCardNumber(bool includeGuestInfo, string strCardNumber)
        {
            GuestBalanceDTO retVal = new GuestBalanceDTO();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                using (var client = new ServiceCaller(_serverAddress))
                {
                    // Keyed by the raw card number through the same balance cache methods the
                    // account lookup uses, with no prefix such as the "card-" used by the play
                    // lookup.
                    GuestBalanceDTO cacheGBalance = SingletonCacheInstance.ProviderCache.GetCachedPointsBalance<GuestBalanceDTO>(strCardNumber);
                    // Same refresh rule as the account lookup: a cached entry without GuestInfo
                    // does not answer a request that asks for it.
                    if (cacheGBalance == null || (includeGuestInfo && cacheGBalance.GuestInfo == null))
                    {
                        retVal = client.GetGuestBalancesByCardNumber(includeGuestInfo, strCardNumber).Result;
                        if (retVal.Success)
                        {
                            SingletonCacheInstance.ProviderCache.CachePointsBalance(strCardNumber, retVal);
                        }
                    }
                    else
                    {
                        retVal = cacheGBalance;
                        retVal.LoadedFromCache = true;
                    }
                }
            }
            catch (Exception ex)
            {
                retVal.Success = false;
                retVal.Errors = new List<string> { "Failed to GetGuestBalancesByAccountNumber" };
                retVal.TechnicalError = ex.Message;
                log.Error("[Provider.VALVIVEL] Failed to GetGuestBalancesByAccountNumber", ex);
            }
            sw.Stop();
            string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}", sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds, sw.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.VALVIVEL] GetGuestBalancesByAccountNumber : " + elapsedTime);
            // This method's timing rows use the section "BALANCE-ACCOUNT", the same label the
            // account balance lookup writes.
            this.LogServiceTiming(this._sessionGroup, this._module, "BALANCE-ACCOUNT", sw);
            return retVal;
        }


        public GuestInfo GetGuestInfoByAccountNumber(string strAccountNumber)
        {
            GuestInfo retVal = new GuestInfo();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                using (var client = new ServiceCaller(_serverAddress))
                {
                    // Customer details have their own cache, separate from balances. A hit is
                    // returned as is, because this call has no guest-info flag to check.
                    GuestInfo cacheGInfo = SingletonCacheInstance.ProviderCache.GetCachedCustomerDetails<GuestInfo>(strAccountNumber);
                    if (cacheGInfo == null)
                    {
                        retVal = client.GetGuestInfoByAccountNumber(strAccountNumber).Result;
                        if (retVal.Success)
                        {
                            SingletonCacheInstance.ProviderCache.CacheCustomerDetails(strAccountNumber, retVal);
                        }
                    }
                    else
                    {
                        retVal = cacheGInfo;
                        retVal.LoadedFromCache = true;
                    }
                }
            }
            catch (Exception ex)
            {
                retVal.Success = false;
                retVal.Errors = new List<string> { "Failed to GetGuestInfoByAccountNumber" };
                retVal.TechnicalError = ex.Message;
                log.Error("[Provider.VALVIVEL] Failed to GetGuestInfoByAccountNumber", ex);
            }
            sw.Stop();
            string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}", sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds, sw.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.VALVIVEL] GetGuestInfoByAccountNumber : " + elapsedTime);
            this.LogServiceTiming(this._sessionGroup, this._module, "INFO-ACCOUNT", sw);
            return retVal;
        }


        public GuestInfo GetGuestInfoByCardNumber(string strCardNumber)
        {
            GuestInfo retVal = new GuestInfo();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                using (var client = new ServiceCaller(_serverAddress))
                {
                    // Keyed by the raw card number in the customer-details cache, so it shares key
                    // space with account-number lookups.
                    GuestInfo cacheGInfo = SingletonCacheInstance.ProviderCache.GetCachedCustomerDetails<GuestInfo>(strCardNumber);
                    if (cacheGInfo == null)
                    {
                        retVal = client.GetGuestInfoByCardNumber(strCardNumber).Result;
                        if (retVal.Success)
                        {
                            SingletonCacheInstance.ProviderCache.CacheCustomerDetails(strCardNumber, retVal);
                        }
                    }
                    else
                    {
                        retVal = cacheGInfo;
                        retVal.LoadedFromCache = true;
                    }
                }
            }
            catch (Exception ex)
            {
                retVal.Success = false;
                retVal.Errors = new List<string> { "Failed to GetGuestInfoByCardNumber" };
                retVal.TechnicalError = ex.Message;
                log.Error("[Provider.VALVIVEL] Failed to GetGuestInfoByCardNumber", ex);
            }
            sw.Stop();
            string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}", sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds, sw.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.VALVIVEL] GetGuestInfoByCardNumber : " + elapsedTime);
            this.LogServiceTiming(this._sessionGroup, this._module, "INFO-CARD", sw);
            return retVal;
        }


        public GuestPoints GetGuestPlayByAccountNumber(bool bIncludeGuestInfo, string strAccountNumber, DateTime dtStartDate, DateTime dtEndDate, List<string> lsAreas, Guid? gGameUID)
        {
            GuestPoints retVal = new GuestPoints();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                using (var client = new ServiceCaller(_serverAddress))
                {
                    // The cache key is the account number, areas and game plus the two dates.
                    // bIncludeGuestInfo is not part of it.
                    string cacheKey = strAccountNumber + "-" + String.Join(",", lsAreas ?? new List<string>()) + "-" + gGameUID;
                    // Example: account "123", areas A and B, and no game give "123-A,B-", because
                    // a null Guid? adds nothing to the string. A null list and an empty list both
                    // give "123--".
                    GuestPoints cachePoints = SingletonCacheInstance.ProviderCache.GetCachedPointsEarned<GuestPoints>(cacheKey, dtStartDate, dtEndDate);
                    if (cachePoints == null)
                    {

                        // The request carries the area list as passed, even when it is null,
                        // although the cache key treated null as an empty list.
                        PlayRequestDTO request = new PlayRequestDTO()
                        {
                            AreaList = lsAreas,
                            EndDateTime = dtEndDate,
                            GameIdentifier = gGameUID == null ? Guid.Empty : gGameUID.Value,
                            IncludeGuestInfo = bIncludeGuestInfo,
                            Identifier = strAccountNumber,
                            StartDateTime = dtStartDate
                        };

                        retVal = client.GetGuestPlayByAccountNumber(request).Result;
                        if (retVal.Success)
                        {
                            // Stored under the same key and date pair used for the lookup, so a
                            // later call must match all of them to hit.
                            SingletonCacheInstance.ProviderCache.CachePointsEarned(cacheKey, dtStartDate, dtEndDate, retVal);
                        }
                    }
                    else
                    {
                        retVal = cachePoints;
                        retVal.LoadedFromCache = true;
                    }

                }
            }
            catch (Exception ex)
            {
                retVal.Success = false;
                retVal.Errors = new List<string> { "Failed to GetGuestPlayByAccountNumber" };
                retVal.TechnicalError = ex.Message;
                log.Error("[Provider.VALVIVEL] Failed to GetGuestPlayByAccountNumber", ex);
            }
            sw.Stop();
            string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}", sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds, sw.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.VALVIVEL] GetGuestPlayByAccountNumber : " + elapsedTime);
            this.LogServiceTiming(this._sessionGroup, this._module, "PLAY-ACCOUNT", sw);
            return retVal;
        }


        public GuestPoints GetGuestPlayByCardNumber(bool bIncludeGuestInfo, string strCardNumber, DateTime dtStartDate, DateTime dtEndDate, List<string> lsAreas, Guid? gGameUID)
        {
            GuestPoints retVal = new GuestPoints();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                using (var client = new ServiceCaller(_serverAddress))
                {
                    // As in the account variant, the area list and game id are part of the cache
                    // key and the guest-info flag is not; the card key is marked as a card.
                    string cacheKey = "card-" + strCardNumber + "-" + String.Join(",", lsAreas ?? new List<string>()) + "-" + gGameUID;
                    // Example: card "77", area A and no game give "card-77-A-". The prefix keeps
                    // card entries apart from an account number with the same digits.
                    GuestPoints cachePoints = SingletonCacheInstance.ProviderCache.GetCachedPointsEarned<GuestPoints>(cacheKey, dtStartDate, dtEndDate);
                    if (cachePoints == null)
                    {

                        PlayRequestDTO request = new PlayRequestDTO()
                        {
                            AreaList = lsAreas,
                            EndDateTime = dtEndDate,
                            GameIdentifier = gGameUID == null ? Guid.Empty : gGameUID.Value,
                            IncludeGuestInfo = bIncludeGuestInfo,
                            Identifier = strCardNumber,
                            StartDateTime = dtStartDate
                        };

                        // The request's Identifier holds the card number, and the card-specific
                        // service method is called.
                        retVal = client.GetGuestPlayByCardNumber(request).Result;
                        if (retVal.Success)
                        {
                            SingletonCacheInstance.ProviderCache.CachePointsEarned(cacheKey, dtStartDate, dtEndDate, retVal);
                        }
                    }
                    else
                    {
                        retVal = cachePoints;
                        retVal.LoadedFromCache = true;
                    }
                }
            }
            catch (Exception ex)
            {
                retVal.Success = false;
                retVal.Errors = new List<string> { "Failed to GetGuestPlayByCardNumber" };
                retVal.TechnicalError = ex.Message;
                log.Error("[Provider.VALVIVEL] Failed to GetGuestPlayByCardNumber", ex);
            }
            sw.Stop();
            string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}", sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds, sw.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.VALVIVEL] GetGuestPlayByCardNumber : " + elapsedTime);
            this.LogServiceTiming(this._sessionGroup, this._module, "PLAY-CARD", sw);
            return retVal;
        }


        public GuestVisits GetGuestVisitsByAccount(bool bIncludeGuestInfo, string strAccountNumber, DateTime dtStartDate, DateTime dtEndDate)
        {
            GuestVisits retVal = new GuestVisits();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                using (var client = new ServiceCaller(_serverAddress))
                {
                    // Keyed by the account number and the two dates only. A hit fetched without
                    // guest info also answers a call with bIncludeGuestInfo true, because this
                    // method does not check GuestInfo the way the balance lookups do.
                    GuestVisits gCachedVisits = SingletonCacheInstance.ProviderCache.GetCachedVisit<GuestVisits>(strAccountNumber, dtStartDate, dtEndDate);

                    if (gCachedVisits == null)
                    {
                        VisitRequestDTO request = new VisitRequestDTO()
                        {
                            EndDateTime = dtEndDate,
                            IncludeGuestInfo = bIncludeGuestInfo,
                            StartDateTime = dtStartDate,
                            Identifier = strAccountNumber
                        };
                        // Only a successful response is cached, so a failed fetch is retried on
                        // the next call with the same range.
                        retVal = client.GetGuestVisitsByAccount(request).Result;
                        if (retVal.Success)
                        {
                            SingletonCacheInstance.ProviderCache.CacheVisit(strAccountNumber, dtStartDate, dtEndDate, retVal);
                        }
                    }
                    else
                    {
                        retVal = gCachedVisits;
                        retVal.LoadedFromCache = true;
                    }
                }
            }
            catch (Exception ex)
            {
                retVal.Success = false;
                retVal.Errors = new List<string> { "Failed to GetGuestVisitsByAccount" };
                retVal.TechnicalError = ex.Message;
                log.Error("[Provider.VALVIVEL] Failed to GetGuestVisitsByAccount", ex);
            }
            sw.Stop();
            string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}", sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds, sw.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.VALVIVEL] GetGuestVisitsByAccount : " + elapsedTime);
            this.LogServiceTiming(this._sessionGroup, this._module, "VISITS-ACCOUNT", sw);
            return retVal;
        }


        public SpecialDatesDTO GetSpecialDates(string strAccountNumber)
        {
            SpecialDatesDTO retVal = new SpecialDatesDTO();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                using (var client = new ServiceCaller(_serverAddress))
                {
                    // Special dates are cached per account number alone, with no date range in the
                    // key.
                    SpecialDatesDTO gCacheSpecialDates = SingletonCacheInstance.ProviderCache.GetCachedSpecialDates<SpecialDatesDTO>(strAccountNumber);

                    if (gCacheSpecialDates == null)
                    {
                        retVal = client.GetSpecialDates(strAccountNumber).Result;
                        if (retVal.Success)
                        {
                            // Cached only when Success is true.
                            SingletonCacheInstance.ProviderCache.CacheSpecialDates(strAccountNumber, retVal);
                        }
                    }
                    else
                    {
                        retVal = gCacheSpecialDates;
                        retVal.LoadedFromCache = true;
                    }

                }
            }
            catch (Exception ex)
            {
                retVal.Success = false;
                retVal.Errors = new List<string> { "Failed to GetSpecialDates" };
                retVal.TechnicalError = ex.Message;
                log.Error("[Provider.VALVIVEL] Failed to GetSpecialDates", ex);
            }
            sw.Stop();
            string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}", sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds, sw.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.VALVIVEL] GetSpecialDates : " + elapsedTime);
            this.LogServiceTiming(this._sessionGroup, this._module, "SPECIAL-DATES-ACCOUNT", sw);
            return retVal;
        }


        /// <summary>
        /// Returns false whenever any exception occurs, including one from the ServiceCaller
        /// constructor, and logs it instead of throwing. It does not touch the cache and also runs
        /// from the constructor.
        /// </summary>
        public bool TestConnection()
        {
            bool retVal = false;
            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                using (var client = new ServiceCaller(_serverAddress))
                {
                    // Blocks on the service's own connection test and returns its result
                    // unchanged.
                    retVal = client.TestConnection().Result;
                }
            }
            catch (Exception ex)
            {
                log.Error("[Provider.VALVIVEL] Failed to connect to VALVIVEL Provider", ex);
            }

            sw.Stop();
            string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}", sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds, sw.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.VALVIVEL] Open Connection Time : " + elapsedTime);
            this.LogServiceTiming(this._sessionGroup, this._module, "CONNECTION", sw);
            return retVal;
        }


        public RevenueCentersDTO GetRevenueCenters()
        {
            RevenueCentersDTO retVal = new RevenueCentersDTO();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                using (var client = new ServiceCaller(_serverAddress))
                {
                    // Revenue centers are one cache entry with no key, shared by every instance in
                    // the process.
                    RevenueCentersDTO gCacheRevs = SingletonCacheInstance.ProviderCache.GetCachedRevenueCenters<RevenueCentersDTO>();

                    if (gCacheRevs == null)
                    {
                        retVal = client.GetRevenueCenters().Result;
                        if (retVal.Success)
                        {
                            // Only a successful list is cached, so a failure is fetched again on
                            // the next call.
                            SingletonCacheInstance.ProviderCache.CacheRevenueCenters(retVal);
                        }
                    }
                    else
                    {
                        retVal = gCacheRevs;
                        retVal.LoadedFromCache = true;
                    }
                }
            }
            catch (Exception ex)
            {
                retVal.Success = false;
                retVal.Errors = new List<string> { "Failed to GetRevenueCenters" };
                retVal.TechnicalError = ex.Message;
                log.Error("[Provider.VALVIVEL] Failed to GetRevenueCenters", ex);
            }
            sw.Stop();
            string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}", sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds, sw.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.VALVIVEL] GetRevenueCenters : " + elapsedTime);
            this.LogServiceTiming(this._sessionGroup, this._module, "REVENUE-CENTERS", sw);
            return retVal;
        }


        /// <summary>
        /// The account number is used only to evict cached balances and is not passed to the
        /// service.
        /// </summary>
        public Base DoPointsRedemptionByCard(string strPin, int iTerminalID, string strCardNumber, string strAccountNumber, string strRevenueCentreID, int pointsAmount, int numberOfEntries, string strComments)
        {
            Base retVal = new Base();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                using (var client = new ServiceCaller(_serverAddress))
                {
                    // Both evictions run before the service call, so even a failed or throwing
                    // redemption clears them, and the next balance lookup goes to the service.
                    // Play, visit and guest-info caches are left as they are.
                    SingletonCacheInstance.ProviderCache.RemovePointsBalance(strCardNumber);
                    SingletonCacheInstance.ProviderCache.RemovePointsBalance(strAccountNumber);
                    // The result is not cached, and the catch below turns any exception into a
                    // failed Base.
                    retVal = client.DoPointsRedemptionByCard(strPin, iTerminalID, strCardNumber, strRevenueCentreID, pointsAmount, numberOfEntries, strComments).Result;
                }
            }
            catch (Exception ex)
            {
                retVal.Success = false;
                retVal.Errors = new List<string> { "Failed to DoPointsRedemptionByCard" };
                retVal.TechnicalError = ex.Message;
                log.Error("[Provider.VALVIVEL] Failed to DoPointsRedemptionByCard", ex);
            }
            sw.Stop();
            string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}", sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds, sw.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.VALVIVEL] DoPointsRedemptionByCard : " + elapsedTime);
            this.LogServiceTiming(this._sessionGroup, this._module, "REDEEM-POINTS-CARD", sw);
            return retVal;
        }


        public Base DoPointsRedemptionByAccount(string strPin, int iTerminalID, string strAccountNumber, string strRevenueCentreID, int pointsAmount, int numberOfEntries, string strComments)
        {
            Base retVal = new Base();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                using (var client = new ServiceCaller(_serverAddress))
                {
                    // Only the account-number entry is removed. A balance cached under a card
                    // number for the same guest stays in place.
                    SingletonCacheInstance.ProviderCache.RemovePointsBalance(strAccountNumber);
                    // Blocks on the service call, and the result is returned without caching.
                    retVal = client.DoPointsRedemptionByAccount(strPin, iTerminalID, strAccountNumber, strRevenueCentreID, pointsAmount, numberOfEntries, strComments).Result;
                }
            }
            catch (Exception ex)
            {
                retVal.Success = false;
                retVal.Errors = new List<string> { "Failed to DoPointsRedemptionByAccount" };
                retVal.TechnicalError = ex.Message;
                log.Error("[Provider.VALVIVEL] Failed to DoPointsRedemptionByAccount", ex);
            }
            sw.Stop();
            string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}", sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds, sw.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.VALVIVEL] DoPointsRedemptionByAccount : " + elapsedTime);
            this.LogServiceTiming(this._sessionGroup, this._module, "REDEEM-POINTS-ACCOUNT", sw);
            return retVal;
        }

        /// <summary>
        /// Log the TOTAL time taken for a request
        /// </summary>
        /// <param name="gSessionGroup"></param>
        /// <param name="module"></param>
        /// <param name="section"></param>
        /// <param name="sw"></param>
        private void LogServiceTiming(Guid gSessionGroup, string module, string section, Stopwatch sw)
        {
            // Any failure while writing the timing is caught below, so timing never changes the
            // result the calling method returns.
            try
            {
                // Logging happens only when the setting is exactly the string "1". A missing key
                // gives null and skips the write.
                if (System.Configuration.ConfigurationManager.AppSettings["LogServiceTimingsToDatabase"] == "1")
                {
                    // Each timing opens and disposes its own context, so every service call costs
                    // one extra database write when logging is on. A failed write is logged, not
                    // thrown.
                    using (DataService dataContext = new DataService(new DbContext()))
                    {
                        // Stores the elapsed components separately. For example, 1.234 s is stored
                        // as Hours 0, Minutes 0, Seconds 1 and Milliseconds 234. DateTime is the
                        // local time of the write, taken after the call finished, not when it
                        // started.
                        ServiceTiming logData = new ServiceTiming()
                        {
                            SessionGroup = gSessionGroup,
                            Module = module,
                            Section = section,
                            DateTime = DateTime.Now,
                            Hours = sw.Elapsed.Hours,
                            Minutes = sw.Elapsed.Minutes,
                            Seconds = sw.Elapsed.Seconds,
                            Milliseconds = sw.Elapsed.Milliseconds
                        };

                        dataContext.ServiceTiming.Add(logData, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only logged, so a database failure never reaches the caller of the service
                // method.
                log.Error("[Provider.VALVIVEL] Failed to LogServiceTiming", ex);
            }
        }
        /// <summary>
        /// Nothing is held between calls, because each method disposes its own ServiceCaller.
        /// </summary>
        public void Dispose()
        {

        }

        /// <summary>
        /// Payments never read or write the provider cache and do not evict any cached balance.
        /// </summary>
        public Base ProcessPayment(int paymentTxID, PaymentDistributionType paymentDistributionType, PaymentTypes paymentType, string strPin, int iTerminalID, string strIdentifier, double amount, string strComments)
        {
            Base retVal = new Base();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                using (var client = new ServiceCaller(_serverAddress))
                {
                    // Blocks on the service call. The amount and identifier are passed through
                    // unchanged.
                    retVal = client.ProcessPayment(paymentTxID, paymentDistributionType, paymentType, strPin, iTerminalID, strIdentifier, amount, strComments).Result;
                }
            }
            catch (Exception ex)
            {
                retVal.Success = false;
                retVal.Errors = new List<string> { "Failed to Process payment" };
                retVal.TechnicalError = ex.Message;
                log.Error("[Provider.VALVIVEL] Failed to ProcessPayment", ex);
            }
            sw.Stop();
            string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}", sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds, sw.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.VALVIVEL] ProcessPayment : " + elapsedTime);
            // This section label is in mixed case, unlike the upper-case labels the other methods
            // use.
            this.LogServiceTiming(this._sessionGroup, this._module, "ProcessPayment", sw);
            return retVal;
        }

        /// <summary>
        /// Throws straight to the caller. Unlike the methods above, it is not wrapped in a try
        /// block that turns the exception into a failed DTO.
        /// </summary>
        public object GetGuestSummaryByAccountNumber(string strAccountNumber)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws NotSupportedException for every input.
        /// </summary>
        public JackpotPayoutDTO GetJackpotPayouts(DateTime dtStart, DateTime dtEnd, int numberOfLines)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws NotSupportedException for every input.
        /// </summary>
        public MachineJackpotResponseDTO GetMachineJackpots(string strBankSlot, int numberOfLines)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws NotSupportedException for every input.
        /// </summary>
        public SegmentationResultDTO GetPlayerSearch(SegmentationSearchDTO searchData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws NotSupportedException for every input.
        /// </summary>
        public QualifierSegmentationPlayerCheck_ResultDTO QualifierSegmentationPlayerCheck(string strAccountNumber, QualifierSegmentationPlayerCheckDTO segmentationRequest)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns a fixed set of flags built fresh on each call, without contacting the service.
        /// CanSegmentQualifiers is false, which matches QualifierSegmentationPlayerCheck throwing
        /// above.
        /// </summary>
        public ProviderFeatureDTO GetProviderFeatures()
        {
            return new ProviderFeatureDTO()
            {
                CanBalance = true,
                CanFree = true,
                CanPayout = true,
                CanPointsEarn = true,
                CanPurchase = true,
                CanVisitEarn = true,
                CanSegmentQualifiers = false
            };
        }
    }
}
