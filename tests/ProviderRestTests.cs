/*
 * Runs the Wrapper against a local REST player-system host for each provider type. The abstract
 * base starts a host on a fresh port per test and prepares the mapping and cache. It also seeds
 * the points-type and tier codes the providers look up. Use() then rewrites the single Site row
 * and reinitialises the wrapper and factory, so every later call goes to the chosen provider and
 * address. Subclasses assert values worked out from the fixture data, and Dispose shuts the host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CachingLayer;
using DataMapping;
using Models.System.DTO;
using Models.System.DTO.Provider;
using Models.System.Enumerations;
using PlayerSystems;
using Provider.Wrapper;
using Xunit;

namespace Backend.Tests
{
    // Wrapper round trips to the REST player-system stand-in (stubs/PlayerSystems, fresh per test from players-rest.json:
    // 100001/900001 John, Gold, 1500 points, Jan 2024 slots 120 (MAIN) + 250 (VIP) and tables 30 (MAIN) on 2 days, slots 75 on 1 Feb;
    // 100002/900002 Mary, Silver, 200 points, tables 60 in Jan). One class per provider, then the site row's addresses.
    public abstract class RestProviderTests : IDisposable
    {
        /// <summary>
        /// Jan to JanEnd covers January only. Jan to YearEnd also takes in the 1 Feb slots play.
        /// </summary>
        protected static readonly DateTime Jan = new DateTime(2024, 1, 1), JanEnd = new DateTime(2024, 1, 31), YearEnd = new DateTime(2024, 12, 31);
        protected readonly string Address;
        protected readonly Wrapper w = new Wrapper();
        readonly PlayerSystemsRest host;

        protected RestProviderTests()
        {
            // xUnit creates a new instance for each test, so each test has its own host and port.
            int port = CommsTests.FreePort();
            Address = "http://127.0.0.1:" + port;
            host = PlayerSystemsRest.Start(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "players-rest.json"));
            // The guard keeps the maps that other tests use from being rebuilt when they are
            // already set up.
            if (!MapData.IsInitialised()) MapData.Initialise();
            SingletonCacheInstance.Initialise();
            // Flushing means the first call in each test hits the service, so LoadedFromCache
            // assertions start from an empty cache.
            SingletonCacheInstance.CacheInstance.FlushDatabase();
            // Seeding inserts only missing codes, so running the constructor many times leaves one
            // row per code.
            foreach (string code in new[] { "POINTS", "SLOTS", "TABLES", "TOTAL" }) Seed("PointsType", code);
            Seed("Tier", "GOLD");
        }

        /// <summary>
        /// The table name is interpolated because only these fixed names are passed; the code value
        /// is a parameter.
        /// </summary>
        static void Seed(string table, string code) =>
            TestDatabase.Exec($"INSERT INTO [{table}] (Code, Name) SELECT @code, @code WHERE NOT EXISTS (SELECT 1 FROM [{table}] WHERE Code = @code)", new { code });

        public void Dispose() => host.Dispose();

        /// <summary>
        /// All Site rows are deleted so exactly one exists. ProviderFactory.Initialise is handed
        /// Wrapper.s_site as it stands after w.ReInitialise() has run.
        /// </summary>
        protected void Use(ProviderType type, string primary, string secondary = null, ActiveProviderAddress active = ActiveProviderAddress.Primary)
        {
            TestDatabase.Exec("DELETE FROM [Site]");
            TestDatabase.Exec("INSERT INTO [Site] (Name, Code, ProviderType, ProviderAddress, SecondaryProviderAddress, ActiveProviderAddress) VALUES ('Rest', 'REST', @type, @primary, @secondary, @active)",
                new { type = (int)type, primary, secondary, active = (int)active });
            w.ReInitialise();
            ProviderFactory.Initialise(Wrapper.s_site);
        }

        /// <summary>
        /// First throws if the code is absent, so a missing points type fails the test loudly.
        /// </summary>
        protected static double Points(List<PointsTypeDTO> types, string code) => types.First(p => p.Code == code).Value;

        /// <summary>
        /// de-DE writes decimals with a comma, so 10.5 becomes "10,5". The culture is restored in
        /// finally even when the call throws.
        /// </summary>
        internal static T InGerman<T>(Func<T> call)
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { return call(); } finally { CultureInfo.CurrentCulture = culture; }
        }

        /// <summary>
        /// Each call must throw NotSupportedException on its own for the test to pass.
        /// </summary>
        protected void Unsupported(params Action[] calls)
        {
            foreach (Action call in calls) Assert.Throws<NotSupportedException>(call);
        }
    }

    [Collection("Database")]
    public class AceRestTests : RestProviderTests
    {
        public AceRestTests() { Use(ProviderType.ACE_CRM, Address); }

        [Fact]
        public void InfoBalancesPlayVisitsDatesOutletsAndFeatures()
        {
            GuestInfo info = w.GetGuestInfoByAccountNumber("100001");
            Assert.Equal(new object[] { "John", "M", "Gold", "900001" }, new object[] { info.FirstName, info.Gender, info.CardTier, info.ActiveCardsList.Single() });
            Assert.Equal("100002", w.GetGuestInfoByCardNumber("900002").AccountNumber);
            Assert.Equal(1500d, Points(w.GetGuestBalancesByAccountNumber(false, "100001").PointsTypes, "POINTS"));
            Assert.Equal("Mary", w.GetGuestBalancesByCardNumber(true, "900002").GuestInfo.FirstName);
            GuestPoints play = w.GetGuestPlayByAccountNumber(false, "100001", Jan, JanEnd);
            // January slots 120 + 250 = 370, tables 30, total 400.
            Assert.Equal(new[] { 370d, 30, 400 }, new[] { play.SlotsPoints, play.TablesPoints, play.TotalPoints });
            // With only MAIN: slots 120 + tables 30 = 150.
            Assert.Equal(150d, w.GetGuestPlayByCardNumber(false, "900001", Jan, JanEnd, new List<string> { "MAIN" }, Guid.NewGuid()).TotalPoints);
            GuestVisits visits = w.GetGuestVisitsByAccount(false, "100001", Jan, YearEnd);
            // Up to year end, the 1 Feb slots day is added to the two January days: 3 visits, all
            // with slots, 1 with tables.
            Assert.Equal(new[] { 3, 3, 1 }, new[] { visits.Visits, visits.SlotsVisits, visits.TablesVisits });
            Assert.Equal(new DateTime(1980, 5, 17), w.GetSpecialDates("100001").BirthDate);
            Assert.Equal(new[] { "BAR", "REST" }, w.GetRevenueCenters().Outlets.Select(o => o.CMP_RevenueCentre));
            Assert.True(w.TestConnection());
            Assert.False(w.GetProviderFeatures().CanSegmentQualifiers);
            Unsupported(() => w.GetGuestSummaryByAccountNumber("100001"), () => w.GetJackpotPayouts(Jan, YearEnd, 5), () => w.GetMachineJackpots("B1-S1", 5),
                () => w.GetPlayerSearch(new SegmentationSearchDTO()), () => w.QualifierSegmentationPlayerCheck("100001", new QualifierSegmentationPlayerCheckDTO()));
        }

        [Fact]
        public void RedemptionAndPayment()
        {
            // Mary's 200 less 150 leaves 50, so the next 100-point redemption is refused with that
            // balance.
            Assert.True(w.DoPointsRedemptionByCard("1234", 7, "900002", "100002", "BAR", 150, 1, "test").Success);
            Assert.Equal("Insufficient points: balance 50", w.DoPointsRedemptionByAccount("1234", 7, "100002", "BAR", 100, 1, "test").Errors.Single());
            Assert.True(w.ProcessPayment(11, 0, 0, "1234", 7, "900001", 25.5, "bonus").Success);
            // Payment ID 11 is refused the second time even though it names the player by account
            // rather than card.
            Assert.Equal("Payment 11 already processed", w.ProcessPayment(11, 0, 0, "1234", 7, "100001", 25.5, "bonus").Errors.Single());
        }

        [Fact]
        public void UnknownPlayerAndRemoteError()
        {
            Assert.Equal("Player not found", w.GetGuestInfoByAccountNumber("999999").Errors.Single());
            Use(ProviderType.ACE_CRM, Address + "/missing");
            Assert.Throws<AggregateException>(() => w.TestConnection());
            // This provider raises HTTP failures as AggregateException instead of returning an
            // error result.
            Assert.Contains("404", Assert.Throws<AggregateException>(() => w.GetGuestInfoByCardNumber("900001")).InnerException.Message);
        }
    }

    [Collection("Database")]
    public class ValvivelRestTests : RestProviderTests
    {
        public ValvivelRestTests() { Use(ProviderType.VALVIVELNorthWest, Address); }

        [Fact]
        public void InfoBalancesPlayVisitsDatesFromServiceThenCache()
        {
            GuestInfo info = w.GetGuestInfoByCardNumber("900001");
            Assert.Equal(new object[] { "Smith", "100001", false }, new object[] { info.LastName, info.AccountNumber, info.LoadedFromCache });
            // The second identical lookup is expected to come from the cache.
            Assert.True(w.GetGuestInfoByCardNumber("900001").LoadedFromCache);
            Assert.Equal("Gold", w.GetGuestInfoByAccountNumber("100001").CardTier);
            GuestBalanceDTO balance = w.GetGuestBalancesByAccountNumber(true, "100002");
            Assert.Equal(new object[] { 200d, "Mary" }, new object[] { Points(balance.PointsTypes, "POINTS"), balance.GuestInfo.FirstName });
            Assert.Equal(1500d, Points(w.GetGuestBalancesByCardNumber(false, "900001").PointsTypes, "POINTS"));
            Assert.Equal("John", w.GetGuestBalancesByCardNumber(true, "900001").GuestInfo.FirstName);
            // No outlet filter over the year: 120 + 250 + 75 = 445 slots points.
            Assert.Equal(445d, w.GetGuestPlayByAccountNumber(false, "100001", Jan, YearEnd, new List<string>(), null).SlotsPoints);
            Assert.Equal(250d, w.GetGuestPlayByAccountNumber(false, "100001", Jan, YearEnd, new List<string> { "VIP" }, null).SlotsPoints);
            Assert.Equal(250d, w.GetGuestPlayByCardNumber(false, "900001", Jan, YearEnd, new List<string> { "VIP" }, null).TotalPoints);
            // MAIN over the year: slots 120 + 75 plus tables 30 = 225.
            Assert.Equal(225d, w.GetGuestPlayByCardNumber(false, "900001", Jan, YearEnd, new List<string> { "MAIN" }, null).TotalPoints);
            Assert.Equal("John", w.GetGuestVisitsByAccount(true, "100001", Jan, JanEnd).GuestInfo.FirstName);
            SpecialDatesDTO dates = w.GetSpecialDates("100002");
            Assert.Equal(new DateTime?[] { new DateTime(1975, 11, 30), new DateTime(2019, 8, 20) }, new[] { dates.BirthDate, dates.SignupDate });
            // Only the anniversary's month and day are checked; they match the signup date of 20
            // August.
            Assert.Equal(new[] { 8, 20 }, new[] { dates.AniversaryDate.Value.Month, dates.AniversaryDate.Value.Day });
            Assert.Equal("GENERAL", w.GetRevenueCenters().Outlets.Single().OutletName);
            Assert.True(w.TestConnection());
            Assert.False(w.GetProviderFeatures().CanSegmentQualifiers);
            Unsupported(() => w.GetGuestSummaryByAccountNumber("100001"), () => w.GetJackpotPayouts(Jan, YearEnd, 5), () => w.GetMachineJackpots("B1-S1", 5),
                () => w.GetPlayerSearch(new SegmentationSearchDTO()), () => w.QualifierSegmentationPlayerCheck("100001", new QualifierSegmentationPlayerCheckDTO()));
        }

        [Fact]
        public void TimingsThatCannotBeWritten_AreLoggedNotThrown()
        {
            // Turns on timing logging in a copy of the config and points the connection string at
            // a free port where nothing listens, with a 2-second timeout. TestConnection must
            // still return true in that separate domain. The DataHeader there is built from the
            // domain's "data" value.
            XDocument config = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            config.Root.Element("appSettings").Add(new XElement("add", new XAttribute("key", "LogServiceTimingsToDatabase"), new XAttribute("value", "1")));
            config.Root.Element("connectionStrings").Element("add").SetAttributeValue("connectionString",
                "Data Source=127.0.0.1," + CommsTests.FreePort() + ";Initial Catalog=Backend;User ID=sa;Password=x;Encrypt=False;Enlist=False;Connect Timeout=2");
            CachingTests.InDomain(config, Address, () => Assert.True(new Provider.VALVIVEL.DataHeader((string)AppDomain.CurrentDomain.GetData("data")).TestConnection()));
        }

        [Fact]
        public void RedemptionDropsTheCachedBalance_AndPayment()
        {
            // This first read goes to the service; after the redemption, the balance is expected
            // to be fetched fresh, not served from the cache.
            Assert.Equal(200d, Points(w.GetGuestBalancesByAccountNumber(false, "100002").PointsTypes, "POINTS"));
            Assert.True(w.DoPointsRedemptionByCard("1234", 7, "900002", "100002", "BAR", 150, 1, "test").Success);
            GuestBalanceDTO after = w.GetGuestBalancesByAccountNumber(false, "100002");
            Assert.Equal(new object[] { 50d, false }, new object[] { Points(after.PointsTypes, "POINTS"), after.LoadedFromCache });
            // 100 points against the remaining 50 must fail.
            Assert.False(w.DoPointsRedemptionByAccount("1234", 7, "100002", "BAR", 100, 1, "test").Success);
            Assert.True(w.ProcessPayment(12, 0, 0, "1234", 7, "100002", 10, "bonus").Success);
            // Fractional amounts must still succeed when the current culture writes decimals with
            // a comma.
            Assert.True(InGerman(() => w.ProcessPayment(13, 0, 0, "1234", 7, "100002", 10.5, "bonus")).Success);
        }

        [Fact]
        public void UnknownPlayerAndRemoteError()
        {
            Assert.Equal("Player not found", w.GetGuestBalancesByAccountNumber(false, "999999").Errors.Single());
            // An error result is not expected to be cached, even on a repeat call.
            Assert.False(w.GetGuestBalancesByAccountNumber(false, "999999").LoadedFromCache);
            Use(ProviderType.VALVIVELNorthWest, Address + "/missing");
            // Unlike ACE, this provider reports a bad address as false and as error results
            // instead of throwing.
            Assert.False(w.TestConnection());
            GuestInfo info = w.GetGuestInfoByAccountNumber("100001");
            Assert.Equal(new object[] { false, "Failed to GetGuestInfoByAccountNumber" }, new object[] { info.Success, info.Errors.Single() });
        }
    }

    [Collection("Database")]
    public class LocalRestTests : RestProviderTests
    {
        public LocalRestTests() { Use(ProviderType.Local, Address); }

        [Fact]
        public void InfoBalancePlayVisitsDatesWithTheSitesTiersAndPointsTypes()
        {
            // The tier name is compared in lowercase, so only its spelling is checked.
            Assert.Equal("gold", w.GetGuestInfoByAccountNumber("100001").Tier.Name.ToLower());
            Assert.Equal("gold", w.GetGuestInfoByCardNumber("900001").Tier.Name.ToLower());
            GuestBalanceDTO balance = w.GetGuestBalancesByAccountNumber(true, "100001");
            Assert.Equal(new object[] { 1500d, "Smith" }, new object[] { balance.PointsTypes.Single().Value, balance.GuestInfo.LastName });
            GuestPoints play = w.GetGuestPlayByAccountNumber(false, "100001", Jan, YearEnd);
            // Over the year: slots 445, tables 30, total 475.
            Assert.Equal(new[] { 445d, 30, 475 }, new[] { Points(play.PointsTypes, "SLOTS"), Points(play.PointsTypes, "TABLES"), Points(play.PointsTypes, "TOTAL") });
            Assert.Equal(250d, Points(w.GetGuestPlayByAccountNumber(false, "100001", Jan, YearEnd, new List<string> { "VIP" }, null).PointsTypes, "SLOTS"));
            Assert.Equal(30d, Points(w.GetGuestPlayByCardNumber(false, "900001", Jan, JanEnd, new List<string> { "MAIN" }, null).PointsTypes, "TABLES"));
            GuestVisits visits = w.GetGuestVisitsByAccount(false, "100002", Jan, YearEnd);
            Assert.Equal(new[] { 1, 0, 1 }, new[] { visits.Visits, visits.SlotsVisits, visits.TablesVisits });
            Assert.Equal(new DateTime(2015, 3, 2), w.GetSpecialDates("100001").SignupDate);
            Assert.Equal("TestOutlet", w.GetRevenueCenters().Outlets.Single().OutletName);
            Assert.True(w.TestConnection());
            Assert.False(w.GetProviderFeatures().CanSegmentQualifiers);
            // Here the segmentation check returns null instead of throwing.
            Assert.Null(w.QualifierSegmentationPlayerCheck("100001", new QualifierSegmentationPlayerCheckDTO()));
            Unsupported(() => w.GetGuestBalancesByCardNumber(false, "900001"), () => w.GetGuestSummaryByAccountNumber("100001"), () => w.GetJackpotPayouts(Jan, YearEnd, 5),
                () => w.GetMachineJackpots("B1-S1", 5), () => w.GetPlayerSearch(new SegmentationSearchDTO()));
        }

        [Fact]
        public void RedemptionByCardAndAccount()
        {
            Assert.True(w.DoPointsRedemptionByCard("1234", 7, "900001", "100001", "Test", 1000, 1, "test").Success);
            Assert.True(w.DoPointsRedemptionByAccount("1234", 7, "100001", "Test", 400, 1, "test").Success);
            // 1500 - 1000 - 400 leaves 100.
            Assert.Equal(100d, w.GetGuestBalancesByAccountNumber(false, "100001").PointsTypes.Single().Value);
            Assert.True(InGerman(() => w.ProcessPayment(14, 0, 0, "1234", 7, "100001", 10.5, "bonus")).Success);
        }

        [Fact]
        public void UnknownPlayerAndRemoteError()
        {
            // For the Local provider, unknown players and a bad address show up as Success false,
            // not as exceptions.
            Assert.False(w.GetGuestInfoByCardNumber("999999").Success);
            Use(ProviderType.Local, Address + "/missing");
            Assert.False(w.TestConnection());
            Assert.False(w.GetGuestInfoByAccountNumber("100001").Success);
            Assert.False(w.GetGuestBalancesByAccountNumber(false, "100001").Success);
        }
    }

    [Collection("Database")]
    public class RestSiteAddressTests : RestProviderTests
    {
        [Fact]
        public void SecondaryAddress_UsedWhenActive_AndRequiredThen()
        {
            // The primary points at a free port with nothing listening, so the calls below succeed
            // only through the active secondary address.
            Use(ProviderType.ACE_CRM, "http://127.0.0.1:" + CommsTests.FreePort(), Address, ActiveProviderAddress.Secondary);
            Assert.Equal("John", w.GetGuestInfoByAccountNumber("100001").FirstName);
            Assert.True(new ProviderFactory().GetProvider().TestConnection());
            // Choosing Secondary with no secondary address must throw ArgumentNullException from
            // Use.
            Assert.Throws<ArgumentNullException>(() => Use(ProviderType.ACE_CRM, Address, null, ActiveProviderAddress.Secondary));
            // The parameterless Initialise is also expected to throw ArgumentNullException here.
            Assert.Throws<ArgumentNullException>(() => ProviderFactory.Initialise());
        }
    }
}
