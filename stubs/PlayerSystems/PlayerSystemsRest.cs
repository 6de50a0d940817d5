// Player-tracking system stand-in for the REST providers (VALVIVEL, Local, ACE): HttpListener on 127.0.0.1 serving
// /TestConnection and the /PlayerInfo/... routes their ServiceCallers call, with the verbs they use. Answers are computed
// from a player data file read at start (players with account and card numbers, tier, dates, points balance, play
// transactions; outlets): play sums and visit days over the asked dates and areas, redemptions lower the balance, payments
// are kept by transaction id. An unknown player gets Success false; an unknown route 404, another verb 405, a request
// that can't be read 400. Usage: mono PlayerSystemsRest.exe <port> <players-rest.json>
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Models.System.DTO;
using Models.System.DTO.Provider;
using Newtonsoft.Json;

namespace PlayerSystems
{
    public class Play { public DateTime Date; public string Area, Game; public double Points; }
    public class Player : GuestInfo { public string CardNumber; public DateTime BirthDate, SignupDate; public int Points; public List<Play> Play = new List<Play>(); }
    public class PlayerData { public List<Player> Players; public List<RevenueCenterOutletDTO> Outlets; }

    public class PlayerSystemsRest : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly PlayerData data;
        readonly HashSet<int> payments = new HashSet<int>();
        readonly Dictionary<string, Tuple<string, Func<NameValueCollection, string, object>>> routes;

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("PlayerSystemsRest listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static PlayerSystemsRest Start(int port, string dataFile) => new PlayerSystemsRest(port, dataFile);

        PlayerSystemsRest(int port, string dataFile)
        {
            data = JsonConvert.DeserializeObject<PlayerData>(File.ReadAllText(dataFile));
            routes = new Dictionary<string, Tuple<string, Func<NameValueCollection, string, object>>>(StringComparer.OrdinalIgnoreCase);
            Route("/TestConnection", "GET", (q, b) => true);
            Route("/PlayerInfo/GetPlayerInfoByAccount", "GET", (q, b) => Found(ByAccount(q["strAccountNumber"]), Info));
            Route("/PlayerInfo/GetPlayerInfoByCard", "GET", (q, b) => Found(ByCard(q["strCardNumber"]), Info));
            Route("/PlayerInfo/GetPlayerBalancesByAccount", "GET", (q, b) => Balance(ByAccount(q["strAccountNumber"]), bool.Parse(q["bIncludeGuestInfo"])));
            Route("/PlayerInfo/GetPlayerBalancesByCard", "GET", (q, b) => Balance(ByCard(q["strCardNumber"]), bool.Parse(q["bIncludeGuestInfo"])));
            Route("/PlayerInfo/GetPlayerPlayByAccount", "POST", (q, b) => Points(JsonConvert.DeserializeObject<PlayRequestDTO>(b), ByAccount));
            Route("/PlayerInfo/GetPlayerPlayByCard", "POST", (q, b) => Points(JsonConvert.DeserializeObject<PlayRequestDTO>(b), ByCard));
            Route("/PlayerInfo/GetPlayerVisitsByAccount", "POST", (q, b) => Visits(JsonConvert.DeserializeObject<VisitRequestDTO>(b)));
            Route("/PlayerInfo/GetPlayerSpecialDates", "GET", (q, b) => Found(ByAccount(q["strAccountNumber"]), SpecialDates));
            Route("/PlayerInfo/GetRevenueCenters", "GET", (q, b) => new RevenueCentersDTO { Outlets = data.Outlets });
            // The account redemption sends the account number under strCardNumber.
            Route("/PlayerInfo/DoPointsRedemptionByAccount", "POST", (q, b) => Redeem(ByAccount(q["strCardNumber"]), int.Parse(q["pointsAmount"])));
            Route("/PlayerInfo/DoPointsRedemptionByCard", "GET POST", (q, b) => Redeem(ByCard(q["strCardNumber"]), int.Parse(q["pointsAmount"])));
            Route("/PlayerInfo/ProcessPayment", "GET", (q, b) => Pay(int.Parse(q["paymentTxID"]), q["amount"], ByAccount(q["strIdentifier"]) ?? ByCard(q["strIdentifier"])));
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Close();

        void Route(string path, string verbs, Func<NameValueCollection, string, object> answer) => routes[path] = Tuple.Create(verbs, answer);

        Player ByAccount(string account) => data.Players.FirstOrDefault(p => p.AccountNumber == account);
        Player ByCard(string card) => data.Players.FirstOrDefault(p => p.CardNumber == card);

        static T Found<T>(Player p, Func<Player, T> answer) where T : Base, new() =>
            p != null ? answer(p) : new T { Success = false, Errors = new List<string> { "Player not found" } };

        static GuestInfo Info(Player p)
        {
            GuestInfo info = JsonConvert.DeserializeObject<GuestInfo>(JsonConvert.SerializeObject(p));
            info.ActiveCardsList = new List<string> { p.CardNumber };
            return info;
        }

        static PointsTypeDTO Type(string code, double value) => new PointsTypeDTO { Code = code, Name = code, Value = value };

        static GuestBalanceDTO Balance(Player p, bool withInfo) => Found(p, x =>
            new GuestBalanceDTO { GuestInfo = withInfo ? Info(x) : null, PointsTypes = new List<PointsTypeDTO> { Type("POINTS", x.Points) } });

        static List<Play> Between(Player p, DateTime start, DateTime end, List<string> areas) => p.Play.Where(t => t.Date >= start && t.Date <= end
            && (areas == null || areas.Count == 0 || areas.Contains(t.Area, StringComparer.OrdinalIgnoreCase))).ToList();

        static GuestPoints Points(PlayRequestDTO r, Func<string, Player> find) => Found(find(r.Identifier), x =>
        {
            List<Play> play = Between(x, r.StartDateTime, r.EndDateTime, r.AreaList);
            double slots = play.Where(t => t.Game == "SLOTS").Sum(t => t.Points), tables = play.Where(t => t.Game == "TABLES").Sum(t => t.Points);
            return new GuestPoints
            {
                GuestInfo = r.IncludeGuestInfo ? Info(x) : null, SlotsPoints = slots, TablesPoints = tables, TotalPoints = slots + tables,
                PointsTypes = new List<PointsTypeDTO> { Type("SLOTS", slots), Type("TABLES", tables), Type("TOTAL", slots + tables) }
            };
        });

        GuestVisits Visits(VisitRequestDTO r) => Found(ByAccount(r.Identifier), x =>
        {
            List<Play> play = Between(x, r.StartDateTime, r.EndDateTime, null);
            Func<string, int> days = game => play.Where(t => game == null || t.Game == game).Select(t => t.Date.Date).Distinct().Count();
            return new GuestVisits { GuestInfo = r.IncludeGuestInfo ? Info(x) : null, Visits = days(null), SlotsVisits = days("SLOTS"), TablesVisits = days("TABLES") };
        });

        static SpecialDatesDTO SpecialDates(Player p)
        {
            DateTime anniversary = p.SignupDate.AddYears(DateTime.Today.Year - p.SignupDate.Year);
            return new SpecialDatesDTO { BirthDate = p.BirthDate, SignupDate = p.SignupDate, AniversaryDate = anniversary < DateTime.Today ? anniversary.AddYears(1) : anniversary };
        }

        static Base Redeem(Player p, int points) => Found(p, x =>
        {
            if (points > x.Points) return new Base { Success = false, Errors = new List<string> { "Insufficient points: balance " + x.Points } };
            x.Points -= points;
            return new Base();
        });

        // The amount must be a plain invariant number such as 12.5.
        Base Pay(int paymentTxID, string amount, Player p) => Found(p, x =>
            !double.TryParse(amount, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? new Base { Success = false, Errors = new List<string> { "Invalid amount " + amount } }
            : payments.Add(paymentTxID) ? new Base() : new Base { Success = false, Errors = new List<string> { "Payment " + paymentTxID + " already processed" } });

        void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch (Exception) { return; }
                try { Answer(c); } catch (Exception) { } // a request the listener itself refused (411) has no response left
            }
        }

        void Answer(HttpListenerContext c)
        {
            object answer;
            if (!routes.TryGetValue(c.Request.Url.AbsolutePath, out var route)) { c.Response.StatusCode = 404; answer = "No route " + c.Request.Url.AbsolutePath; }
            else if (!route.Item1.Split(' ').Contains(c.Request.HttpMethod)) { c.Response.StatusCode = 405; answer = route.Item1 + " only"; }
            else
                try { answer = route.Item2(c.Request.QueryString, new StreamReader(c.Request.InputStream).ReadToEnd()); }
                catch (Exception e) { c.Response.StatusCode = 400; answer = e.Message; }
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            c.Response.ContentType = "application/json";
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }
    }
}
