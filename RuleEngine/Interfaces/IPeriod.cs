/*
 * Checks a promotion item's issue period, returning a message by ref.
 */
using Models.System;

namespace RuleEngine.Interfaces
{
    public interface IPeriod
    {
        bool DetermineValidIssuePeriod(PromotionItem promotionItem, ref string message);
    }
}
