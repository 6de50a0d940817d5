// Player-tracking SOAP stand-in: the JalleMex SlotsInfoService (/JalleMex) and the SolriDor TelmeRenBallyInfoService (/SolriDor)
// on WCF ServiceHosts, BasicHttpBinding, 127.0.0.1, both answering from one player data file read at start (players with cards,
// points and visit transactions, balances; jackpots; outlets). Redemptions take points off the balance in memory.
// Unknown accounts or cards answer Success = false; a date range that ends before it starts is a SOAP fault.
// Usage: mono PlayerSystemsSoap.exe <port> [players.json]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Newtonsoft.Json;

namespace PlayerSystemsSoap
{
    public class Txn { public DateTime Date; public string Area = "SLOTS"; public decimal Slots, Tables, Bonus, Adjusted; }
    public class Visit { public DateTime Date; public string Area = "SLOTS"; }
    public class Jackpot { public decimal Amount; public string Description, JPotType, SlotMachine; public DateTime HitDate; }
    public class Outlet { public string CMP_RevenueCentre, OutletName; }

    public class PlayerRow
    {
        public string AcctNo, Title, FirstName, Initials, LastName, Gender, Passport, EmailAddress, ContactTel, Tier;
        public bool CanCommunicateEmail, CanCommunicateSMS; public DateTime? BirthDate, SignupDate; public decimal Leisure, Casino;
        public List<string> Cards = new List<string>(); public List<Txn> Points = new List<Txn>(); public List<Visit> Visits = new List<Visit>();
    }

    public class PlayerData
    {
        public List<PlayerRow> Players; public List<Jackpot> Jackpots; public List<Outlet> Outlets;

        public PlayerRow Account(string acct) => Players.FirstOrDefault(p => p.AcctNo == acct);
        public PlayerRow Card(string card) => Players.FirstOrDefault(p => p.Cards.Contains(card));

        static void Range(DateTime start, DateTime end) { if (end < start) throw new FaultException("End date is before start date"); }

        public List<Txn> Play(PlayerRow p, DateTime start, DateTime end, string areas)
        {
            Range(start, end);
            string[] a = string.IsNullOrEmpty(areas) ? null : areas.Split(',');
            return p.Points.Where(t => t.Date >= start && t.Date <= end && (a == null || a.Contains(t.Area))).ToList();
        }

        public int Visits(PlayerRow p, DateTime start, DateTime end, string area = null)
        {
            Range(start, end);
            return p.Visits.Where(v => v.Date >= start && v.Date <= end && (area == null || v.Area == area)).Select(v => v.Date.Date).Distinct().Count();
        }

        public int Age(PlayerRow p) => p.BirthDate == null ? 0 : DateTime.Today.Year - p.BirthDate.Value.Year - (DateTime.Today.DayOfYear < p.BirthDate.Value.DayOfYear ? 1 : 0);

        public List<Jackpot> Hits(DateTime start, DateTime end, string machine = null)
        {
            Range(start, end);
            return Jackpots.Where(j => j.HitDate >= start && j.HitDate <= end && (machine == null || j.SlotMachine.StartsWith(machine))).OrderByDescending(j => j.HitDate).ToList();
        }

        public string Redeem(PlayerRow p, decimal points)
        {
            lock (p)
            {
                if (p.Leisure < points) return "Insufficient points: balance " + p.Leisure;
                p.Leisure -= points;
                return null;
            }
        }

        public static ServiceHost[] Start(int port, string playersFile)
        {
            PlayerData d = JsonConvert.DeserializeObject<PlayerData>(File.ReadAllText(playersFile));
            return new[] { Open(new JalleMexService(d), typeof(Provider.JalleMex.PropertSlotsInfo.SlotsInfoService), port, "JalleMex"),
                Open(new SolriDorService(d), typeof(Provider.SolriDor.SolriDorServiceReference.TelmeRenBallyInfoService), port, "SolriDor") };
        }

        static ServiceHost Open(object service, Type contract, int port, string path)
        {
            ServiceHost host = new ServiceHost(service);
            host.AddServiceEndpoint(contract, new BasicHttpBinding(), "http://127.0.0.1:" + port + "/" + path);
            host.Open();
            return host;
        }

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            Start(port, args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "players.json"));
            Console.WriteLine("Player systems stand-in on http://127.0.0.1:" + port + "/JalleMex and /SolriDor");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
