using System.Collections.Generic;
using Models.System;
using Models.System.DTO.Engine;
using Models.System.DTO.Provider;

using DataAccess.DataSource;
using System.Data.SqlClient;

namespace RuleEngine.Interfaces
{
    /// <summary>
    /// Finds the bonus sources whose items CalculateTotals adds into the bonus bucket.
    /// </summary>
    public interface IBonus
    {
        // Find And Determine The Scheduled Bonus Applicable
        QCriteriaItemDTO DetermineScheduledBonus(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo);

        // Find And Determine Contributions
        List<QCriteriaItemDTO> DetermineContributingBonus(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo);

        // Find And Determine The Special Day Bonus Applicable
        QCriteriaItemDTO DetermineSpecialDayBonus(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo);
    }
}
