/*
 * Plain data classes shaped like the stored entities, carrying foreign keys as int IDs (nullable
 * where a link is optional) and child rows as lists of other DTOs. A promotion forms one tree:
 * PromotionDTO holds items, and each item holds its periods, prizes, participants, filters, areas,
 * criteria headers and game configs. Several headers hold their own detail lists. No class has
 * behaviour, and list properties stay null rather than empty unless something fills them.
 */
using System;
using System.Collections.Generic;
using Models.System.Enumerations;

// Copies of the entities, member for member by name, for AutoMapper (DataMapping.MapData).
namespace Models.System.DTO
{
    public class SiteDTO
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public ProviderType ProviderType { get; set; }
        public string ProviderAddress { get; set; }
        public string SecondaryProviderAddress { get; set; }
        /// <summary>
        /// The DTO stores two address strings and an ActiveProviderAddress value; nothing here
        /// picks one address from them.
        /// </summary>
        public ActiveProviderAddress ActiveProviderAddress { get; set; }
    }

    public class AreaDTO
    {
        public int ID { get; set; }
        public string Code { get; set; }
    }

    public class TierDTO
    {
        public int ID { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }

    public class PointsTypeDTO
    {
        public int ID { get; set; }
        public Guid UID { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public bool CanDeduct { get; set; }
        public double Value { get; set; }
    }

    public class SpecialDayDTO
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int Day { get; set; }
        public int Month { get; set; }
    }

    /// <summary>
    /// ExpiryDate is non-nullable, so an unset value is DateTime.MinValue, while
    /// LastUpdatedDateTime stays null until set.
    /// </summary>
    public class GroupDTO
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public bool DynamicGroup { get; set; }
        public string SearchCriteria { get; set; }
        public DateTime ExpiryDate { get; set; }
        public DateTime? LastUpdatedDateTime { get; set; }
        /// <summary>
        /// Null, not empty, when nothing populated it, so readers must check before iterating.
        /// </summary>
        public List<GroupMemberDTO> GroupMembers { get; set; }
    }

    public class GroupMemberDTO
    {
        public int ID { get; set; }
        public Guid UID { get; set; }
        /// <summary>
        /// Repeats the owning group's ID; nothing here keeps it equal to the GroupDTO that contains
        /// this member.
        /// </summary>
        public int GroupID { get; set; }
        public string AccountNumber { get; set; }
    }

    /// <summary>
    /// This class and the member-less classes after it, down to PickABoxPrizeDTO, have no
    /// properties, so an instance mapped into any of them carries no data.
    /// </summary>
    public class GroupAuditDTO
    {
    }

    public class KioskDTO
    {
    }

    public class KioskGroupDTO
    {
    }

    public class KioskGroupTierDTO
    {
    }

    public class KioskMoreItemDTO
    {
    }

    public class PlaylistDTO
    {
    }

    public class PlaylistItemDTO
    {
    }

    public class KioskAssignedPlaylistDTO
    {
    }

    public class KIoskGroupAssingedPlaylistDTO
    {
    }

    public class PromotionItemMediaDTO
    {
    }

    public class StageGameDTO
    {
    }

    public class StageGamePeriodDTO
    {
    }

    public class StageGamePrizeDTO
    {
    }

    public class ElectronicDrawGroupDTO
    {
    }

    public class ElectronicDrawPrizeDTO
    {
    }

    public class ManualDrawGroupDTO
    {
    }

    public class ManualDrawPrizeDTO
    {
    }

    public class DiceAPrizeConfigDTO
    {
    }

    public class DiceAPrizePrizeDTO
    {
    }

    public class DragonPickConfigDTO
    {
    }

    public class DragonPickPrizeDTO
    {
    }

    public class PickABoxConfigDTO
    {
    }

    public class PickABoxPrizeDTO
    {
    }

    /// <summary>
    /// Holds only its own ID and the KioskGroupID it links to.
    /// </summary>
    public class KioskGroupLinkDTO
    {
        public int ID { get; set; }
        public int KioskGroupID { get; set; }
    }

    public class KioskGroupSettingsDTO
    {
        public int ID { get; set; }
        public int KioskGroupID { get; set; }
        /// <summary>
        /// Both type properties are nullable and independent, so a settings row may name a
        /// promotion item type, a standalone type, both or neither. Show defaults to false.
        /// </summary>
        public PromotionItemType? GameType { get; set; }
        public StandaloneItemType? StandAloneType { get; set; }
        public bool Show { get; set; }
    }

    public class GameDTO
    {
        public int ID { get; set; }
        public PromotionItemType Type { get; set; }
    }

    /// <summary>
    /// Root of the promotion tree. Authorised and Complete default to false, and the user ID
    /// strings stay null until set.
    /// </summary>
    public class PromotionDTO
    {
        public int ID { get; set; }
        public Guid UID { get; set; }
        public string Name { get; set; }
        public string PromotionRules { get; set; }
        public PromotionStatus PromotionStatus { get; set; }
        public string CreatedByUserID { get; set; }
        public string LastUpdatedByUserID { get; set; }
        public bool Authorised { get; set; }
        public string AuthorisedByUserID { get; set; }
        public DateTime? LastUpdatedDateTime { get; set; }
        public bool Complete { get; set; }
        public List<PromotionItemDTO> PromotionItems { get; set; }
    }

    public class PromotionItemDTO
    {
        public int ID { get; set; }
        public int PromotionID { get; set; }
        public PromotionItemType Type { get; set; }
        public PromotionItemStatus Status { get; set; }
        public bool Complete { get; set; }
        /// <summary>
        /// GameID and Game are separate properties, so nothing keeps the ID in step with the
        /// attached GameDTO.
        /// </summary>
        public int? GameID { get; set; }
        public GameDTO Game { get; set; }
        /// <summary>
        /// Each list holds one kind of child row linked back by PromotionItemID; any list can be
        /// null when not loaded.
        /// </summary>
        public List<PromotionItemDetailDTO> PromotionItemDetails { get; set; }
        public List<PromotionItemPeriodDTO> PromotionItemPeriods { get; set; }
        public List<PromotionItemPrizesDTO> PromotionItemPrizes { get; set; }
        public List<PromotionItemParticipantDTO> PromotionItemParticipants { get; set; }
        public List<PromotionItemSpecialFilterDTO> PromotionItemSpecialFilters { get; set; }
        public List<PromotionItemAreaDTO> PromotionItemAreas { get; set; }
        public List<PointsCriteriaHeaderDTO> PointsCriteriaHeaders { get; set; }
        public List<VisitsCriteriaHeaderDTO> VisitsCriteriaHeaders { get; set; }
        public List<PurchaseCriteriaHeaderDTO> PurchaseCriteriaHeaders { get; set; }
        public List<FreeCriteriaHeaderDTO> FreeCriteriaHeaders { get; set; }
        public List<PointsBonusCriteriaHeaderDTO> PointsBonusCriteriaHeaders { get; set; }
        public List<ScheduledBonusCriteriaHeaderDTO> ScheduledBonusCriteriaHeaders { get; set; }
        public List<ContributingBonusCriteriaHeaderDTO> ContributingBonusCriteriaHeaders { get; set; }
        public List<VoucherConfigDTO> VoucherConfigs { get; set; }
        public List<ElectronicDrawConfigDTO> ElectronicDrawConfigs { get; set; }
        public List<ManualDrawConfigDTO> ManualDrawConfigs { get; set; }
        public List<IncentivisorConfigDTO> IncentivisorConfigs { get; set; }
    }

    /// <summary>
    /// The five Use flags are independent booleans, named after the criteria families whose headers
    /// hang off PromotionItemDTO.
    /// </summary>
    public class PromotionItemDetailDTO
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public string Name { get; set; }
        public bool UseFree { get; set; }
        public bool UsePoints { get; set; }
        public bool UseVisits { get; set; }
        public bool UsePurchase { get; set; }
        public bool UseBonus { get; set; }
    }

    public class PromotionItemPeriodDTO
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        /// <summary>
        /// Start/End and EarnStart/EarnEnd are two separate windows with no ordering check between
        /// them.
        /// </summary>
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public DateTime EarnStartDateTime { get; set; }
        public DateTime EarnEndDateTime { get; set; }
        public DateTime? EventDateTime { get; set; }
        /// <summary>
        /// Expires and ExpiryDateTime are independent, so a date can be present while Expires is
        /// false; the class does not reconcile them.
        /// </summary>
        public bool Expires { get; set; }
        public DateTime? ExpiryDateTime { get; set; }
    }

    public class PromotionItemPrizesDTO
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Null Stock is distinct from a stock of 0.
        /// </summary>
        public int? Stock { get; set; }
        public decimal Cost { get; set; }
    }

    public class PromotionItemParticipantDTO
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        /// <summary>
        /// GroupID and TierID are each optional, so a row can name either, both or neither.
        /// </summary>
        public int? GroupID { get; set; }
        public int? TierID { get; set; }
        /// <summary>
        /// Limited and Limit form a flag-plus-value pair, and Limit can still be null while Limited
        /// is true.
        /// </summary>
        public bool Limited { get; set; }
        public int? Limit { get; set; }
    }

    public class PromotionItemSpecialFilterDTO
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        /// <summary>
        /// Each Use flag sits beside the values it gates; unused values keep their defaults of 0,
        /// false or null. AgeStart and AgeEnd are plain ints with no check that start is at most
        /// end.
        /// </summary>
        public bool UseBirthday { get; set; }
        public SpecialDayType BirthDayType { get; set; }
        public bool UseAge { get; set; }
        public int AgeStart { get; set; }
        public int AgeEnd { get; set; }
        public bool UseGender { get; set; }
        public bool Male { get; set; }
        public bool Female { get; set; }
        public bool UseAniversary { get; set; }
        public SpecialDayType AniversaryDayType { get; set; }
        public bool useSignup { get; set; }
        public DateTime? SignupStartDate { get; set; }
        public DateTime? SignupEndDate { get; set; }
    }

    public class PromotionItemAreaDTO
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public int AreaID { get; set; }
    }

    /// <summary>
    /// Ties a PromotionItemID and a PointsTypeID to a list of details, each of which points back
    /// through PointsCriteriaHeaderID.
    /// </summary>
    public class PointsCriteriaHeaderDTO
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public int PointsTypeID { get; set; }
        public List<PointsCriteriaDetailDTO> PointsCriteriaDetails { get; set; }
    }

    public class PointsCriteriaDetailDTO
    {
        public int ID { get; set; }
        public int PointsCriteriaHeaderID { get; set; }
        /// <summary>
        /// Tier, group and prize links are each optional on a detail row.
        /// </summary>
        public int? TierID { get; set; }
        public int? GroupID { get; set; }
        public int? PromotionItemPrizeID { get; set; }
        public int PointsRequired { get; set; }
        public int EntryCount { get; set; }
        /// <summary>
        /// UseBase, BasePointsRequired and SubtractBasePoints are stored values only; this class
        /// computes nothing from them.
        /// </summary>
        public bool UseBase { get; set; }
        public int BasePointsRequired { get; set; }
        public bool SubtractBasePoints { get; set; }
    }

    /// <summary>
    /// Same header/detail pattern as points criteria, minus the points type.
    /// </summary>
    public class VisitsCriteriaHeaderDTO
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public List<VisitsCriteriaDetailDTO> VisitsCriteriaDetails { get; set; }
    }

    public class VisitsCriteriaDetailDTO
    {
        public int ID { get; set; }
        public int VisitsCriteriaHeaderID { get; set; }
        public int? TierID { get; set; }
        public int? GroupID { get; set; }
        public int? PromotionItemPrizeID { get; set; }
        /// <summary>
        /// VisitsRequired and EntryCount are plain ints with no lower bound here, so zero or
        /// negative values pass through.
        /// </summary>
        public int VisitsRequired { get; set; }
        public int EntryCount { get; set; }
    }

    /// <summary>
    /// Like PointsCriteriaHeaderDTO, this header carries a PointsTypeID for its details.
    /// </summary>
    public class PurchaseCriteriaHeaderDTO
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public int PointsTypeID { get; set; }
        public List<PurchaseCriteriaDetailDTO> PurchaseCriteriaDetails { get; set; }
    }

    public class PurchaseCriteriaDetailDTO
    {
        public int ID { get; set; }
        public int PurchaseCriteriaHeaderID { get; set; }
        public int? TierID { get; set; }
        public int? GroupID { get; set; }
        public int? PromotionItemPrizeID { get; set; }
        /// <summary>
        /// PointsCost is a whole-number int, unlike the decimal Cost used on prizes and vouchers.
        /// </summary>
        public int PointsCost { get; set; }
    }

    public class FreeCriteriaHeaderDTO
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public List<FreeCriteriaDetailDTO> FreeCriteriaDetails { get; set; }
    }

    /// <summary>
    /// FreeCriteriaDetailDTO carries no prize link, unlike the points, visits and purchase detail
    /// rows.
    /// </summary>
    public class FreeCriteriaDetailDTO
    {
        public int ID { get; set; }
        public int FreeCriteriaHeaderID { get; set; }
        public int? TierID { get; set; }
        public int? GroupID { get; set; }
        public int FreeCount { get; set; }
    }

    public class PointsBonusCriteriaHeaderDTO
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public int PointsTypeID { get; set; }
        public List<PointsBonusCriteriaDetailDTO> PointsBonusCriteriaDetails { get; set; }
    }

    /// <summary>
    /// The shape is the same as the points criteria detail without the prize link or the
    /// base-points fields.
    /// </summary>
    public class PointsBonusCriteriaDetailDTO
    {
        public int ID { get; set; }
        public int PointsBonusCriteriaHeaderID { get; set; }
        public int? TierID { get; set; }
        public int? GroupID { get; set; }
        public int PointsRequired { get; set; }
        public int EntryCount { get; set; }
    }

    public class ScheduledBonusCriteriaHeaderDTO
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public List<ScheduledBonusCriteriaDetailDTO> ScheduledBonusCriteriaDetails { get; set; }
    }

    public class ScheduledBonusCriteriaDetailDTO
    {
        public int ID { get; set; }
        public int ScheduledBonusCriteriaHeaderID { get; set; }
        public bool Monday { get; set; }
        public bool Tuesday { get; set; }
        public bool Wednesday { get; set; }
        public bool Thursday { get; set; }
        public bool Friday { get; set; }
        public bool Saturday { get; set; }
        public bool Sunday { get; set; }
        /// <summary>
        /// StartTime and EndTime are full DateTime values, not TimeSpans, so they carry a date part
        /// too. Nothing here ties them to the seven day flags.
        /// </summary>
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public int EntryCount { get; set; }
    }

    public class ContributingBonusCriteriaHeaderDTO
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        /// <summary>
        /// Names a second promotion item besides this row's own PromotionItemID.
        /// ContributingEntryType is nullable while ContributingCriteriaType is not.
        /// </summary>
        public int ContributeToPromotionItemID { get; set; }
        public ContributingCriteriaType ContributingCriteriaType { get; set; }
        public ContributingEntryType? ContributingEntryType { get; set; }
        public int EntryCount { get; set; }
    }

    public class VoucherConfigDTO
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        /// <summary>
        /// Limited with a nullable LimitedTo follows the same pattern as ElectronicDrawConfigDTO
        /// and ManualDrawConfigDTO.
        /// </summary>
        public bool Limited { get; set; }
        public int? LimitedTo { get; set; }
        public decimal Cost { get; set; }
    }

    public class ElectronicDrawConfigDTO
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public bool Limited { get; set; }
        public int? LimitedTo { get; set; }
    }

    public class ManualDrawConfigDTO
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public bool Limited { get; set; }
        public int? LimitedTo { get; set; }
    }

    public class IncentivisorConfigDTO
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public List<IncentivisorPrizeDTO> IncentivisorPrizes { get; set; }
    }

    public class IncentivisorPrizeDTO
    {
        public int ID { get; set; }
        public int IncentivisorConfigID { get; set; }
        public int PromotionItemPrizeID { get; set; }
        /// <summary>
        /// Position is a plain int with no range or uniqueness check across prizes of one config.
        /// </summary>
        public int Position { get; set; }
        public bool Disabled { get; set; }
        /// <summary>
        /// Uses the engine's PrizeDetailDTO; it is the only type in this namespace taken from
        /// Models.System.DTO.Engine.
        /// </summary>
        public List<Engine.PrizeDetailDTO> PrizeDetails { get; set; }
    }

    public class VoucherTicketDTO
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public int EntryDetailTxID { get; set; }
        /// <summary>
        /// The plain and friendly number strings are stored separately, and neither is derived from
        /// the other here.
        /// </summary>
        public string VoucherNumber { get; set; }
        public string VoucherNumberFriendly { get; set; }
        /// <summary>
        /// Redeemed and Cancelled are independent flags, so both can be true at once; the same
        /// holds on the incentivisor and pick-a-box tickets below.
        /// </summary>
        public bool Redeemed { get; set; }
        public bool Cancelled { get; set; }
    }

    public class IncentivisorTicketDTO
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public int PromotionItemPrizeID { get; set; }
        public int EntryDetailTxID { get; set; }
        public string IncentivisorNumber { get; set; }
        public string IncentivisorNumberFriendly { get; set; }
        public bool Redeemed { get; set; }
        public bool Cancelled { get; set; }
    }

    public class PickABoxTicketDTO
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public int EntryDetailTxID { get; set; }
        public string PickABoxNumber { get; set; }
        public string PickABoxNumberFriendly { get; set; }
        public bool Redeemed { get; set; }
        public bool Cancelled { get; set; }
    }

    public class EntryInjectionDTO
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public string AccountNumber { get; set; }
        /// <summary>
        /// A plain int, so nothing here rejects a zero or negative amount.
        /// </summary>
        public int Amount { get; set; }
        public bool Cancelled { get; set; }
    }
}
