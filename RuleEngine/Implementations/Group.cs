/*
 * Works out, for one guest and one group applied to a promotion item, how many entries the guest
 * has earned under free, points, visits, purchase and points-bonus rules, and how many were
 * already issued, cancelled, redeemed or are still available. Each public method follows the same
 * path. It checks the promotion item's configuration and returns null with a log line on the first
 * gap. It then reads the guest's data through a provider Wrapper, keeps the criteria details whose
 * GroupID matches the group, and totals earlier entry details through the entry and totals
 * helpers. The answers come back as QCriteriaItemDTO records, and provider responses are copied
 * onto the caller's enquiry header. One stopwatch field times each method from start to return.
 */
using DataAccess.DataSource;
using Models.System;
using Models.System.DTO;
using Models.System.DTO.Engine;
using Models.System.DTO.Provider;
using Models.System.Enumerations;
using Provider.Wrapper;
using RuleEngine.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using log4net;
using System.Data.SqlClient;
using System.Diagnostics;

namespace RuleEngine.Implementations
{
    public class Group : IGroup
    {
        /// <summary>
        /// Receives configuration problems at Error level and disabled-feature notices at Info
        /// level, each tagged with the criteria kind and the promotion item ID.
        /// </summary>
        private static readonly ILog pLog = LogManager.GetLogger("rule-engine");
        private static readonly ILog vLog = LogManager.GetLogger("verbose");
        /// <summary>
        /// Receives one Debug line per public method call with the elapsed time written by
        /// Stop_DebugSectionTimings.
        /// </summary>
        private static readonly ILog tLog = LogManager.GetLogger("timings");

        /// <summary>
        /// Holds only the most recent timer: each Start_DebugSectionTimings replaces it and
        /// Stop_DebugSectionTimings reads it, so a Start must come before every Stop on the same
        /// instance.
        /// </summary>
        private Stopwatch _sectionStopWatch;

        /// <summary>
        /// Totals helper that turns a list of entry detail records into issued, cancelled and
        /// redeemed counts for every criteria kind below.
        /// </summary>
        ITotal totalsImp;
        /// <summary>
        /// Provider helper used for guest points and visits; purchase balances instead go straight
        /// through the Wrapper.
        /// </summary>
        IProvider providerImp;
        /// <summary>
        /// Entry helper that looks up the guest's entry header IDs for a promotion item and the
        /// detail records under them by detail type.
        /// </summary>
        IEntry entryImp;

        /// <summary>
        /// Each Group builds its own concrete helpers, so the methods depend on no outside setup
        /// beyond the arguments passed to them.
        /// </summary>
        public Group()
        {
            totalsImp = new Total();
            providerImp = new ProviderImp();
            entryImp = new Entry();
        }

