/*
 * Rolls per-source entry counts for one guest and promotion item into tier, group and bonus
 * totals, caps them by the matching participant limit, and counts issued, cancelled and redeemed
 * entries from stored entry details. CalculateTotals works only on the QItemDTO it is handed: it
 * sums its criteria lists, then applies the limit, then writes the final totals. TotalIssued reads
 * ticket lists through an IEntry for the detail IDs it is given and returns the counts in a
 * TotalsDDF. Both methods share one stopwatch field for their timing log lines, so overlapping
 * calls on one instance restart each other's timing.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using DataAccess.DataSource;
using log4net;
using Models.System;
using Models.System.DTO.Engine;
using Models.System.DTO.Provider;
using Models.System.Enumerations;
using RuleEngine.Interfaces;

namespace RuleEngine.Implementations
{
    public class Total : ITotal
    {
        /// <summary>
        /// Receives the error logged when TotalIssued fails, just before the exception is rethrown.
        /// </summary>
        private static readonly ILog pLog = LogManager.GetLogger("rule-engine");
        private static readonly ILog vLog = LogManager.GetLogger("verbose");
        /// <summary>
        /// Receives one debug line per timed section from Stop_DebugSectionTimings.
        /// </summary>
        private static readonly ILog tLog = LogManager.GetLogger("timings");
        /// <summary>
        /// Created in the constructor and used only by TotalIssued for ticket lookups.
        /// </summary>
        private IEntry entryImp;
        /// <summary>
        /// Replaced on every Start_DebugSectionTimings call. Stop_DebugSectionTimings reads
        /// whichever stopwatch was started last, and it throws if no start has run on this
        /// instance.
        /// </summary>
        private Stopwatch _sectionStopWatch;

        public Total()
        {

            entryImp = new Entry();

        }

        #region Constructor Methods

        /// <summary>
        /// Adds every criteria list into the qualification's tier, group and bonus running fields,
        /// applies the tier or group limit, then writes Total, TotalIssued and TotalAvailable.
        /// Every sum uses +=, so the result builds on whatever the fields already hold, and a
        /// second call on the same qualification adds each item again. A null list is skipped.
        /// guestInfo.Tier must be set whenever GroupRuleApplies is false.
        /// </summary>
        public void CalculateTotals(ref QItemDTO qualification, PromotionItem promotionItem,
                                    GuestInfo guestInfo, Models.System.Group groupApplied)
        {
           Start_DebugSectionTimings();

            // Tier or Group Free Entries

            if (qualification.Free != null && qualification.Free.Count > 0)
            {
                foreach (QCriteriaItemDTO qcrt in qualification.Free)
                {
                    // Tier is tested first, so an item flagged both Tier and Group counts only
                    // toward tier totals. An item with neither flag adds nothing, not even its
                    // redeemed or cancelled counts.
                    if (qcrt.Tier == true)
                    {
                        qualification.TierTotal += qcrt.Total;
                        qualification.TierTotalIssued += qcrt.TotalIssued;
                        qualification.TierTotalAvailable += qcrt.TotalAvailable;
                        qualification.TotalRedeemed += qcrt.TotalRedeemed;
                        qualification.TotalCancelled += qcrt.TotalCancelled;
                    }
                    else if (qcrt.Group == true)
                    {
                        qualification.GroupTotal += qcrt.Total;
                        qualification.GroupTotalIssued += qcrt.TotalIssued;
                        qualification.GroupTotalAvailable += qcrt.TotalAvailable;
                        qualification.TotalRedeemed += qcrt.TotalRedeemed;
                        qualification.TotalCancelled += qcrt.TotalCancelled;
                    }
                }
            }

            // Injected Entries

            if (qualification.Injected != null && qualification.Injected.Count > 0)
            {
                // Injected items get no tier or group test and always go to the bonus fields.
                foreach (QCriteriaItemDTO qcrt in qualification.Injected)
                {
                    qualification.BonusTotal += qcrt.Total;
                    qualification.BonusTotalIssued += qcrt.TotalIssued;
                    qualification.BonusTotalAvailable += qcrt.TotalAvailable;
                    qualification.TotalRedeemed += qcrt.TotalRedeemed;
                    qualification.TotalCancelled += qcrt.TotalCancelled;
                }
            }

            // Tier or Group Points Entries

            if (qualification.Points != null && qualification.Points.Count > 0)
            {
                foreach (QCriteriaItemDTO qcrt in qualification.Points)
                {
                    if (qcrt.Tier == true)
                    {
                        qualification.TierTotal += qcrt.Total;
                        qualification.TierTotalIssued += qcrt.TotalIssued;
                        qualification.TierTotalAvailable += qcrt.TotalAvailable;
                        qualification.TotalRedeemed += qcrt.TotalRedeemed;
                        qualification.TotalCancelled += qcrt.TotalCancelled;
                    }
                    else if (qcrt.Group == true)
                    {
                        qualification.GroupTotal += qcrt.Total;
                        qualification.GroupTotalIssued += qcrt.TotalIssued;
                        qualification.GroupTotalAvailable += qcrt.TotalAvailable;
                        qualification.TotalRedeemed += qcrt.TotalRedeemed;
                        qualification.TotalCancelled += qcrt.TotalCancelled;
                    }
                }
            }

            // Tier or Group Visits Entries

            if (qualification.Visits != null)
            {
                // Only null is guarded here; a foreach over an empty list does nothing, so the
                // missing Count test changes no result.
                foreach (QCriteriaItemDTO qcrt in qualification.Visits)
                {
                    if (qcrt.Tier == true)
                    {
                        qualification.TierTotal += qcrt.Total;
                        qualification.TierTotalIssued += qcrt.TotalIssued;
                        qualification.TierTotalAvailable += qcrt.TotalAvailable;
                        qualification.TotalRedeemed += qcrt.TotalRedeemed;
                        qualification.TotalCancelled += qcrt.TotalCancelled;
                    }
                    else if (qcrt.Group == true)
                    {
                        qualification.GroupTotal += qcrt.Total;
                        qualification.GroupTotalIssued += qcrt.TotalIssued;
                        qualification.GroupTotalAvailable += qcrt.TotalAvailable;
                        qualification.TotalRedeemed += qcrt.TotalRedeemed;
                        qualification.TotalCancelled += qcrt.TotalCancelled;
                    }
                }
            }

            // Tier or Group Purchase Entries

            if (qualification.Purchase != null && qualification.Purchase.Count > 0)
            {
                foreach (QCriteriaItemDTO qcrt in qualification.Purchase)
                {
                    if (qcrt.Tier == true)
                    {
                        qualification.TierTotal += qcrt.Total;
                        qualification.TierTotalIssued += qcrt.TotalIssued;
                        qualification.TotalRedeemed += qcrt.TotalRedeemed;
                        qualification.TotalCancelled += qcrt.TotalCancelled;
                        qualification.TierTotalAvailable += qcrt.TotalAvailable;
                    }
                    else if (qcrt.Group == true)
                    {
                        qualification.GroupTotal += qcrt.Total;
                        qualification.GroupTotalIssued += qcrt.TotalIssued;
                        qualification.TotalRedeemed += qcrt.TotalRedeemed;
                        qualification.TotalCancelled += qcrt.TotalCancelled;
                        qualification.GroupTotalAvailable += qcrt.TotalAvailable;
                    }
                }
            }

            // Tier or Group Points Bonus Entries

            if (qualification.PointsBonus != null)
            {
                // Points, scheduled, contributing and special-day bonus lists all feed the same
                // bonus fields, so the bonus totals are their combined sum.
                foreach (QCriteriaItemDTO qcrt in qualification.PointsBonus)
                {
                    qualification.BonusTotal += qcrt.Total;
                    qualification.BonusTotalIssued += qcrt.TotalIssued;
                    qualification.BonusTotalAvailable += qcrt.TotalAvailable;
                    qualification.TotalRedeemed += qcrt.TotalRedeemed;
                    qualification.TotalCancelled += qcrt.TotalCancelled;
                }
            }

            // Scheduled Bonus Entries

            if (qualification.ScheduledBonus != null)
            {
                foreach (QCriteriaItemDTO qcrt in qualification.ScheduledBonus)
                {
                    qualification.BonusTotal += qcrt.Total;
                    qualification.BonusTotalIssued += qcrt.TotalIssued;
                    qualification.BonusTotalAvailable += qcrt.TotalAvailable;
                    qualification.TotalRedeemed += qcrt.TotalRedeemed;
                    qualification.TotalCancelled += qcrt.TotalCancelled;
                }
            }

            // Contributing Bonus Entries

            if (qualification.ContributingBonus != null)
            {
                foreach (QCriteriaItemDTO qcrt in qualification.ContributingBonus)
                {
                    qualification.BonusTotal += qcrt.Total;
                    qualification.BonusTotalIssued += qcrt.TotalIssued;
                    qualification.BonusTotalAvailable += qcrt.TotalAvailable;
                    qualification.TotalRedeemed += qcrt.TotalRedeemed;
                    qualification.TotalCancelled += qcrt.TotalCancelled;
                }
            }

            // Special Day Bonus Entries

            if (qualification.SpecialDayBonus != null)
            {
                foreach (QCriteriaItemDTO qcrt in qualification.SpecialDayBonus)
                {
                    qualification.BonusTotal += qcrt.Total;
                    qualification.BonusTotalIssued += qcrt.TotalIssued;
                    qualification.BonusTotalAvailable += qcrt.TotalAvailable;
                    qualification.TotalRedeemed += qcrt.TotalRedeemed;
                    qualification.TotalCancelled += qcrt.TotalCancelled;
                }
            }

            // Assign Totals

            if (qualification.GroupRuleApplies)
            {
                // Limited By Group

                if (groupApplied != null)
                {
                    // Takes the first participant row whose GroupID matches the applied group.
                    // With no match, or with groupApplied null, no limit is applied and the summed
                    // totals pass through unchanged.
                    PromotionItemParticipant participantConfig = promotionItem.PromotionItemParticipants
                        .Where(m => m.GroupID == groupApplied.ID).FirstOrDefault();

                    if (participantConfig != null && participantConfig.Limited == true)
                    {
                        qualification.LimitApplied = true;
                        qualification.LimitName = "Group Limit";
                        // Limit is nullable, and Value throws when it is empty, so a participant
                        // marked Limited must carry a Limit.
                        qualification.LimitValue = participantConfig.Limit.Value;
                        
                        // Availability is cut only when it already reaches the limit. Example:
                        // Limit 10, GroupTotalIssued 7 and GroupTotalAvailable 12 give 10 - 7 = 3.
                        // If issued were 12, the result of -2 would be clamped to 0 below.
                        if (qualification.GroupTotalAvailable >= participantConfig.Limit)
                        {
                            qualification.GroupTotalAvailable =
                                    (participantConfig.Limit.Value - qualification.GroupTotalIssued);

                            if (qualification.GroupTotalAvailable < 0)
                            {
                                qualification.GroupTotalAvailable = 0;
                            }
                        }

                        // If Total Issued is = to the available, set available to zero
                        if ((qualification.GroupTotalIssued + qualification.BonusTotalIssued) >= participantConfig.Limit)
                        {
                            // Bonus issues count against the same limit. Continuing the example,
                            // GroupTotalIssued 7 plus BonusTotalIssued 4 makes 11, which reaches
                            // 10, so both group and bonus availability drop to 0.
                            qualification.GroupTotalAvailable = 0;
                            qualification.BonusTotalAvailable = 0;
                        }
                    }
                }
            }
            else
            {
                // Limited By Tier

                PromotionItemParticipant participantConfig =
                    promotionItem.PromotionItemParticipants.Where(m => m.TierID == guestInfo.Tier.ID).FirstOrDefault();

                // This branch applies the same cap as the group branch, but keyed by the guest's
                // tier ID. The lookup just above dereferences guestInfo.Tier, so Tier must not be
                // null.
                if (participantConfig != null && participantConfig.Limited == true)
                {
                    qualification.LimitApplied = true;
                    qualification.LimitName = "Tier Limit";
                    qualification.LimitValue = participantConfig.Limit.Value;

                    if (qualification.TierTotalAvailable >= participantConfig.Limit)
                    {
                        // Example: Limit 5, TierTotalIssued 2 and TierTotalAvailable 6 leave 5 - 2
                        // = 3 available.
                        qualification.TierTotalAvailable = (participantConfig.Limit.Value - qualification.TierTotalIssued);

                        if (qualification.TierTotalAvailable < 0)
                        {
                            qualification.TierTotalAvailable = 0;
                        }
                    }

                    // If Total Issued is = to the available, set available to zero
                    if ((qualification.TierTotalIssued + qualification.BonusTotalIssued) >= participantConfig.Limit)
                    {
                        qualification.TierTotalAvailable = 0;
                        qualification.BonusTotalAvailable = 0;
                    }
                }
            }

            // Set Einal Totals
            qualification.Total = (qualification.TierTotal) + (qualification.GroupTotal) + (qualification.BonusTotal);
            // These sums run after the cap, so TotalAvailable receives the capped availability and
            // not the raw sums. Total and TotalIssued are not touched by the limit.
            qualification.TotalIssued = (qualification.TierTotalIssued) + (qualification.GroupTotalIssued) + (qualification.BonusTotalIssued);
            qualification.TotalAvailable = (qualification.TierTotalAvailable) + (qualification.GroupTotalAvailable) + (qualification.BonusTotalAvailable);

            // Only the capped parts were clamped earlier, so the combined availability is floored
            // at zero here. Afterwards TotalIssued has redeemed taken off: tier issued 5 plus
            // bonus issued 2, with 3 redeemed, leaves 4.
            if(qualification.TotalAvailable < 0)
            {
                qualification.TotalAvailable = 0;
            }
            
            // Total Issued Now Minus Redeemed
            qualification.TotalIssued -= qualification.TotalRedeemed;

            Stop_DebugSectionTimings("CalculateTotals");
        }

        /// <summary>
        /// Counts issued, cancelled and redeemed entries for a set of entry detail records, using
        /// the ticket lists that match the promotion item's type. For all four handled types,
        /// issued is the sum of Entries across detailTxList; for example, details with Entries 3
        /// and 5 give 8. Cancelled and redeemed come from ticket lists fetched by the details' IDs.
        /// Any other type returns all three counts as 0.
        /// </summary>
        public TotalsDDF TotalIssued(DataService db, SqlConnection dapperCon, List<EntryDetailTx> detailTxList,
                                     PromotionItem promotionItem, GuestInfo guestInfo)
        {
            Start_DebugSectionTimings();

            // Counts start at 0, and a field that a type does not set reports 0.
            TotalsDDF returnResult = new TotalsDDF();

            try
            {
                switch (promotionItem.Type)
                {
                    // Vouchers count one redeemed or cancelled ticket for each row the two
                    // dedicated queries return.
                    case PromotionItemType.Voucher:

                        int issuedAmountVoucher = detailTxList.Sum(s => s.Entries);
                        List<int> detailTxIDListVoucher = detailTxList.Select(t => t.ID).ToList();
                        entryImp.GetVoucherEntryList(dapperCon, detailTxIDListVoucher);
                        List<VoucherTicket> redeemVoucherTickets = entryImp.GetRedeemedVoucherEntryList(dapperCon, detailTxIDListVoucher);
                        List<VoucherTicket> cancelVoucherTickets = entryImp.GetCancelledVoucherEntryList(dapperCon, detailTxIDListVoucher);
                        int totalRedeemedVoucher = redeemVoucherTickets.Count();
                        int totalCancelVoucher = cancelVoucherTickets.Count();
                        returnResult.TotalCancelled = totalCancelVoucher;
                        returnResult.TotalRedeemed = totalRedeemedVoucher;
                        returnResult.TotalIssued = issuedAmountVoucher;

                        break;
                    // Draw cancellations are a sum of TicketCount over the cancelled rows, so one
                    // row can account for several tickets. TotalRedeemed stays 0 for draws.
                    case PromotionItemType.EDraw:

                        int issuedAmountEdraw = detailTxList.Sum(s => s.Entries);
                        List<int> detailTxIDListEdraw = detailTxList.Select(t => t.ID).ToList();
                        int totalCancelled = entryImp.GetElectronicDrawEntryList(dapperCon, detailTxIDListEdraw)
                            .Where(m => m.Cancelled == true)
                            .Sum(s => s.TicketCount);
                        returnResult.TotalCancelled = totalCancelled;
                        returnResult.TotalIssued = issuedAmountEdraw;
                        break;

                    // Counted the same way as EDraw, but read from the manual draw tickets.
                    case PromotionItemType.MDraw:

                        int issuedAmountMdraw = detailTxList.Sum(s => s.Entries);
                        List<int> detailTxIDListMdraw = detailTxList.Select(t => t.ID).ToList();
                        int totalCancelledMdraw = entryImp.GetManualDrawEntryList(dapperCon, detailTxIDListMdraw)
                            .Where(m => m.Cancelled == true)
                            .Sum(s => s.TicketCount);
                        returnResult.TotalCancelled = totalCancelledMdraw;
                        returnResult.TotalIssued = issuedAmountMdraw;
                        break;

                    // Redeemed and cancelled both come from one ticket list, with each row
                    // counting once. A row flagged both is counted in each total.
                    case PromotionItemType.PAB:

                        int issuedAmountPab = detailTxList.Sum(s => s.Entries);
                        List<int> detailTxIDListPab = detailTxList.Select(t => t.ID).ToList();
                        List<PickABoxTicket> pabTickets = entryImp.GetPickABoxEntryList(dapperCon, detailTxIDListPab, true);
                        int totalRedeemedPab = pabTickets.Where(m => m.Redeemed == true).Count();
                        int totalCancelledPab = pabTickets.Where(m => m.Cancelled == true).Count();
                        returnResult.TotalCancelled = totalCancelledPab;
                        returnResult.TotalRedeemed = totalRedeemedPab;
                        returnResult.TotalIssued = issuedAmountPab;

                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                // Zero totals would read as real counts, so the failure is thrown on.
                pLog.Error("[FAILED TO CALCULATE ISSUED AMOUNT]", e);
                throw;
            }

            Stop_DebugSectionTimings("TotalIssued");

            return returnResult;
        }

        #endregion

        #region Private Methods - Debug Timiings

        /// <summary>
        /// Restarts section timing from zero. Any stopwatch still running is stopped and dropped,
        /// so only the latest start is kept.
        /// </summary>
        private void Start_DebugSectionTimings()
        {
            // Stop Existing Stopwatch
            _sectionStopWatch?.Stop();

            // Initialise New Stopwatch
            _sectionStopWatch = new Stopwatch();
            _sectionStopWatch.Start();
        }

        /// <summary>
        /// Formats elapsed time as hours, minutes, seconds and hundredths; 1,234 ms elapsed logs as
        /// 00:00:01.23. Elapsed.Hours excludes whole days, so a run over 24 hours wraps.
        /// </summary>
        private void Stop_DebugSectionTimings(string section)
        {
            // Stop the StopWatch
            _sectionStopWatch.Stop();

            // Create Timer String
            string dbTimeStr = string.Format("{0:00}:{1:00}:{2:00}.{3:00}",
            _sectionStopWatch.Elapsed.Hours, _sectionStopWatch.Elapsed.Minutes, _sectionStopWatch.Elapsed.Seconds,
            _sectionStopWatch.Elapsed.Milliseconds / 10);

            // Log Out to Timings Log File
            tLog.Debug("[SECTION TIMING] - " + section + " --> " + dbTimeStr);
        }

        #endregion
    }

    /// <summary>
    /// Result holder returned by TotalIssued. Any count that a promotion type does not compute
    /// stays 0.
    /// </summary>
    public class TotalsDDF
    {
        public int TotalIssued { get; set; }
        public int TotalCancelled { get; set; }
        public int TotalRedeemed { get; set; }
    }
}
