// SolriDor TelmeRenBallyInfoService stand-in over PlayerData (see PlayerSystems.cs); the player id is the account number.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using Provider.SolriDor.SolriDorServiceReference;

namespace PlayerSystemsSoap
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    public class SolriDorService : TelmeRenBallyInfoService
    {
        readonly PlayerData d;
        public SolriDorService(PlayerData data) { d = data; }

        static T Of<T>(PlayerRow p, string key, Func<PlayerRow, T> answer) where T : ResponseBase, new()
        {
            if (p == null) return new T { Errors = new List<ErrorDetail> { new ErrorDetail { ErrorMessage = "Unknown account or card " + key } } };
            T r = answer(p);
            r.Success = true;
            return r;
        }

        T Of<T>(string acct, Func<PlayerRow, T> answer) where T : ResponseBase, new() => Of(d.Account(acct), acct, answer);

        public void TestConnection() { }

        public GetAccountResponse GetPlayerId(string cardNo) => Of(d.Card(cardNo), cardNo, p => new GetAccountResponse { PlayerId = p.AcctNo });

        public GetPlayerPermissionResponse GetPlayerPermissions(string acctNo) => Of(acctNo, p => new GetPlayerPermissionResponse
        {
            Player = new PlayerDetail
            {
                Id = p.AcctNo, AcctNo = p.AcctNo, Title = p.Title, FirstName = p.FirstName, Initials = p.Initials, LastName = p.LastName, Gender = p.Gender,
                Passport = p.Passport, EmailAddress = p.EmailAddress, ContactTel = p.ContactTel, CanCommunicateEmail = p.CanCommunicateEmail,
                CanCommunicateSMS = p.CanCommunicateSMS, CardTier = p.Tier
            }
        });

        public GetPlayerPlayResponse GetPlayerPlayInfo(GetPlayerPlayRequest r) => Of(r.AcctNo, p =>
        {
            List<Txn> t = d.Play(p, r.Start, r.End, r.AreaList);
            return new GetPlayerPlayResponse { SlotsPoints = (double)t.Sum(x => x.Slots), TablesPoints = (double)t.Sum(x => x.Tables),
                BonusPoints = (double)t.Sum(x => x.Bonus), AdjustedPoints = (double)t.Sum(x => x.Adjusted) };
        });

        public GetActiveCardsResponse GetPlayerActiveCards(string acctNo) =>
            Of(acctNo, p => new GetActiveCardsResponse { Cards = p.Cards.Select(c => new CardDetail { CardNumber = c }).ToList() });

        public PlayerVisitsResponse GetPlayerVisits(PlayerVisitRequest r) => Of(r.AcctNo, p => new PlayerVisitsResponse
            { Visits = d.Visits(p, r.Start, r.End), SlotsVisits = d.Visits(p, r.Start, r.End, "SLOTS"), TablesVisits = d.Visits(p, r.Start, r.End, "TABLES") });

        public GetPlayerVisitResponse GetPlayerVisitDetail(PlayerVisitRequest r) =>
            Of(r.AcctNo, p => new GetPlayerVisitResponse { Detail = new VisitDetail { SlotsPoints = (double)d.Play(p, r.Start, r.End, null).Sum(x => x.Slots) } });

        public GetJackpotPayoutResponse GetJackpotPayouts(GetJackpotPayoutRequest r)
        {
            List<Jackpot> j = d.Hits(r.Start, r.End);
            Func<string, decimal> total = type => j.Where(x => x.JPotType == type).Sum(x => x.Amount);
            return new GetJackpotPayoutResponse { Success = true, CelebrationTotal = total("CELEBRATION"), ProgressiveTotal = total("PROGRESSIVE"),
                MysteryTotal = total("MYSTERY"), JackpotTotal = j.Sum(x => x.Amount), MachineOutMovement = j.Sum(x => x.Amount),
                Jackpots = j.Take(r.NumberOfLines).Select(x => new JackpotDetail
                    { Amount = x.Amount, Description = x.Description, HitDate = x.HitDate, JPotType = x.JPotType, SlotMachine = x.SlotMachine }).ToList() };
        }

        public PlayerSpecialDatesResponse GetPlayerSpecialDates(string acctNo) =>
            Of(acctNo, p => new PlayerSpecialDatesResponse { BirthDate = p.BirthDate, SignupDate = p.SignupDate });

        public GetPointsBalanceResponse GetPointsBalances(string acctNo) => Of(acctNo, p => new GetPointsBalanceResponse { LeisurePoints = (double)p.Leisure });

        public Task TestConnectionAsync() => Task.CompletedTask;
        public Task<GetAccountResponse> GetPlayerIdAsync(string cardNo) => Task.FromResult(GetPlayerId(cardNo));
        public Task<GetPlayerPermissionResponse> GetPlayerPermissionsAsync(string acctNo) => Task.FromResult(GetPlayerPermissions(acctNo));
        public Task<GetPlayerPlayResponse> GetPlayerPlayInfoAsync(GetPlayerPlayRequest r) => Task.FromResult(GetPlayerPlayInfo(r));
        public Task<GetActiveCardsResponse> GetPlayerActiveCardsAsync(string acctNo) => Task.FromResult(GetPlayerActiveCards(acctNo));
        public Task<PlayerVisitsResponse> GetPlayerVisitsAsync(PlayerVisitRequest r) => Task.FromResult(GetPlayerVisits(r));
        public Task<GetJackpotPayoutResponse> GetJackpotPayoutsAsync(GetJackpotPayoutRequest r) => Task.FromResult(GetJackpotPayouts(r));
        public Task<PlayerSpecialDatesResponse> GetPlayerSpecialDatesAsync(string acctNo) => Task.FromResult(GetPlayerSpecialDates(acctNo));
        public Task<GetPointsBalanceResponse> GetPointsBalancesAsync(string acctNo) => Task.FromResult(GetPointsBalances(acctNo));
        public Task<GetPlayerVisitResponse> GetPlayerVisitDetailAsync(PlayerVisitRequest r) => Task.FromResult(GetPlayerVisitDetail(r));
    }
}
