/*
 * Gathers promotion statistics on a timer and posts them as one JSON report to a configured
 * analytics endpoint. StartAsync creates a timer whose callback, DoWork, reads the last recorded
 * check date, finds promotion items whose periods end in the window, and adds each item's entry,
 * customer, cost and points figures into a single ReportAnalyticsResponseDTO. DoWork hands that
 * DTO to ProcessData, which sends it over HTTP and reports success only when the server answers
 * with the text true. The stored check date moves forward only after a successful send, so a
 * failed run leaves its window for the next run to cover again. StopAsync halts the timer and
 * Dispose frees it.
 */
using DataAccess.Context;
using DataAccess.DataSource;
using log4net;
using Models.System.DTO.Reports;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Models.System.ReportAnalytics;

namespace BackgroundProcesses
{
    /// <summary>
    /// Timer-driven worker; StartAsync must be called for any report to be produced, and Dispose
    /// releases the timer it creates.
    /// </summary>
    public class ReportAnalyticsWorker : IDisposable
    {
        /// <summary>
        /// Incremented atomically at the start of each DoWork call.
        /// </summary>
        private int executionCount = 0;
        /// <summary>
        /// Stays null when analytics are turned off in configuration, which is why StopAsync and
        /// Dispose use the null-conditional operator.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// One client is created per worker and reused for every send.
        /// </summary>
        private HttpClient _httpClient = new HttpClient();
        private static readonly ILog pLog = LogManager.GetLogger("backgroundworker");

