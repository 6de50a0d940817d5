/*
 * Checks RacedayInterface and EntryHandler against a WCF host that RacedayCarsService.Start builds
 * from raceday.json for each test. The constructor starts the host on a free port and points the
 * static ConfigManager.RacedayServiceUri at it, so every RacedayInterface call in a test reaches
 * that host; Dispose closes it. Because the host is rebuilt from the file, takeups, claims and
 * redemptions made in one test are gone in the next. The tests cover event lookups, points and
 * tickets due, ticket takeup and cancel, the claim-before-redeem order, results lists, and how
 * IssueTickets validates a request and reports a refused takeup.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Models.System.DTO.Engine.Standalone.RacedayCars;
using Models.System.DTO.Provider;
using Raceday.Cars.ServiceManager;
using RacedayCarsHost;
using RacedayPromoExecInterface;
using Xunit;

namespace Backend.Tests
{
    // Each test gets a fresh stand-in seeded from stubs/RacedayCars/raceday.json: event 1 open (current), 2 running,
    // 3 complete (finish 3,1,4,2; tickets 1001:[3],[2] 1002:[1],[3 transfer]), 4 not yet selling, 5 past its collect deadline.
    public class RacedayTests : IDisposable
    {
        /// <summary>
        /// Kept as a field so Dispose can close it, and so can ClaimAndRedeem partway through.
        /// </summary>
        readonly ServiceHost host;

        public RacedayTests()
        {
            int port = CommsTests.FreePort();
            // The URI is static, so it is set after the host is up and before any call. Its path
            // must match the one the host serves.
            host = RacedayCarsService.Start(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "raceday.json"));
            ConfigManager.RacedayServiceUri = "http://127.0.0.1:" + port + "/Raceday";
        }

        /// <summary>
        /// Closing the host again after ClaimAndRedeem has already closed it is expected to be
        /// harmless.
        /// </summary>
        public void Dispose() => host.Close();

        [Fact]
        public void EventQueries_CurrentByIdAndRange()
        {
            // The current event is event 1, the open one, with six runners.
            EventDetails current = RacedayInterface.GetCurrentEventDetails();
            Assert.Equal(1, current.EventID);
            Assert.Equal(EventStatus.Open, current.EventStatus);
            Assert.Equal(6, current.FieldSize);
            Assert.Equal("Blue Moon", current.Participants.Single(p => p.DrawNumber == 2).Name);
            Assert.Equal(EventStatus.Running, RacedayInterface.GetEventDetailsByEventID(2).EventStatus);
            // Event 3's prize pools of 304, 154 and 54 are what its payouts in
            // ResultsAndTicketLists come from.
            Assert.Equal(new[] { 304, 154, 54 }, RacedayInterface.GetEventDetailsByEventID(3).CurrentPrizePools);
            // An unknown event ID gives null, not a fault.
            Assert.Null(RacedayInterface.GetEventDetailsByEventID(99));
            // From two days back to three days ahead, the events come back in the order 3, 2, 1,
            // 4. Narrowing the range to today through tomorrow leaves only event 1.
            Assert.Equal(new[] { 3, 2, 1, 4 }, RacedayInterface.GetEvents(DateTime.Now.AddDays(-2), DateTime.Now.AddDays(3)).Select(e => e.EventID));
            Assert.Equal(new[] { 1 }, RacedayInterface.GetEvents(DateTime.Now, DateTime.Now.AddDays(1)).Select(e => e.EventID));
        }

        [Fact]
        public void PointsAndTicketsDue()
        {
            PlayerTicketsDue due = RacedayInterface.GetPlayerTicketsDue("1001");
            // 1001 has 24 slots points, worth 2 tickets, and needs 6 more for a third.
            Assert.Equal(24, due.SlotsPointsEarned);
            Assert.Equal(2, due.NumberOfSlotsTicketsDue);
            Assert.Equal(6, due.PointsRequiredForNextSlotsTicket);
            Assert.Equal(3, RacedayInterface.GetPlayerTicketsDue("1002").NumberOfSlotsTicketsDue);
            // Success shows as an empty error string. The BRONZE call with 99 points is refused
            // with a prefixed message and leaves the 45 points in place, as the next asserts show.
            RacedayInterface.SetPlayerTablesPoints("1003", "Cy Dunn", "GOLD", 45, out string error);
            Assert.Equal("", error);
            RacedayInterface.SetPlayerTablesPoints("1003", "Cy Dunn", "BRONZE", 99, out error);
            Assert.Equal("[Raceday] Failed to set player tables points.", error);
            due = RacedayInterface.GetPlayerTicketsDue("1003");
            // 45 tables points give 2 tickets due, with 15 more needed for the next one.
            Assert.Equal(45, due.TablesPointsEarned);
            Assert.Equal(2, due.NumberOfTablesTicketsDue);
            Assert.Equal(15, due.PointsRequiredForNextTablesTicket);
        }

        [Fact]
        public void TicketTakeupAndCancel()
        {
            // Takes up one slots ticket for draws 2 and 5 on event 1; the participant names come
            // back in the order of the selection.
            TicketTakeupResponse ticket = RacedayInterface.TicketTakeup("1001", 1, new[] { 2, 5 }, "K1", TicketSource.Slots, out string error);
            Assert.Equal("", error);
            Assert.Equal(new[] { "Blue Moon", "Silver Arrow" }, ticket.ParticipantNamesSelected);
            PlayerTicketsDue due = RacedayInterface.GetPlayerTicketsDue("1001");
            // The takeup uses one of 1001's two slots tickets and appears as one entry in
            // CurrentSelections.
            Assert.Equal(1, due.NumberOfSlotsTicketsDue);
            Assert.Equal(new[] { 2, 5 }, due.CurrentSelections.Single());
            // The fifth participant of the current event now counts one ticket.
            Assert.Equal(1, RacedayInterface.GetCurrentEventDetails().Participants[4].NumberOfTickets);
            RacedayInterface.TicketCancel("1001", 1, ticket.TicketID);
            // Cancelling gives the ticket back, so 2 are due again.
            Assert.Equal(2, RacedayInterface.GetPlayerTicketsDue("1001").NumberOfSlotsTicketsDue);
            // A second cancel of the same ticket raises a FaultException from the service instead
            // of returning an error string.
            Assert.ThrowsAny<FaultException>(() => RacedayInterface.TicketCancel("1001", 1, ticket.TicketID));
        }

        [Fact]
        public void TicketTakeup_ReportsEachRefusal()
        {
            // Each tuple holds account, event, draw, terminal, source and the expected code. Among
            // the refusals are event 3, which has started; event 4, whose qualifying period has
            // not begun; draw 7 on a six-runner event; an empty terminal; and a tables ticket
            // beyond what 1001 has due.
            foreach (var c in new[] { ("9999", 1, 1, "K1", TicketSource.Slots, "INVALIDACCOUNTNUMBER"), ("1001", 3, 1, "K1", TicketSource.Slots, "RACEHASSTARTED"),
                ("1001", 99, 1, "K1", TicketSource.Slots, "INVALIDEVENTID"), ("1001", 1, 7, "K1", TicketSource.Slots, "INVALIDSELECTIONSFOREVENT"),
                ("1001", 4, 1, "K1", TicketSource.Slots, "QUALIFYPERIODNOTSTARTED"), ("1001", 1, 1, "", TicketSource.Slots, "MISSINGTERMINALID"),
                ("1001", 1, 1, "K1", TicketSource.Tables, "EXCEEDSTICKETSDUE") })
            {
                // Every refusal returns null and an error that starts with the code in brackets.
                Assert.Null(RacedayInterface.TicketTakeup(c.Item1, c.Item2, new[] { c.Item3 }, c.Item4, c.Item5, out string error));
                Assert.StartsWith("[" + c.Item6 + "]", error);
            }
        }

        [Fact]
        public void ClaimAndRedeem()
        {
            // 1001's one unclaimed ticket is the event 3 winner, paying 152.
            ResultTicket win = RacedayInterface.GetPlayerUnClaimedTickets("1001").Single().ResultTickets.Single();
            Assert.Equal(152m, win.PayoutAmount);
            // A ticket must be claimed before it is redeemed. Redeem errors come back as the
            // return value, while claim errors come through the out parameter.
            Assert.Equal("Failed to redeem Ticket. Ticket has not been claimed.", RacedayInterface.SetTicketRedeemed("1001", win.TicketID, DateTime.Now, "K1", "ops"));
            RacedayInterface.SetClaimReceiptPrinted("1001", win.TicketID, DateTime.Now, "K1", "ops", out string error);
            Assert.Equal("", error);
            // A ticket can be claimed only once.
            RacedayInterface.SetClaimReceiptPrinted("1001", win.TicketID, DateTime.Now, "K1", "ops", out error);
            Assert.Equal("Failed to claim Ticket. Ticket has already been claimed.", error);
            Assert.Empty(RacedayInterface.GetPlayerUnClaimedTickets("1001"));
            // Redemption may take place at another terminal than the claim; K2 is what
            // GetEventRedeemedTickets reports later.
            Assert.Equal("", RacedayInterface.SetTicketRedeemed("1001", win.TicketID, DateTime.Now, "K2", "ops"));
            Assert.Equal("Failed to redeem Ticket. Ticket has already been redeemed.", RacedayInterface.SetTicketRedeemed("1001", win.TicketID, DateTime.Now, "K2", "ops"));
            // The redeemed state is checked before the claimed state, so claiming a redeemed
            // ticket reports that it was redeemed.
            RacedayInterface.SetClaimReceiptPrinted("1001", win.TicketID, DateTime.Now, "K1", "ops", out error);
            Assert.Equal("Failed to claim Ticket. Ticket has already been redeemed.", error);
            Assert.Equal("K2", RacedayInterface.GetEventRedeemedTickets(3).Single().ResultTickets.Single().TerminalRedeemed);
            Assert.Equal(win.TicketID, RacedayInterface.GetEventClaimedTickets(3).Single().ResultTickets.Single().TicketID);

            // 1001's losing ticket has a payout of 0, so there is nothing to claim.
            int lost = RacedayInterface.GetPlayerResults("1001", 3).ResultTickets.Single(t => t.PayoutAmount == 0).TicketID;
            RacedayInterface.SetClaimReceiptPrinted("1001", lost, DateTime.Now, "K1", "ops", out error);
            Assert.Equal("Failed to claim Ticket. The Ticket ID was found but has no payout.", error);
            // 1002's transferred ticket is refused because its payout goes another way.
            int transfer = RacedayInterface.GetPlayerResults("1002", 3).ResultTickets.Single(t => t.IsTransferredToCard).TicketID;
            RacedayInterface.SetClaimReceiptPrinted("1002", transfer, DateTime.Now, "K1", "ops", out error);
            Assert.Equal("Failed to claim Ticket. The payout was or is being made through EBS.", error);
            // Ticket IDs are matched to the account: 1001's losing ticket is not found for 1002.
            RacedayInterface.SetClaimReceiptPrinted("1002", lost, DateTime.Now, "K1", "ops", out error);
            Assert.Equal("Failed to claim Ticket. Ticket could not be found.", error);
            Assert.Equal("Failed to redeem Ticket. Ticket could not be found.", RacedayInterface.SetTicketRedeemed("1001", 999, DateTime.Now, "K1", "ops"));
            // Once the host is closed the call fails at the transport, and SetClaimReceiptPrinted
            // reports a retry message through error instead of throwing.
            host.Close();
            RacedayInterface.SetClaimReceiptPrinted("1001", lost, DateTime.Now, "K1", "ops", out error);
            Assert.Equal("Failed to claim Ticket. Please try again.", error);
        }

        [Fact]
        public void ResultsAndTicketLists()
        {
            PlayerResults ann = RacedayInterface.GetPlayerResults("1001", 3);
            Assert.Equal("Ann Lee", ann.GuestName);
            // Only one of 1001's two tickets won, so its total is that ticket's 152.
            Assert.Equal(152m, ann.TotalPayoutAmount);
            // With the finish 3, 1, 4, 2, 1001's pick of draw 3 came first and its pick of draw 2
            // came fourth.
            Assert.Equal(new[] { 1, 4 }, ann.ResultTickets.Select(t => t.TicketSelections.Single().FinishPosition));
            Assert.Null(RacedayInterface.GetPlayerResults("1001", 99));
            Assert.Null(RacedayInterface.GetPlayerAllResults("9999"));
            Assert.Equal(new[] { 3 }, RacedayInterface.GetPlayerAllResults("1002").Select(r => r.EventID));
            // 1002's 306 is 152 for draw 3 plus 154 for draw 1, which finished second and matches
            // the second pool of 154. 152 is half the first pool of 304, and two tickets picked
            // draw 3.
            Assert.Equal(306m, RacedayInterface.GetEventWinningPlayerResults(3).Single(r => r.AccountNumber == "1002").TotalPayoutAmount);
            // Event 3 has four tickets in all, two per account.
            Assert.Equal(4, RacedayInterface.GetEventAllTickets(3).Sum(r => r.ResultTickets.Length));
            // At the start of a test nothing on event 3 has been claimed or redeemed.
            Assert.Empty(RacedayInterface.GetEventClaimedTickets(3));
            Assert.Empty(RacedayInterface.GetEventRedeemedTickets(3));
            Assert.Null(RacedayInterface.GetEventAllTickets(99));
            // Only 154 of 1002's 306 counts as unredeemed, because its transferred 152 ticket is
            // left out.
            Assert.Equal(154m, RacedayInterface.GetPlayerUnRedeemedTickets("1002").Single().TotalPayoutAmount);
        }

        /// <summary>
        /// Builds a request for event 1 from the guest, terminal and selections; passing no
        /// selections gives an empty list.
        /// </summary>
        static IssueRequest Issue(GuestInfo guest, string terminal, params IssueSelection[] selections) =>
            new IssueRequest { GuestInfo = guest, TerminalID = terminal, RacedayCars = new RacedayCarsDTO { EventID = 1 }, Selections = selections.ToList() };

        [Fact]
        public void IssueTickets_TakesUpSlotsAndTablesSelections()
        {
            // Gives 1001 20 tables points so that the tables selection below can be taken up.
            RacedayInterface.SetPlayerTablesPoints("1001", "Ann Lee", "GOLD", 20, out _);
            // The lowercase "s" is accepted as a slots selection, as the taken counts below show.
            var result = new EntryHandler().IssueTickets(Issue(new GuestInfo { AccountNumber = "1001" }, "K1",
                new IssueSelection { Source = "s", Draw = 3 }, new IssueSelection { Source = "T", Draw = 4 }));
            Assert.True(result.Success, result.ErrorHint);
            PlayerTicketsDue due = RacedayInterface.GetPlayerTicketsDue("1001");
            Assert.Equal(new[] { 1, 1 }, new[] { due.NumberOfSlotsTicketsTaken, due.NumberOfTablesTicketsTaken });
            // CurrentSelections lists the tables pick, draw 4, before the slots pick, draw 3.
            Assert.Equal(new[] { new[] { 4 }, new[] { 3 } }, due.CurrentSelections);
        }

        [Fact]
        public void IssueTickets_ChecksAndRefusedTakeup()
        {
            EntryHandler handler = new EntryHandler();
            IssueSelection one = new IssueSelection { Source = "T", Draw = 1 };
            GuestInfo guest = new GuestInfo { AccountNumber = "1003" };
            // These checks fail before any ticket is taken, each with its own hint: a null guest,
            // guest info marked unsuccessful, an empty terminal and no selections.
            Assert.Equal("Guest info is null", handler.IssueTickets(Issue(null, "K1", one)).ErrorHint);
            Assert.Equal("Guest info contains errors", handler.IssueTickets(Issue(new GuestInfo { Success = false }, "K1", one)).ErrorHint);
            Assert.Equal("Terminal ID cannot be empty", handler.IssueTickets(Issue(guest, "", one)).ErrorHint);
            Assert.Equal("No selections", handler.IssueTickets(Issue(guest, "K1")).ErrorHint);
            // 1003 has no tables points in a freshly built host, so the takeup is refused. The
            // hint joins the handler's prefix with the service's coded error.
            var refused = handler.IssueTickets(Issue(guest, "K1", one));
            Assert.False(refused.Success);
            Assert.Equal("Failed to take up tickets for tables : [EXCEEDSTICKETSDUE] Ticket takeup failed. Selections exceeds tickets due.", refused.ErrorHint);
            // After the refusal, 1003 has no selection left behind.
            Assert.Empty(RacedayInterface.GetPlayerTicketsDue("1003").CurrentSelections);
        }
    }
}
