/*
 * Marks promotion items and whole promotions complete once their dates have passed or their ticket
 * limits are used up. Start arms a timer with the configured interval and runs the worker at once,
 * and each tick reruns the worker unless it is busy. The worker checks each incomplete item of
 * every authorised, incomplete promotion by date and by ticket limit, and saves items that either
 * check marks complete. A promotion is closed when all its items are complete. Failures are logged
 * per promotion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using log4net;
using DataAccess.Context;
using DataAccess.DataSource;
using Models.System;
using Models.System.Enumerations;


namespace BackgroundProcesses
{
    public class PromotionCompleteRefresh
    {
        private BackgroundWorker _worker;

        private System.Timers.Timer _tTimer;

        private static readonly ILog pLog = LogManager.GetLogger("backgroundworker");
        private static readonly ILog vLog = LogManager.GetLogger("verbose");

        public PromotionCompleteRefresh()
        {

        }

        public void Start()
        {
            var intervalH = 6; // Default to 6 hours
            int configuredHours;
            // Only a positive integer replaces the 6-hour default; zero, negatives and non-numbers
            // are ignored.
            if (int.TryParse(ConfigurationManager.AppSettings["PromotionCompleteRefreshIntervalHours"], out configuredHours) && configuredHours > 0)
            {
                intervalH = configuredHours;
            }

            _tTimer = new System.Timers.Timer();
            // Hours converted to milliseconds: the default 6 gives 21,600,000 ms and 12 gives
            // 43,200,000.
            _tTimer.Interval = intervalH * 3600 * 1000; // In milliseconds
            _tTimer.Enabled = true;
            _tTimer.Elapsed += _tTimer_Elapsed;
            _tTimer.Start();

            _worker = new BackgroundWorker();
            _worker.DoWork += _worker_DoWork;
            _worker.RunWorkerAsync();

        }

        private void _tTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!_worker.IsBusy)
            {
                _worker.RunWorkerAsync();
            }

        }

        private void _worker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                using (var ds = new DataService(new DbContext()))
                {
                   
                    // Unauthorised promotions are never completed here, and promotions already
                    // complete are not looked at again.
                    var promotions = ds.Promotion.Find(m => !m.Complete && m.Authorised).ToList();
                    if (promotions != null)
                    {
                        foreach (var promotion in promotions)
                        {
                            try
                            {
                                // The total is taken before any item changes and is compared
                                // afterwards with the number flagged complete.
                                var itemCount = promotion.PromotionItems.Count;
                                var completeCount = 0;
                                var incompleteItems = new List<PromotionItem>();

                                foreach (var promotionItem in promotion.PromotionItems.Where(x => !x.Complete))
                                {
                                    if (IsPromotionItemComplete(promotionItem))
                                    {
                                        promotionItem.Complete = true;
                                        ds.PromotionItem.Update(promotionItem, true);
                                    }

                                    // Runs even when the date check already succeeded. Either
                                    // check alone sets Complete, so an item may be saved twice in
                                    // one pass.
                                    if (IsLimitReached(promotionItem))
                                    {
                                        promotionItem.Complete = true;
                                        ds.PromotionItem.Update(promotionItem, true);
                                    }
                                }
                                // Counts all items, including ones completed in earlier runs. For
                                // example, with 3 items, 1 done before and 2 done now, the count
                                // of 3 equals itemCount and the promotion is closed.
                                completeCount = (promotion.PromotionItems.Where(t => t.Complete)).Count();
                                if (itemCount == completeCount)
                                {
                                    promotion.Complete = true;
                                    ds.Promotion.Update(promotion, true);
                                }
                            }
                            catch (Exception ex)
                            {
                                // One promotion that fails is logged and the others are still refreshed.
                                pLog.Error("[PromotionCompleteRefresh] Failed to refresh promotion " + promotion.ID, ex);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                pLog.Error("[PromotionCompleteRefresh] Failed to refresh promotions", ex);
            }
        }

        private bool IsPromotionItemComplete(PromotionItem promotionItem)
        {
            // An item with no periods has no dates to test. It is deleted through a separate
            // DataService, any error is ignored, and false is returned.
            if (promotionItem.PromotionItemPeriods.Count == 0)
            {
                try
                {
                    using (var ds = new DataService(new DbContext()))
                    {
                        ds.PromotionItem.Delete(promotionItem, true);
                    }
                }
                catch (Exception)
                {
         
                }
                return false;
            }
            switch (promotionItem.Type)
            {
                // Only the first period is read. A voucher with an expiry completes a full day
                // after ExpiryDateTime, so an expiry at 10:00 completes from 10:00 the next day.
                // Without an expiry it completes once EndDateTime has passed.
                case PromotionItemType.Voucher:
                    {
                        if (promotionItem.PromotionItemPeriods[0].Expires)
                        {
                            return promotionItem.PromotionItemPeriods[0].ExpiryDateTime.Value.AddDays(1) < DateTime.Now;
                        }
                        else
                        {
                            return promotionItem.PromotionItemPeriods[0].EndDateTime < DateTime.Now;
                        }
                    }
                // Events and pop-ups complete one day after EventDateTime.
                case PromotionItemType.Event:
                    {
                        return promotionItem.PromotionItemPeriods[0].EventDateTime.Value.AddDays(1) < DateTime.Now;
                    }
                case PromotionItemType.PopUp:
                    {
                        return promotionItem.PromotionItemPeriods[0].EventDateTime.Value.AddDays(1) < DateTime.Now;
                    }
                // Incentivisors follow the same expiry-or-end rule as vouchers.
                case PromotionItemType.Incentivisor:
                    {
                        if (promotionItem.PromotionItemPeriods[0].Expires)
                        {
                            return promotionItem.PromotionItemPeriods[0].ExpiryDateTime.Value.AddDays(1) < DateTime.Now;
                        }
                        else
                        {
                            return promotionItem.PromotionItemPeriods[0].EndDateTime < DateTime.Now;
                        }
                    }
                // Other item types are never completed by date; only the limit check can close
                // them.
                default:
                    return false;
            }

        }

        /// <summary>
        /// Counts the item's non-cancelled tickets with a parameterised Dapper query. It reports
        /// the limit reached only when the count exactly equals the limit; other item types never
        /// have one.
        /// </summary>
        private bool IsLimitReached(PromotionItem promotionItem)
        {
            var sql = String.Empty;
            // The using covers the whole switch, so the connection is disposed on every return
            // path; Dapper opens the closed connection for the query.
            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["DefaultConnection"].ConnectionString))
            switch (promotionItem.Type)
            {
                case PromotionItemType.Voucher:
                    // Only the first voucher config is read, and a voucher that is not limited
                    // never reaches a limit.
                    if (!promotionItem.VoucherConfigs.First().Limited) return false;
                    sql = "select COUNT(ID) from VoucherTicket WHERE PromotionItemID = @PromotionItemID AND Cancelled = 0";
                    return conn.Query<int>(sql, new { PromotionItemID = promotionItem.ID }).First() == promotionItem.VoucherConfigs.First().LimitedTo;
                case PromotionItemType.Incentivisor:
                    // The limit is the total prize stock: prizes with stock 5 and 3 give 8,
                    // reached at 8 live tickets.
                    var limit = promotionItem.PromotionItemPrizes.Select(t => t.Stock).Sum();
                    sql = "select COUNT(ID) from IncentivisorTicket WHERE PromotionItemID = @PromotionItemID AND Cancelled = 0";
                    return conn.Query<int>(sql, new { PromotionItemID = promotionItem.ID }).First() == limit;
                default:
                    return false;
            }
        }
    }
}