        #region Main Groups Method
        /// <summary>
        /// Determine the group criteria for free.
        /// </summary>
        /// <param name="db"></param>
        /// <param name="dapperCon"></param>
        /// <param name="promotionItem"></param>
        /// <param name="guestInfo"></param>
        /// <param name="groupApplied"></param>
        /// <returns></returns>
        public QCriteriaItemDTO DetermineGroupFree(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo, Models.System.Group groupApplied)
        {
            // Timing starts first, and every early return below stops it with the same section
            // name, so failed checks are timed too.
            Start_DebugSectionTimings();

            QCriteriaItemDTO result = null;

            // The null check and the empty check on the same collection give the same log text, so
            // neither condition throws. Only the first PromotionItemDetails entry is ever
            // consulted for the UseFree switch.
            if (promotionItem.PromotionItemDetails == null)
            {
                pLog.Error("[FREE-CRITERIA] There is no detail attached to this promotion item: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupFree");
                return result;
            }

            if (promotionItem.PromotionItemDetails.Count == 0)
            {
                pLog.Error("[FREE-CRITERIA] There is no detail attached to this promotion item: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupFree");
                return result;
            }

            // A switched-off feature is logged at Info rather than Error. Like every other failed
            // check, it still returns null rather than an empty result.
            if (!promotionItem.PromotionItemDetails[0].UseFree)
            {
                pLog.Info("[FREE-CRITERIA] This promotion item is not set to use free: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupFree");
                return result;
            }

            if (promotionItem.FreeCriteriaHeaders == null)
            {
                pLog.Error("[FREE-CRITERIA] This promotion item is set to use free, but there are no FreeCriteriaHeaders: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupFree");
                return result;
            }

            if (promotionItem.FreeCriteriaHeaders.Count == 0)
            {
                pLog.Error("[FREE-CRITERIA] This promotion item is set to use free, but there are no FreeCriteriaHeaders: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupFree");
                return result;
            }

            // Only the first FreeCriteriaHeader is examined; details on any later header are
            // ignored by this method.
            if (promotionItem.FreeCriteriaHeaders[0].FreeCriteriaDetails == null)
            {
                pLog.Error("[FREE-CRITERIA] This promotion item is set to use free, but there are no FreeCriteriaDetails: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupFree");
                return result;
            }

            if (promotionItem.FreeCriteriaHeaders[0].FreeCriteriaDetails.Count == 0)
            {
                pLog.Error("[FREE-CRITERIA] This promotion item is set to use free, but there are no FreeCriteriaDetails: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupFree");
                return result;
            }

            // Takes the first free detail whose GroupID matches the applied group. If none
            // matches, the totals below are still computed, but the method returns null.
            FreeCriteriaDetail myLink = promotionItem.FreeCriteriaHeaders[0].FreeCriteriaDetails
                                                    .Where(m => m.GroupID == groupApplied.ID)
                                                    .FirstOrDefault();

            // Entry header IDs are keyed by the guest and the promotion item ID. Earlier entries
            // of any kind for this item are found here, and the detail type narrows them next.
            List<int> entryHeaders = entryImp.GetEntryHeaderIDList(dapperCon, guestInfo, promotionItem.ID);

            // A freshly built TotalsDDF is kept when the guest has no entry headers, so the
            // arithmetic below runs without a null check.
            TotalsDDF totalsFree = new TotalsDDF();

            if (entryHeaders != null && entryHeaders.Count > 0)
            {
                List<EntryDetailTx> entryDetails = entryImp.GetEntryDetailRecords(dapperCon, EntryDetailType.Free, entryHeaders);

                // Only details of type Free are totalled, so entries issued under other criteria
                // kinds do not reduce the free allowance.
                totalsFree = totalsImp.TotalIssued(db, dapperCon, entryDetails, promotionItem, guestInfo);
            }

            if (myLink != null)
            {
                result = new QCriteriaItemDTO();
                result.CriteriaID = myLink.ID;
                result.Group = true;
                result.Tier = false;
                result.Total = myLink.FreeCount;
                // TotalIssued is reported net of cancellations. For example, 2 issued and 1
                // cancelled is reported as 1.
                result.TotalIssued = totalsFree.TotalIssued - totalsFree.TotalCancelled;
                // Available is the free count minus the net issued. With FreeCount 3, 2 issued and
                // 1 cancelled, this gives 3 - 2 + 1 = 2. With FreeCount 3 and 5 issued, it gives
                // -2, which the check below lifts to 0.
                result.TotalAvailable = result.Total - totalsFree.TotalIssued + totalsFree.TotalCancelled;
                result.TotalRedeemed = totalsFree.TotalRedeemed;
                result.TotalCancelled = totalsFree.TotalCancelled;
                result.DisplayName = "FREE";
                if (result.TotalAvailable < 0)
                {
                    result.TotalAvailable = 0;
                }
            }

            Stop_DebugSectionTimings("DetermineGroupFree");

            return result;
        }

