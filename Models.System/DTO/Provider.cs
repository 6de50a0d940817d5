/*
 * Defines the request and result shapes exchanged with player-tracking providers. Most results
 * derive from Base, which starts with Success set to true and carries error text, so a result
 * reads as successful until something sets Success false. Nested objects such as GuestInfo also
 * inherit Base and can report their own status. Requests for play, visits and segmentation are
 * plain classes without that status. ProviderEnquiryHeader bundles the points, visits and balance
 * results, so one enquiry holds three independently flagged answers.
 */
using System;
using System.Collections.Generic;

// What the player-tracking providers return and take.
namespace Models.System.DTO.Provider
{
    public class Base
    {
        /// <summary>
        /// Defaults to true, so an object built without touching Success reports success, and a
        /// failure path has to set it to false explicitly.
        /// </summary>
        public bool Success { get; set; } = true;
        /// <summary>
        /// Not initialised here, so it is null until a provider assigns a list; readers cannot
        /// assume an empty list.
        /// </summary>
        public List<string> Errors { get; set; }
        public string ErrorHint { get; set; }
        public string TechnicalError { get; set; }
        public bool LoadedFromCache { get; set; }
    }

    /// <summary>
    /// Inherits Base, so when it is nested inside GuestPoints, GuestVisits or GuestBalanceDTO it
    /// carries a Success and Errors separate from its container's.
    /// </summary>
    public class GuestInfo : Base
    {
        public string Id { get; set; }
        public string AccountNumber { get; set; }
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string Initials { get; set; }
        public string LastName { get; set; }
        public string Gender { get; set; }
        public string Passport { get; set; }
        public string EmailAddress { get; set; }
        public string ContactTel { get; set; }
        public bool CanCommunicateEmail { get; set; }
        public bool CanCommunicateSMS { get; set; }
        /// <summary>
        /// CardTier is a plain string beside the structured Tier object; they are separate
        /// properties and nothing here keeps them in step.
        /// </summary>
        public string CardTier { get; set; }
        public TierDTO Tier { get; set; }
        public List<string> ActiveCardsList { get; set; }
    }

    /// <summary>
    /// A slimmer player record, and the type listed by SegmentationResultDTO. Unlike GuestInfo it
    /// has no Base status, no Gender, Tier or card list, and it names the account field AcctNo
    /// rather than AccountNumber, so copying between the two must map that name.
    /// </summary>
    public class Player
    {
        public string Id { get; set; }
        public string AcctNo { get; set; }
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string Initials { get; set; }
        public string LastName { get; set; }
        public string Passport { get; set; }
        public string EmailAddress { get; set; }
        public string ContactTel { get; set; }
        public bool CanCommunicateEmail { get; set; }
        public bool CanCommunicateSMS { get; set; }
        public string CardTier { get; set; }
    }

    public class GuestBalanceDTO : Base
    {
        public GuestInfo GuestInfo { get; set; }
        public List<PointsTypeDTO> PointsTypes { get; set; }
    }

    /// <summary>
    /// The totals here are double, while the segmentation filters below take int point bounds, so
    /// comparing the two involves a conversion.
    /// </summary>
    public class GuestPoints : Base
    {
        public GuestInfo GuestInfo { get; set; }
        public List<PointsTypeDTO> PointsTypes { get; set; }
        public double TotalPoints { get; set; }
        public double SlotsPoints { get; set; }
        public double TablesPoints { get; set; }
        public double BonusPoints { get; set; }
        public double AdjustedPoints { get; set; }
    }

    public class GuestVisits : Base
    {
        public GuestInfo GuestInfo { get; set; }
        public int Visits { get; set; }
        public int SlotsVisits { get; set; }
        public int TablesVisits { get; set; }
    }

    public class SpecialDatesDTO : Base
    {
        /// <summary>
        /// Each date is nullable, so a missing date stays null rather than DateTime.MinValue.
        /// </summary>
        public DateTime? BirthDate { get; set; }
        public DateTime? SignupDate { get; set; }
        public DateTime? AniversaryDate { get; set; }
    }

    public class JackpotDTO
    {
        public decimal Amount { get; set; }
        public string Description { get; set; }
        public DateTime HitDate { get; set; }
        public string JPotType { get; set; }
        public string SlotMachine { get; set; }
    }

    /// <summary>
    /// The summary totals sit beside the Jackpots list. Nothing in the class computes them from the
    /// list, so each holds whatever value was filled in.
    /// </summary>
    public class JackpotPayoutDTO : Base
    {
        public decimal CelebrationTotal { get; set; }
        public decimal ProgressiveTotal { get; set; }
        public decimal MysteryTotal { get; set; }
        public decimal JackpotTotal { get; set; }
        public decimal MachineOutMovement { get; set; }
        public List<JackpotDTO> Jackpots { get; set; }
    }

