/*
 * Declares how group-based criteria items are built for a promotion item, guest and applied group.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using DataAccess.DataSource;
using Models.System;
using Models.System.DTO.Engine;
using Models.System.DTO.Provider;

namespace RuleEngine.Interfaces
{
    /// <summary>
    /// Free entries come back as a single item, and every other lookup returns a list.
    /// </summary>
    public interface IGroup
    {
        // Determine Calcualtion Items
        QCriteriaItemDTO DetermineGroupFree(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo, Group groupApplied);

        /// <summary>
        /// The points, visits, purchase and points-bonus lookups each take a ProviderEnquiryHeader
        /// by ref. A caller can carry one enquiry result across these calls and see any replacement
        /// that an implementation makes.
        /// </summary>
        List<QCriteriaItemDTO> DetermineGroupPoints(DataService db, SqlConnection dapperCon, PromotionItem promotionItem,
                                                           GuestInfo guestInfo, Group groupApplied,
                                                           ref ProviderEnquiryHeader enquiryResults);

        List<QCriteriaItemDTO> DetermineGroupVisits(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo,
                                                        Group groupApplied, ref ProviderEnquiryHeader enquiryResults);

        List<QCriteriaItemDTO> DetermineGroupPurchase(DataService db, SqlConnection dapperCon, PromotionItem promotionItem,
                                                       GuestInfo guestInfo, Group groupApplied,
                                                       ref ProviderEnquiryHeader enquiryResults);

        List<QCriteriaItemDTO> DetermineGroupPointsBonus(DataService db, SqlConnection dapperCon, PromotionItem promotionItem,
                                                       GuestInfo guestInfo, Group groupApplied,
                                                       ref ProviderEnquiryHeader enquiryResults);
    }
}
