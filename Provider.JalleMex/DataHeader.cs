/*
 * Connects the loyalty back office to the player-tracking SOAP service through a WCF channel that
 * is built once in the constructor. A public lookup starts a stopwatch and checks the shared
 * provider cache. On a miss it calls the service, passes each response to the TestErrors overload
 * for its DTO type, copies fields across with a Map helper, and stores the finished DTO in the
 * cache. Several Map helpers also read tier or points-type rows from the local database, so a miss
 * touches both the service and the database. Most methods finish by writing a debug timing line
 * and calling LogServiceTiming under the current _sessionGroup, which the jackpot, outlet and
 * redemption calls replace.
 */
using AutoMapper;
using DataAccess.Context;
using DataAccess.DataSource;
using log4net;
using Models.System;
using Models.System.DTO;
using Models.System.DTO.Provider;
using Models.System.Enumerations.Payments;
using Provider.Interfaces;
using Provider.JalleMex.PropertSlotsInfo;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Xml;
using System.Xml.Serialization;

namespace Provider.JalleMex
{
    /// <summary>
    /// Adapter between the loyalty back office and the player-tracking SOAP service. One instance
    /// owns one channel factory and one channel. Every public call returns a DTO carrying Success
    /// and Errors instead of throwing, except the members that throw NotSupportedException. Results
    /// from guest, points, visits, balance, special-dates and outlet reads are served from the
    /// shared provider cache when present.
    /// </summary>
    public class DataHeader : IProviderHeader, IDisposable
    {

        #region "Properties"

        /// <summary>
        /// Set in the constructor and parsed there into the endpoint address. Nothing else in the
        /// class reads it.
        /// </summary>
        private readonly string _serverAddress = "";
        /// <summary>
        /// Static and named "provider", the same logger name the ACE adapter uses, so both adapters
        /// write to one log.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("provider");
        /// <summary>
        /// Every service request in the class goes through this one proxy, synchronously. It is
        /// only assigned in the constructor and is never recreated after a failure.
        /// </summary>
        private SlotsInfoService _client; // create a reference to the web service
        /// <summary>
        /// Kept so that Dispose can close it. It stays null when the Uri or binding setup throws
        /// before it is created.
        /// </summary>
        private ChannelFactory<SlotsInfoService> _myChannelFactory;

        /// <summary>
        /// Groups the timing rows written by LogServiceTiming, so rows from one instance can be
        /// related.
        /// </summary>
        private Guid _sessionGroup;
        /// <summary>
        /// Written into the Module column of every timing row. Nothing reassigns it.
        /// </summary>
        private String _module = "PROVIDER";
        #endregion
        #region "Constructor"

        /// <summary>
        /// The timing block after the catch runs either way, so a CONNECTION row is written even
        /// when setup failed, recording the time spent failing.
        /// </summary>
        public DataHeader(string strServerAddress)
        {
            _sessionGroup = Guid.NewGuid();
            // Started before the address is parsed, so the measured time covers parsing, binding
            // setup and channel creation.
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            _serverAddress = strServerAddress;

            try
            {
                // A relative or malformed address makes this throw UriFormatException. The catch
                // then leaves both the factory and the client null.
                var serverAddress = new Uri(_serverAddress); // url

                // Send and receive timeouts are 59 seconds each. Message size and every reader
                // quota are set to Int32.MaxValue so that large player searches and jackpot lists
                // are not rejected by WCF's default limits.
                var binding = new BasicHttpBinding()
                {
                    SendTimeout = new TimeSpan(0, 0, 0, 59),
                    ReceiveTimeout = new TimeSpan(0, 0, 0, 59),
                    MaxReceivedMessageSize = Int32.MaxValue,
                    MaxBufferPoolSize = Int32.MaxValue,
                    ReaderQuotas = new XmlDictionaryReaderQuotas
                    {
                        MaxArrayLength = Int32.MaxValue,
                        MaxBytesPerRead = Int32.MaxValue,
                        MaxDepth = Int32.MaxValue,
                        MaxNameTableCharCount = Int32.MaxValue,
                        MaxStringContentLength = Int32.MaxValue
                    }
                };

                var endPointAddress = new EndpointAddress(serverAddress);
                // Neither building the factory nor CreateChannel sends anything to the server. An
                // unreachable address therefore first shows up on a service call or on
                // TestConnection.
                _myChannelFactory = new ChannelFactory<SlotsInfoService>(binding, endPointAddress);
                // One channel is created here and reused by every call. If construction throws,
                // the failure is only logged and _client stays null. Each later call then fails
                // inside its own catch and reports the exception message in Errors.
                _client = _myChannelFactory.CreateChannel();
            }
            catch (Exception ex)
            {
                // Logged but not rethrown, so the caller always gets an instance back and learns
                // of the failure only through later results.
                log.Error("[Provider.JalleMex] Failed to connect to JalleMex Provider", ex);
            }

            // Stopped before formatting, so the debug line and the stored row report the same
            // interval.
            stopWatch.Stop();
            // Formats the elapsed time as hours:minutes:seconds.hundredths. For example, 1 234 ms
            // gives "00:00:01.23", because milliseconds are divided by 10. Whole days are not
            // shown.
            var elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds,
                stopWatch.Elapsed.Milliseconds / 10);

            log.Debug("[Provider.JalleMex] Open Connection Time : " + elapsedTime);
            LogServiceTiming(_sessionGroup, _module, "CONNECTION", stopWatch);
        }

        #endregion

        #region "Methods"

        #region "GETTERS"

        /// <summary>
        /// The stopwatch runs on both cache hits and misses, so every call writes an INFO-ACCOUNT
        /// row. This includes the nested calls made by the play, visits and balance lookups when
        /// they ask for guest info.
        /// </summary>
        public GuestInfo GetGuestInfoByAccountNumber(string strAccountNumber)
        {
            // Created before the try so the catch can mark this object failed. A cache hit
            // replaces the variable with the cached object instead.
            var guestInfo = new GuestInfo();
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                // Guest details are cached under the raw account number.
                var cachedAccount = CachingLayer.SingletonCacheInstance.ProviderCache.GetCachedCustomerDetails<GuestInfo>(strAccountNumber);
                // Any non-null cached object is returned as it is, with no check of its contents
                // here. Expiry is left to the cache.
                if (cachedAccount == null)
                {

                    // Permissions are fetched first and mapped last, after the cards check passes.
                    // Any failed step throws, so nothing is cached unless every call succeeded.
                    var permissionRequest = new GetPlayerPermissionRequest
                    {
                        AcctNo = strAccountNumber
                    };
                    // A fault or timeout from the channel throws here and goes straight to the
                    // catch, without any TestErrors processing.
                    var permissionResponse = _client.GetPlayerPermissions(permissionRequest);
                    // TestErrors copies the service's messages into Errors before this throw. The
                    // catch then replaces them with the single exception message.
                    if (!TestErrors(ref guestInfo, permissionResponse))
                    {
                        // The exception text joins the service messages with commas. For example,
                        // errors "A" and "B" give "Player permission error: A,B".
                        throw new FaultException("Player permission error: " + String.Join(",", permissionResponse.Errors.Select(t => t.ErrorMessage).ToArray()));
                    }

                    // Built from the caller's account number, not from anything in the permissions
                    // response.
                    var cardsRequest = new GetActiveCardsRequest
                    {
                        AcctNo = strAccountNumber
                    };
                    var cardsResponse = _client.GetPlayerActiveCards(cardsRequest);
                    if (!TestErrors(ref guestInfo, cardsResponse))
                    {
                        throw new FaultException("Player cards response has errors and failed validation. " + String.Join(",", cardsResponse.Errors.Select(t => t.ErrorMessage).ToArray()));
                    }
                    
                    // With no active cards, ActiveCardsList keeps its default. The account lookup
                    // does not initialise it, whereas the card lookup starts it as an empty list.
                    if (cardsResponse.Cards != null && cardsResponse.Cards.Count > 0)
                    {
                        // Only the card numbers are kept, in the order the service returned them.
                        guestInfo.ActiveCardsList = cardsResponse.Cards.Select(t => t.CardNumber).ToList();
                    }

                    // Mapping runs after both checks, so a cards failure leaves every player field
                    // at its default.
                    MapPlayerPermissions(ref guestInfo, permissionResponse);

                    // The cache stores the finished object. A later hit returns it with
                    // LoadedFromCache set to true.
                    CachingLayer.SingletonCacheInstance.ProviderCache.CacheCustomerDetails(strAccountNumber, guestInfo);
                }
                else
                {
                    guestInfo = cachedAccount;
                    guestInfo.LoadedFromCache = true;
                }
            }
            catch (Exception ex)
            {
                // The log keeps the full exception, while the caller gets only its Message.
                log.Error("[Provider.JalleMex] GetGuestInfoByAccountNumber", ex);
                guestInfo.Success = false;
                // Replaces any list TestErrors set, so the caller receives exactly one message.
                guestInfo.Errors = new List<string>() { ex.Message };
            }

