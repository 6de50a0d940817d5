/*
 * Adapts a SOAP player-information service, reached through one WCF channel that the constructor
 * builds, to the IProviderHeader lookups: guest details, points earned, balances, visits, special
 * dates, jackpot payouts and a slots-points segment check. Most lookups first ask
 * SingletonCacheInstance.ProviderCache. On a miss they call the service and pass each response to
 * the TestErrors overload picked by the result DTO's type. They throw a FaultException when a
 * check fails, otherwise map the response with a Map method and cache the DTO. The data methods
 * catch their exceptions and return them as Success false with the message in Errors, while the
 * unsupported operations throw NotSupportedException. Most calls time themselves, log the time and
 * pass it to LogServiceTiming under the instance's session group, and Dispose closes the channel
 * factory.
 */
using System;
using System.ServiceModel;
using System.Configuration;

using DataAccess.Context;
using DataAccess.DataSource;

using System.Collections.Generic;
using System.Linq;
using Models.System.DTO;
using Models.System;
using System.Diagnostics;
using System.Reflection;
using DataAccess.Repository;
using System.ServiceModel.Channels;
using System.Xml;
using Models.System.DTO.Provider;
using System.ServiceModel.Description;

using Provider.Interfaces;
using CachingLayer;
using Provider.SolriDor.SolriDorServiceReference;

namespace Provider.SolriDor
{
    /// <summary>
    /// Holds one WCF channel for its whole lifetime. A caller creates it with the service address,
    /// makes any number of lookups on it and disposes it to close the factory. Instance state is
    /// the channel, the factory and the session group guid; the cache and the database are reached
    /// through a static instance or through DataService objects made per call.
    /// </summary>
    public class DataHeader : IProviderHeader, IDisposable
    {
        /// <summary>
        /// Channel proxy that every lookup calls. It stays null if the constructor's setup threw.
        /// Each lookup then fails inside its own try and returns a failure DTO, and TestConnection
        /// returns false.
        /// </summary>
        private TelmeRenBallyInfoService _client;

        /// <summary>
        /// Set only by the constructor, from its argument.
        /// </summary>
        private readonly String _serverAddress = "";

        /// <summary>
        /// Written as the Module value of every timing row this instance records.
        /// </summary>
        private String _module = "PROVIDER";

        /// <summary>
        /// Static, so all instances share the logger named provider for errors and timings.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("provider");

        /// <summary>
        /// Kept so that Dispose can close it; it stays null when construction failed before the
        /// factory was built.
        /// </summary>
        private ChannelFactory<SolriDorServiceReference.TelmeRenBallyInfoService> _myChannelFactory;

        /// <summary>
        /// Groups the timing rows of one instance. A new guid is made in the constructor and again
        /// at the start of each GetJackpotPayouts call, and every later row from this instance
        /// carries the newest one.
        /// </summary>
        Guid _sessionGroup;

        /// <summary>
        /// Builds the binding, endpoint and channel but makes no service call. A malformed address
        /// fails here, while a host that cannot be reached fails only on the first lookup or
        /// TestConnection. Any exception is logged and swallowed, so the object is still built,
        /// with null fields. The setup time is logged under the CONNECTION section either way.
        /// </summary>
        public DataHeader(string strServerAddress)
        {
            _sessionGroup = Guid.NewGuid();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            _serverAddress = strServerAddress;

            try
            {
                // new Uri throws UriFormatException for a malformed or relative address, and the
                // catch below logs it.
                System.Uri address = new Uri(_serverAddress);
                BasicHttpBinding binding = new BasicHttpBinding();
                // TimeSpan takes days, hours, minutes and seconds here, so both timeouts are 59
                // seconds for each call's send and receive.
                binding.SendTimeout = new System.TimeSpan(0, 0, 0, 59);
                binding.ReceiveTimeout = new System.TimeSpan(0, 0, 0, 59);
                // Message, buffer pool and reader quotas are all raised to int.MaxValue so that
                // large player or jackpot responses are not rejected by WCF's default limits.
                binding.MaxReceivedMessageSize = int.MaxValue;
                binding.MaxBufferPoolSize = int.MaxValue;
                binding.ReaderQuotas = new XmlDictionaryReaderQuotas() { MaxArrayLength = int.MaxValue, MaxBytesPerRead = int.MaxValue, MaxDepth = int.MaxValue, MaxNameTableCharCount = int.MaxValue, MaxStringContentLength = int.MaxValue };

                EndpointAddress ep = new EndpointAddress(address);

                // The factory keeps the binding and endpoint, and the proxy it creates is shared
                // by every later call on this instance.
                _myChannelFactory = new ChannelFactory<TelmeRenBallyInfoService>(binding, ep);
                _client = _myChannelFactory.CreateChannel();
            }
            catch (Exception ex)
            {
                log.Error("[Provider.SolriDor] Failed to connect to Northwind Gaming Provider", ex);
            }
            sw.Stop();
            // Elapsed is shown as hours:minutes:seconds.hundredths. For example, 1 minute 2.345
            // seconds gives 00:01:02.34, because 345 ms divided by 10 is 34 in integer division.
            // Hours leaves out whole days, and every timing line in the class uses this format.
            string strElapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
            sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds,
            sw.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.SolriDor] Open Connection Time : " + strElapsedTime);
            // The row uses the session group made at the start of this constructor, so setup and
            // the lookups that follow share one group.
            LogServiceTiming( _sessionGroup, _module, "CONNECTION", sw);
        }

