/*
 * Works out, for one guest and one promotion item, how many entries each criteria kind grants,
 * gated by flags on the item's first PromotionItemDetail. Five of the Determine methods pick
 * criteria details by guestInfo.Tier.ID; the points, bonus, visits and purchase paths call the
 * provider through a short-lived Wrapper and store what it returns in the caller's
 * ProviderEnquiryHeader. Each entitlement is then set against entries already given out: Issued
 * fetches the guest's entry headers and totals their details of the matching EntryDetailType, Net
 * turns those totals into issued and available counts, and Show adds points-type labels and
 * progress.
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
using System.Data.SqlClient;
using System.Linq;

namespace RuleEngine.Implementations
{
    /// <summary>
    /// The tier path: the rules of Group, with the criteria details matched by the guest's tier
    /// instead of the applied group. Each method returns null when the rule is off, not configured,
    /// or the provider enquiry fails.
    /// </summary>
    public class Tier : ITier
    {
        /// <summary>
        /// Helper instances live for the Tier object; Issued uses totalsImp and entryImp, and the
        /// points and visits enquiries go through providerImp.
        /// </summary>
        ITotal totalsImp = new Total();
        IProvider providerImp = new ProviderImp();
        IEntry entryImp = new Entry();

        public QCriteriaItemDTO DetermineTierFree(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo)
        {
            // Only the first free criteria header is consulted, and guestInfo.Tier must be set for
            // the tier lookup below.
            if (!Uses(promotionItem, d => d.UseFree) || promotionItem.FreeCriteriaHeaders == null || promotionItem.FreeCriteriaHeaders.Count == 0
                || promotionItem.FreeCriteriaHeaders[0].FreeCriteriaDetails == null)
                return null;

            // If several details share the guest's tier, FirstOrDefault takes the earliest and
            // ignores the rest.
            FreeCriteriaDetail myLink = promotionItem.FreeCriteriaHeaders[0].FreeCriteriaDetails.FirstOrDefault(m => m.TierID == guestInfo.Tier.ID);
            if (myLink == null)
                return null;

            // The entitlement is the detail's FreeCount; Net subtracts Free entries already
            // issued, looked up with no points-type code.
            return Net(new QCriteriaItemDTO { CriteriaID = myLink.ID, Total = myLink.FreeCount, DisplayName = "FREE" },
                       Issued(db, dapperCon, promotionItem, guestInfo, EntryDetailType.Free, null));
        }

        public List<QCriteriaItemDTO> DetermineTierPoints(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo, ref ProviderEnquiryHeader enquiryResults)
        {
            if (!Uses(promotionItem, d => d.UsePoints) || promotionItem.PointsCriteriaHeaders == null || promotionItem.PointsCriteriaHeaders.Count == 0)
                return null;

            // The enquiry is stored in the caller's header before the success check, so a failed
            // result is still visible to the caller.
            GuestPoints guestPoints = enquiryResults.Points = GetPoints(db, promotionItem, guestInfo);
            if (guestPoints == null || !guestPoints.Success)
                return null;

            var result = new List<QCriteriaItemDTO>();
            // One result item is produced for each tier detail paired with each returned points
            // type whose ID matches the header's PointsTypeID; a header with no match adds
            // nothing.
            foreach (PointsCriteriaHeader myCriteria in promotionItem.PointsCriteriaHeaders)
                foreach (PointsCriteriaDetail myLink in myCriteria.PointsCriteriaDetails.Where(m => m.TierID == guestInfo.Tier.ID))
                    foreach (PointsTypeDTO pointsType in guestPoints.PointsTypes.Where(p => p.ID == myCriteria.PointsTypeID))
                    {
                        double myAmount = pointsType.Value;
                        if (myLink.UseBase)
                        {
                            // Below the base the guest gets no item for this points type.
                            if (myAmount < myLink.BasePointsRequired)
                                continue;
                            // Example: 1,250 points with a base of 200 subtracted, PointsRequired
                            // 100 and EntryCount 2 give (1050 / 100) * 2 = 20; without
                            // subtracting, 12 * 2 = 24.
                            if (myLink.SubtractBasePoints)
                                myAmount = Math.Max(0, myAmount - myLink.BasePointsRequired);
                        }

                        // Casting to int drops fractional points before the integer division, and
                        // a PointsRequired of 0 yields 0 instead of a division by zero.
                        var ndItem = new QCriteriaItemDTO
                        {
                            CriteriaID = myLink.ID,
                            PromotionItemPrizeID = myLink.PromotionItemPrizeID,
                            RequiredAmount = myLink.PointsRequired,
                            Total = myLink.PointsRequired == 0 ? 0 : ((int)myAmount / myLink.PointsRequired) * myLink.EntryCount
                        };
                        // Issued is queried with this points type's code; Net runs first, then
                        // Show fills the display fields.
                        result.Add(Show(Net(ndItem, Issued(db, dapperCon, promotionItem, guestInfo, EntryDetailType.Points, pointsType.Code)), pointsType));
                    }

            return result;
        }

        public List<QCriteriaItemDTO> DetermineTierVisits(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo, ref ProviderEnquiryHeader enquiryResults)
        {
            if (!Uses(promotionItem, d => d.UseVisits) || promotionItem.VisitsCriteriaHeaders == null || promotionItem.VisitsCriteriaHeaders.Count == 0)
                return null;

            GuestVisits guestVisits;
            // A new Wrapper is opened and disposed for this one enquiry.
            using (Wrapper wrapper = new Wrapper())
            {
                // The visits result is stored in the caller's header before its Success is
                // checked.
                guestVisits = enquiryResults.Visits = providerImp.GetGuestVisits(wrapper, guestInfo, promotionItem);
            }
            if (guestVisits == null || !guestVisits.Success)
                return null;

            // Slots and tables visits are added into one count that every tier detail below is
            // measured against.
            int totalVisits = guestVisits.SlotsVisits + guestVisits.TablesVisits;
            var result = new List<QCriteriaItemDTO>();
            foreach (VisitsCriteriaHeader myCriteria in promotionItem.VisitsCriteriaHeaders)
                foreach (VisitsCriteriaDetail myLink in myCriteria.VisitsCriteriaDetails.Where(m => m.TierID == guestInfo.Tier.ID))
                {
                    // Example: 7 visits, VisitsRequired 3 and EntryCount 2 give (7 / 3) * 2 = 4
                    // entries before Net subtracts issued Visits entries.
                    var ndItem = Net(new QCriteriaItemDTO
                    {
                        CriteriaID = myLink.ID,
                        PromotionItemPrizeID = myLink.PromotionItemPrizeID,
                        RequiredAmount = myLink.VisitsRequired,
                        Total = myLink.VisitsRequired == 0 ? 0 : (totalVisits / myLink.VisitsRequired) * myLink.EntryCount,
                        DisplayString = String.Format("Visits required {0}, visits accumulated {1}", myLink.VisitsRequired, totalVisits),
                        DisplayName = "Visits"
                    }, Issued(db, dapperCon, promotionItem, guestInfo, EntryDetailType.Visits, null));
                    // The percentage is of one step and can pass 100: 7 visits against 3 required
                    // gives 233.
                    if (totalVisits > 0 && myLink.VisitsRequired > 0)
                        ndItem.PercentageToNext = (int)((double)totalVisits / myLink.VisitsRequired * 100);
                    result.Add(ndItem);
                }

            return result;
        }

        public List<QCriteriaItemDTO> DetermineTierPurchase(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo, ref ProviderEnquiryHeader enquiryResults)
        {
            if (!Uses(promotionItem, d => d.UsePurchase) || promotionItem.PurchaseCriteriaHeaders == null || promotionItem.PurchaseCriteriaHeaders.Count == 0)
                return null;

            GuestBalanceDTO guestBalance;
            using (Wrapper wrapper = new Wrapper())
            {
                // This path reads the guest's balance rather than play, requesting it without
                // guest info; the result goes into enquiryResults.Balance.
                guestBalance = enquiryResults.Balance = wrapper.GetGuestBalancesByAccountNumber(false, guestInfo.AccountNumber);
            }
            if (guestBalance == null || !guestBalance.Success)
                return null;

            var result = new List<QCriteriaItemDTO>();
            foreach (PurchaseCriteriaHeader myCriteria in promotionItem.PurchaseCriteriaHeaders)
                foreach (PurchaseCriteriaDetail myLink in myCriteria.PurchaseCriteriaDetails.Where(m => m.TierID == guestInfo.Tier.ID))
                    foreach (PointsTypeDTO pointsType in guestBalance.PointsTypes.Where(p => p.ID == myCriteria.PointsTypeID))
                    {
                        // As in Group: entries the whole balance could buy; issued is not netted and
                        // nothing is counted as available.
                        TotalsDDF totals = Issued(db, dapperCon, promotionItem, guestInfo, EntryDetailType.PointsCost, null);
                        var ndItem = new QCriteriaItemDTO
                        {
                            CriteriaID = myLink.ID,
                            PromotionItemPrizeID = myLink.PromotionItemPrizeID,
                            RequiredAmount = myLink.PointsCost,
                            Tier = true,
                            Total = myLink.PointsCost == 0 ? 0 : (int)pointsType.Value / myLink.PointsCost,
                            TotalIssued = totals.TotalIssued,
                            TotalRedeemed = totals.TotalRedeemed,
                            TotalCancelled = totals.TotalCancelled
                        };
                        // Net is not called here, so Tier is set in the initializer and
                        // TotalAvailable is left unset.
                        result.Add(Show(ndItem, pointsType));
                    }

            return result;
        }

        public List<QCriteriaItemDTO> DetermineTierPointsBonus(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo, ref ProviderEnquiryHeader enquiryResults)
        {
            if (!Uses(promotionItem, d => d.UseBonus) || promotionItem.PointsBonusCriteriaHeaders == null || promotionItem.PointsBonusCriteriaHeaders.Count == 0)
                return null;

            // GetPoints repeats the provider enquiry, so running both this and DetermineTierPoints
            // queries the provider twice.
            GuestPoints guestPoints = enquiryResults.Points = GetPoints(db, promotionItem, guestInfo);
            if (guestPoints == null || !guestPoints.Success)
                return null;

            var result = new List<QCriteriaItemDTO>();
            foreach (PointsBonusCriteriaHeader myCriteria in promotionItem.PointsBonusCriteriaHeaders)
            {
                // Only the first detail for the guest's tier counts per header; a header without
                // one is skipped.
                PointsBonusCriteriaDetail myLink = myCriteria.PointsBonusCriteriaDetails.FirstOrDefault(m => m.TierID == guestInfo.Tier.ID);
                if (myLink == null)
                    continue;

                foreach (PointsTypeDTO pointsType in guestPoints.PointsTypes.Where(p => p.ID == myCriteria.PointsTypeID))
                {
                    // All or nothing: reaching PointsRequired awards EntryCount once.
                    var ndItem = new QCriteriaItemDTO
                    {
                        CriteriaID = myLink.ID,
                        RequiredAmount = myLink.PointsRequired,
                        Total = myLink.PointsRequired > 0 && (int)pointsType.Value >= myLink.PointsRequired ? myLink.EntryCount : 0
                    };
                    result.Add(Show(Net(ndItem, Issued(db, dapperCon, promotionItem, guestInfo, EntryDetailType.PointsBonus, pointsType.Code)), pointsType));
                }
            }

            return result;
        }

        public QCriteriaItemDTO DetermineTierInjections(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo)
        {
            // The flag here is always true, so this only checks that the item has a detail; no
            // tier filter is applied on this path.
            if (!Uses(promotionItem, d => true))
                return null;

            // Sums the amounts of every uncancelled injection for this item and account; a sum of
            // 0 returns null rather than an empty item.
            int totalInjected = db.EntryInjection.Find(m => m.PromotionItemID == promotionItem.ID && m.AccountNumber == guestInfo.AccountNumber && !m.Cancelled)
                                                 .Sum(s => s.Amount);
            if (totalInjected == 0)
                return null;

            // CriteriaID is 0 because there is no criteria detail on this path.
            return Net(new QCriteriaItemDTO { CriteriaID = 0, Total = totalInjected, DisplayName = "INJECTED" },
                       Issued(db, dapperCon, promotionItem, guestInfo, EntryDetailType.Injection, null));
        }

        private static bool Uses(PromotionItem promotionItem, Func<PromotionItemDetail, bool> flag)
        {
            // Only the first PromotionItemDetail is read; a null or empty list counts as the rule
            // being off.
            return promotionItem.PromotionItemDetails != null && promotionItem.PromotionItemDetails.Count > 0 && flag(promotionItem.PromotionItemDetails[0]);
        }

        private GuestPoints GetPoints(DataService db, PromotionItem promotionItem, GuestInfo guestInfo)
        {
            var areaCodes = new List<string>();
            // Each area link is resolved to its Area code; a link whose Area is not found is
            // dropped from the list.
            foreach (PromotionItemArea areaLink in promotionItem.PromotionItemAreas)
            {
                Area myArea = db.Area.Find(x => x.ID == areaLink.AreaID).FirstOrDefault();
                if (myArea != null)
                    areaCodes.Add(myArea.Code);
            }

            // The Wrapper is disposed as the return leaves the using block, after the provider
            // call has completed.
            using (Wrapper wrapper = new Wrapper())
            {
                return providerImp.GetGuestPoints(wrapper, guestInfo, promotionItem, areaCodes);
            }
        }

        /// <summary>
        /// Issued, redeemed and cancelled entries of one kind for the guest on this item; zero when
        /// the guest has no entry headers.
        /// </summary>
        private TotalsDDF Issued(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo, EntryDetailType type, string pointsTypeCode)
        {
            // The header list is fetched on every call, so a points method repeats it for each
            // matching points type.
            List<int> entryHeaders = entryImp.GetEntryHeaderIDList(dapperCon, guestInfo, promotionItem.ID);
            if (entryHeaders == null || entryHeaders.Count == 0)
                return new TotalsDDF();

            return totalsImp.TotalIssued(db, dapperCon, entryImp.GetEntryDetailRecords(dapperCon, type, entryHeaders, pointsTypeCode), promotionItem, guestInfo);
        }

        /// <summary>
        /// Issued is net of cancellations; available is the entitlement less that, never below zero.
        /// </summary>
        private static QCriteriaItemDTO Net(QCriteriaItemDTO item, TotalsDDF totals)
        {
            item.Tier = true;
            // Group is cleared so the item is marked as tier-derived only.
            item.Group = false;
            item.TotalIssued = totals.TotalIssued - totals.TotalCancelled;
            // Example: Total 10, issued 6 and cancelled 2 give TotalIssued 4 and TotalAvailable 6;
            // issued 15 would give TotalAvailable 0.
            item.TotalAvailable = Math.Max(0, item.Total - totals.TotalIssued + totals.TotalCancelled);
            item.TotalRedeemed = totals.TotalRedeemed;
            item.TotalCancelled = totals.TotalCancelled;
            return item;
        }

        private static QCriteriaItemDTO Show(QCriteriaItemDTO item, PointsTypeDTO pointsType)
        {
            item.DisplayString = String.Format("{0} points required {1}, {2} points accumulated {3}", pointsType.Name, item.RequiredAmount, pointsType.Name, pointsType.Value);
            // ToUpper on Name and Code requires both to be non-null.
            item.DisplayName = pointsType.Name.ToUpper();
            item.Code = pointsType.Code.ToUpper();
            // Value is a double, so 75 of 100 required gives 75 rather than 0; a value past one
            // step gives more than 100.
            if (pointsType.Value > 0 && item.RequiredAmount > 0)
                item.PercentageToNext = (int)(pointsType.Value / item.RequiredAmount * 100);
            return item;
        }
    }
}
