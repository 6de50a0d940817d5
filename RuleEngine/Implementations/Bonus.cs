/*
 * Works out how many bonus entries a guest may still receive on one promotion item, and how many
 * have been issued, redeemed and cancelled. There are three kinds of bonus: a weekday time window,
 * entries contributed by other items in the same promotion, and a recurring calendar day. Each
 * public method checks the item's configuration and gets the guest's entry header IDs from the
 * entry helper. It then pulls entry detail records of the matching detail type, turns them into
 * totals with the totals helper, and fills a QCriteriaItemDTO whose available count is the
 * entitlement minus net issued entries, clamped at zero. Promotion configuration and special days
 * are read through DataService, while the SqlConnection runs direct Dapper queries. Every public
 * method is bracketed by the private timing helpers, which share one stopwatch field and write to
 * the timings logger.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using Dapper;
using DataAccess.DataSource;
using log4net;
using Models.System;
using Models.System.DTO.Engine;
using Models.System.DTO.Provider;
using Models.System.Enumerations;
using RuleEngine.Interfaces;

// ReSharper disable once CheckNamespace
namespace RuleEngine.Implementations
{
    /// <summary>
    /// Works out scheduled, contributing and special-day bonus entries for one guest on one
    /// promotion item. Each result reports the entitlement together with the issued, redeemed,
    /// cancelled and available counts.
    /// </summary>
    public class Bonus : IBonus
    {
        /// <summary>
        /// Receives the validation messages from the three public methods. Each message starts with
        /// a bracketed tag naming the bonus kind and ends with the promotion item ID, so log lines
        /// can be grouped by path and item.
        /// </summary>
        private static readonly ILog pLog = LogManager.GetLogger("rule-engine");
        private static readonly ILog vLog = LogManager.GetLogger("verbose");
        /// <summary>
        /// Written to only by Stop_DebugSectionTimings, at Debug level, so timing lines appear only
        /// when this logger is configured to emit Debug output.
        /// </summary>
        private static readonly ILog tLog = LogManager.GetLogger("timings");
        /// <summary>
        /// Turns a list of entry detail records into issued, redeemed and cancelled counts through
        /// TotalIssued. It is set only in the constructor.
        /// </summary>
        private ITotal totalsImp;
        /// <summary>
        /// Supplies the guest's entry header IDs for an item, entry detail records filtered by
        /// detail type, and the source-item entry counts used by the contributing path. It is set
        /// only in the constructor.
        /// </summary>
        private IEntry entryImp;

        #region private vars

        /// <summary>
        /// Used for debug section timings
        /// </summary>
        private Stopwatch _sectionStopWatch;

        #endregion
        
        /// <summary>
        /// Each instance creates its own total and entry helpers.
        /// </summary>
        public Bonus()
        {
            // Both helpers must be assigned before any public method runs, because every one of
            // those methods calls entryImp, and totalsImp when there are entries, without a null
            // check.
            totalsImp = new Total();
            entryImp = new Entry();
        }

        /// <summary>
        /// Returns the scheduled bonus for today's weekday and time window, or null when validation
        /// fails or no detail applies. It reads the clock once, so every detail is judged against
        /// the same moment.
        /// </summary>
        public QCriteriaItemDTO DetermineScheduledBonus(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo)
        {
            // The timer starts before any validation, so the logged time also covers requests that
            // end at the first check.
            Start_DebugSectionTimings();
            // Null is the "no scheduled bonus" result. It stays null unless some detail is enabled
            // for today and passes the window-or-entries test further down.
            QCriteriaItemDTO criteriaItem = null;

            #region basic validation

            // Each failed check returns null and stops the timer first, so every exit path logs
            // its timing.
            if (promotionItem.PromotionItemDetails == null)
            {
                // A null list and an empty list produce the same Error message, so the log cannot
                // tell the two apart.
                pLog.Error("[SCHEDULED-BONUS-CRITERIA] There is no detail attached to this promotion item: " + promotionItem.ID);
                Stop_DebugSectionTimings("DetermineScheduledBonus");
                return criteriaItem;
            }

            // This check must come before the UseBonus test, which reads element 0 and would throw
            // on an empty list.
            if (promotionItem.PromotionItemDetails.Count == 0)
            {
                pLog.Error("[SCHEDULED-BONUS-CRITERIA] There is no detail attached to this promotion item: " + promotionItem.ID);
                Stop_DebugSectionTimings("DetermineScheduledBonus");
                return criteriaItem;
            }

            // Only the first detail's UseBonus flag is consulted.
            if (!promotionItem.PromotionItemDetails[0].UseBonus)
            {
                // A disabled bonus is logged at Info, while the missing-data cases around it are
                // logged at Error.
                pLog.Info("[SCHEDULED-BONUS-CRITERIA] This promotion item is not set to use bonus: " + promotionItem.ID);
                Stop_DebugSectionTimings("DetermineScheduledBonus");
                return criteriaItem;
            }

            // Null and empty header lists are rejected separately, and both must be rejected
            // before element 0 is read below.
            if (promotionItem.ScheduledBonusCriteriaHeaders == null)
            {
                pLog.Error("[SCHEDULED-BONUS-CRITERIA] This promotion item is set to use bonus, but there are no ScheduledBonusCriteriaHeaders: " + promotionItem.ID);
                Stop_DebugSectionTimings("DetermineScheduledBonus");

                return criteriaItem;
            }

            // With no headers there is nothing to evaluate, so the method ends here with a null
            // result.
            if (promotionItem.ScheduledBonusCriteriaHeaders.Count == 0)
            {
                pLog.Error("[SCHEDULED-BONUS-CRITERIA] This promotion item is set to use bonus, but there are no ScheduledBonusCriteriaHeaders: " + promotionItem.ID);
                Stop_DebugSectionTimings("DetermineScheduledBonus");

                return criteriaItem;
            }


            // Only the first scheduled header's details are evaluated. Any further headers are
            // ignored.
            if (promotionItem.ScheduledBonusCriteriaHeaders[0].ScheduledBonusCriteriaDetails == null)
            {
                // The details list is checked for null before its Count is read on the next check,
                // and both checks come before the loop walks it.
                pLog.Error("[SCHEDULED-BONUS-CRITERIA] This promotion item is set to use bonus, but there are no ScheduledBonusCriteriaDetails: " + promotionItem.ID);
                Stop_DebugSectionTimings("DetermineScheduledBonus");
                return criteriaItem;
            }

            // An empty details list would leave the loop with nothing to do. Returning here just
            // logs the configuration error and ends the method with a null result.
            if (promotionItem.ScheduledBonusCriteriaHeaders[0].ScheduledBonusCriteriaDetails.Count == 0)
            {
                pLog.Error("[SCHEDULED-BONUS-CRITERIA] This promotion item is set to use bonus, but there are no ScheduledBonusCriteriaDetails: " + promotionItem.ID);
                Stop_DebugSectionTimings("DetermineScheduledBonus");
                return criteriaItem;
            }

            #endregion

            // The header ID list is fetched once, before the loop, and shared by every detail. It
            // is requested even when no detail turns out to be enabled for today.
            List<int> entryHeaderIdList = entryImp.GetEntryHeaderIDList(dapperCon, guestInfo, promotionItem.ID);

            // The local server time is used, so the windows and special days follow the server's
            // clock and time zone.
            var currentDate = DateTime.Now;
            // Chooses which switch case runs for every detail in the loop below.
            var dayOfTheWeek = currentDate.DayOfWeek;
            // The "dddd" format gives the full weekday name in the current culture, for example
            // "Monday" under an English culture. It is used only in the DisplayName text.
            var dayOfTheWeekName = currentDate.ToString("dddd");

            // Every matching detail overwrites criteriaItem, so when several details match today
            // only the last one in list order is returned.
            foreach (ScheduledBonusCriteriaDetail scbDetail in promotionItem.ScheduledBonusCriteriaHeaders[0].ScheduledBonusCriteriaDetails)
            {
                // Only the case for the current day runs. Each detail's flag for that day decides
                // whether the detail takes part.
                switch (dayOfTheWeek)
                {
                    // This case carries the detailed comments. The other six cases repeat the same
                    // steps and differ only in which weekday flag they read.
                    case DayOfWeek.Monday:
                        #region Monday

                        // A detail with Monday turned off is skipped entirely and leaves any
                        // earlier criteriaItem in place.
                        if (scbDetail.Monday)
                        {
                            // Only the hour and minute of StartTime are used and its date part is
                            // ignored. For example, a stored StartTime of 09:15 on any date
                            // becomes 09:15:00 today.
                            var startHours = scbDetail.StartTime.Hour;
                            var startMinutes = scbDetail.StartTime.Minute;

                            // The window is anchored to today's date. The seconds are forced to 0,
                            // so a window ending at 17:30 closes at 17:30:00.
                            DateTime bonusStartDate = new DateTime(currentDate.Year, currentDate.Month, currentDate.Day, startHours, startMinutes, 0);

                            // EndTime is handled the same way. For example, 09:15 to 11:45
                            // produces a window from 09:15:00 to 11:45:00 on today's date.
                            var endHours = scbDetail.EndTime.Hour;
                            var endMinutes = scbDetail.EndTime.Minute;
                            // If the end time is earlier than the start time, the window test
                            // below can never pass. An item can then only be produced if entries
                            // already fall within the range.
                            DateTime bonusEndDate = new DateTime(currentDate.Year, currentDate.Month, currentDate.Day, endHours, endMinutes, 0);

                            // These defaults matter when no query is made: the window test below
                            // then sees an empty list, and the DTO sees zero totals.
                            List<EntryDetailTx> entries = new List<EntryDetailTx>();
                            TotalsDDF totals = new TotalsDDF();
                            
                            // With no entry headers for this guest, totals stay at zero. An item
                            // can still be produced if now is inside the window, showing the full
                            // EntryCount as available.
                            if (entryHeaderIdList.Count > 0)
                            {
                                // A null result from this call is tolerated. Both the totals check
                                // and the window test treat null like an empty list, so the totals
                                // stay at zero.
                                entries = entryImp.GetEntryDetailRecordsScheduledBonus(dapperCon,
                                            EntryDetailType.Scheduled,
                                            entryHeaderIdList,
                                            bonusStartDate,
                                            bonusEndDate);

                                if (entries != null && entries.Count > 0)
                                {
                                    // Totals come only from the entries found inside this detail's
                                    // window, so entries issued under another window that day are
                                    // not counted here.
                                    totals = totalsImp.TotalIssued(db, dapperCon, entries, promotionItem, guestInfo);
                                }
                            }


                            // An item is produced when now falls inside today's window, or when
                            // entries were already issued inside that window even though it has
                            // now closed. Without the second test a guest would lose sight of
                            // entries issued earlier today once the window ends.
                            if (currentDate >= bonusStartDate && currentDate <= bonusEndDate || entries != null && entries.Count > 0)
                            {
                                // A fresh DTO is built on each match, so nothing carries over from
                                // an earlier detail that also matched.
                                criteriaItem = new QCriteriaItemDTO();
                                // CriteriaID holds the detail's ID, not the header's, so it
                                // identifies the specific time window that produced the item.
                                criteriaItem.CriteriaID = scbDetail.ID;
                                // Group and Tier are both set to false for this bonus, just as
                                // they are for the contributing and special-day results.
                                criteriaItem.Group = false;
                                criteriaItem.Tier = false;
                                // Cancelled entries are not counted as issued. For example, 7
                                // issued with 2 cancelled reports 5.
                                criteriaItem.TotalIssued = totals.TotalIssued - totals.TotalCancelled;

                                // Total is the configured entitlement for the window, shown
                                // without any adjustment.
                                criteriaItem.Total = scbDetail.EntryCount;
                                // The label combines a fixed prefix with the culture-formatted
                                // weekday name read before the loop.
                                criteriaItem.DisplayName = "SCHEDULED BONUS: " + dayOfTheWeekName;
                                // Entitlement minus net issued. For example, EntryCount 10, issued
                                // 7 and cancelled 2 gives 5 available. With 12 issued and none
                                // cancelled it gives -2, which the next check raises to 0.
                                criteriaItem.TotalAvailable = scbDetail.EntryCount - totals.TotalIssued + totals.TotalCancelled;
                                // Redeemed and cancelled counts are copied unchanged from the
                                // totals. Unlike TotalIssued, they are not netted against
                                // anything.
                                criteriaItem.TotalRedeemed = totals.TotalRedeemed;
                                criteriaItem.TotalCancelled = totals.TotalCancelled;
                                
                                // Clamping keeps the reported availability from going negative
                                // when more entries were issued than the detail allows.
                                if (criteriaItem.TotalAvailable < 0) { criteriaItem.TotalAvailable = 0; }
                            }
                        }
                        // Leaves the switch for this detail. The foreach then moves on, and a
                        // later enabled detail may replace criteriaItem.
                        break;
                    #endregion
                    // Same steps as Monday, gated by the detail's Tuesday flag.
                    case DayOfWeek.Tuesday:
                        #region Tuesday

                        // With Tuesday turned off, this detail adds nothing on a Tuesday.
                        if (scbDetail.Tuesday)
                        {
                            var startHours = scbDetail.StartTime.Hour;
                            var startMinutes = scbDetail.StartTime.Minute;

                            // As on Monday, the window is anchored to today's date, with seconds
                            // set to zero.
                            DateTime bonusStartDate = new DateTime(currentDate.Year, currentDate.Month, currentDate.Day, startHours, startMinutes, 0);

                            var endHours = scbDetail.EndTime.Hour;
                            var endMinutes = scbDetail.EndTime.Minute;
                            DateTime bonusEndDate = new DateTime(currentDate.Year, currentDate.Month, currentDate.Day, endHours, endMinutes, 0);

                            List<EntryDetailTx> entries = new List<EntryDetailTx>();
                            TotalsDDF totals = new TotalsDDF();

                            // No query is made when the guest has no entry headers for this item.
                            if (entryHeaderIdList.Count > 0)
                            {
                                entries = entryImp.GetEntryDetailRecordsScheduledBonus(dapperCon,
                                            EntryDetailType.Scheduled,
                                            entryHeaderIdList,
                                            bonusStartDate,
                                            bonusEndDate);

                                if (entries != null && entries.Count > 0)
                                {
                                    totals = totalsImp.TotalIssued(db, dapperCon, entries, promotionItem, guestInfo);
                                }
                            }


                            // For example, a 14:00–16:00 window checked at 17:05 still yields an
                            // item if the query returned two entries. With no entries it yields
                            // nothing.
                            if (currentDate >= bonusStartDate && currentDate <= bonusEndDate || entries != null && entries.Count > 0)
                            {
                                criteriaItem = new QCriteriaItemDTO();
                                criteriaItem.CriteriaID = scbDetail.ID;
                                criteriaItem.Group = false;
                                criteriaItem.Tier = false;
                                criteriaItem.TotalIssued = totals.TotalIssued - totals.TotalCancelled;

                                criteriaItem.Total = scbDetail.EntryCount;
                                criteriaItem.DisplayName = "SCHEDULED BONUS: " + dayOfTheWeekName;
                                // With EntryCount 4, 4 issued and 1 cancelled, this gives 1
                                // available.
                                criteriaItem.TotalAvailable = scbDetail.EntryCount - totals.TotalIssued + totals.TotalCancelled;
                                criteriaItem.TotalRedeemed = totals.TotalRedeemed;
                                criteriaItem.TotalCancelled = totals.TotalCancelled;

                                if (criteriaItem.TotalAvailable < 0) { criteriaItem.TotalAvailable = 0; }
                            }
                        }
                        break;
                    #endregion
                    // Same steps as Monday, gated by the detail's Wednesday flag.
                    case DayOfWeek.Wednesday:
                        #region Wednesday

                        // With Wednesday turned off, this detail adds nothing on a Wednesday.
                        if (scbDetail.Wednesday)
                        {
                            var startHours = scbDetail.StartTime.Hour;
                            var startMinutes = scbDetail.StartTime.Minute;

                            DateTime bonusStartDate = new DateTime(currentDate.Year, currentDate.Month, currentDate.Day, startHours, startMinutes, 0);

                            var endHours = scbDetail.EndTime.Hour;
                            var endMinutes = scbDetail.EndTime.Minute;
                            DateTime bonusEndDate = new DateTime(currentDate.Year, currentDate.Month, currentDate.Day, endHours, endMinutes, 0);

                            List<EntryDetailTx> entries = new List<EntryDetailTx>();
                            TotalsDDF totals = new TotalsDDF();

                            if (entryHeaderIdList.Count > 0)
                            {
                                entries = entryImp.GetEntryDetailRecordsScheduledBonus(dapperCon,
                                            EntryDetailType.Scheduled,
                                            entryHeaderIdList,
                                            bonusStartDate,
                                            bonusEndDate);

                                if (entries != null && entries.Count > 0)
                                {
                                    totals = totalsImp.TotalIssued(db, dapperCon, entries, promotionItem, guestInfo);
                                }
                            }


                            // Checked at 10:30 against a 10:00–12:00 window, this passes on the
                            // time test alone, even with no entries.
                            if (currentDate >= bonusStartDate && currentDate <= bonusEndDate || entries != null && entries.Count > 0)
                            {
                                criteriaItem = new QCriteriaItemDTO();
                                criteriaItem.CriteriaID = scbDetail.ID;
                                criteriaItem.Group = false;
                                criteriaItem.Tier = false;
                                criteriaItem.TotalIssued = totals.TotalIssued - totals.TotalCancelled;

                                criteriaItem.Total = scbDetail.EntryCount;
                                criteriaItem.DisplayName = "SCHEDULED BONUS: " + dayOfTheWeekName;
                                // With EntryCount 2 and nothing issued, this gives 2 available, so
                                // the full entitlement shows.
                                criteriaItem.TotalAvailable = scbDetail.EntryCount - totals.TotalIssued + totals.TotalCancelled;
                                criteriaItem.TotalRedeemed = totals.TotalRedeemed;
                                criteriaItem.TotalCancelled = totals.TotalCancelled;

                                if (criteriaItem.TotalAvailable < 0) { criteriaItem.TotalAvailable = 0; }
                            }
                        }
                        break;
                    #endregion
                    // Same steps as Monday, gated by the detail's Thursday flag.
                    case DayOfWeek.Thursday:
                        #region Thursday

                        // With Thursday turned off, this detail adds nothing on a Thursday.
                        if (scbDetail.Thursday)
                        {
                            var startHours = scbDetail.StartTime.Hour;
                            var startMinutes = scbDetail.StartTime.Minute;

                            DateTime bonusStartDate = new DateTime(currentDate.Year, currentDate.Month, currentDate.Day, startHours, startMinutes, 0);

                            var endHours = scbDetail.EndTime.Hour;
                            var endMinutes = scbDetail.EndTime.Minute;
                            DateTime bonusEndDate = new DateTime(currentDate.Year, currentDate.Month, currentDate.Day, endHours, endMinutes, 0);

                            List<EntryDetailTx> entries = new List<EntryDetailTx>();
                            TotalsDDF totals = new TotalsDDF();

                            if (entryHeaderIdList.Count > 0)
                            {
                                entries = entryImp.GetEntryDetailRecordsScheduledBonus(dapperCon,
                                            EntryDetailType.Scheduled,
                                            entryHeaderIdList,
                                            bonusStartDate,
                                            bonusEndDate);

                                if (entries != null && entries.Count > 0)
                                {
                                    totals = totalsImp.TotalIssued(db, dapperCon, entries, promotionItem, guestInfo);
                                }
                            }


                            // Both window bounds are inclusive, so a check at exactly the start
                            // minute, with zero seconds, passes.
                            if (currentDate >= bonusStartDate && currentDate <= bonusEndDate || entries != null && entries.Count > 0)
                            {
                                criteriaItem = new QCriteriaItemDTO();
                                criteriaItem.CriteriaID = scbDetail.ID;
                                criteriaItem.Group = false;
                                criteriaItem.Tier = false;
                                criteriaItem.TotalIssued = totals.TotalIssued - totals.TotalCancelled;

                                criteriaItem.Total = scbDetail.EntryCount;
                                criteriaItem.DisplayName = "SCHEDULED BONUS: " + dayOfTheWeekName;
                                criteriaItem.TotalAvailable = scbDetail.EntryCount - totals.TotalIssued + totals.TotalCancelled;
                                criteriaItem.TotalRedeemed = totals.TotalRedeemed;
                                criteriaItem.TotalCancelled = totals.TotalCancelled;

                                if (criteriaItem.TotalAvailable < 0) { criteriaItem.TotalAvailable = 0; }
                            }
                        }
                        break;
                    #endregion
                    // Same steps as Monday, gated by the detail's Friday flag.
                    case DayOfWeek.Friday:
                        #region Friday

                        // With Friday turned off, this detail adds nothing on a Friday.
                        if (scbDetail.Friday)
                        {
                            var startHours = scbDetail.StartTime.Hour;
                            var startMinutes = scbDetail.StartTime.Minute;

                            DateTime bonusStartDate = new DateTime(currentDate.Year, currentDate.Month, currentDate.Day, startHours, startMinutes, 0);

                            var endHours = scbDetail.EndTime.Hour;
                            var endMinutes = scbDetail.EndTime.Minute;
                            DateTime bonusEndDate = new DateTime(currentDate.Year, currentDate.Month, currentDate.Day, endHours, endMinutes, 0);

                            List<EntryDetailTx> entries = new List<EntryDetailTx>();
                            TotalsDDF totals = new TotalsDDF();

                            if (entryHeaderIdList.Count > 0)
                            {
                                entries = entryImp.GetEntryDetailRecordsScheduledBonus(dapperCon,
                                            EntryDetailType.Scheduled,
                                            entryHeaderIdList,
                                            bonusStartDate,
                                            bonusEndDate);

                                if (entries != null && entries.Count > 0)
                                {
                                    totals = totalsImp.TotalIssued(db, dapperCon, entries, promotionItem, guestInfo);
                                }
                            }


                            if (currentDate >= bonusStartDate && currentDate <= bonusEndDate || entries != null && entries.Count > 0)
                            {
                                criteriaItem = new QCriteriaItemDTO();
                                criteriaItem.CriteriaID = scbDetail.ID;
                                criteriaItem.Group = false;
                                criteriaItem.Tier = false;
                                criteriaItem.TotalIssued = totals.TotalIssued - totals.TotalCancelled;

                                criteriaItem.Total = scbDetail.EntryCount;
                                criteriaItem.DisplayName = "SCHEDULED BONUS: " + dayOfTheWeekName;
                                // With EntryCount 6, 3 issued and 3 cancelled, this gives 6
                                // available, because every cancelled entry is returned to the
                                // pool.
                                criteriaItem.TotalAvailable = scbDetail.EntryCount - totals.TotalIssued + totals.TotalCancelled;
                                criteriaItem.TotalRedeemed = totals.TotalRedeemed;
                                criteriaItem.TotalCancelled = totals.TotalCancelled;

                                if (criteriaItem.TotalAvailable < 0) { criteriaItem.TotalAvailable = 0; }
                            }
                        }
                        break;
                    #endregion
                    // Same steps as Monday, gated by the detail's Saturday flag.
                    case DayOfWeek.Saturday:
                        #region Saturday

                        // With Saturday turned off, this detail adds nothing on a Saturday.
                        if (scbDetail.Saturday)
                        {
                            var startHours = scbDetail.StartTime.Hour;
                            var startMinutes = scbDetail.StartTime.Minute;

                            DateTime bonusStartDate = new DateTime(currentDate.Year, currentDate.Month, currentDate.Day, startHours, startMinutes, 0);

                            var endHours = scbDetail.EndTime.Hour;
                            var endMinutes = scbDetail.EndTime.Minute;
                            DateTime bonusEndDate = new DateTime(currentDate.Year, currentDate.Month, currentDate.Day, endHours, endMinutes, 0);

                            List<EntryDetailTx> entries = new List<EntryDetailTx>();
                            TotalsDDF totals = new TotalsDDF();

                            if (entryHeaderIdList.Count > 0)
                            {
                                entries = entryImp.GetEntryDetailRecordsScheduledBonus(dapperCon,
                                            EntryDetailType.Scheduled,
                                            entryHeaderIdList,
                                            bonusStartDate,
                                            bonusEndDate);

                                if (entries != null && entries.Count > 0)
                                {
                                    totals = totalsImp.TotalIssued(db, dapperCon, entries, promotionItem, guestInfo);
                                }
                            }


                            if (currentDate >= bonusStartDate && currentDate <= bonusEndDate || entries != null && entries.Count > 0)
                            {
                                criteriaItem = new QCriteriaItemDTO();
                                criteriaItem.CriteriaID = scbDetail.ID;
                                criteriaItem.Group = false;
                                criteriaItem.Tier = false;
                                criteriaItem.TotalIssued = totals.TotalIssued - totals.TotalCancelled;

                                criteriaItem.Total = scbDetail.EntryCount;
                                criteriaItem.DisplayName = "SCHEDULED BONUS: " + dayOfTheWeekName;
                                // With EntryCount 5 and 9 issued, this gives -4, which the clamp
                                // below turns into 0.
                                criteriaItem.TotalAvailable = scbDetail.EntryCount - totals.TotalIssued + totals.TotalCancelled;
                                criteriaItem.TotalRedeemed = totals.TotalRedeemed;
                                criteriaItem.TotalCancelled = totals.TotalCancelled;

                                if (criteriaItem.TotalAvailable < 0) { criteriaItem.TotalAvailable = 0; }
                            }
                        }
                        break;
                    #endregion
                    // Same steps as Monday, gated by the detail's Sunday flag.
                    case DayOfWeek.Sunday:
                        #region Sunday

                        // With Sunday turned off, this detail adds nothing on a Sunday.
                        if (scbDetail.Sunday)
                        {
                            var startHours = scbDetail.StartTime.Hour;
                            var startMinutes = scbDetail.StartTime.Minute;

                            DateTime bonusStartDate = new DateTime(currentDate.Year, currentDate.Month, currentDate.Day, startHours, startMinutes, 0);

                            var endHours = scbDetail.EndTime.Hour;
                            var endMinutes = scbDetail.EndTime.Minute;
                            DateTime bonusEndDate = new DateTime(currentDate.Year, currentDate.Month, currentDate.Day, endHours, endMinutes, 0);

                            List<EntryDetailTx> entries = new List<EntryDetailTx>();
                            TotalsDDF totals = new TotalsDDF();

                            if (entryHeaderIdList.Count > 0)
                            {
                                entries = entryImp.GetEntryDetailRecordsScheduledBonus(dapperCon,
                                            EntryDetailType.Scheduled,
                                            entryHeaderIdList,
                                            bonusStartDate,
                                            bonusEndDate);

                                if (entries != null && entries.Count > 0)
                                {
                                    totals = totalsImp.TotalIssued(db, dapperCon, entries, promotionItem, guestInfo);
                                }
                            }


                            if (currentDate >= bonusStartDate && currentDate <= bonusEndDate || entries != null && entries.Count > 0)
                            {
                                criteriaItem = new QCriteriaItemDTO();
                                criteriaItem.CriteriaID = scbDetail.ID;
                                criteriaItem.Group = false;
                                criteriaItem.Tier = false;
                                criteriaItem.TotalIssued = totals.TotalIssued - totals.TotalCancelled;

                                criteriaItem.Total = scbDetail.EntryCount;
                                criteriaItem.DisplayName = "SCHEDULED BONUS: " + dayOfTheWeekName;
                                criteriaItem.TotalAvailable = scbDetail.EntryCount - totals.TotalIssued + totals.TotalCancelled;
                                criteriaItem.TotalRedeemed = totals.TotalRedeemed;
                                criteriaItem.TotalCancelled = totals.TotalCancelled;

                                if (criteriaItem.TotalAvailable < 0) { criteriaItem.TotalAvailable = 0; }
                            }
                        }

                        #endregion
                        // In this case the break sits after the region marker. It has the same
                        // effect as the breaks in the other cases.
                        break;
                }
            }

            Stop_DebugSectionTimings("DetermineScheduledBonus");
            
            return criteriaItem;
        }
        /// <summary>
        /// Returns one item for each header from another item in the same promotion that still has
        /// entries to contribute to this item. It returns null when nothing contributes.
        /// </summary>
        public List<QCriteriaItemDTO> DetermineContributingBonus(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo)
        {
            // Timing starts here and is stopped on each of the three early-return paths as well as
            // at the end.
            Start_DebugSectionTimings();
            // The result stays null on every early exit. It becomes a list only once at least one
            // header targets this item.
            List<QCriteriaItemDTO> criteriaItems = null;

            #region basic validation

            // Only the item's own details are validated here. Unlike the scheduled and special-day
            // paths, this method checks no UseBonus flag and no header list.
            if (promotionItem.PromotionItemDetails == null)
            {
                pLog.Error("[CONTRIBUTING-BONUS-CRITERIA] There is no detail attached to this promotion item: " + promotionItem.ID);
                Stop_DebugSectionTimings("DetermineContributingBonus");
                return criteriaItems;
            }

            // An empty details list also ends the method with a null result and an Error log.
            if (promotionItem.PromotionItemDetails.Count == 0)
            {
                pLog.Error("[CONTRIBUTING-BONUS-CRITERIA] There is no detail attached to this promotion item: " + promotionItem.ID);
                Stop_DebugSectionTimings("DetermineContributingBonus");
                return criteriaItems;
            }
            #endregion

            // Reads the contributing headers of every other item in the same promotion. The item
            // itself is excluded, so it cannot contribute to itself.
            List<List<ContributingBonusCriteriaHeader>> contributingBonus =
                db.PromotionItem.Find(m => m.PromotionID == promotionItem.PromotionID && m.ID != promotionItem.ID)
                    .Select(t => t.ContributingBonusCriteriaHeaders).ToList();

            if (contributingBonus == null)
            {
                Stop_DebugSectionTimings("DetermineContributingBonus");
                return criteriaItems;
            }

            // Collects the qualifying headers from every source item into one flat list, so the
            // main loop below is a single foreach.
            List<ContributingBonusCriteriaHeader> contributingBonusHeaders = new List<ContributingBonusCriteriaHeader>();

            //place each element into the criteriaHeaders list, global flattening to keep code a bit less ugly / readable.
            foreach (List<ContributingBonusCriteriaHeader> list in contributingBonus)
            {
                // Each inner list holds the contributing headers of one other item in the
                // promotion.
                foreach (ContributingBonusCriteriaHeader criteriaHeader in list)
                {
                    // Only headers that point at this promotion item are kept. Headers aimed at
                    // other items in the promotion are ignored.
                    if (criteriaHeader.ContributeToPromotionItemID == promotionItem.ID)
                    {
                        // A source item may contribute to several targets. Only the headers whose
                        // target is this item are added here.
                        contributingBonusHeaders.Add(criteriaHeader);
                    }
                }
            }

            // Returns null rather than an empty list when nothing contributes to this item.
            if (contributingBonusHeaders.Count == 0)
            {
                // Returns null when no header in the promotion targets this item.
                Stop_DebugSectionTimings("DetermineContributingBonus");
                return criteriaItems;
            }

            // From here on the result is a list, which may stay empty if every header is skipped.
            criteriaItems = new List<QCriteriaItemDTO>();
            // Used by every per-source count query in the switch below. The first query in the
            // loop reads the same value straight from guestInfo.
            var accountNumber = guestInfo.AccountNumber;

            // Each header is handled on its own and yields at most one criteria item. Headers that
            // give nothing are skipped with continue.
            foreach (ContributingBonusCriteriaHeader header in contributingBonusHeaders)
            {
                // The query sums the guest's Entries on the source item's header rows, and ISNULL
                // turns "no rows" into 0. The check right after it skips a header, with no further
                // queries, when the sum is 0.
                var sqlString = "select ISNULL(SUM(Entries), 0) from EntryHeaderTx where PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber";


                //if promotion item has been used then create a critera item, else don't even bother
                if (dapperCon.Query<int>(sqlString, new { PromotionItemID = header.PromotionItemID, AccountNumber = guestInfo.AccountNumber }).First() != 0)
                {
                    // The DTO is created early but filled only after the switch decides the
                    // entitlement. A header skipped by continue discards it.
                    QCriteriaItemDTO criteriaItem = new QCriteriaItemDTO();
                    // These IDs are for the target item, not the source. They are the same for
                    // every header, and the totals are then limited to entries contributed from
                    // this header's source item.
                    List<int> entryHeaderIds = entryImp.GetEntryHeaderIDList(dapperCon, guestInfo, promotionItem.ID);
                    // Zero totals remain when the guest has no headers on the target item, so
                    // issued, redeemed and cancelled all report 0.
                    TotalsDDF totals = new TotalsDDF();

                    // Unlike the scheduled path, this checks the header list for null before using
                    // it.
                    if (entryHeaderIds != null && entryHeaderIds.Count > 0)
                    {
                        // Restricts the detail records to the Contributing type and to this
                        // header's source item, so each source is totalled separately.
                        var entries = entryImp.GetEntryDetailRecordsContributingBonus(dapperCon,
                            EntryDetailType.Contributing,
                            entryHeaderIds,
                            header.PromotionItemID);

                        // The target item is passed to the totals helper, while the entries
                        // themselves are already limited to one source.
                        totals = totalsImp.TotalIssued(db, dapperCon, entries, promotionItem, guestInfo);
                    }

                    // Reads the Type column of the source item, which Dapper then maps onto the
                    // PromotionItemType enum.
                    var sql = $@"SELECT [Type] FROM PromotionItem WHERE PromotionItem.ID = {header.PromotionItemID}";
                    // The source item's type is passed to every entry query below, so it must be
                    // read before the switch.
                    var type = dapperCon.Query<PromotionItemType>(sql).First();

                    // This is the fallback when the criteria type matches no case. In that case
                    // the issued total becomes the entitlement.
                    var totalEntries = totals.TotalIssued;

                    // The criteria type decides which count helper the AllEntries option calls.
                    // All five cases share the same flat-count fallback and the same subtraction
                    // of earlier contributions.
                    switch (header.ContributingCriteriaType)
                    {
                        #region Scheduled Bonus
                        // For a scheduled source with AllEntries, the count comes from
                        // GetTotalEntries.
                        case ContributingCriteriaType.Scheduled:
                            // ContributingEntryType is nullable, so null needs its own case next
                            // to None.
                            switch (header.ContributingEntryType)
                            {
                                // A null type, None and any unlisted type are all handled the same
                                // way: the fixed header EntryCount is granted once the source item
                                // has any entries. Only AllEntries uses the actual entry total
                                // from the source item.
                                case null:
                                    // Grants the fixed EntryCount if the source has any entries at
                                    // all. For example, EntryCount 3 gives 3 whether the source
                                    // holds 1 entry or 50.
                                    totalEntries = entryImp.HasAnyEntries(dapperCon, type, header.PromotionItemID, accountNumber) ? header.EntryCount : 0;
                                    break;
                                // None behaves exactly like null.
                                case ContributingEntryType.None:
                                    totalEntries = entryImp.HasAnyEntries(dapperCon, type, header.PromotionItemID, accountNumber) ? header.EntryCount : 0;
                                    break;
                                // Grants one contributed entry per source entry. For example, 8
                                // source entries give 8 before the subtraction below.
                                case ContributingEntryType.AllEntries:
                                    totalEntries = entryImp.GetTotalEntries(dapperCon, type, header.PromotionItemID, accountNumber);
                                    break;
                                // Any other value falls back to the flat EntryCount rule.
                                default:
                                    totalEntries = entryImp.HasAnyEntries(dapperCon, type, header.PromotionItemID, accountNumber) ? header.EntryCount : 0;
                                    break;
                            }

                            // Contributing bonus entries already issued from this source item to
                            // this target item are subtracted, so the same source activity is not
                            // counted twice. For example, 8 source entries with 3 already
                            // contributed leaves 5.
                            var scheduledBonus = entryImp.GetTotalContributingBonusEntries(dapperCon, type, header.PromotionItemID, header.ContributeToPromotionItemID, accountNumber);
                            // If the earlier contributions reach or exceed the entitlement,
                            // totalEntries becomes zero or negative and the test below skips the
                            // header.
                            totalEntries -= scheduledBonus;

                            if (totalEntries > 0)
                            {
                                // This break leaves the outer switch, not the loop, so control
                                // reaches the code that fills the criteria item.
                                break;
                            }
                            // This continue belongs to the enclosing foreach, not the switch, so a
                            // header with nothing left to give adds no criteria item at all.
                            continue;
                        #endregion

                        #region Point Earning Bonus
                        // Points-earning sources follow the same rules, but AllEntries counts
                        // points entries.
                        case ContributingCriteriaType.PointsEarning:
                            switch (header.ContributingEntryType)
                            {
                                case null:
                                    totalEntries = entryImp.HasAnyEntries(dapperCon, type, header.PromotionItemID, accountNumber) ? header.EntryCount : 0;
                                    break;
                                case ContributingEntryType.None:
                                    totalEntries = entryImp.HasAnyEntries(dapperCon, type, header.PromotionItemID, accountNumber) ? header.EntryCount : 0;
                                    break;
                                case ContributingEntryType.AllEntries:
                                    // The points-specific count is taken from the source item for
                                    // this guest.
                                    totalEntries = entryImp.GetTotalPointsEntries(dapperCon, type, header.PromotionItemID, accountNumber);
                                    break;
                                default:
                                    totalEntries = entryImp.HasAnyEntries(dapperCon, type, header.PromotionItemID, accountNumber) ? header.EntryCount : 0;
                                    break;
                            }

                            // The same subtraction of entries already contributed from this source
                            // to this target.
                            var pointEarningBonus = entryImp.GetTotalContributingBonusEntries(dapperCon, type, header.PromotionItemID, header.ContributeToPromotionItemID, accountNumber);
                            totalEntries -= pointEarningBonus;

                            // For example, EntryCount 2 with 2 already contributed gives 0, so the
                            // header is skipped.
                            if (totalEntries > 0)
                            {
                                break;
                            }
                            // This skips the rest of the loop body, so no item is added for this
                            // header.
                            continue;
                        #endregion

                        #region Visit Bonus
                        // Visit sources follow the same rules, but AllEntries counts visit
                        // entries.
                        case ContributingCriteriaType.Visit:
                            switch (header.ContributingEntryType)
                            {
                                case null:
                                    totalEntries = entryImp.HasAnyEntries(dapperCon, type, header.PromotionItemID, accountNumber) ? header.EntryCount : 0;
                                    break;
                                case ContributingEntryType.None:
                                    totalEntries = entryImp.HasAnyEntries(dapperCon, type, header.PromotionItemID, accountNumber) ? header.EntryCount : 0;
                                    break;
                                case ContributingEntryType.AllEntries:
                                    // The visit-specific count for this guest on the source item.
                                    totalEntries = entryImp.GetTotalVisitEntries(dapperCon, type, header.PromotionItemID, accountNumber);
                                    break;
                                default:
                                    totalEntries = entryImp.HasAnyEntries(dapperCon, type, header.PromotionItemID, accountNumber) ? header.EntryCount : 0;
                                    break;
                            }

                            // Subtracts the visit-driven entries already contributed to this
                            // target.
                            var visitBonus = entryImp.GetTotalContributingBonusEntries(dapperCon, type, header.PromotionItemID, header.ContributeToPromotionItemID, accountNumber);
                            totalEntries -= visitBonus;

                            if (totalEntries > 0)
                            {
                                break;
                            }
                            // Leaves nothing for this header when no entitlement remains.
                            continue;
                        #endregion

                        #region Purchase Bonus
                        // Purchase sources follow the same rules, but AllEntries counts purchase
                        // entries.
                        case ContributingCriteriaType.Purchase:
                            switch (header.ContributingEntryType)
                            {
                                case null:
                                    totalEntries = entryImp.HasAnyEntries(dapperCon, type, header.PromotionItemID, accountNumber) ? header.EntryCount : 0;
                                    break;
                                case ContributingEntryType.None:
                                    totalEntries = entryImp.HasAnyEntries(dapperCon, type, header.PromotionItemID, accountNumber) ? header.EntryCount : 0;
                                    break;
                                case ContributingEntryType.AllEntries:
                                    // The purchase-specific count for this guest on the source
                                    // item.
                                    totalEntries = entryImp.GetTotalPurchaseEntries(dapperCon, type, header.PromotionItemID, accountNumber);
                                    break;
                                default:
                                    totalEntries = entryImp.HasAnyEntries(dapperCon, type, header.PromotionItemID, accountNumber) ? header.EntryCount : 0;
                                    break;
                            }

                            // Subtracts the purchase-driven entries already contributed to this
                            // target.
                            var purchaseBonus = entryImp.GetTotalContributingBonusEntries(dapperCon, type, header.PromotionItemID, header.ContributeToPromotionItemID, accountNumber);
                            totalEntries -= purchaseBonus;

                            if (totalEntries > 0)
                            {
                                break;
                            }
                            continue;
                        #endregion

                        #region Free Bonus
                        // Free sources follow the same rules, but AllEntries counts free entries.
                        case ContributingCriteriaType.Free:
                            switch (header.ContributingEntryType)
                            {
                                case null:
                                    totalEntries = entryImp.HasAnyEntries(dapperCon, type, header.PromotionItemID, accountNumber) ? header.EntryCount : 0;
                                    break;
                                case ContributingEntryType.None:
                                    totalEntries = entryImp.HasAnyEntries(dapperCon, type, header.PromotionItemID, accountNumber) ? header.EntryCount : 0;
                                    break;
                                case ContributingEntryType.AllEntries:
                                    // The free-entry count for this guest on the source item.
                                    totalEntries = entryImp.GetTotalFreeEntries(dapperCon, type, header.PromotionItemID, accountNumber);
                                    break;
                                default:
                                    totalEntries = entryImp.HasAnyEntries(dapperCon, type, header.PromotionItemID, accountNumber) ? header.EntryCount : 0;
                                    break;
                            }

                            // Subtracts the free entries already contributed to this target.
                            var freeBonus = entryImp.GetTotalContributingBonusEntries(dapperCon, type, header.PromotionItemID, header.ContributeToPromotionItemID, accountNumber);
                            totalEntries -= freeBonus;

                            // The test is written the other way round from the cases above, but
                            // the effect is the same: zero or less skips the header.
                            if (totalEntries <= 0)
                            {
                                continue;
                            }

                            // A positive remainder falls out of the switch, and the item is built
                            // below.
                            break;
                            #endregion
                    }                   

                    // CriteriaID is the contributing header's ID, and that header belongs to the
                    // source item.
                    criteriaItem.CriteriaID = header.ID;
                    criteriaItem.Group = false;
                    criteriaItem.Tier = false;
                    // Net issued on the target from this source. For example, 4 issued with 1
                    // cancelled reports 3.
                    criteriaItem.TotalIssued = totals.TotalIssued - totals.TotalCancelled;
                    // Available is the entitlement minus issued entries plus cancelled ones. For
                    // example, totalEntries 5, issued 4 and cancelled 1 gives 2. The same figure
                    // can go negative, which is why it is clamped below.
                    criteriaItem.TotalAvailable = totalEntries - totals.TotalIssued + totals.TotalCancelled;
                    criteriaItem.TotalRedeemed = totals.TotalRedeemed;
                    criteriaItem.TotalCancelled = totals.TotalCancelled;
                    // Total reports the entitlement left after earlier contributions were
                    // subtracted, not the raw header EntryCount.
                    criteriaItem.Total = totalEntries;
                    // Contributing items share one fixed label. The source is told apart by the ID
                    // set on the next line.
                    criteriaItem.DisplayName = "CONTRIBUTION BONUS";
                    // Records which item the entries come from, which separates items when several
                    // sources contribute to the same target.
                    criteriaItem.ContributedFromPromotionItemID = header.PromotionItemID;

                    // The clamp applies only to the available count. Total can be any positive
                    // remainder from the switch.
                    if (criteriaItem.TotalAvailable < 0) { criteriaItem.TotalAvailable = 0; }

                    // Only headers that reached this point, with a positive remainder, are added.
                    criteriaItems.Add(criteriaItem);
                }
            }

            // The list returned here can be empty but is never null.
            Stop_DebugSectionTimings("DetermineContributingBonus");
            return criteriaItems;
        }
        /// <summary>
        /// Returns the special-day bonus when today's day and month match a configured special day,
        /// otherwise null.
        /// </summary>
        public QCriteriaItemDTO DetermineSpecialDayBonus(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo)
        {
            // Timing covers the special-day table read as well as the entry queries.
            Start_DebugSectionTimings();
            // Stays null unless some header matches today's day and month.
            QCriteriaItemDTO criteriaItem = null;

            #region basic validation

            // Null and empty detail lists are rejected before element 0 is read on the UseBonus
            // check.
            if (promotionItem.PromotionItemDetails == null)
            {
                pLog.Error("[SPECIALDAY-CRITERIA] There is no detail attached to this promotion item: " + promotionItem.ID);
                Stop_DebugSectionTimings("DetermineSpecialDayBonus");
                return criteriaItem;
            }

            if (promotionItem.PromotionItemDetails.Count == 0)
            {
                pLog.Error("[SPECIALDAY-CRITERIA] There is no detail attached to this promotion item: " + promotionItem.ID);
                Stop_DebugSectionTimings("DetermineSpecialDayBonus");
                return criteriaItem;
            }

            // Only the first detail's UseBonus flag is consulted.
            if (!promotionItem.PromotionItemDetails[0].UseBonus)
            {
                // As on the scheduled path, a disabled bonus is logged at Info rather than Error.
                pLog.Info("[SPECIALDAY-CRITERIA] This promotion item is not set to use bonus: " + promotionItem.ID);
                Stop_DebugSectionTimings("DetermineSpecialDayBonus");
                return criteriaItem;
            }

            // The header list must be present before the loop walks it.
            if (promotionItem.SpecialDayBonusCriteriaHeaders == null)
            {
                pLog.Error("[SPECIALDAY-CRITERIA] This promotion item is set to use bonus, but there are no SpecialDayBonusCriteriaHeaders: " + promotionItem.ID);
                Stop_DebugSectionTimings("DetermineSpecialDayBonus");
                return criteriaItem;
            }

            // An empty header list leaves nothing to match, so the method returns null.
            if (promotionItem.SpecialDayBonusCriteriaHeaders.Count == 0)
            {
                pLog.Error("[SPECIALDAY-CRITERIA] This promotion item is set to use bonus, but there are no SpecialDayBonusCriteriaHeaders: " + promotionItem.ID);
                Stop_DebugSectionTimings("DetermineSpecialDayBonus");
                return criteriaItem;
            }

            // Every configured special day is loaded once, and each header is then matched against
            // this list in memory.
            List<SpecialDay> specialDays = db.SpecialDay.GetAll().ToList();
            if (specialDays == null)
            {
                pLog.Error("[SPECIALDAY-CRITERIA] This promotion item is set to use bonus, but there are no Special Days configured against this site: " + promotionItem.ID);
                Stop_DebugSectionTimings("DetermineSpecialDayBonus");
                return criteriaItem;
            }

            // No configured special days means no header can match, so the method ends early.
            if (specialDays.Count == 0)
            {
                pLog.Error("[SPECIALDAY-CRITERIA] This promotion item is set to use bonus, but there are no Special Days configured against this site: " + promotionItem.ID);
                Stop_DebugSectionTimings("DetermineSpecialDayBonus");
                return criteriaItem;
            }


            #endregion

            // Fetched once before the loop. The request is made even if no header turns out to
            // match today.
            List<int> entryHeaderIdList = entryImp.GetEntryHeaderIDList(dapperCon, guestInfo, promotionItem.ID);
            // The local server time is read once and used for every header.
            var currentDate = DateTime.Now;

            // Headers are walked in list order, which decides which match ends up being returned.
            foreach (var header in promotionItem.SpecialDayBonusCriteriaHeaders)
            {
                // A header whose SpecialDayID is not among the configured special days is skipped.
                var specialDay = specialDays.Where(m => m.ID == header.SpecialDayID).FirstOrDefault();

                // Only the day and month are compared, so a special day recurs every year.
                if (specialDay != null && currentDate.Day == specialDay.Day && currentDate.Month == specialDay.Month)
                {
                    // These zero totals are used whenever the guest has no entry headers on this
                    // item.
                    TotalsDDF totals = new TotalsDDF();

                    // With no entry headers, the totals stay at zero and the full EntryCount shows
                    // as available.
                    if (entryHeaderIdList != null && entryHeaderIdList.Count > 0)
                    {
                        // Limits the records to the SpecialDay type and to this header's special
                        // day, so each special day is totalled on its own.
                        var entries = entryImp.GetEntryDetailRecordsSpecialDayBonus(dapperCon,
                            EntryDetailType.SpecialDay,
                            entryHeaderIdList,
                            header.SpecialDayID);

                        // The totals cover entries for this special day, and today is that day.
                        totals = totalsImp.TotalIssued(db, dapperCon, entries, promotionItem, guestInfo);
                    }

                    // Each matching header overwrites the previous one, so only the last header
                    // matching today is returned.
                    criteriaItem = new QCriteriaItemDTO();
                    // SpecialDayID is set only on this kind of result, so callers can tell which
                    // day produced it.
                    criteriaItem.SpecialDayID = header.SpecialDayID;
                    criteriaItem.CriteriaID = header.ID;
                    criteriaItem.Group = false;
                    criteriaItem.Tier = false;
                    criteriaItem.TotalIssued = totals.TotalIssued - totals.TotalCancelled;

                    // Total is the header's configured entitlement for the day.
                    criteriaItem.Total = header.EntryCount;
                    // The display name uses the special day's configured Name, found by ID above.
                    criteriaItem.DisplayName = "SPECIAL DAY : " + specialDay.Name;

                    // Same arithmetic as the scheduled bonus. For example, EntryCount 3, issued 1
                    // and cancelled 0 gives 2 available. A negative result is clamped to 0.
                    criteriaItem.TotalAvailable = header.EntryCount - totals.TotalIssued + totals.TotalCancelled;
                    // Redeemed and cancelled are copied straight from the totals, as in the other
                    // paths.
                    criteriaItem.TotalRedeemed = totals.TotalRedeemed;
                    criteriaItem.TotalCancelled = totals.TotalCancelled;

                    // Keeps availability at or above zero when issued entries exceed the header's
                    // EntryCount.
                    if (criteriaItem.TotalAvailable < 0) { criteriaItem.TotalAvailable = 0; }

                }


            }

            // The timing is stopped once whether or not any header matched.
            Stop_DebugSectionTimings("DetermineSpecialDayBonus");
            // Returns null when no header matched today, or else the item for the last matching
            // header.
            return criteriaItem;

        }


        #region Private Helpers

        /// <summary>
        /// Any running watch is stopped and replaced, so timings from nested or overlapping calls
        /// on the same instance are not combined. The watch is an instance field, so concurrent
        /// calls on one instance share it.
        /// </summary>
        private void Start_DebugSectionTimings()
        {
            // The null-conditional call lets the first Start on an instance run when no watch
            // exists yet.
            _sectionStopWatch?.Stop();

            // A new Stopwatch starts from zero elapsed time, so no earlier section's time carries
            // over.
            _sectionStopWatch = new Stopwatch();

            _sectionStopWatch.Start();
        }

        /// <summary>
        /// This requires a prior Start call on this instance, because the watch is only created
        /// there.
        /// </summary>
        private void Stop_DebugSectionTimings(string section)
        {
            // The watch is stopped before Elapsed is read, so the string formatting and logging
            // below are not counted.
            _sectionStopWatch.Stop();

            // The TimeSpan is split into parts so each can be zero-padded separately in the
            // formatted text.
            TimeSpan ts = _sectionStopWatch.Elapsed;

            // The last field is hundredths of a second. For example, 1234 ms is logged as
            // 00:00:01.23.
            string elapsedTime = $"{ts.Hours:00}:{ts.Minutes:00}:{ts.Seconds:00}.{ts.Milliseconds / 10:00}";

            // The section name passed in is the calling method's name, so each log line shows
            // which public method the time belongs to.
            tLog.Debug("[SECTION TIMING] - " + section + " --> " + elapsedTime);
        }

        #endregion
    }
}