        /// <summary>
        /// Determine the group criteria for points.
        /// </summary>
        /// <param name="db"></param>
        /// <param name="dapperCon"></param>
        /// <param name="promotionItem"></param>
        /// <param name="guestInfo"></param>
        /// <param name="groupApplied"></param>
        /// <param name="enquiryResults"></param>
        /// <returns></returns>
        public List<QCriteriaItemDTO> DetermineGroupPoints(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo, Models.System.Group groupApplied, ref ProviderEnquiryHeader enquiryResults)
        {
            // Timing covers the whole method, including the provider call made through the
            // Wrapper.
            Start_DebugSectionTimings();

            List<QCriteriaItemDTO> result = null;

            if (promotionItem.PromotionItemDetails == null)
            {
                pLog.Error("[POINTS-CRITERIA] There is no detail attached to this promotion item: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupPoints");
                return result;
            }

            if (promotionItem.PromotionItemDetails.Count == 0)
            {
                pLog.Error("[POINTS-CRITERIA] There is no detail attached to this promotion item: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupPoints");
                return result;
            }

            // Only the first PromotionItemDetails entry decides whether points criteria apply to
            // this item.
            if (!promotionItem.PromotionItemDetails[0].UsePoints)
            {
                pLog.Info("[POINTS-CRITERIA] This promotion item is not set to use points: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupPoints");
                return result;
            }

            if (promotionItem.PointsCriteriaHeaders == null)
            {
                pLog.Error("[POINTS-CRITERIA] This promotion item is set to use points, but there are no PointsCriteriaHeaders: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupPoints");
                return result;
            }

            if (promotionItem.PointsCriteriaHeaders.Count == 0)
            {
                pLog.Error("[POINTS-CRITERIA] This promotion item is set to use points, but there are no PointsCriteriaHeaders: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupPoints");
                return result;
            }

            // This placeholder is overwritten by the provider call inside the using block.
            GuestPoints guestPoints = new GuestPoints();

            Site site = db.Site.GetAll().FirstOrDefault();

            // The Wrapper is disposed when this block ends, so every provider call for this method
            // happens inside it.
            using (Wrapper wrapper = new Wrapper())
            {
                List<string> areaCodes = new List<string>();

                // Area IDs linked to the promotion item are turned into area codes for the points
                // enquiry. Links whose area is not found are skipped, so the list may be shorter
                // than the links or empty.
                foreach (PromotionItemArea AreaLink in promotionItem.PromotionItemAreas)
                {
                    Area myArea = db.Area.Find(x => x.ID == AreaLink.AreaID).FirstOrDefault();
                    if (myArea != null)
                    {
                        areaCodes.Add(myArea.Code);
                    }
                }

                // The provider returns the guest's points per points type, limited by the area
                // codes gathered above.
                guestPoints = providerImp.GetGuestPoints(wrapper, guestInfo, promotionItem, areaCodes);

                // The provider answer is copied onto the caller's enquiry header even when it
                // failed or is null, so the caller can see what the provider returned. The new
                // GuestPoints on the line before is replaced at once.
                enquiryResults.Points = new GuestPoints();
                enquiryResults.Points = guestPoints;

                // Null is returned when the provider call fails. An empty list means the call
                // succeeded but no header, group detail and points type lined up.
                if (guestPoints != null && guestPoints.Success)
                {
                    result = new List<QCriteriaItemDTO>();

                    foreach (PointsCriteriaHeader myCriteria in promotionItem.PointsCriteriaHeaders)
                    {
                        // Unlike the free rule, every detail for the group is kept, so one header
                        // can yield several items, one per detail and matching points type.
                        List<PointsCriteriaDetail> myPointsCriteriaDetail = myCriteria.PointsCriteriaDetails
                                                                                      .Where(m => m.GroupID == groupApplied.ID)
                                                                                      .ToList();

                        if (myPointsCriteriaDetail != null)
                        {
                            foreach (PointsCriteriaDetail myLink in myPointsCriteriaDetail)
                            {
                                if (myLink != null)
                                {
                                    // A points type from the provider counts only when its ID
                                    // equals the header's PointsTypeID. Types the guest has but
                                    // the header does not name are ignored.
                                    foreach (PointsTypeDTO pointsType in guestPoints.PointsTypes)
                                    {
                                        if (myCriteria.PointsTypeID == pointsType.ID)
                                        {
                                            // The entry header lookup is repeated for each
                                            // matching detail and points type, so each item gets
                                            // its own totals query.
                                            List<int> entryHeaders = entryImp.GetEntryHeaderIDList(dapperCon, guestInfo, promotionItem.ID);

                                            TotalsDDF totalsPoints = new TotalsDDF();

                                            if (entryHeaders != null && entryHeaders.Count > 0)
                                            {
                                                // Detail records are narrowed to type Points and to
                                                // this points type's code, so issued counts are kept
                                                // apart per points type.
                                                List<EntryDetailTx> entryDetails = entryImp.GetEntryDetailRecords(dapperCon, EntryDetailType.Points, entryHeaders, pointsType.Code);

                                                totalsPoints = totalsImp.TotalIssued(db, dapperCon, entryDetails, promotionItem, guestInfo);
                                            }

                                            QCriteriaItemDTO ndItem = new QCriteriaItemDTO();
                                            ndItem.CriteriaID = myLink.ID;
                                            // The working amount starts at the guest's balance for
                                            // this points type and may be reduced by the base rule
                                            // before entries are counted.
                                            double myAmount = pointsType.Value;

                                            // With UseBase, a guest below BasePointsRequired gets
                                            // no item at all, because continue moves to the next
                                            // points type. Otherwise the base is taken off when
                                            // SubtractBasePoints is set. For example, 1500 points
                                            // with base 1000 leaves 500 to count.
                                            if (myLink.UseBase)
                                            {
                                                if (myAmount < myLink.BasePointsRequired)
                                                {
                                                    continue;
                                                }
                                                else
                                                {
                                                    if (myLink.SubtractBasePoints)
                                                    {
                                                        myAmount = myAmount - myLink.BasePointsRequired;
                                                    }
                                                }

                                                // Keeps the counted amount from going below zero
                                                // after the base is taken off.
                                                if (myAmount < 0)
                                                {
                                                    myAmount = 0;
                                                }
                                            }

                                            // A PointsRequired of zero gives a Total of zero
                                            // rather than dividing by zero.
                                            if (myLink.PointsRequired == 0)
                                            {
                                                ndItem.Total = 0;
                                            }
                                            else
                                            {
                                                // The amount is cut to a whole number before
                                                // dividing, so fractional points never count. For
                                                // example, 600.7 points with 200 required and
                                                // EntryCount 2 gives (600 / 200) * 2 = 6 entries
                                                // earned.
                                                ndItem.Total = ((int)myAmount / myLink.PointsRequired) * myLink.EntryCount;
                                            }
                                            ndItem.PromotionItemPrizeID = myLink.PromotionItemPrizeID;
                                            ndItem.Group = true;
                                            ndItem.Tier = false;
                                            ndItem.RequiredAmount = myLink.PointsRequired;
                                            // Issued is net of cancellations, and available is
                                            // Total minus that net figure, never below 0. For
                                            // example, Total 6 with 4 issued and 1 cancelled gives
                                            // issued 3 and available 3.
                                            ndItem.TotalIssued = totalsPoints.TotalIssued - totalsPoints.TotalCancelled;
                                            ndItem.TotalAvailable = ndItem.Total - totalsPoints.TotalIssued + totalsPoints.TotalCancelled;
                                            ndItem.TotalRedeemed = totalsPoints.TotalRedeemed;
                                            ndItem.TotalCancelled = totalsPoints.TotalCancelled;
                                            if (ndItem.TotalAvailable < 0)
                                            {
                                                ndItem.TotalAvailable = 0;
                                            }

                                            // The text shows the guest's full balance for the
                                            // type, not the amount left after the base rule.
                                            ndItem.DisplayString = String.Format("{0} points required {1}, {2} points accumulated {3}",
                                                                            pointsType.Name, myLink.PointsRequired, pointsType.Name, pointsType.Value);
                                            ndItem.DisplayName = pointsType.Name.ToUpper();
                                            ndItem.Code = pointsType.Code.ToUpper();

                                            // The percentage uses the full balance rather than the
                                            // base-adjusted amount and has no upper cap. For
                                            // example, 450 points against 200 required gives 225.
                                            // When either value is not positive, PercentageToNext
                                            // keeps the DTO's default.
                                            if (pointsType.Value > 0 && myLink.PointsRequired > 0)
                                            {
                                                double finalPercentage = (pointsType.Value / myLink.PointsRequired) * 100;
                                                ndItem.PercentageToNext = (int)finalPercentage;
                                            }

                                            result.Add(ndItem);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            Stop_DebugSectionTimings("DetermineGroupPoints");

            return result;
        }

        /// <summary>
        /// Determine the group criteria for visits.
        /// </summary>
        /// <param name="db"></param>
        /// <param name="dapperCon"></param>
        /// <param name="promotionItem"></param>
        /// <param name="guestInfo"></param>
        /// <param name="groupApplied"></param>
        /// <param name="enquiryResults"></param>
        /// <returns></returns>
        public List<QCriteriaItemDTO> DetermineGroupVisits(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo, Models.System.Group groupApplied, ref ProviderEnquiryHeader enquiryResults)
        {
            // Timing covers the whole method, including the provider visits call.
            Start_DebugSectionTimings();

            List<QCriteriaItemDTO> result = null;

            if (promotionItem.PromotionItemDetails == null)
            {
                pLog.Error("[VISITS-CRITERIA] There is no detail attached to this promotion item: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupVisits");
                return result;
            }

            if (promotionItem.PromotionItemDetails.Count == 0)
            {
                pLog.Error("[VISITS-CRITERIA] There is no detail attached to this promotion item: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupVisits");
                return result;
            }

            // Only the first PromotionItemDetails entry decides whether visits criteria apply.
            if (!promotionItem.PromotionItemDetails[0].UseVisits)
            {
                pLog.Info("[VISITS-CRITERIA] This promotion item is not set to use visits: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupVisits");
                return result;
            }

            if (promotionItem.VisitsCriteriaHeaders == null)
            {
                pLog.Error("[VISITS-CRITERIA] This promotion item is set to use points, but there are no VisitsCriteriaHeaders: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupVisits");
                return result;
            }

            if (promotionItem.VisitsCriteriaHeaders.Count == 0)
            {
                pLog.Error("[VISITS-CRITERIA] This promotion item is set to use points, but there are no VisitsCriteriaHeaders: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupVisits");
                return result;
            }

            GuestVisits guestVisits = new GuestVisits();

            Site site = db.Site.GetAll().FirstOrDefault();

            // The Wrapper is disposed when this block ends, so the visits enquiry has to happen
            // inside it.
            using (Wrapper wrapper = new Wrapper())
            {
                // No area codes are passed here, unlike the two points-based methods.
                guestVisits = providerImp.GetGuestVisits(wrapper, guestInfo, promotionItem);

                // The provider answer is stored on the caller's enquiry header whether or not it
                // succeeded. The new GuestVisits is replaced at once.
                enquiryResults.Visits = new GuestVisits();
                enquiryResults.Visits = guestVisits;

                // A failed or null provider answer leaves the result null. A successful one gives
                // at least an empty list.
                if (guestVisits != null && guestVisits.Success)
                {
                    result = new List<QCriteriaItemDTO>();

                    foreach (VisitsCriteriaHeader myCriteria in promotionItem.VisitsCriteriaHeaders)
                    {
                        // Every visits detail for the applied group is kept, giving one item per
                        // detail.
                        List<VisitsCriteriaDetail> myDetails = myCriteria.VisitsCriteriaDetails
                                                                                      .Where(m => m.GroupID == groupApplied.ID)
                                                                                      .ToList();

                        if (myDetails != null)
                        {
                            foreach (VisitsCriteriaDetail myLink in myDetails)
                            {
                                if (myLink != null)
                                {
                                    // Slot and table visits are added together, so the rule counts
                                    // both kinds alike.
                                    int totalVisits = guestVisits.SlotsVisits + guestVisits.TablesVisits;

                                    List<int> entryHeaders = entryImp.GetEntryHeaderIDList(dapperCon, guestInfo, promotionItem.ID);

                                    TotalsDDF totalsVisits = new TotalsDDF();

                                    if (entryHeaders != null && entryHeaders.Count > 0)
                                    {
                                        // Detail records are narrowed to type Visits with no code
                                        // filter, so all visit entries for this item count toward
                                        // issued.
                                        List<EntryDetailTx> entryDetails = entryImp.GetEntryDetailRecords(dapperCon, EntryDetailType.Visits, entryHeaders);

                                        totalsVisits = totalsImp.TotalIssued(db, dapperCon, entryDetails, promotionItem, guestInfo);
                                    }

                                    QCriteriaItemDTO ndItem = new QCriteriaItemDTO();
                                    ndItem.CriteriaID = myLink.ID;
                                    // A VisitsRequired of zero gives a Total of zero rather than
                                    // dividing by zero.
                                    if (myLink.VisitsRequired == 0)
                                    {
                                        ndItem.Total = 0;
                                    }
                                    else
                                    {
                                        // Earned entries are the number of completed visit blocks
                                        // times EntryCount. For example, 9 visits with 3 required
                                        // and EntryCount 2 gives 6.
                                        ndItem.Total = (totalVisits / myLink.VisitsRequired) * myLink.EntryCount;
                                    }
                                    ndItem.PromotionItemPrizeID = myLink.PromotionItemPrizeID;
                                    ndItem.Group = true;
                                    ndItem.Tier = false;
                                    ndItem.RequiredAmount = myLink.VisitsRequired;
                                    // The same netting as the other rules: issued minus cancelled
                                    // is reported, and the available count is never below 0.
                                    ndItem.TotalIssued = totalsVisits.TotalIssued - totalsVisits.TotalCancelled;
                                    ndItem.TotalAvailable = ndItem.Total - totalsVisits.TotalIssued + totalsVisits.TotalCancelled;
                                    ndItem.TotalRedeemed = totalsVisits.TotalRedeemed;
                                    ndItem.TotalCancelled = totalsVisits.TotalCancelled;
                                    if (ndItem.TotalAvailable < 0)
                                    {
                                        ndItem.TotalAvailable = 0;
                                    }
                                    ndItem.DisplayString = String.Format("Visits required {0}, visits accumulated {1}", myLink.VisitsRequired, totalVisits);
                                    ndItem.DisplayName = "Visits";

                                    // Both operands are turned into doubles so a partial block
                                    // still shows progress. For example, 2 visits of 3 required
                                    // gives 66. The value is not capped, so 9 of 3 gives 300.
                                    if (totalVisits > 0 && myLink.VisitsRequired > 0)
                                    {
                                        double finalPercentage = ((double)totalVisits / (double)myLink.VisitsRequired) * 100;
                                        ndItem.PercentageToNext = (int)finalPercentage;
                                    }

                                    result.Add(ndItem);
                                }
                            }
                        }
                    }
                }
            }

            Stop_DebugSectionTimings("DetermineGroupVisits");

            return result;
        }

        /// <summary>
        /// Determine the group criteria for purchase.
        /// </summary>
        /// <param name="db"></param>
        /// <param name="dapperCon"></param>
        /// <param name="promotionItem"></param>
        /// <param name="guestInfo"></param>
        /// <param name="groupApplied"></param>
        /// <param name="enquiryResults"></param>
        /// <returns></returns>
        public List<QCriteriaItemDTO> DetermineGroupPurchase(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo, Models.System.Group groupApplied, ref ProviderEnquiryHeader enquiryResults)
        {
            // Timing covers the whole method, including the balance enquiry.
            Start_DebugSectionTimings();

            List<QCriteriaItemDTO> result = null;

            if (promotionItem.PromotionItemDetails == null)
            {
                pLog.Error("[PURCHASE-CRITERIA] There is no detail attached to this promotion item: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupPurchase");
                return result;
            }

            if (promotionItem.PromotionItemDetails.Count == 0)
            {
                pLog.Error("[PURCHASE-CRITERIA] There is no detail attached to this promotion item: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupPurchase");
                return result;
            }

            // Only the first PromotionItemDetails entry decides whether purchase criteria apply.
            if (!promotionItem.PromotionItemDetails[0].UsePurchase)
            {
                pLog.Info("[PURCHASE-CRITERIA] This promotion item is not set to use purchase: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupPurchase");
                return result;
            }

            if (promotionItem.PurchaseCriteriaHeaders == null)
            {
                pLog.Error("[PURCHASE-CRITERIA] This promotion item is set to use points, but there are no PurchaseCriteriaHeaders: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupPurchase");
                return result;
            }

            if (promotionItem.PurchaseCriteriaHeaders.Count == 0)
            {
                pLog.Error("[PURCHASE-CRITERIA] This promotion item is set to use points, but there are no PurchaseCriteriaHeaders: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupPurchase");
                return result;
            }

            GuestBalanceDTO guestBalance = new GuestBalanceDTO();

            // The site is read here but takes no part in the purchase calculation below.
            Site site = db.Site.GetAll().FirstOrDefault();

            using (Wrapper wrapper = new Wrapper())
            {
                // The balance comes straight from the Wrapper by account number, without the
                // provider helper or area codes used by the points methods.
                guestBalance = wrapper.GetGuestBalancesByAccountNumber(false, guestInfo.AccountNumber);

                // The balance answer is stored on the caller's enquiry header whatever its
                // outcome. The new GuestBalanceDTO is replaced at once.
                enquiryResults.Balance = new GuestBalanceDTO();
                enquiryResults.Balance = guestBalance;

                if (guestBalance != null && guestBalance.Success)
                {
                    result = new List<QCriteriaItemDTO>();

                    foreach (PurchaseCriteriaHeader myCriteria in promotionItem.PurchaseCriteriaHeaders)
                    {
                        //Test Detail based on group
                        List<PurchaseCriteriaDetail> myPurchaseCriteriaDetail = myCriteria.PurchaseCriteriaDetails
                                                                                          .Where(m => m.GroupID == groupApplied.ID)
                                                                                          .ToList();

                        if (myPurchaseCriteriaDetail != null)
                        {
                            foreach (PurchaseCriteriaDetail myLink in myPurchaseCriteriaDetail)
                            {
                                if (myLink != null)
                                {
                                    // Balance point types are matched to the header's
                                    // PointsTypeID, the same way as in the points rule.
                                    foreach (PointsTypeDTO pointsType in guestBalance.PointsTypes)
                                    {
                                        if (myCriteria.PointsTypeID == pointsType.ID)
                                        {
                                            // Entry headers are queried through the data service
                                            // by account number and promotion item, not through
                                            // the entry helper as in the other methods.
                                            List<int> entryHeaders = db.EntryHeaderTx.Find(m => m.AccountNumber == guestInfo.AccountNumber
                                                                                      && m.PromotionItemID == promotionItem.ID)
                                                                               .Select(t => t.ID).ToList();

                                            TotalsDDF totalsPoints = new TotalsDDF();

                                            if (entryHeaders != null && entryHeaders.Count > 0)
                                            {
                                                // Only PointsCost detail records are totalled, with
                                                // no points-type code filter, so purchases under
                                                // every points type count toward this item.
                                                List<EntryDetailTx> entryDetails = entryImp.GetEntryDetailRecords(dapperCon, EntryDetailType.PointsCost, entryHeaders);

                                                totalsPoints = totalsImp.TotalIssued(db, dapperCon, entryDetails, promotionItem, guestInfo);
                                            }

                                            QCriteriaItemDTO ndItem = new QCriteriaItemDTO();
                                            ndItem.CriteriaID = myLink.ID;

                                            // A PointsCost of zero gives a Total of zero rather
                                            // than dividing by zero.
                                            if (myLink.PointsCost == 0)
                                            {
                                                ndItem.Total = 0;
                                            }
                                            else
                                            {
                                                // The guest's balance cut to a whole number is
                                                // divided by the cost, with no EntryCount
                                                // multiplier. For example, 1000 points at a cost of
                                                // 250 gives 4 purchasable entries.
                                                ndItem.Total = (int)pointsType.Value / myLink.PointsCost;
                                            }
                                            ndItem.PromotionItemPrizeID = myLink.PromotionItemPrizeID;
                                            ndItem.Group = true;
                                            ndItem.Tier = false;
                                            ndItem.RequiredAmount = myLink.PointsCost;

                                            // Unlike the other rules, TotalIssued is the raw
                                            // issued count without cancellations taken off, and
                                            // TotalAvailable is not assigned in this method.
                                            ndItem.TotalIssued = totalsPoints.TotalIssued;
                                            ndItem.TotalRedeemed = totalsPoints.TotalRedeemed;
                                            ndItem.TotalCancelled = totalsPoints.TotalCancelled;

                                            ndItem.DisplayString = String.Format("{0} points required {1}, {2} points accumulated {3}",
                                                                            pointsType.Name, myLink.PointsCost, pointsType.Name, pointsType.Value);
                                            ndItem.DisplayName = pointsType.Name.ToUpper();
                                            ndItem.Code = pointsType.Code.ToUpper();

                                            // The percentage is balance over cost and has no upper
                                            // cap. For example, 1000 points at a cost of 250 gives
                                            // 400.
                                            if (pointsType.Value > 0 && myLink.PointsCost > 0)
                                            {
                                                double finalPercentage = (pointsType.Value / myLink.PointsCost) * 100;
                                                ndItem.PercentageToNext = (int)finalPercentage;
                                            }

                                            result.Add(ndItem);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            Stop_DebugSectionTimings("DetermineGroupPurchase");

            return result;
        }

        /// <summary>
        /// Determine the group criteria for points bonus.
        /// </summary>
        /// <param name="db"></param>
        /// <param name="dapperCon"></param>
        /// <param name="promotionItem"></param>
        /// <param name="guestInfo"></param>
        /// <param name="groupApplied"></param>
        /// <param name="enquiryResults"></param>
        /// <returns></returns>
        public List<QCriteriaItemDTO> DetermineGroupPointsBonus(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo, Models.System.Group groupApplied, ref ProviderEnquiryHeader enquiryResults)
        {
            // Timing covers the whole method, including the provider points call.
            Start_DebugSectionTimings();

            List<QCriteriaItemDTO> result = null;

            if (promotionItem.PromotionItemDetails == null)
            {
                pLog.Error("[POINTS-BONUS-CRITERIA] There is no detail attached to this promotion item: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupPointsBonus");
                return result;
            }

            if (promotionItem.PromotionItemDetails.Count == 0)
            {
                pLog.Error("[POINTS-BONUS-CRITERIA] There is no detail attached to this promotion item: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupPointsBonus");
                return result;
            }

            // Only the first PromotionItemDetails entry decides whether bonus criteria apply.
            if (!promotionItem.PromotionItemDetails[0].UseBonus)
            {
                pLog.Info("[POINTS-BONUS-CRITERIA] This promotion item is not set to use bonus: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupPointsBonus");
                return result;
            }

            if (promotionItem.PointsBonusCriteriaHeaders == null)
            {
                pLog.Error("[POINTS-BONUS-CRITERIA] This promotion item is set to use points, but there are no PointsBonusCriteriaHeaders: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupPointsBonus");
                return result;
            }

            if (promotionItem.PointsBonusCriteriaHeaders.Count == 0)
            {
                pLog.Error("[POINTS-BONUS-CRITERIA] This promotion item is set to use points, but there are no PointsBonusCriteriaHeaders: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineGroupPointsBonus");
                return result;
            }

            GuestPoints guestPoints = new GuestPoints();

            Site site = db.Site.GetAll().FirstOrDefault();

            using (Wrapper wrapper = new Wrapper())
            {
                // Area codes are gathered the same way as in DetermineGroupPoints, and missing
                // areas are skipped.
                List<string> areaCodes = new List<string>();

                foreach (PromotionItemArea AreaLink in promotionItem.PromotionItemAreas)
                {
                    Area myArea = db.Area.Find(x => x.ID == AreaLink.AreaID).FirstOrDefault();
                    if (myArea != null)
                    {
                        areaCodes.Add(myArea.Code);
                    }
                }

                guestPoints = providerImp.GetGuestPoints(wrapper, guestInfo, promotionItem, areaCodes);

                // The points answer is stored on the caller's enquiry header even on failure.
                // Calling both points methods on the same header leaves whichever answer came
                // last.
                enquiryResults.Points = new GuestPoints();
                enquiryResults.Points = guestPoints;

                if (guestPoints != null && guestPoints.Success)
                {
                    result = new List<QCriteriaItemDTO>();

                    foreach (PointsBonusCriteriaHeader myCriteria in promotionItem.PointsBonusCriteriaHeaders)
                    {
                        // Only the first bonus detail for the group is used per header, so each
                        // header and matching points type yields at most one item.
                        PointsBonusCriteriaDetail myPointsBonusCriteriaDetail = myCriteria.PointsBonusCriteriaDetails
                                                                                      .Where(m => m.GroupID == groupApplied.ID)
                                                                                      .FirstOrDefault();

                        if (myPointsBonusCriteriaDetail != null)
                        {
                            foreach (PointsTypeDTO pointsType in guestPoints.PointsTypes)
                            {
                                if (myCriteria.PointsTypeID == pointsType.ID)
                                {
                                    List<int> entryHeaders = entryImp.GetEntryHeaderIDList(dapperCon, guestInfo, promotionItem.ID);

                                    TotalsDDF totalsBonus = new TotalsDDF();

                                    if (entryHeaders != null && entryHeaders.Count > 0)
                                    {
                                        // Bonus entries are totalled per points type code, kept
                                        // apart from ordinary points entries by the PointsBonus
                                        // detail type.
                                        List<EntryDetailTx> entryDetails = entryImp.GetEntryDetailRecords(dapperCon, EntryDetailType.PointsBonus, entryHeaders, pointsType.Code);

                                        totalsBonus = totalsImp.TotalIssued(db, dapperCon, entryDetails, promotionItem, guestInfo);
                                    }

                                    QCriteriaItemDTO ndItem = new QCriteriaItemDTO();
                                    ndItem.CriteriaID = myPointsBonusCriteriaDetail.ID;
                                    // A PointsRequired of zero gives a Total of zero.
                                    if (myPointsBonusCriteriaDetail.PointsRequired == 0)
                                    {
                                        ndItem.Total = 0;
                                    }
                                    else
                                    {
                                        // The bonus is all or nothing: reaching the threshold
                                        // grants EntryCount entries once, without multiples. With
                                        // 1000 required, 999.9 points is cut to 999 and earns
                                        // nothing, so Total keeps its default, while 2500 earns
                                        // just EntryCount.
                                        if ((int)pointsType.Value >= myPointsBonusCriteriaDetail.PointsRequired)
                                        {
                                            ndItem.Total = myPointsBonusCriteriaDetail.EntryCount;
                                        }
                                    }
                                    // No PromotionItemPrizeID is copied onto bonus items, unlike
                                    // the points, visits and purchase items.
                                    ndItem.Group = true;
                                    ndItem.Tier = false;
                                    ndItem.RequiredAmount = myPointsBonusCriteriaDetail.PointsRequired;
                                    // Issued is net of cancellations, and available is the bonus
                                    // Total minus that net figure, never below 0.
                                    ndItem.TotalIssued = totalsBonus.TotalIssued - totalsBonus.TotalCancelled;
                                    ndItem.TotalAvailable = ndItem.Total - totalsBonus.TotalIssued + totalsBonus.TotalCancelled;
                                    ndItem.TotalRedeemed = totalsBonus.TotalRedeemed;
                                    ndItem.TotalCancelled = totalsBonus.TotalCancelled;
                                    if (ndItem.TotalAvailable < 0)
                                    {
                                        ndItem.TotalAvailable = 0;
                                    }
                                    ndItem.DisplayString = String.Format("{0} points required {1}, {2} points accumulated {3}",
                                                                    pointsType.Name, myPointsBonusCriteriaDetail.PointsRequired, pointsType.Name, pointsType.Value);
                                    ndItem.DisplayName = pointsType.Name.ToUpper();
                                    ndItem.Code = pointsType.Code.ToUpper();

                                    // The percentage compares the full balance with the threshold
                                    // and is not capped. For example, 2500 against 1000 gives 250.
                                    if (pointsType.Value > 0 && myPointsBonusCriteriaDetail.PointsRequired > 0)
                                    {
                                        double finalPercentage = (pointsType.Value / myPointsBonusCriteriaDetail.PointsRequired) * 100;
                                        ndItem.PercentageToNext = (int)finalPercentage;
                                    }

                                    result.Add(ndItem);
                                }
                            }
                        }
                    }
                }
            }

            Stop_DebugSectionTimings("DetermineGroupPointsBonus");

            return result;
        }
        #endregion
        #region Private Methods For Timing

        /// <summary>
        /// Any running timer is stopped and replaced, so each public method measures only its own
        /// run from this point.
        /// </summary>
        private void Start_DebugSectionTimings()
        {
            _sectionStopWatch?.Stop();
            _sectionStopWatch = new Stopwatch();
            _sectionStopWatch.Start();
        }

        /// <summary>
        /// Reads the field without a null check, so a Start_DebugSectionTimings call on this
        /// instance must come first.
        /// </summary>
        private void Stop_DebugSectionTimings(string section)
        {
            _sectionStopWatch.Stop();

            // Writes hours, minutes, seconds and hundredths. For example, 1.234 seconds becomes
            // 00:00:01.23, because 234 milliseconds divided by 10 is 23. Whole days are not shown
            // because only Elapsed.Hours is used.
            var elapsedTime = string.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                _sectionStopWatch.Elapsed.Hours, _sectionStopWatch.Elapsed.Minutes,
                _sectionStopWatch.Elapsed.Seconds,
                _sectionStopWatch.Elapsed.Milliseconds / 10);

            tLog.Debug("[SECTION TIMING] - " + section + " --> " + elapsedTime);
        }

        #endregion
    }
}
