/*
 * Checks the rule engine's HandleRequest and StandaloneRequestHandler against the test database
 * and a REST player-system host, which is started from a JSON file that the constructor writes.
 * The constructor builds four players whose birth and signup dates are set relative to today,
 * points the single Site row at the host as a Local provider, seeds tiers, a group and point
 * types, and reloads the Wrapper. Each test inserts promotion rows through the helpers, runs
 * StartOverall or StartSingle, and checks the entry counts that the engine derives from criteria,
 * issued entries, limits and filters. The class is in the database collection, so its tests run
 * one at a time.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.ServiceModel;
using CachingLayer;
using DataAccess.Context;
using DataAccess.DataSource;
using DataMapping;
using Models.System;
using Models.System.DTO;
using Models.System.DTO.Device;
using Models.System.DTO.Engine;
using Models.System.DTO.Provider;
using Models.System.Enumerations;
using Newtonsoft.Json;
using Provider.Wrapper;
using Raceday.Cars.ServiceManager;
using RuleEngine;
using Xunit;
using PS = PlayerSystems;

namespace Backend.Tests
{
    // The rule engine on the SQL Server stand-in and the REST player-system stand-in (Local provider). Players: RE1001 (male,
    // born this month) earns SLOTS 100 on 5 Jan 2024 and SLOTS 200 + TABLES 50 on 10 Feb; RE1002 (female, born 2 months off);
    // 1001 played TABLES 45 an hour ago (raceday). Tiers RE1-RE3 are 6001-6003, group 6001 holds RE1001. Each test's rows use its own IDs.
    [Collection("Database")]
    public class RuleEngineTests : IDisposable
    {
        /// <summary>
        /// Every promotion item the helpers create uses this earn window. Both of RE1001's play
        /// dates fall inside it, so RE1001 earns SLOTS 300 and TABLES 50.
        /// </summary>
        static readonly DateTime EarnStart = new DateTime(2024, 1, 2), EarnEnd = new DateTime(2024, 6, 30);
        readonly PS.PlayerSystemsRest players;
        /// <summary>
        /// One engine instance per test, used for the StartOverall and GetQualifedPromotions calls;
        /// Single creates its own.
        /// </summary>
        readonly HandleRequest engine = new HandleRequest();

        public RuleEngineTests()
        {
            if (!MapData.IsInitialised()) MapData.Initialise();
            SingletonCacheInstance.Initialise();
            // Builds a player whose card number is "C" followed by the account number.
            Func<string, string, DateTime, PS.Play[], PS.Player> player = (account, gender, born, play) => new PS.Player
                { AccountNumber = account, CardNumber = "C" + account, FirstName = "Re", LastName = account, Gender = gender, BirthDate = born, Play = play.ToList() };
            // Birth dates move with today, so the birthday filters give the same result on any
            // day: RE1001's birthday is today and RE1002's is two months off.
            var data = new PS.PlayerData { Players = new List<PS.Player> {
                player("RE1001", "male", DateTime.Today.AddYears(-30), new[] { Play(new DateTime(2024, 1, 5), "SLOTS", 100), Play(new DateTime(2024, 2, 10), "SLOTS", 200), Play(new DateTime(2024, 2, 10), "TABLES", 50) }),
                player("RE1002", "female", DateTime.Today.AddYears(-40).AddMonths(-2), new PS.Play[0]),
                player("1001", "female", new DateTime(1990, 1, 1), new[] { Play(DateTime.Now.AddHours(-1), "TABLES", 45) }),
                player("RE1003", "male", BornInAnotherWeekNumbering(), new PS.Play[0]) } };
            // Signup anniversaries: today for RE1001, and two months off for RE1002.
            data.Players[0].SignupDate = DateTime.Today.AddYears(-5);
            data.Players[1].SignupDate = DateTime.Today.AddYears(-5).AddMonths(-2);
            // The file name is fixed, and each test's constructor rewrites the file before the
            // host reads it.
            string file = Path.Combine(Path.GetTempPath(), "re-players.json");
            File.WriteAllText(file, JsonConvert.SerializeObject(data));
            int port = CommsTests.FreePort();
            players = PS.PlayerSystemsRest.Start(port, file);
            // Replaces the Site row with a Local provider at the REST host. The tier and group
            // inserts skip IDs that already exist, and the member insert is skipped when group
            // 6001 already has any member.
            Sql(@"DELETE FROM [Site]; INSERT INTO [Site] (Name, Code, ProviderType, ProviderAddress, ActiveProviderAddress) VALUES ('RE', 'RE', @type, @address, 0);
                  INSERT INTO Tier (ID, Code, Name) SELECT 6001, 'RE1', 'RE One' WHERE NOT EXISTS (SELECT 1 FROM Tier WHERE ID = 6001);
                  INSERT INTO Tier (ID, Code, Name) SELECT 6002, 'RE2', 'RE Two' WHERE NOT EXISTS (SELECT 1 FROM Tier WHERE ID = 6002);
                  INSERT INTO [Group] (ID, Name, ExpiryDate) SELECT 6001, 'RE group', '2099-01-01' WHERE NOT EXISTS (SELECT 1 FROM [Group] WHERE ID = 6001);
                  INSERT INTO GroupMember (GroupID, AccountNumber) SELECT 6001, 'RE1001' WHERE NOT EXISTS (SELECT 1 FROM GroupMember WHERE GroupID = 6001)",
                new { type = (int)ProviderType.Local, address = "http://127.0.0.1:" + port });
            // Point type codes that the criteria rows below look up through PointsType.
            foreach (string code in new[] { "POINTS", "SLOTS", "TABLES", "TOTAL" })
                Sql("INSERT INTO PointsType (Code, Name) SELECT @code, @code WHERE NOT EXISTS (SELECT 1 FROM PointsType WHERE Code = @code)", new { code });
            // Reloads the Wrapper so the engine's provider calls reach the new Site row.
            new Wrapper().ReInitialise();
        }

        public void Dispose() => players.Dispose();

        /// Today's date in an earlier year whose Monday-first week number differs from this year's (none on 1 January).
        static DateTime BornInAnotherWeekNumbering()
        {
            // Week number by the current culture's calendar, with weeks starting on Monday and
            // week 1 being the week that holds 1 January.
            Func<DateTime, int> week = d => System.Globalization.CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(d, System.Globalization.CalendarWeekRule.FirstDay, DayOfWeek.Monday);
            // Tries today's date 31 through 50 years back and returns the first one whose week
            // number differs from today's; if none does, it falls back to 31 years back.
            return Enumerable.Range(31, 20).Select(y => DateTime.Today.AddYears(-y)).Where(d => week(d) != week(DateTime.Today)).DefaultIfEmpty(DateTime.Today.AddYears(-31)).First();
        }

        static PS.Play Play(DateTime date, string game, double points) => new PS.Play { Date = date, Area = "MAIN", Game = game, Points = points };
        /// <summary>
        /// Every SQL call in the tests goes through TestDatabase.Exec with an optional parameter
        /// object.
        /// </summary>
        static int Sql(string sql, object param = null) => TestDatabase.Exec(sql, param);
        /// <summary>
        /// MIN(ID) picks the lowest ID if a code was ever seeded more than once.
        /// </summary>
        static int PointsType(string code) => TestDatabase.Query<int>("SELECT MIN(ID) FROM PointsType WHERE Code = @code", new { code }).Single();

        /// <summary>
        /// For tier 6001 this gives code RE1 and name "RE tier 6001"; a tier rule reports that name
        /// as RuleAppliedStringValue.
        /// </summary>
        static GuestInfo Guest(string account, int tier, string gender = "male") =>
            new GuestInfo { AccountNumber = account, FirstName = "Re", LastName = account, Gender = gender, CardTier = "RE" + (tier - 6000), Tier = new TierDTO { ID = tier, Code = "RE" + (tier - 6000), Name = "RE tier " + tier } };

        // A promotion (created once) holding item id of the given type for one tier or group, live from `from` to `to` days from now.
        // uses: F free, P points, V visits, B bonus.
        static void Item(int promotion, int id, PromotionItemType type, string uses, string who, int whoID, int from = -1, int to = 1) => Sql(
            $@"INSERT INTO Promotion (ID, Name, PromotionStatus, Authorised) SELECT @promotion, 'RE', 1, 1 WHERE NOT EXISTS (SELECT 1 FROM Promotion WHERE ID = @promotion);
               INSERT INTO PromotionItem (ID, PromotionID, Type, Status) VALUES (@id, @promotion, @type, 1);
               INSERT INTO PromotionItemDetail (PromotionItemID, Name, UseFree, UsePoints, UseVisits, UseBonus) VALUES (@id, 'RE item', @F, @P, @V, @B);
               INSERT INTO PromotionItemPeriod (PromotionItemID, StartDateTime, EndDateTime, EarnStartDateTime, EarnEndDateTime) VALUES (@id, @start, @end, @EarnStart, @EarnEnd);
               INSERT INTO PromotionItemParticipant (PromotionItemID, {who}) VALUES (@id, @whoID)",
            new { promotion, id, type = (int)type, F = uses.Contains("F"), P = uses.Contains("P"), V = uses.Contains("V"), B = uses.Contains("B"),
                  start = DateTime.Now.AddDays(from), end = DateTime.Now.AddDays(to), EarnStart, EarnEnd, whoID });

        /// <summary>
        /// The header ID is the item ID and is inserted once; each call adds a detail row giving
        /// count free entries to one tier or group column.
        /// </summary>
        static void Free(int id, string who, int whoID, int count) => Sql($@"INSERT INTO FreeCriteriaHeader (ID, PromotionItemID) SELECT @id, @id WHERE NOT EXISTS (SELECT 1 FROM FreeCriteriaHeader WHERE ID = @id);
            INSERT INTO FreeCriteriaDetail (FreeCriteriaHeaderID, {who}, FreeCount) VALUES (@id, @whoID, @count)", new { id, whoID, count });

        // An entry header and detail issued to account on item id; the ticket rows are the caller's.
        static void Issued(int id, string account, EntryDetailType type, int entries, string code = null, DateTime? at = null) => Sql(
            @"INSERT INTO EntryHeaderTx (ID, PromotionItemID, AccountNumber, Entries, IssueDateTime) VALUES (@id, @id, @account, @entries, @now);
              INSERT INTO EntryDetailTx (ID, EntryHeaderTxID, EntryType, Entries, QualifyingCriteriaID, PointsTypeCode) VALUES (@id, @id, @type, @entries, 0, @code)",
            new { id, account, type = (int)type, entries, code, now = at ?? DateTime.Now });

        /// <summary>
        /// Runs StartSingle for one item on its own DataService and connection, both disposed
        /// afterwards. The tests read a null result as the item not applying to that guest.
        /// </summary>
        static QItemDTO Single(int id, GuestInfo guest, bool diagnose = false)
        {
            using (var db = new DataService(new DbContext()))
            using (var con = new SqlConnection(TestDatabase.ConnectionString))
                return new HandleRequest().StartSingle(db, con, Guid.NewGuid(), db.PromotionItem.Get(id), guest, diagnose);
        }

        [Fact]
        public void StartOverall_VoucherByTier_DrawByGroup_EntriesAndTotals()
        {
            // A voucher for tier 6001 with free and points criteria: 3 free entries, plus one
            // entry per 100 SLOTS points.
            Item(6100, 6100, PromotionItemType.Vouchers, "FP", "TierID", 6001);
            Free(6100, "TierID", 6001, 3);
            Sql(@"INSERT INTO PointsCriteriaHeader (ID, PromotionItemID, PointsTypeID) VALUES (6100, 6100, @slots);
                  INSERT INTO PointsCriteriaDetail (PointsCriteriaHeaderID, TierID, PointsRequired, EntryCount) VALUES (6100, 6001, 100, 1);
                  INSERT INTO VoucherTicket (PromotionItemID, EntryDetailTxID, VoucherNumber, VoucherNumberFriendly) VALUES (6100, 6100, 'V6100A', 'V-6100-1')", new { slots = PointsType("SLOTS") });
            // One free entry was already issued, so 3 − 1 = 2 free entries remain.
            Issued(6100, "RE1001", EntryDetailType.Free, 1);
            // A draw for group 6001, of which RE1001 is a member: 2 entries per 100 TOTAL points,
            // with 2 already issued as tickets 1000 to 1001.
            Item(6110, 6110, PromotionItemType.ElectronicDraw, "P", "GroupID", 6001);
            Sql(@"INSERT INTO PointsCriteriaHeader (ID, PromotionItemID, PointsTypeID) VALUES (6110, 6110, @total);
                  INSERT INTO PointsCriteriaDetail (PointsCriteriaHeaderID, GroupID, PointsRequired, EntryCount) VALUES (6110, 6001, 100, 2);
                  INSERT INTO ElectronicDrawTicket (PromotionItemID, EntryDetailTxID, StartTicketNumber, EndTicketNumber, TicketCount) VALUES (6110, 6110, 1000, 1001, 2)", new { total = PointsType("TOTAL") });
            Issued(6110, "RE1001", EntryDetailType.Points, 2, "TOTAL");

            // An empty kiosk group settings list is passed.
            List<QualifyingDTO> result = engine.StartOverall(Guest("RE1001", 6001), new List<KioskGroupSettingsDTO>());

            QItemDTO voucher = result.Single(q => q.Promotion?.ID == 6100).Items.Single();
            // Points give 300 / 100 = 3. The tier total is 3 free + 3 points = 6, and minus 1
            // issued leaves 5. GroupTotal is 0 because a tier rule applied.
            Assert.Equal(new object[] { false, "RE tier 6001", 3, 1, 2, 3, 3 }, new object[] { voucher.GroupRuleApplies, voucher.RuleAppliedStringValue,
                voucher.Free.Single().Total, voucher.Free.Single().TotalIssued, voucher.Free.Single().TotalAvailable, voucher.Points.Single().Total, voucher.Points.Single().TotalAvailable });
            Assert.Equal(new[] { 6, 1, 5, 6, 0 }, new[] { voucher.TierTotal, voucher.TotalIssued, voucher.TotalAvailable, voucher.Total, voucher.GroupTotal });
            // The entry list shows the voucher's friendly number, not the raw one.
            Assert.Equal("V-6100-1", voucher.EntryList.Single().Ranges.Single());
            QItemDTO draw = result.Single(q => q.Promotion?.ID == 6110).Items.Single();
            // TOTAL of 350 (300 slots + 50 tables) holds three lots of 100, giving 3 × 2 = 6
            // entries, of which 2 are issued and 4 left. The rule reported is the group, by its
            // name.
            Assert.Equal(new object[] { true, "RE group", true, 6, 2, 4 }, new object[] { draw.GroupRuleApplies, draw.RuleAppliedStringValue, draw.Points.Single().Group,
                draw.Points.Single().Total, draw.Points.Single().TotalIssued, draw.Points.Single().TotalAvailable });
            Assert.Equal(new[] { 6, 2, 4 }, new[] { draw.GroupTotal, draw.TotalIssued, draw.TotalAvailable });
            // A range prints the item ID followed by the ticket number padded to six digits: 6110
            // and 1000 give 6110001000.
            Assert.Equal("6110001000 - 6110001001", draw.EntryList.Single().Ranges.Single());
            Assert.Equal(999, TestDatabase.Query<int>("SELECT LastTicketNumber FROM ElectronicDrawTicketHeader WHERE PromotionItemID = 6110").Single());
            // This guest gets an empty standalone item and no bonus payment item.
            Assert.True(result.Single(q => q.IsStandalone).StandaloneItems.Count == 0 && !result.Any(q => q.IsBonusPayment));
        }

        [Fact]
        public void StartSingle_OutsideItsPeriod_AndAtItsLimit()
        {
            // Item 6200 ran from three days ago until yesterday.
            Item(6200, 6200, PromotionItemType.Vouchers, "F", "TierID", 6001, -3, -1);
            Item(6200, 6210, PromotionItemType.Vouchers, "F", "TierID", 6001);
            // Item 6210 is limited to one voucher, and one voucher ticket already exists.
            Sql(@"INSERT INTO VoucherConfig (PromotionItemID, Limited, LimitedTo, Cost) VALUES (6210, 1, 1, 0);
                  INSERT INTO VoucherTicket (PromotionItemID, EntryDetailTxID, VoucherNumber) VALUES (6210, 0, 'V6210A')");

            // Even with diagnose on, an item outside its period gives null.
            Assert.Null(Single(6200, Guest("RE1001", 6001), diagnose: true));
            Item(6200, 6220, PromotionItemType.Vouchers, "F", "TierID", 6001);
            // With its detail row removed, item 6220 gives null.
            Sql("DELETE FROM PromotionItemDetail WHERE PromotionItemID = 6220");
            Assert.Null(Single(6220, Guest("RE1001", 6001)));
            // A manual draw whose second ticket row was cancelled lists the first row's tickets only.
            Item(6200, 6230, PromotionItemType.ManualDraw, "F", "TierID", 6001);
            Free(6230, "TierID", 6001, 4);
            Sql("INSERT INTO ManualDrawTicket (PromotionItemID, EntryDetailTxID, StartTicketNumber, EndTicketNumber, TicketCount, Cancelled) VALUES (6230, 6230, 1, 2, 2, 0), (6230, 6230, 3, 4, 2, 1)");
            Issued(6230, "RE1001", EntryDetailType.Free, 4);
            // Only the uncancelled row's two tickets are listed.
            Assert.Equal(2, Single(6230, Guest("RE1001", 6001)).EntryList.Single().Entries.Count);
            QItemDTO limited = Single(6210, Guest("RE1001", 6001));
            // Reaching the limit sets LimitReached and adds a reason, while Qualified stays true.
            Assert.True(limited.LimitReached && limited.Qualified);
            Assert.StartsWith("Limit Reached: This is a limited voucher.", limited.Reasons.Single());
        }

        [Fact]
        public void GetQualifedPromotions_ShowsOnlyTheKioskGroupsGameTypes()
        {
            // Kiosk group 6300 shows game type 1 and hides game type 4, and tier 6003 is created
            // for RE1003.
            Sql("INSERT INTO Tier (ID, Code, Name) VALUES (6003, 'RE3', 'RE Three'); INSERT INTO KioskGroupSettings (KioskGroupID, GameType, Show) VALUES (6300, 1, 1), (6300, 4, 0)");
            Item(6300, 6300, PromotionItemType.Vouchers, "F", "TierID", 6003);
            Item(6300, 6301, PromotionItemType.ElectronicDraw, "F", "TierID", 6003);

            List<QualifyingDTO> result = RestProviderTests.InGerman(() => engine.GetQualifedPromotions(1, new KioskGroupLink { KioskGroupID = 6300 }, true, Guest("RE1003", 6003)));

            // Of the voucher and the draw for tier 6003, only the voucher comes through for kiosk
            // group 6300.
            Assert.Equal(new[] { 6300 }, result.Where(q => q.Items != null).SelectMany(q => q.Items).Select(i => i.PromotionItem.ID));
            // A kiosk group with no setting for an item's type does not show it.
            result = engine.StartOverall(Guest("RE1003", 6003), new List<KioskGroupSettingsDTO> { new KioskGroupSettingsDTO { GameType = PromotionItemType.Vouchers, Show = true } }, useKioskGroup: true);
            Assert.Equal(new[] { 6300 }, result.Where(q => q.Items != null).SelectMany(q => q.Items).Select(i => i.PromotionItem.ID));
        }

        /// 1001 holds a winning ticket of event 3, finished a day ago; 1003 one of event 5, whose collect deadline has passed.
        [Fact]
        public void Standalone_RacedayCars_PushesTablesPointsListsTheOpenEventAndClaimsUntilTheCollectDeadline()
        {
            string racedayFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "raceday.json");
            int port = CommsTests.FreePort();
            // This host runs on its own port, and the static URI below sends the engine's raceday
            // calls to it.
            ServiceHost host = RacedayCarsHost.RacedayCarsService.Start(port, racedayFile);
            ConfigManager.RacedayServiceUri = "http://127.0.0.1:" + port + "/Raceday";
            // The guest's tier code is what eligibility is checked against; it is changed to
            // BRONZE further down.
            var guest = new GuestInfo { AccountNumber = "1001", FirstName = "Ann", LastName = "Lee", CardTier = "Gold", Tier = new TierDTO { Code = "GOLD" } };
            try
            {
                // For 1001, StartOverall returns one item for the open event and one claim item.
                var items = new StandaloneRequestHandler().StartOverall(guest, new List<KioskGroupSettingsDTO>());
                var item = items.Single(i => !i.RacedayCars.Claim);
                var claim = items.Single(i => i.RacedayCars.Claim);
                // The claim is for event 3 and pays 152, the same as the entry for the one winning
                // ticket.
                Assert.Equal(new object[] { 3, 152m, 152m }, new object[] { claim.RacedayCars.EventID, claim.RacedayCars.Payout, claim.RacedayCars.Entries.Single().PayoutAmount });
                // 1003's event 5 ticket is past its collect deadline, so no claim item appears.
                Assert.DoesNotContain(new StandaloneRequestHandler().StartOverall(new GuestInfo { AccountNumber = "1003", Tier = new TierDTO { Code = "GOLD" } },
                    new List<KioskGroupSettingsDTO>()), i => i.RacedayCars.Claim);
                // Open event 1: the REST player's 45 tables points give 2 tables tickets, and the
                // host's 24 slots points give 2 slots tickets.
                Assert.Equal(new object[] { StandaloneItemType.RacedayCars, 1, "Spring Cup", 6, 2, 2, 45d }, new object[] { item.StandaloneItemType, item.RacedayCars.EventID,
                    item.RacedayCars.Name, item.RacedayCars.Participants.Count, item.TotalAvailableSlots, item.TotalAvailableTables, item.ProviderEnquiryHeader.Points.TablesPoints });
                // Running StartOverall pushed the 45 tables points to the raceday host.
                Assert.Equal(45, RacedayInterface.GetPlayerTicketsDue("1001").TablesPointsEarned);
                using (var db = new DataService(new DbContext()))
                {
                    var handler = new StandaloneRequestHandler();
                    Assert.Equal(1, handler.StartRacedayCars_ByEventID(db, Guid.NewGuid(), guest, 1, false).RacedayCars.EventID);
                    // Event 2 is running, not open, so this asks for it with true and gets the
                    // no-active-events hint.
                    Assert.Equal("Raceday Cars : No active events.", handler.StartRacedayCars_ByEventID(db, Guid.NewGuid(), guest, 2, true).ErrorHint);
                    guest.Tier.Code = "BRONZE";
                    // Changing the guest's tier code to BRONZE makes the same open event refuse
                    // the guest.
                    Assert.Equal("Raceday Cars : Player not eligible by card tier", handler.StartRacedayCars_ByEventID(db, Guid.NewGuid(), guest, 1, true).ErrorHint);
                }
            }
            finally { host.Close(); }
        }

        [Fact]
        public void Participation_ByGroupWithItsLimit_OrByTier()
        {
            // Group 6401 has RE1001 as a member.
            Sql("INSERT INTO [Group] (ID, Name, ExpiryDate) VALUES (6401, 'RE limited', '2099-01-01'); INSERT INTO GroupMember (GroupID, AccountNumber) VALUES (6401, 'RE1001')");
            Item(6400, 6400, PromotionItemType.Vouchers, "F", "TierID", 6002);
            // The group participant is limited to 3 entries, while the tier 6002 participant that
            // Item added has no limit.
            Sql("INSERT INTO PromotionItemParticipant (PromotionItemID, GroupID, Limited, [Limit]) VALUES (6400, 6401, 1, 3)");
            // The group rule gives 5 free entries and the tier rule 2.
            Free(6400, "GroupID", 6401, 5);
            Free(6400, "TierID", 6002, 2);

            QItemDTO byGroup = Single(6400, Guest("RE1001", 6001)), byTier = Single(6400, Guest("RE1002", 6002));
            // RE1001's tier 6001 is not a participant, but its group is: 5 free entries, capped at
            // 3 available by the limit.
            Assert.Equal(new object[] { true, 5, 3, true, 3 }, new object[] { byGroup.GroupRuleApplies, byGroup.GroupTotal, byGroup.TotalAvailable, byGroup.LimitApplied, byGroup.LimitValue });
            // RE1002 in tier 6002 gets 2 entries through the tier rule, with no limit.
            Assert.Equal(new object[] { false, 2, 2, false }, new object[] { byTier.GroupRuleApplies, byTier.TierTotal, byTier.TotalAvailable, byTier.LimitApplied });
            // RE1002 given tier 6001 matches neither participant, so the result is null.
            Assert.Null(Single(6400, Guest("RE1002", 6001)));
        }

        [Fact]
        public void SpecialFilters_BirthdayMonth_AndGenderByProvider()
        {
            Item(6500, 6500, PromotionItemType.Vouchers, "F", "TierID", 6001);
            Item(6500, 6510, PromotionItemType.Vouchers, "F", "TierID", 6001);
            // Item 6500 has a birthday filter with type 3; item 6510 has a gender filter for
            // males.
            Sql(@"INSERT INTO PromotionItemSpecialFilter (PromotionItemID, UseBirthday, BirthDayType, AgeStart, AgeEnd, AniversaryDayType) VALUES (6500, 1, 3, 0, 0, 1);
                  INSERT INTO PromotionItemSpecialFilter (PromotionItemID, UseGender, Male, BirthDayType, AgeStart, AgeEnd, AniversaryDayType) VALUES (6510, 1, 1, 1, 0, 0, 1)");

            // RE1001 was born on today's date 30 years ago and qualifies, while RE1002, whose
            // birthday is two months off, does not.
            Assert.True(Single(6500, Guest("RE1001", 6001)).Qualified);
            Assert.Null(Single(6500, Guest("RE1002", 6001, "female")));

            // Birthday on the day, in the week, and the signup anniversary on the day: RE1002's fall on today's day of another month.
            Item(6500, 6520, PromotionItemType.Vouchers, "F", "TierID", 6001);
            Item(6500, 6530, PromotionItemType.Vouchers, "F", "TierID", 6001);
            Item(6500, 6540, PromotionItemType.Vouchers, "F", "TierID", 6001);
            Sql(@"INSERT INTO PromotionItemSpecialFilter (PromotionItemID, UseBirthday, BirthDayType, AgeStart, AgeEnd, AniversaryDayType) VALUES (6520, 1, 1, 0, 0, 1), (6530, 1, 2, 0, 0, 1);
                  INSERT INTO PromotionItemSpecialFilter (PromotionItemID, UseAniversary, BirthDayType, AgeStart, AgeEnd, AniversaryDayType) VALUES (6540, 1, 1, 0, 0, 1)");
            Assert.True(Single(6520, Guest("RE1001", 6001)).Qualified);
            Assert.Null(Single(6520, Guest("RE1002", 6001, "female")));
            // RE1003's birth date comes from BornInAnotherWeekNumbering, and RE1003 qualifies for
            // 6530.
            Assert.True(Single(6530, Guest("RE1003", 6001)).Qualified);
            // RE1001 signed up five years ago today.
            Assert.True(Single(6540, Guest("RE1001", 6001)).Qualified);
            Assert.Null(Single(6540, Guest("RE1002", 6001, "female")));

            Assert.Null(Single(6510, Guest("RE1001", 6001))); // a Local site's guests never pass a gender filter
            // After switching the Site to another provider type and reloading, the same gender
            // filter admits the male guest.
            Sql("UPDATE [Site] SET ProviderType = @nrma", new { nrma = (int)ProviderType.NRMA });
            new Wrapper().ReInitialise();
            Assert.True(Single(6510, Guest("RE1001", 6001)).Qualified);
            // With diagnose on, the female guest is refused and the result gives the reason.
            Assert.Contains("Customer does not form part of the gender filter rules", Single(6510, Guest("RE1002", 6001, "female"), diagnose: true).Reasons);
        }

        [Fact]
        public void Bonuses_SpecialDayScheduledAndContributing()
        {
            Item(6600, 6600, PromotionItemType.Vouchers, "B", "TierID", 6001);
            Item(6600, 6601, PromotionItemType.Vouchers, "F", "TierID", 6001);
            // A special day on today's date gives 2 entries. The schedule covers every weekday,
            // all day, and gives 3. The contribution from item 6601 gives 4.
            Sql(@"INSERT INTO SpecialDay (ID, Name, Day, Month) VALUES (6600, 'RE day', @day, @month);
                  INSERT INTO SpecialDayBonusCriteriaHeader (PromotionItemID, SpecialDayID, EntryCount) VALUES (6600, 6600, 2);
                  INSERT INTO ScheduledBonusCriteriaHeader (ID, PromotionItemID) VALUES (6600, 6600);
                  INSERT INTO ScheduledBonusCriteriaDetail (ScheduledBonusCriteriaHeaderID, Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday, StartTime, EndTime, EntryCount)
                      VALUES (6600, 1, 1, 1, 1, 1, 1, 1, '2000-01-01 00:00', '2000-01-01 23:59', 3);
                  INSERT INTO ContributingBonusCriteriaHeader (PromotionItemID, ContributeToPromotionItemID, ContributingCriteriaType, ContributingEntryType, EntryCount) VALUES (6601, 6600, 5, 0, 4);
                  INSERT INTO VoucherTicket (PromotionItemID, EntryDetailTxID, VoucherNumber) VALUES (6601, 6601, 'V6601A')", new { day = DateTime.Today.Day, month = DateTime.Today.Month });
            // Item 6601 has one free entry issued and a voucher ticket.
            Issued(6601, "RE1001", EntryDetailType.Free, 1);
            Issued(6600, "RE1001", EntryDetailType.Scheduled, 1, at: DateTime.Today.AddMinutes(1)); // inside today's window, so it shows all day

            QItemDTO q = Single(6600, Guest("RE1001", 6001));
            // The contributing bonus names 6601 as its source.
            Assert.Equal(new[] { 2, 6600, 3, 2, 4, 6601 }, new[] { q.SpecialDayBonus.Single().Total, q.SpecialDayBonus.Single().SpecialDayID.Value, q.ScheduledBonus.Single().Total,
                q.ScheduledBonus.Single().TotalAvailable, q.ContributingBonus.Single().Total, q.ContributingBonus.Single().ContributedFromPromotionItemID.Value });
            // 2 + 3 + 4 = 9 entries. The one issued scheduled entry leaves 8, and the scheduled
            // bonus has 3 − 1 = 2 available.
            Assert.Equal(new[] { 9, 1, 8 }, new[] { q.Total, q.TotalIssued, q.TotalAvailable });

            // A visit contribution of all entries: 2 draw entries over two ticket rows, with 1 already contributed, still entitles to 2.
            Item(6600, 6605, PromotionItemType.Vouchers, "B", "TierID", 6001);
            Item(6600, 6606, PromotionItemType.ElectronicDraw, "F", "TierID", 6001);
            Sql(@"INSERT INTO ContributingBonusCriteriaHeader (PromotionItemID, ContributeToPromotionItemID, ContributingCriteriaType, ContributingEntryType, EntryCount) VALUES (6606, 6605, 3, 1, 0);
                  INSERT INTO ElectronicDrawTicket (PromotionItemID, EntryDetailTxID, StartTicketNumber, EndTicketNumber, TicketCount) VALUES (6606, 6606, 1, 1, 1), (6606, 6606, 2, 2, 1)");
            Issued(6606, "RE1001", EntryDetailType.Visits, 2);
            Issued(6605, "RE1001", EntryDetailType.Contributing, 1);
            // Links the contributed entry to item 6606, the item it came from.
            Sql("UPDATE EntryDetailTx SET FromPromotionItemID = 6606 WHERE ID = 6605");
            Assert.Equal(2, Single(6605, Guest("RE1001", 6001)).ContributingBonus.Single().Total);
        }

        [Fact]
        public void Incentivisor_PrizeDetailsFromEveryPointsHeaderTheGuestHasCriteriaFor()
        {
            // Headers: a points type the provider does not return, one without criteria for tier 6001, then SLOTS 100.
            Item(6800, 6800, PromotionItemType.Incentivisor, "P", "TierID", 6001);
            // One prize, three points headers, and one detail per header for the given tiers.
            Sql(@"INSERT INTO PromotionItemPrize (ID, PromotionItemID, Name, Stock, Cost) VALUES (6800, 6800, 'Mug', 5, 10);
                  INSERT INTO IncentivisorConfig (ID, PromotionItemID) VALUES (6800, 6800);
                  INSERT INTO IncentivisorPrize (IncentivisorConfigID, PromotionItemPrizeID, Position) VALUES (6800, 6800, 1);
                  INSERT INTO PointsCriteriaHeader (ID, PromotionItemID, PointsTypeID) VALUES (6800, 6800, 6899), (6801, 6800, @tables), (6802, 6800, @slots);
                  INSERT INTO PointsCriteriaDetail (PointsCriteriaHeaderID, TierID, PromotionItemPrizeID, PointsRequired, EntryCount) VALUES (6800, 6001, 6800, 10, 1), (6801, 6002, 6800, 10, 1), (6802, 6001, 6800, 100, 1)",
                new { slots = PointsType("SLOTS"), tables = PointsType("TABLES") });

            // Only header 6802 yields a prize detail. It needs 100 SLOTS for tier 6001, and
            // RE1001's 300 makes it available.
            PrizeDetailDTO prize = Single(6800, Guest("RE1001", 6001)).PromotionItem.IncentivisorConfigs.Single().IncentivisorPrizes.Single().PrizeDetails.Single();
            Assert.Equal(new object[] { "SLOTS", 100, true }, new object[] { prize.Code, prize.AmountRequired, prize.IsAvailable });
        }

        [Fact]
        public void TierRules_PointsAboveBase_Visits_PointsBonus_Injections()
        {
            // A voucher with points, visits and bonus criteria for tier 6001.
            Item(6700, 6700, PromotionItemType.Vouchers, "PVB", "TierID", 6001);
            Sql(@"INSERT INTO PointsCriteriaHeader (ID, PromotionItemID, PointsTypeID) VALUES (6700, 6700, @slots);
                  INSERT INTO PointsCriteriaDetail (PointsCriteriaHeaderID, TierID, PointsRequired, EntryCount, UseBase, BasePointsRequired, SubtractBasePoints) VALUES (6700, 6001, 100, 1, 1, 100, 1);
                  INSERT INTO VisitsCriteriaHeader (ID, PromotionItemID) VALUES (6700, 6700);
                  INSERT INTO VisitsCriteriaDetail (VisitsCriteriaHeaderID, TierID, VisitsRequired, EntryCount) VALUES (6700, 6001, 2, 1);
                  INSERT INTO PointsBonusCriteriaHeader (ID, PromotionItemID, PointsTypeID) VALUES (6700, 6700, @tables);
                  INSERT INTO PointsBonusCriteriaDetail (PointsBonusCriteriaHeaderID, TierID, PointsRequired, EntryCount) VALUES (6700, 6001, 40, 5);
                  INSERT INTO EntryInjection (PromotionItemID, AccountNumber, Amount, Cancelled) VALUES (6700, 'RE1001', 4, 0), (6700, 'RE1001', 9, 1)",
                new { slots = PointsType("SLOTS"), tables = PointsType("TABLES") });
            // One injected entry has already been issued.
            Issued(6700, "RE1001", EntryDetailType.Injection, 1);

            QItemDTO q = Single(6700, Guest("RE1001", 6001));
            // Points: (300 − base 100) / 100 = 2. Visits: 2 visits per entry gives 1. The bonus
            // gives 5, since 50 tables points reach 40. Injections count only the uncancelled 4,
            // and with 1 issued, 3 remain.
            Assert.Equal(new[] { 2, 1, 5, 4, 1, 3 }, new[] { q.Points.Single().Total, q.Visits.Single().Total, q.PointsBonus.Single().Total,
                q.Injected.Single().Total, q.Injected.Single().TotalIssued, q.Injected.Single().TotalAvailable });
            // Tier total is 2 + 1 = 3 and bonus total is 5 + 4 = 9, so the total is 12; minus 1
            // issued leaves 11.
            Assert.Equal(new[] { 3, 9, 12, 1, 11 }, new[] { q.TierTotal, q.BonusTotal, q.Total, q.TotalIssued, q.TotalAvailable });
            // The provider reports 50 tables points and 2 slots visits, from RE1001's slots play
            // on 5 January and 10 February.
            Assert.Equal(new[] { 50d, 2 }, new[] { q.ProviderEnquiryHeader.Points.TablesPoints, q.ProviderEnquiryHeader.Visits.SlotsVisits });
        }
    }
}
