// Raceday Cars game server stand-in: implements IRaceday (RacedayPromoExecInterface) on a WCF ServiceHost, BasicHttpBinding, 127.0.0.1.
// Events, players and earlier tickets are seeded from a JSON file (event times in minutes from start); the rest is kept in
// memory and computed from the calls: points, tickets due, takeups, prize pools, payouts, claims and redemptions.
// Refusals are FaultExceptions whose reason is the IRaceday fault code name. Usage: mono RacedayCarsHost.exe [port] [data file]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Newtonsoft.Json;
using RacedayPromoExecInterface;

namespace RacedayCarsHost
{
    public class Player { public string AccountNumber, Name; public decimal SlotsActivity; public int TablesPoints; }
    public class Ticket { public string AccountNumber, Source = "S"; public int[] Draws; public bool Transfer; public ResultTicket R = new ResultTicket(); }
    public class Event
    {
        public int EventID, StartsInMinutes; public EventType Type; public string Name; public DateTime Time;
        public string[] Participants; public int[] Finish, BasePrizePools; public List<Ticket> Tickets = new List<Ticket>();
    }
    public class RacedayData
    {
        public int PointsPerTicketSlots, PointsPerTicketTables, MaximumSlotsTickets; public decimal BetAmountPerSlotsPoint, BetAmountPerTablesPoint;
        public string[] EligibleCardTypes; public List<Player> Players; public List<Event> Events;
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single, IncludeExceptionDetailInFaults = true)]
    public class RacedayCarsService : IRaceday
    {
        readonly RacedayData d;
        int lastTicketID;

        public RacedayCarsService(string dataFile)
        {
            d = JsonConvert.DeserializeObject<RacedayData>(File.ReadAllText(dataFile));
            foreach (Event e in d.Events)
            {
                e.Time = DateTime.Now.AddMinutes(e.StartsInMinutes);
                foreach (Ticket t in e.Tickets) { t.R.TicketID = ++lastTicketID; t.R.TerminalIssued = "SEED"; t.R.DateTimeIssued = e.Time.AddHours(-1); }
            }
        }

        public static ServiceHost Start(int port, string dataFile)
        {
            ServiceHost host = new ServiceHost(new RacedayCarsService(dataFile));
            host.AddServiceEndpoint(typeof(IRaceday), new BasicHttpBinding(), "http://127.0.0.1:" + port + "/Raceday");
            host.Open();
            return host;
        }

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 9630;
            Start(port, args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "raceday.json"));
            Console.WriteLine("Raceday Cars stand-in on http://127.0.0.1:" + port + "/Raceday");
            Thread.Sleep(Timeout.Infinite);
        }

        static FaultException Fault(Enum code) => new FaultException(code.ToString());
        static DateTime SalesClose(Event e) => e.Time.AddMinutes(-5);
        // An event runs for 10 minutes from its start; prizes can be collected until 7 days after the start.
        static DateTime Collect(Event e) => e.Time.AddDays(7);
        static EventStatus Status(Event e) => DateTime.Now < SalesClose(e) ? EventStatus.Open : DateTime.Now < e.Time ? EventStatus.Closed
            : DateTime.Now < e.Time.AddMinutes(10) ? EventStatus.Running : EventStatus.Complete;
        static int Position(Event e, int draw) => Status(e) == EventStatus.Complete && e.Finish != null ? Array.IndexOf(e.Finish, draw) + 1 : 0;
        static int[] Pools(Event e) => e.BasePrizePools.Select(p => p + e.Tickets.Count).ToArray();
        static decimal Payout(Event e, Ticket t) => t.Draws.Select(x => Position(e, x)).Where(p => p > 0 && p <= e.BasePrizePools.Length)
            .Sum(p => Math.Round((decimal)Pools(e)[p - 1] / e.Tickets.Count(o => o.Draws.Contains(e.Finish[p - 1])), 2));
        static Participant[] Participants(Event e) => e.Participants.Select((n, i) => new Participant
            { DrawNumber = i + 1, ID = e.EventID * 100 + i + 1, Name = n, NumberOfTickets = e.Tickets.Count(t => t.Draws.Contains(i + 1)) }).ToArray();

        Event Find(int eventID) => d.Events.FirstOrDefault(e => e.EventID == eventID);
        Player Find(string account) => d.Players.FirstOrDefault(p => p.AccountNumber == account);
        Event Current() => d.Events.Where(e => Status(e) == EventStatus.Open && DateTime.Now >= e.Time.AddHours(-24)).OrderBy(e => e.Time).FirstOrDefault();
        Ticket Find(string account, int ticketID, out Event ev)
        {
            ev = d.Events.FirstOrDefault(e => e.Tickets.Any(t => t.R.TicketID == ticketID && t.AccountNumber == account));
            return ev?.Tickets.First(t => t.R.TicketID == ticketID);
        }

        EventDetails Details(Event e) => e == null ? null : new EventDetails
        {
            EventType = e.Type, EventID = e.EventID, Name = e.Name, EventTime = e.Time, PointsOpenTime = e.Time.AddHours(-24),
            TicketSalesOpenTime = e.Time.AddHours(-12), TicketSalesCloseTime = SalesClose(e), CollectPrizesTime = Collect(e),
            MaximumSlotsTickets = d.MaximumSlotsTickets, PointsPerTicketSlots = d.PointsPerTicketSlots, PointsPerTicketTables = d.PointsPerTicketTables,
            EligibleCardTypes = d.EligibleCardTypes, EventStatus = Status(e), BasePrizePools = e.BasePrizePools, CurrentPrizePools = Pools(e),
            FieldSize = e.Participants.Length, Participants = Participants(e)
        };

        PlayerTicketsDue Due(Event e, string account)
        {
            Player p = Find(account) ?? new Player { AccountNumber = account };
            List<Ticket> mine = e.Tickets.Where(t => t.AccountNumber == account).ToList();
            int slotsPoints = (int)(p.SlotsActivity / d.BetAmountPerSlotsPoint), slotsTaken = mine.Count(t => t.Source == "S"), tablesTaken = mine.Count - slotsTaken;
            int slotsEarned = Math.Min(slotsPoints / d.PointsPerTicketSlots, d.MaximumSlotsTickets), tablesEarned = p.TablesPoints / d.PointsPerTicketTables;
            return new PlayerTicketsDue
            {
                AccountNumber = account, TotalSlotsActivity = p.SlotsActivity, SlotsPointsEarned = slotsPoints, TablesPointsEarned = p.TablesPoints,
                NumberOfSlotsTicketsTaken = slotsTaken, NumberOfTablesTicketsTaken = tablesTaken,
                NumberOfSlotsTicketsDue = Math.Max(slotsEarned - slotsTaken, 0), NumberOfTablesTicketsDue = Math.Max(tablesEarned - tablesTaken, 0),
                PointsRequiredForNextSlotsTicket = slotsEarned < d.MaximumSlotsTickets ? d.PointsPerTicketSlots - slotsPoints % d.PointsPerTicketSlots : 0,
                PointsRequiredForNextTablesTicket = d.PointsPerTicketTables - p.TablesPoints % d.PointsPerTicketTables,
                BetAmountPerSlotsPoint = d.BetAmountPerSlotsPoint, BetAmountPerTablesPoint = d.BetAmountPerTablesPoint,
                CurrentSelections = mine.Select(t => t.Draws).ToArray(), CurrentEventParticipants = Participants(e)
            };
        }

        PlayerResults Results(Event e, string account, IEnumerable<Ticket> tickets)
        {
            EventDetails x = Details(e);
            ResultTicket[] rt = tickets.Select(t =>
            {
                t.R.TicketSelections = t.Draws.Select(n => new TicketSelection { DrawNumber = n, ParticipantName = e.Participants[n - 1], FinishPosition = Position(e, n) }).ToArray();
                t.R.PayoutAmount = Payout(e, t);
                t.R.IsTransferredToCard = t.Transfer;
                return t.R;
            }).ToArray();
            return new PlayerResults
            {
                AccountNumber = account, GuestName = Find(account)?.Name, EventID = e.EventID, ResultTickets = rt, TotalPayoutAmount = rt.Sum(t => t.PayoutAmount),
                BasePrizePools = e.BasePrizePools, EventType = e.Type, Name = e.Name, CollectPrizesTime = x.CollectPrizesTime, EventTime = e.Time,
                PointsOpenTime = x.PointsOpenTime, TicketSalesOpenTime = x.TicketSalesOpenTime, TicketSalesCloseTime = x.TicketSalesCloseTime
            };
        }

        PlayerResults[] EventTickets(int eventID, Func<Event, Ticket, bool> which)
        {
            Event e = Find(eventID) ?? throw Fault(QueryFaultCode.EventNotFound);
            return e.Tickets.Where(t => which(e, t)).GroupBy(t => t.AccountNumber).Select(g => Results(e, g.Key, g)).ToArray();
        }

        PlayerResults[] PlayerTickets(string account, Func<Event, Ticket, bool> which)
        {
            if (Find(account) == null) throw Fault(QueryFaultCode.PlayerNotFound);
            return d.Events.Where(e => e.Tickets.Any(t => t.AccountNumber == account && which(e, t)))
                .Select(e => Results(e, account, e.Tickets.Where(t => t.AccountNumber == account && which(e, t)))).ToArray();
        }

        static bool Unpaid(Event e, Ticket t) => !t.Transfer && Payout(e, t) > 0;

        public EventDetails GetCurrentEventDetails() => Details(Current());
        public EventDetails GetEventDetailsByEventID(int eventID) => Details(Find(eventID));
        public PlayerTicketsDue GetPlayerTicketsDue(string accountNumber) => Current() is Event e ? Due(e, accountNumber) : null;

        public void SetPlayerTablesPoints(string accountNumber, string playerName, string cardType, int tablesPoints)
        {
            if (Current() == null) throw Fault(SetPlayerTablesPointsFaultCode.NoCurrentOpenEvent);
            if (!d.EligibleCardTypes.Contains(cardType, StringComparer.OrdinalIgnoreCase)) throw Fault(SetPlayerTablesPointsFaultCode.InvalidCardType);
            Player p = Find(accountNumber);
            if (p == null) d.Players.Add(p = new Player { AccountNumber = accountNumber });
            p.Name = playerName ?? p.Name;
            p.TablesPoints = tablesPoints;
        }

        public TicketTakeupResponse TicketTakeup(string accountNumber, int eventID, int[] ticketSelections, string terminalID, TicketSource source)
        {
            Event e = Find(eventID) ?? throw Fault(TicketTakeupFaultCode.InvalidEventID);
            if (Find(accountNumber) == null) throw Fault(TicketTakeupFaultCode.InvalidAccountNumber);
            if (string.IsNullOrEmpty(terminalID)) throw Fault(TicketTakeupFaultCode.MissingTerminalID);
            if (source != TicketSource.Slots && source != TicketSource.Tables) throw Fault(TicketTakeupFaultCode.InvalidTicketSource);
            if (DateTime.Now >= SalesClose(e)) throw Fault(TicketTakeupFaultCode.RaceHasStarted);
            if (DateTime.Now < e.Time.AddHours(-12)) throw Fault(TicketTakeupFaultCode.QualifyPeriodNotStarted);
            int[] s = ticketSelections ?? new int[0];
            if (s.Length == 0 || s.Distinct().Count() != s.Length || s.Any(n => n < 1 || n > e.Participants.Length))
                throw Fault(TicketTakeupFaultCode.InvalidSelectionsForEvent);
            PlayerTicketsDue due = Due(e, accountNumber);
            if ((source == TicketSource.Slots ? due.NumberOfSlotsTicketsDue : due.NumberOfTablesTicketsDue) < 1) throw Fault(TicketTakeupFaultCode.ExceedsTicketsDue);
            Ticket t = new Ticket { AccountNumber = accountNumber, Draws = s, Source = ((char)source).ToString() };
            t.R = new ResultTicket { TicketID = ++lastTicketID, TerminalIssued = terminalID, DateTimeIssued = DateTime.Now };
            e.Tickets.Add(t);
            return new TicketTakeupResponse { AccountNumber = accountNumber, TicketID = t.R.TicketID, ParticipantNamesSelected = s.Select(n => e.Participants[n - 1]).ToArray() };
        }

        public void TicketCancel(string accountNumber, int eventID, int ticketID)
        {
            Event e = Find(eventID) ?? throw Fault(TicketCancelFaultCode.InvalidEventID);
            if (DateTime.Now >= SalesClose(e)) throw Fault(TicketCancelFaultCode.RaceHasStarted);
            Ticket t = e.Tickets.FirstOrDefault(x => x.R.TicketID == ticketID) ?? throw Fault(TicketCancelFaultCode.InvalidTicketNumber);
            if (t.AccountNumber != accountNumber) throw Fault(TicketCancelFaultCode.InvalidAccountNumber);
            e.Tickets.Remove(t);
        }

        public void SetClaimReceiptPrinted(string accountNumber, int ticketID, DateTime dateTimePrinted, string terminalID, string user)
        {
            Ticket t = Find(accountNumber, ticketID, out Event e) ?? throw Fault(SetClaimReceiptPrintedFaultCode.TicketNotFound);
            if (Payout(e, t) == 0) throw Fault(SetClaimReceiptPrintedFaultCode.NotAWinningTicket);
            if (t.Transfer) throw Fault(SetClaimReceiptPrintedFaultCode.IsTransfer);
            if (t.R.IsRedeemed) throw Fault(SetClaimReceiptPrintedFaultCode.AlreadyRedeemed);
            if (t.R.IsClaimPrinted) throw Fault(SetClaimReceiptPrintedFaultCode.AlreadyClaimed);
            t.R.IsClaimPrinted = true; t.R.ClaimedPrintedDateTime = dateTimePrinted; t.R.TerminalClaimed = terminalID;
        }

        public void SetTicketRedeemed(string accountNumber, int ticketID, DateTime dateTimeRedeemed, string terminalID, string user)
        {
            Ticket t = Find(accountNumber, ticketID, out Event e) ?? throw Fault(SetTicketRedeemedFaultCode.TicketNotFound);
            if (t.R.IsRedeemed) throw Fault(SetTicketRedeemedFaultCode.AlreadyRedeemed);
            if (!t.R.IsClaimPrinted) throw Fault(SetTicketRedeemedFaultCode.HasNotBeenClaimed);
            t.R.IsRedeemed = true; t.R.RedeemedDateTime = dateTimeRedeemed; t.R.TerminalRedeemed = terminalID;
        }

        public PlayerResults GetPlayerResults(string accountNumber, int eventID)
        {
            Event e = Find(eventID) ?? throw Fault(QueryFaultCode.EventNotFound);
            if (Find(accountNumber) == null) throw Fault(QueryFaultCode.PlayerNotFound);
            return Results(e, accountNumber, e.Tickets.Where(t => t.AccountNumber == accountNumber));
        }

        public PlayerResults[] GetPlayerAllResults(string accountNumber) => PlayerTickets(accountNumber, (e, t) => true);
        public EventSummary[] GetEvents(DateTime fromEventTime, DateTime toEventTime) => d.Events.Where(e => e.Time >= fromEventTime && e.Time <= toEventTime)
            .OrderBy(e => e.Time).Select(e => new EventSummary { EventType = e.Type, EventID = e.EventID, Name = e.Name, EventTime = e.Time }).ToArray();
        public PlayerResults[] GetEventWinningPlayerResults(int eventID) => EventTickets(eventID, (e, t) => Payout(e, t) > 0);
        public PlayerResults[] GetEventClaimedTickets(int eventID) => EventTickets(eventID, (e, t) => t.R.IsClaimPrinted);
        public PlayerResults[] GetEventRedeemedTickets(int eventID) => EventTickets(eventID, (e, t) => t.R.IsRedeemed);
        public PlayerResults[] GetEventAllTickets(int eventID) => EventTickets(eventID, (e, t) => true);
        public PlayerResults[] GetPlayerUnClaimedTickets(string accountNumber) => PlayerTickets(accountNumber, (e, t) => Unpaid(e, t) && !t.R.IsClaimPrinted);
        public PlayerResults[] GetPlayerUnRedeemedTickets(string accountNumber) => PlayerTickets(accountNumber, (e, t) => Unpaid(e, t) && !t.R.IsRedeemed);
    }
}
