/*
 * Tests bonus payment qualification and processing against the SQL test database and a REST
 * player-system host started on its own free port from players-rest.json. xUnit builds a new class
 * instance for each test, so each test gets a fresh port and host, and Dispose stops that host.
 * UseSite replaces the Site rows with one row pointing at that host and then reinitialises the
 * Wrapper. Payment inserts Bonus_PaymentTx rows with SQL, the payment module reads and updates
 * them, and Row reads the result back through a separate DataService. The Database collection
 * keeps these tests from running in parallel with other classes in that collection.
 */
using System;
using System.IO;
using System.Linq;
using CachingLayer;
using DataAccess.Context;
using DataAccess.DataSource;
using DataMapping;
using Models.System;
using Models.System.DTO.Bonusing;
using Models.System.DTO.Provider;
using Models.System.Enumerations;
using Models.System.Enumerations.Payments;
using Module.Bonusing.Factory;
using Module.Bonusing.Interfaces;
using PlayerSystems;
using Provider.Wrapper;
using Xunit;

namespace Backend.Tests
{
    // Bonus payments on the SQL Server stand-in, paid out through the ACE REST player-system stand-in (players-rest.json).
    [Collection("Database")]
    public class BonusingTests : IDisposable
    {
        readonly PlayerSystemsRest players;
        readonly IPaymentQualification payments = PaymentFactory.GetPaymentImplementation();
        readonly int port = CommsTests.FreePort();

        public BonusingTests()
        {
            // The IsInitialised guard stops the mapping from being set up again when a later test
            // in the same process builds this class.
            if (!MapData.IsInitialised()) MapData.Initialise();
            SingletonCacheInstance.Initialise();
            players = PlayerSystemsRest.Start(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "players-rest.json"));
            UseSite(ProviderType.ACE_CRM);
        }

        void UseSite(ProviderType type)
        {
            // The DELETE leaves exactly one Site row, so the provider type and address come from
            // this insert, with the address built from this test's port.
            TestDatabase.Exec("DELETE FROM [Site]; INSERT INTO [Site] (Name, Code, ProviderType, ProviderAddress, ActiveProviderAddress) VALUES ('BP', 'BP', @type, @address, 0)",
                new { type = (int)type, address = "http://127.0.0.1:" + port });
            // The Wrapper is reinitialised after the Site row changes, so a test that calls
            // UseSite itself does so before creating its own Wrapper.
            new Wrapper().ReInitialise();
        }

        public void Dispose() => players.Dispose();

        /// <summary>
        /// Each row gets a fixed amount of 25.5 and terminal 0. Tests pass their own IDs in the
        /// 68xx range so their rows don't collide.
        /// </summary>
        static void Payment(int id, string account, PaymentStatus status) => TestDatabase.Exec(
            "INSERT INTO Bonus_PaymentTx (ID, AccountNumber, DisplayName, PaymentStatus, DistributePaymentType, PaymentType, PaymentAmount, IssuedAtTerminalID) VALUES (@id, @account, 'Bonus', @status, 0, 0, 25.5, 0)",
            new { id, account, status = (int)status });

        [Fact]
        public void Qualifications_ListPendingAndFailedPaymentsOnly()
        {
            // BP1 has one Pending, one Failed and one Processing payment. BP2 has only a
            // Processing one, so only 6801 and 6802 should be listed, and BP2 should not qualify.
            Payment(6801, "BP1", PaymentStatus.Pending);
            Payment(6802, "BP1", PaymentStatus.Failed);
            Payment(6803, "BP1", PaymentStatus.Processing);
            Payment(6804, "BP2", PaymentStatus.Processing);
            using (var db = new DataService(new DbContext()))
            {
                BonusQualifyingHeader header = payments.GetQualifications(db, new GuestInfo { AccountNumber = "BP1" });
                Assert.True(header.Qualifies && payments.QualifiesForBonus(db, new GuestInfo { AccountNumber = "BP1" }));
                Assert.Equal(new[] { 6801, 6802 }, header.BonusItems.Select(i => i.PaymentRecord.ID).OrderBy(i => i));
                Assert.False(payments.GetQualifications(db, new GuestInfo { AccountNumber = "BP2" }).Qualifies || payments.QualifiesForBonus(db, new GuestInfo { AccountNumber = "BP2" }));
            }
        }

        /// The second call is refused because the stand-in has taken the first.
        [Theory]
        [InlineData(ProviderType.ACE_CRM)]
        [InlineData(ProviderType.Local)]
        public void ProcessPayment_PaysOnce_ThenARefusalMarksItFailed(ProviderType type)
        {
            // The ID is offset by the enum value, so each InlineData case writes its own row as
            // long as the two provider types have different values.
            int id = 6810 + (int)type;
            UseSite(type);
            Payment(id, "100001", PaymentStatus.Pending);
            using (var db = new DataService(new DbContext()))
            using (var wrapper = new Wrapper())
            {
                Bonus_PaymentTx payment = db.BonusPaymentTx.Get(id);
                // The first payment, to 900001 at terminal 7, should leave the row Processing with
                // that payee and terminal recorded.
                Assert.True(payments.ProcessPayment(db, wrapper, payment, "900001", 7, "K7", "1234").Success);
                Assert.Equal(new object[] { PaymentStatus.Processing, "900001", 7 }, Row(id));
                // The same payment object is sent a second time. The expected refusal resets the
                // row to Failed with an empty payee and terminal 0.
                Assert.False(payments.ProcessPayment(db, wrapper, payment, "100001", 8, "K8", "1234").Success);
                Assert.Equal(new object[] { PaymentStatus.Failed, "", 0 }, Row(id));
            }
        }

        /// <summary>
        /// Returns status, payee and terminal in the order the asserts compare, read through a
        /// DataService of its own.
        /// </summary>
        static object[] Row(int id)
        {
            using (var db = new DataService(new DbContext()))
            {
                Bonus_PaymentTx p = db.BonusPaymentTx.Get(id);
                return new object[] { p.PaymentStatus, p.PaidToIdentifier, p.IssuedAtTerminalID };
            }
        }
    }
}
