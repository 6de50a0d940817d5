/*
 * Reports whether a promotion item's limit is reached, with messages by ref.
 */
using DataAccess.DataSource;
using Models.System;

namespace RuleEngine.Interfaces
{
    public interface ILimit
    {
        bool IsItemLimitReached(DataService db, PromotionItem promotionItem, ref string limitReachedMessages);
    }
}