    public class MachineJackpotResponseDTO : Base
    {
        public List<JackpotDTO> Jackpots { get; set; }
    }

    public class RevenueCenterOutletDTO
    {
        public string CMP_RevenueCentre { get; set; }
        public string OutletName { get; set; }
    }

    public class RevenueCentersDTO : Base
    {
        public List<RevenueCenterOutletDTO> Outlets { get; set; }
    }

    /// <summary>
    /// StartDateTime and EndDateTime are non-nullable, so a request left unset carries
    /// DateTime.MinValue for both.
    /// </summary>
    public class PlayRequestDTO
    {
        public string Identifier { get; set; }
        public bool IncludeGuestInfo { get; set; }
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public List<string> AreaList { get; set; }
        public Guid GameIdentifier { get; set; }
    }

    public class VisitRequestDTO
    {
        public string Identifier { get; set; }
        public bool IncludeGuestInfo { get; set; }
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
    }

    /// <summary>
    /// Each filter is a Use flag followed by a nullable Min and Max. The flag and the bounds are
    /// independent, so a bound can be set while its flag is false, and either bound can be null.
    /// </summary>
    public class SegmentationSearchDTO
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool UseVisits { get; set; }
        public int? MinVisits { get; set; }
        public int? MaxVisits { get; set; }
        public bool UsePoints { get; set; }
        public int? MinPoints { get; set; }
        public int? MaxPoints { get; set; }
        public bool UseSlotsPoints { get; set; }
        public int? MinSlotsPoints { get; set; }
        public int? MaxSlotsPoints { get; set; }
        public bool UseTablesPoints { get; set; }
        public int? MinTablesPoints { get; set; }
        public int? MaxTablesPoints { get; set; }
        /// <summary>
        /// The TI, TD and TH bounds, along with the average daily bounds, are decimal, unlike the
        /// int visit, points and age bounds.
        /// </summary>
        public bool UseTI { get; set; }
        public decimal? MinTI { get; set; }
        public decimal? MaxTI { get; set; }
        public bool UseTD { get; set; }
        public decimal? MinTD { get; set; }
        public decimal? MaxTD { get; set; }
        public bool UseTH { get; set; }
        public decimal? MinTH { get; set; }
        public decimal? MaxTH { get; set; }
        /// <summary>
        /// UseADW is paired with MinAvgDaily and MaxAvgDaily, whose names differ from the flag's.
        /// </summary>
        public bool UseADW { get; set; }
        public decimal? MinAvgDaily { get; set; }
        public decimal? MaxAvgDaily { get; set; }
        public bool UseAge { get; set; }
        public int? MinAge { get; set; }
        public int? MaxAge { get; set; }
        public bool UseBirthday { get; set; }
        /// <summary>
        /// BirthdayDate and BirthdayMonth are both nullable and both offered; the class does not
        /// say which one applies when both are set.
        /// </summary>
        public DateTime? BirthdayDate { get; set; }
        public int? BirthdayMonth { get; set; }
    }

    /// <summary>
    /// PlayerNum is an int separate from Players, so it can differ from Players.Count and can still
    /// be read when Players is null.
    /// </summary>
    public class SegmentationResultDTO : Base
    {
        public int PlayerNum { get; set; }
        public List<Player> Players { get; set; }
    }

    /// <summary>
    /// A cut-down form of SegmentationSearchDTO that carries only the dates and the slots-points
    /// filter, with StartDate and EndDate in place of Start and End. The matching result type below
    /// holds only Qualifies and has no Base status.
    /// </summary>
    public class QualifierSegmentationPlayerCheckDTO
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool UseSlotsPoints { get; set; }
        public int? MinSlotsPoints { get; set; }
        public int? MaxSlotsPoints { get; set; }
    }

    public class QualifierSegmentationPlayerCheck_ResultDTO
    {
        public bool Qualifies { get; set; }
    }

    /// <summary>
    /// Plain capability flags, each defaulting to false, so a feature counts as available only once
    /// it is set to true.
    /// </summary>
    public class ProviderFeatureDTO
    {
        public bool CanBalance { get; set; }
        public bool CanFree { get; set; }
        public bool CanPayout { get; set; }
        public bool CanPointsEarn { get; set; }
        public bool CanPurchase { get; set; }
        public bool CanVisitEarn { get; set; }
        public bool CanSegmentQualifiers { get; set; }
    }

    /// <summary>
    /// Each of the three results inherits Base, so one can fail while the others succeed, and any
    /// of them may also be null.
    /// </summary>
    public class ProviderEnquiryHeader
    {
        public GuestPoints Points { get; set; }
        public GuestVisits Visits { get; set; }
        public GuestBalanceDTO Balance { get; set; }
    }
}
