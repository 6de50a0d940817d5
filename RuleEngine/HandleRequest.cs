/*
 * Works out which promotion items a guest qualifies for and builds the list of results that a
 * kiosk or other caller shows. StartOverall reads the active promotions and the guest's matching
 * items with Dapper. It runs each item through StartSingle, which checks the issue period, limit,
 * participation and special filters and then fills criteria lists from either the group rules or
 * the tier rules. It then appends a standalone entry and, when the guest qualifies, a bonus
 * payment entry. GetQualifedPromotions is a lighter listing path that applies only the special
 * filters and builds no criteria or totals. The rule implementation fields and the single section
 * stopwatch belong to the instance, so every call on one HandleRequest shares them.
 */
using AutoMapper;
using Dapper;
using DataAccess.Context;
using DataAccess.DataSource;
using Models.System;
using Models.System.DTO;
using Models.System.DTO.Bonusing;
using Models.System.DTO.Device;
using Models.System.DTO.Engine;
using Models.System.DTO.Provider;
using Models.System.Enumerations;
using Module.Bonusing.Factory;
using Module.Bonusing.Interfaces;
using RuleEngine.Implementations;
using RuleEngine.Interfaces;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;

namespace RuleEngine
{
    /// <summary>
    /// Keeps no request data between calls apart from the rule implementations and the section
    /// stopwatch. Each public method opens its own DataService and SQL connection and disposes them
    /// before returning.
    /// </summary>
    public class HandleRequest
    {
        /// <summary>
        /// Shared by Start_DebugSectionTimings and Stop_DebugSectionTimings. Each start replaces
        /// it, so a stop always reports the most recent section started on this instance.
        /// </summary>
        private Stopwatch _sectionStopWatch;

        /// <summary>
        /// Rule errors and debug messages go to pLog. Every elapsed-time line goes to tLog at Debug
        /// level, so timings appear only when that logger is enabled for Debug.
        /// </summary>
        private static readonly log4net.ILog pLog = log4net.LogManager.GetLogger("rule-engine");
        private static readonly log4net.ILog vLog = log4net.LogManager.GetLogger("verbose");
        private static readonly log4net.ILog tLog = log4net.LogManager.GetLogger("timings");
        /// <summary>
        /// Module name that StartSingle writes into ServiceTiming rows through LogServiceTiming.
        /// </summary>
        private string _module = "QUALIFICATION";

        /// <summary>
        /// Rule implementations used by StartSingle and its helpers. Each HandleRequest creates its
        /// own set when it is constructed.
        /// </summary>
        private ITotal totalsImp = new Implementations.Total();
        private IPeriod periodImp = new Implementations.Period();
        private ILimit limitImp = new Implementations.Limit();
        private IParticipation participationImp = new Implementations.Participation();
        private IGroup groupImp = new Implementations.Group();
        private ITier tierImp = new Implementations.Tier();
        private IEntry entryImp = new Implementations.Entry();
        private IBonus bonusImp = new Implementations.Bonus();

