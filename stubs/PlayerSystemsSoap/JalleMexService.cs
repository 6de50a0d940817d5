// JalleMex SlotsInfoService stand-in over PlayerData (see PlayerSystems.cs). Operations the provider never calls answer a fault.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using Provider.JalleMex.PropertSlotsInfo;

namespace PlayerSystemsSoap
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    public class JalleMexService : SlotsInfoService
    {
        readonly PlayerData d;
        public JalleMexService(PlayerData data) { d = data; }

        static T Ok<T>(T r) where T : ResponseBase { r.Success = true; return r; }
        static T Err<T>(string message) where T : ResponseBase, new() => new T { Errors = new List<ErrorDetail> { new ErrorDetail { ErrorMessage = message } } };
        static T Of<T>(PlayerRow p, string key, Func<PlayerRow, T> answer) where T : ResponseBase, new() => p == null ? Err<T>("Unknown account or card " + key) : Ok(answer(p));
        T Of<T>(string acct, Func<PlayerRow, T> answer) where T : ResponseBase, new() => Of(d.Account(acct), acct, answer);
        static FaultException NotOffered() => new FaultException("Not offered by this stand-in");
        static bool In(decimal v, decimal? min, decimal? max) => (min == null || v >= min) && (max == null || v <= max);

        static PlayerDetail Detail(PlayerRow p) => new PlayerDetail
        {
            Id = p.AcctNo, AcctNo = p.AcctNo, Title = p.Title, FirstName = p.FirstName, Initials = p.Initials, LastName = p.LastName, Gender = p.Gender,
            Passport = p.Passport, EmailAddress = p.EmailAddress, ContactTel = p.ContactTel, CanCommunicateEmail = p.CanCommunicateEmail,
            CanCommunicateSMS = p.CanCommunicateSMS, CardTier = p.Tier
        };

        static List<JackpotDetail> Details(IEnumerable<Jackpot> j, int lines) => j.Take(lines).Select(x => new JackpotDetail
            { Amount = x.Amount, Description = x.Description, HitDate = x.HitDate, JPotType = x.JPotType, SlotMachine = x.SlotMachine }).ToList();

        public GetPlayersPermissionResponse GetPlayerPermissions(GetPlayerPermissionRequest r) => Of(r.AcctNo, p => new GetPlayersPermissionResponse { Player = Detail(p) });

        public GetActiveCardsResponse GetPlayerActiveCards(GetActiveCardsRequest r) =>
            Of(r.AcctNo, p => new GetActiveCardsResponse { Cards = p.Cards.Select(c => new CardDetail { CardNumber = c }).ToList() });

        public GetAccountResponse GetPlayerAccount(GetAccountRequest r) => Of(d.Card(r.CardNo), r.CardNo, p => new GetAccountResponse { AcctNo = p.AcctNo });

        public GetPointsBalanceResponse GetPointsBalances(GetPointsBalancesRequest r) =>
            Of(r.AcctNo, p => new GetPointsBalanceResponse { LeisurePoints = p.Leisure, CasinPoints = p.Casino });

        public GetPlayerPlayResponse GetPlayerPlayInfo(GetPlayerPlayRequest r) => Of(r.AcctNo, p =>
        {
            List<Txn> t = d.Play(p, r.Start, r.End, r.AreaList);
            return new GetPlayerPlayResponse { SlotsPoints = t.Sum(x => x.Slots), TablesPoints = t.Sum(x => x.Tables), BonusPoints = t.Sum(x => x.Bonus), AdjustedPoints = t.Sum(x => x.Adjusted) };
        });

        public PlayerVisitsResponse GetPlayerVisits(PlayerVisitsRequest r) => Of(r.AcctNo, p => new PlayerVisitsResponse
            { Visits = d.Visits(p, r.Start, r.End), SlotsVisits = d.Visits(p, r.Start, r.End, "SLOTS"), TablesVisits = d.Visits(p, r.Start, r.End, "TABLES") });

        public PlayerSpecialDatesResponse GetPlayerSpecialDates(string acctNo) =>
            Of(acctNo, p => new PlayerSpecialDatesResponse { BirthDate = p.BirthDate, SignupDate = p.SignupDate });

        public GetJackpotPayoutResponse GetJackpotPayouts(GetJackpotPayoutRequest r)
        {
            List<Jackpot> j = d.Hits(r.Start, r.End);
            Func<string, decimal> total = type => j.Where(x => x.JPotType == type).Sum(x => x.Amount);
            return Ok(new GetJackpotPayoutResponse { CelebrationTotal = total("CELEBRATION"), ProgressiveTotal = total("PROGRESSIVE"), MysteryTotal = total("MYSTERY"),
                JackpotTotal = j.Sum(x => x.Amount), MachineOutMovement = j.Sum(x => x.Amount), Jackpots = Details(j, r.NumberOfLines) });
        }

        public GetSlotMachineJackpotResponse GetMachineJackpots(GetSlotMachineJackpotRequest r) =>
            Ok(new GetSlotMachineJackpotResponse { Jackpots = Details(d.Hits(DateTime.MinValue, DateTime.MaxValue, r.SlotMachine), r.NumberOfLines) });

        public OutputsListResponse GetOutletList() =>
            Ok(new OutputsListResponse { Outlets = d.Outlets.Select(o => new OutletDetail { CMP_RevenueCentre = o.CMP_RevenueCentre, OutletName = o.OutletName }).ToList() });

        public LeisurePointsRedemptionResponse DoLeisurePointsRedemption(LeisurePointsRedemptionRequest r)
        {
            PlayerRow p = d.Account(r.SwipeData) ?? d.Card(r.SwipeData);
            string refusal = p == null ? "Unknown account or card " + r.SwipeData : d.Redeem(p, r.PointsRequested);
            return refusal == null ? Ok(new LeisurePointsRedemptionResponse()) : Err<LeisurePointsRedemptionResponse>(refusal);
        }

        public GetPlayersResponse GetPlayerSearch(GetPlayersRequest r)
        {
            List<PlayerRow> found = d.Players.Where(p =>
            {
                List<Txn> t = d.Play(p, r.Start, r.End, null);
                decimal slots = t.Sum(x => x.Slots), tables = t.Sum(x => x.Tables);
                return In(d.Visits(p, r.Start, r.End), r.MinVisits, r.MaxVisits) && In(slots + tables, r.MinPoints, r.MaxPoints)
                    && In(slots, r.MinSlotsPoints, r.MaxSlotsPoints) && In(tables, r.MinTablesPoints, r.MaxTablesPoints) && In(d.Age(p), r.MinAge, r.MaxAge)
                    && (r.BirthdayMonth == null || p.BirthDate?.Month == r.BirthdayMonth);
            }).ToList();
            return Ok(new GetPlayersResponse { PlayerNum = found.Count, Players = r.Detail ? found.Select(Detail).ToList() : null });
        }

        public void TestConnection() { }

        public GetPlayersResponse CheckPlayerSearch(CheckPlayerRequest r) => throw NotOffered();
        public GetPointsTranResponse GetPointsTransaction(GetPointsTranRequest r) => throw NotOffered();
        public GetGameCelebrationsResponse GetGameCelebrationsByValue(GetGameCelebrationsValueRequest r) => throw NotOffered();
        public GetGameCelebrationsResponse GetGameCelebrationsByMachine(GetGameCelebrationsMachineRequest r) => throw NotOffered();
        public GetMeterMovementResponse GetMeterMovementSum(GetMeterMovementRequest r) => throw NotOffered();
        public GetLocalPointsBalanceResponse GetLocalPointsBalances(GetPointsBalancesRequest r) => throw NotOffered();
        public LeisurePointsBalanceResponse DoMicrosBalancerequest(LeisurePointsBalanceRequest r) => throw NotOffered();

        public Task<GetSlotMachineJackpotResponse> GetMachineJackpotsAsync(GetSlotMachineJackpotRequest r) => Task.FromResult(GetMachineJackpots(r));
        public Task<GetJackpotPayoutResponse> GetJackpotPayoutsAsync(GetJackpotPayoutRequest r) => Task.FromResult(GetJackpotPayouts(r));
        public Task<GetPlayersResponse> GetPlayerSearchAsync(GetPlayersRequest r) => Task.FromResult(GetPlayerSearch(r));
        public Task<GetPlayersResponse> CheckPlayerSearchAsync(CheckPlayerRequest r) => Task.FromResult(CheckPlayerSearch(r));
        public Task<GetPlayersPermissionResponse> GetPlayerPermissionsAsync(GetPlayerPermissionRequest r) => Task.FromResult(GetPlayerPermissions(r));
        public Task<GetAccountResponse> GetPlayerAccountAsync(GetAccountRequest r) => Task.FromResult(GetPlayerAccount(r));
        public Task<GetPlayerPlayResponse> GetPlayerPlayInfoAsync(GetPlayerPlayRequest r) => Task.FromResult(GetPlayerPlayInfo(r));
        public Task<GetActiveCardsResponse> GetPlayerActiveCardsAsync(GetActiveCardsRequest r) => Task.FromResult(GetPlayerActiveCards(r));
        public Task<GetPointsBalanceResponse> GetPointsBalancesAsync(GetPointsBalancesRequest r) => Task.FromResult(GetPointsBalances(r));
        public Task<GetPointsTranResponse> GetPointsTransactionAsync(GetPointsTranRequest r) => Task.FromResult(GetPointsTransaction(r));
        public Task<GetGameCelebrationsResponse> GetGameCelebrationsByValueAsync(GetGameCelebrationsValueRequest r) => Task.FromResult(GetGameCelebrationsByValue(r));
        public Task<GetGameCelebrationsResponse> GetGameCelebrationsByMachineAsync(GetGameCelebrationsMachineRequest r) => Task.FromResult(GetGameCelebrationsByMachine(r));
        public Task<GetMeterMovementResponse> GetMeterMovementSumAsync(GetMeterMovementRequest r) => Task.FromResult(GetMeterMovementSum(r));
        public Task TestConnectionAsync() => Task.CompletedTask;
        public Task<GetLocalPointsBalanceResponse> GetLocalPointsBalancesAsync(GetPointsBalancesRequest r) => Task.FromResult(GetLocalPointsBalances(r));
        public Task<LeisurePointsBalanceResponse> DoMicrosBalancerequestAsync(LeisurePointsBalanceRequest r) => Task.FromResult(DoMicrosBalancerequest(r));
        public Task<LeisurePointsRedemptionResponse> DoLeisurePointsRedemptionAsync(LeisurePointsRedemptionRequest r) => Task.FromResult(DoLeisurePointsRedemption(r));
        public Task<OutputsListResponse> GetOutletListAsync() => Task.FromResult(GetOutletList());
        public Task<PlayerVisitsResponse> GetPlayerVisitsAsync(PlayerVisitsRequest r) => Task.FromResult(GetPlayerVisits(r));
        public Task<PlayerSpecialDatesResponse> GetPlayerSpecialDatesAsync(string acctNo) => Task.FromResult(GetPlayerSpecialDates(acctNo));
    }
}
