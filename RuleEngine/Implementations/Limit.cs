/*
 * Decides whether a promotion item has already issued as many tickets as its configured cap
 * allows. Vouchers, electronic draws and manual draws each follow the same path: read only the
 * first config entry, then count the item's non-cancelled tickets in the matching data-service
 * store. The count is compared with LimitedTo. When the cap is met, a message is written through
 * the ref parameter and true is returned.
 */
using System;
using System.Linq;

using RacedayPromoExecInterface;

using DataAccess.DataSource;
using Models.System.Enumerations;
using RuleEngine.Interfaces;
using Models.System;

namespace RuleEngine.Implementations
{
    public class Limit : ILimit
    {
        /// <summary>
        /// The ref message is assigned only on a true result, so on false the caller's existing
        /// text is left as it was.
        /// </summary>
        public bool IsItemLimitReached(DataService db, PromotionItem promotionItem, ref string limitReachedMessages)
        {
            switch (promotionItem.Type)
            {
                case PromotionItemType.Voucher:
                    {
                        // Only the first config entry decides; a null or empty list, or Limited
                        // set to false, means the voucher has no cap.
                        if (promotionItem.VoucherConfigs == null || promotionItem.VoucherConfigs.Count <= 0 || promotionItem.VoucherConfigs[0].Limited == false)
                        {
                            return false;
                        }

                        // Cancelled tickets are excluded, so cancelling one frees capacity for a
                        // new issue.
                        var tickets = db.VoucherTicket.Find(m => m.PromotionItemID == promotionItem.ID && m.Cancelled == false);

                        // Each voucher row counts as one, and >= means reaching the cap exactly
                        // already blocks: LimitedTo 50 with 50 active rows returns true.
                        if (tickets.Count() >= promotionItem.VoucherConfigs[0].LimitedTo.Value)
                        {
                            limitReachedMessages = "This is a limited voucher. All available vouchers have already been issued or have been partially issued to the limit.";
                            return true;
                        }

                        break;
                    }
                case PromotionItemType.ElectronicDraw:
                    {
                        if (promotionItem.ElectronicDrawConfigs == null || promotionItem.ElectronicDrawConfigs.Count <= 0 || promotionItem.ElectronicDrawConfigs[0].Limited == false)
                        {
                            return false;
                        }

                        var tickets = db.ElectronicDrawTicket.Find(m => m.PromotionItemID == promotionItem.ID && m.Cancelled == false);

                        // A draw row can hold several tickets, so TicketCount is summed: rows of 3
                        // and 2 against LimitedTo 5 give 5, so the cap is reached.
                        int ticketCount = tickets.Sum(s => s.TicketCount);
                        if (ticketCount >= promotionItem.ElectronicDrawConfigs[0].LimitedTo.Value)
                        {
                            limitReachedMessages = "This is a limited draw. All available draw tickets have already been issued or have been partially issued to the limit.";
                            return true;
                        }

                        break;
                    }
                case PromotionItemType.ManualDraw:
                    {
                        if (promotionItem.ManualDrawConfigs == null || promotionItem.ManualDrawConfigs.Count <= 0 || promotionItem.ManualDrawConfigs[0].Limited == false)
                        {
                            return false;
                        }

                        // Same rule as electronic draws, applied to the manual draw ticket store.
                        var tickets = db.ManualDrawTicket.Find(m => m.PromotionItemID == promotionItem.ID && m.Cancelled == false);

                        int ticketCount = tickets.Sum(s => s.TicketCount);
                        if (ticketCount >= promotionItem.ManualDrawConfigs[0].LimitedTo.Value)
                        {
                            limitReachedMessages = "This is a limited draw. All available draw tickets have already been issued or have been partially issued to the limit.";
                            return true;
                        }

                        break;
                    }
            }

            // Item types with no case here, and counts still under the cap, end at false.
            return false;
        }
    }
}
