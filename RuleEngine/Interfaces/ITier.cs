using DataAccess.DataSource;
using Models.System;
using Models.System.DTO.Engine;
using Models.System.DTO.Provider;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace RuleEngine.Interfaces
{
    /// <summary>
    /// Contract for finding the reward tier a guest reaches in a promotion, one method per criteria
    /// kind. Free play and injections yield a single criteria item because their criteria is a
    /// single row. Points, visits, purchase and bonus points may yield several items. Those four
    /// also take the enquiry header by ref, so an implementation can update the caller's header in
    /// place, including replacing the object it refers to. The database service and an open Dapper
    /// connection are passed into every call, so the caller decides the connection's lifetime and
    /// whether calls share it. The descending order by Progression_Order and Lower_Bound is a
    /// precondition on the criteria data, not something these signatures enforce. An implementation
    /// that reads criteria in a different order may settle on a lower tier than the guest actually
    /// reached.
    /// </summary>
    public interface ITier
    {
        /// <summary>
        /// Steps through a set of criteria items and finds the tier, if available.
        /// Assumes that for each item type (points/visits/purchase/reward injection)
        /// the criteria has been ordered by Progression_Order and Lower_Bound DESCENDING (5, 4, 3, 2, 1)
        /// It is IMPORTANT to note, FREE PLAY is only a single result since its criteria is a single row.
        /// If there is no result (ie within the bounds), then zero is returned.
        /// </summary>
        QCriteriaItemDTO DetermineTierFree(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo);

        /// <summary>
        /// Steps through a set of criteria items and finds the tier, if available.
        /// Assumes that for each item type (points/visits/purchase/reward)
        /// the criteria has been ordered by Progression_Order and Lower_Bound DESCENDING (5, 4, 3, 2, 1)
        /// It is IMPORTANT to note FREE PLAY is only single result sets since its criteria is a single row.
        /// This method causes the enquiry result ref parameter for points, visits, purchase,
        /// to have its award and reward ids tally and to reflect in the reward detail object.
        /// </summary>
        List<QCriteriaItemDTO> DetermineTierPoints(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo, ref ProviderEnquiryHeader enquiryResults);

        /// <summary>
        /// Steps through a set of criteria items and finds the tier, if available.
        /// Assumes that for each item type (points/visits/purchase/reward)
        /// the criteria has been ordered by Progression_Order and Lower_Bound DESCENDING (5, 4, 3, 2, 1)
        /// It is IMPORTANT to note FREE PLAY is only single result sets since its criteria is a single row.
        /// This method causes the enquiry result ref parameter for points, visits, purchase,
        /// to have its award and reward ids tally and to reflect in the reward detail object.
        /// </summary>
        List<QCriteriaItemDTO> DetermineTierVisits(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo, ref ProviderEnquiryHeader enquiryResults);

        /// <summary>
        /// Steps through a set of criteria items and finds the tier, if available.
        /// Assumes that for each item type (points/visits/purchase/reward)
        /// the criteria has been ordered by Progression_Order and Lower_Bound DESCENDING (5, 4, 3, 2, 1)
        /// It is IMPORTANT to note FREE PLAY is only single result sets since its criteria is a single row.
        /// This method causes the enquiry result ref parameter for points, visits, purchase,
        /// to have its award and reward ids tally and to reflect in the reward detail object.
        /// </summary>
        List<QCriteriaItemDTO> DetermineTierPurchase(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo, ref ProviderEnquiryHeader enquiryResults);

        /// <summary>
        /// Steps through a set of criteria items and finds the tier, if available.
        /// Assumes that for each item type (points/visits/purchase/reward)
        /// the criteria has been ordered by Progression_Order and Lower_Bound DESCENDING (5, 4, 3, 2, 1)
        /// It is IMPORTANT to note FREE PLAY is only single result sets since its criteria is a single row.
        /// This method causes the enquiry result ref parameter for points, visits, purchase,
        /// to have its award and reward ids tally and to reflect in the reward detail object.
        /// </summary>
        List<QCriteriaItemDTO> DetermineTierPointsBonus(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo, ref ProviderEnquiryHeader enquiryResults);

        /// <summary>
        /// Steps through a set of criteria items and finds the tier, if available.
        /// Assumes that for each item type (points/visits/purchase/reward injection)
        /// the criteria has been ordered by Progression_Order and Lower_Bound DESCENDING (5, 4, 3, 2, 1)
        /// It is IMPORTANT to note, INJECTIONS is only a single result since its criteria is a single row.
        /// If there is no result (ie within the bounds), then zero is returned.
        /// </summary>
        QCriteriaItemDTO DetermineTierInjections(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo);
    }
}
