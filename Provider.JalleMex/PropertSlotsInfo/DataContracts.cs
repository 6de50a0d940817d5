// The service reference's data contracts, with the members the DataHeader uses.
namespace Provider.JalleMex.PropertSlotsInfo
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// No Namespace is set on these contracts, so their XML namespace derives from the C# namespace
    /// and changes if the classes move.
    /// </summary>
    [DataContract]
    public class ErrorDetail
    {
        /// <summary>
        /// Members serialize under their property names, so renaming a property changes the wire
        /// name the service must match.
        /// </summary>
        [DataMember]
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Derived responses serialize these two members before their own, and members within a class
    /// go in alphabetical order since none sets Order.
    /// </summary>
    [DataContract]
    public class ResponseBase
    {
        /// <summary>
        /// IsRequired is not set, so a reply that omits Success leaves it false and the call reads
        /// as failed.
        /// </summary>
        [DataMember]
        public bool Success { get; set; }

        /// <summary>
        /// Errors stays null when a reply carries no error list, so a reader must allow for null.
        /// </summary>
        [DataMember]
        public List<ErrorDetail> Errors { get; set; }
    }

    /// <summary>
    /// Shared by GetPlayersPermissionResponse and GetPlayersResponse, so a change here alters both
    /// replies.
    /// </summary>
    [DataContract]
    public class PlayerDetail
    {
        [DataMember]
        public string Id { get; set; }

        /// <summary>
        /// AcctNo sits beside Id as a separate string; nothing in this contract ties the two
        /// together.
        /// </summary>
        [DataMember]
        public string AcctNo { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        public string Initials { get; set; }

        [DataMember]
        public string LastName { get; set; }

        [DataMember]
        public string Gender { get; set; }

        [DataMember]
        public string Passport { get; set; }

        [DataMember]
        public string EmailAddress { get; set; }

        [DataMember]
        public string ContactTel { get; set; }

        /// <summary>
        /// The two consent flags are plain bool, so an omitted flag reads as false rather than
        /// unknown.
        /// </summary>
        [DataMember]
        public bool CanCommunicateEmail { get; set; }

        [DataMember]
        public bool CanCommunicateSMS { get; set; }

        /// <summary>
        /// CardTier arrives as a string, not as a numeric tier ID.
        /// </summary>
        [DataMember]
        public string CardTier { get; set; }
    }

    [DataContract]
    public class CardDetail
    {
        [DataMember]
        public string CardNumber { get; set; }
    }

    [DataContract]
    public class JackpotDetail
    {
        [DataMember]
        public decimal Amount { get; set; }

        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// HitDate is not nullable, so a jackpot sent without a date deserializes as
        /// DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime HitDate { get; set; }

        [DataMember]
        public string JPotType { get; set; }

        [DataMember]
        public string SlotMachine { get; set; }
    }

    /// <summary>
    /// OutputsListResponse carries a list of these, one entry per outlet.
    /// </summary>
    [DataContract]
    public class OutletDetail
    {
        [DataMember]
        public string CMP_RevenueCentre { get; set; }

        [DataMember]
        public string OutletName { get; set; }
    }

    [DataContract]
    public class GetPlayerPermissionRequest
    {
        /// <summary>
        /// Keyed by account number; GetAccountRequest below is the only request here with a CardNo
        /// field.
        /// </summary>
        [DataMember]
        public string AcctNo { get; set; }
    }

    [DataContract]
    public class GetPlayersPermissionResponse : ResponseBase
    {
        [DataMember]
        public PlayerDetail Player { get; set; }
    }

    [DataContract]
    public class GetActiveCardsRequest
    {
        [DataMember]
        public string AcctNo { get; set; }
    }

    [DataContract]
    public class GetActiveCardsResponse : ResponseBase
    {
        [DataMember]
        public List<CardDetail> Cards { get; set; }
    }

    [DataContract]
    public class GetAccountRequest
    {
        /// <summary>
        /// Maps a card number to the account number returned in GetAccountResponse.AcctNo.
        /// </summary>
        [DataMember]
        public string CardNo { get; set; }
    }

    [DataContract]
    public class GetAccountResponse : ResponseBase
    {
        [DataMember]
        public string AcctNo { get; set; }
    }

    [DataContract]
    public class GetPointsBalancesRequest
    {
        [DataMember]
        public string AcctNo { get; set; }
    }

    [DataContract]
    public class GetPointsBalanceResponse : ResponseBase
    {
        [DataMember]
        public decimal LeisurePoints { get; set; }

        /// <summary>
        /// Points are decimal here, whereas the SolriDor contracts use double; CasinPoints is the
        /// wire name and must keep its spelling.
        /// </summary>
        [DataMember]
        public decimal CasinPoints { get; set; }
    }

    [DataContract]
    public class GetPlayerPlayRequest
    {
        [DataMember]
        public string AcctNo { get; set; }

        /// <summary>
        /// AreaList is a single string, whereas IProviderHeader passes areas as a
        /// List&lt;string&gt;.
        /// </summary>
        [DataMember]
        public string AreaList { get; set; }

        /// <summary>
        /// Start and End are plain DateTime, so an unset one is sent as DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime Start { get; set; }

        [DataMember]
        public DateTime End { get; set; }

        [DataMember]
        public string PluginIdentifier { get; set; }
    }

    [DataContract]
    public class GetPlayerPlayResponse : ResponseBase
    {
        [DataMember]
        public decimal SlotsPoints { get; set; }

        [DataMember]
        public decimal TablesPoints { get; set; }

        [DataMember]
        public decimal BonusPoints { get; set; }

        [DataMember]
        public decimal AdjustedPoints { get; set; }
    }

    [DataContract]
    public class PlayerVisitsRequest
    {
        [DataMember]
        public string AcctNo { get; set; }

        [DataMember]
        public DateTime Start { get; set; }

        [DataMember]
        public DateTime End { get; set; }
    }

    [DataContract]
    public class PlayerVisitsResponse : ResponseBase
    {
        /// <summary>
        /// Visits, SlotsVisits and TablesVisits arrive separately, and an omitted one reads as 0.
        /// </summary>
        [DataMember]
        public int Visits { get; set; }

        [DataMember]
        public int SlotsVisits { get; set; }

        [DataMember]
        public int TablesVisits { get; set; }
    }

    [DataContract]
    public class PlayerSpecialDatesResponse : ResponseBase
    {
        /// <summary>
        /// Both dates are nullable, so a guest without a birth or signup date stays null rather
        /// than DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime? BirthDate { get; set; }

        [DataMember]
        public DateTime? SignupDate { get; set; }
    }

    [DataContract]
    public class GetJackpotPayoutRequest
    {
        [DataMember]
        public DateTime Start { get; set; }

        [DataMember]
        public DateTime End { get; set; }

        /// <summary>
        /// NumberOfLines is sent as given; these contracts put no range on it.
        /// </summary>
        [DataMember]
        public int NumberOfLines { get; set; }
    }

    [DataContract]
    public class GetJackpotPayoutResponse : ResponseBase
    {
        /// <summary>
        /// The totals are sent beside the Jackpots list and are not computed from it here.
        /// </summary>
        [DataMember]
        public decimal CelebrationTotal { get; set; }

        [DataMember]
        public decimal ProgressiveTotal { get; set; }

        [DataMember]
        public decimal MysteryTotal { get; set; }

        [DataMember]
        public decimal JackpotTotal { get; set; }

        [DataMember]
        public decimal MachineOutMovement { get; set; }

        [DataMember]
        public List<JackpotDetail> Jackpots { get; set; }
    }

    [DataContract]
    public class GetSlotMachineJackpotRequest
    {
        [DataMember]
        public string SlotMachine { get; set; }

        [DataMember]
        public int NumberOfLines { get; set; }
    }

    [DataContract]
    public class GetSlotMachineJackpotResponse : ResponseBase
    {
        [DataMember]
        public List<JackpotDetail> Jackpots { get; set; }
    }

    [DataContract]
    public class OutputsListResponse : ResponseBase
    {
        [DataMember]
        public List<OutletDetail> Outlets { get; set; }
    }

    [DataContract]
    public class LeisurePointsRedemptionRequest
    {
        [DataMember]
        public string PIN { get; set; }

        /// <summary>
        /// PointsRequested is an int, so fractional points cannot be requested through this
        /// contract.
        /// </summary>
        [DataMember]
        public int PointsRequested { get; set; }

        [DataMember]
        public string RevenueCentre { get; set; }

        [DataMember]
        public string SwipeData { get; set; }

        [DataMember]
        public int TerminalNumber { get; set; }
    }

    /// <summary>
    /// Adds no members, so a redemption reply carries only Success and Errors.
    /// </summary>
    [DataContract]
    public class LeisurePointsRedemptionResponse : ResponseBase
    {
    }

    [DataContract]
    public class GetPlayersRequest
    {
        [DataMember]
        public DateTime Start { get; set; }

        [DataMember]
        public DateTime End { get; set; }

        [DataMember]
        public bool Detail { get; set; }

        /// <summary>
        /// Bounds are nullable, so an unset bound travels as null and stays distinct from a bound
        /// of 0.
        /// </summary>
        [DataMember]
        public int? MinVisits { get; set; }

        [DataMember]
        public int? MaxVisits { get; set; }

        [DataMember]
        public int? MinPoints { get; set; }

        [DataMember]
        public int? MaxPoints { get; set; }

        [DataMember]
        public int? MinSlotsPoints { get; set; }

        [DataMember]
        public int? MaxSlotsPoints { get; set; }

        [DataMember]
        public int? MinTablesPoints { get; set; }

        [DataMember]
        public int? MaxTablesPoints { get; set; }

        /// <summary>
        /// The TI, TD, TH and AvgDaily bounds are decimal, while the visit, points and age bounds
        /// are int.
        /// </summary>
        [DataMember]
        public decimal? MinTI { get; set; }

        [DataMember]
        public decimal? MaxTI { get; set; }

        [DataMember]
        public decimal? MinTD { get; set; }

        [DataMember]
        public decimal? MaxTD { get; set; }

        [DataMember]
        public decimal? MinTH { get; set; }

        [DataMember]
        public decimal? MaxTH { get; set; }

        [DataMember]
        public decimal? MinAvgDaily { get; set; }

        [DataMember]
        public decimal? MaxAvgDaily { get; set; }

        [DataMember]
        public int? MinAge { get; set; }

        [DataMember]
        public int? MaxAge { get; set; }

        /// <summary>
        /// BirthdayDate and BirthdayMonth are both optional; nothing here stops both being set at
        /// once.
        /// </summary>
        [DataMember]
        public DateTime? BirthdayDate { get; set; }

        [DataMember]
        public int? BirthdayMonth { get; set; }
    }

    [DataContract]
    public class GetPlayersResponse : ResponseBase
    {
        /// <summary>
        /// PlayerNum is a separate int from Players, so it is not derived from the list's count
        /// here.
        /// </summary>
        [DataMember]
        public int PlayerNum { get; set; }

        [DataMember]
        public List<PlayerDetail> Players { get; set; }
    }

    // Contract operations the DataHeader does not call.
    [DataContract]
    public class CheckPlayerRequest
    {
    }

    [DataContract]
    public class GetPointsTranRequest
    {
    }

    /// <summary>
    /// Though empty, it derives from ResponseBase, so Success and Errors still deserialize.
    /// </summary>
    [DataContract]
    public class GetPointsTranResponse : ResponseBase
    {
    }

    [DataContract]
    public class GetGameCelebrationsValueRequest
    {
    }

    [DataContract]
    public class GetGameCelebrationsMachineRequest
    {
    }

    [DataContract]
    public class GetGameCelebrationsResponse : ResponseBase
    {
    }

    [DataContract]
    public class GetMeterMovementRequest
    {
    }

    [DataContract]
    public class GetMeterMovementResponse : ResponseBase
    {
    }

    [DataContract]
    public class GetLocalPointsBalanceResponse : ResponseBase
    {
    }

    [DataContract]
    public class LeisurePointsBalanceRequest
    {
    }

    [DataContract]
    public class LeisurePointsBalanceResponse : ResponseBase
    {
    }
}
