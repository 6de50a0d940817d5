// The service reference's data contracts, with the members the DataHeader uses.
namespace Provider.SolriDor.SolriDorServiceReference
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// These contracts also set no Namespace, so their XML namespace comes from this C# namespace
    /// and differs from the JalleMex one even where class names match.
    /// </summary>
    [DataContract]
    public class ErrorDetail
    {
        [DataMember]
        public string ErrorMessage { get; set; }
    }

    [DataContract]
    public class ResponseBase
    {
        /// <summary>
        /// An omitted Success deserializes as false, so the reply reads as failed.
        /// </summary>
        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public List<ErrorDetail> Errors { get; set; }
    }

    /// <summary>
    /// Same members as the JalleMex PlayerDetail but a separate type, so values must be copied
    /// field by field between them.
    /// </summary>
    [DataContract]
    public class PlayerDetail
    {
        [DataMember]
        public string Id { get; set; }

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

        [DataMember]
        public bool CanCommunicateEmail { get; set; }

        [DataMember]
        public bool CanCommunicateSMS { get; set; }

        [DataMember]
        public string CardTier { get; set; }
    }

    [DataContract]
    public class CardDetail
    {
        /// <summary>
        /// CardNumber is the only member; GetActiveCardsResponse holds a list of these.
        /// </summary>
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
        /// HitDate is a plain DateTime and reads as DateTime.MinValue when omitted.
        /// </summary>
        [DataMember]
        public DateTime HitDate { get; set; }

        [DataMember]
        public string JPotType { get; set; }

        [DataMember]
        public string SlotMachine { get; set; }
    }

    [DataContract]
    public class VisitDetail
    {
        /// <summary>
        /// SlotsPoints is double here, and it is the only member of VisitDetail.
        /// </summary>
        [DataMember]
        public double SlotsPoints { get; set; }
    }

    [DataContract]
    public class GetAccountResponse : ResponseBase
    {
        /// <summary>
        /// The account lookup returns PlayerId, where the JalleMex reply returns AcctNo.
        /// </summary>
        [DataMember]
        public string PlayerId { get; set; }
    }

    [DataContract]
    public class GetPlayerPermissionResponse : ResponseBase
    {
        [DataMember]
        public PlayerDetail Player { get; set; }
    }

    [DataContract]
    public class GetActiveCardsResponse : ResponseBase
    {
        [DataMember]
        public List<CardDetail> Cards { get; set; }
    }

    [DataContract]
    public class GetPointsBalanceResponse : ResponseBase
    {
        /// <summary>
        /// Points are double in these contracts, where the JalleMex contracts use decimal.
        /// </summary>
        [DataMember]
        public double LeisurePoints { get; set; }
    }

    [DataContract]
    public class GetPlayerPlayRequest
    {
        [DataMember]
        public string AcctNo { get; set; }

        /// <summary>
        /// AreaList is a single string, as in the JalleMex request.
        /// </summary>
        [DataMember]
        public string AreaList { get; set; }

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
        public double SlotsPoints { get; set; }

        [DataMember]
        public double TablesPoints { get; set; }

        [DataMember]
        public double BonusPoints { get; set; }

        [DataMember]
        public double AdjustedPoints { get; set; }
    }

    /// <summary>
    /// Named PlayerVisitRequest in the singular, unlike PlayerVisitsRequest in the JalleMex
    /// contracts.
    /// </summary>
    [DataContract]
    public class PlayerVisitRequest
    {
        [DataMember]
        public string AcctNo { get; set; }

        [DataMember]
        public DateTime Start { get; set; }

        /// <summary>
        /// End, like Start, is a plain DateTime; nothing here checks that End follows Start.
        /// </summary>
        [DataMember]
        public DateTime End { get; set; }
    }

    [DataContract]
    public class PlayerVisitsResponse : ResponseBase
    {
        /// <summary>
        /// Visit counts are int, while point figures in these contracts are double.
        /// </summary>
        [DataMember]
        public int Visits { get; set; }

        [DataMember]
        public int SlotsVisits { get; set; }

        [DataMember]
        public int TablesVisits { get; set; }
    }

    /// <summary>
    /// Carries visit figures as a nested VisitDetail, while PlayerVisitsResponse carries visit
    /// counts directly.
    /// </summary>
    [DataContract]
    public class GetPlayerVisitResponse : ResponseBase
    {
        [DataMember]
        public VisitDetail Detail { get; set; }
    }

    [DataContract]
    public class PlayerSpecialDatesResponse : ResponseBase
    {
        /// <summary>
        /// Nullable dates stay null when the service sends none.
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

        [DataMember]
        public int NumberOfLines { get; set; }
    }

    [DataContract]
    public class GetJackpotPayoutResponse : ResponseBase
    {
        /// <summary>
        /// Jackpot totals keep decimal amounts, the same as in the JalleMex contracts.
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

        /// <summary>
        /// Jackpots is null when omitted, independent of the totals above.
        /// </summary>
        [DataMember]
        public List<JackpotDetail> Jackpots { get; set; }
    }
}
