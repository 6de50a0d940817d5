/*
 * Dispatches guest lookups, play and visit history, jackpot queries, points redemptions, payments
 * and player searches to one of several provider-specific DataHeader classes. The class is chosen
 * by the ProviderType stored on the first Site row in the database. Initialised reads that row,
 * picks the primary or secondary address, and caches the site, type and address in static fields
 * that the routing methods read. Each routing method calls Initialised first and then switches on
 * the cached type. It builds a short-lived DataHeader with the cached address, forwards its
 * arguments unchanged, and disposes the header when the call returns or throws. ReInitialise
 * clears the cache and reloads it, while GetProviderFeatures skips the cache and asks
 * ProviderFactory for a provider instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DataAccess.Context;
using DataAccess.DataSource;

using Models.System;
using Models.System.DTO;
using Models.System.DTO.Provider;
using Models.System.Enumerations;
using Models.System.Enumerations.Payments;
using Provider.Interfaces;
using Provider.ACE;
using Provider.VALVIVEL;
using Provider.SolriDor;
using Provider.Local;

namespace Provider.Wrapper
{
    /// <summary>
    /// Routes each guest request to the player-tracking back end named by the site's ProviderType.
    /// Site, provider type and address are static, so every Wrapper instance in the process shares
    /// one configuration, and a change made through one instance is seen by all.
    /// </summary>
    public class Wrapper : IProviderHeader, IDisposable
    {
        /// <summary>
        /// Cached site row. Null means the next call to Initialised reads the database again.
        /// </summary>
        public static Site s_site;
        /// <summary>
        /// NonProvider means nothing is cached yet. Initialised reloads whenever this is
        /// NonProvider, even if a site is cached.
        /// </summary>
        public static ProviderType s_enProvider;

        #region properties

        /// <summary>
        /// Address passed to every DataHeader. It is either the site's primary or secondary
        /// address, chosen once per load by ActiveProviderAddress.
        /// </summary>
        public static string strProviderAddress;

        #endregion
        #region private methods

        /// <summary>
        /// Loads the site configuration on first use and caches it; later calls return at once. It
        /// returns true or throws; no path in this method returns false. If the stored site's
        /// ProviderType is itself NonProvider, the cache never counts as loaded, so the database is
        /// read on every call.
        /// </summary>
        private static bool Initialised()
        {
            // Trace of a first call: s_site starts null, so the loading branch below always runs
            // once and sets bResult only after caching. A second call finds both fields set, takes
            // the else branch and sets bResult there without touching the database.
            bool bResult = false;

            // Both fields are checked so that a half-cleared state (after ReInitialise, or after
            // an earlier load threw) always forces a full reload.
            if (s_enProvider == ProviderType.NonProvider ||
                s_site == null)
            {
                // The DataService and its context live only for this read; the Site entity is kept
                // afterwards in s_site.
                using (DataService ds = new DataService(new DbContext()))
                {
                    // Only the first site returned is used. With several rows, which one is picked
                    // depends on GetAll's ordering.
                    Site site = ds.Site.GetAll().FirstOrDefault();
                    // FirstOrDefault gives null only when GetAll yields no rows. One row or more
                    // always leads to the else branch, where the address checks decide whether the
                    // load succeeds.
                    if (site == null)
                    {
                        // An empty Site table stops every request with this exception, and nothing
                        // is cached, so the next request tries again.
                        throw new ArgumentNullException("[PROVIDER-WRAPPER] Failed to get active site from database");
                    }
                    else
                    {
                        // The primary address is required even when the secondary one is active. A
                        // site set to SECONDARY with an empty primary address still fails here.
                        if (string.IsNullOrEmpty(site.ProviderAddress))
                        {
                            // All three load failures throw ArgumentNullException and differ only
                            // in their text. The single-string constructor of that type treats its
                            // argument as the parameter name, so the text appears in ParamName and
                            // is added after the standard null-value wording in Message. A caller
                            // that only reads Message still sees it.
                            throw new ArgumentNullException("[PROVIDER-WRAPPER] Site provider address is null or empty");
                        }
                        else
                        {
                            // Any value other than PRIMARY selects the secondary address.
                            if (site.ActiveProviderAddress == ActiveProviderAddress.PRIMARY)
                            {
                                // strProviderAddress is written before s_enProvider and s_site.
                                // Nothing between here and their assignment can throw, so on this
                                // branch all three end up describing the same site row.
                                strProviderAddress = site.ProviderAddress;
                            }
                            else
                            {
                                // An empty secondary address throws before any static field is
                                // set, so an earlier cached configuration is never partly
                                // overwritten.
                                if (string.IsNullOrEmpty(site.SecondaryProviderAddress))
                                {
                                    // Example: ActiveProviderAddress is anything other than
                                    // PRIMARY, ProviderAddress is "A" and SecondaryProviderAddress
                                    // is empty. The primary check passes on "A", the PRIMARY test
                                    // fails and this throw fires. strProviderAddress is not
                                    // touched on this path, so it still holds whatever an earlier
                                    // successful load put there.
                                    throw new ArgumentNullException("[PROVIDER-WRAPPER] Site secondary provider address is null or empty");
                                }
                                else
                                {
                                    // Example: ProviderAddress "A", SecondaryProviderAddress "B",
                                    // ActiveProviderAddress not PRIMARY. The primary check passes
                                    // on "A", this branch runs, and every DataHeader built
                                    // afterwards receives "B". "A" is validated but never passed
                                    // to a header.
                                    strProviderAddress = site.SecondaryProviderAddress;
                                }
                            }
                        }

                        // The static fields are assigned only after an address has been chosen
                        // without error. A failed load therefore leaves s_enProvider and s_site as
                        // they were.
                        s_enProvider = site.ProviderType;
                        // From here on both fields are set, so later calls take the else branch
                        // without reading the database until ReInitialise clears them. The
                        // exception is a stored ProviderType of NonProvider: the field then reads
                        // NonProvider again and the next call reloads.
                        s_site = site;
                        // Set only after both static fields hold the new values.
                        bResult = true;
                    }
                }
            }
            else
            {
                // Fast path with no database access. The address, type and site from the last
                // successful load are used as they are, even if the Site row has since been
                // edited. Only ReInitialise, or a cleared field, makes such edits visible.
                bResult = true;
            }

            return bResult;
        }

        #endregion
        /// <summary>
        /// Forces the next load from the database, for example after the site's provider or active
        /// address changes. Because the state is static, this affects every Wrapper in the process.
        /// If the reload throws, the fields stay cleared and the next request retries the load.
        /// </summary>
        public void ReInitialise()
        {
            // Clearing either field alone would already force a reload, because Initialised tests
            // the two with OR. Clearing both keeps them in step if the reload that follows throws.
            s_site = null;
            // strProviderAddress is not cleared and keeps the old address. The routing methods
            // read it only after Initialised has succeeded, and every successful load writes a new
            // address first.
            s_enProvider = ProviderType.NonProvider;
            // The bool result is ignored; failure surfaces only as the exception thrown by
            // Initialised.
            Initialised();
        }
        #region public methods

        /// <summary>
        /// Every routed method below follows the same pattern: ensure configuration, pick the
        /// DataHeader for s_enProvider, build it with the cached address, make one call, and
        /// dispose it. No DataHeader outlives a single request. An unlisted provider type returns
        /// null rather than throwing.
        /// </summary>
        public GuestBalanceDTO GetGuestBalancesByAccountNumber(bool includeGuestInfo, string strAccountNumber)
        {
            GuestBalanceDTO result;

            // The try covers both the configuration load and the provider call. An exception from
            // either, such as an empty Site table or a failing back-end request, leaves through
            // the same catch.
            try
            {
                // Initialised runs on every request. After the first successful load it only
                // compares two static fields, so the repeated check costs no database round trip.
                if (!Initialised())
                {
                    // Leaving here skips the switch entirely, so no DataHeader is created or
                    // disposed.
                    return null;
                }

                // Each case must assign result or leave through return; otherwise the final return
                // does not compile.
                switch (s_enProvider)
                {
                    // Example: with s_enProvider equal to ProviderType.JalleMex and the primary
                    // address active, this case builds a JalleMex DataHeader with the primary
                    // address. It asks the header for the balances, stores the answer in result,
                    // and disposes the header before break.
                    case ProviderType.JalleMex:
                        // A new DataHeader per call picks up the address current at that moment,
                        // so a ReInitialise takes effect on the next request.
                        using (Provider.JalleMex.DataHeader dh = new Provider.JalleMex.DataHeader(strProviderAddress))
                        {
                            // If this call throws, the using block disposes dh before the
                            // exception reaches the catch below. The header is released on failure
                            // as well as on success.
                            result = dh.GetGuestBalancesByAccountNumber(includeGuestInfo, strAccountNumber);
                        }
                        // break leaves the switch with result already set. Execution then resumes
                        // after the try block, at the final return.
                        break;

                    // The five cases differ only in which namespace supplies the DataHeader; the
                    // arguments and the call are identical. A change to this method's signature
                    // must therefore be repeated in every case.
                    case ProviderType.ACE_CRM:
                        using (Provider.ACE.DataHeader dh = new Provider.ACE.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestBalancesByAccountNumber(includeGuestInfo, strAccountNumber);
                        }
                        break;
                    // Enum member names and namespace names do not always match:
                    // ProviderType.VALVIVELNorthWest uses the VALVIVEL namespace, and ACE_CRM uses
                    // the ACE namespace. Adding a provider means choosing both names explicitly.
                    case ProviderType.VALVIVELNorthWest:
                        using (Provider.VALVIVEL.DataHeader dh = new Provider.VALVIVEL.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestBalancesByAccountNumber(includeGuestInfo, strAccountNumber);
                        }
                        break;
                    case ProviderType.SolriDor:
                        using (Provider.SolriDor.DataHeader dh = new Provider.SolriDor.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestBalancesByAccountNumber(includeGuestInfo, strAccountNumber);
                        }
                        break;
                    // The Local header is also given strProviderAddress. A Local site must
                    // therefore still carry a non-empty primary address, or Initialised throws
                    // before this case is reached.
                    case ProviderType.Local:
                        using (Provider.Local.DataHeader dh = new Provider.Local.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestBalancesByAccountNumber(includeGuestInfo, strAccountNumber);
                        }
                        break;
                    // Any ProviderType without a case here, including NonProvider, gives the
                    // caller null, the same as a provider that found nothing.
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                // Rethrowing with "throw ex" restarts the exception's stack trace at this line.
                // The caller sees this method as the origin, not the DataHeader.
                throw ex;
            }

            // Reached only through a case that assigned result. A null returned from here came
            // from the DataHeader itself, not from the routing.
            return result;
        }

        /// <summary>
        /// Same routing as the account-number lookup, keyed by card number.
        /// </summary>
        public GuestBalanceDTO GetGuestBalancesByCardNumber(bool includeGuestInfo, string strCardNumber)
        {
            // Same routing as the account lookup. The DataHeader, not the wrapper, decides whether
            // strCardNumber is valid or known.
            GuestBalanceDTO result;

            try
            {
                if (!Initialised())
                {
                    return null;
                }

                switch (s_enProvider)
                {
                    case ProviderType.JalleMex:
                        using (Provider.JalleMex.DataHeader dh = new Provider.JalleMex.DataHeader(strProviderAddress))
                        {
                            // strCardNumber goes through as given. The wrapper does no trimming,
                            // no null check and no format check before the back end sees it.
                            result = dh.GetGuestBalancesByCardNumber(includeGuestInfo, strCardNumber);
                        }
                        break;

                    case ProviderType.ACE_CRM:
                        using (Provider.ACE.DataHeader dh = new Provider.ACE.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestBalancesByCardNumber(includeGuestInfo, strCardNumber);
                        }
                        break;
                    case ProviderType.VALVIVELNorthWest:
                        using (Provider.VALVIVEL.DataHeader dh = new Provider.VALVIVEL.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestBalancesByCardNumber(includeGuestInfo, strCardNumber);
                        }
                        break;
                    case ProviderType.SolriDor:
                        using (Provider.SolriDor.DataHeader dh = new Provider.SolriDor.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestBalancesByCardNumber(includeGuestInfo, strCardNumber);
                        }
                        break;
                    case ProviderType.Local:
                        using (Provider.Local.DataHeader dh = new Provider.Local.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestBalancesByCardNumber(includeGuestInfo, strCardNumber);
                        }
                        break;
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                // Nothing is logged or wrapped here. The caller receives the same exception object
                // and type that the load or the DataHeader raised.
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// Returns guest details only, without balances. The routing and the
        /// null-on-unknown-provider rule are the same as above.
        /// </summary>
        public GuestInfo GetGuestInfoByAccountNumber(string strAccountNumber)
        {
            // Only the account number is taken. Unlike the balance lookups there is no flag,
            // because the result is the guest record itself.
            GuestInfo result;

            try
            {
                if (!Initialised())
                {
                    return null;
                }

                switch (s_enProvider)
                {
                    case ProviderType.JalleMex:
                        using (Provider.JalleMex.DataHeader dh = new Provider.JalleMex.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestInfoByAccountNumber(strAccountNumber);
                        }
                        break;

                    case ProviderType.ACE_CRM:
                        using (Provider.ACE.DataHeader dh = new Provider.ACE.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestInfoByAccountNumber(strAccountNumber);
                        }
                        break;
                    case ProviderType.VALVIVELNorthWest:
                        using (Provider.VALVIVEL.DataHeader dh = new Provider.VALVIVEL.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestInfoByAccountNumber(strAccountNumber);
                        }
                        break;
                    case ProviderType.SolriDor:
                        using (Provider.SolriDor.DataHeader dh = new Provider.SolriDor.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestInfoByAccountNumber(strAccountNumber);
                        }
                        break;
                    case ProviderType.Local:
                        using (Provider.Local.DataHeader dh = new Provider.Local.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestInfoByAccountNumber(strAccountNumber);
                        }
                        break;
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// Card-number counterpart of GetGuestInfoByAccountNumber. It has the same five cases, the
        /// same null for an unlisted provider type, and the same rethrow of any load or provider
        /// exception.
        /// </summary>
        public GuestInfo GetGuestInfoByCardNumber(string strCardNumber)
        {
            GuestInfo result;

            try
            {
                if (!Initialised())
                {
                    return null;
                }

                // s_enProvider is read only after Initialised has returned, so the switch sees the
                // type of the cached or freshly loaded site.
                switch (s_enProvider)
                {
                    case ProviderType.JalleMex:
                        using (Provider.JalleMex.DataHeader dh = new Provider.JalleMex.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestInfoByCardNumber(strCardNumber);
                        }
                        break;

                    case ProviderType.ACE_CRM:
                        using (Provider.ACE.DataHeader dh = new Provider.ACE.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestInfoByCardNumber(strCardNumber);
                        }
                        break;
                    case ProviderType.VALVIVELNorthWest:
                        using (Provider.VALVIVEL.DataHeader dh = new Provider.VALVIVEL.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestInfoByCardNumber(strCardNumber);
                        }
                        break;
                    case ProviderType.SolriDor:
                        using (Provider.SolriDor.DataHeader dh = new Provider.SolriDor.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestInfoByCardNumber(strCardNumber);
                        }
                        break;
                    case ProviderType.Local:
                        using (Provider.Local.DataHeader dh = new Provider.Local.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestInfoByCardNumber(strCardNumber);
                        }
                        break;
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;

        }

        /// <summary>
        /// The dates, areas list and optional game id are passed through unchanged. Any check of
        /// range order, an empty area list or a null game id is left to the chosen DataHeader.
        /// </summary>
        public GuestPoints GetGuestPlayByAccountNumber(bool bIncludeGuestInfo, string strAccountNumber, DateTime dtStartDate, DateTime dtEndDate, List<string> lsAreas = null, Guid? gGameUID = null)
        {
            GuestPoints result;

            try
            {
                if (!Initialised())
                {
                    return null;
                }

                switch (s_enProvider)
                {
                    case ProviderType.JalleMex:
                        using (Provider.JalleMex.DataHeader dh = new Provider.JalleMex.DataHeader(strProviderAddress))
                        {
                            // lsAreas and gGameUID may arrive null, either from their defaults or
                            // from the caller. They are passed on as null, not replaced with an
                            // empty list or Guid.Empty.
                            result = dh.GetGuestPlayByAccountNumber(bIncludeGuestInfo, strAccountNumber, dtStartDate, dtEndDate, lsAreas, gGameUID);
                        }
                        break;

                    case ProviderType.ACE_CRM:
                        using (Provider.ACE.DataHeader dh = new Provider.ACE.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestPlayByAccountNumber(bIncludeGuestInfo, strAccountNumber, dtStartDate, dtEndDate, lsAreas, gGameUID);
                        }
                        break;
                    case ProviderType.VALVIVELNorthWest:
                        using (Provider.VALVIVEL.DataHeader dh = new Provider.VALVIVEL.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestPlayByAccountNumber(bIncludeGuestInfo, strAccountNumber, dtStartDate, dtEndDate, lsAreas, gGameUID);
                        }
                        break;
                    case ProviderType.SolriDor:
                        using (Provider.SolriDor.DataHeader dh = new Provider.SolriDor.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestPlayByAccountNumber(bIncludeGuestInfo, strAccountNumber, dtStartDate, dtEndDate, lsAreas, gGameUID);
                        }
                        break;
                    case ProviderType.Local:
                        using (Provider.Local.DataHeader dh = new Provider.Local.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestPlayByAccountNumber(bIncludeGuestInfo, strAccountNumber, dtStartDate, dtEndDate, lsAreas, gGameUID);
                        }
                        break;
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                // Any exception passes through this catch unchanged, including one thrown while a
                // header is being disposed at the end of its using block.
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// Unlike the account-number form, lsAreas and gGameUID have no default values here.
        /// Callers must supply both, even if only as null; the forwarding is otherwise identical.
        /// </summary>
        public GuestPoints GetGuestPlayByCardNumber(bool bIncludeGuestInfo, string strCardNumber, DateTime dtStartDate, DateTime dtEndDate, List<string> lsAreas, Guid? gGameUID)
        {
            GuestPoints result;

            try
            {
                if (!Initialised())
                {
                    return null;
                }

                switch (s_enProvider)
                {
                    case ProviderType.JalleMex:
                        using (Provider.JalleMex.DataHeader dh = new Provider.JalleMex.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestPlayByCardNumber(bIncludeGuestInfo, strCardNumber, dtStartDate, dtEndDate, lsAreas, gGameUID);
                        }
                        break;

                    case ProviderType.ACE_CRM:
                        using (Provider.ACE.DataHeader dh = new Provider.ACE.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestPlayByCardNumber(bIncludeGuestInfo, strCardNumber, dtStartDate, dtEndDate, lsAreas, gGameUID);
                        }
                        break;
                    case ProviderType.VALVIVELNorthWest:
                        using (Provider.VALVIVEL.DataHeader dh = new Provider.VALVIVEL.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestPlayByCardNumber(bIncludeGuestInfo, strCardNumber, dtStartDate, dtEndDate, lsAreas, gGameUID);
                        }
                        break;
                    case ProviderType.SolriDor:
                        using (Provider.SolriDor.DataHeader dh = new Provider.SolriDor.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestPlayByCardNumber(bIncludeGuestInfo, strCardNumber, dtStartDate, dtEndDate, lsAreas, gGameUID);
                        }
                        break;
                    case ProviderType.Local:
                        using (Provider.Local.DataHeader dh = new Provider.Local.DataHeader(strProviderAddress))
                        {
                            // Example: on a Local site, a call with start and end dates one week
                            // apart and a null area list reaches the Local DataHeader with exactly
                            // those values. Any filtering by area or game happens in that header.
                            result = dh.GetGuestPlayByCardNumber(bIncludeGuestInfo, strCardNumber, dtStartDate, dtEndDate, lsAreas, gGameUID);
                        }
                        break;
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// Typed as object because the summary shape is whatever the chosen DataHeader returns.
        /// Callers must inspect or cast the result themselves.
        /// </summary>
        public object GetGuestSummaryByAccountNumber(string strAccountNumber)
        {
            // Declared as object so that any provider's return value can be stored without a cast.
            // The wrapper never inspects it.
            object result;

            try
            {
                if (!Initialised())
                {
                    return null;
                }

                switch (s_enProvider)
                {
                    case ProviderType.JalleMex:
                        using (Provider.JalleMex.DataHeader dh = new Provider.JalleMex.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestSummaryByAccountNumber(strAccountNumber);
                        }
                        break;

                    case ProviderType.ACE_CRM:
                        using (Provider.ACE.DataHeader dh = new Provider.ACE.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestSummaryByAccountNumber(strAccountNumber);
                        }
                        break;
                    case ProviderType.VALVIVELNorthWest:
                        using (Provider.VALVIVEL.DataHeader dh = new Provider.VALVIVEL.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestSummaryByAccountNumber(strAccountNumber);
                        }
                        break;
                    case ProviderType.SolriDor:
                        using (Provider.SolriDor.DataHeader dh = new Provider.SolriDor.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestSummaryByAccountNumber(strAccountNumber);
                        }
                        break;
                    case ProviderType.Local:
                        using (Provider.Local.DataHeader dh = new Provider.Local.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestSummaryByAccountNumber(strAccountNumber);
                        }
                        break;
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;

        }

        /// <summary>
        /// The date range is passed through unchecked; each back end decides how to treat a start
        /// date after the end date.
        /// </summary>
        public GuestVisits GetGuestVisitsByAccount(bool bIncludeGuestInfo, string strAccountNumber, DateTime dtStartDate, DateTime dtEndDate)
        {
            // Visits take the same start and end dates as play history but no area or game filter.
            GuestVisits result;

            try
            {
                if (!Initialised())
                {
                    return null;
                }

                switch (s_enProvider)
                {
                    case ProviderType.JalleMex:
                        using (Provider.JalleMex.DataHeader dh = new Provider.JalleMex.DataHeader(strProviderAddress))
                        {
                            // bIncludeGuestInfo is forwarded as is. Whether guest details come
                            // back with the visits depends on the back end.
                            result = dh.GetGuestVisitsByAccount(bIncludeGuestInfo, strAccountNumber, dtStartDate, dtEndDate);
                        }
                        break;

                    case ProviderType.ACE_CRM:
                        using (Provider.ACE.DataHeader dh = new Provider.ACE.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestVisitsByAccount(bIncludeGuestInfo, strAccountNumber, dtStartDate, dtEndDate);
                        }
                        break;
                    case ProviderType.VALVIVELNorthWest:
                        using (Provider.VALVIVEL.DataHeader dh = new Provider.VALVIVEL.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestVisitsByAccount(bIncludeGuestInfo, strAccountNumber, dtStartDate, dtEndDate);
                        }
                        break;
                    case ProviderType.SolriDor:
                        using (Provider.SolriDor.DataHeader dh = new Provider.SolriDor.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestVisitsByAccount(bIncludeGuestInfo, strAccountNumber, dtStartDate, dtEndDate);
                        }
                        break;
                    case ProviderType.Local:
                        using (Provider.Local.DataHeader dh = new Provider.Local.DataHeader(strProviderAddress))
                        {
                            result = dh.GetGuestVisitsByAccount(bIncludeGuestInfo, strAccountNumber, dtStartDate, dtEndDate);
                        }
                        break;
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// numberOfLines is forwarded as given. Zero or negative values are not rejected here.
        /// </summary>
        public JackpotPayoutDTO GetJackpotPayouts(DateTime dtStart, DateTime dtEnd, int numberOfLines)
        {
            // No account or card is passed. Only the date range and the line count reach the
            // DataHeader.
            JackpotPayoutDTO result;

            try
            {
                if (!Initialised())
                {
                    return null;
                }

                switch (s_enProvider)
                {
                    case ProviderType.JalleMex:
                        using (Provider.JalleMex.DataHeader dh = new Provider.JalleMex.DataHeader(strProviderAddress))
                        {
                            // Example: dtStart and dtEnd on the same day with numberOfLines 10
                            // reach the JalleMex header exactly so. How many entries come back is
                            // that header's decision.
                            result = dh.GetJackpotPayouts(dtStart, dtEnd, numberOfLines);
                        }
                        break;

                    case ProviderType.ACE_CRM:
                        using (Provider.ACE.DataHeader dh = new Provider.ACE.DataHeader(strProviderAddress))
                        {
                            result = dh.GetJackpotPayouts(dtStart, dtEnd, numberOfLines);
                        }
                        break;
                    case ProviderType.VALVIVELNorthWest:
                        using (Provider.VALVIVEL.DataHeader dh = new Provider.VALVIVEL.DataHeader(strProviderAddress))
                        {
                            result = dh.GetJackpotPayouts(dtStart, dtEnd, numberOfLines);
                        }
                        break;
                    case ProviderType.SolriDor:
                        using (Provider.SolriDor.DataHeader dh = new Provider.SolriDor.DataHeader(strProviderAddress))
                        {
                            result = dh.GetJackpotPayouts(dtStart, dtEnd, numberOfLines);
                        }
                        break;
                    case ProviderType.Local:
                        using (Provider.Local.DataHeader dh = new Provider.Local.DataHeader(strProviderAddress))
                        {
                            result = dh.GetJackpotPayouts(dtStart, dtEnd, numberOfLines);
                        }
                        break;
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// Looks up special dates for one account through the configured provider. Like the other
        /// lookups, it returns null for an unlisted provider type and rethrows any failure.
        /// </summary>
        public SpecialDatesDTO GetSpecialDates(string strAccountNumber)
        {
            SpecialDatesDTO result;

            try
            {
                if (!Initialised())
                {
                    return null;
                }

                switch (s_enProvider)
                {
                    case ProviderType.JalleMex:
                        using (Provider.JalleMex.DataHeader dh = new Provider.JalleMex.DataHeader(strProviderAddress))
                        {
                            result = dh.GetSpecialDates(strAccountNumber);
                        }
                        break;

                    case ProviderType.ACE_CRM:
                        using (Provider.ACE.DataHeader dh = new Provider.ACE.DataHeader(strProviderAddress))
                        {
                            result = dh.GetSpecialDates(strAccountNumber);
                        }
                        break;
                    case ProviderType.VALVIVELNorthWest:
                        using (Provider.VALVIVEL.DataHeader dh = new Provider.VALVIVEL.DataHeader(strProviderAddress))
                        {
                            result = dh.GetSpecialDates(strAccountNumber);
                        }
                        break;
                    case ProviderType.SolriDor:
                        using (Provider.SolriDor.DataHeader dh = new Provider.SolriDor.DataHeader(strProviderAddress))
                        {
                            result = dh.GetSpecialDates(strAccountNumber);
                        }
                        break;
                    case ProviderType.Local:
                        using (Provider.Local.DataHeader dh = new Provider.Local.DataHeader(strProviderAddress))
                        {
                            result = dh.GetSpecialDates(strAccountNumber);
                        }
                        break;
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// Returns false, rather than null, for an unknown provider type. An exception from
        /// Initialised or the DataHeader is rethrown, not turned into false, so callers must catch
        /// it to tell "unreachable" from "not configured".
        /// </summary>
        public bool TestConnection()
        {
            // Starts false, so the early return reports no connection without a separate literal.
            bool bRes = false;

            try
            {
                if (!Initialised())
                {
                    // bRes is still false at this point.
                    return bRes;
                }

                switch (s_enProvider)
                {
                    case ProviderType.JalleMex:
                        using (Provider.JalleMex.DataHeader dh = new Provider.JalleMex.DataHeader(strProviderAddress))
                        {
                            // A false from the back end and the false from the default case reach
                            // the caller identically. Only an exception marks a failed load or a
                            // failed call.
                            bRes = dh.TestConnection();
                        }
                        break;

                    case ProviderType.ACE_CRM:
                        using (Provider.ACE.DataHeader dh = new Provider.ACE.DataHeader(strProviderAddress))
                        {
                            bRes = dh.TestConnection();
                        }
                        break;
                    case ProviderType.VALVIVELNorthWest:
                        using (Provider.VALVIVEL.DataHeader dh = new Provider.VALVIVEL.DataHeader(strProviderAddress))
                        {
                            bRes = dh.TestConnection();
                        }
                        break;
                    case ProviderType.SolriDor:
                        using (Provider.SolriDor.DataHeader dh = new Provider.SolriDor.DataHeader(strProviderAddress))
                        {
                            bRes = dh.TestConnection();
                        }
                        break;
                    case ProviderType.Local:
                        using (Provider.Local.DataHeader dh = new Provider.Local.DataHeader(strProviderAddress))
                        {
                            bRes = dh.TestConnection();
                        }
                        break;
                    default:
                        return false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // Holds the answer of exactly one DataHeader. The wrapper never tries the other stored
            // address or another provider when this is false.
            return bRes;
        }
        /// <summary>
        /// The bank/slot string and line count are forwarded unchanged to the selected back end.
        /// </summary>
        public MachineJackpotResponseDTO GetMachineJackpots(string strBankSlot, int numberOfLines)
        {
            MachineJackpotResponseDTO result;

            try
            {
                if (!Initialised())
                {
                    return null;
                }

                switch (s_enProvider)
                {
                    case ProviderType.JalleMex:
                        using (Provider.JalleMex.DataHeader dh = new Provider.JalleMex.DataHeader(strProviderAddress))
                        {
                            result = dh.GetMachineJackpots(strBankSlot, numberOfLines);
                        }
                        break;

                    case ProviderType.ACE_CRM:
                        using (Provider.ACE.DataHeader dh = new Provider.ACE.DataHeader(strProviderAddress))
                        {
                            result = dh.GetMachineJackpots(strBankSlot, numberOfLines);
                        }
                        break;
                    case ProviderType.VALVIVELNorthWest:
                        using (Provider.VALVIVEL.DataHeader dh = new Provider.VALVIVEL.DataHeader(strProviderAddress))
                        {
                            result = dh.GetMachineJackpots(strBankSlot, numberOfLines);
                        }
                        break;
                    case ProviderType.SolriDor:
                        using (Provider.SolriDor.DataHeader dh = new Provider.SolriDor.DataHeader(strProviderAddress))
                        {
                            result = dh.GetMachineJackpots(strBankSlot, numberOfLines);
                        }
                        break;
                    case ProviderType.Local:
                        using (Provider.Local.DataHeader dh = new Provider.Local.DataHeader(strProviderAddress))
                        {
                            result = dh.GetMachineJackpots(strBankSlot, numberOfLines);
                        }
                        break;
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// Takes no arguments, so the result depends only on the configured provider and its
        /// address. Each call still builds a fresh DataHeader and queries it again; nothing is
        /// cached here.
        /// </summary>
        public RevenueCentersDTO GetRevenueCenters()
        {
            RevenueCentersDTO result;

            try
            {
                if (!Initialised())
                {
                    return null;
                }

                switch (s_enProvider)
                {
                    case ProviderType.JalleMex:
                        using (Provider.JalleMex.DataHeader dh = new Provider.JalleMex.DataHeader(strProviderAddress))
                        {
                            result = dh.GetRevenueCenters();
                        }
                        break;

                    case ProviderType.ACE_CRM:
                        using (Provider.ACE.DataHeader dh = new Provider.ACE.DataHeader(strProviderAddress))
                        {
                            result = dh.GetRevenueCenters();
                        }
                        break;
                    case ProviderType.VALVIVELNorthWest:
                        using (Provider.VALVIVEL.DataHeader dh = new Provider.VALVIVEL.DataHeader(strProviderAddress))
                        {
                            result = dh.GetRevenueCenters();
                        }
                        break;
                    case ProviderType.SolriDor:
                        using (Provider.SolriDor.DataHeader dh = new Provider.SolriDor.DataHeader(strProviderAddress))
                        {
                            result = dh.GetRevenueCenters();
                        }
                        break;
                    case ProviderType.Local:
                        using (Provider.Local.DataHeader dh = new Provider.Local.DataHeader(strProviderAddress))
                        {
                            result = dh.GetRevenueCenters();
                        }
                        break;
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// A card-based redemption still passes the account number too. Both identifiers go to the
        /// back end, which decides how to use them. Points and entry counts are not checked for
        /// zero or negative values here.
        /// </summary>
        public Base DoPointsRedemptionByCard(string strPin, int iTerminalID, string strCardNumber, string strAccountNumber, string strRevenueCentreID, int pointsAmount, int numberOfEntries, string strComments)
        {
            // Every argument, including strPin, is forwarded to the chosen back end without being
            // stored, logged or changed in the wrapper.
            Base result;

            try
            {
                if (!Initialised())
                {
                    return null;
                }

                switch (s_enProvider)
                {
                    case ProviderType.JalleMex:
                        using (Provider.JalleMex.DataHeader dh = new Provider.JalleMex.DataHeader(strProviderAddress))
                        {
                            // Example: pointsAmount 500 and numberOfEntries 1 on a JalleMex site
                            // reach that header exactly so. The wrapper runs no balance check of
                            // its own before the redemption is attempted.
                            result = dh.DoPointsRedemptionByCard(strPin, iTerminalID, strCardNumber, strAccountNumber, strRevenueCentreID, pointsAmount, numberOfEntries, strComments);
                        }
                        break;

                    case ProviderType.ACE_CRM:
                        using (Provider.ACE.DataHeader dh = new Provider.ACE.DataHeader(strProviderAddress))
                        {
                            result = dh.DoPointsRedemptionByCard(strPin, iTerminalID, strCardNumber, strAccountNumber, strRevenueCentreID, pointsAmount, numberOfEntries, strComments);
                        }
                        break;
                    case ProviderType.VALVIVELNorthWest:
                        using (Provider.VALVIVEL.DataHeader dh = new Provider.VALVIVEL.DataHeader(strProviderAddress))
                        {
                            result = dh.DoPointsRedemptionByCard(strPin, iTerminalID, strCardNumber, strAccountNumber, strRevenueCentreID, pointsAmount, numberOfEntries, strComments);
                        }
                        break;
                    case ProviderType.SolriDor:
                        using (Provider.SolriDor.DataHeader dh = new Provider.SolriDor.DataHeader(strProviderAddress))
                        {
                            result = dh.DoPointsRedemptionByCard(strPin, iTerminalID, strCardNumber, strAccountNumber, strRevenueCentreID, pointsAmount, numberOfEntries, strComments);
                        }
                        break;
                    case ProviderType.Local:
                        using (Provider.Local.DataHeader dh = new Provider.Local.DataHeader(strProviderAddress))
                        {
                            result = dh.DoPointsRedemptionByCard(strPin, iTerminalID, strCardNumber, strAccountNumber, strRevenueCentreID, pointsAmount, numberOfEntries, strComments);
                        }
                        break;
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                // No retry happens here. If the redemption call throws, the exception goes to the
                // caller and the wrapper neither repeats nor undoes the request.
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// Account-only form of the redemption; the arguments have the same meaning as in the card
        /// form, minus the card number.
        /// </summary>
        public Base DoPointsRedemptionByAccount(string strPin, int iTerminalID, string strAccountNumber, string strRevenueCentreID, int pointsAmount, int numberOfEntries, string strComments)
        {
            // The Base returned by the DataHeader is passed back as is. The wrapper does not
            // inspect it to decide whether the redemption went through.
            Base result;

            try
            {
                if (!Initialised())
                {
                    return null;
                }

                switch (s_enProvider)
                {
                    case ProviderType.JalleMex:
                        using (Provider.JalleMex.DataHeader dh = new Provider.JalleMex.DataHeader(strProviderAddress))
                        {
                            result = dh.DoPointsRedemptionByAccount(strPin, iTerminalID, strAccountNumber, strRevenueCentreID, pointsAmount, numberOfEntries, strComments);
                        }
                        break;

                    case ProviderType.ACE_CRM:
                        using (Provider.ACE.DataHeader dh = new Provider.ACE.DataHeader(strProviderAddress))
                        {
                            result = dh.DoPointsRedemptionByAccount(strPin, iTerminalID, strAccountNumber, strRevenueCentreID, pointsAmount, numberOfEntries, strComments);
                        }
                        break;
                    case ProviderType.VALVIVELNorthWest:
                        using (Provider.VALVIVEL.DataHeader dh = new Provider.VALVIVEL.DataHeader(strProviderAddress))
                        {
                            result = dh.DoPointsRedemptionByAccount(strPin, iTerminalID, strAccountNumber, strRevenueCentreID, pointsAmount, numberOfEntries, strComments);
                        }
                        break;
                    case ProviderType.SolriDor:
                        using (Provider.SolriDor.DataHeader dh = new Provider.SolriDor.DataHeader(strProviderAddress))
                        {
                            result = dh.DoPointsRedemptionByAccount(strPin, iTerminalID, strAccountNumber, strRevenueCentreID, pointsAmount, numberOfEntries, strComments);
                        }
                        break;
                    case ProviderType.Local:
                        using (Provider.Local.DataHeader dh = new Provider.Local.DataHeader(strProviderAddress))
                        {
                            result = dh.DoPointsRedemptionByAccount(strPin, iTerminalID, strAccountNumber, strRevenueCentreID, pointsAmount, numberOfEntries, strComments);
                        }
                        break;
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// The wrapper holds no per-instance resources: DataHeaders are disposed inside each call,
        /// and the configuration is static and survives disposal.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// This method and those below have no try/catch, so exceptions reach the caller with their
        /// original stack trace. Returning from inside each using block still disposes the
        /// DataHeader before the value leaves the method.
        /// </summary>
        public SegmentationResultDTO GetPlayerSearch(SegmentationSearchDTO searchData)
        {
            // searchData is not checked for null here; it goes to the header exactly as received.
            if (!Initialised())
            {
                return null;
            }

            switch (s_enProvider)
            {
                case ProviderType.JalleMex:
                    using (var dh = new Provider.JalleMex.DataHeader(strProviderAddress))
                    {
                        // The value is returned straight from the DataHeader. No local variable or
                        // break is needed, because return leaves both the switch and the method.
                        return dh.GetPlayerSearch(searchData);
                    }

                case ProviderType.ACE_CRM:
                    using (var dh = new Provider.ACE.DataHeader(strProviderAddress))
                    {
                        return dh.GetPlayerSearch(searchData);
                    }

                case ProviderType.VALVIVELNorthWest:
                    using (var dh = new Provider.VALVIVEL.DataHeader(strProviderAddress))
                    {
                        return dh.GetPlayerSearch(searchData);
                    }

                case ProviderType.SolriDor:
                    using (var dh = new Provider.SolriDor.DataHeader(strProviderAddress))
                    {
                        return dh.GetPlayerSearch(searchData);
                    }

                case ProviderType.Local:
                    using (var dh = new Provider.Local.DataHeader(strProviderAddress))
                    {
                        return dh.GetPlayerSearch(searchData);
                    }

                default:
                    // Reached for NonProvider and for any other type without a case. No DataHeader
                    // is created on this path.
                    return null;
            }
        }

        /// <summary>
        /// Only JalleMex, ACE_CRM, VALVIVELNorthWest, SolriDor and Local are routed. Any
        /// other type returns null without contacting a back end.
        /// </summary>
        public Base ProcessPayment(int paymentTxID, PaymentDistributionType paymentDistributionType, PaymentTypes paymentType, string strPin, int iTerminalID, string strIdentifier, double amount, string strComments)
        {
            // Initialised runs before any payment argument is used. A missing Site row or address
            // therefore fails the payment before any back end is contacted.
            if (!Initialised())
            {
                return null;
            }

            switch (s_enProvider)
            {
                case ProviderType.JalleMex:
                    using (Provider.JalleMex.DataHeader dh = new Provider.JalleMex.DataHeader(strProviderAddress))
                    {
                        // amount is a double and is forwarded as is; any rounding or currency
                        // handling happens in the DataHeader.
                        return dh.ProcessPayment(paymentTxID, paymentDistributionType, paymentType, strPin, iTerminalID, strIdentifier, amount, strComments);
                    }

                // paymentTxID, the distribution type and the payment type go through unchanged,
                // and each DataHeader interprets them on its own.
                case ProviderType.ACE_CRM:
                    using (Provider.ACE.DataHeader dh = new Provider.ACE.DataHeader(strProviderAddress))
                    {
                        return dh.ProcessPayment(paymentTxID, paymentDistributionType, paymentType, strPin, iTerminalID, strIdentifier, amount, strComments);
                    }

                case ProviderType.VALVIVELNorthWest:
                    using (Provider.VALVIVEL.DataHeader dh = new Provider.VALVIVEL.DataHeader(strProviderAddress))
                    {
                        return dh.ProcessPayment(paymentTxID, paymentDistributionType, paymentType, strPin, iTerminalID, strIdentifier, amount, strComments);
                    }

                case ProviderType.SolriDor:
                    using (Provider.SolriDor.DataHeader dh = new Provider.SolriDor.DataHeader(strProviderAddress))
                    {
                        return dh.ProcessPayment(paymentTxID, paymentDistributionType, paymentType, strPin, iTerminalID, strIdentifier, amount, strComments);
                    }

                case ProviderType.Local:
                    using (Provider.Local.DataHeader dh = new Provider.Local.DataHeader(strProviderAddress))
                    {
                        // The Local header receives the same eight arguments as the remote ones;
                        // the wrapper has no separate local payment path.
                        return dh.ProcessPayment(paymentTxID, paymentDistributionType, paymentType, strPin, iTerminalID, strIdentifier, amount, strComments);
                    }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Routed to JalleMex, ACE_CRM, VALVIVELNorthWest and SolriDor; Local and any other type
        /// return null.
        /// </summary>
        public QualifierSegmentationPlayerCheck_ResultDTO QualifierSegmentationPlayerCheck(string strAccountNumber, QualifierSegmentationPlayerCheckDTO segmentationRequest)
        {
            // strAccountNumber and segmentationRequest are passed separately. The wrapper does not
            // check that they refer to the same guest.
            if (!Initialised())
            {
                return null;
            }

            switch (s_enProvider)
            {
                case ProviderType.JalleMex:
                    using (var dh = new Provider.JalleMex.DataHeader(strProviderAddress))
                    {
                        return dh.QualifierSegmentationPlayerCheck(strAccountNumber, segmentationRequest);
                    }

                case ProviderType.ACE_CRM:
                    using (var dh = new Provider.ACE.DataHeader(strProviderAddress))
                    {
                        return dh.QualifierSegmentationPlayerCheck(strAccountNumber, segmentationRequest);
                    }

                case ProviderType.VALVIVELNorthWest:
                    using (var dh = new Provider.VALVIVEL.DataHeader(strProviderAddress))
                    {
                        return dh.QualifierSegmentationPlayerCheck(strAccountNumber, segmentationRequest);
                    }

                case ProviderType.SolriDor:
                    using (var dh = new Provider.SolriDor.DataHeader(strProviderAddress))
                    {
                        return dh.QualifierSegmentationPlayerCheck(strAccountNumber, segmentationRequest);
                    }
                default:
                    // A caller on a Local site cannot tell this null from a back end that returned
                    // null, because both reach the caller the same way.
                    return null;
            }
        }
        #endregion

        /// <summary>
        /// Does not call Initialised and does not read s_enProvider or strProviderAddress. The
        /// provider comes from ProviderFactory, so this works even before the site configuration
        /// has been loaded.
        /// </summary>
        public ProviderFeatureDTO GetProviderFeatures()
        {
            // A new ProviderFactory is made on every call. No factory or provider instance is kept
            // on the wrapper or in the static fields.
            IProviderHeader server = new ProviderFactory().GetProvider();
            // server is used for this single call only. Its feature DTO is handed back without any
            // change by the wrapper.
            return server.GetProviderFeatures();
        }
    }
}