        /// <summary>
        /// Returns the player's details for an account number, from the cache when it has them. On
        /// a miss it fetches permissions, then active cards, fills a new GuestInfo from both and
        /// caches it. Only a fully successful lookup reaches the cache, because any failed check
        /// throws before the cache write.
        /// </summary>
        public GuestInfo GetGuestInfoByAccountNumber(string strAccountNumber)
        {
            GuestInfo guestInfo = new GuestInfo();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            string strElapsedTime = "";

            try
            {
                // The customer-details cache is keyed by the account number string exactly as
                // passed in.
                GuestInfo cacheGuestInfo = SingletonCacheInstance.ProviderCache.GetCachedCustomerDetails<GuestInfo>(strAccountNumber);
                if (cacheGuestInfo == null)
                {
                    // The permissions response carries the Player record that MapPlayerPermissions
                    // copies from later.
                    GetPlayerPermissionResponse playerPermissions = _client.GetPlayerPermissions(strAccountNumber);
                    // For a listed response type whose Success is false, TestErrors puts the
                    // provider's messages on guestInfo and returns false. The throw then goes to
                    // the catch, which replaces those messages with the exception message, and
                    // that message already joins them with commas.
                    if (!TestErrors(ref guestInfo, playerPermissions))
                        throw new FaultException("Player permission error: " + String.Join(",", playerPermissions.Errors.Select(t => t.ErrorMessage).ToArray()));

                    // Fetched with the same account number as the permissions. Both service calls
                    // happen before any mapping.
                    GetActiveCardsResponse cardsResponse = _client.GetPlayerActiveCards(strAccountNumber);
                    if (!TestErrors(ref guestInfo, cardsResponse))
                        throw new FaultException("Player cards response has errors and failed validation. " + String.Join(",", cardsResponse.Errors.Select(t => t.ErrorMessage).ToArray()));

                    // With a null or empty card list, ActiveCardsList is left as the new GuestInfo
                    // set it, while the card variant sets an empty list up front.
                    if (cardsResponse.Cards != null && cardsResponse.Cards.Count > 0)
                        guestInfo.ActiveCardsList = cardsResponse.Cards.Select(t => t.CardNumber).ToList();

                    // Mapping runs only after both checks pass, so a failed cards call leaves no
                    // player fields on the result. MapPlayerPermissions does not touch
                    // ActiveCardsList, so the card numbers set above are kept.
                    MapPlayerPermissions(ref guestInfo, playerPermissions);
                    SingletonCacheInstance.ProviderCache.CacheCustomerDetails<GuestInfo>(strAccountNumber, guestInfo);
                }
                else
                {
                    // On a hit, no service call or mapping happens: the object the cache returned
                    // is flagged LoadedFromCache and returned as it is.
                    guestInfo = cacheGuestInfo;
                    cacheGuestInfo.LoadedFromCache = true;
                }
            }
            catch (Exception ex)
            {
                // Turns any exception into Success false with a single message, whether it comes
                // from the throws above, a null Player in mapping or a null channel. The timing
                // below is still logged after this.
                log.Error("[Provider.SolriDor] GetGuestInfoByAccountNumber", ex);
                guestInfo.Success = false;
                guestInfo.Errors = new List<string> { ex.Message };
            }

            sw.Stop();
            strElapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
            sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds,
            sw.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.SolriDor] GetGuestInfoByAccountNumber Time : " + strElapsedTime);
            // The nested calls made by the play, visit and balance lookups log their own
            // INFO-ACCOUNT row as well.
            LogServiceTiming( _sessionGroup, _module, "INFO-ACCOUNT", sw);
            return guestInfo;
        }

        /// <summary>
        /// Follows the account lookup, but first resolves the card number to a PlayerId through
        /// GetPlayerId and uses that id for the active cards and permissions calls. Here cards are
        /// fetched before permissions. The finished GuestInfo is cached under the card number, not
        /// the player id.
        /// </summary>
        public GuestInfo GetGuestInfoByCardNumber(string strCardNumber)
        {
            GuestInfo guestInfo = new GuestInfo();
            // Starting with an empty list means a player with no active cards gets an empty list
            // back.
            guestInfo.ActiveCardsList = new List<string>();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            string strElapsedTime = "";

            try
            {
                // Keyed by the card number string as passed in.
                GuestInfo cacheGuestInfo = SingletonCacheInstance.ProviderCache.GetCachedCustomerDetails<GuestInfo>(strCardNumber);
                if (cacheGuestInfo == null)
                {
                    // A failed card resolution throws before any other call, so cards and
                    // permissions are never requested for a card the service did not resolve.
                    GetAccountResponse accountResponse = _client.GetPlayerId(strCardNumber);
                    if (!TestErrors(ref guestInfo, accountResponse))
                        throw new FaultException("Player account error: " + String.Join(",", accountResponse.Errors.Select(t => t.ErrorMessage).ToArray()));

                    GetActiveCardsResponse cardsResponse = _client.GetPlayerActiveCards(accountResponse.PlayerId);
                    if (!TestErrors(ref guestInfo, cardsResponse))
                        throw new FaultException("Player cards response has errors and failed validation. " + String.Join(",", cardsResponse.Errors.Select(t => t.ErrorMessage).ToArray()));

                    if (cardsResponse.Cards != null && cardsResponse.Cards.Count > 0)
                        guestInfo.ActiveCardsList = cardsResponse.Cards.Select(t => t.CardNumber).ToList();

                    // This response is checked last, so a failure here comes after the card list
                    // has already been set on guestInfo. The catch then marks the whole result as
                    // failed.
                    GetPlayerPermissionResponse playerPermissions = _client.GetPlayerPermissions(accountResponse.PlayerId);
                    if (!TestErrors(ref guestInfo, playerPermissions))
                        throw new FaultException("Player permission response has errors and failed validation. " + String.Join(",", playerPermissions.Errors.Select(t => t.ErrorMessage).ToArray()));
                        
                    MapPlayerPermissions(ref guestInfo, playerPermissions);
                    // Cached only after all three responses passed their checks and mapping
                    // finished.
                    SingletonCacheInstance.ProviderCache.CacheCustomerDetails<GuestInfo>(strCardNumber, guestInfo);
                }
                else
                {
                    guestInfo = cacheGuestInfo;
                    cacheGuestInfo.LoadedFromCache = true;
                }
            }
            catch (Exception ex)
            {
                // As in the account variant, the catch's single message replaces whatever
                // TestErrors recorded.
                log.Error("[Provider.SolriDor] GetGuestInfoByCardNumber", ex);
                guestInfo.Success = false;
                guestInfo.Errors = new List<string> { ex.Message };
            }

            sw.Stop();
            strElapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
            sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds,
            sw.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.SolriDor] GetGuestInfoByCardNumber Time : " + strElapsedTime);
            // The section is INFO-CARD, so card and account lookups can be told apart in the
            // timing rows.
            LogServiceTiming( _sessionGroup, _module, "INFO-CARD", sw);
            return guestInfo;
        }

        /// <summary>
        /// Returns the points earned in a date range, filtered by areas and a game id. On a miss it
        /// calls the play query and the balance query, may nest a guest-info lookup, maps the play
        /// figures and caches the result. A failed balance check fails the whole call, even after
        /// the play figures came back.
        /// </summary>
        public GuestPoints GetGuestPlayByAccountNumber(bool includeGuestInfo, string strAccountNumber, DateTime dtStartDate, DateTime dtEndDate, List<string> lsAreas, Guid? gGameUID)
        {
            GuestPoints guestPlayInfo = new GuestPoints();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            string strElapsedTime = "";

            try
            {
                // Points are cached per account, areas, game id and date range, so calls that
                // differ only in the filters do not share an entry.
                string cacheKey = strAccountNumber + "-" + String.Join(",", lsAreas ?? new List<string>()) + "-" + gGameUID;
                // Example: account A1, areas X and Y and no game id give the key A1-X,Y-, because
                // a null Guid? concatenates as nothing. The date range is passed to the cache as
                // separate arguments.
                GuestPoints cacheGuestPlayInfo = SingletonCacheInstance.ProviderCache.GetCachedPointsEarned<GuestPoints>(cacheKey, dtStartDate, dtEndDate);
                if (cacheGuestPlayInfo == null)
                {
                    // Areas go as one comma-joined string, empty when the list is null or empty. A
                    // null game id or Guid.Empty goes as an empty PluginIdentifier, and any other
                    // id as the guid's standard hyphenated text.
                    GetPlayerPlayRequest getPlayerPlayRequest = new GetPlayerPlayRequest()
                    {
                        AcctNo = strAccountNumber,

                        AreaList = lsAreas != null && lsAreas.Count > 0 ? string.Join(",", lsAreas.ToArray()) : "",

                        Start = dtStartDate,
                        End = dtEndDate,
                        PluginIdentifier = gGameUID == null || gGameUID == Guid.Empty ? "" : gGameUID.ToString()
                    };

                    GetPlayerPlayResponse playInfoResults = _client.GetPlayerPlayInfo(getPlayerPlayRequest);
                    // The GuestPoints overload of TestErrors checks both responses, and each call
                    // resets Errors first, so only the latest check's messages remain.
                    if (!TestErrors(ref guestPlayInfo, playInfoResults))
                        throw new FaultException("Player play error: " + String.Join(",", playInfoResults.Errors.Select(t => t.ErrorMessage).ToArray()));

                    GetPointsBalanceResponse balanceResponse = _client.GetPointsBalances(strAccountNumber);
                    if (!TestErrors(ref guestPlayInfo, balanceResponse))
                        throw new FaultException("Player points balance response has errors and failed validation. " + String.Join(",", balanceResponse.Errors.Select(t => t.ErrorMessage).ToArray()));

                    // The nested lookup catches its own failures. A guest-info failure therefore
                    // shows only as Success false on GuestInfo, and the points are still returned
                    // and cached along with it.
                    if (includeGuestInfo)
                    {
                        guestPlayInfo.GuestInfo = GetGuestInfoByAccountNumber(strAccountNumber);
                    }

                    // Mapped after the nested lookup and before caching, so the cached object
                    // holds the points and, when requested, the guest details.
                    MapPlayerPlay(ref guestPlayInfo, playInfoResults);
                    // The cache key does not include includeGuestInfo. A later hit can therefore
                    // return an entry that was stored with or without GuestInfo, whatever the new
                    // caller asked for.
                    SingletonCacheInstance.ProviderCache.CachePointsEarned<GuestPoints>(cacheKey, dtStartDate, dtEndDate, guestPlayInfo);
                }
                else
                {
                    guestPlayInfo = cacheGuestPlayInfo;
                    cacheGuestPlayInfo.LoadedFromCache = true;
                }
            }
            catch (Exception ex)
            {
                // Logged at Error level; the DTO carries only the exception message.
                log.Error("[Provider.SolriDor] GetGuestPlayByAccountNumber", ex);
                guestPlayInfo.Success = false;
                guestPlayInfo.Errors = new List<string> { ex.Message };
            }

            sw.Stop();
            strElapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
            sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds,
            sw.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.SolriDor] GetGuestPlayByAccountNumber Time : " + strElapsedTime);
            LogServiceTiming( _sessionGroup, _module, "PLAY-ACCOUNT", sw);
            return guestPlayInfo;
        }

        /// <summary>
        /// Card variant of the play lookup. The card is resolved to a PlayerId first, and that id
        /// is sent as the account for both the play and balance queries. When guest details are
        /// requested, GetGuestInfoByCardNumber receives the card number and resolves it again under
        /// its own cache.
        /// </summary>
        public GuestPoints GetGuestPlayByCardNumber(bool includeGuestInfo, string strCardNumber, DateTime dtStartDate, DateTime dtEndDate, List<string> lsAreas, Guid? gGameUID)
        {
            GuestPoints guestPointsEarned = new GuestPoints();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            string strElapsedTime = "";
            try
            {
                // Keyed as in the account variant, marked as a card.
                string cacheKey = "card-" + strCardNumber + "-" + String.Join(",", lsAreas ?? new List<string>()) + "-" + gGameUID;
                // For card C9, null areas and no game id the key is card-C9--, and it is looked up
                // together with the date range.
                GuestPoints cacheGuestPointsEarned = SingletonCacheInstance.ProviderCache.GetCachedPointsEarned<GuestPoints>(cacheKey, dtStartDate, dtEndDate);
                if (cacheGuestPointsEarned == null)
                {
                    // If resolution fails, the throw happens before the play request is built, so
                    // AcctNo is never set from a failed response.
                    GetAccountResponse accountResponse = _client.GetPlayerId(strCardNumber);
                    if (!TestErrors(ref guestPointsEarned, accountResponse))
                        throw new FaultException("Player account error: " + String.Join(",", accountResponse.Errors.Select(t => t.ErrorMessage).ToArray()));

                    // Built with the same rules as in the account variant: comma-joined areas, and
                    // an empty PluginIdentifier for no game id or Guid.Empty.
                    GetPlayerPlayRequest getPlayerPlayRequest = new GetPlayerPlayRequest()
                    {
                        AcctNo = accountResponse.PlayerId,

                        AreaList = lsAreas != null && lsAreas.Count > 0 ? string.Join(",", lsAreas.ToArray()) : "",

                        Start = dtStartDate,
                        End = dtEndDate,
                        PluginIdentifier = gGameUID == null || gGameUID == Guid.Empty ? "" : gGameUID.ToString()
                    };

                    GetPlayerPlayResponse playInfoResults = _client.GetPlayerPlayInfo(getPlayerPlayRequest);
                    if (!TestErrors(ref guestPointsEarned, playInfoResults))
                        throw new FaultException("Player play error: " + String.Join(",", playInfoResults.Errors.Select(t => t.ErrorMessage).ToArray()));

                    GetPointsBalanceResponse balanceResponse = _client.GetPointsBalances(accountResponse.PlayerId);
                    if (!TestErrors(ref guestPointsEarned, balanceResponse))
                        throw new FaultException("Player points balance response has errors and failed validation. " + String.Join(",", balanceResponse.Errors.Select(t => t.ErrorMessage).ToArray()));

                    if (includeGuestInfo)
                    {
                        // Only reached after play and balance both passed their checks; the nested
                        // call's failure stays on GuestInfo.
                        guestPointsEarned.GuestInfo = GetGuestInfoByCardNumber(strCardNumber);
                    }

                    MapPlayerPlay(ref guestPointsEarned, playInfoResults);
                    // Cached under the card-prefixed key with the same date range used for the
                    // lookup.
                    SingletonCacheInstance.ProviderCache.CachePointsEarned<GuestPoints>(cacheKey, dtStartDate, dtEndDate, guestPointsEarned);
                }
                else
                {
                    guestPointsEarned = cacheGuestPointsEarned;
                    cacheGuestPointsEarned.LoadedFromCache = true;
                }
            }
            catch (Exception ex)
            {
                log.Error("[Provider.SolriDor] GetGuestPlayByCardNumber", ex);
                guestPointsEarned.Success = false;
                guestPointsEarned.Errors = new List<string> { ex.Message };
            }

            sw.Stop();
            strElapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
            sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds,
            sw.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.SolriDor] GetGuestPlayByCardNumber Time : " + strElapsedTime);
            // This variant's section is POINTS-CARD, while the account variant uses PLAY-ACCOUNT.
            LogServiceTiming( _sessionGroup, _module, "POINTS-CARD", sw);
            return guestPointsEarned;
        }

        /// <summary>
        /// Returns visit figures for an account in a date range, cached by account and range. The
        /// GuestVisits overload of TestErrors checks the response, and it is the only overload that
        /// knows PlayerVisitsResponse. SlotsVisits, TablesVisits and Visits are copied as they
        /// arrive, with no further mapping.
        /// </summary>
        public GuestVisits GetGuestVisitsByAccount(bool bIncludeGuestInfo, string strAccountNumber, DateTime dtStartDate, DateTime dtEndDate)
        {
            GuestVisits guestVisits = new GuestVisits();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            string strElapsedTime = "";

            try
            {
                GuestVisits cacheGuestVisits = SingletonCacheInstance.ProviderCache.GetCachedVisit<GuestVisits>(strAccountNumber, dtStartDate, dtEndDate);
                if (cacheGuestVisits == null)
                {
                    PlayerVisitRequest getPlayerVisitRequest = new PlayerVisitRequest()
                    {
                        AcctNo = strAccountNumber,
                        Start = dtStartDate,
                        End = dtEndDate
                    };

                    // A single service call brings all three visit figures.
                    PlayerVisitsResponse visitsResponse = _client.GetPlayerVisits(getPlayerVisitRequest);
                    if (!TestErrors(ref guestVisits, visitsResponse))
                        throw new FaultException("Visits errors : " + String.Join(",", visitsResponse.Errors.Select(t => t.ErrorMessage).ToArray()));

                    // As in the play lookups, the nested call records its own failure on GuestInfo
                    // without failing the visits.
                    if (bIncludeGuestInfo)
                    {
                        guestVisits.GuestInfo = GetGuestInfoByAccountNumber(strAccountNumber);
                    }

                    guestVisits.SlotsVisits = visitsResponse.SlotsVisits;
                    guestVisits.TablesVisits = visitsResponse.TablesVisits;
                    guestVisits.Visits = visitsResponse.Visits;

                    // The cache key has no include flag, so a hit returns the stored entry
                    // whatever bIncludeGuestInfo asks for.
                    SingletonCacheInstance.ProviderCache.CacheVisit<GuestVisits>(strAccountNumber, dtStartDate, dtEndDate, guestVisits);
                }
                else
                {
                    guestVisits = cacheGuestVisits;
                    cacheGuestVisits.LoadedFromCache = true;
                }
            }
            catch (Exception ex)
            {
                log.Error("[Provider.SolriDor] GetGuestVisitsByAccount", ex);
                guestVisits.Success = false;
                guestVisits.Errors = new List<string> { ex.Message };
            }
            sw.Stop();
            strElapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
            sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds,
            sw.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.SolriDor] GetGuestVisitsByAccount Time : " + strElapsedTime);
            LogServiceTiming( _sessionGroup, _module, "VISITS-ACCOUNT", sw);
            return guestVisits;
        }

        /// <summary>
        /// Returns the points balance for an account, cached by account number alone with no date
        /// range. On a miss MapPlayerBalance fills the BALANCE points type from LeisurePoints.
        /// </summary>
        public GuestBalanceDTO GetGuestBalancesByAccountNumber(bool includeGuestInfo, string strAccountNumber)
        {
            GuestBalanceDTO guestBalance = new GuestBalanceDTO();
            Stopwatch sw = new Stopwatch();
            sw.Start();

            try
            {
                GuestBalanceDTO cacheGuestBalance = SingletonCacheInstance.ProviderCache.GetCachedPointsBalance<GuestBalanceDTO>(strAccountNumber);
                if (cacheGuestBalance == null)
                {
                    // Failures on this call are caught below and logged at Debug level, not at
                    // Error as in the guest and play lookups.
                    GetPointsBalanceResponse balanceResponse = _client.GetPointsBalances(strAccountNumber);
                    if (!TestErrors(ref guestBalance, balanceResponse))
                        throw new FaultException("Points balance error: " + String.Join(",", balanceResponse.Errors.Select(t => t.ErrorMessage).ToArray()));

                    if (includeGuestInfo)
                    {
                        guestBalance.GuestInfo = GetGuestInfoByAccountNumber(strAccountNumber);
                    }
                    // Timing is taken only on a cache miss, here, so it covers the service call
                    // and any nested guest lookup but not mapping or caching. A hit or an
                    // exception records no timing row.
                    sw.Stop();
                    string strElapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                    sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds,
                    sw.Elapsed.Milliseconds / 10);
                    log.Debug("[Provider.SolriDor] GetGuestBalancesByAccountNumber Time : " + strElapsedTime);

                    LogServiceTiming( _sessionGroup, _module, "BALANCE-ACCOUNT", sw);

                    // Mapping runs after the timing and before caching, so the cached DTO already
                    // holds the points type list.
                    MapPlayerBalance(ref guestBalance, balanceResponse);
                    SingletonCacheInstance.ProviderCache.CachePointsBalance<GuestBalanceDTO>(strAccountNumber, guestBalance);
                }
                else
                {
                    // The cached object is flagged and returned without a service call.
                    guestBalance = cacheGuestBalance;
                    cacheGuestBalance.LoadedFromCache = true;
                }
            }
            catch (Exception ex)
            {
                log.Debug("[Provider.SolriDor] GetGuestBalancesByAccountNumber ", ex);
                guestBalance.Success = false;
                guestBalance.Errors = new List<string> { ex.Message };
            }
            return guestBalance;
        }

        /// <summary>
        /// Resolves the card to a PlayerId and delegates to the account method. The balance is then
        /// cached and timed under the player id, and its errors come back on the delegate's DTO.
        /// The card resolution itself is not cached or timed.
        /// </summary>
        public GuestBalanceDTO GetGuestBalancesByCardNumber(bool includeGuestInfo, string strCardNumber)
        {
            GuestBalanceDTO guestBalance = new GuestBalanceDTO();
            try
            {
                GetAccountResponse accountResponse = _client.GetPlayerId(strCardNumber);
                if (!TestErrors(ref guestBalance, accountResponse))
                    throw new FaultException("Player account error: " + String.Join(",", accountResponse.Errors.Select(t => t.ErrorMessage).ToArray()));

                // On success the delegate's DTO is returned; guestBalance is returned only when
                // resolution fails or throws.
                return GetGuestBalancesByAccountNumber(includeGuestInfo, accountResponse.PlayerId);
            }
            catch (Exception ex)
            {
                // Logged at Debug level, like the account variant.
                log.Debug("[Provider.SolriDor] GetGuestBalancesByCardNumber ", ex);
                guestBalance.Success = false;
                guestBalance.Errors = new List<string> { ex.Message };
            }
            return guestBalance;
        }

        /// <summary>
        /// Not offered by this provider. The exception is not caught here and reaches the caller.
        /// </summary>
        public object GetGuestSummaryByAccountNumber(string strAccountNumber)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not offered. GetProviderFeatures lists what this provider supports.
        /// </summary>
        public MachineJackpotResponseDTO GetMachineJackpots(string strBankSlot, int numberOfLines)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not offered; the exception reaches the caller.
        /// </summary>
        public RevenueCentersDTO GetRevenueCenters()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Card redemption is not offered. GetProviderFeatures reports CanPurchase as false.
        /// </summary>
        public Base DoPointsRedemptionByCard(string strPin, int iTerminalID, string strCardNumber, string strAccountNumber, string strRevenueCentreID, int pointsAmount, int numberOfEntries, string strComments)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Account redemption is not offered either.
        /// </summary>
        public Base DoPointsRedemptionByAccount(string strPin, int iTerminalID, string strAccountNumber, string strRevenueCentreID, int pointsAmount, int numberOfEntries, string strComments)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Player search is not offered by this provider.
        /// </summary>
        public SegmentationResultDTO GetPlayerSearch(SegmentationSearchDTO searchData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Payments are not offered, which matches CanPayout being false in GetProviderFeatures.
        /// </summary>
        public Base ProcessPayment(int paymentTxID, Models.System.Enumerations.Payments.PaymentDistributionType paymentDistributionType, Models.System.Enumerations.Payments.PaymentTypes paymentType, string strPin, int iTerminalID, string strIdentifier, double amount, string strComments)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns jackpot totals and details for a date range, without caching. It starts a new
        /// session group, so this call's timing row and every later row from this instance carry a
        /// new guid.
        /// </summary>
        public JackpotPayoutDTO GetJackpotPayouts(DateTime dtStart, DateTime dtEnd, int numberOfLines)
        {
            JackpotPayoutDTO jackpotPayout = new JackpotPayoutDTO();
            _sessionGroup = Guid.NewGuid();
            Stopwatch sw = new Stopwatch();
            sw.Start();

            try
            {
                GetJackpotPayoutRequest req = new GetJackpotPayoutRequest()
                {
                    Start = dtStart,
                    End = dtEnd,
                    NumberOfLines = numberOfLines
                };

                // NumberOfLines is passed through unchanged for the service to apply.
                GetJackpotPayoutResponse response = _client.GetJackpotPayouts(req);
                if (!TestErrors(ref jackpotPayout, response))
                    throw new FaultException("Jackpot Payout response has errors and failed validation. " + String.Join(",", response.Errors.Select(t => t.ErrorMessage).ToArray()));

                // Only reached when the check passed; MapJackpotPayout rebuilds the Jackpots list.
                MapJackpotPayout(ref jackpotPayout, response);
            }
            catch (Exception ex)
            {
                // As in the guest lookups, a failure is logged and returned on the DTO.
                log.Error("[Provider.SolriDor] Failed to get Jackpot Payouts", ex);
                jackpotPayout.Success = false;
                jackpotPayout.Errors = new List<string> { ex.Message };
            }

            // The stopwatch is still running here. Elapsed reads the time so far, which covers the
            // service call and mapping and, on failure, the catch too.
            string strElapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
            sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds,
            sw.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.SolriDor] GetJackpotPayouts Time : " + strElapsedTime);
            LogServiceTiming(  _sessionGroup, _module, "JACKPOT-PAYOUTS", sw);

            return jackpotPayout;
        }

        /// <summary>
        /// Returns the birth, signup and anniversary dates for an account. The SpecialDatesDTO
        /// overload of TestErrors both checks the response and copies its dates, so no separate Map
        /// step follows.
        /// </summary>
        public SpecialDatesDTO GetSpecialDates(string strAccountNumber)
        {
            SpecialDatesDTO specialDates = new SpecialDatesDTO();
            Stopwatch sw = new Stopwatch();
            sw.Start();

            try
            {
                // Keyed by account number alone, with no date range.
                SpecialDatesDTO cacheSpecialDates = SingletonCacheInstance.ProviderCache.GetCachedSpecialDates<SpecialDatesDTO>(strAccountNumber);
                if (cacheSpecialDates == null)
                {
                    PlayerSpecialDatesResponse datesResponse = _client.GetPlayerSpecialDates(strAccountNumber);
                    if (!TestErrors(ref specialDates, datesResponse))
                        throw new FaultException("Player special dates response has errors and failed validation. " + String.Join(",", datesResponse.Errors.Select(t => t.ErrorMessage).ToArray()));
                    
                    // The DTO filled by TestErrors is cached, since that overload sets the dates
                    // and anniversary on it; a failed one, such as for a null response, is not.
                    if (specialDates.Success)
                    {
                        SingletonCacheInstance.ProviderCache.CacheSpecialDates<SpecialDatesDTO>(strAccountNumber, specialDates);
                    }
                }
                else
                {
                    specialDates = cacheSpecialDates;
                    cacheSpecialDates.LoadedFromCache = true;
                }

                // The timing sits inside the try, so it is logged on hits and misses, but an
                // exception skips it.
                sw.Stop();

                string strElapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds,
                sw.Elapsed.Milliseconds / 10);
                log.Debug("[Provider.SolriDor] GetSpecialDates Time : " + strElapsedTime);

                LogServiceTiming( _sessionGroup, _module, "SPECIAL-DATES-ACCOUNT", sw);
            }
            catch (Exception ex)
            {
                // Logged at Debug level; the result carries the exception message.
                log.Debug("[Provider.SolriDor] GetSpecialDates ", ex);
                specialDates.Success = false;
                specialDates.Errors = new List<string> { ex.Message };
            }
            return specialDates;
        }

        /// <summary>
        /// Returns true when the service's TestConnection call comes back without an exception. It
        /// returns false for any exception, including the one from a null channel after a failed
        /// construction, and times the attempt under TestConnection.
        /// </summary>
        public bool TestConnection()
        {
            bool connectionTestResult = false;
            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                // This is the first real service call if nothing else has run, so an unreachable
                // host or a bad endpoint shows up here.
                _client.TestConnection();

                connectionTestResult = true;
            }
            catch (Exception ex)
            {
                log.Error("[Provider.SolriDor] TestConnection to provider failed.", ex);
                connectionTestResult = false;
            }

            sw.Stop();
            string strElapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}", sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds, sw.Elapsed.Milliseconds / 10);
            log.Debug("[Provider.SolriDor] TestConnection Time : " + strElapsedTime);
            LogServiceTiming( _sessionGroup, _module, "TestConnection", sw);

            return connectionTestResult;
        }

        /// <summary>
        /// Decides whether a player qualifies for a segment from slots points over the request's
        /// date range. Qualifies is set to true once the visit detail call returns. With
        /// UseSlotsPoints off, no test is made and the player qualifies.
        /// </summary>
        public QualifierSegmentationPlayerCheck_ResultDTO QualifierSegmentationPlayerCheck(string strAccountNumber, QualifierSegmentationPlayerCheckDTO segmentationRequest)
        {
            QualifierSegmentationPlayerCheck_ResultDTO checkResult = new QualifierSegmentationPlayerCheck_ResultDTO();


            Stopwatch sw = new Stopwatch();
            sw.Start();

            try
            {
                // The visit detail response is not checked for errors. A null Detail throws inside
                // the try, and the catch sets Qualifies back to false.
                var playerVisits = _client.GetPlayerVisitDetail(new PlayerVisitRequest()
                {
                    AcctNo = strAccountNumber,
                    Start = segmentationRequest.StartDate,
                    End = segmentationRequest.EndDate
                });

                checkResult.Qualifies = true;

                if (segmentationRequest.UseSlotsPoints)
                {
                    // Read only when the slots test is enabled, so a null Detail matters only in
                    // that case.
                    var slotsPoints = playerVisits.Detail.SlotsPoints;

                    // With a maximum set, slots must lie between Min and Max inclusive. Without
                    // one, slots must be at least Min. For example, with Min 100 and Max 500, 300
                    // qualifies and 600 does not, and with Min 100 and no Max, 600 qualifies. If
                    // Max is set and Min has no value, Min.Value throws and the catch marks the
                    // player as not qualifying. With neither set, the lifted comparison against a
                    // null Min is false, so the player does not qualify.
                    if (!((segmentationRequest.MaxSlotsPoints.HasValue && slotsPoints <= segmentationRequest.MaxSlotsPoints && slotsPoints >= segmentationRequest.MinSlotsPoints.Value) ||
                        (!segmentationRequest.MaxSlotsPoints.HasValue && slotsPoints >= segmentationRequest.MinSlotsPoints)))
                    {
                        checkResult.Qualifies = false;
                        // This early return skips the timing below, so a player who fails the
                        // check gets no timing row.
                        return checkResult;
                    }
                }

                // Timing is recorded only for players who qualify.
                sw.Stop();
                string strElapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}", sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds, sw.Elapsed.Milliseconds / 10);
                log.Debug("[Provider.SolriDor] QualifierSegmentationPlayerCheck Time : " + strElapsedTime);
                LogServiceTiming( _sessionGroup, _module, "QUALIFIER-SEGMENTATION-PLAYER-CHECK", sw);
            }
            catch (Exception ex)
            {
                // Exceptions here are logged at Debug level, and a player whose check failed does
                // not qualify.
                log.Debug("[Provider.SolriDor] QualifierSegmentationPlayerCheck ", ex);
                checkResult.Qualifies = false;
            }
            return checkResult;
        }

        /// <summary>
        /// Copies the player record onto guestInfo field by field, then looks up the local tier
        /// whose code matches CardTier ignoring case. A null Player or a null CardTier throws here,
        /// and the calling lookup's catch turns that into a failure.
        /// </summary>
        private void MapPlayerPermissions(ref GuestInfo guestInfo, GetPlayerPermissionResponse permissionResponse)
        {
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

            // A new DataService is made for the tier lookup and disposed when the block ends.
            using (DataService ds = new DataService(new DbContext()))
            {
                // Both sides are upper-cased, so tier codes match regardless of case.
                string strCardTier = guestInfo.CardTier.ToUpper();
                // FirstOrDefault gives null when no tier code matches, and that null is what is
                // passed to the mapper.
                guestInfo.Tier = AutoMapper.Mapper.Map<TierDTO>(ds.Tier.Find(s => s.Code.ToUpper() == strCardTier).FirstOrDefault());
            }
        }

        /// <summary>
        /// Sets the four point figures from the play response and builds PointsTypes from the local
        /// points-type rows SLOTS, TABLES, ADJUSTED, BONUS and TOTAL, matched by code ignoring
        /// case. A type is added only when its row exists, so the list keeps that order with the
        /// missing types left out. The IncludeBonusPointsInTotal setting decides whether adjusted
        /// and bonus points are added to the total.
        /// </summary>
        private void MapPlayerPlay(ref GuestPoints guestPoints, GetPlayerPlayResponse playResponse)
        {
            // Replaced on every call, so a reused DTO never keeps entries from an earlier mapping.
            guestPoints.PointsTypes = new List<PointsTypeDTO>();

            // The total starts as slots plus tables; adjusted and bonus points may be added below.
            guestPoints.TotalPoints = playResponse.SlotsPoints + playResponse.TablesPoints;
            guestPoints.TablesPoints = playResponse.TablesPoints;
            guestPoints.SlotsPoints = playResponse.SlotsPoints;
            guestPoints.BonusPoints = playResponse.BonusPoints;
            guestPoints.AdjustedPoints = playResponse.AdjustedPoints;

            using (DataService ds = new DataService(new DbContext()))
            {
                // Slots Loyalty Slot Play
                PointsType ptSlots = ds.PointsType.Find(m => m.Code.ToUpper() == "SLOTS").FirstOrDefault();
                if (ptSlots != null)
                {
                    PointsTypeDTO ptSlotsDTO = AutoMapper.Mapper.Map<PointsTypeDTO>(ptSlots);
                    ptSlotsDTO.Value = guestPoints.SlotsPoints;
                    guestPoints.PointsTypes.Add(ptSlotsDTO);
                }

                PointsType ptTables = ds.PointsType.Find(m => m.Code.ToUpper() == "TABLES").FirstOrDefault();
                if (ptTables != null)
                {
                    PointsTypeDTO ptTablesDTO = AutoMapper.Mapper.Map<PointsTypeDTO>(ptTables);
                    ptTablesDTO.Value = guestPoints.TablesPoints;
                    guestPoints.PointsTypes.Add(ptTablesDTO);
                }

                PointsType ptAdjusted = ds.PointsType.Find(m => m.Code.ToUpper() == "ADJUSTED").FirstOrDefault();
                if (ptAdjusted != null)
                {
                    PointsTypeDTO ptAdjustedDTO = AutoMapper.Mapper.Map<PointsTypeDTO>(ptAdjusted);
                    ptAdjustedDTO.Value = guestPoints.AdjustedPoints;
                    guestPoints.PointsTypes.Add(ptAdjustedDTO);

                    // With IncludeBonusPointsInTotal set to 1, adjusted points join the total, but
                    // only when the ADJUSTED row exists. For example, slots 100, tables 50,
                    // adjusted 10 and bonus 5 give 150 without the setting and 165 with it when
                    // both rows exist.
                    if (ConfigurationManager.AppSettings["IncludeBonusPointsInTotal"] == "1")
                    {
                        guestPoints.TotalPoints += playResponse.AdjustedPoints;
                    }
                }

                PointsType ptBonus = ds.PointsType.Find(m => m.Code.ToUpper() == "BONUS").FirstOrDefault();
                if (ptBonus != null)
                {
                    PointsTypeDTO ptBonusDTO = AutoMapper.Mapper.Map<PointsTypeDTO>(ptBonus);
                    ptBonusDTO.Value = guestPoints.BonusPoints;
                    guestPoints.PointsTypes.Add(ptBonusDTO);

                    // The same setting adds bonus points, again only when the BONUS row exists.
                    if (ConfigurationManager.AppSettings["IncludeBonusPointsInTotal"] == "1")
                    {
                        guestPoints.TotalPoints += playResponse.BonusPoints;
                    }
                }

                // TOTAL is read last, so its value includes any additions made above.
                PointsType ptTotalEarned = ds.PointsType.Find(m => m.Code.ToUpper() == "TOTAL").FirstOrDefault();
                if (ptTotalEarned != null)
                {
                    PointsTypeDTO ptTotalEarnedDTO = AutoMapper.Mapper.Map<PointsTypeDTO>(ptTotalEarned);
                    ptTotalEarnedDTO.Value = guestPoints.TotalPoints;
                    guestPoints.PointsTypes.Add(ptTotalEarnedDTO);
                }
            }
        }

        /// <summary>
        /// The balance DTO gets at most one points type, BALANCE, valued from LeisurePoints. With
        /// no such row the list stays empty.
        /// </summary>
        private void MapPlayerBalance(ref GuestBalanceDTO guestBalance, GetPointsBalanceResponse balance)
        {
            guestBalance.PointsTypes = new List<PointsTypeDTO>();

            using (DataService ds = new DataService(new DbContext()))
            {
                PointsType ptBalance = ds.PointsType.Find(m => m.Code.ToUpper() == "BALANCE").FirstOrDefault();
                if (ptBalance != null)
                {
                    PointsTypeDTO ptBalanceDTO = AutoMapper.Mapper.Map<PointsTypeDTO>(ptBalance);
                    ptBalanceDTO.Value = balance.LeisurePoints;
                    guestBalance.PointsTypes.Add(ptBalanceDTO);
                }
            }
        }

        /// <summary>
        /// Copies the five totals and rebuilds Jackpots as a new list with one JackpotDTO per
        /// detail, in the response's order.
        /// </summary>
        private void MapJackpotPayout(ref JackpotPayoutDTO jackpotPayout, GetJackpotPayoutResponse response)
        {
            jackpotPayout.CelebrationTotal = response.CelebrationTotal;
            jackpotPayout.ProgressiveTotal = response.ProgressiveTotal;
            jackpotPayout.MysteryTotal = response.MysteryTotal;
            jackpotPayout.JackpotTotal = response.JackpotTotal;
            jackpotPayout.MachineOutMovement = response.MachineOutMovement;
            jackpotPayout.Jackpots = new List<JackpotDTO>();

            // An empty detail list skips the loop and leaves Jackpots empty.
            if (response.Jackpots.Any())
            {
                foreach (JackpotDetail jackpotDetail in response. Jackpots)
                {
                    jackpotPayout.Jackpots.Add(new JackpotDTO()
                    {
                        Amount = jackpotDetail.Amount,
                        Description = jackpotDetail.Description,
                        HitDate = jackpotDetail.HitDate,
                        JPotType = jackpotDetail.JPotType,
                        SlotMachine = jackpotDetail.SlotMachine
                    });
                }
            }
        }

        /// <summary>
        /// Checks a service response of any type T and records a failure on guestInfo. It resets
        /// Errors, then compares the runtime type exactly against five response types, so a
        /// subclass does not match. For a match whose Success is false it sets Success false,
        /// copies the messages and returns false. Unlisted types, and listed ones that succeeded,
        /// return true without touching Success. A null response marks guestInfo failed with a
        /// fixed message.
        /// </summary>
        private bool TestErrors<T>(ref GuestInfo guestInfo, T objVal)
        {
            guestInfo.Errors = new List<string>();

            if (objVal == null)
            {
                log.Debug("[Provider.SolriDor] Failed to test errors in TestErrors<T> the object is null T");
                guestInfo.Success = false;
                guestInfo.Errors.Add("TestErrors<T> in ProviderImp is null");
                return true;
            }

            if (objVal.GetType() == typeof(GetAccountResponse))
            {
                GetAccountResponse response = objVal as GetAccountResponse;
                if (!response.Success)
                {
                    guestInfo.Success = false;
                    // In this branch the provider's Errors list is used directly.
                    guestInfo.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                    log.Debug("[Provider.SolriDor] Enquiry failed. " + string.Join(",", guestInfo.Errors.ToArray()));
                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPlayerPlayResponse))
            {
                GetPlayerPlayResponse response = objVal as GetPlayerPlayResponse;
                if (!response.Success)
                {
                    guestInfo.Success = false;
                    // When Errors is null, the empty list set at the start is kept and nothing is
                    // logged.
                    if (response.Errors != null)
                    {
                        guestInfo.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.SolriDor] Enquiry failed. " + string.Join(",", guestInfo.Errors.ToArray()));
                    }
                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPlayerPermissionResponse))
            {
                GetPlayerPermissionResponse response = objVal as GetPlayerPermissionResponse;
                if (!response.Success)
                {
                    guestInfo.Success = false;
                    if (response.Errors != null)
                    {
                        guestInfo.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.SolriDor] Enquiry failed. " + string.Join(",", guestInfo.Errors.ToArray()));
                    }
                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetActiveCardsResponse))
            {
                GetActiveCardsResponse response = objVal as GetActiveCardsResponse;
                if (!response.Success)
                {
                    guestInfo.Success = false;
                    if (response.Errors != null)
                    {
                        guestInfo.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.SolriDor] Enquiry failed. " + string.Join(",", guestInfo.Errors.ToArray()));
                    }
                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPointsBalanceResponse))
            {
                GetPointsBalanceResponse response = objVal as GetPointsBalanceResponse;
                if (!response.Success)
                {
                    guestInfo.Success = false;
                    if (response.Errors != null)
                    {
                        guestInfo.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.SolriDor] Enquiry failed. " + string.Join(",", guestInfo.Errors.ToArray()));
                    }
                    return false;
                }
            }

            // Reached for any success and for any type not listed above.
            return true;
        }

        /// <summary>
        /// Same rules as the GuestInfo overload, writing to guestPoints. The compiler picks it for
        /// the play lookups because their DTO is GuestPoints.
        /// </summary>
        private bool TestErrors<T>(ref GuestPoints guestPoints, T objVal)
        {
            // Resetting here means each check discards the messages from the previous one on the
            // same DTO.
            guestPoints.Errors = new List<string>();

            if (objVal == null)
            {
                log.Debug("[Provider.SolriDor] Failed to test errors in TestErrors<T> the object is null T");
                guestPoints.Success = false;
                guestPoints.Errors.Add("TestErrors<T> in ProviderImp is null");
                return true;
            }

            if (objVal.GetType() == typeof(GetAccountResponse))
            {
                GetAccountResponse response = objVal as GetAccountResponse;
                if (!response.Success)
                {
                    guestPoints.Success = false;
                    guestPoints.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                    log.Debug("[Provider.SolriDor] Enquiry failed. " + string.Join(",", guestPoints.Errors.ToArray()));
                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPlayerPlayResponse))
            {
                GetPlayerPlayResponse response = objVal as GetPlayerPlayResponse;
                if (!response.Success)
                {
                    guestPoints.Success = false;
                    if (response.Errors != null)
                    {
                        guestPoints.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.SolriDor] Enquiry failed. " + string.Join(",", guestPoints.Errors.ToArray()));
                    }
                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPlayerPermissionResponse))
            {
                GetPlayerPermissionResponse response = objVal as GetPlayerPermissionResponse;
                if (!response.Success)
                {
                    guestPoints.Success = false;
                    if (response.Errors != null)
                    {
                        guestPoints.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.SolriDor] Enquiry failed. " + string.Join(",", guestPoints.Errors.ToArray()));
                    }
                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetActiveCardsResponse))
            {
                GetActiveCardsResponse response = objVal as GetActiveCardsResponse;
                if (!response.Success)
                {
                    guestPoints.Success = false;
                    if (response.Errors != null)
                    {
                        guestPoints.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.SolriDor] Enquiry failed. " + string.Join(",", guestPoints.Errors.ToArray()));
                    }
                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPointsBalanceResponse))
            {
                GetPointsBalanceResponse response = objVal as GetPointsBalanceResponse;
                if (!response.Success)
                {
                    guestPoints.Success = false;
                    if (response.Errors != null)
                    {
                        guestPoints.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.SolriDor] Enquiry failed. " + string.Join(",", guestPoints.Errors.ToArray()));
                    }
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same rules again, writing to guestBalance. It is used by both balance lookups, including
        /// for the card's GetAccountResponse.
        /// </summary>
        private bool TestErrors<T>(ref GuestBalanceDTO guestBalance, T objVal)
        {
            guestBalance.Errors = new List<string>();

            if (objVal == null)
            {
                log.Debug("[Provider.SolriDor] Failed to test errors in TestErrors<T> the object is null T");
                guestBalance.Success = false;
                guestBalance.Errors.Add("TestErrors<T> in ProviderImp is null");
                return true;
            }

            if (objVal.GetType() == typeof(GetAccountResponse))
            {
                GetAccountResponse response = objVal as GetAccountResponse;
                if (!response.Success)
                {
                    guestBalance.Success = false;
                    guestBalance.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                    log.Debug("[Provider.SolriDor] Enquiry failed. " + string.Join(",", guestBalance.Errors.ToArray()));
                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPlayerPlayResponse))
            {
                GetPlayerPlayResponse response = objVal as GetPlayerPlayResponse;
                if (!response.Success)
                {
                    guestBalance.Success = false;
                    if (response.Errors != null)
                    {
                        guestBalance.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.SolriDor] Enquiry failed. " + string.Join(",", guestBalance.Errors.ToArray()));
                    }
                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPlayerPermissionResponse))
            {
                GetPlayerPermissionResponse response = objVal as GetPlayerPermissionResponse;
                if (!response.Success)
                {
                    guestBalance.Success = false;
                    if (response.Errors != null)
                    {
                        guestBalance.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.SolriDor] Enquiry failed. " + string.Join(",", guestBalance.Errors.ToArray()));
                    }
                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetActiveCardsResponse))
            {
                GetActiveCardsResponse response = objVal as GetActiveCardsResponse;
                if (!response.Success)
                {
                    guestBalance.Success = false;
                    if (response.Errors != null)
                    {
                        guestBalance.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.SolriDor] Enquiry failed. " + string.Join(",", guestBalance.Errors.ToArray()));
                    }
                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPointsBalanceResponse))
            {
                GetPointsBalanceResponse response = objVal as GetPointsBalanceResponse;
                if (!response.Success)
                {
                    guestBalance.Success = false;
                    if (response.Errors != null)
                    {
                        guestBalance.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.SolriDor] Enquiry failed. " + string.Join(",", guestBalance.Errors.ToArray()));
                    }
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks only PlayerSpecialDatesResponse. On success it also copies BirthDate and
        /// SignupDate and works out the anniversary, so it fills the DTO as well as checking it.
        /// Other types pass with only Errors reset.
        /// </summary>
        private bool TestErrors<T>(ref SpecialDatesDTO guestSpecialDates, T objVal)
        {
            guestSpecialDates.Errors = new List<string>();

            if (objVal == null)
            {
                log.Debug("[Provider.SolriDor] Failed to test errors in TestErrors<T> the object is null T");
                guestSpecialDates.Success = false;
                guestSpecialDates.Errors.Add("TestErrors<T> in ProviderImp is null");
                return true;
            }

            if (objVal.GetType() == typeof(PlayerSpecialDatesResponse))
            {
                PlayerSpecialDatesResponse response = objVal as PlayerSpecialDatesResponse;
                if (!response.Success)
                {
                    guestSpecialDates.Success = false;
                    guestSpecialDates.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                    log.Debug("[Provider.SolriDor] Enquiry failed. " + string.Join(",", guestSpecialDates.Errors.ToArray()));
                    return false;
                }

                // DateTime.Now is read once, so every branch uses the same local year.
                DateTime now = DateTime.Now;

                guestSpecialDates.BirthDate = response.BirthDate;
                guestSpecialDates.SignupDate = response.SignupDate;

                // A leap-day signup always maps to day 28 of the same month next year, whatever
                // the signup year. Otherwise a signup in the current year maps to the same month
                // and day next year. A signup from an earlier year maps to that month and day this
                // year, even if the day has already passed. With no signup date, AniversaryDate is
                // left unset.
                if (response.SignupDate.HasValue)
                {
                    if (DateTime.IsLeapYear(response.SignupDate.Value.Year) && response.SignupDate.Value.Month == 2 && response.SignupDate.Value.Day == 29)
                    {
                        guestSpecialDates.AniversaryDate = new DateTime(now.Year + 1, response.SignupDate.Value.Month, 28);
                    }
                    else
                    {
                        if (response.SignupDate.Value.Year == now.Year)
                        {
                            //this year has passed
                            guestSpecialDates.AniversaryDate = new DateTime(now.Year + 1, response.SignupDate.Value.Month, response.SignupDate.Value.Day);
                        }
                        else
                        {
                            guestSpecialDates.AniversaryDate = new DateTime(now.Year, response.SignupDate.Value.Month, response.SignupDate.Value.Day);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// This overload has the same rules as the GuestInfo one, but writes to GuestVisits, and
        /// also checks the visits response type.
        /// </summary>
        private bool TestErrors<T>(ref GuestVisits guestVisits, T objVal)
        {
            guestVisits.Errors = new List<string>();

            if (objVal == null)
            {
                log.Debug("[Provider.SolriDor] Failed to test errors in TestErrors<T> the object is null T");
                guestVisits.Success = false;
                guestVisits.Errors.Add("TestErrors<T> in ProviderImp is null");
                return true;
            }

            if (objVal.GetType() == typeof(GetAccountResponse))
            {
                GetAccountResponse response = objVal as GetAccountResponse;
                if (!response.Success)
                {
                    guestVisits.Success = false;
                    guestVisits.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                    log.Debug("[Provider.SolriDor] Enquiry failed. " + string.Join(",", guestVisits.Errors.ToArray()));
                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPlayerPlayResponse))
            {
                GetPlayerPlayResponse response = objVal as GetPlayerPlayResponse;
                if (!response.Success)
                {
                    guestVisits.Success = false;
                    if (response.Errors != null)
                    {
                        guestVisits.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.SolriDor] Enquiry failed. " + string.Join(",", guestVisits.Errors.ToArray()));
                    }
                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPlayerPermissionResponse))
            {
                GetPlayerPermissionResponse response = objVal as GetPlayerPermissionResponse;
                if (!response.Success)
                {
                    guestVisits.Success = false;
                    if (response.Errors != null)
                    {
                        guestVisits.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.SolriDor] Enquiry failed. " + string.Join(",", guestVisits.Errors.ToArray()));
                    }
                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetActiveCardsResponse))
            {
                GetActiveCardsResponse response = objVal as GetActiveCardsResponse;
                if (!response.Success)
                {
                    guestVisits.Success = false;
                    if (response.Errors != null)
                    {
                        guestVisits.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.SolriDor] Enquiry failed. " + string.Join(",", guestVisits.Errors.ToArray()));
                    }
                    return false;
                }
            }
            else if (objVal.GetType() == typeof(GetPointsBalanceResponse))
            {
                GetPointsBalanceResponse response = objVal as GetPointsBalanceResponse;
                if (!response.Success)
                {
                    guestVisits.Success = false;
                    if (response.Errors != null)
                    {
                        guestVisits.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.SolriDor] Enquiry failed. " + string.Join(",", guestVisits.Errors.ToArray()));
                    }
                    return false;
                }
            }
            else if (objVal.GetType() == typeof(PlayerVisitsResponse))
            {
                PlayerVisitsResponse response = objVal as PlayerVisitsResponse;
                if (!response.Success)
                {
                    guestVisits.Success = false;
                    if (response.Errors != null)
                    {
                        guestVisits.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                        log.Debug("[Provider.SolriDor] Enquiry failed. " + string.Join(",", guestVisits.Errors.ToArray()));
                    }
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Recognises only GetJackpotPayoutResponse; any other non-null type passes with Errors
        /// reset. Its log line is worded as a jackpot enquiry.
        /// </summary>
        private bool TestErrors<T>(ref JackpotPayoutDTO payout, T objVal)
        {
            payout.Errors = new List<string>();

            if (objVal == null)
            {
                log.Debug("[Provider.SolriDor] Failed to test errors in TestErrors<T> the object is null T");
                payout.Success = false;
                payout.Errors.Add("TestErrors<T> in ProviderImp is null");
                return true;
            }

            if (objVal.GetType() == typeof(GetJackpotPayoutResponse))
            {
                GetJackpotPayoutResponse response = objVal as GetJackpotPayoutResponse;
                if (!response.Success)
                {
                    payout.Success = false;
                    payout.Errors = response.Errors.Select(t => t.ErrorMessage).ToList();
                    log.Debug("[Provider.SolriDor] Jackpot Enquiry failed. " + string.Join(",", payout.Errors.ToArray()));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only resets Errors and handles a null response; any non-null response passes with
        /// Success unchanged.
        /// </summary>
        private bool TestErrors<T>(ref MachineJackpotResponseDTO payout, T objVal)
        {
            payout.Errors = new List<string>();

            if (objVal == null)
            {
                log.Debug("[Provider.SolriDor] Failed to test errors in TestErrors<T> the object is null T");
                payout.Success = false;
                payout.Errors.Add("TestErrors<T> in ProviderImp is null");
                return true;
            }
            return true;
        }

        /// <summary>
        /// Writes one timing row per call when the LogServiceTimingsToDatabase setting is 1, and
        /// does nothing for any other value or a missing setting. Any exception is logged and
        /// swallowed, so timing never changes a lookup's result.
        /// </summary>
        private void LogServiceTiming( Guid gSessionGroup, string module, string section, Stopwatch sw)
        {
            try
            {
                if (ConfigurationManager.AppSettings["LogServiceTimingsToDatabase"] == "1")
                {
                    // A new DataService is made for each row and disposed after the add.
                    using (DataService ds = new DataService(new DbContext()))
                    {
                        // Elapsed is stored as separate hours, minutes, seconds and milliseconds
                        // parts, with the current local time as the row's DateTime. Whole days are
                        // not stored.
                        ServiceTiming serviceTiming = new ServiceTiming()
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
                        ds.ServiceTiming.Add(serviceTiming, true);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("[Provider.SolriDor] Failed to LogServiceTiming", ex);
            }
        }


        /// <summary>
        /// Closes the channel factory and the channel made from it. The null check covers a
        /// constructor that failed before the factory was built.
        /// </summary>
        public void Dispose()
        {
            if (_myChannelFactory != null) _myChannelFactory.Close();
        }

        /// <summary>
        /// Fixed flags describing this provider. They are not read from the service or
        /// configuration, and the unsupported operations above correspond to the flags set to
        /// false.
        /// </summary>
        public ProviderFeatureDTO GetProviderFeatures()
        {
           return new ProviderFeatureDTO()
            {
                CanBalance = true,
                CanFree = true, 
                CanPayout = false,
                CanPointsEarn = true,
                CanPurchase = false,
                CanVisitEarn = true,            
                CanSegmentQualifiers = true
            };
        }
    }
}