        /// <summary>
        /// Returns one QualifyingDTO per active promotion, each listing the items StartSingle kept,
        /// then one standalone entry, then a bonus payment entry only when the payment
        /// implementation accepts the guest. When useKioskGroup is set, items whose game type the
        /// given kiosk settings do not show are hidden. When diagnose is set, items that fail
        /// participation, filters or processing are kept with their reasons instead of being
        /// dropped.
        /// </summary>
        public List<QualifyingDTO> StartOverall(GuestInfo guestInfo, List<KioskGroupSettingsDTO> lsKioskGroupsSettings, bool useKioskGroup = false, bool diagnose = false)
        {
            // One id per call, passed to every StartSingle as the session group, so all
            // ServiceTiming rows written for this request share it.
            var guid = Guid.NewGuid();
            var sw = new Stopwatch();
            sw.Start();

            var rsp = new List<QualifyingDTO>();
            var qualificationCounter = 0;

            // The entity DataService and the Dapper connection are created once here and passed to
            // StartSingle and the rule implementations, so all per-item work in one call shares
            // them.
            using (DataService db = new DataService(new DbContext()))
            {
                using (SqlConnection dapperCon = new SqlConnection(ConfigurationManager.ConnectionStrings["DefaultConnection"].ToString()))
                {
                    Start_DebugSectionTimings();
                    var lsActivePromotions = new List<Promotion>();

                    // Selects each authorised, active, incomplete promotion that has at least one
                    // item in the active item status. The inner join drops promotions without such
                    // an item, and the GROUP BY folds the one-row-per-item result back into one
                    // row per promotion. Item periods are not checked here, so a promotion whose
                    // items are all out of period is still returned and later gets an empty Items
                    // list.
                    var sql = string.Format(@"SELECT 
                                                P.[ID]
                                                ,P.[UID]
                                                ,P.[Name]
                                                ,P.[PromotionRules]
                                                ,P.[PromotionStatus]
                                                ,P.[CreatedByUserID]
                                                ,P.[LastUpdatedByUserID]
                                                ,P.[Authorised]
                                                ,P.[AuthorisedByUserID]
                                                ,P.[LastUpdatedDateTime]
                                                FROM Promotion P
                                                INNER JOIN PromotionItem ON P.ID = PromotionItem.PromotionID AND PromotionItem.[Status] = {0}
                                                WHERE P.Authorised = 1 AND P.PromotionStatus = {1} AND P.Complete = 0
                                                GROUP BY
                                                P.[ID]
                                                ,P.[UID]
                                                ,P.[Name]
                                                ,P.[PromotionRules]
                                                ,P.[PromotionStatus]
                                                ,P.[CreatedByUserID]
                                                ,P.[LastUpdatedByUserID]
                                                ,P.[Authorised]
                                                ,P.[AuthorisedByUserID]
                                                ,P.[LastUpdatedDateTime]
                                                HAVING COUNT(PromotionItem.ID) > 0", (int)PromotionItemStatus.Active, (int)PromotionStatus.Active);

                    lsActivePromotions = dapperCon.Query<Promotion>(sql).ToList();

                    Stop_DebugSectionTimings("GET ACTIVE PROMOTIONS");

                    // Each promotion gets its own QualifyingDTO, which is added to the response
                    // only after all of its items have been evaluated.
                    foreach (var item in lsActivePromotions)
                    {


                        // Starts as successful and qualified; Items receives only the results
                        // StartSingle did not drop.
                        var qR = new QualifyingDTO();
                        qR.Success = true;
                        qR.Errors = new List<string>();
                        qR.Qualified = true;
                        qR.Promotion = Mapper.Map<PromotionDTO>(item);
                        qR.Items = new List<QItemDTO>();

                        // A failed guest lookup ends the whole call at the first promotion. The
                        // response then holds only that one entry with the guest errors, and
                        // neither the standalone entry nor the bonus payment entry is added. When
                        // there are no active promotions this check is never reached, and the
                        // later sections still run.
                        if (!guestInfo.Success)
                        {
                            qR.Qualified = false;
                            qR.Errors.Add("Guest info error");
                            qR.Errors.AddRange(guestInfo.Errors);
                            rsp.Add(qR);
                            return rsp;
                        }

                        Start_DebugSectionTimings();

                        var lsQualifyingItemIDs = new List<int>();

                        // Returns the ids of this promotion's active, incomplete items whose
                        // period contains the database server's current time, and where the guest
                        // either belongs to a participating group (matched on account number) or
                        // has the code of a participating tier. The outer query reads
                        // PromotionItem once with the two IN lists joined by OR, so an item that
                        // matches both ways still appears once.
                        var qualificationsSql = string.Format(@"SELECT PromotionItem.ID FROM PromotionItem
										                            WHERE 
										                            PromotionItem.ID IN (
											                            SELECT PIP.PromotionItemID FROM PromotionItemParticipant PIP
											                            INNER JOIN PromotionItem ON PIP.PromotionItemID = PromotionItem.ID
											                            INNER JOIN PromotionItemPeriod PIPE ON PIP.PromotionItemID = PIPE.PromotionItemID
											                            INNER JOIN [Group] ON [Group].ID = PIP.GroupID
											                            INNER JOIN GroupMember ON GroupMember.GroupID = [Group].ID
											                            WHERE 
											                            PIP.GroupID IS NOT NULL 
											                            AND AccountNumber = @AccountNumber
											                            AND
											                            PromotionItem.[Status] = {0}
											                            AND
											                            PromotionItem.Complete = 0
                                                                    AND
                                                                    PromotionItem.PromotionID = {1}
											                            AND 
											                            PIPE.StartDateTime <= GETDATE() AND 
											                            PIPE.EndDateTime >= GETDATE()
										                            )
										                            OR PromotionItem.ID IN (
											                            SELECT PIP.PromotionItemID FROM PromotionItemParticipant PIP
											                            INNER JOIN PromotionItem ON PIP.PromotionItemID = PromotionItem.ID
											                            INNER JOIN PromotionItemPeriod PIPE ON PIP.PromotionItemID = PIPE.PromotionItemID
											                            INNER JOIN Tier ON Tier.ID = PIP.TierID
											                            WHERE 
											                            PIP.TierID IS NOT NULL 
											                            AND Tier.Code = @TierCode
											                            AND
											                            PromotionItem.[Status] = {2}
											                            AND
											                            PromotionItem.Complete = 0
                                                                    AND
											                            PromotionItem.PromotionID = {3}
											                            AND
											                            PIPE.StartDateTime <= GETDATE() AND 
											                            PIPE.EndDateTime >= GETDATE()
										                            )",
                                                        (int)PromotionItemStatus.Active,
                                                        item.ID,
                                                        (int)PromotionItemStatus.Active,
                                                        item.ID
                                                        );

                        // Guest values are bound as Dapper parameters. guestInfo.Tier must be set
                        // because its Code is read here, and Distinct removes any repeated id
                        // before the loop.
                        lsQualifyingItemIDs = dapperCon.Query<int>(qualificationsSql, new { AccountNumber = guestInfo.AccountNumber, TierCode = guestInfo.Tier.Code }).ToList().Concat(lsQualifyingItemIDs).Distinct().ToList();

                        Stop_DebugSectionTimings("GET QUALIFYING PROMO ITEMS");

                        // Each id is reloaded as a full entity through the DataService, because
                        // StartSingle and the rule implementations work on the loaded
                        // PromotionItem and its details.
                        foreach (int promotionItemID in lsQualifyingItemIDs)
                        {
                            Start_DebugSectionTimings();

                            var promoItem = db.PromotionItem.Get(promotionItemID);

                            // Kiosk filtering happens before StartSingle, so hidden items are
                            // never evaluated, timed or counted.
                            if (useKioskGroup)
                            {
                                // An item type with no kiosk group setting is not shown.
                                var showPromotionItem = lsKioskGroupsSettings.Find(m => m.GameType == promoItem.Type)?.Show ?? false;
                                if (!showPromotionItem)
                                    continue;
                            }

                            // Indexing the first detail throws when the item has none, and
                            // StartOverall has no catch, so that exception leaves the method.
                            var title = promoItem.PromotionItemDetails[0].Name;

                            Stop_DebugSectionTimings("GET PROMO ITEM DETAIL BEFORE STARTSINGLE()");

                            // StartSingle returns null for items outside their issue period, and,
                            // outside diagnose mode, for items that fail participation, a filter
                            // or processing. Only non-null results are added and counted.
                            var qualificationItem = StartSingle(db, dapperCon, guid, promoItem, guestInfo, diagnose);

                            if (qualificationItem != null)
                            {
                                qR.Items.Add(qualificationItem);
                                qualificationCounter++;
                            }
                        }
                        rsp.Add(qR);
                    }

                    sw.Stop();
                    // Milliseconds / 10 turns the millisecond part into hundredths, so 1,234 ms
                    // elapsed prints as 00:00:01.23. The count logged is the number of items
                    // added, not the number of promotions.
                    var result = String.Format("{0:00}:{1:00}:{2:00}.{3:00} - AccNo: {4}", sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds, sw.Elapsed.Milliseconds / 10, guestInfo.AccountNumber);
                    tLog.Debug($"[QUALIFICATIONS] StartOverall Time : {result}; PromotionItems: {qualificationCounter}");

                    
                    // Standalone
                    var qStandAloneDTO = new QualifyingDTO();
                    // The standalone entry is always appended, whatever the promotions produced.
                    // Its items come from StandaloneRequestHandler with the same kiosk settings
                    // and diagnose flag.
                    qStandAloneDTO.IsStandalone = true;
                    var standaloneRequestHandler = new StandaloneRequestHandler();
                    qStandAloneDTO.StandaloneItems = standaloneRequestHandler.StartOverall(guestInfo, lsKioskGroupsSettings, useKioskGroup, diagnose);
                    
                    rsp.Add(qStandAloneDTO);
                    
                    // Bonus Payment
                    var qBonusPaymentDTO = new QualifyingDTO();
                    qBonusPaymentDTO.IsBonusPayment = true;
                    // The payment implementation is obtained from PaymentFactory on every call and
                    // is given the same DataService.
                    IPaymentQualification paymentImp = PaymentFactory.GetPaymentImplementation();
                    // The bonus payment entry is appended only when QualifiesForBonus is true. It
                    // then carries the single header that GetQualifications returns for the guest.
                    if (paymentImp.QualifiesForBonus(db, guestInfo))
                    {
                        var qualifyingHeader = paymentImp.GetQualifications(db, guestInfo);
                        qBonusPaymentDTO.IsBonusPayment = true;
                        qBonusPaymentDTO.Qualified = true;
                        qBonusPaymentDTO.BonusQualifications = new List<BonusQualifyingHeader> { qualifyingHeader };
                        rsp.Add(qBonusPaymentDTO);
                    }

                    // The list holds promotions in the order the query returned them, then the
                    // standalone entry, then the optional bonus payment entry. The last two can be
                    // told apart by IsStandalone and IsBonusPayment.
                    return rsp;
                }
            }

        }
        /// <summary>
        /// Evaluates one promotion item for one guest and returns a QItemDTO, or null when the item
        /// is dropped. The steps run in this order: issue period, limit, participation, special
        /// filters, criteria from the group or tier rules, game-specific data, totals and entries.
        /// A failing period drops the item in every mode, and a reached limit only adds a reason.
        /// Failed participation or filters set Qualified to false and drop the item unless diagnose
        /// is true.
        /// </summary>
        public QItemDTO StartSingle(DataService db, SqlConnection dapperCon, Guid sessionGroup, PromotionItem promotionItem, GuestInfo guestInfo, bool diagnose)
        {
            var qualifiedItem = new QItemDTO();


            try
            {
                string result = "";
                var sw = new Stopwatch();
                sw.Start();

                // One provider enquiry result, passed by ref through the points, visits, purchase
                // and points bonus calls. Whatever it holds afterwards is stored on the item for
                // the incentivisor step.
                var cachedResponse = new ProviderEnquiryHeader();

                qualifiedItem.Reasons = new List<string>();
                // The item is mapped before any check, so even a failing result kept in diagnose
                // mode carries its promotion item.
                qualifiedItem.PromotionItem = Mapper.Map<PromotionItemDTO>(promotionItem);
                // Free, Points, Purchase and Visits start null and are replaced by lists, possibly
                // empty, in whichever rule branch runs below.
                qualifiedItem.Free = null;
                qualifiedItem.Points = null;
                qualifiedItem.Purchase = null;
                qualifiedItem.Visits = null;



                // First() throws for an item with no details. The catch below handles it and,
                // outside diagnose mode, the item is dropped.
                var detail = promotionItem.PromotionItemDetails.First();
                string issuePeriodReason = "";
                // An item outside its issue period is dropped in every mode, diagnose included.
                if (!periodImp.DetermineValidIssuePeriod(promotionItem, ref issuePeriodReason))
                {
                    qualifiedItem.OutOfIssuePeriod = true;
                    qualifiedItem.Reasons.Add("The promotion item is not within an active period. " + issuePeriodReason);
                    return null;
                }

                string limitReachedReason = "";
                // A reached limit records its reason but does not clear Qualified or stop the
                // remaining checks.
                qualifiedItem.LimitReached = limitImp.IsItemLimitReached(db, promotionItem, ref limitReachedReason);
                if (qualifiedItem.LimitReached) { qualifiedItem.Reasons.Add(string.Format("Limit Reached: {0}", limitReachedReason)); }

                if (!participationImp.DetermineParticipation(db, dapperCon, promotionItem, guestInfo))
                {
                    qualifiedItem.Qualified = false;
                    qualifiedItem.Reasons.Add("Customer does not form part of any tier, group, age or gender required");
                    // Outside diagnose mode the first failure ends the method. In diagnose mode
                    // Qualified stays false and every later step still runs, so each further
                    // reason is also collected.
                    if (!diagnose)
                        return null;
                }
                else
                {
                    qualifiedItem.Qualified = true;
                }


                // Decides which rule family is used for the rest of the method: group criteria
                // when true, tier criteria otherwise. Group members never go through the special
                // filters.
                var groupRuleApplies = participationImp.FormsPartOfGroup(db, dapperCon, promotionItem, guestInfo);
                qualifiedItem.GroupRuleApplies = groupRuleApplies;

                // Filters run only when no group rule applies and ApplySpecialFilterParticipation
                // is true for the item. Each filter is checked only when its own apply check is
                // true, and each failure adds its own reason.
                if (!groupRuleApplies && participationImp.ApplySpecialFilterParticipation(db, promotionItem, guestInfo))
                {

                    // Starts true and is cleared by any failing filter. In diagnose mode all
                    // applicable filters run, so one item can carry several filter reasons.
                    var filtersPassed = true;
                    if (participationImp.DoesBirthdaySpecialFilterApply(promotionItem))
                    {
                        if (!participationImp.DetermineBirthdaySpecialFilter(db, promotionItem, guestInfo))
                        {
                            filtersPassed = false;
                            qualifiedItem.Qualified = false;
                            qualifiedItem.Reasons.Add("Customer does not form part of the birthday filter rules");

                            if (!diagnose)
                                return null;
                        }
                        else
                        {
                            if (filtersPassed)
                            {
                                filtersPassed = true;
                            }
                        }
                    }

                    if (participationImp.DoesAgeSpecialFilterApply(promotionItem))
                    {
                        if (!participationImp.DetermineAgeSpecialFilter(db, promotionItem, guestInfo))
                        {
                            filtersPassed = false;
                            qualifiedItem.Qualified = false;
                            qualifiedItem.Reasons.Add("Customer does not form part of the age filter rules");

                            if (!diagnose)
                                return null;
                        }
                        else
                        {
                            if (filtersPassed)
                            {
                                filtersPassed = true;
                            }
                        }
                    }

                    if (participationImp.DoesGenderSpecialFilterApply(promotionItem))
                    {
                        if (!participationImp.DetermineGenderSpecialFilter(db, promotionItem, guestInfo))
                        {
                            filtersPassed = false;
                            qualifiedItem.Qualified = false;
                            qualifiedItem.Reasons.Add("Customer does not form part of the gender filter rules");
                            if (!diagnose)
                                return null;
                        }
                        else
                        {
                            if (filtersPassed)
                            {
                                filtersPassed = true;
                            }
                        }
                    }

                    if (participationImp.DoesAniversarySpecialFilterApply(promotionItem))
                    {
                        if (!participationImp.DetermineAniversarySpecialFilter(db, promotionItem, guestInfo))
                        {
                            filtersPassed = false;
                            qualifiedItem.Qualified = false;
                            qualifiedItem.Reasons.Add("Customer does not form part of the aniversary filter rules");
                            if (!diagnose)
                                return null;
                        }
                        else
                        {
                            if (filtersPassed)
                            {
                                filtersPassed = true;
                            }
                        }
                    }

                    if (participationImp.DoesSignupSpecialFilterApply(promotionItem))
                    {
                        if (!participationImp.DetermineSignupSpecialFilter(db, promotionItem, guestInfo))
                        {
                            filtersPassed = false;
                            qualifiedItem.Qualified = false;
                            qualifiedItem.Reasons.Add("Customer does not form part of the signup filter rules");
                            if (!diagnose)
                                return null;
                        }
                        else
                        {
                            if (filtersPassed)
                            {
                                filtersPassed = true;
                            }
                        }
                    }

                    // This keeps a failed participation check: in diagnose mode, a failed
                    // participation followed by passing filters stays Qualified false.
                    qualifiedItem.Qualified = qualifiedItem.Qualified && filtersPassed;
                }


                if (groupRuleApplies)
                {
                    // Finds the group whose rules apply to this guest. Its Name is shown as the
                    // applied rule, and the group is passed to every group calculation, to the
                    // game-specific step and to the totals.
                    var groupApplied = participationImp.GetGroupApplied(db, dapperCon, promotionItem, guestInfo);

                    qualifiedItem.RuleAppliedStringValue = groupApplied.Name;

                    qualifiedItem.Free = new List<QCriteriaItemDTO>();
                    // Free and Injected each receive at most one criteria item. The points,
                    // visits, purchase and points bonus calls return lists that are appended
                    // whole.
                    var qDTO = groupImp.DetermineGroupFree(db, dapperCon, promotionItem, guestInfo,  groupApplied);
                    if (qDTO != null)
                    {
                        qualifiedItem.Free.Add(qDTO);
                    }

                    qualifiedItem.Injected = new List<QCriteriaItemDTO>();
                    // On the group path the injected totals come from DetermineInjections in this
                    // class; the tier path asks tierImp instead.
                    var qDTOInjected = DetermineInjections(db, dapperCon, guestInfo, promotionItem);
                    if (qDTOInjected != null)
                    {
                        qualifiedItem.Injected.Add(qDTOInjected);
                    }

                    qualifiedItem.Points = new List<QCriteriaItemDTO>();
                    // The four group criteria calls share cachedResponse by ref, so a later call
                    // can see a provider response stored by an earlier one.
                    var qDTOPoints = groupImp.DetermineGroupPoints(db, dapperCon, promotionItem, guestInfo, groupApplied, ref cachedResponse);
                    if (qDTOPoints != null)
                    {
                        qualifiedItem.Points.AddRange(qDTOPoints);
                    }


                    qualifiedItem.Visits = new List<QCriteriaItemDTO>();
                    var qDTOVisits = groupImp.DetermineGroupVisits(db, dapperCon, promotionItem, guestInfo, groupApplied, ref cachedResponse);
                    if (qDTOVisits != null)
                    {
                        qualifiedItem.Visits.AddRange(qDTOVisits);
                    }

                    qualifiedItem.Purchase = new List<QCriteriaItemDTO>();
                    var qDTOPurchase = groupImp.DetermineGroupPurchase(db, dapperCon, promotionItem, guestInfo, groupApplied, ref cachedResponse);
                    if (qDTOPurchase != null)
                    {
                        qualifiedItem.Purchase.AddRange(qDTOPurchase);
                    }

                    qualifiedItem.PointsBonus = new List<QCriteriaItemDTO>();
                    var qDTOPointsBonus = groupImp.DetermineGroupPointsBonus(db, dapperCon, promotionItem, guestInfo, groupApplied, ref cachedResponse);
                    if (qDTOPointsBonus != null)
                    {
                        qualifiedItem.PointsBonus.AddRange(qDTOPointsBonus);
                    }


                    qualifiedItem.ScheduledBonus = new List<QCriteriaItemDTO>();
                    // Scheduled, contributing and special day bonuses come from bonusImp on both
                    // paths and are not given the applied group.
                    var qDTOScheduledBonus = bonusImp.DetermineScheduledBonus(db, dapperCon, promotionItem, guestInfo);
                    if (qDTOScheduledBonus != null)
                    {
                        qualifiedItem.ScheduledBonus.Add(qDTOScheduledBonus);
                    }

                    qualifiedItem.ContributingBonus = new List<QCriteriaItemDTO>();
                    var qDTOContributingBonus = bonusImp.DetermineContributingBonus(db, dapperCon, promotionItem, guestInfo);
                    if (qDTOContributingBonus != null)
                    {
                        qualifiedItem.ContributingBonus.AddRange(qDTOContributingBonus);
                    }

                    
                    qualifiedItem.SpecialDayBonus = new List<QCriteriaItemDTO>();
                    var qDTOSpecialDayBonus = bonusImp.DetermineSpecialDayBonus(db, dapperCon, promotionItem, guestInfo);
                    if (qDTOSpecialDayBonus != null)
                    {
                        qualifiedItem.SpecialDayBonus.Add(qDTOSpecialDayBonus);
                    }

                    // Stored before PopulateGameSpecificObjects, because the incentivisor step
                    // reads the points in this header and returns early when it is null.
                    qualifiedItem.ProviderEnquiryHeader = cachedResponse;

                    // Passing the applied group lets the incentivisor step select group criteria;
                    // the draw steps do not use it.
                    PopulateGameSpecificObjects(db, dapperCon, guestInfo, groupApplied, ref qualifiedItem);

                    // Totals are calculated only for qualified items, so an unqualified item kept
                    // in diagnose mode has its criteria lists but no totals.
                    if (qualifiedItem.Qualified)
                    {
                        totalsImp.CalculateTotals(ref qualifiedItem, promotionItem, guestInfo, groupApplied);
                    }

                }
                else
                {
                    qualifiedItem.Free = new List<QCriteriaItemDTO>();
                    // On the tier path the guest's tier name is shown as the applied rule.
                    qualifiedItem.RuleAppliedStringValue = guestInfo.Tier.Name;
                    QCriteriaItemDTO qDTO = tierImp.DetermineTierFree(db, dapperCon, promotionItem, guestInfo);
                    if (qDTO != null)
                    {
                        qualifiedItem.Free.Add(qDTO);
                    }


                    qualifiedItem.Injected = new List<QCriteriaItemDTO>();
                    var qDTOInjected = tierImp.DetermineTierInjections(db, dapperCon, promotionItem, guestInfo);
                    if (qDTOInjected != null)
                    {
                        qualifiedItem.Injected.Add(qDTOInjected);
                    }

                    qualifiedItem.Points = new List<QCriteriaItemDTO>();
                    var qDTOPoints = tierImp.DetermineTierPoints(db, dapperCon, promotionItem, guestInfo, ref cachedResponse);
                    if (qDTOPoints != null)
                    {
                        qualifiedItem.Points.AddRange(qDTOPoints);
                    }


                    qualifiedItem.Visits = new List<QCriteriaItemDTO>();
                    var qDTOVisits = tierImp.DetermineTierVisits(db, dapperCon, promotionItem, guestInfo, ref cachedResponse);
                    if (qDTOVisits != null)
                    {
                        qualifiedItem.Visits.AddRange(qDTOVisits);
                    }

                    qualifiedItem.Purchase = new List<QCriteriaItemDTO>();
                    var qDTOPurchase = tierImp.DetermineTierPurchase(db, dapperCon, promotionItem, guestInfo, ref cachedResponse);
                    if (qDTOPurchase != null)
                    {
                        qualifiedItem.Purchase.AddRange(qDTOPurchase);
                    }


                    qualifiedItem.PointsBonus = new List<QCriteriaItemDTO>();
                    var qDTOPointsBonus = tierImp.DetermineTierPointsBonus(db, dapperCon, promotionItem, guestInfo, ref cachedResponse);
                    if (qDTOPointsBonus != null)
                    {
                        qualifiedItem.PointsBonus.AddRange(qDTOPointsBonus);
                    }

                    qualifiedItem.ScheduledBonus = new List<QCriteriaItemDTO>();
                    var qDTOScheduledBonus = bonusImp.DetermineScheduledBonus(db, dapperCon, promotionItem, guestInfo);
                    if (qDTOScheduledBonus != null)
                    {
                        qualifiedItem.ScheduledBonus.Add(qDTOScheduledBonus);
                    }

                    qualifiedItem.ContributingBonus = new List<QCriteriaItemDTO>();
                    var qDTOContributingBonus = bonusImp.DetermineContributingBonus(db, dapperCon, promotionItem, guestInfo);
                    if (qDTOContributingBonus != null)
                    {
                        qualifiedItem.ContributingBonus.AddRange(qDTOContributingBonus);
                    }
                    
                    qualifiedItem.SpecialDayBonus = new List<QCriteriaItemDTO>();
                    var qDTOSpecialDayBonus = bonusImp.DetermineSpecialDayBonus(db, dapperCon, promotionItem, guestInfo);
                    if (qDTOSpecialDayBonus != null)
                    {
                        qualifiedItem.SpecialDayBonus.Add(qDTOSpecialDayBonus);
                    }

                    qualifiedItem.ProviderEnquiryHeader = cachedResponse;

                    // Null in place of a group makes the incentivisor step match points criteria
                    // by the guest's tier id.
                    PopulateGameSpecificObjects(db, dapperCon, guestInfo, null, ref qualifiedItem);
                    if (qualifiedItem.Qualified)
                    {
                        totalsImp.CalculateTotals(ref qualifiedItem, promotionItem, guestInfo, null);
                    }
                }

                // Runs for every item that got this far, qualified or not, and after the totals.
                // It can change the item through the ref parameter.
                entryImp.DetermineEntriesList(db, dapperCon, guestInfo, ref qualifiedItem);

                sw.Stop();
                result = String.Format("{0:00}:{1:00}:{2:00}.{3:00} - AcctNo: {4}, PromoItemID: {5}, PromoItemName: {6}", sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds, sw.Elapsed.Milliseconds / 10, guestInfo.AccountNumber, promotionItem.ID, promotionItem.PromotionItemDetails[0].Name);
                tLog.Debug($"[QUALIFICATIONS] Single Overall Time : {result}");


                // Written last, so the stored time covers the whole evaluation. Rows carry this
                // class's module name and the caller's session group.
                LogServiceTiming(db, sessionGroup, _module, "SINGLE-QUALIFICATION-ENQUIRY", sw);

            }
            catch (Exception ex)
            {
                pLog.Error($"[QUALIFICATIONS-SINGLE] Failed to process qualification single", ex);
                // A qualification that failed part way does not qualify: it is dropped, or kept
                // with the reason in diagnose mode.
                qualifiedItem.Qualified = false;
                // Reasons is null only when the failure happened before the list was created, so
                // the null-conditional call avoids a second exception.
                qualifiedItem.Reasons?.Add("Failed to process the qualification: " + ex.Message);
                if (!diagnose)
                    return null;
            }

            // Reached on success, and in diagnose mode after a failure. StartOverall lists any
            // non-null result.
            return qualifiedItem;
        }

        /// <summary>
        /// Builds the INJECTED criteria line for a group item from the guest's non-cancelled
        /// injections and the injection entries already issued. Returns null when the item has no
        /// details or nothing was injected.
        /// </summary>
        private QCriteriaItemDTO DetermineInjections(DataService db, SqlConnection dapperCon, GuestInfo guestInfo, PromotionItem promotionItem)
        {
            Start_DebugSectionTimings();

            QCriteriaItemDTO dto = null;

            // Both a null detail list and an empty one return null with an error log, and the
            // section timing is closed on every exit path.
            if (promotionItem.PromotionItemDetails == null)
            {
                pLog.Error($"[INJECTIONS] There is no detail attached to this promotion item: {promotionItem.ID}");
                Stop_DebugSectionTimings("DetermineInjections");
                return dto;
            }

            if (promotionItem.PromotionItemDetails.Count == 0)
            {
                pLog.Error($"[INJECTIONS] There is no detail attached to this promotion item: {promotionItem.ID}");
                Stop_DebugSectionTimings("DetermineInjections");
                return dto;
            }

            // Sums Amount over this guest's non-cancelled injection records for this item. A total
            // of zero, which includes having no records at all, produces no injected line.
            var totalInjected = db.EntryInjection.Find(m => 
                m.PromotionItemID == promotionItem.ID 
                && m.AccountNumber == guestInfo.AccountNumber 
                && !m.Cancelled).Sum(s => s.Amount);

            if (totalInjected == 0)
            {
                Stop_DebugSectionTimings("DetermineInjections");
                return null;
            }

            // Entry header ids for this guest and item. When this is null, the totals keep the
            // values of a new TotalsDDF.
            var lsEntryIDs = entryImp.GetEntryHeaderIDList(dapperCon, guestInfo, promotionItem.ID);

            var totals = new TotalsDDF();
            if (lsEntryIDs != null)
            {
                // Only entry details of the Injection type count toward what has been issued from
                // the injected amount.
                var lsEntryDetails = entryImp.GetEntryDetailRecords(dapperCon, EntryDetailType.Injection, lsEntryIDs, null);
                totals = totalsImp.TotalIssued(db, dapperCon, lsEntryDetails, promotionItem, guestInfo);
            }

            // Worked example: 10 injected, 4 issued and 1 cancelled gives TotalIssued 4 - 1 = 3
            // and TotalAvailable 10 - 4 + 1 = 7, so cancelled issues return to the available
            // amount.
            dto = new QCriteriaItemDTO
            {
                CriteriaID = 0,
                Group = false,
                Tier = true,
                TotalIssued = totals.TotalIssued - totals.TotalCancelled,
                Total = totalInjected,
                DisplayName = "INJECTED",
                TotalAvailable = totalInjected - totals.TotalIssued + totals.TotalCancelled,
                TotalRedeemed = totals.TotalRedeemed,
                TotalCancelled = totals.TotalCancelled
            };

            // Keeps availability from going below zero. For example, 5 injected and 7 issued with
            // none cancelled gives -2, which is shown as 0.
            if (dto.TotalAvailable < 0)
                dto.TotalAvailable = 0;


            Stop_DebugSectionTimings("DetermineInjections");
            return dto;
        }

        /// <summary>
        /// Lists, per active promotion, the items a guest may see, followed by a standalone entry
        /// and an optional bonus payment entry. It does not call StartSingle: an item is kept when
        /// the SQL matched it and every applicable special filter passes. There are no limit or
        /// participation checks in code and no criteria or totals. Any exception returns null
        /// instead of a list.
        /// </summary>
        public List<QualifyingDTO> GetQualifedPromotions(int kioskId, KioskGroupLink kioskGroup, bool useKioskGroup, GuestInfo guestInfo)
        {
            var rsp = new List<QualifyingDTO>();
            try
            {
                var sw = new Stopwatch();
                sw.Start();

                // Stays empty when useKioskGroup is false, and is still mapped and passed to the
                // standalone handler below.
                var lsKioskGroupsSettings = new List<KioskGroupSettings>();

                using (DataService db = new DataService(new DbContext()))
                {
                    using (SqlConnection dapperCon = new SqlConnection(ConfigurationManager.ConnectionStrings["DefaultConnection"].ToString()))
                    {
                        var lsActivePromotions = new List<Promotion>();

                        var now = DateTime.Now;

                        // Unlike StartOverall, this query also filters by item period. It uses the
                        // application server's local time, passed as a parameter, rather than
                        // GETDATE().
                        var sql = string.Format(@"SELECT 
                                                P.[ID]
                                                ,P.[UID]
                                                ,P.[Name]
                                                ,P.[PromotionRules]
                                                ,P.[PromotionStatus]
                                                ,P.[CreatedByUserID]
                                                ,P.[LastUpdatedByUserID]
                                                ,P.[Authorised]
                                                ,P.[AuthorisedByUserID]
                                                ,P.[LastUpdatedDateTime]
                                                FROM Promotion P
                                                INNER JOIN PromotionItem ON P.ID = PromotionItem.PromotionID AND PromotionItem.[Status] = {0}
                                                INNER JOIN PromotionItemPeriod PIP ON PromotionItem.ID = PIP.PromotionItemID
                                                WHERE 
                                                    PIP.StartDateTime <= @Now AND PIP.EndDateTime >= @Now
                                                    AND P.Authorised = 1 
                                                    AND P.PromotionStatus = {1} 
                                                    AND P.Complete = 0 
                                                    AND PromotionItem.Complete = 0
                                                GROUP BY
                                                P.[ID]
                                                ,P.[UID]
                                                ,P.[Name]
                                                ,P.[PromotionRules]
                                                ,P.[PromotionStatus]
                                                ,P.[CreatedByUserID]
                                                ,P.[LastUpdatedByUserID]
                                                ,P.[Authorised]
                                                ,P.[AuthorisedByUserID]
                                                ,P.[LastUpdatedDateTime]
                                                HAVING COUNT(PromotionItem.ID) > 0", (int)PromotionItemStatus.Active, (int)PromotionStatus.Active);

                        // Kiosk group settings are read only when needed, so kioskGroup is not
                        // touched when useKioskGroup is false.
                        if (useKioskGroup)
                        {
                            lsKioskGroupsSettings = dapperCon.Query<KioskGroupSettings>(string.Format("SELECT * FROM KioskGroupSettings WHERE KioskGroupID = {0}", kioskGroup.KioskGroupID)).ToList();
                        }

                        // The same local time is bound to @Now here and in every item query, so
                        // promotions and items are judged against one moment.
                        lsActivePromotions = dapperCon.Query<Promotion>(sql, new { Now = now }).ToList();

                        foreach (var item in lsActivePromotions)
                        {

                            var qR = new QualifyingDTO();
                            qR.Success = true;
                            qR.Errors = new List<string>();
                            qR.Qualified = true;
                            qR.Promotion = Mapper.Map<PromotionDTO>(item);
                            qR.Items = new List<QItemDTO>();

                            // As in StartOverall, a failed guest lookup returns at once with only
                            // this promotion's entry. The standalone and bonus entries are
                            // skipped, and the catch is not involved.
                            if (!guestInfo.Success)
                            {
                                qR.Qualified = false;
                                qR.Errors.Add("Guest info error");
                                qR.Errors.AddRange(guestInfo.Errors);
                                rsp.Add(qR);
                                return rsp;
                            }

                            var lsQualifyingItems = new List<PromotionItem>();

                            // Uses the same matching rules as the StartOverall item query, but
                            // returns whole PromotionItem rows and compares periods with @Now.
                            var qualificationsSql = string.Format(@"SELECT * FROM PromotionItem
										                            WHERE 
										                            PromotionItem.ID IN (
											                            SELECT PIP.PromotionItemID FROM PromotionItemParticipant PIP
											                            INNER JOIN PromotionItem ON PIP.PromotionItemID = PromotionItem.ID
											                            INNER JOIN PromotionItemPeriod PIPE ON PIP.PromotionItemID = PIPE.PromotionItemID
											                            INNER JOIN [Group] ON [Group].ID = PIP.GroupID
											                            INNER JOIN GroupMember ON GroupMember.GroupID = [Group].ID
											                            WHERE 
											                            PIP.GroupID IS NOT NULL 
											                            AND AccountNumber = @AccountNumber
											                            AND
											                            PromotionItem.[Status] = {0}
											                            AND
											                            PromotionItem.Complete = 0
                                                                    AND
                                                                    PromotionItem.PromotionID = {1}
											                            AND 
											                            PIPE.StartDateTime <= @Now AND 
											                            PIPE.EndDateTime >= @Now
										                            )
										                            OR PromotionItem.ID IN (
											                            SELECT PIP.PromotionItemID FROM PromotionItemParticipant PIP
											                            INNER JOIN PromotionItem ON PIP.PromotionItemID = PromotionItem.ID
											                            INNER JOIN PromotionItemPeriod PIPE ON PIP.PromotionItemID = PIPE.PromotionItemID
											                            INNER JOIN Tier ON Tier.ID = PIP.TierID
											                            WHERE 
											                            PIP.TierID IS NOT NULL 
											                            AND Tier.Code = @TierCode
											                            AND
											                            PromotionItem.[Status] = {2}
											                            AND
											                            PromotionItem.Complete = 0
                                                                    AND
										                            PromotionItem.PromotionID = {3}
											                            AND
											                            PIPE.StartDateTime <= @Now AND 
											                            PIPE.EndDateTime >= @Now
										                            )",
                                                        (int)PromotionItemStatus.Active,
                                                        item.ID,
                                                        (int)PromotionItemStatus.Active,
                                                         item.ID
                                                        );

                            // A null guestInfo.Tier throws here when its Code is read, and the
                            // catch then makes the method return null.
                            lsQualifyingItems = dapperCon.Query<PromotionItem>(qualificationsSql, new { AccountNumber = guestInfo.AccountNumber, TierCode = guestInfo.Tier.Code, Now = now }).ToList().Concat(lsQualifyingItems).Distinct().ToList();

                            foreach (var pi in lsQualifyingItems)
                            {
                                // The query row pi is what gets mapped into the response, while
                                // the entity loaded here through the DataService is the one given
                                // to the participation and filter checks.
                                var promoItem = db.PromotionItem.Get(pi.ID);

                                if (useKioskGroup)
                                {
                                    var showPromotionItem = lsKioskGroupsSettings.Find(m => m.GameType == pi.Type)?.Show ?? false;
                                    if (!showPromotionItem)
                                        continue;
                                }

                                // Attaches the Game row for the item's type, or null when there is
                                // none. This runs only for items the kiosk filter kept.
                                pi.Game = dapperCon.Query<Game>("SELECT * FROM Games WHERE Type = " + (int)pi.Type).FirstOrDefault();
                                // Items start qualified; only a failing special filter can clear
                                // the flag, because this path has no participation or limit check
                                // of its own.
                                var qualificationItem = new QItemDTO { PromotionItem = Mapper.Map<PromotionItemDTO>(pi), Qualified = true };

                                qualificationItem.Reasons = new List<string>();

                                // As in StartSingle, group members skip the special filters
                                // entirely.
                                var groupRuleApplies = participationImp.FormsPartOfGroup(db, dapperCon, promoItem, guestInfo);
                                qualificationItem.GroupRuleApplies = groupRuleApplies;

                                // All applicable filters run and each failure adds a reason. There
                                // is no diagnose mode here, so a failed item is left out at the
                                // Qualified check below together with its reasons.
                                if (!groupRuleApplies && participationImp.ApplySpecialFilterParticipation(db, promoItem, guestInfo))
                                {
                                    var filtersPassed = true;
                                    if (participationImp.DoesBirthdaySpecialFilterApply(promoItem))
                                    {
                                        if (!participationImp.DetermineBirthdaySpecialFilter(db, promoItem, guestInfo))
                                        {
                                            filtersPassed = false;
                                            qualificationItem.Qualified = false;
                                            qualificationItem.Reasons.Add("Customer does not form part of the birthday filter rules");
                                        }
                                        else
                                        {
                                            if (filtersPassed)
                                            {
                                                filtersPassed = true;
                                            }
                                        }
                                    }

                                    if (participationImp.DoesAgeSpecialFilterApply(promoItem))
                                    {
                                        if (!participationImp.DetermineAgeSpecialFilter(db, promoItem, guestInfo))
                                        {
                                            filtersPassed = false;
                                            qualificationItem.Qualified = false;
                                            qualificationItem.Reasons.Add("Customer does not form part of the age filter rules");
                                        }
                                        else
                                        {
                                            if (filtersPassed)
                                            {
                                                filtersPassed = true;
                                            }
                                        }
                                    }

                                    if (participationImp.DoesGenderSpecialFilterApply(promoItem))
                                    {
                                        if (!participationImp.DetermineGenderSpecialFilter(db, promoItem, guestInfo))
                                        {
                                            filtersPassed = false;
                                            qualificationItem.Qualified = false;
                                            qualificationItem.Reasons.Add("Customer does not form part of the gender filter rules");
                                        }
                                        else
                                        {
                                            if (filtersPassed)
                                            {
                                                filtersPassed = true;
                                            }
                                        }
                                    }

                                    if (participationImp.DoesAniversarySpecialFilterApply(promoItem))
                                    {
                                        if (!participationImp.DetermineAniversarySpecialFilter(db, promoItem, guestInfo))
                                        {
                                            filtersPassed = false;
                                            qualificationItem.Qualified = false;
                                            qualificationItem.Reasons.Add("Customer does not form part of the aniversary filter rules");
                                        }
                                        else
                                        {
                                            if (filtersPassed)
                                            {
                                                filtersPassed = true;
                                            }
                                        }
                                    }

                                    if (participationImp.DoesSignupSpecialFilterApply(promoItem))
                                    {
                                        if (!participationImp.DetermineSignupSpecialFilter(db, promoItem, guestInfo))
                                        {
                                            filtersPassed = false;
                                            qualificationItem.Qualified = false;
                                            qualificationItem.Reasons.Add("Customer does not form part of the signup filter rules");
                                        }
                                        else
                                        {
                                            if (filtersPassed)
                                            {
                                                filtersPassed = true;
                                            }
                                        }
                                    }

                                    // Qualified starts true and only the filters clear it, so this
                                    // equals the combined result of the filters.
                                    qualificationItem.Qualified = filtersPassed;
                                }

                                // A promotion is still added when none of its items passed, with
                                // an empty Items list.
                                if (qualificationItem.Qualified)
                                {
                                    qR.Items.Add(qualificationItem);
                                }
                            }

                            rsp.Add(qR);

                        }

                        sw.Stop();
                        var resultPromotions = String.Format("{0:00}:{1:00}:{2:00}.{3:00} - AccNo: {4}", sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds, sw.Elapsed.Milliseconds / 10, guestInfo.AccountNumber);
                        // The count logged here is the number of active promotions, not the number
                        // of items.
                        tLog.Debug($"[PROMOTION QUALIFICATIONS] StartOverall Time : {resultPromotions}; PromotionItems: {lsActivePromotions.Count}");
                    }

                    // The same stopwatch is reset and restarted so the standalone and bonus
                    // payment sections each log only their own time.
                    sw.Reset();
                    sw.Start();


                    // Standalone
                    var qStandAloneDTO = new QualifyingDTO();
                    qStandAloneDTO.IsStandalone = true;
                    var standaloneRequestHandler = new StandaloneRequestHandler();
                    // Kiosk settings are mapped to the DTO type the standalone handler takes, and
                    // diagnose is left at its default.
                    qStandAloneDTO.StandaloneItems = standaloneRequestHandler.StartOverall(guestInfo, Mapper.Map<List<KioskGroupSettingsDTO>>(lsKioskGroupsSettings), useKioskGroup);
                    rsp.Add(qStandAloneDTO);

                    sw.Stop();
                    var resultStandalone = String.Format("{0:00}:{1:00}:{2:00}.{3:00} - AccNo: {4}", sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds, sw.Elapsed.Milliseconds / 10, guestInfo.AccountNumber);
                    tLog.Debug($"[STANDALONE QUALIFICATIONS] StartOverall Time : {resultStandalone}; Standalone Items: {qStandAloneDTO.StandaloneItems}");

                    sw.Reset();
                    sw.Start();

                    // Bonus Payment
                    var qBonusPaymentDTO = new QualifyingDTO();
                    qBonusPaymentDTO.IsBonusPayment = true;
                    IPaymentQualification paymentImp = PaymentFactory.GetPaymentImplementation();
                    // As in StartOverall, the bonus entry is added only when the guest qualifies,
                    // while its timing is logged either way.
                    if (paymentImp.QualifiesForBonus(db, guestInfo))
                    {
                        var qualifyingHeader = paymentImp.GetQualifications(db, guestInfo);
                        qBonusPaymentDTO.IsBonusPayment = true;
                        qBonusPaymentDTO.Qualified = true;
                        qBonusPaymentDTO.BonusQualifications = new List<BonusQualifyingHeader> { qualifyingHeader };
                        rsp.Add(qBonusPaymentDTO);
                    }

                    sw.Stop();
                    var resultBonusPayment = String.Format("{0:00}:{1:00}:{2:00}.{3:00} - AccNo: {4}", sw.Elapsed.Hours, sw.Elapsed.Minutes, sw.Elapsed.Seconds, sw.Elapsed.Milliseconds / 10, guestInfo.AccountNumber);
                    tLog.Debug($"[BONUS PAYMENT QUALIFICATIONS] StartOverall Time : {resultBonusPayment}; BonusPayments: {qStandAloneDTO.StandaloneItems}");

                    return rsp;
                }
            }
            catch (Exception)
            {
                // Any failure in the listing, including the database queries and the standalone or
                // payment handlers, returns null, and nothing is logged here.
                return null;
            }
        }

        /// <summary>
        /// Writes one ServiceTiming row only when the LogServiceTimingsToDatabase app setting is
        /// exactly "1"; a missing setting or any other value writes nothing.
        /// </summary>
        private void LogServiceTiming(DataService db, Guid gSessionGroup, string module, string section, Stopwatch sw)
        {
            // Timed as its own section, which replaces whatever section the shared stopwatch was
            // measuring.
            Start_DebugSectionTimings();
            if (ConfigurationManager.AppSettings["LogServiceTimingsToDatabase"] == "1")
            {
                // The elapsed time is stored as its components, not as totals: 61.5 seconds gives
                // Hours 0, Minutes 1, Seconds 1 and Milliseconds 500.
                var rec = new ServiceTiming()
                {
                    SessionGroup = gSessionGroup,
                    Module = module,
                    Section = section,
                    DateTime = DateTime.Now,
                    Hours = sw.Elapsed.Hours,
                    Minutes = sw.Elapsed.Minutes,
                    Seconds = sw.Elapsed.Seconds,
                    Milliseconds = sw.Elapsed.Milliseconds,
                };
                db.ServiceTiming.Add(rec, true);
            }
            Stop_DebugSectionTimings("LogServiceTiming");
        }

        /// <summary>
        /// Stops any section still running without logging it and starts a fresh one. An unfinished
        /// section is lost rather than nested.
        /// </summary>
        private void Start_DebugSectionTimings()
        {
            _sectionStopWatch?.Stop();

            _sectionStopWatch = new Stopwatch();
            _sectionStopWatch.Start();
        }

        /// <summary>
        /// Logs the time since the last Start_DebugSectionTimings on this instance. If no start has
        /// run yet the field is null, so a start must always come first.
        /// </summary>
        private void Stop_DebugSectionTimings(string section)
        {
            _sectionStopWatch.Stop();
            var res = String.Format("{0:00}:{1:00}:{2:00}.{3:00}", _sectionStopWatch.Elapsed.Hours, _sectionStopWatch.Elapsed.Minutes, _sectionStopWatch.Elapsed.Seconds, _sectionStopWatch.Elapsed.Milliseconds / 10);
            tLog.Debug($"[SECTION TIMING] - {section} --> {res}");
        }


        /// <summary>
        /// Adds data that depends on the item's game type. Draw items get a ticket header created
        /// the first time none is found, and incentivisor items get prize details built from the
        /// provider points. Other types, and items without a mapped promotion item or details, are
        /// left unchanged.
        /// </summary>
        private void PopulateGameSpecificObjects(DataService db, SqlConnection dapperCon, GuestInfo guestInfo, Models.System.Group groupApplied, ref QItemDTO qualification)
        {
            Start_DebugSectionTimings();

            if (qualification.PromotionItem == null)
            {
                pLog.Debug("[PopulateGameSpecificObjects] Promotion item not set.");
                Stop_DebugSectionTimings("PopulateGameSpecificObjects");
                return;
            }

            if (qualification.PromotionItem.PromotionItemDetails == null)
            {
                pLog.Debug("[PopulateGameSpecificObjects] PromotionItemDetails not set.");
                Stop_DebugSectionTimings("PopulateGameSpecificObjects");
                return;
            }

            // These detail checks also protect HandleIncentivisorObject, which reads
            // PromotionItemDetails[0] directly.
            if (qualification.PromotionItem.PromotionItemDetails.Count == 0)
            {
                pLog.Debug("[PopulateGameSpecificObjects] PromotionItemDetails not set.");
                Stop_DebugSectionTimings("PopulateGameSpecificObjects");
                return;
            }

            switch (qualification.PromotionItem.Type)
            {
                case PromotionItemType.ElectronicDraw:

                    // A ref parameter cannot be used inside a lambda, so the item is copied into a
                    // local for the Find predicate.
                    var electronicDrawItem = qualification;

                    // Looks for an existing header for the item; a new one is created only when
                    // none is found, so evaluating the same item again does not add another.
                    var electronicDraw = db.ElectronicDrawTicketHeader.Find(x => x.PromotionItemID == electronicDrawItem.PromotionItem.ID).FirstOrDefault();
                    if (electronicDraw == null)
                    {
                        CreateElectronicDrawHeader(electronicDrawItem);
                    }

                    break;
                case PromotionItemType.ManualDraw:
                    var manualDrawItem = qualification;

                    var manualDraw = db.ManualDrawTicketHeader.Find(x => x.PromotionItemID == manualDrawItem.PromotionItem.ID).FirstOrDefault();
                    if (manualDraw == null)
                    {
                        CreateManualDrawHeader(manualDrawItem);
                    }

                    break;
                case PromotionItemType.Incentivisor:
                    // Incentivisor data needs the applied group, or null on the tier path, to
                    // select the matching points criteria.
                    HandleIncentivisorObject(db, dapperCon, guestInfo, groupApplied, ref qualification);
                    break;
            }

            Stop_DebugSectionTimings("PopulateGameSpecificObjects");
        }
        /// <summary>
        /// Creates the ticket header through its own DataService, so it is saved separately from
        /// the caller's db. The header starts with LastTicketNumber 999.
        /// </summary>
        private void CreateElectronicDrawHeader(QItemDTO qualifiedItem)
        {
            using (DataService db = new DataService(new DbContext()))
            {
                var edth = new ElectronicDrawTicketHeader
                {
                    PromotionItemID = qualifiedItem.PromotionItem.ID,
                    LastTicketNumber = 999
                };
                db.ElectronicDrawTicketHeader.Add(edth, true);
            }
        }

        /// <summary>
        /// Works like CreateElectronicDrawHeader, for manual draw items.
        /// </summary>
        private void CreateManualDrawHeader(QItemDTO qualifiedItem)
        {
            using (DataService db = new DataService(new DbContext()))
            {
                var mdth = new ManualDrawTicketHeader
                {
                    PromotionItemID = qualifiedItem.PromotionItem.ID,
                    LastTicketNumber = 999
                };
                db.ManualDrawTicketHeader.Add(mdth, true);
            }
        }

        /// <summary>
        /// For points-based incentivisor items, fills PrizeDetails on each enabled prize of the
        /// first incentivisor config, adding one detail per points header that has a criterion for
        /// the prize. A prize is available when the guest's provider points of that type reach the
        /// required amount. It is out of stock when it has no stock or all of its stock is issued,
        /// and issued when the guest already owns an entry for it.
        /// </summary>
        private void HandleIncentivisorObject(DataService db, SqlConnection dapperCon, GuestInfo guestInfo, Models.System.Group groupApplied, ref QItemDTO qualification)
        {
            if (qualification.PromotionItem.IncentivisorConfigs == null)
            {
                pLog.Debug("[HandleIncentivisorObject] Incentivisor object not set.");
                return;
            }

            // Only items whose first detail uses points are handled; for any other item the method
            // returns without changes.
            if (qualification.PromotionItem.PromotionItemDetails[0].UsePoints)
            {
                if (qualification.ProviderEnquiryHeader == null)
                {
                    pLog.Debug("[HandleIncentivisorObject] ProviderEnquiryHeader object not set.");
                    return;
                }

                if (qualification.ProviderEnquiryHeader.Points == null)
                {
                    pLog.Debug("[HandleIncentivisorObject] ProviderEnquiryHeader -> Points object not set.");
                    return;
                }

                // Points criteria headers and prizes must both be present and non-empty. Each
                // missing piece is logged at Debug and ends the method without changes.
                if (qualification.PromotionItem.PointsCriteriaHeaders == null)
                {
                    pLog.Debug("[HandleIncentivisorObject] PointsCriteriaHeaders object not set.");
                    return;
                }

                if (qualification.PromotionItem.PointsCriteriaHeaders.Count == 0)
                {
                    pLog.Debug("[HandleIncentivisorObject] PointsCriteriaHeaders object not set.");
                    return;
                }

                if (qualification.PromotionItem.PromotionItemPrizes == null)
                {
                    pLog.Debug("[HandleIncentivisorObject] PromotionItemPrizes object not set.");
                    return;
                }

                if (qualification.PromotionItem.PromotionItemPrizes.Count == 0)
                {
                    pLog.Debug("[HandleIncentivisorObject] PromotionItemPrizes object not set.");
                    return;
                }


                int iPromotionItemID = qualification.PromotionItem.ID;
                var entryIDs = entryImp.GetEntryHeaderIDList(dapperCon, guestInfo, iPromotionItemID);
                // Incentivisor-type entry detail ids for this guest and item. The owned prizes
                // loaded from them mark prizes already issued to this guest.
                var entryDetailIDs = entryImp.GetEntryDetailRecords(dapperCon, EntryDetailType.Incentivisor, entryIDs, null).Select(t => t.ID).ToList();

                var lsOwnedPrizes = entryImp.GetIncentivisorEntryList(dapperCon, entryDetailIDs, true);

                foreach (var pointsHeader in qualification.PromotionItem.PointsCriteriaHeaders)
                {
                    // Matches the header's points type to the type with the same id in the
                    // provider response. That provider value is what gets compared with
                    // PointsRequired below.
                    var pointsType = qualification.ProviderEnquiryHeader.Points.PointsTypes
                        .Where(m => m.ID == pointsHeader.PointsTypeID).FirstOrDefault();

                    // A header whose points type the provider did not return gives no prize
                    // details; the other headers are still processed.
                    if (pointsType == null)
                    {
                        pLog.Debug($"[HandleIncentivisorObject] Points type not returned by the provider : {pointsHeader.PointsTypeID}");
                        continue;
                    }

                    var pointsCriteriaDetails = new List<PointsCriteriaDetailDTO>();
                    // On the tier path (no group) criteria are selected by the guest's tier id; on
                    // the group path, by the applied group's id.
                    if (groupApplied == null)
                    {
                        pointsCriteriaDetails = pointsHeader.PointsCriteriaDetails.Where(
                            m => m.TierID == guestInfo.Tier.ID).ToList();
                    }
                    else
                    {
                        pointsCriteriaDetails = pointsHeader.PointsCriteriaDetails.Where(
                            m => m.GroupID == groupApplied.ID).ToList();
                    }

                    // A guest with no criteria for one points header skips that header; the
                    // points headers after it are still processed.
                    if (pointsCriteriaDetails == null || pointsCriteriaDetails.Count == 0)
                    {
                        pLog.Debug("[HandleIncentivisorObject] PointsCriteriaDetails object not set or empty for guest.");
                        continue;
                    }

                    // Removes disabled prizes from the first config in place. Repeating this for
                    // each points header leaves the same list. Indexing [0] throws when there is
                    // no config, which ends in StartSingle's catch.
                    qualification.PromotionItem.IncentivisorConfigs[0].IncentivisorPrizes =
                        qualification.PromotionItem.IncentivisorConfigs[0].IncentivisorPrizes
                            .Where(x => x.Disabled == false).ToList();

                    // Prizes are visited in Position order, and PrizeDetails is kept across points
                    // headers, so a prize with criteria under two headers ends up with two
                    // details.
                    foreach (var prize in qualification.PromotionItem.IncentivisorConfigs[0].IncentivisorPrizes.OrderBy(o => o.Position).ToList())
                    {

                        if (prize.PrizeDetails == null)
                        {
                            prize.PrizeDetails = new List<PrizeDetailDTO>();
                        }



                        // criteriaMet is the guest's criterion for this prize under the current
                        // header; dbIssuedPrize is the guest's owned entry for the prize, if any.
                        var criteriaMet = pointsCriteriaDetails.Where(m => m.PromotionItemPrizeID == prize.PromotionItemPrizeID).FirstOrDefault();
                        var dbIssuedPrize = lsOwnedPrizes.Find(m => m.PromotionItemPrizeID == prize.PromotionItemPrizeID);

                        // A prize without a criterion for this guest under this header gets no
                        // detail from this header.
                        if (criteriaMet == null)
                        {
                            pLog.Debug($"[HandleIncentivisorObject] No criteria for PromotionItemPrizeID : {prize.PromotionItemPrizeID}");
                            continue;
                        }

                        // Stock comes from the item's own prize record with the same id, not from
                        // the incentivisor prize.
                        var configPrize = qualification.PromotionItem.PromotionItemPrizes
                            .Where(m => m.ID == prize.PromotionItemPrizeID).FirstOrDefault();

                        if (configPrize == null)
                        {
                            pLog.Debug($"[HandleIncentivisorObject] No PromotionItemPrize found : {prize.PromotionItemPrizeID}");
                            continue;
                        }

                        // Name and code come from the provider points type, and the required
                        // amount comes from the guest's criterion.
                        var prizeDetail = new PrizeDetailDTO();
                        prizeDetail.Name = pointsType.Name;
                        prizeDetail.Code = pointsType.Code;
                        prizeDetail.AmountRequired = criteriaMet.PointsRequired;

                        // Counts tickets for this prize with no account filter, so the stock check
                        // is shared across all guests.
                        var issued = db.IncentivisorTicket.Find(m => m.PromotionItemPrizeID == prize.PromotionItemPrizeID).Count();

                        // Example: 1,200 points against 1,000 required makes the prize available.
                        // With Stock 3 and 3 tickets issued it is also out of stock, and a null
                        // Stock counts as out of stock. Below the requirement the detail is still
                        // added, with only name, code and amount set.
                        if (pointsType.Value >= criteriaMet.PointsRequired)
                        {
                            prizeDetail.IsAvailable = true;
                            prizeDetail.IsOutOfStock = configPrize.Stock == null || issued >= configPrize.Stock;

                            // Issued and claimed are marked only when the guest has enough points,
                            // so an owned prize with too few points gets neither flag.
                            if (dbIssuedPrize != null)
                            {
                                prizeDetail.IsIssued = true;
                                prizeDetail.IsClaimed = dbIssuedPrize.Redeemed;
                            }
                        }

                        prize.PrizeDetails.Add(prizeDetail);
                    }
                }
            }
        }
    }
}