        /// <summary>
        /// Only the exact setting value "0" disables the worker; a missing setting or any other
        /// value starts the timer.
        /// </summary>
        public Task StartAsync()
        {
            if(ConfigurationManager.AppSettings["useAnalytics"] == "0")
            {
                return Task.CompletedTask;
            }
            // A due time of zero makes the first DoWork run fire immediately, before the first
            // 12-hour period has passed.
            _timer = new Timer(DoWork, null, TimeSpan.Zero, TimeSpan.FromSeconds(43200)); //Is executed once every 12 hours
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs on a timer thread as async void, so the surrounding try/catch is the only place its
        /// exceptions are handled; errors are logged and the run ends.
        /// </summary>
        private async void DoWork(object state)
        {
            Interlocked.Increment(ref executionCount);
            try
            {
                LastAnalysisCheck lastCheck = new LastAnalysisCheck();
                using (var dataService = new DataService(new DbContext()))
                {
                    // First gives null when no row has a date, so the report starts from the
                    // fallback date below.
                    lastCheck = dataService.LastCheckDate.First(x => x.LastCheckDate != null);
                }
                // Builds the fallback start date used when no check date has been recorded.
                if (lastCheck == null)
                {
                    lastCheck = new LastAnalysisCheck();
                    lastCheck.LastCheckDate = DateTime.Parse("Jan 1, 2018");
                }
                DateTime newDate = DateTime.Now;
                // The "M" format gives month and day only, so the run is skipped when the last
                // check fell on the same calendar day and month as now. For example, a check at
                // 08:00 on 12 March and a tick at 20:00 on 12 March stop here.
                if (lastCheck.LastCheckDate.ToString("M") == newDate.ToString("M"))
                {
                    return;
                }
                // Every total in this DTO starts at its default and is built up with += across all
                // promotion items below.
                ReportAnalyticsResponseDTO toSend = new ReportAnalyticsResponseDTO();
                // The report window runs from the last recorded check to now; newDate is also the
                // value written back as the new check date after a successful send.
                toSend.AnalysisStartDate = lastCheck.LastCheckDate;
                toSend.AnalysisEndDate = newDate;
                using(var dataService = new DataService(new DbContext()))
                {
                    // With no site row, site is null and the next line throws, which the catch
                    // logs, ending the run without sending.
                    var site = dataService.Site.GetAll().FirstOrDefault();
                    toSend.PropertyName = site.Name;
                    toSend.PropertyCode = site.Code;
                }
                // Dapper maps the ID and GameID columns by name onto PromoItemList.
                List<PromoItemList> promoItems = new List<PromoItemList>();
                using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["DefaultConnection"].ConnectionString))
                {
                    // Picks promotion items with a period ending after the last run and before one
                    // month from now. An item with several such periods appears once.
                    string query = @"SELECT DISTINCT [PI].ID, GameID FROM PromotionItem [PI]
                                    INNER JOIN PromotionItemPeriod [PIP] ON [PI].ID = [PIP].PromotionItemID
                                    WHERE [PIP].EndDateTime > @LastCheckDate AND ([PIP].EndDateTime < DATEADD(month, 1, GETDATE()))";
                    promoItems = conn.Query<PromoItemList>(query, new { LastCheckDate = lastCheck.LastCheckDate }).ToList();
                }
                // Each GameID selects which ticket, winner and cost tables feed the totals; an ID
                // not matched by a case adds nothing in the switch but still contributes points
                // below.
                foreach (PromoItemList promoItem in promoItems)
                {
                    int gameId = promoItem.GameID;
                    var promotionItemParam = new { PromotionItemID = promoItem.ID };
                    switch(gameId)
                    {
                        // Entries here are the number of VoucherTicket rows, not a sum of ticket
                        // counts.
                        case 1:
                            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["DefaultConnection"].ConnectionString))
                            {
                                string query = "SELECT COUNT(*) As TotalEntries FROM VoucherTicket WHERE PromotionItemID = @PromotionItemID";
                                int? totalEntries = conn.Query<int?>(query, promotionItemParam).FirstOrDefault();
                                if (totalEntries != null)
                                {
                                    toSend.TotalEntries += (int)totalEntries;
                                }

                                query = @"SELECT 
                                        AccountNumber,
                                        FullName,
                                        SUM(Entries) AS Entries, 
                                        CardTier
                                        FROM EntryHeaderTx EHT
                                        WHERE EHT.PromotionItemID = @PromotionItemID
                                        GROUP BY AccountNumber, FullName, CardTier";
                                // Each grouped row is one distinct combination of account, name
                                // and tier, so an account seen with two card tiers is counted
                                // twice.
                                totalEntries = conn.Query<int?>(query, promotionItemParam).Count();
                                if (totalEntries != null)
                                {
                                    toSend.TotalUniqueCustomers += (int)totalEntries;
                                }

                                // Grouping by Cost gives one row per cost value, and the rows are
                                // summed, so with two costs such as 5 and 10 both groups' count
                                // times cost are added. With no redeemed tickets the sum is 0.
                                query = @"SELECT (COUNT(VoucherTicket.ID) * VoucherConfig.Cost) AS TotalCost FROM VoucherTicket
                                        INNER JOIN VoucherConfig ON VoucherTicket.PromotionItemID = VoucherConfig.PromotionItemID
                                        WHERE VoucherTicket.PromotionItemID = @PromotionItemID AND Redeemed = 1
                                        GROUP BY VoucherConfig.Cost";
                                decimal? totalCost = conn.Query<decimal?>(query, promotionItemParam).Sum();
                                if (totalCost != null)
                                {
                                    toSend.TotalRedeemedCost += (decimal)totalCost;
                                }
                            }
                            // Each promotion item of this game counts once, whether or not it had
                            // entries.
                            toSend.TotalVouchers += 1;
                            break;
                        // Entries are the summed TicketCount; SUM over no rows gives NULL, which
                        // the null check skips.
                        case 3:
                            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["DefaultConnection"].ConnectionString))
                            {
                                string query = "SELECT SUM(TicketCount) As TotalEntries FROM ManualDrawTicket WHERE PromotionItemID = @PromotionItemID";
                                int? totalEntries = conn.Query<int?>(query, promotionItemParam).FirstOrDefault();
                                if (totalEntries != null)
                                {
                                    toSend.TotalEntries += (int)totalEntries;
                                }

                                query = @"SELECT 
                                        AccountNumber,
                                        FullName,
                                        SUM(Entries) AS Entries, 
                                        CardTier
                                        FROM EntryHeaderTx EHT
                                        WHERE EHT.PromotionItemID = @PromotionItemID
                                        GROUP BY AccountNumber, FullName, CardTier";
                                totalEntries = conn.Query<int?>(query, promotionItemParam).Count();
                                if (totalEntries != null)
                                {
                                    toSend.TotalUniqueCustomers += (int)totalEntries;
                                }

                                // Only confirmed winners count, and ISNULL turns an empty result
                                // into 0.
                                query = @"SELECT ISNULL(SUM(PIP.Cost), 0) AS TotalCost FROM ManualDrawTicketWinner EDW
                                        INNER JOIN PromotionItemPrize PIP ON EDW.PromotionItemPrizeID = PIP.ID
                                        WHERE EDW.Confirmed = 1 AND EDW.PromotionItemID = @PromotionItemID";
                                decimal? totalCost = conn.Query<decimal?>(query, promotionItemParam).FirstOrDefault();
                                if (totalCost != null)
                                {
                                    toSend.TotalRedeemedCost += (decimal)totalCost;
                                }
                            }
                            // Each promotion item of this game adds one to the manual draw total.
                            toSend.TotalManualDraws += 1;
                            break;
                        // Entries are summed the same way as in case 3 but from the electronic
                        // draw tickets.
                        case 4:
                            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["DefaultConnection"].ConnectionString))
                            {
                                string query = "SELECT SUM(TicketCount) As TotalEntries FROM ElectronicDrawTicket WHERE PromotionItemID = @PromotionItemID";
                                int? totalEntries = conn.Query<int?>(query, promotionItemParam).FirstOrDefault();
                                if (totalEntries != null)
                                {
                                    toSend.TotalEntries += (int)totalEntries;
                                }
                                // This query groups by account number alone, so each account
                                // counts once regardless of name or card tier.
                                query = @"SELECT 
                                        SUM(Entries) AS Entries 
                                        FROM EntryHeaderTx EHT
                                        WHERE EHT.PromotionItemID = @PromotionItemID
                                        GROUP BY AccountNumber";
                                totalEntries = conn.Query<int?>(query, promotionItemParam).Count();
                                if (totalEntries != null)
                                {
                                    toSend.TotalUniqueCustomers += (int)totalEntries;
                                }
                                query = @"SELECT ISNULL(SUM(PIP.Cost), 0) AS TotalCost FROM ElectronicDrawWinner EDW
                                        INNER JOIN PromotionItemPrize PIP ON EDW.PromotionItemPrizeID = PIP.ID
                                        WHERE EDW.Confirmed = 1 AND EDW.PromotionItemID = @PromotionItemID";
                                decimal? totalCost = conn.Query<decimal?>(query, promotionItemParam).FirstOrDefault();
                                if (totalCost != null)
                                {
                                    toSend.TotalRedeemedCost += (decimal)totalCost;
                                }
                            }
                            // Each promotion item of this game adds one to the electronic draw
                            // total.
                            toSend.TotalElectronicDraws += 1;
                            break;
                        case 5:
                            // Created for each item of this game but not filled or read in the
                            // code below.
                            AnalyticsIncentivisorHeader incentivisorHeader = new AnalyticsIncentivisorHeader();
                            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["DefaultConnection"].ConnectionString))
                            {
                                // Entries are the number of IncentivisorTicket rows.
                                string query = "SELECT COUNT(*) As TotalEntries FROM IncentivisorTicket WHERE PromotionItemID = @PromotionItemID";
                                int? totalEntries = conn.Query<int?>(query, promotionItemParam).FirstOrDefault();
                                if (totalEntries != null)
                                {
                                    toSend.TotalEntries += (int)totalEntries;
                                }

                                query = @"SELECT 
                                        AccountNumber,
                                        FullName,
                                        SUM(Entries) AS Entries, 
                                        CardTier
                                        FROM EntryHeaderTx EHT
                                        WHERE EHT.PromotionItemID = @PromotionItemID
                                        GROUP BY AccountNumber, FullName, CardTier";
                                totalEntries = conn.Query<int?>(query, promotionItemParam).Count();
                                if (totalEntries != null)
                                {
                                    toSend.TotalUniqueCustomers += (int)totalEntries;
                                }

                                // There is no ISNULL here, so with no redeemed tickets the SUM is
                                // NULL and the null check leaves the total unchanged.
                                query = @"SELECT SUM(Cost) AS TotalCost FROM IncentivisorTicket it
                                        INNER JOIN PromotionItemPrize pip ON it.PromotionItemPrizeID = pip.id
                                        WHERE it.PromotionItemID = @PromotionItemID AND Redeemed = 1";
                                decimal? totalCost = conn.Query<decimal?>(query, promotionItemParam).FirstOrDefault();
                                if (totalCost != null)
                                {
                                    toSend.TotalRedeemedCost += (decimal)totalCost;
                                }
                            }
                            // Each promotion item of this game adds one to the incentivisor total.
                            toSend.TotalIncentivisors += 1;
                            break;
                    }

                    // Runs for every promotion item, whatever its game.
                    using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["DefaultConnection"].ConnectionString))
                    {
                        // Each detail row of the item's points criteria adds PointsRequired times
                        // EntryCount to the total. For example, rows (100, 1) and (250, 3) add 100
                        // + 750 = 850.
                        string query = @"SELECT PointsRequired, EntryCount FROM PointsCriteriaHeader [PH]
                                        INNER JOIN PointsCriteriaDetail [PD] ON [PH].ID = [PD].PointsCriteriaHeaderID
                                        WHERE [PH].PromotionItemID = @PromotionItemID";
                        List<PointEntryList> pointEntryList = conn.Query<PointEntryList>(query, promotionItemParam).ToList();
                        if(pointEntryList.Count > 0)
                        {
                            for(int i = 0; i < pointEntryList.Count; i++)
                            {
                                toSend.TotalPoints += (pointEntryList[i].PointsRequired * pointEntryList[i].EntryCount);
                            }
                        }
                    }
                }

                // A failed send returns before the check date is written, so the next run reports
                // from the same start date again.
                if(!await ProcessData(toSend))
                {
                    return;
                }
                using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["DefaultConnection"].ConnectionString))
                {
                    // Takes the first value of the first row to learn whether any check date has
                    // been stored yet.
                    string query = string.Format("SELECT * FROM {0}", "LastCheckDate");
                    int? entryResult = conn.Query<int?>(query).FirstOrDefault();
                    if (entryResult == null)
                    {
                        // The first successful run creates the row that the start of later runs
                        // reads.
                        query = string.Format("INSERT INTO {0} VALUES (@LastCheckDate)", "LastCheckDate");
                        conn.Query(query, new { LastCheckDate = newDate });
                        return;
                    }
                    else {
                        // Without a WHERE clause this sets every row in the table to newDate.
                        query = string.Format("UPDATE {0} SET LastCheckDate = @LastCheckDate", "LastCheckDate");
                        conn.Query(query, new { LastCheckDate = newDate });
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                pLog.Error("[ReportAnalyticsWorker] Failed to report analytics", ex);
            }
        }

        /// <summary>
        /// Setting the due time to infinite stops further callbacks; a DoWork run already in
        /// progress carries on to its end.
        /// </summary>
        public Task StopAsync(CancellationToken stoppingToken)
        {
            _timer?.Change(Timeout.Infinite, 0);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }

        /// <summary>
        /// Posts the DTO as JSON to the AnalyticsAddress setting. Returns true only when the
        /// response body is exactly the text true; any other body, status or exception gives false.
        /// </summary>
        public async Task<bool> ProcessData(ReportAnalyticsResponseDTO reportAnalyticsData)
        {
            try
            {
                //Send data to external Server
                var response = await _httpClient.PostAsJsonAsync(ConfigurationManager.AppSettings["AnalyticsAddress"], reportAnalyticsData);
                var responseString = await response.Content.ReadAsStringAsync();

                // The comparison is exact and case-sensitive, so a body such as "True" or a
                // JSON-quoted string counts as failure.
                if (responseString == "true")
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Allow the Job Service to keep running
                return false;
            }
        }

        /// <summary>
        /// Row shape for the promotion item query; property names must match the selected column
        /// names for Dapper to fill them.
        /// </summary>
        public class PromoItemList
        {
            public int ID { get; set; }
            public int GameID { get; set; }
        }

        /// <summary>
        /// Row shape for the points criteria query, mapped by column name; both values are
        /// multiplied together into TotalPoints.
        /// </summary>
        public class PointEntryList
        {
            public int PointsRequired { get; set; }
            public int EntryCount { get; set; }
        }
    }
}
