/*
 * Adapts the loyalty back end to the IProviderHeader contract by sending each request through a
 * short-lived ServiceCaller and blocking on its result. Read methods first check the shared
 * provider cache under a key built from their arguments. On a miss they call the back end, merge
 * in local data such as points types or tiers, and cache the result only when it reports success.
 * Redemptions first evict cached balances and then forward the request. Every method that reaches
 * the back end turns exceptions into a failed result, then times itself, writes the time to the
 * log and hands it to LogServiceTiming, which can store a row grouped by this instance's session
 * GUID.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Data;
using System.Reflection;
using Models.System.Enumerations;
using Models.System.Enumerations.Payments;
using Models.System.DTO.Provider;
using Models.System.DTO;
using Models.System;
using AutoMapper;
using Provider.Interfaces;
using System.Configuration;
using log4net;
using CachingLayer;

namespace Provider.Local
{
    /// <summary>
    /// Adapter over the loyalty back end, reached through ServiceCaller at the address given to the
    /// constructor. Every public call is timed and can also be written to the ServiceTiming table.
    /// </summary>
    public class DataHeader : IProviderHeader, IDisposable
    {
        private object _client = null;
        /// <summary>
        /// One GUID per instance, so every timing row written by this object can be grouped
        /// together.
        /// </summary>
        private Guid _sessionGroup;

        /// <summary>
        /// Set once by the constructor. Every call builds its own ServiceCaller from it, so no
        /// connection outlives a single method.
        /// </summary>
        private readonly string _serverAddress = "";

        /// <summary>
        /// Static, so every instance writes to the same log4net logger, named "provider".
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("provider");

        /// <summary>
        /// Written as the Module column of every timing row from this instance. Nothing in this
        /// class reassigns it.
        /// </summary>
        private string _module = "PROVIDER";

        /// <summary>
        /// _sessionGroup is assigned before TestConnection runs, so the CONNECTION timing row
        /// written during construction already carries this instance's group.
        /// </summary>
        public DataHeader(string strServerAddress)
        {
            _sessionGroup = Guid.NewGuid();
            _serverAddress = strServerAddress;

            // The result is ignored, and TestConnection catches its own exceptions, so an
            // unreachable server does not stop construction. It is only logged and timed.
            TestConnection();
        }

        #region Access

        /// <summary>
        /// Returns only the local "points" type, carrying the back end's value. A cached entry is
        /// reused unless the caller wants guest info and the entry lacks it.
        /// </summary>
        public GuestBalanceDTO GetGuestBalancesByAccountNumber(bool includeGuestInfo, string strAccountNumber)
        {
            // Starts as a fresh object, so an exception thrown before any assignment yields a
            // result holding only the failure fields set in the catch.
            var retVal = new GuestBalanceDTO();
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                // The ServiceCaller is created before the cache lookup, so a cache hit still
                // creates and disposes one.
                using (var serviceCaller = new ServiceCaller(_serverAddress))
                {
                    // Keyed by account number alone, so calls with and without guest info read the
                    // same entry.
                    var cachedValue = SingletonCacheInstance.ProviderCache.GetCachedPointsBalance<GuestBalanceDTO>(strAccountNumber);

                    // A cached balance without guest info does not answer a call that asks for it.
                    if (cachedValue == null || (includeGuestInfo && cachedValue.GuestInfo == null))
                    {
                        // Blocks on the async call. The using scope keeps serviceCaller alive
                        // until Result returns.
                        var result = serviceCaller.GetGuestBalancesByAccountNumber(includeGuestInfo, strAccountNumber).Result;
                        // Only Success and GuestInfo are copied from the back-end object.
                        // PointsTypes is rebuilt below, and the back end's other fields do not
                        // reach the caller.
                        retVal.Success = result.Success;
                        retVal.GuestInfo = result.GuestInfo;

                        using (var dataService = new DataAccess.DataSource.DataService(new DataAccess.Context.DbContext()))
                        {
                            // Takes the first local type whose code is "points" ignoring case. Its
                            // ID, name and flags replace the back end's, and only the value comes
                            // from the back end.
                            var pointsType = dataService.PointsType.GetAll().Where(x => x.Code.ToLower() == "points").FirstOrDefault();
                            if (pointsType == null)
                            {
                                retVal.Success = false;
                                retVal.Errors = new List<string>();
                                retVal.Errors.Add("No points type found for the code POINTS");
                                // This early return skips caching, so the next call tries the back
                                // end again.
                                return retVal;
                            }

                            // Stays false when the back end returns no type coded "points". A null
                            // PointsTypes list instead throws inside the foreach and ends in the
                            // catch.
                            var hasPointsBalance = false;

                            // Output always holds at most one entry. If several remote types match
                            // "points", the last one's value wins.
                            foreach (var ptype in result.PointsTypes)
                            {
                                if (ptype.Code.ToLower() == "points")
                                {
                                    hasPointsBalance = true;
                                    // For example, a local row (ID 7, Name "Points", Code
                                    // "POINTS") and a remote entry coded "Points" with Value 350
                                    // give one entry with ID 7, Name "Points" and Value 350.
                                    retVal.PointsTypes = new List<PointsTypeDTO>()
                                    {
                                              new PointsTypeDTO {ID = pointsType.ID, Name = pointsType.Name, Code = pointsType.Code, CanDeduct = pointsType.CanDeduct, UID = pointsType.UID, Value = ptype.Value }
                                    };
                                }
                            }

                            // A result with Success false is not cached below, so the next call
                            // asks the back end again.
                            if (!hasPointsBalance)
                            {
                                retVal.Success = false;
                                retVal.Errors = new List<string>();
                                retVal.Errors.Add("No points type found for the code POINTS");
                            }
                        }

                        // Success can still be false here because the back end reported failure,
                        // even when a points value was found. That result is returned but not
                        // cached.
                        if (retVal.Success)
                        {
                            SingletonCacheInstance.ProviderCache.CachePointsBalance<GuestBalanceDTO>(strAccountNumber, retVal);
                        }

                    }
                    else
                    {
                        // A cache hit returns the stored result without contacting the back end,
                        // but still logs timing.
                        retVal = cachedValue;
                        // The flag is set on the object the cache handed back, and that object is
                        // returned to the caller.
                        retVal.LoadedFromCache = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors is replaced, not appended to, so the caller sees only this one message.
                retVal.Success = false;
                retVal.Errors = new List<string>() { "Failed to GetGuestBalancesByAccountNumber" };
                // Failures inside the blocked .Result calls arrive wrapped in an
                // AggregateException, so this holds the wrapper's message. log.Error below records
                // the full exception with its inner ones.
                retVal.TechnicalError = ex.Message;
                log.Error("[Provider.LOCAL] Failed to GetGuestBalancesByAccountNumber", ex);
            }

            // The watch stops here, after the catch, so the recorded time covers failures as well
            // as cache hits.
            stopWatch.Stop();
            // Shows elapsed time as hh:mm:ss plus hundredths. For example, 1.234 s gives
            // "00:00:01.23", because Milliseconds / 10 turns 234 into 23.
            var elapsedTime = string.Format("{0:00}:{1:00}:{2:00}.{3:00}", stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds, stopWatch.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.LOCAL] GetGuestBalancesByAccountNumber : " + elapsedTime);
            // Runs outside the try, and LogServiceTiming catches its own exceptions, so a timing
            // failure never changes retVal.
            this.LogServiceTiming(this._sessionGroup, this._module, "BALANCE-ACCOUNT", stopWatch);

            return retVal;
        }

        /// <summary>
        /// Fetches guest details by account number and adds the matching local tier. Results are
        /// cached in the customer-details cache under the account number.
        /// </summary>
        public GuestInfo GetGuestInfoByAccountNumber(string strAccountNumber)
        {
            var retVal = new GuestInfo();
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                using (var serviceCaller = new ServiceCaller(_serverAddress))
                {
                    var cachedValue = SingletonCacheInstance.ProviderCache.GetCachedCustomerDetails<GuestInfo>(strAccountNumber);

                    if (cachedValue == null)
                    {
                        // retVal now refers to the back-end object. If the tier lookup below
                        // throws, the catch marks this same object as failed, so its guest data is
                        // still returned alongside the error.
                        retVal = serviceCaller.GetGuestInfoByAccountNumber(strAccountNumber).Result;

                        using (var dataService = new DataAccess.DataSource.DataService(new DataAccess.Context.DbContext()))
                        {
                            // Tier is matched by name ignoring case. First throws when no local
                            // tier matches, and the catch then returns the back-end result with no
                            // tier, marked as failed and not cached.
                            retVal.Tier = Mapper.Map<TierDTO>(dataService.Tier.Find(x => x.Name.ToLower() == retVal.CardTier.ToLower()).First());
                        }

                        // Reached only when a local tier matched, because First throws otherwise.
                        // So every cached entry from this method carries a mapped tier.
                        if (retVal.Success)
                        {
                            SingletonCacheInstance.ProviderCache.CacheCustomerDetails<GuestInfo>(strAccountNumber, retVal);
                        }

                    }
                    else
                    {
                        retVal = cachedValue;
                        // A value cached by GetGuestInfoByCardNumber under the same string is
                        // returned here as well, because both methods use one cache.
                        retVal.LoadedFromCache = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any field already filled from the back end stays in place. Only Success, Errors
                // and TechnicalError are overwritten.
                retVal.Success = false;
                retVal.Errors = new List<string>() { "Failed to GetGuestInfoByAccountNumber" };
                retVal.TechnicalError = ex.Message;
                log.Error("[Provider.LOCAL] Failed to GetGuestInfoByAccountNumber", ex);
            }

            stopWatch.Stop();
            var elapsedTime = string.Format("{0:00}:{1:00}:{2:00}.{3:00}", stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds, stopWatch.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.LOCAL] GetGuestInfoByAccountNumber : " + elapsedTime);
            this.LogServiceTiming(this._sessionGroup, this._module, "INFO-ACCOUNT", stopWatch);

            return retVal;
        }

        /// <summary>
        /// Card-number counterpart of GetGuestInfoByAccountNumber, caching under the card number.
        /// An unmatched tier does not fail the call.
        /// </summary>
        public GuestInfo GetGuestInfoByCardNumber(string strCardNumber)
        {
            var retVal = new GuestInfo();
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                using (var serviceCaller = new ServiceCaller(_serverAddress))
                {
                    // Card numbers and account numbers share the customer-details cache.
                    var cachedValue = SingletonCacheInstance.ProviderCache.GetCachedCustomerDetails<GuestInfo>(strCardNumber);

                    if (cachedValue == null)
                    {
                        // The back-end result replaces the fresh object, so on a later exception
                        // the catch marks this back-end result as failed.
                        retVal = serviceCaller.GetGuestInfoByCardNumber(strCardNumber).Result;

                        using (var dataService = new DataAccess.DataSource.DataService(new DataAccess.Context.DbContext()))
                        {
                            // FirstOrDefault lets an unmatched tier pass to the mapper as null,
                            // and the result is still cached.
                            retVal.Tier = Mapper.Map<TierDTO>(dataService.Tier.Find(x => x.Name.ToLower() == retVal.CardTier.ToLower()).FirstOrDefault());
                        }

                        // Success comes from the back end alone, so a guest with no matching local
                        // tier is cached with whatever the mapper produced from null.
                        if (retVal.Success)
                        {
                            SingletonCacheInstance.ProviderCache.CacheCustomerDetails<GuestInfo>(strCardNumber, retVal);
                        }

                    }
                    else
                    {
                        retVal = cachedValue;
                        retVal.LoadedFromCache = true;
                    }
                }
            }
            catch (Exception ex)
            {
                retVal.Success = false;
                retVal.Errors = new List<string>() { "Failed to GetGuestInfoByCardNumber" };
                retVal.TechnicalError = ex.Message;
                log.Error("[Provider.LOCAL] Failed to GetGuestInfoByCardNumber", ex);
            }

            stopWatch.Stop();
            var elapsedTime = string.Format("{0:00}:{1:00}:{2:00}.{3:00}", stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds, stopWatch.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.LOCAL] GetGuestInfoByCardNumber : " + elapsedTime);
            this.LogServiceTiming(this._sessionGroup, this._module, "INFO-CARD", stopWatch);

            return retVal;
        }

        /// <summary>
        /// Returns play points for an account over a date range, optionally limited to areas and
        /// one game. The cache is keyed by those filters plus the start and end dates.
        /// </summary>
        public GuestPoints GetGuestPlayByAccountNumber(bool bIncludeGuestInfo, string strAccountNumber, DateTime dtStartDate, DateTime dtEndDate, List<string> lsAreas, Guid? gGameUID)
        {
            var retVal = new GuestPoints();
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                using (var serviceCaller = new ServiceCaller(_serverAddress))
                {
                    // A null game becomes Guid.Empty, so a call with no game and a call passing
                    // Guid.Empty produce the same request and cache key.
                    var request = new PlayRequestDTO()
                    {
                        AreaList = lsAreas,
                        EndDateTime = dtEndDate,
                        GameIdentifier = (gGameUID == null || !gGameUID.HasValue) ? Guid.Empty : gGameUID.Value,
                        IncludeGuestInfo = bIncludeGuestInfo,
                        Identifier = strAccountNumber,
                        StartDateTime = dtStartDate
                    };

                    // The cache key is identifier, areas, game, start and end. Requests that differ
                    // only in IncludeGuestInfo share one cached entry. The card-number variant
                    // marks its keys as cards.
                    var cacheKey = request.Identifier + "-" + string.Join(",", lsAreas ?? new List<string>()) + "-" + request.GameIdentifier;
                    // Start and end go to the cache as separate arguments, not into the key
                    // string. For example, account "A1", areas ["X","Y"] and game g give
                    // "A1-X,Y-g", and null areas give "A1--g", the same key as an empty list.
                    var cachedValue = SingletonCacheInstance.ProviderCache.GetCachedPointsEarned<GuestPoints>(cacheKey, request.StartDateTime, request.EndDateTime);

                    if (cachedValue == null)
                    {
                        // The request carries IncludeGuestInfo, but the cache key does not. A
                        // cached result fetched without guest info can therefore answer a later
                        // call that asks for it.
                        retVal = serviceCaller.GetGuestPlayByAccountNumber(request).Result;

                        using (var dataService = new DataAccess.DataSource.DataService(new DataAccess.Context.DbContext()))
                        {
                            // Every local points type is returned. Only SLOTS, TABLES and TOTAL
                            // get values from the play result, matched case-sensitively here.
                            // Other types keep whatever Value the mapping gave them.
                            var dbpointsTypes = dataService.PointsType.GetAll();

                            // Replaces whatever PointsTypes the back end returned. For example,
                            // local types SLOTS, TABLES and BONUS with SlotsPoints 120 and
                            // TablesPoints 40 yield SLOTS 120 and TABLES 40, and BONUS keeps its
                            // mapped value.
                            retVal.PointsTypes = Mapper.Map<List<PointsTypeDTO>>(dbpointsTypes);

                            foreach (var ptype in retVal.PointsTypes)
                            {
                                if (ptype.Code == "SLOTS")
                                {
                                    ptype.Value = retVal.SlotsPoints;
                                }
                                if (ptype.Code == "TABLES")
                                {
                                    ptype.Value = retVal.TablesPoints;
                                }
                                if (ptype.Code == "TOTAL")
                                {
                                    ptype.Value = retVal.TotalPoints;
                                }
                            }
                        }

                        // Only a successful result is cached, and only under the exact start and
                        // end dates of this request.
                        if (retVal.Success)
                        {
                            SingletonCacheInstance.ProviderCache.CachePointsEarned<GuestPoints>(cacheKey, request.StartDateTime, request.EndDateTime, retVal);
                        }

                    }
                    else
                    {
                        retVal = cachedValue;
                        retVal.LoadedFromCache = true;
                    }
                }
            }
            catch (Exception ex)
            {
                retVal.Success = false;
                retVal.Errors = new List<string>() { "Failed to GetGuestPlayByAccountNumber" };
                retVal.TechnicalError = ex.Message;
                log.Error("[Provider.LOCAL] Failed to GetGuestPlayByAccountNumber", ex);
            }

            stopWatch.Stop();
            var elapsedTime = string.Format("{0:00}:{1:00}:{2:00}.{3:00}", stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds, stopWatch.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.LOCAL] GetGuestPlayByAccountNumber : " + elapsedTime);
            this.LogServiceTiming(this._sessionGroup, this._module, "PLAY-ACCOUNT", stopWatch);

            return retVal;
        }

        /// <summary>
        /// Card-number counterpart of GetGuestPlayByAccountNumber with the same request shape,
        /// overlay and caching rules. Only the key prefix and the back-end call differ.
        /// </summary>
        public GuestPoints GetGuestPlayByCardNumber(bool bIncludeGuestInfo, string strCardNumber, DateTime dtStartDate, DateTime dtEndDate, List<string> lsAreas, Guid? gGameUID)
        {
            var retVal = new GuestPoints();
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                using (var serviceCaller = new ServiceCaller(_serverAddress))
                {
                    var request = new PlayRequestDTO()
                    {
                        AreaList = lsAreas,
                        EndDateTime = dtEndDate,
                        GameIdentifier = (gGameUID == null || !gGameUID.HasValue) ? Guid.Empty : gGameUID.Value,
                        IncludeGuestInfo = bIncludeGuestInfo,
                        Identifier = strCardNumber,
                        StartDateTime = dtStartDate
                    };

                    // Same key shape as the account variant, marked as a card, so an identifier used
                    // as both a card and an account number maps to two entries.
                    var cacheKey = "card-" + request.Identifier + "-" + string.Join(",", lsAreas ?? new List<string>()) + "-" + request.GameIdentifier;
                    // For example, card "C9" with no areas and game g gives "card-C9--g". Dates
                    // are passed separately, as in the account variant.
                    var cachedValue = SingletonCacheInstance.ProviderCache.GetCachedPointsEarned<GuestPoints>(cacheKey, request.StartDateTime, request.EndDateTime);

                    if (cachedValue == null)
                    {
                        retVal = serviceCaller.GetGuestPlayByCardNumber(request).Result;

                        using (var dataService = new DataAccess.DataSource.DataService(new DataAccess.Context.DbContext()))
                        {
                            // Same overlay as the account variant: all local types are returned,
                            // and only SLOTS, TABLES and TOTAL are filled from the result.
                            var dbpointsTypes = dataService.PointsType.GetAll();

                            // Any points types the back-end result carried are discarded in favour
                            // of the full local list.
                            retVal.PointsTypes = Mapper.Map<List<PointsTypeDTO>>(dbpointsTypes);

                            foreach (var ptype in retVal.PointsTypes)
                            {
                                if (ptype.Code == "SLOTS")
                                {
                                    ptype.Value = retVal.SlotsPoints;
                                }
                                if (ptype.Code == "TABLES")
                                {
                                    ptype.Value = retVal.TablesPoints;
                                }
                                if (ptype.Code == "TOTAL")
                                {
                                    ptype.Value = retVal.TotalPoints;
                                }
                            }
                        }

                        if (retVal.Success)
                        {
                            SingletonCacheInstance.ProviderCache.CachePointsEarned<GuestPoints>(cacheKey, request.StartDateTime, request.EndDateTime, retVal);
                        }

                    }
                    else
                    {
                        retVal = cachedValue;
                        retVal.LoadedFromCache = true;
                    }
                }
            }
            catch (Exception ex)
            {
                retVal.Success = false;
                retVal.Errors = new List<string>() { "Failed to GetGuestPlayByCardNumber" };
                retVal.TechnicalError = ex.Message;
                log.Error("[Provider.LOCAL] Failed to GetGuestPlayByCardNumber", ex);
            }

            stopWatch.Stop();
            var elapsedTime = string.Format("{0:00}:{1:00}:{2:00}.{3:00}", stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds, stopWatch.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.LOCAL] GetGuestPlayByCardNumber : " + elapsedTime);
            this.LogServiceTiming(this._sessionGroup, this._module, "PLAY-CARD", stopWatch);

            return retVal;
        }

        /// <summary>
        /// Returns visits for an account over a date range. No local data is merged, so the
        /// back-end result is returned as is, apart from LoadedFromCache on a hit.
        /// </summary>
        public GuestVisits GetGuestVisitsByAccount(bool bIncludeGuestInfo, string strAccountNumber, DateTime dtStartDate, DateTime dtEndDate)
        {
            var retVal = new GuestVisits();
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                using (var serviceCaller = new ServiceCaller(_serverAddress))
                {
                    var request = new VisitRequestDTO()
                    {
                        EndDateTime = dtEndDate,
                        IncludeGuestInfo = bIncludeGuestInfo,
                        StartDateTime = dtStartDate,
                        Identifier = strAccountNumber,
                    };

                    // The key is the identifier with the two dates. IncludeGuestInfo is not part
                    // of it, so calls with and without guest info share one entry.
                    var cachedValue = SingletonCacheInstance.ProviderCache.GetCachedVisit<GuestVisits>(request.Identifier, request.StartDateTime, request.EndDateTime);

                    if (cachedValue == null)
                    {
                        // Blocks on the async call. On an exception, retVal is still the empty
                        // object created above, so the caller receives only the failure fields.
                        retVal = serviceCaller.GetGuestVisitsByAccount(request).Result;

                        // Only a successful back-end result is cached.
                        if (retVal.Success)
                        {
                            SingletonCacheInstance.ProviderCache.CacheVisit<GuestVisits>(request.Identifier, request.StartDateTime, request.EndDateTime, retVal);
                        }

                    }
                    else
                    {
                        retVal = cachedValue;
                        retVal.LoadedFromCache = true;
                    }
                }
            }
            catch (Exception ex)
            {
                retVal.Success = false;
                retVal.Errors = new List<string>() { "Failed to GetGuestVisitsByAccount" };
                retVal.TechnicalError = ex.Message;
                log.Error("[Provider.LOCAL] Failed to GetGuestVisitsByAccount", ex);
            }

            stopWatch.Stop();
            var elapsedTime = string.Format("{0:00}:{1:00}:{2:00}.{3:00}", stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds, stopWatch.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.LOCAL] GetGuestVisitsByAccount : " + elapsedTime);
            this.LogServiceTiming(this._sessionGroup, this._module, "VISITS-ACCOUNT", stopWatch);

            return retVal;
        }

        /// <summary>
        /// Returns false on any exception, and always logs a CONNECTION timing.
        /// </summary>
        public bool TestConnection()
        {
            // Stays false unless the back end answers. Any exception, including one wrapped by
            // .Result, leaves it false.
            var result = false;
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                using (var serviceCaller = new ServiceCaller(_serverAddress))
                {
                    // The back end's own answer is returned, so a reachable server that reports
                    // false also yields false.
                    result = serviceCaller.TestConnection().Result;
                }
            }
            catch (Exception ex)
            {
                log.Error("[Provider.LOCAL] Failed to connect to VALVIVEL Provider", ex);
            }

            stopWatch.Stop();
            var elapsedTime = string.Format("{0:00}:{1:00}:{2:00}.{3:00}", stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds, stopWatch.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.LOCAL] Open Connection Time : " + elapsedTime);
            // Runs on success and failure alike. The constructor therefore always records one
            // CONNECTION row per instance when database timing is on.
            this.LogServiceTiming(this._sessionGroup, this._module, "CONNECTION", stopWatch);

            return result;
        }

        #endregion

        #region Service Timing

        /// <summary>
        /// Writes a timing row only when the LogServiceTimingsToDatabase app setting is exactly
        /// "1". A missing key or any other value skips it. Callers run this outside their try
        /// blocks, so a database failure here is logged, not thrown.
        /// </summary>
        private void LogServiceTiming(Guid gSessionGroup, string module, string section, Stopwatch sw)
        {
            // Wraps the settings read, the context creation and the insert, so none of them can
            // throw back into a caller.
            try
            {
                // The comparison is case-sensitive and exact. " 1", "true" or a missing key all
                // disable the write.
                if (ConfigurationManager.AppSettings["LogServiceTimingsToDatabase"] == "1")
                {
                    using (var dataService = new DataAccess.DataSource.DataService(new DataAccess.Context.DbContext()))
                    {
                        // Stores TimeSpan components, not totals. Hours runs 0 to 23 and whole
                        // days are dropped. For example, 1.234 s stores Seconds 1 and Milliseconds
                        // 234, with full milliseconds, unlike the hundredths shown in the debug
                        // log.
                        var serviceTiming = new ServiceTiming()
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
                        dataService.ServiceTiming.Add(serviceTiming, true);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("[Provider.LOCAL] Failed to LogServiceTiming", ex);
            }
        }

        #endregion

        #region IDisposable Support

        /// <summary>
        /// Holds no resources. Each call opens and disposes its own ServiceCaller and DataService.
        /// </summary>
        public void Dispose()
        {
        }
        #endregion

        #region Functionality

        /// <summary>
        /// Fetches special dates for an account, cached by account number alone.
        /// </summary>
        public SpecialDatesDTO GetSpecialDates(string strAccountNumber)
        {
            var retVal = new SpecialDatesDTO();
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                using (var serviceCaller = new ServiceCaller(_serverAddress))
                {
                    // A hit skips the back end entirely. The watch still runs, so hits are timed
                    // as SPECIAL-DATES-ACCOUNT too.
                    var cachedValue = SingletonCacheInstance.ProviderCache.GetCachedSpecialDates<SpecialDatesDTO>(strAccountNumber);

                    if (cachedValue == null)
                    {
                        // The back-end object becomes the result. An exception thrown here leaves
                        // retVal as the empty object created above.
                        retVal = serviceCaller.GetSpecialDates(strAccountNumber).Result;

                        // Only a successful lookup is cached, so a failure is asked again.
                        if (retVal.Success)
                        {
                            SingletonCacheInstance.ProviderCache.CacheSpecialDates<SpecialDatesDTO>(strAccountNumber, retVal);
                        }

                    }
                    else
                    {
                        retVal = cachedValue;
                        retVal.LoadedFromCache = true;
                    }
                }
            }
            catch (Exception ex)
            {
                retVal.Success = false;
                retVal.Errors = new List<string>() { "Failed to GetSpecialDates" };
                retVal.TechnicalError = ex.Message;
                log.Error("[Provider.Local] Failed to GetSpecialDates", ex);
            }

            stopWatch.Stop();
            var elapsedTime = string.Format("{0:00}:{1:00}:{2:00}.{3:00}", stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds, stopWatch.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.Local] GetSpecialDates : " + elapsedTime);
            this.LogServiceTiming(this._sessionGroup, this._module, "SPECIAL-DATES-ACCOUNT", stopWatch);

            return retVal;
        }

        public RevenueCentersDTO GetRevenueCenters()
        {
            // Fixed single outlet. No back end or database is consulted.
            return new RevenueCentersDTO()
            {
                Success = true,
                Outlets = new List<RevenueCenterOutletDTO>()
                {
                    new RevenueCenterOutletDTO()
                    {
                        CMP_RevenueCentre = "Test",
                        OutletName = "TestOutlet"
                    }
                }
            };
        }

        /// <summary>
        /// Sends a redemption for a card. The account number is used only to clear its cached
        /// balance; the back-end call does not receive it.
        /// </summary>
        public Base DoPointsRedemptionByCard(string strPin, int iTerminalID, string strCardNumber, string strAccountNumber, string strRevenueCentreID, int pointsAmount, int numberOfEntries, string strComments)
        {
            var retVal = new Base();
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                using (var serviceCaller = new ServiceCaller(_serverAddress))
                {
                    // Both cached balances are dropped before the redemption is sent, so the next
                    // balance read refetches. Because this comes first, the entries are gone even
                    // when the call below throws.
                    SingletonCacheInstance.ProviderCache.RemovePointsBalance(strCardNumber);
                    SingletonCacheInstance.ProviderCache.RemovePointsBalance(strAccountNumber);

                    // On a failure reported by the back end, its Base result is returned
                    // unchanged. Only exceptions reach the catch below.
                    retVal = serviceCaller.DoPointsRedemptionByCard(strPin, iTerminalID, strCardNumber, strRevenueCentreID, pointsAmount, numberOfEntries, strComments).Result;
                }
            }
            catch (Exception ex)
            {
                // On an exception, retVal is still the fresh Base, so only these failure fields
                // are set.
                retVal.Success = false;
                retVal.Errors = new List<string>() { "Failed to DoPointsRedemptionByCard" };
                retVal.TechnicalError = ex.Message;
                log.Error("[Provider.Local] Failed to DoPointsRedemptionByCard", ex);
            }

            stopWatch.Stop();
            var elapsedTime = string.Format("{0:00}:{1:00}:{2:00}.{3:00}", stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds, stopWatch.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.Local] DoPointsRedemptionByCard : " + elapsedTime);
            this.LogServiceTiming(this._sessionGroup, this._module, "REDEEM-POINTS-CARD", stopWatch);

            return retVal;
        }

        /// <summary>
        /// Account-number redemption. Only the account's cached balance is evicted. A balance
        /// cached under a card number for the same guest is untouched.
        /// </summary>
        public Base DoPointsRedemptionByAccount(string strPin, int iTerminalID, string strAccountNumber, string strRevenueCentreID, int pointsAmount, int numberOfEntries, string strComments)
        {
            var retVal = new Base();
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                using (var serviceCaller = new ServiceCaller(_serverAddress))
                {
                    // Cleared before the call so the next balance read reflects the redemption,
                    // even when the call fails.
                    SingletonCacheInstance.ProviderCache.RemovePointsBalance(strAccountNumber);

                    // Blocks until the back end answers. A fault is rethrown by .Result wrapped in
                    // an AggregateException and lands in the catch.
                    retVal = serviceCaller
                        .DoPointsRedemptionByAccount(strPin, iTerminalID, strAccountNumber, strRevenueCentreID, pointsAmount,
                            numberOfEntries, strComments)
                        .Result;
                }
            }
            catch (Exception ex)
            {
                retVal.Success = false;
                retVal.Errors = new List<string>() { "Failed to DoPointsRedemptionByAccount" };
                retVal.TechnicalError = ex.Message;
                log.Error("[Provider.Local] Failed to DoPointsRedemptionByAccount", ex);
            }

            stopWatch.Stop();
            var elapsedTime = string.Format("{0:00}:{1:00}:{2:00}.{3:00}", stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds, stopWatch.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.Local] DoPointsRedemptionByAccount : " + elapsedTime);
            this.LogServiceTiming(this._sessionGroup, this._module, "REDEEM-POINTS-ACCOUNT", stopWatch);

            return retVal;
        }

        /// <summary>
        /// Forwards a payment unchanged and times it as ProcessPayment. The amount is passed
        /// through as a double without conversion.
        /// </summary>
        public Base ProcessPayment(int paymentTxID, PaymentDistributionType paymentDistributionType, PaymentTypes paymentType, string strPin, int iTerminalID, string strIdentifier, double amount, string strComments)
        {
            var retVal = new Base();
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                using (var serviceCaller = new ServiceCaller(_serverAddress))
                {
                    // Payments touch no cache, so cached balances stay as they were after a
                    // payment.
                    retVal = serviceCaller.ProcessPayment(paymentTxID, paymentDistributionType, paymentType, strPin, iTerminalID, strIdentifier, amount, strComments).Result;
                }
            }
            catch (Exception ex)
            {
                // retVal is replaced only after the back-end call returns, so an exception leaves
                // the fresh Base, and these fields are the whole result.
                retVal.Success = false;
                retVal.Errors = new List<string>() { "Failed to Process payment" };
                retVal.TechnicalError = ex.Message;
                log.Error("[Provider.VALVIVEL] Failed to ProcessPayment", ex);
            }

            stopWatch.Stop();
            var elapsedTime = string.Format("{0:00}:{1:00}:{2:00}.{3:00}", stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds, stopWatch.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.VALVIVEL] ProcessPayment : " + elapsedTime);
            this.LogServiceTiming(this._sessionGroup, this._module, "ProcessPayment", stopWatch);

            return retVal;
        }
        /// <summary>
        /// Throws directly, with no try or timing, so callers receive the exception instead of a
        /// Base with Success false.
        /// </summary>
        public GuestBalanceDTO GetGuestBalancesByCardNumber(bool includeGuestInfo, string strCardNumber)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws like the other unsupported members. No timing row is written.
        /// </summary>
        public object GetGuestSummaryByAccountNumber(string strAccountNumber)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws on every call, whatever the date range or line count.
        /// </summary>
        public JackpotPayoutDTO GetJackpotPayouts(DateTime dtStart, DateTime dtEnd, int numberOfLines)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws on every call, whatever the bank slot or line count.
        /// </summary>
        public MachineJackpotResponseDTO GetMachineJackpots(string strBankSlot, int numberOfLines)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws on every call.
        /// </summary>
        public SegmentationResultDTO GetPlayerSearch(SegmentationSearchDTO searchData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws on every call. This matches CanSegmentQualifiers being false in
        /// GetProviderFeatures.
        /// </summary>
        public QualifierSegmentationPlayerCheck_ResultDTO QualifierSegmentationPlayerCheck(string strAccountNumber, QualifierSegmentationPlayerCheckDTO segmentationRequest)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns fixed flags without consulting the back end, so they do not change with server
        /// state or connection success.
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
        #endregion
    }
}
