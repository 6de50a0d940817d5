/*
 * Checks the provider Wrapper against local SOAP service hosts that PlayerData.Start builds from
 * players.json for each test. The constructor starts the hosts, sets up the mapping and the cache,
 * and seeds the point types and tiers. Each test then calls Use to point the single Site row at
 * one provider type's path and reload the Wrapper before querying it. The tests cover guest,
 * balance, play, visit, date, jackpot, outlet, redemption, search and qualifier calls, and how
 * unknown players, reversed dates and unreachable addresses come back. The class is in the
 * database collection, so xUnit runs its tests one at a time with the other classes there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using CachingLayer;
using DataMapping;
using Models.System.DTO;
using Models.System.DTO.Provider;
using Models.System.Enumerations;
using PlayerSystemsSoap;
using Provider.Wrapper;
using Xunit;

namespace Backend.Tests
{
    // Wrapper round trips to the JalleMex and SolriDor SOAP stand-in (stubs/PlayerSystemsSoap, fresh per test from its players.json:
    // 1001 GOLD cards C1001/C1002, 2024 slots 120.5 tables 30, balance 500/200; 1002 SILVER card C2001, 2024 slots 600, balance 50).
    [Collection("Database")]
    public class ProviderSoapTests : IDisposable
    {
        /// <summary>
        /// Calendar 2024 is the window for most queries; the fault test passes the two swapped to
        /// get an end date before its start.
        /// </summary>
        static readonly DateTime From = new DateTime(2024, 1, 1), To = new DateTime(2024, 12, 31);
        readonly ServiceHost[] hosts;
        /// <summary>
        /// One port per test, shared by the hosts and the Site address that Use writes.
        /// </summary>
        readonly int port = CommsTests.FreePort();
        readonly Wrapper w = new Wrapper();

        public ProviderSoapTests()
        {
            // The hosts answer under a path named after each provider type, which is how Use picks
            // one. Reading players.json afresh in every test starts the balances at the file's
            // values, which the redemption asserts rely on.
            hosts = PlayerData.Start(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "players.json"));
            // MapData is set up only once per process, while the cache is initialised and flushed
            // for every test so no test starts with values cached earlier.
            if (!MapData.IsInitialised()) MapData.Initialise();
            SingletonCacheInstance.Initialise();
            SingletonCacheInstance.CacheInstance.FlushDatabase();
            // Seed skips codes that already exist, so constructing the class for every test still
            // leaves one row per code.
            foreach (string code in new[] { "SLOTS", "TABLES", "TOTAL", "LEISURE", "CASINO", "BALANCE" }) Seed("PointsType", code);
            Seed("Tier", "GOLD");
            Seed("Tier", "SILVER");
        }

        /// <summary>
        /// Writes Code and Name both as the code, and only when no row has that code yet. The table
        /// name is pasted into the SQL, so callers pass fixed names; the code itself goes in as a
        /// parameter.
        /// </summary>
        static void Seed(string table, string code) =>
            TestDatabase.Exec($"INSERT INTO [{table}] (Code, Name) SELECT @code, @code WHERE NOT EXISTS (SELECT 1 FROM [{table}] WHERE Code = @code)", new { code });

        /// <summary>
        /// xUnit calls this after each test; closing every host frees the port and the service for
        /// the next test.
        /// </summary>
        public void Dispose() { foreach (ServiceHost h in hosts) h.Close(); }

        /// <summary>
        /// Makes the given provider type the only site, then reloads both the Wrapper and
        /// ProviderFactory from it.
        /// </summary>
        void Use(ProviderType type)
        {
            // Clearing first leaves exactly one Site row, whatever earlier tests wrote.
            TestDatabase.Exec("DELETE FROM [Site]");
            // The type is stored as its int, while the address path uses the enum's name, which
            // matches the path the host serves for that type.
            TestDatabase.Exec("INSERT INTO [Site] (Name, Code, ProviderType, ProviderAddress, ActiveProviderAddress) VALUES ('Soap', 'SOAP', @type, @address, 0)",
                new { type = (int)type, address = "http://127.0.0.1:" + port + "/" + type });
            // Without ReInitialise the Wrapper keeps the site it loaded before;
            // TestConnection_FollowsTheSiteRowAfterReInitialise relies on this.
            w.ReInitialise();
            // ProviderFactory receives the static Wrapper.s_site only after the reload above.
            ProviderFactory.Initialise(Wrapper.s_site);
        }

        /// <summary>
        /// Returns the value of the one point type with that code; Single throws when the code is
        /// missing or appears twice, and that fails the test.
        /// </summary>
        static double Points(List<PointsTypeDTO> types, string code) => types.Single(p => p.Code == code).Value;

        [Fact]
        public void JalleMex_GuestInfoPlayVisitsAndDates()
        {
            Use(ProviderType.JalleMex);
            GuestInfo info = w.GetGuestInfoByAccountNumber("1001");
            // Comparing object arrays lets one Assert.Equal check the flag, name, gender and tier
            // code element by element.
            Assert.Equal(new object[] { true, "Ann", "F", "GOLD" }, new object[] { info.Success, info.FirstName, info.Gender, info.Tier.Code });
            Assert.Equal(new[] { "C1001", "C1002" }, info.ActiveCardsList);
            // A card lookup resolves to the account that owns it: C1002 is the second card of
            // 1001.
            Assert.Equal("1001", w.GetGuestInfoByCardNumber("C1002").AccountNumber);
            GuestBalanceDTO balance = w.GetGuestBalancesByAccountNumber(false, "1001");
            // For this provider the balance comes back as LEISURE 500 and CASINO 200.
            Assert.Equal(new[] { 500d, 200d }, new[] { Points(balance.PointsTypes, "LEISURE"), Points(balance.PointsTypes, "CASINO") });
            GuestPoints play = w.GetGuestPlayByAccountNumber(false, "1001", From, To, null, null);
            // TOTAL is 150.5, which is 120.5 slots plus 30 tables; the bonus of 5 and the
            // adjustment of 2 are reported separately and are not part of it.
            Assert.Equal(new[] { 120.5, 30, 5, 2, 150.5 }, new[] { play.SlotsPoints, play.TablesPoints, play.BonusPoints, play.AdjustedPoints, Points(play.PointsTypes, "TOTAL") });
            // Passing TABLES limits TotalPoints to tables play, so the result is 30 instead of
            // 150.5.
            Assert.Equal(30d, w.GetGuestPlayByAccountNumber(false, "1001", From, To, new[] { "TABLES" }.ToList(), null).TotalPoints);
            // Called with true; the result's GuestInfo is filled and read below.
            GuestPoints tables = w.GetGuestPlayByCardNumber(true, "C1001", From, To, new[] { "TABLES" }.ToList(), Guid.NewGuid());
            Assert.Equal(new object[] { 30d, "Ann" }, new object[] { tables.TotalPoints, tables.GuestInfo.FirstName });
            Assert.Equal(150.5, Points(w.GetGuestPlayByCardNumber(false, "C1001", From, To, null, null).PointsTypes, "TOTAL"));
            GuestVisits visits = w.GetGuestVisitsByAccount(false, "1001", From, To);
            Assert.Equal(new[] { 2, 1, 2 }, new[] { visits.Visits, visits.SlotsVisits, visits.TablesVisits });
            SpecialDatesDTO dates = w.GetSpecialDates("1001");
            // The anniversary comes back in the current year, so the expected value is built from
            // DateTime.Now.Year.
            Assert.Equal(new DateTime?[] { new DateTime(1980, 5, 4), new DateTime(DateTime.Now.Year, 2, 10) }, new[] { dates.BirthDate, dates.AniversaryDate });
        }

        [Fact]
        public void JalleMex_JackpotsOutletsRedemptionSearchAndFeatures()
        {
            Use(ProviderType.JalleMex);
            JackpotPayoutDTO payouts = w.GetJackpotPayouts(From, To, 2);
            // The jackpot total of 1850 is the sum of the progressive, mystery and celebration
            // totals: 1500 + 250 + 100.
            Assert.Equal(new[] { 1850m, 1500m, 250m, 100m }, new[] { payouts.JackpotTotal, payouts.ProgressiveTotal, payouts.MysteryTotal, payouts.CelebrationTotal });
            Assert.Equal(new[] { "Party", "Mystery" }, payouts.Jackpots.Select(j => j.Description));
            Assert.Equal(new[] { 1500m, 900m }, w.GetMachineJackpots("B01-S03", 5).Jackpots.Select(j => j.Amount));
            Assert.Equal(new[] { "RC1:Bistro", "RC2:Bar" }, w.GetRevenueCenters().Outlets.Select(o => o.CMP_RevenueCentre + ":" + o.OutletName));
            Assert.Equal(500d, Points(w.GetGuestBalancesByAccountNumber(false, "1001").PointsTypes, "LEISURE"));
            // Both redemptions take points from LEISURE: 500 − 200 by account − 100 by card C1002
            // leaves the 200 checked afterwards.
            Assert.True(w.DoPointsRedemptionByAccount("1234", 7, "1001", "RC1", 200, 1, "test").Success);
            Assert.True(w.DoPointsRedemptionByCard("", 7, "C1002", "1001", "RC1", 100, 1, "test").Success);
            Assert.Equal(200d, Points(w.GetGuestBalancesByAccountNumber(false, "1001").PointsTypes, "LEISURE"));
            // A slots range of 100 to 1000 takes in 1001 with 120.5 and 1002 with 600.
            SegmentationResultDTO found = w.GetPlayerSearch(new SegmentationSearchDTO { Start = From, End = To, UseSlotsPoints = true, MinSlotsPoints = 100, MaxSlotsPoints = 1000 });
            Assert.Equal(new[] { "1001", "1002" }, found.Players.Select(p => p.AcctNo));
            // A visits range of 2 to 9 matches a single player; 1001 has 2 visits, as the first
            // test shows.
            Assert.Equal(1, w.GetPlayerSearch(new SegmentationSearchDTO { Start = From, End = To, UseVisits = true, MinVisits = 2, MaxVisits = 9 }).PlayerNum);
            Assert.Equal(new[] { false, false }, new[] { w.GetProviderFeatures().CanPayout, w.GetProviderFeatures().CanSegmentQualifiers });
        }

        [Fact]
        public void JalleMex_UnknownAccountAndRefusedRedemption()
        {
            Use(ProviderType.JalleMex);
            GuestInfo info = w.GetGuestInfoByAccountNumber("9999");
            Assert.False(info.Success);
            // An unknown account comes back as Success false with one error that names it, not as
            // an exception.
            Assert.Contains("Unknown account or card 9999", info.Errors.Single());
            Base refused = w.DoPointsRedemptionByCard("", 7, "C2001", "1002", "RC1", 100, 1, "test");
            Assert.False(refused.Success);
            // C2001 holds 50 points, so a redemption of 100 is refused with a single error.
            Assert.Contains("Insufficient points", refused.Errors.Single());
            // A port that was free a moment ago has no listener. After ReInitialise, each of these
            // calls therefore fails to connect and reports Success false instead of throwing.
            TestDatabase.Exec("UPDATE [Site] SET ProviderAddress = @a", new { a = "http://127.0.0.1:" + CommsTests.FreePort() + "/JalleMex" });
            w.ReInitialise();
            Assert.All(new Base[] { w.GetJackpotPayouts(From, To, 2), w.GetMachineJackpots("B01-S03", 5), w.GetRevenueCenters() }, r => Assert.False(r.Success));
        }

        [Fact]
        public void SolriDor_GuestInfoBalancesPlayVisitsDatesJackpotsAndQualifier()
        {
            Use(ProviderType.SolriDor);
            GuestInfo info = w.GetGuestInfoByAccountNumber("1002");
            // This provider returns account 1002 with its single card and the SILVER tier.
            Assert.Equal(new object[] { "Bob", "M", "SILVER", "C2001" }, new object[] { info.FirstName, info.Gender, info.Tier.Code, info.ActiveCardsList.Single() });
            Assert.Equal("Ann", w.GetGuestInfoByCardNumber("C1001").FirstName);
            // Balances here use a single BALANCE type: 50 for 1002, and 500 for card C1002, which
            // belongs to 1001.
            Assert.Equal(50d, Points(w.GetGuestBalancesByAccountNumber(true, "1002").PointsTypes, "BALANCE"));
            Assert.Equal(500d, Points(w.GetGuestBalancesByCardNumber(false, "C1002").PointsTypes, "BALANCE"));
            Assert.Equal(600d, w.GetGuestPlayByAccountNumber(false, "1002", From, To, null, null).SlotsPoints);
            // Filtering to TABLES leaves SlotsPoints at 0, even though 1002 has 600 slots points.
            Assert.Equal(0d, w.GetGuestPlayByAccountNumber(false, "1002", From, To, new[] { "TABLES" }.ToList(), null).SlotsPoints);
            Assert.Equal(150.5, Points(w.GetGuestPlayByCardNumber(false, "C1002", From, To, null, null).PointsTypes, "TOTAL"));
            GuestVisits visits = w.GetGuestVisitsByAccount(true, "1001", From, To);
            Assert.Equal(new object[] { 2, 1, 2, "Ann" }, new object[] { visits.Visits, visits.SlotsVisits, visits.TablesVisits, visits.GuestInfo.FirstName });
            SpecialDatesDTO dates = w.GetSpecialDates("1002");
            Assert.Equal(new DateTime?[] { new DateTime(1975, 11, 20), new DateTime(2020, 6, 1) }, new[] { dates.BirthDate, dates.SignupDate });
            // A range starting in 2023 with a limit of 10 returns 4 jackpots totalling 2750, of
            // which 2400 is progressive.
            JackpotPayoutDTO payouts = w.GetJackpotPayouts(new DateTime(2023, 1, 1), To, 10);
            Assert.Equal(new object[] { 2750m, 2400m, 4 }, new object[] { payouts.JackpotTotal, payouts.ProgressiveTotal, payouts.Jackpots.Count });
            var check = new QualifierSegmentationPlayerCheckDTO { StartDate = From, EndDate = To, UseSlotsPoints = true, MinSlotsPoints = 500 };
            // Against a 500 slots-point minimum, 1002 qualifies with 600 and 1001 falls short with
            // 120.5. An unknown account gives false, not a failure.
            Assert.True(w.QualifierSegmentationPlayerCheck("1002", check).Qualifies);
            Assert.False(w.QualifierSegmentationPlayerCheck("1001", check).Qualifies);
            Assert.False(w.QualifierSegmentationPlayerCheck("9999", check).Qualifies);
            Assert.False(w.GetProviderFeatures().CanPayout);
            // This provider has no outlets call, and the Wrapper lets the NotSupportedException
            // through to the caller.
            Assert.Throws<NotSupportedException>(() => w.GetRevenueCenters());
        }

        [Fact]
        public void SolriDor_UnknownCardAndFault()
        {
            Use(ProviderType.SolriDor);
            GuestInfo info = w.GetGuestInfoByCardNumber("C9999");
            Assert.False(info.Success);
            Assert.Contains("Unknown account or card C9999", info.Errors.Single());
            // With To and From swapped, the host's fault text ends up in Errors and Success is
            // false.
            GuestPoints play = w.GetGuestPlayByAccountNumber(false, "1001", To, From, null, null);
            Assert.False(play.Success);
            Assert.Contains("End date is before start date", play.Errors.Single());
            // The same swap for jackpots, and an unknown account for visits, each give Success
            // false.
            Assert.False(w.GetJackpotPayouts(To, From, 10).Success);
            Assert.False(w.GetGuestVisitsByAccount(false, "9999", From, To).Success);
        }

        [Theory, InlineData(ProviderType.JalleMex), InlineData(ProviderType.SolriDor)]
        public void TestConnection_FollowsTheSiteRowAfterReInitialise(ProviderType type)
        {
            Use(type);
            Assert.True(w.TestConnection());
            // Moving the Site row to a dead port does not affect the loaded Wrapper.
            // TestConnection stays true until ReInitialise reads the new address, and then it
            // fails.
            TestDatabase.Exec("UPDATE [Site] SET ProviderAddress = @a", new { a = "http://127.0.0.1:" + CommsTests.FreePort() + "/" + type });
            Assert.True(w.TestConnection());
            w.ReInitialise();
            Assert.False(w.TestConnection());
        }
    }
}
