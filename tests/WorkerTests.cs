/*
 * Runs four background workers through their own code against the test database, then checks the
 * rows they changed or the report they sent. Workers that act only in a configured hour run inside
 * a new AppDomain whose config copies the current one plus extra appSettings: Hour(12) gives an
 * hour twelve away, so the worker must skip, and Hour() gives the current hour, so it must act.
 * Workers built on a BackgroundWorker are started by reflection and polled until idle. The
 * analytics tests seed a fixed data set, host a receiver on the configured port and read the
 * single report it writes. Tests rewrite shared tables such as Site and LastCheckDate, so they
 * rely on the Database collection keeping them from running in parallel.
 */
using BackgroundProcesses;
using Newtonsoft.Json.Linq;
using PlayerSystemsSoap;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Backend.Tests
{
    /// The four background workers through their own code on the SQL Server stand-in. The hourly ones read their hour from
    /// appSettings on each run and AppSettings can't be set, so they run in an AppDomain whose config adds the settings.
    [Collection("Database")]
    public class WorkerTests
    {
        /// <summary>
        /// Lets reflection reach the workers' private instance fields and methods (_worker, _timer,
        /// DoWork).
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// The GUID keeps report directories of separate test runs apart, so
        /// Directory.GetFiles(...).Single() sees only this run's report.
        /// </summary>
        static readonly string Analytics = Path.Combine(Path.GetTempPath(), "analytics-" + Guid.NewGuid());

        public WorkerTests() { TestDatabase.EnsureStarted(); }

        /// <summary>
        /// Appends SCOPE_IDENTITY so the same batch returns the new row's identity; Single throws
        /// unless exactly one value comes back.
        /// </summary>
        static int Insert(string sql, object p = null) => TestDatabase.Query<int>(sql + "; SELECT CAST(SCOPE_IDENTITY() AS int)", p).Single();
        static int Count(string sql, object p = null) => TestDatabase.Query<int>(sql, p).Single();

        static string Hour(int later = 0)
        {
            while (DateTime.Now.Minute == 59 && DateTime.Now.Second >= 50) Thread.Sleep(500);
            // The loop above waits out the last ten seconds of an hour so the hour taken here is
            // still current when the worker reads the clock. Example: at 23:10, Hour(12) gives (23
            // + 12) % 24 = 11.
            return ((DateTime.Now.Hour + later) % 24).ToString();
        }

        /// Starts a BackgroundWorker-driven worker as the service does and waits until its run is over.
        static void Run(object worker)
        {
            // Start is found by name, so any worker with a public parameterless Start can be
            // passed here.
            worker.GetType().GetMethod("Start").Invoke(worker, null);
            var run = (BackgroundWorker)worker.GetType().GetField("_worker", Private).GetValue(worker);
            // The run is over once the private BackgroundWorker stops being busy; WaitFor gives it
            // up to 30000 ms.
            CommsTests.WaitFor(() => !run.IsBusy, 30000);
        }

        /// <summary>
        /// settings holds key/value pairs: even indexes are keys, the following odd index is the
        /// value, so an odd count throws on settings[i + 1].
        /// </summary>
        static void InDomain(CrossAppDomainDelegate body, params string[] settings)
        {
            // The current config must already have an appSettings element, since the new add
            // elements go under it.
            XDocument config = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            for (int i = 0; i < settings.Length; i += 2)
                config.Root.Element("appSettings").Add(new XElement("add", new XAttribute("key", settings[i]), new XAttribute("value", settings[i + 1])));
            string file = Path.GetTempFileName();
            config.Save(file);
            // Left loaded, as in CachingTests.
            AppDomain domain = AppDomain.CreateDomain("worker", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = file });
            // The delegate goes through the domain's data slots, so the callback itself captures
            // nothing and only reads it back inside the new domain.
            domain.SetData("body", body);
            domain.DoCallBack(() =>
            {
                // An exception is kept as text in the domain's data, so the assertion below
                // reports it in this domain instead of the callback failing across the boundary.
                try { ((CrossAppDomainDelegate)AppDomain.CurrentDomain.GetData("body"))(); }
                catch (Exception e) { AppDomain.CurrentDomain.SetData("error", e.ToString()); }
            });
            // The config file is deleted only after DoCallBack returns, because the new domain
            // reads its settings from it.
            File.Delete(file);
            Assert.True(domain.GetData("error") == null, (string)domain.GetData("error"));
        }

        [Fact]
        public void GroupMemberWorker_InItsHour_ClearsGroupsExpiredLongerThanTheWeeksBack()
        {
            // One group expired long ago and one a year ago, each with members, so the removal has
            // to tell them apart.
            int old = Insert("INSERT INTO [Group] (Name, ExpiryDate) VALUES ('GM old', '2001-01-01')");
            int recent = Insert("INSERT INTO [Group] (Name, ExpiryDate) VALUES ('GM recent', @d)", new { d = DateTime.Now.AddYears(-1) });
            TestDatabase.Exec("INSERT INTO GroupMember (GroupID, AccountNumber) VALUES (@old, 'A'), (@old, 'B'), (@recent, 'C')", new { old, recent });
            Func<int, int> members = id => Count("SELECT COUNT(*) FROM GroupMember WHERE GroupID = @id", new { id });
            // Weeks back reaching to 2010-01-01: the 2001 expiry lies beyond that cutoff, while
            // the expiry from a year ago does not.
            string weeks = ((DateTime.Now - new DateTime(2010, 1, 1)).Days / 7).ToString();

            // Outside its hour the worker removes nothing: still 2 and 1 members.
            InDomain(() => Run(new GroupMemberWorker()), "GroupMemberRemoveHour", Hour(12), "GroupMemberWeeksBack", weeks);
            Assert.Equal(new[] { 2, 1 }, new[] { members(old), members(recent) });
            // In its hour only the old group's two members go; the recent group keeps its one.
            InDomain(() => Run(new GroupMemberWorker()), "GroupMemberRemoveHour", Hour(), "GroupMemberWeeksBack", weeks);
            Assert.Equal(new[] { 0, 1 }, new[] { members(old), members(recent) });
        }

        [Fact]
        public void DynamicGroupRefresh_InItsHour_ReplacesTheMembersWithThePlayerSearchResult()
        {
            int port = CommsTests.FreePort();
            // Serves player data from players.json on a free port; the Site row inserted below
            // points its provider address there.
            ServiceHost[] hosts = PlayerData.Start(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "players.json"));
            try
            {
                // Clearing Site leaves this test's provider as the only one the worker can query.
                TestDatabase.Exec("DELETE FROM [Site]");
                TestDatabase.Exec("INSERT INTO [Site] (Name, Code, ProviderType, ProviderAddress, ActiveProviderAddress) VALUES ('Dyn', 'DYN', 1, @a, 0)",
                    new { a = "http://127.0.0.1:" + port + "/JalleMex" });
                // The 2100 expiry keeps the group live; the criteria JSON is what the worker turns
                // into the player search.
                int id = Insert("INSERT INTO [Group] (Name, DynamicGroup, SearchCriteria, ExpiryDate) VALUES ('Dyn slots', 1, @c, '2100-01-01')",
                    new { c = "{\"Start\":\"2024-01-01\",\"End\":\"2024-12-31\",\"UseSlotsPoints\":true,\"MinSlotsPoints\":100,\"MaxSlotsPoints\":1000}" });
                // A stale member that a real refresh must drop.
                TestDatabase.Exec("INSERT INTO GroupMember (GroupID, AccountNumber) VALUES (@id, '9')", new { id });
                Func<string[]> members = () => TestDatabase.Query<string>("SELECT AccountNumber FROM GroupMember WHERE GroupID = @id ORDER BY AccountNumber", new { id }).ToArray();

                InDomain(() => Run(new DynamicGroupRefresh()), "DynamicGroupRefreshHour", Hour(12));
                Assert.Equal(new[] { "9" }, members());
                InDomain(() => Run(new DynamicGroupRefresh()), "DynamicGroupRefreshHour", Hour());
                // After the run in its hour, the stale '9' is replaced by the accounts the search
                // returns, read back sorted.
                Assert.Equal(new[] { "1001", "1002" }, members());
                Assert.Equal(DateTime.Today, TestDatabase.Query<DateTime>("SELECT LastUpdatedDateTime FROM [Group] WHERE ID = @id", new { id }).Single().Date);
            }
            finally { foreach (ServiceHost h in hosts) h.Close(); }
        }

        [Fact]
        public void PromotionCompleteRefresh_CompletesEndedAndSoldOutItems_AndThenTheirPromotion()
        {
            // The worker takes every open authorised promotion: other tests' ones are hidden from it for the run.
            int[] others = TestDatabase.Query<int>("SELECT ID FROM Promotion WHERE Authorised = 1 AND Complete = 0").ToArray();
            // Restored in the finally below, even when the run throws.
            TestDatabase.Exec("UPDATE Promotion SET Authorised = 0 WHERE ID IN @others", new { others });
            // First an open promotion whose running voucher item has no voucher config: it fails alone.
            int broken = Insert("INSERT INTO Promotion (Name, PromotionStatus, Authorised) VALUES ('PC broken', 1, 1)");
            // The broken item gets a running period but, unlike the items below, no VoucherConfig
            // row.
            int brokenItem = Insert("INSERT INTO PromotionItem (PromotionID, Type, Status) VALUES (@broken, 1, 1)", new { broken });
            TestDatabase.Exec("INSERT INTO PromotionItemPeriod (PromotionItemID, StartDateTime, EndDateTime, EarnStartDateTime, EarnEndDateTime) VALUES (@brokenItem, '2020-01-01', @end, '2020-01-01', @end)", new { brokenItem, end = DateTime.Now.AddDays(5) });
            int[] promotions = { Insert("INSERT INTO Promotion (Name, PromotionStatus, Authorised) VALUES ('PC done', 1, 1)"),
                Insert("INSERT INTO Promotion (Name, PromotionStatus, Authorised) VALUES ('PC running', 1, 1)") };
            // Items: ended; running but its 2 vouchers are all issued; running with 1 of 2 issued.
            int[] items = new[] { promotions[0], promotions[0], promotions[1] }.Select(p => Insert("INSERT INTO PromotionItem (PromotionID, Type, Status) VALUES (@p, 1, 1)", new { p })).ToArray();
            DateTime[] ends = { DateTime.Now.AddDays(-1), DateTime.Now.AddDays(5), DateTime.Now.AddDays(5) };
            int[] issued = { 0, 2, 1 };
            for (int i = 0; i < 3; i++)
            {
                TestDatabase.Exec("INSERT INTO PromotionItemPeriod (PromotionItemID, StartDateTime, EndDateTime, EarnStartDateTime, EarnEndDateTime) VALUES (@id, '2020-01-01', @end, '2020-01-01', @end)", new { id = items[i], end = ends[i] });
                // Only items 1 and 2 are limited to 2 vouchers; item 0 is unlimited and can
                // complete only because its period ended yesterday.
                TestDatabase.Exec("INSERT INTO VoucherConfig (PromotionItemID, Limited, LimitedTo, Cost) VALUES (@id, @limited, 2, 5)", new { id = items[i], limited = i > 0 });
                for (int n = 0; n < issued[i]; n++) TestDatabase.Exec("INSERT INTO VoucherTicket (PromotionItemID, EntryDetailTxID) VALUES (@id, 0)", new { id = items[i] });
            }

            // Run directly, without InDomain, as this worker reads no hour setting.
            try { Run(new PromotionCompleteRefresh()); }
            finally { TestDatabase.Exec("UPDATE Promotion SET Authorised = 1 WHERE ID IN @others; UPDATE Promotion SET Authorised = 0 WHERE ID = @broken", new { others, broken }); }
            // Item 0 has ended and item 1 has issued its 2 of 2 vouchers, so both complete; item
            // 2, with 1 of 2 issued, stays open.
            Assert.Equal(new[] { true, true, false }, items.Select(id => TestDatabase.Query<bool>("SELECT Complete FROM PromotionItem WHERE ID = @id", new { id }).Single()));
            // The first promotion completes as both its items did; the second keeps its open item.
            Assert.Equal(new[] { true, false }, promotions.Select(id => TestDatabase.Query<bool>("SELECT Complete FROM Promotion WHERE ID = @id", new { id }).Single()));
        }

        /// A voucher item (3 tickets, 2 redeemed under costs 5 and 10, 2 customers, points criteria 100 x 3) and a manual draw item
        /// (4 tickets, 1 customer, a confirmed winner of a 20 prize, two periods) ending 5 days after the last check date, set that
        /// many days ahead.
        static DateTime SeedAnalytics(int days)
        {
            // Inserts games 1 and 3 only if missing, with Type equal to ID, for the items' GameID
            // references.
            foreach (int game in new[] { 1, 3 }) TestDatabase.Exec("INSERT INTO Games (ID, Type) SELECT @game, @game WHERE NOT EXISTS (SELECT 1 FROM Games WHERE ID = @game)", new { game });
            // Items ending between the last check and a month ahead are reported: past 20 days ahead there are only these.
            DateTime last = DateTime.Now.AddDays(days).Date;
            // Leaves exactly one LastCheckDate row, at midnight the given number of days ahead.
            TestDatabase.Exec("DELETE FROM LastCheckDate");
            TestDatabase.Exec("INSERT INTO LastCheckDate (LastCheckDate) VALUES (@last)", new { last });
            int promotion = Insert("INSERT INTO Promotion (Name, PromotionStatus) VALUES ('RA', 1)");
            int voucher = Insert("INSERT INTO PromotionItem (PromotionID, Type, Status, GameID) VALUES (@promotion, 1, 1, 1)", new { promotion });
            int draw = Insert("INSERT INTO PromotionItem (PromotionID, Type, Status, GameID) VALUES (@promotion, 3, 1, 3)", new { promotion });
            foreach (int id in new[] { voucher, draw })
                TestDatabase.Exec("INSERT INTO PromotionItemPeriod (PromotionItemID, StartDateTime, EndDateTime, EarnStartDateTime, EarnEndDateTime) VALUES (@id, '2020-01-01', @end, '2020-01-01', @end)", new { id, end = last.AddDays(5) });
            // A second, later period for the draw item, as in the seed description above.
            TestDatabase.Exec("INSERT INTO PromotionItemPeriod (PromotionItemID, StartDateTime, EndDateTime, EarnStartDateTime, EarnEndDateTime) VALUES (@draw, '2020-01-01', @end, '2020-01-01', @end)", new { draw, end = last.AddDays(6) });
            TestDatabase.Exec("INSERT INTO VoucherConfig (PromotionItemID, Cost) VALUES (@voucher, 5), (@voucher, 10)", new { voucher });
            TestDatabase.Exec("INSERT INTO VoucherTicket (PromotionItemID, EntryDetailTxID, Redeemed) VALUES (@voucher, 0, 1), (@voucher, 0, 1), (@voucher, 0, 0)", new { voucher });
            TestDatabase.Exec("INSERT INTO EntryHeaderTx (PromotionItemID, AccountNumber, FullName, CardTier, Entries, IssueDateTime) VALUES (@voucher, '1001', 'Ann', 'GOLD', 2, GETDATE()), (@voucher, '1002', 'Bob', 'SILVER', 1, GETDATE()), (@voucher, '1001', 'Ann', 'GOLD', 1, GETDATE())", new { voucher });
            int header = Insert("INSERT INTO PointsCriteriaHeader (PromotionItemID, PointsTypeID) VALUES (@voucher, 1)", new { voucher });
            TestDatabase.Exec("INSERT INTO PointsCriteriaDetail (PointsCriteriaHeaderID, PointsRequired, EntryCount) VALUES (@header, 100, 3)", new { header });
            TestDatabase.Exec("INSERT INTO ManualDrawTicket (PromotionItemID, EntryDetailTxID, StartTicketNumber, EndTicketNumber, TicketCount) VALUES (@draw, 0, 1, 4, 4)", new { draw });
            TestDatabase.Exec("INSERT INTO EntryHeaderTx (PromotionItemID, AccountNumber, FullName, CardTier, Entries, IssueDateTime) VALUES (@draw, '1003', 'Cy', 'BRONZE', 4, GETDATE())", new { draw });
            int prize = Insert("INSERT INTO PromotionItemPrize (PromotionItemID, Name, Cost) VALUES (@draw, 'TV', 20)", new { draw });
            TestDatabase.Exec("INSERT INTO ManualDrawTicketWinner (PromotionItemID, PromotionItemPrizeID, Confirmed) VALUES (@draw, @prize, 1), (@draw, @prize, 0)", new { draw, prize });
            TestDatabase.Exec("DELETE FROM [Site]");
            // The single Site row supplies the property name and code the report carries.
            TestDatabase.Exec("INSERT INTO [Site] (Name, Code, ProviderType, ActiveProviderAddress) VALUES ('Casino', 'C1', 1, 0)");
            return last;
        }

        /// <summary>
        /// Throws unless LastCheckDate holds exactly one row.
        /// </summary>
        static DateTime LastCheck => TestDatabase.Query<DateTime>("SELECT LastCheckDate FROM LastCheckDate").Single();

        [Fact]
        public void ReportAnalyticsWorker_PostsTheTotalsSinceTheLastCheck_AndMovesTheDate()
        {
            // start is taken before the run so the new check date can be bounded on both sides.
            DateTime last = SeedAnalytics(20), start = DateTime.Now;
            using (var host = new TcpHosts.AnalyticsHost())
            {
                // The host listens on the port of the configured AnalyticsAddress and writes each
                // report it receives into the given directory.
                host.Start(new Uri(System.Configuration.ConfigurationManager.AppSettings["AnalyticsAddress"]).Port, Analytics);
                new ReportAnalyticsWorker().StartAsync();
                // last lies 20 days ahead, so a check date earlier than it shows the worker stored
                // the run's own time.
                CommsTests.WaitFor(() => LastCheck < last, 30000);
            }
            Assert.InRange(LastCheck, start.AddSeconds(-1), DateTime.Now);
            JObject report = JObject.Parse(File.ReadAllText(Directory.GetFiles(Analytics).Single()));
            // 7 matches the 3 voucher tickets plus 4 draw tickets, 3 the distinct accounts 1001,
            // 1002 and 1003, 300 the 100 x 3 points criteria, and the 1 and 1 the single voucher
            // and manual draw item.
            Assert.Equal(new object[] { "Casino", "C1", last, 7, 3, 50m, 300, 1, 1, 0, 0 }, new object[] { (string)report["PropertyName"], (string)report["PropertyCode"],
                (DateTime)report["AnalysisStartDate"], (int)report["TotalEntries"], (int)report["TotalUniqueCustomers"], (decimal)report["TotalRedeemedCost"],
                (int)report["TotalPoints"], (int)report["TotalVouchers"], (int)report["TotalManualDraws"], (int)report["TotalElectronicDraws"], (int)report["TotalIncentivisors"] });
        }

        [Fact]
        public void ReportAnalyticsWorker_OnANewDatabase_ReportsFrom2018_AndStoresTheDate()
        {
            SeedAnalytics(20);
            // With no LastCheckDate row the worker behaves as on a new database.
            TestDatabase.Exec("DELETE FROM LastCheckDate");
            // A separate directory keeps the earlier test's report out of the Single below.
            string dir = Analytics + "-new";
            using (var host = new TcpHosts.AnalyticsHost())
            {
                host.Start(new Uri(System.Configuration.ConfigurationManager.AppSettings["AnalyticsAddress"]).Port, dir);
                new ReportAnalyticsWorker().StartAsync();
                // Done once the worker has inserted a LastCheckDate row again.
                CommsTests.WaitFor(() => Count("SELECT COUNT(*) FROM LastCheckDate") == 1, 30000);
            }
            JObject report = JObject.Parse(File.ReadAllText(Directory.GetFiles(dir).Single()));
            Assert.Equal(new DateTime(2018, 1, 1), (DateTime)report["AnalysisStartDate"]);
            Assert.InRange(LastCheck, DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        /// Counts the async operations of the async void timer callback, to know when a run is over.
        class Runs : SynchronizationContext
        {
            public readonly ManualResetEventSlim Over = new ManualResetEventSlim();
            /// <summary>
            /// For an async void method, the matching OperationCompleted call marks the end of the
            /// run.
            /// </summary>
            public override void OperationCompleted() => Over.Set();
        }

        [Fact]
        public void ReportAnalyticsWorker_FailedPostKeepsTheDate_AFailedRunIsLogged_AndOffStartsNothing()
        {
            void RunOnce()
            {
                var runs = new Runs();
                var thread = new Thread(() =>
                {
                    SynchronizationContext.SetSynchronizationContext(runs);
                    // DoWork runs on a thread whose context is runs, so its async void body
                    // reports its own end; null stands for the timer state.
                    typeof(ReportAnalyticsWorker).GetMethod("DoWork", Private).Invoke(new ReportAnalyticsWorker(), new object[] { null });
                });
                thread.Start();
                // Fails if the run has not ended within 30 seconds.
                Assert.True(runs.Over.Wait(30000));
            }
            // Ten days ahead, so a run that had moved the date would leave it before last.
            DateTime last = SeedAnalytics(10);
            // Nothing listens on AnalyticsAddress here: its run ends without an answer.
            RunOnce();
            // The failed post leaves the check date where the seed put it.
            Assert.Equal(last, LastCheck);

            // With no Site row the run fails, and the failure is logged.
            TestDatabase.Exec("DELETE FROM [Site]");
            var appender = new log4net.Appender.MemoryAppender();
            // Sends log events to a memory appender; the finally resets the configuration so later
            // tests don't keep it.
            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(Assembly.GetExecutingAssembly()), appender);
            try { RunOnce(); }
            finally { log4net.LogManager.ResetConfiguration(Assembly.GetExecutingAssembly()); }
            // The failure must appear under the backgroundworker logger with a
            // NullReferenceException attached.
            Assert.Contains(appender.GetEvents(), e => e.LoggerName == "backgroundworker" && e.ExceptionObject is NullReferenceException);

            // With useAnalytics set to 0, StartAsync completes without creating the timer, so no
            // runs are scheduled.
            InDomain(() =>
            {
                var worker = new ReportAnalyticsWorker();
                worker.StartAsync().Wait();
                Assert.Null(typeof(ReportAnalyticsWorker).GetField("_timer", Private).GetValue(worker));
            }, "useAnalytics", "0");
        }
    }
}
