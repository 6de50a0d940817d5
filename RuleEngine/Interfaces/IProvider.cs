/*
 * Fetches a guest's points, given an area code list, and the guest's visits for a promotion item
 * through a provider wrapper.
 */
using Provider.Wrapper;
using System.Collections.Generic;
using Models.System;
using Models.System.DTO.Provider;

namespace RuleEngine.Interfaces
{
    public interface IProvider
    {
        GuestPoints GetGuestPoints(Wrapper wrapper, GuestInfo guestInfo, PromotionItem promotionItem, List<string> areaCodeList);

        GuestVisits GetGuestVisits(Wrapper wrapper, GuestInfo guestInfo, PromotionItem promotionItem);
    }
}
