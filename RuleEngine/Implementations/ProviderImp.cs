/*
 * Fetches a guest's play points and visits from the wrapper, limited to the earn window of the
 * promotion item's first period.
 */
using Models.System;
using Models.System.DTO.Provider;
using Provider.Wrapper;
using RuleEngine.Interfaces;
using System.Collections.Generic;

namespace RuleEngine.Implementations
{
    public class ProviderImp : IProvider
    {
        /// <summary>
        /// Only period index 0 is read, so PromotionItemPeriods must hold at least one entry, and
        /// the earn windows of later periods are ignored.
        /// </summary>
        public GuestPoints GetGuestPoints(Wrapper wrapper, GuestInfo guestInfo, PromotionItem promotionItem, List<string> areaCodeList)
        {
            return wrapper.GetGuestPlayByAccountNumber(false, guestInfo.AccountNumber, promotionItem.PromotionItemPeriods[0].EarnStartDateTime, promotionItem.PromotionItemPeriods[0].EarnEndDateTime, areaCodeList);
        }

        public GuestVisits GetGuestVisits(Wrapper wrapper, GuestInfo guestInfo, PromotionItem promotionItem)
        {
            return wrapper.GetGuestVisitsByAccount(false, guestInfo.AccountNumber, promotionItem.PromotionItemPeriods[0].EarnStartDateTime, promotionItem.PromotionItemPeriods[0].EarnEndDateTime);
        }
    }
}