            stopWatch.Stop();
            var timeReport = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds,
                stopWatch.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.JalleMex] GetGuestInfoByAccountNumber Time : " + timeReport);

            // Runs after the catch, so failed lookups are timed too.
            LogServiceTiming(_sessionGroup, _module, "INFO-ACCOUNT", stopWatch);
            return guestInfo;
        }

        /// <summary>
        /// Builds a player search where each range filter is sent only when its Use flag is set. A
        /// set flag with a null bound makes .Value throw InvalidOperationException. That exception
        /// is caught below and returned as Success false.
        /// </summary>
        public SegmentationResultDTO GetPlayerSearch(SegmentationSearchDTO searchData)
        {
            var output = new SegmentationResultDTO();

            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                // Start, End and Detail are always set. Every other filter keeps the request's
                // default unless its Use flag is on.
                var request = new GetPlayersRequest();
                request.Start = searchData.Start;
                request.End = searchData.End;
                request.Detail = true;

                // Both bounds are passed as given, and their order is left to the service.
                if (searchData.UseVisits)
                {
                    // With UseVisits on, a null bound throws here, before any request is sent, so
                    // nothing reaches the service.
                    request.MinVisits = searchData.MinVisits.Value;
                    request.MaxVisits = searchData.MaxVisits.Value;                    
                }

                if (searchData.UsePoints)
                {
                    request.MinPoints = searchData.MinPoints.Value;
                    request.MaxPoints = searchData.MaxPoints.Value;
                }

                // Slot points have their own flag, separate from the general points range above.
                if (searchData.UseSlotsPoints)
                {              
                    request.MinSlotsPoints = searchData.MinSlotsPoints.Value;
                    request.MaxSlotsPoints = searchData.MaxSlotsPoints.Value;
                }

                if (searchData.UseTablesPoints)
                {
                    request.MinTablesPoints = searchData.MinTablesPoints.Value;
                    request.MaxTablesPoints = searchData.MaxTablesPoints.Value;
                }

                if (searchData.UseTablesPoints)
                {
                    request.MinTablesPoints = searchData.MinTablesPoints.Value;
                    request.MaxTablesPoints = searchData.MaxTablesPoints.Value;
                }

                // The TI, TD and TH flags each control their own Min and Max pair in the same way.
                if (searchData.UseTI)
                {
                    request.MinTI = searchData.MinTI.Value;
                    request.MaxTI = searchData.MaxTI.Value;
                }

                if (searchData.UseTD)
                {
                    request.MinTD = searchData.MinTD.Value;
                    request.MaxTD = searchData.MaxTD.Value;
                }

                if (searchData.UseTH)
                {
                    request.MinTH = searchData.MinTH.Value;
                    request.MaxTH = searchData.MaxTH.Value;
                }

                // The ADW flag controls the MinAvgDaily and MaxAvgDaily pair.
                if (searchData.UseADW)
                {
                    request.MinAvgDaily = searchData.MinAvgDaily.Value;
                    request.MaxAvgDaily = searchData.MaxAvgDaily.Value;
                }

                // Age bounds are sent as plain numbers. No birth dates are computed here.
                if (searchData.UseAge)
                {
                    request.MinAge = searchData.MinAge.Value;
                    request.MaxAge = searchData.MaxAge.Value;                
                }

                if (searchData.UseBirthday)
                {
                    // BirthdayDate is passed through as it is, while BirthdayMonth must have a
                    // value when the birthday filter is on.
                    request.BirthdayDate = searchData.BirthdayDate;
                    request.BirthdayMonth = searchData.BirthdayMonth.Value;                 
                }

                // Sent synchronously on the shared channel. A transport fault goes to the catch.
                var enquiryresult = _client.GetPlayerSearch(request);
                if (!enquiryresult.Success)
                {
                    // The service's own error list is not copied, so the caller sees only Success
                    // false with no messages.
                    log.Error("[Provider.JalleMex] GuestSegmentationSearch --> response returned unsuccessful");
                    output.Success = false;
                    return output;
                }

                // Always true at this point, because the false case returned above.
                output.Success = enquiryresult.Success;
                // A new list even when the service returns no players, so a successful result
                // never carries a null Players.
                output.Players = new List<Player>();
                // Copied from the service rather than counted, so it is not derived from
                // Players.Count.
                output.PlayerNum = enquiryresult.PlayerNum;
                // Only the listed contact and identity fields are copied. Players is an empty list
                // when the service returns none.
                if (enquiryresult.Players != null && enquiryresult.Players.Count > 0)
                {
                    // Each PlayerDetail becomes a new Player in the same order. Fields outside the
                    // initializer below are not copied.
                    foreach(PlayerDetail player in enquiryresult.Players)
                    {
                        Player dataPlayer = new Player()
                        {
                            AcctNo = player.AcctNo,
                            CanCommunicateEmail = player.CanCommunicateEmail,
                            CanCommunicateSMS = player.CanCommunicateSMS,
                            CardTier = player.CardTier,
                            ContactTel = player.ContactTel,
                            EmailAddress = player.EmailAddress,
                            FirstName = player.FirstName,
                            LastName = player.LastName,
                            Id = player.Id,
                            Initials = player.Initials,
                            Passport = player.Passport,
                            Title = player.Title
                        };

                        output.Players.Add(dataPlayer);
                    }
                }

                return output;
            }
            catch (Exception ex)
            {
                // Unlike the guest lookups, Errors is not filled here, so the exception appears
                // only in the log.
                log.Error("[Provider.JalleMex] GuestSegmentationSearch", ex);
                output.Success = false;
            }

            stopWatch.Stop();
            var timeReport = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds,
                stopWatch.Elapsed.Milliseconds / 10);

            log.Debug("[Provider.JalleMex] GuestSegmentationSearch Time : " + timeReport);
            LogServiceTiming(_sessionGroup, _module, "SEGMENTATION-SEARCH", stopWatch);

            return output;
        }

        /// <summary>
        /// Resolves the account from the card first, because the cards and permissions calls take
        /// an account number. The result is cached under the card number, separately from
        /// account-keyed entries.
        /// </summary>
        public GuestInfo GetGuestInfoByCardNumber(string strCardNumber)
        {
            var guestInfo = new GuestInfo();
            // Set before the lookup, so it is an empty list also when the service reports no cards
            // or a later step fails.
            guestInfo.ActiveCardsList = new List<string>();

            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                // Card and account lookups share one customer cache keyed by the raw string. A
                // card number and an account number with the same text would therefore read each
                // other's entry.
                var cachedAccount = CachingLayer.SingletonCacheInstance.ProviderCache.GetCachedCustomerDetails<GuestInfo>(strCardNumber);
                if (cachedAccount == null)
                {
                    var playerRequest = new GetAccountRequest
                    {
                        CardNo = strCardNumber
                    };

                    // The account number returned here drives both follow-up requests.
                    var playerResponse = _client.GetPlayerAccount(playerRequest);
                    // Checked before AcctNo is used, because both follow-up requests need the
                    // resolved account.
                    if (!TestErrors(ref guestInfo, playerResponse))
                    {
                        throw new FaultException("Player account error: " + String.Join(",", playerResponse.Errors.Select(t => t.ErrorMessage).ToArray()));
                    }

                    var cardsRequest = new GetActiveCardsRequest
                    {
                        AcctNo = playerResponse.AcctNo
                    };
                    // Uses the account number returned by the service, not the card number.
                    var cardsResponse = _client.GetPlayerActiveCards(cardsRequest);
                    if (!TestErrors(ref guestInfo, cardsResponse))
                    {
                        throw new FaultException("Player cards response has errors and failed validation. " + String.Join(",", cardsResponse.Errors.Select(t => t.ErrorMessage).ToArray()));
                    }

                    if (cardsResponse.Cards != null && cardsResponse.Cards.Count > 0)
                    {
                        guestInfo.ActiveCardsList = cardsResponse.Cards.Select(t => t.CardNumber).ToList();
                    }

                    var permissionRequest = new GetPlayerPermissionRequest
                    {
                        AcctNo = playerResponse.AcctNo
                    };
                    // Permissions are requested after cards here, the reverse of the account
                    // lookup's order. The fields filled are the same.
                    var permissionResponse = _client.GetPlayerPermissions(permissionRequest);
                    if (!TestErrors(ref guestInfo, permissionResponse))
                    {
                        throw new FaultException("Player permission response has errors and failed validation. " + String.Join(",", permissionResponse.Errors.Select(t => t.ErrorMessage).ToArray()));
                    }

                    // Overwrites AccountNumber with the value from the permissions response.
                    MapPlayerPermissions(ref guestInfo, permissionResponse);

                    // Not also cached under the account number, so a later account lookup still
                    // misses.
                    CachingLayer.SingletonCacheInstance.ProviderCache.CacheCustomerDetails(strCardNumber, guestInfo);
                }
                else
                {
                    guestInfo = cachedAccount;
                    guestInfo.LoadedFromCache = true;
                }
            }
            catch (Exception ex)
            {
                log.Error("[Provider.JalleMex] GetGuestInfoByCardNumber", ex);
                guestInfo.Success = false;
                guestInfo.Errors = new List<string>() { ex.Message };
            }

            stopWatch.Stop();
            var timeReport = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds,
                stopWatch.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.JalleMex] GetGuestInfoByCardNumber Time : " + timeReport);

            // Section INFO-CARD keeps these rows apart from the account lookups.
            LogServiceTiming(_sessionGroup, _module, "INFO-CARD", stopWatch);
            return guestInfo;
        }

        /// <summary>
        /// On a miss, the play totals, balances and optional guest info are all fetched before
        /// mapping. Only a lookup whose calls passed their checks reaches the cache.
        /// </summary>
        public GuestPoints GetGuestPlayByAccountNumber(bool includeGuestInfo, string strAccountNumber, DateTime dtStartDate, DateTime dtEndDate, List<string> lsAreas, Guid? gGameUID)
        {
            var guestPoints = new GuestPoints();

            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                // The points cache key is the identifier, area list and game id plus the start and
                // end dates, so calls with other filters do not share an entry.
                var cacheKey = strAccountNumber + "-" + String.Join(",", lsAreas ?? new List<string>()) + "-" + gGameUID;
                // For account 1001, areas A and B and no game id, the key is "1001-A,B-". A null
                // and an empty area list give the same key. A null game id and Guid.Empty give
                // different keys, because only Guid.Empty prints digits, although both send an
                // empty PluginIdentifier.
                var cachedPoints = CachingLayer.SingletonCacheInstance.ProviderCache.GetCachedPointsEarned<GuestPoints>(cacheKey, dtStartDate, dtEndDate);
                if (cachedPoints == null)
                {
                    // AreaList is sent as one comma-joined string such as "A,B", or as an empty
                    // string for a null or empty list. A missing or empty game id sends an empty
                    // PluginIdentifier.
                    var playerRequest = new GetPlayerPlayRequest
                    {
                        AcctNo = strAccountNumber,
                        AreaList = lsAreas != null && lsAreas.Count > 0 ? String.Join(",", lsAreas.ToArray()) : "",
                        Start = dtStartDate,
                        End = dtEndDate,
                        PluginIdentifier = gGameUID != null && gGameUID != Guid.Empty ? gGameUID.ToString() : ""
                    };
                    // A channel fault throws here and bypasses TestErrors.
                    var playerResponse = _client.GetPlayerPlayInfo(playerRequest);
                    if (!TestErrors(ref guestPoints, playerResponse))
                    {
                        throw new FaultException("Player play error: " + String.Join(",", playerResponse.Errors.Select(t => t.ErrorMessage).ToArray()));
                    }

                        // Balances are fetched and checked, so a balance failure fails the whole
                        // play lookup.
                        var balanceRequest = new GetPointsBalancesRequest
                        {
                            AcctNo = strAccountNumber
                        };
                        // Uses the same account number as the play request.
                        var balanceResponse = _client.GetPointsBalances(balanceRequest);
                        if (!TestErrors(ref guestPoints, balanceResponse))
                        {
                            throw new FaultException("Player points balance response has errors and failed validation. " + String.Join(",", balanceResponse.Errors.Select(t => t.ErrorMessage).ToArray()));
                        }

                    // A failed nested guest lookup does not throw here. It comes back as its own
                    // DTO with Success false, so the points result can still succeed and be cached
                    // with it.
                    if (includeGuestInfo)
                    {
                        // Guest info is nested into the points DTO before caching, so later cache
                        // hits return it even when includeGuestInfo is false. A first call without
                        // it caches points with no guest info, and later calls asking for it still
                        // get none until the entry expires.
                        guestPoints.GuestInfo = GetGuestInfoByAccountNumber(strAccountNumber);
                    }
                    // Mapping reads points-type rows from the database on every cache miss.
                    MapPlayerPlay(ref guestPoints, playerResponse, balanceResponse);
                    // Stored with the PointsTypes built from the database at this moment, so later
                    // edits to those rows show only after the entry is gone.
                    CachingLayer.SingletonCacheInstance.ProviderCache.CachePointsEarned(cacheKey, dtStartDate, dtEndDate, guestPoints);
                }
                else
                {
                    guestPoints = cachedPoints;
                    guestPoints.LoadedFromCache = true;
                }
            }
            catch (Exception ex)
            {
                // The partly filled DTO is returned, holding whatever totals were set before the
                // failure.
                log.Error("[Provider.JalleMex] GetGuestPlayByAccountNumber", ex);
                guestPoints.Success = false;
                guestPoints.Errors = new List<string>() { ex.Message };
            }

            stopWatch.Stop();
            var timeReport = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds,
                stopWatch.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.JalleMex] GetGuestPlayByAccountNumber Time : " + timeReport);

            LogServiceTiming(_sessionGroup, _module, "PLAY-ACCOUNT", stopWatch);
            return guestPoints;
        }

        /// <summary>
        /// This adapter reads balances by account only, and this card form always throws.
        /// </summary>
        public GuestBalanceDTO GetGuestBalancesByCardNumber(bool includeGuestInfo, string strCardNumber)
        {
           throw new NotSupportedException();
        }

        /// <summary>
        /// Follows the account version, with one extra account lookup first, because the play and
        /// balance requests take an account number.
        /// </summary>
        public GuestPoints GetGuestPlayByCardNumber(bool includeGuestInfo, string strCardNumber, DateTime dtStartDate, DateTime dtEndDate, List<string> lsAreas, Guid? gGameUID)
        {
            var guestPoints = new GuestPoints();

            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                // Keyed by card number, area list and game id, marked as a card, so points fetched
                // by card and by account for the same player are cached separately.
                var cacheKey = "card-" + strCardNumber + "-" + String.Join(",", lsAreas ?? new List<string>()) + "-" + gGameUID;
                var cachedPoints = CachingLayer.SingletonCacheInstance.ProviderCache.GetCachedPointsEarned<GuestPoints>(cacheKey, dtStartDate, dtEndDate);
                if (cachedPoints == null)
                {
                    var accountRequest = new GetAccountRequest
                    {
                        CardNo = strCardNumber
                    };
                    // The resolved account number feeds both the play request and the balance
                    // request below.
                    var accountResponse = _client.GetPlayerAccount(accountRequest);
                    if (!TestErrors(ref guestPoints, accountResponse))
                    {
                        throw new FaultException("Player account error: " + String.Join(",", accountResponse.Errors.Select(t => t.ErrorMessage).ToArray()));
                    }

                    var playerRequest = new GetPlayerPlayRequest
                    {
                        AcctNo = accountResponse.AcctNo,
                        AreaList = lsAreas != null && lsAreas.Count > 0 ? String.Join(",", lsAreas.ToArray()) : "",
                        Start = dtStartDate,
                        End = dtEndDate,
                        PluginIdentifier = gGameUID != null && gGameUID != Guid.Empty ? gGameUID.ToString() : ""
                    };
                    var playerResponse = _client.GetPlayerPlayInfo(playerRequest);
                    if (!TestErrors(ref guestPoints, playerResponse))
                    {
                        throw new FaultException("Player play error: " + String.Join(",", playerResponse.Errors.Select(t => t.ErrorMessage).ToArray()));
                    }
                    
                     var balanceRequest = new GetPointsBalancesRequest
                        {
                            AcctNo = accountResponse.AcctNo
                        };
                        var balanceResponse = _client.GetPointsBalances(balanceRequest);
                        if (!TestErrors(ref guestPoints, balanceResponse))
                        {
                            throw new FaultException("Player points balance response has errors and failed validation. " + String.Join(",", balanceResponse.Errors.Select(t => t.ErrorMessage).ToArray()));
                        }
                    
                    if (includeGuestInfo)
                    {
                        // The nested lookup is keyed by card, so it reads and fills the card entry
                        // of the customer cache.
                        guestPoints.GuestInfo = GetGuestInfoByCardNumber(strCardNumber);
                    }
                    MapPlayerPlay(ref guestPoints, playerResponse, balanceResponse);
                    CachingLayer.SingletonCacheInstance.ProviderCache.CachePointsEarned(cacheKey, dtStartDate, dtEndDate, guestPoints);
                }
                else
                {
                    guestPoints = cachedPoints;
                    guestPoints.LoadedFromCache = true;
                }
            }
            catch (Exception ex)
            {
                log.Error("[Provider.JalleMex] GetGuestPlayByCardNumber", ex);
                guestPoints.Success = false;
                guestPoints.Errors = new List<string>() { ex.Message };
            }

            stopWatch.Stop();
            var timeReport = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds,
                stopWatch.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.JalleMex] GetGuestPlayByCardNumber Time : " + timeReport);

            // The account version logs PLAY-ACCOUNT, so card rows carry a different section
            // prefix.
            LogServiceTiming(_sessionGroup, _module, "POINTS-CARD", stopWatch);
            return guestPoints;
        }

        /// <summary>
        /// Visit counts are cached under the account number and date range. Guest info is nested
        /// into the cached object when requested on the first miss.
        /// </summary>
        public GuestVisits GetGuestVisitsByAccount(bool bIncludeGuestInfo, string strAccountNumber, DateTime dtStartDate, DateTime dtEndDate)
        {
            var guestVisits = new GuestVisits();

            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                // Keyed by account and date range only. No area or game filter is involved.
                var cachedVisits = CachingLayer.SingletonCacheInstance.ProviderCache.GetCachedVisit<GuestVisits>(strAccountNumber, dtStartDate, dtEndDate);
                if (cachedVisits == null)
                {
                    var playerRequest = new PlayerVisitsRequest
                    {
                        AcctNo = strAccountNumber,
                        Start = dtStartDate,
                        End = dtEndDate
                    };
                    // Visits are requested only by account. This class has no card form of this
                    // lookup.
                    var visitsResponse = _client.GetPlayerVisits(playerRequest);
                    if (!TestErrors(ref guestVisits, visitsResponse))
                    {
                        throw new FaultException("Visits errors : " + String.Join(",", visitsResponse.Errors.Select(t => t.ErrorMessage).ToArray()));
                    }

                    // A failed nested guest lookup comes back inside the DTO and does not stop the
                    // visits result.
                    if (bIncludeGuestInfo)
                    {
                        guestVisits.GuestInfo = GetGuestInfoByAccountNumber(strAccountNumber);
                    }

                    // The counts are copied straight from the response with no database lookup,
                    // unlike the points and balance mappings.
                    guestVisits.SlotsVisits = visitsResponse.SlotsVisits;
                    guestVisits.TablesVisits = visitsResponse.TablesVisits;
                    guestVisits.Visits = visitsResponse.Visits;
                    CachingLayer.SingletonCacheInstance.ProviderCache.CacheVisit(strAccountNumber, dtStartDate, dtEndDate, guestVisits);
                }
                else
                {
                    guestVisits = cachedVisits;
                    guestVisits.LoadedFromCache = true;
                }
            }
            catch (Exception ex)
            {
                log.Error("[Provider.JalleMex] GetGuestVisitsByAccount", ex);
                guestVisits.Success = false;
                guestVisits.Errors = new List<string>() { ex.Message };
            }

            stopWatch.Stop();
            var timeReport = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds,
                stopWatch.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.JalleMex] GetGuestVisitsByAccount Time : " + timeReport);

            LogServiceTiming(_sessionGroup, _module, "VISITS-ACCOUNT", stopWatch);
            return guestVisits;
        }

        /// <summary>
        /// This adapter has no summary call.
        /// </summary>
        public object GetGuestSummaryByAccountNumber(string strAccountNumber)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Unlike the other getters, a timing row is stored only on a cache miss, and it covers
        /// only the work before mapping. See the call below.
        /// </summary>
        public GuestBalanceDTO GetGuestBalancesByAccountNumber(bool includeGuestInfo, string strAccountNumber)
        {
            var guestBalance = new GuestBalanceDTO();

            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                // The balance cache is keyed by account number only. The redemption methods evict
                // it so that a later read goes back to the service.
                var cachedBalance = CachingLayer.SingletonCacheInstance.ProviderCache.GetCachedPointsBalance<GuestBalanceDTO>(strAccountNumber);
                if (cachedBalance == null)
                {
                    var balanceRequest = new GetPointsBalancesRequest
                    {
                        AcctNo = strAccountNumber
                    };
                    // Reads by the raw account number, the same value later used as the cache key.
                    var balanceResponse = _client.GetPointsBalances(balanceRequest);
                    if (!TestErrors(ref guestBalance, balanceResponse))
                    {
                        throw new FaultException("Points balance error: " + String.Join(",", balanceResponse.Errors.Select(t => t.ErrorMessage).ToArray()));
                    }

                    // The nested lookup writes its own INFO-ACCOUNT row before this method stores
                    // its BALANCE-ACCOUNT row.
                    if (includeGuestInfo)
                    {
                        guestBalance.GuestInfo = GetGuestInfoByAccountNumber(strAccountNumber);
                    }
                    // Stored while the stopwatch is still running, before mapping and caching, so
                    // the row leaves out the database time. Cache hits write no row at all.
                    LogServiceTiming(_sessionGroup, _module, "BALANCE-ACCOUNT", stopWatch);

                    // Looks up the LEISURE and CASINO rows in the database on every miss.
                    MapPlayerBalance(ref guestBalance, balanceResponse);
                    // Cached under the account number only, which is the key both redemption
                    // methods evict.
                    CachingLayer.SingletonCacheInstance.ProviderCache.CachePointsBalance(strAccountNumber, guestBalance);
                }
                else
                {
                    guestBalance = cachedBalance;
                    guestBalance.LoadedFromCache = true;
                }
                // Stopped inside the try, so a failed lookup writes no debug timing line.
                stopWatch.Stop();
                var timeReport = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                    stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds,
                    stopWatch.Elapsed.Milliseconds / 10);
                log.Debug("[Provider.JalleMex] GetGuestBalancesByAccountNumber Time : " + timeReport);
            }
            catch (Exception ex)
            {
                // Failures here are logged at Debug level, whereas most methods use Error.
                log.Debug("[Provider.JalleMex] GetGuestBalancesByAccountNumber ", ex);
                guestBalance.Success = false;
                guestBalance.Errors = new List<string>() { ex.Message };
            }

            return guestBalance;
        }

        /// <summary>
        /// Errors are logged and returned on the DTO with Success false.
        /// </summary>
        public JackpotPayoutDTO GetJackpotPayouts(DateTime dtStart, DateTime dtEnd, int numberOfLines)
        {
            var jackpotPayout = new JackpotPayoutDTO();
            // These calls start a new timing session group. The getters keep the group created in
            // the constructor, so their timing rows share it until one of these calls replaces it.
            _sessionGroup = Guid.NewGuid();
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                // The date range and line count are passed through unchecked.
                var payoutRequest = new GetJackpotPayoutRequest
                {
                    Start = dtStart,
                    End = dtEnd,
                    NumberOfLines = numberOfLines
                };

                // Each call goes to the service, because jackpot payouts have no cache entry.
                var payoutResponse = _client.GetJackpotPayouts(payoutRequest);
                // On failure, the service's messages are joined into the exception text, and the
                // catch leaves only that text in Errors.
                if (!TestErrors(ref jackpotPayout, payoutResponse))
                {
                    throw new FaultException("Jackpot Payout response has errors and failed validation. " + String.Join(",", payoutResponse.Errors.Select(t => t.ErrorMessage).ToArray()));
                }

                // Runs only after the check, so on failure the totals stay at their defaults.
                MapJackpotPayout(ref jackpotPayout, payoutResponse);
            }
            catch (Exception ex)
            {
                log.Error("[Provider.JalleMex] Failed to get Jackpot Payouts", ex);
                jackpotPayout.Success = false;
                jackpotPayout.Errors = new List<string>() { ex.Message };
            }

            // The stopwatch is not stopped here. Elapsed is read while it runs and gives the time
            // so far.
            var timeReport = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds,
                stopWatch.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.JalleMex] GetJackpotPayouts Time : " + timeReport);
            LogServiceTiming(_sessionGroup, _module, "JACKPOT-PAYOUTS", stopWatch);
            return jackpotPayout;
        }

        /// <summary>
        /// Same flow as GetJackpotPayouts, filtered by one bank or slot string instead of a date
        /// range, and also uncached.
        /// </summary>
        public MachineJackpotResponseDTO GetMachineJackpots(string strBankSlot, int numberOfLines)
        {
            var jackpotResponse = new MachineJackpotResponseDTO();
            _sessionGroup = Guid.NewGuid();
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                // The bank-or-slot string is sent as SlotMachine, unchanged.
                var payoutRequest = new GetSlotMachineJackpotRequest
                {
                    SlotMachine = strBankSlot,
                    NumberOfLines = numberOfLines
                };

                var payoutResponse = _client.GetMachineJackpots(payoutRequest);
                if (!TestErrors(ref jackpotResponse, payoutResponse))
                {
                    throw new FaultException("Machine Jackpot response has errors and failed validation. " + String.Join(",", payoutResponse.Errors.Select(t => t.ErrorMessage).ToArray()));
                }

                MapMachineJackpots(ref jackpotResponse, payoutResponse);
            }
            catch (Exception ex)
            {
                log.Error("[Provider.JalleMex] Failed to get Machine Jackpot Payouts", ex);
                jackpotResponse.Success = false;
                jackpotResponse.Errors = new List<string>() { ex.Message };
            }

            var timeReport = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds,
                stopWatch.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.JalleMex] GetMachineJackpots Time : " + timeReport);
            LogServiceTiming(_sessionGroup, _module, "MACHINE-JACKPOT-PAYOUTS", stopWatch);
            return jackpotResponse;
        }

        public RevenueCentersDTO GetRevenueCenters()
        {
            var revenueCenters = new RevenueCentersDTO();
            // Set before the cache check, so a new timing group starts even on a cache hit.
            _sessionGroup = Guid.NewGuid();
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                // The outlet list has a single cache entry with no key, shared by all callers.
                var cachedCenters = CachingLayer.SingletonCacheInstance.ProviderCache.GetCachedRevenueCenters<RevenueCentersDTO>();
                if(cachedCenters == null)
                {
                    // Takes no arguments, so one cache entry serves every caller.
                    var outletResponse = _client.GetOutletList();
                    // The outlet response is checked directly on Success because there is no
                    // validation helper for its type.
                    if (!outletResponse.Success)
                    {
                        throw new FaultException("Outlet response has errors and failed validation. " + String.Join(",", outletResponse.Errors.Select(t => t.ErrorMessage).ToArray()));
                    }

                    MapRevenueCenters(ref revenueCenters, outletResponse);

                    // Cached only after a successful check and mapping.
                    CachingLayer.SingletonCacheInstance.ProviderCache.CacheRevenueCenters(revenueCenters);
                }
                else
                {
                    revenueCenters = cachedCenters;
                    revenueCenters.LoadedFromCache = true;
                }
                
            }
            catch (Exception ex)
            {
                log.Error("[Provider.JalleMex] Failed to get Outlet List", ex);
                revenueCenters.Success = false;
                revenueCenters.Errors = new List<string>() { ex.Message };
            }

            var timeReport = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds,
                stopWatch.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.JalleMex] GetRevenueCenters Time : " + timeReport);
            LogServiceTiming(_sessionGroup, _module, "REVENUE-CENTER-OUTLET-LIST", stopWatch);
            return revenueCenters;
        }

        #endregion

        #region "DO SOMETHING"

        public Base DoPointsRedemptionByAccount(string strPin, int iTerminalID, string strAccountNumber, string strRevenueCentreID, int pointsAmount, int numberOfEntries, string strComments)
        {
            // The PIN is masked as "****", or as an empty string when none is given.
            // numberOfEntries and strComments appear only in this log line and are not sent to the
            // service.
            log.Info(string.Format("[Provider.JalleMex] Do points redemption DoPointsRedemptionByAccount. Pin: {0}, TerminalID: {1},  Acct# : {2}, RevenueCentreID: {3}, PointsAmnt: {4}, Entries: {5}, Comments:{6}", string.IsNullOrEmpty(strPin) ? "" : "****", iTerminalID, strAccountNumber, strRevenueCentreID, pointsAmount, numberOfEntries, strComments));
            // Returned as created when the service reports success. Only the catch sets its
            // fields.
            var pointsRedemption = new Base();
            // Starts a new timing group for this redemption.
            _sessionGroup = Guid.NewGuid();
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                //First remove the customer balance from the cache as it is out dated
                CachingLayer.SingletonCacheInstance.ProviderCache.RemovePointsBalance(strAccountNumber);
                // The account number is sent as SwipeData, the same field the card version fills
                // with the card number.
                var playerRequest = new LeisurePointsRedemptionRequest
                {
                    PIN = strPin,
                    PointsRequested = pointsAmount,
                    RevenueCentre = strRevenueCentreID,
                    SwipeData = strAccountNumber,
                    TerminalNumber = iTerminalID
                };

                // A channel fault goes straight to the catch and is reported as a failed
                // redemption.
                var pointsResponse = _client.DoLeisurePointsRedemption(playerRequest);
                // Only Success is checked; nothing from a successful response is copied into the
                // returned Base.
                if (!pointsResponse.Success)
                {
                    // The joined service messages become the exception text, which the catch
                    // returns as the single Errors entry.
                    throw new FaultException("Points redemption error: " + String.Join(",", pointsResponse.Errors.Select(t => t.ErrorMessage).ToArray()));
                }
            }
            catch (Exception ex)
            {
                // The balance entry was already evicted before the call, so even a failed
                // redemption sends the next balance read to the service.
                pointsRedemption.Success = false;
                pointsRedemption.Errors = new List<string>() { ex.Message };
                log.Error("[Provider.JalleMex] Failed to do points redemption DoPointsRedemptionByAccount", ex);
            }

            var timeReport = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds,
                stopWatch.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.JalleMex] DoPointsRedemptionByAccount Time : " + timeReport);
            LogServiceTiming(_sessionGroup, _module, "POINTS-REDEMPTION-ACCOUNT", stopWatch);
            return pointsRedemption;
        }

        public Base DoPointsRedemptionByCard(string strPin, int iTerminalID, string strCardNumber, string strAccountNumber, string strRevenueCentreID, int pointsAmount, int numberOfEntries, string strComments)
        {
            // The PIN is masked in the log in the same way as in the account version.
            log.Info(string.Format("[Provider.JalleMex] Do points redemption DoPointsRedemptionByCard. Pin: {0}, TerminalID: {1},  Card# : {2}, RevenueCentreID: {3}, PointsAmnt: {4}, Entries: {5}, Comments:{6}", string.IsNullOrEmpty(strPin) ? "" : "****", iTerminalID, strCardNumber, strRevenueCentreID, pointsAmount, numberOfEntries, strComments));
            var pointsRedemption = new Base();
            _sessionGroup = Guid.NewGuid();
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                //First remove the customer balance from the cache as it is out dated
                CachingLayer.SingletonCacheInstance.ProviderCache.RemovePointsBalance(strCardNumber);
                // Evicted under the account number as well. The balance read in this class caches
                // only by account number.
                CachingLayer.SingletonCacheInstance.ProviderCache.RemovePointsBalance(strAccountNumber);
                // The request identifies the player by card. strAccountNumber is used only for
                // eviction and for the log line.
                var playerRequest = new LeisurePointsRedemptionRequest
                {
                    PIN = strPin,
                    PointsRequested = pointsAmount,
                    RevenueCentre = strRevenueCentreID,
                    SwipeData = strCardNumber,
                    TerminalNumber = iTerminalID
                };

                var pointsResponse = _client.DoLeisurePointsRedemption(playerRequest);
                if (!pointsResponse.Success)
                {
                    throw new FaultException("Points redemption error: " + String.Join(",", pointsResponse.Errors.Select(t => t.ErrorMessage).ToArray()));
                }
            }
            catch (Exception ex)
            {
                pointsRedemption.Success = false;
                pointsRedemption.Errors = new List<string>() { ex.Message };
                log.Error("[Provider.JalleMex] Failed to do points redemption DoPointsRedemptionByCard", ex);
            }

            var timeReport = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds,
                stopWatch.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.JalleMex] DoPointsRedemptionByCard Time : " + timeReport);
            LogServiceTiming(_sessionGroup, _module, "POINTS-REDEMPTION-CARD", stopWatch);
            return pointsRedemption;
        }

        public SpecialDatesDTO GetSpecialDates(string strAccountNumber)
        {
            var guestSpecialDates = new SpecialDatesDTO();

            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                // Keyed by account number alone.
                var cachedDates = CachingLayer.SingletonCacheInstance.ProviderCache.GetCachedSpecialDates<SpecialDatesDTO>(strAccountNumber);
                if (cachedDates == null)
                {
                    // The account number is passed as a bare argument rather than in a request
                    // object.
                    var specialDatesResponse = _client.GetPlayerSpecialDates(strAccountNumber);
                    if (!TestErrors(ref guestSpecialDates, specialDatesResponse))
                    {
                        throw new FaultException("Player special dates response has errors and failed validation. " + String.Join(",", specialDatesResponse.Errors.Select(t => t.ErrorMessage).ToArray()));
                    }

                    // The DTO was filled by the validation call above, so this caches the dates
                    // and the derived anniversary.
                    CachingLayer.SingletonCacheInstance.ProviderCache.CacheSpecialDates(strAccountNumber, guestSpecialDates);
                }
                else
                {
                    guestSpecialDates = cachedDates;
                    guestSpecialDates.LoadedFromCache = true;
                }

                // Stopped inside the try, so a failure writes no timing row, while a cache hit
                // does.
                stopWatch.Stop();
                var timeReport = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                    stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds,
                    stopWatch.Elapsed.Milliseconds / 10);
                log.Debug("[Provider.JalleMex] GetSpecialDates Time : " + timeReport);
                LogServiceTiming(_sessionGroup, _module, "SPECIAL-DATES-ACCOUNT", stopWatch);
            }
            catch (Exception ex)
            {
                // Logged at Debug level, like the balance lookup.
                log.Debug("[Provider.JalleMex] GetSpecialDates ", ex);
                guestSpecialDates.Success = false;
                guestSpecialDates.Errors = new List<string>() { ex.Message };
            }
            return guestSpecialDates;
        }

        /// <summary>
        /// Returns true only when the service call completes without throwing.
        /// </summary>
        public bool TestConnection()
        {
            var output = false;

            var stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                // With no channel after a failed constructor, this throws NullReferenceException,
                // which the catch turns into false.
                _client.TestConnection();
                output = true;
            }
            catch (Exception ex)
            {
                // The log holds the cause, while the caller gets only false.
                log.Error("[Provider.JalleMex] TestConnection to provider failed.", ex);
                output = false;
            }


            stopWatch.Stop();
            var timeReport = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                stopWatch.Elapsed.Hours, stopWatch.Elapsed.Minutes, stopWatch.Elapsed.Seconds,
                stopWatch.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.JalleMex] TestConnection Time : " + timeReport);

            // Logged under the current group whatever the result.
            LogServiceTiming(_sessionGroup, _module, "TestConnection", stopWatch);
            return output;
        }

        #endregion

        #region "HELPERS"

        /// <summary>
        /// Keeps only the revenue centre code and name of each outlet, in service order. A null
        /// outlet list throws from Any, and the calling method reports it.
        /// </summary>
        private void MapRevenueCenters(ref RevenueCentersDTO revenueCenters, OutputsListResponse response)
        {
            revenueCenters.Outlets = new List<RevenueCenterOutletDTO>();
            if (response.Outlets.Any())
            {
                foreach (var outlet in response.Outlets)
                {
                    revenueCenters.Outlets.Add(new RevenueCenterOutletDTO()
                    {
                        CMP_RevenueCentre = outlet.CMP_RevenueCentre,
                        OutletName = outlet.OutletName
                    });
                }
            }
        }

        /// <summary>
        /// Copies player fields from the permissions response, then resolves the tier from the
        /// local database. The tier code is matched case-insensitively by upper-casing both sides.
        /// A null CardTier throws here, and the calling lookup reports that as a failure.
        /// </summary>
        private void MapPlayerPermissions(ref GuestInfo guestInfo, GetPlayersPermissionResponse permissionResponse)
        {

            // A response without a Player object throws NullReferenceException here, which the
            // calling lookup turns into an error result.
            guestInfo.AccountNumber = permissionResponse.Player.AcctNo;
            guestInfo.CanCommunicateEmail = permissionResponse.Player.CanCommunicateEmail;
            guestInfo.CanCommunicateSMS = permissionResponse.Player.CanCommunicateSMS;
            guestInfo.CardTier = permissionResponse.Player.CardTier;
            guestInfo.ContactTel = permissionResponse.Player.ContactTel;
            guestInfo.EmailAddress = permissionResponse.Player.EmailAddress;
            guestInfo.FirstName = permissionResponse.Player.FirstName;
            guestInfo.Gender = permissionResponse.Player.Gender;
            guestInfo.Id = permissionResponse.Player.Id;
            guestInfo.Initials = permissionResponse.Player.Initials;
            guestInfo.LastName = permissionResponse.Player.LastName;
            guestInfo.Passport = permissionResponse.Player.Passport;
            guestInfo.Title = permissionResponse.Player.Title;

            // Creates a new DataService and context per call and disposes them when the block
            // ends.
            using (var db = new DataService(new DbContext()))
            {
                // Upper-casing both sides makes codes such as "gold" and "GOLD" match the same
                // row.
                var tierCode = guestInfo.CardTier.ToUpper();
                // With no matching tier row, FirstOrDefault yields null before mapping.
                var tier = Mapper.Map<TierDTO>(db.Tier.Find(m => m.Code.ToUpper() == tierCode).FirstOrDefault());
                guestInfo.Tier = tier;
            }
        }

        private void MapPlayerPlay(ref GuestPoints guestPoints, GetPlayerPlayResponse playResponse, GetPointsBalanceResponse balance)
        {
            // A new list on every mapping, so entries never pile up across calls on one DTO.
            guestPoints.PointsTypes = new List<PointsTypeDTO>();
            // The base total is slots plus tables, for example 120.5 + 30 = 150.5. Adjusted and
            // bonus points are added further down only when the setting is "1" and their
            // points-type rows exist. With adjusted 10 and bonus 5, the total becomes 165.5.
            guestPoints.TotalPoints = (double)(playResponse.SlotsPoints + playResponse.TablesPoints);
            guestPoints.TablesPoints = (double)playResponse.TablesPoints;
            guestPoints.SlotsPoints = (double)playResponse.SlotsPoints;
            // Bonus and adjusted points are stored on the DTO even when the setting keeps them out
            // of TotalPoints.
            guestPoints.BonusPoints = (double)playResponse.BonusPoints;
            guestPoints.AdjustedPoints = (double)playResponse.AdjustedPoints;

            using (var db = new DataService(new DbContext()))
            {
                // Points types are matched on an upper-cased code. Each missing row simply leaves
                // that entry out of PointsTypes. The order of entries is slots, tables, adjusted,
                // bonus, total.
                var pointsTypeSlots = db.PointsType.Find(m => m.Code.ToUpper() == "SLOTS").FirstOrDefault();
                if (pointsTypeSlots != null)
                {
                    var slots = Mapper.Map<PointsTypeDTO>(pointsTypeSlots);
                    // Each entry copies the row's mapped fields and takes its Value from the DTO
                    // figures set above.
                    slots.Value = guestPoints.SlotsPoints;
                    guestPoints.PointsTypes.Add(slots);
                }

                var pointsTypeTables = db.PointsType.Find(m => m.Code.ToUpper() == "TABLES").FirstOrDefault();
                if (pointsTypeTables != null)
                {
                    var tables = Mapper.Map<PointsTypeDTO>(pointsTypeTables);
                    tables.Value = guestPoints.TablesPoints;
                    guestPoints.PointsTypes.Add(tables);
                }

                var pointsTypeAdjusted = db.PointsType.Find(m => m.Code.ToUpper() == "ADJUSTED").FirstOrDefault();
                if (pointsTypeAdjusted != null)
                {
                    var adjusted = Mapper.Map<PointsTypeDTO>(pointsTypeAdjusted);
                    adjusted.Value = guestPoints.AdjustedPoints;
                    guestPoints.PointsTypes.Add(adjusted);

                    // The setting is named for bonus points but also controls adding adjusted
                    // points. It takes effect only when an ADJUSTED points type exists in the
                    // database. It must equal "1" exactly; any other value, or a missing key,
                    // leaves the total unchanged.
                    if (ConfigurationManager.AppSettings["IncludeBonusPointsInTotal"] == "1")
                    {
                        // Adds the raw response value, the same number already stored in
                        // AdjustedPoints.
                        guestPoints.TotalPoints += (double)playResponse.AdjustedPoints;
                    }
                }

                var pointsTypeBonus = db.PointsType.Find(m => m.Code.ToUpper() == "BONUS").FirstOrDefault();
                if (pointsTypeBonus != null)
                {
                    var bonus = Mapper.Map<PointsTypeDTO>(pointsTypeBonus);
                    bonus.Value = guestPoints.BonusPoints;
                    guestPoints.PointsTypes.Add(bonus);

                    // The setting is read again here, so adjusted and bonus points follow the same
                    // switch.
                    if (ConfigurationManager.AppSettings["IncludeBonusPointsInTotal"] == "1")
                    {
                        guestPoints.TotalPoints += (double)playResponse.BonusPoints;
                    }
                }

                // TOTAL is read last so that its Value includes any adjusted and bonus additions
                // made above. Moving this block earlier would report the base sum only.
                var pointsTypeTotal = db.PointsType.Find(m => m.Code.ToUpper() == "TOTAL").FirstOrDefault();
                if (pointsTypeTotal != null)
                {
                    var total = Mapper.Map<PointsTypeDTO>(pointsTypeTotal);
                    total.Value = guestPoints.TotalPoints;
                    guestPoints.PointsTypes.Add(total);
                }

            }
        }

        /// <summary>
        /// Builds the balance list from the LEISURE and CASINO points-type rows stored in the local
        /// database.
        /// </summary>
        private void MapPlayerBalance(ref GuestBalanceDTO guestBalance, GetPointsBalanceResponse balance)
        {
            // A new list on every mapping. Only the two point values from the response reach the
            // DTO.
            guestBalance.PointsTypes = new List<PointsTypeDTO>();

            using (var db = new DataService(new DbContext()))
            {
                // Both rows are read before the check, so this always makes two database lookups.
                var pointsTypeLeisure = db.PointsType.Find(m => m.Code.ToUpper() == "LEISURE").FirstOrDefault();
                var pointsTypeCasino = db.PointsType.Find(m => m.Code.ToUpper() == "CASINO").FirstOrDefault();

                // The casino entry is nested inside this condition. It is added only when a
                // LEISURE points type also exists.
                if (pointsTypeLeisure != null)
                {
                    if (pointsTypeLeisure != null)
                    {
                        var bal = Mapper.Map<PointsTypeDTO>(pointsTypeLeisure);
                        // CasinPoints and LeisurePoints come from the service as decimals and are
                        // cast to double for the DTO.
                        bal.Value = (double)balance.LeisurePoints;
                        guestBalance.PointsTypes.Add(bal);
                    }

                    if (pointsTypeCasino != null)
                    {
                        var cas = Mapper.Map<PointsTypeDTO>(pointsTypeCasino);
                        cas.Value = (double)balance.CasinPoints;
                        guestBalance.PointsTypes.Add(cas);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the totals and each jackpot line as returned, keeping the service's order.
        /// </summary>
        private void MapJackpotPayout(ref JackpotPayoutDTO jackpotPayout, GetJackpotPayoutResponse response)
        {
            // The totals are copied as they are. Nothing here recomputes them from the lines.
            jackpotPayout.CelebrationTotal = response.CelebrationTotal;
            jackpotPayout.ProgressiveTotal = response.ProgressiveTotal;
            jackpotPayout.MysteryTotal = response.MysteryTotal;
            jackpotPayout.JackpotTotal = response.JackpotTotal;
            jackpotPayout.MachineOutMovement = response.MachineOutMovement;
            jackpotPayout.Jackpots = new List<JackpotDTO>();

            // A null Jackpots list throws from Any, and the caller reports that as Success false.
            // An empty list leaves Jackpots empty.
            if (response.Jackpots.Any())
            {
                foreach (var jackpot in response.Jackpots)
                {
                    jackpotPayout.Jackpots.Add(new JackpotDTO()
                    {
                        Amount = jackpot.Amount,
                        Description = jackpot.Description,
                        HitDate = jackpot.HitDate,
                        JPotType = jackpot.JPotType,
                        SlotMachine = jackpot.SlotMachine
                    });
                }
            }
        }

        /// <summary>
        /// Maps the lines exactly as MapJackpotPayout does, but this response has no totals to
        /// copy.
        /// </summary>
        private void MapMachineJackpots(ref MachineJackpotResponseDTO jackpotResponse, GetSlotMachineJackpotResponse response)
        {
            jackpotResponse.Jackpots = new List<JackpotDTO>();

            if (response.Jackpots.Any())
            {
                foreach (var jackpot in response.Jackpots)
                {
                    jackpotResponse.Jackpots.Add(new JackpotDTO()
                    {
                        Amount = jackpot.Amount,
                        Description = jackpot.Description,
                        HitDate = jackpot.HitDate,
                        JPotType = jackpot.JPotType,
                        SlotMachine = jackpot.SlotMachine
                    });
                }
            }
        }

        #endregion

        #region "HELPERS - Make DTO"

        // TEST ERROR METHODS
        private bool TestErrors<T>(ref GuestInfo guestInfo, T objVal)
        {
            // Errors is replaced on every check. After several checks in one lookup, it holds the
            // messages from the last check only.
            guestInfo.Errors = new List<string>();

            if (objVal == null)

            {
                log.Debug("[Provider.JalleMex] Failed to test errors in TestErrors<T> the object is null T");
                guestInfo.Success = false;
                guestInfo.Errors.Add("TestErrors<T> in ProviderImp is null");
                return true;
            }

            // Types are dispatched by exact runtime type. A response type not listed here is never
            // inspected and is always treated as passing.
            if (objVal.GetType() == typeof(GetAccountResponse))
            {
                // The exact-type check above ensures this cast does not yield null.
                var response = objVal as GetAccountResponse;
                // A successful response leaves Success untouched. Only failures write to it, in
                // this overload and in the others.
                if (!response.Success)
                {
                    guestInfo.Success = false;
                    guestInfo.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                    log.Debug("[Provider.JalleMex] Enquiry failed. " + string.Join(",", guestInfo.Errors.ToArray()));
                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPlayerPlayResponse))
            {
                GetPlayerPlayResponse data = objVal as GetPlayerPlayResponse;
                if (!data.Success)
                {
                    guestInfo.Success = false;

                    // A failed response with null Errors still returns false. The DTO keeps the
                    // empty list created above.
                    if (data.Errors != null)
                    {
                        guestInfo.Errors = data.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.JalleMex] Enquiry failed. " + string.Join(",", guestInfo.Errors.ToArray()));
                    }

                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPlayersPermissionResponse))
            {
                GetPlayersPermissionResponse data = objVal as GetPlayersPermissionResponse;
                if (!data.Success)
                {
                    guestInfo.Success = false;

                    if (data.Errors != null)
                    {
                        guestInfo.Errors = data.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.JalleMex] Enquiry failed. " + string.Join(",", guestInfo.Errors.ToArray()));
                    }

                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetActiveCardsResponse))
            {
                GetActiveCardsResponse data = objVal as GetActiveCardsResponse;
                if (!data.Success)
                {
                    guestInfo.Success = false;

                    if (data.Errors != null)
                    {
                        guestInfo.Errors = data.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.JalleMex] Enquiry failed. " + string.Join(",", guestInfo.Errors.ToArray()));
                    }

                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPointsBalanceResponse))
            {
                GetPointsBalanceResponse data = objVal as GetPointsBalanceResponse;
                if (!data.Success)
                {
                    guestInfo.Success = false;
                    if (data.Errors != null)
                    {
                        guestInfo.Errors = data.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.JalleMex] Enquiry failed. " + string.Join(",", guestInfo.Errors.ToArray()));
                    }

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same type dispatch as the GuestInfo overload, writing the outcome into a GuestPoints
        /// result. The play lookups pass account, play and balance responses here.
        /// </summary>
        private bool TestErrors<T>(ref GuestPoints guestPoints, T objVal)
        {
            guestPoints.Errors = new List<string>();

            if (objVal == null)
            {
                log.Debug("[Provider.JalleMex] Failed to test errors in TestErrors<T> the object is null T");
                guestPoints.Success = false;
                guestPoints.Errors.Add("TestErrors<T> in ProviderImp is null");
                return true;
            }

            if (objVal.GetType() == typeof(GetAccountResponse))
            {

                var response = objVal as GetAccountResponse;
                if (!response.Success)
                {
                    guestPoints.Success = false;
                    guestPoints.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                    log.Debug("[Provider.JalleMex] Enquiry failed. " + string.Join(",", guestPoints.Errors.ToArray()));
                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPlayerPlayResponse))
            {
                GetPlayerPlayResponse data = objVal as GetPlayerPlayResponse;
                if (!data.Success)
                {
                    guestPoints.Success = false;

                    if (data.Errors != null)
                    {
                        guestPoints.Errors = data.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.JalleMex] Enquiry failed. " + string.Join(",", guestPoints.Errors.ToArray()));
                    }

                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPlayersPermissionResponse))
            {
                GetPlayersPermissionResponse data = objVal as GetPlayersPermissionResponse;
                if (!data.Success)
                {
                    guestPoints.Success = false;

                    if (data.Errors != null)
                    {
                        guestPoints.Errors = data.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.JalleMex] Enquiry failed. " + string.Join(",", guestPoints.Errors.ToArray()));
                    }

                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetActiveCardsResponse))
            {
                GetActiveCardsResponse data = objVal as GetActiveCardsResponse;
                if (!data.Success)
                {
                    guestPoints.Success = false;
                    if (data.Errors != null)
                    {
                        guestPoints.Errors = data.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.JalleMex] Enquiry failed. " + string.Join(",", guestPoints.Errors.ToArray()));
                    }

                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPointsBalanceResponse))
            {
                GetPointsBalanceResponse data = objVal as GetPointsBalanceResponse;
                if (!data.Success)
                {
                    guestPoints.Success = false;
                    if (data.Errors != null)
                    {
                        guestPoints.Errors = data.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.JalleMex] Enquiry failed. " + string.Join(",", guestPoints.Errors.ToArray()));
                    }

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same dispatch again for GuestBalanceDTO. The balance lookup passes only balance
        /// responses here.
        /// </summary>
        private bool TestErrors<T>(ref GuestBalanceDTO guestBalance, T objVal)
        {
            guestBalance.Errors = new List<string>();

            if (objVal == null)
            {
                log.Debug("[Provider.JalleMex] Failed to test errors in TestErrors<T> the object is null T");
                guestBalance.Success = false;
                guestBalance.Errors.Add("TestErrors<T> in ProviderImp is null");
                return true;
            }

            if (objVal.GetType() == typeof(GetAccountResponse))
            {
                var response = objVal as GetAccountResponse;
                if (!response.Success)
                {
                    guestBalance.Success = false;
                    guestBalance.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                    log.Debug("[Provider.JalleMex] Enquiry failed. " + string.Join(",", guestBalance.Errors.ToArray()));
                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPlayerPlayResponse))
            {
                GetPlayerPlayResponse data = objVal as GetPlayerPlayResponse;
                if (!data.Success)
                {
                    guestBalance.Success = false;

                    if (data.Errors != null)
                    {
                        guestBalance.Errors = data.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.JalleMex] Enquiry failed. " + string.Join(",", guestBalance.Errors.ToArray()));
                    }

                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPlayersPermissionResponse))
            {
                GetPlayersPermissionResponse data = objVal as GetPlayersPermissionResponse;
                if (!data.Success)
                {
                    guestBalance.Success = false;

                    if (data.Errors != null)
                    {
                        guestBalance.Errors = data.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.JalleMex] Enquiry failed. " + string.Join(",", guestBalance.Errors.ToArray()));
                    }

                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetActiveCardsResponse))
            {
                GetActiveCardsResponse data = objVal as GetActiveCardsResponse;
                if (!data.Success)
                {
                    guestBalance.Success = false;
                    if (data.Errors != null)
                    {
                        guestBalance.Errors = data.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.JalleMex] Enquiry failed. " + string.Join(",", guestBalance.Errors.ToArray()));
                    }

                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPointsBalanceResponse))
            {
                GetPointsBalanceResponse data = objVal as GetPointsBalanceResponse;
                if (!data.Success)
                {
                    guestBalance.Success = false;
                    if (data.Errors != null)
                    {
                        guestBalance.Errors = data.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.JalleMex] Enquiry failed. " + string.Join(",", guestBalance.Errors.ToArray()));
                    }

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Unlike the other overloads, this one knows a single response type, and on success it
        /// also fills the dates.
        /// </summary>
        private bool TestErrors<T>(ref SpecialDatesDTO guestSpecialDates, T objVal)
        {
            guestSpecialDates.Errors = new List<string>();

            if (objVal == null)
            {
                log.Debug("[Provider.JalleMex] Failed to test errors in TestErrors<T> the object is null T");
                guestSpecialDates.Success = false;
                guestSpecialDates.Errors.Add("TestErrors<T> in ProviderImp is null");
                return true;
            }

            // For special dates, this check also fills the DTO. It copies BirthDate and SignupDate
            // and derives AniversaryDate, so the calling method caches whatever is set here. A
            // SignupDate without a value leaves AniversaryDate untouched.
            if (objVal.GetType() == typeof(PlayerSpecialDatesResponse))
            {
                var response = objVal as PlayerSpecialDatesResponse;
                if (!response.Success)
                {
                    guestSpecialDates.Success = false;
                    guestSpecialDates.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                    log.Debug("[Provider.JalleMex] Enquiry failed. " + string.Join(",", guestSpecialDates.Errors.ToArray()));
                    return false;
                }

                // Uses local server time, so the year used for the anniversary follows the
                // server's clock and time zone.
                var current = DateTime.Now;
                // Both dates are copied as returned. BirthDate plays no part in the anniversary.
                guestSpecialDates.BirthDate = response.BirthDate;
                guestSpecialDates.SignupDate = response.SignupDate;


                if (response.SignupDate.HasValue)
                {
                    // A signup on 29 February gets its anniversary on 28 February of next year. A
                    // signup in year Y on that day, read in current year C, gives C+1-02-28. This
                    // branch runs before the same-year check, so such a signup never lands in the
                    // current year. This also avoids building 29 February in a year that lacks it,
                    // which the DateTime constructor would reject.
                    if (DateTime.IsLeapYear(response.SignupDate.Value.Year) && response.SignupDate.Value.Month == 2 && response.SignupDate.Value.Day == 29)
                    {
                        guestSpecialDates.AniversaryDate = new DateTime(current.Year + 1, response.SignupDate.Value.Month, 28);
                    }
                    else
                    {
                        // A signup in the current year has had no anniversary yet, so the first
                        // one is moved to next year. A signup in an earlier year always uses the
                        // current year. That date can already have passed this year, because the
                        // month and day are not compared with today.
                        if (response.SignupDate.Value.Year == current.Year)
                        {
                            // For example, a signup in March of the current year C gives the same
                            // March day in year C+1.
                            guestSpecialDates.AniversaryDate = new DateTime(current.Year + 1, response.SignupDate.Value.Month, response.SignupDate.Value.Day);
                        }
                        else
                        {
                            // For example, a signup in June of any earlier year, read in December
                            // of year C, still gives the June day of year C, which has already
                            // passed.
                            guestSpecialDates.AniversaryDate = new DateTime(current.Year, response.SignupDate.Value.Month, response.SignupDate.Value.Day);
                        }
                    }
                }
            }


            return true;
        }

        /// <summary>
        /// Same five-type dispatch, writing into GuestVisits.
        /// </summary>
        private bool TestErrors<T>(ref GuestVisits guestVisits, T objVal)
        {
            guestVisits.Errors = new List<string>();

            if (objVal == null)
            {
                log.Debug("[Provider.JalleMex] Failed to test errors in TestErrors<T> the object is null T");
                guestVisits.Success = false;
                guestVisits.Errors.Add("TestErrors<T> in ProviderImp is null");
                return true;
            }

            if (objVal.GetType() == typeof(GetAccountResponse))
            {

                var response = objVal as GetAccountResponse;
                if (!response.Success)
                {
                    guestVisits.Success = false;
                    guestVisits.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                    log.Debug("[Provider.JalleMex] Enquiry failed. " + string.Join(",", guestVisits.Errors.ToArray()));
                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPlayerPlayResponse))
            {
                GetPlayerPlayResponse data = objVal as GetPlayerPlayResponse;
                if (!data.Success)
                {
                    guestVisits.Success = false;

                    if (data.Errors != null)
                    {
                        guestVisits.Errors = data.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.JalleMex] Enquiry failed. " + string.Join(",", guestVisits.Errors.ToArray()));
                    }

                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPlayersPermissionResponse))
            {
                GetPlayersPermissionResponse data = objVal as GetPlayersPermissionResponse;
                if (!data.Success)
                {
                    guestVisits.Success = false;

                    if (data.Errors != null)
                    {
                        guestVisits.Errors = data.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.JalleMex] Enquiry failed. " + string.Join(",", guestVisits.Errors.ToArray()));
                    }

                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetActiveCardsResponse))
            {
                GetActiveCardsResponse data = objVal as GetActiveCardsResponse;
                if (!data.Success)
                {
                    guestVisits.Success = false;
                    if (data.Errors != null)
                    {
                        guestVisits.Errors = data.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.JalleMex] Enquiry failed. " + string.Join(",", guestVisits.Errors.ToArray()));
                    }

                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPointsBalanceResponse))
            {
                GetPointsBalanceResponse data = objVal as GetPointsBalanceResponse;
                if (!data.Success)
                {
                    guestVisits.Success = false;
                    if (data.Errors != null)
                    {
                        guestVisits.Errors = data.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.JalleMex] Enquiry failed. " + string.Join(",", guestVisits.Errors.ToArray()));
                    }

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Knows only the jackpot payout response. Any other type passes.
        /// </summary>
        private bool TestErrors<T>(ref JackpotPayoutDTO payout, T objVal)
        {
            payout.Errors = new List<string>();

            if (objVal == null)
            {
                log.Debug("[Provider.JalleMex] Failed to test errors in TestErrors<T> the object is null T");
                payout.Success = false;
                payout.Errors.Add("TestErrors<T> in ProviderImp is null");
                return true;
            }

            if (objVal.GetType() == typeof(GetJackpotPayoutResponse))
            {
                var response = objVal as GetJackpotPayoutResponse;
                if (!response.Success)
                {
                    payout.Success = false;
                    payout.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                    log.Debug("[Provider.JalleMex] Jackpot Enquiry failed. " + string.Join(",", payout.Errors.ToArray()));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Knows only the machine jackpot response. Any other type passes.
        /// </summary>
        private bool TestErrors<T>(ref MachineJackpotResponseDTO payout, T objVal)
        {
            payout.Errors = new List<string>();

            if (objVal == null)
            {
                log.Debug("[Provider.JalleMex] Failed to test errors in TestErrors<T> the object is null T");
                payout.Success = false;
                payout.Errors.Add("TestErrors<T> in ProviderImp is null");
                return true;
            }

            if (objVal.GetType() == typeof(GetSlotMachineJackpotResponse))
            {
                var response = objVal as GetSlotMachineJackpotResponse;
                if (!response.Success)
                {
                    payout.Success = false;
                    payout.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                    log.Debug("[Provider.JalleMex] Jackpot Enquiry by bank or slot machine failed. " + string.Join(",", payout.Errors.ToArray()));
                    return false;
                }
            }

            return true;
        }


        // TIME STAMP LOGGER
        private void LogServiceTiming(Guid gSessionGroup, String module, String section, Stopwatch sw)
        {
            //First Check whether these things are enabled

            try
            {
                // Must equal "1" exactly. A missing key or any other value skips the database
                // write.
                if (System.Configuration.ConfigurationManager.AppSettings["LogServiceTimingsToDatabase"] == "1")
                {

                    // Opens a new context for each row and disposes it after the save.
                    using (var dataContext = new DataService(new DbContext()))
                    {
                        // DateTime holds the write time, not the start of the measured work.
                        // Elapsed is split into its components, so 1 min 2.345 s is stored as 0,
                        // 1, 2 and 345, and whole days are dropped.
                        var logData = new ServiceTiming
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

                        // The true argument saves at once, so each timing row costs its own
                        // database round trip.
                        dataContext.ServiceTiming.Add(logData, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Swallowed after logging, so a timing failure never changes the result of the
                // call being timed.
                log.Error("[Provider.JalleMex] Failed to LogServiceTiming", ex);
            }
        }

        #region DISPOSE

        /// <summary>
        /// Closing the factory also closes the channel it created.
        /// </summary>
        public void Dispose()
        {
            if (_myChannelFactory != null)
            {
                _myChannelFactory.Close();
            }
        }

        public Base ProcessPayment(int paymentTxID, PaymentDistributionType paymentDistributionType, PaymentTypes paymentType, string strPin, int iTerminalID, string strIdentifier, double amount, string strComments)
        {
            throw new NotSupportedException();
        }

        public QualifierSegmentationPlayerCheck_ResultDTO QualifierSegmentationPlayerCheck(string strAccountNumber, QualifierSegmentationPlayerCheckDTO segmentationRequest)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Payment and qualifier checks are not offered; their methods here throw
        /// NotSupportedException.
        /// </summary>
        public ProviderFeatureDTO GetProviderFeatures()
        {
            // The flags match the ACE adapter's except CanPayout, which is false here.
            return new Models.System.DTO.Provider.ProviderFeatureDTO
            {
                CanBalance = true,
                CanFree = true,
                CanPayout = false,
                CanPointsEarn = true,
                CanPurchase = true,
                CanVisitEarn = true,
                CanSegmentQualifiers = false
            };
        }

        #endregion

        #endregion

        #endregion

    }

}
