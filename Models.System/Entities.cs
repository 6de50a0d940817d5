/*
 * Maps the promotion system's SQL Server tables for Entity Framework 6. A Promotion has many
 * PromotionItems. Each PromotionItem has many periods, prizes, participants, filters, areas,
 * criteria headers of several kinds and prize configurations, and the criteria headers in turn
 * have detail rows. Entries are recorded as EntryHeaderTx and EntryDetailTx rows, and ticket rows
 * refer back by EntryDetailTxID, while Bonus_PaymentTx and ServiceTiming hold payments and
 * timings. EF6 stores enum-typed properties as their integer values, so renumbering an enum
 * changes what existing rows mean.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Models.System.Enumerations;
using Models.System.Enumerations.Payments;

// EF6 entities (SQL Server); key is ID by convention. Table names follow the raw SQL.
namespace Models.System
{
    /// <summary>
    /// ActiveProviderAddress is stored alongside both address strings; the entity itself does not
    /// choose between them.
    /// </summary>
    [Table("Site")]
    public class Site
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public ProviderType ProviderType { get; set; }
        public string ProviderAddress { get; set; }
        public string SecondaryProviderAddress { get; set; }
        public ActiveProviderAddress ActiveProviderAddress { get; set; }
    }

    [Table("Area")]
    public class Area
    {
        public int ID { get; set; }
        public string Code { get; set; }
    }

    [Table("Feature")]
    public class Feature
    {
        public int ID { get; set; }
        public string Name { get; set; }
    }

    [Table("Tier")]
    public class Tier
    {
        public int ID { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// UID gives each points type a Guid alongside the int ID key. Criteria headers refer to points
    /// types by the int PointsTypeID, while EntryDetailTx keeps a PointsTypeCode string instead.
    /// </summary>
    [Table("PointsType")]
    public class PointsType
    {
        public int ID { get; set; }
        public Guid UID { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public bool CanDeduct { get; set; }
    }

    /// <summary>
    /// Only the day and month are stored, with no year. Both are plain ints, so nothing here
    /// rejects a combination such as day 31 of month 2.
    /// </summary>
    [Table("SpecialDay")]
    public class SpecialDay
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int Day { get; set; }
        public int Month { get; set; }
    }

    /// <summary>
    /// Group is a reserved word in T-SQL, so raw SQL against this table has to bracket it as
    /// [Group].
    /// </summary>
    [Table("Group")]
    public class Group
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public bool DynamicGroup { get; set; }
        public string SearchCriteria { get; set; }
        public DateTime ExpiryDate { get; set; }
        public DateTime? LastUpdatedDateTime { get; set; }
        /// <summary>
        /// Virtual, so EF6 can lazy-load it through a proxy. Its rows are matched through
        /// GroupMember.GroupID under EF's naming convention, which pairs a principal's type name
        /// with its key.
        /// </summary>
        public virtual List<GroupMember> GroupMembers { get; set; }
    }

    [Table("GroupMember")]
    public class GroupMember
    {
        public int ID { get; set; }
        public Guid UID { get; set; }
        /// <summary>
        /// GroupID links the member to Group.GroupMembers. AccountNumber is a string, matching the
        /// account fields of the provider DTOs rather than an int key.
        /// </summary>
        public int GroupID { get; set; }
        public string AccountNumber { get; set; }
    }

    public class GroupAudit
    {
    }

    public class Kiosk
    {
    }

    public class KioskGroup
    {
    }

    [Table("KioskGroupLink")]
    public class KioskGroupLink
    {
        public int ID { get; set; }
        public int KioskGroupID { get; set; }
    }

    public class KioskGroupTier
    {
    }

    /// <summary>
    /// GameType and StandAloneType are both nullable, so a settings row can set one, both or
    /// neither.
    /// </summary>
    [Table("KioskGroupSettings")]
    public class KioskGroupSettings
    {
        public int ID { get; set; }
        public int KioskGroupID { get; set; }
        public PromotionItemType? GameType { get; set; }
        public StandaloneItemType? StandAloneType { get; set; }
        public bool Show { get; set; }
    }

    public class KioskMoreItem
    {
    }

    public class Playlist
    {
    }

    public class PlayListItem
    {
    }

    public class KioskAssignedPlaylist
    {
    }

    public class KioskGroupAssignedPlaylist
    {
    }

    /// <summary>
    /// The class is named Game but the table is Games, so raw SQL has to use the plural name.
    /// </summary>
    [Table("Games")]
    public class Game
    {
        public int ID { get; set; }
        public PromotionItemType Type { get; set; }
    }

    [Table("Promotion")]
    public class Promotion
    {
        public int ID { get; set; }
        public Guid UID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The rules are held in a single string column; any structure inside that string is not
        /// modelled here.
        /// </summary>
        public string PromotionRules { get; set; }
        public PromotionStatus PromotionStatus { get; set; }
        public string CreatedByUserID { get; set; }
        public string LastUpdatedByUserID { get; set; }
        public bool Authorised { get; set; }
        public string AuthorisedByUserID { get; set; }
        public DateTime? LastUpdatedDateTime { get; set; }
        public bool Complete { get; set; }
        /// <summary>
        /// Filled through PromotionItem.PromotionID by EF's naming convention, and loaded lazily
        /// because the property is virtual.
        /// </summary>
        public virtual List<PromotionItem> PromotionItems { get; set; }
    }

    [Table("PromotionItem")]
    public class PromotionItem
    {
        public int ID { get; set; }
        public int PromotionID { get; set; }
        public PromotionItemType Type { get; set; }
        public PromotionItemStatus Status { get; set; }
        public bool Complete { get; set; }
        /// <summary>
        /// GameID is nullable and pairs with the Game navigation below by EF's naming convention,
        /// so an item may have no game, and Game is then null.
        /// </summary>
        public int? GameID { get; set; }
        public virtual Game Game { get; set; }
        /// <summary>
        /// Each collection from here on is matched to its child rows through that child's
        /// PromotionItemID column. Being virtual, each one loads on first access unless it is
        /// included in the query, so touching them in a loop over many items issues a query per
        /// collection per item.
        /// </summary>
        public virtual List<PromotionItemDetail> PromotionItemDetails { get; set; }
        public virtual List<PromotionItemPeriod> PromotionItemPeriods { get; set; }
        public virtual List<PromotionItemPrize> PromotionItemPrizes { get; set; }
        public virtual List<PromotionItemParticipant> PromotionItemParticipants { get; set; }
        public virtual List<PromotionItemSpecialFilter> PromotionItemSpecialFilters { get; set; }
        public virtual List<PromotionItemArea> PromotionItemAreas { get; set; }
        public virtual List<PointsCriteriaHeader> PointsCriteriaHeaders { get; set; }
        public virtual List<VisitsCriteriaHeader> VisitsCriteriaHeaders { get; set; }
        public virtual List<PurchaseCriteriaHeader> PurchaseCriteriaHeaders { get; set; }
        public virtual List<FreeCriteriaHeader> FreeCriteriaHeaders { get; set; }
        public virtual List<PointsBonusCriteriaHeader> PointsBonusCriteriaHeaders { get; set; }
        public virtual List<ScheduledBonusCriteriaHeader> ScheduledBonusCriteriaHeaders { get; set; }
        public virtual List<ContributingBonusCriteriaHeader> ContributingBonusCriteriaHeaders { get; set; }
        public virtual List<SpecialDayBonusCriteriaHeader> SpecialDayBonusCriteriaHeaders { get; set; }
        public virtual List<VoucherConfig> VoucherConfigs { get; set; }
        public virtual List<ElectronicDrawConfig> ElectronicDrawConfigs { get; set; }
        public virtual List<ManualDrawConfig> ManualDrawConfigs { get; set; }
        public virtual List<IncentivisorConfig> IncentivisorConfigs { get; set; }
    }

    [Table("PromotionItemDetail")]
    public class PromotionItemDetail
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

    [Table("PromotionItemPeriod")]
    public class PromotionItemPeriod
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        /// <summary>
        /// The period holds two ranges, StartDateTime to EndDateTime and EarnStartDateTime to
        /// EarnEndDateTime, and all four are required. Nothing here orders the two ranges against
        /// each other.
        /// </summary>
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public DateTime EarnStartDateTime { get; set; }
        public DateTime EarnEndDateTime { get; set; }
        public DateTime? EventDateTime { get; set; }
        /// <summary>
        /// Expires and ExpiryDateTime are separate columns; the class does not require a date when
        /// Expires is true.
        /// </summary>
        public bool Expires { get; set; }
        public DateTime? ExpiryDateTime { get; set; }
    }

    [Table("PromotionItemPrize")]
    public class PromotionItemPrize
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Stock is nullable, so null and 0 are different stored values.
        /// </summary>
        public int? Stock { get; set; }
        public decimal Cost { get; set; }
    }

    public class PromotionItemMedia
    {
    }

    [Table("PromotionItemParticipant")]
    public class PromotionItemParticipant
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        /// <summary>
        /// GroupID, TierID and Limit are all nullable. Limited is a separate flag, so Limit can be
        /// null while Limited is true.
        /// </summary>
        public int? GroupID { get; set; }
        public int? TierID { get; set; }
        public bool Limited { get; set; }
        public int? Limit { get; set; }
    }

    [Table("PromotionItemSpecialFilter")]
    public class PromotionItemSpecialFilter
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public bool UseBirthday { get; set; }
        /// <summary>
        /// Birthday and anniversary filters each use a Use flag plus a SpecialDayType. Age uses
        /// AgeStart and AgeEnd as plain ints. Gender uses two independent flags, so Male and Female
        /// can both be true.
        /// </summary>
        public SpecialDayType BirthDayType { get; set; }
        public bool UseAge { get; set; }
        public int AgeStart { get; set; }
        public int AgeEnd { get; set; }
        public bool UseGender { get; set; }
        public bool Male { get; set; }
        public bool Female { get; set; }
        public bool UseAniversary { get; set; }
        public SpecialDayType AniversaryDayType { get; set; }
        /// <summary>
        /// Unlike the other flags, useSignup starts with a lower-case letter, and EF6 maps it to a
        /// column with that exact name.
        /// </summary>
        public bool useSignup { get; set; }
        public DateTime? SignupStartDate { get; set; }
        public DateTime? SignupEndDate { get; set; }
    }

    [Table("PromotionItemArea")]
    public class PromotionItemArea
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public int AreaID { get; set; }
    }

    [Table("PointsCriteriaHeader")]
    public class PointsCriteriaHeader
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public int PointsTypeID { get; set; }
        /// <summary>
        /// Details attach through PointsCriteriaDetail.PointsCriteriaHeaderID by EF's naming
        /// convention; the same pattern joins each of the other header types to its details below.
        /// </summary>
        public virtual List<PointsCriteriaDetail> PointsCriteriaDetails { get; set; }
    }

    [Table("PointsCriteriaDetail")]
    public class PointsCriteriaDetail
    {
        public int ID { get; set; }
        public int PointsCriteriaHeaderID { get; set; }
        /// <summary>
        /// TierID, GroupID and PromotionItemPrizeID are nullable ints with no navigation
        /// properties, so EF maps no relationships for them, and joins on them are done by value.
        /// </summary>
        public int? TierID { get; set; }
        public int? GroupID { get; set; }
        public int? PromotionItemPrizeID { get; set; }
        public int PointsRequired { get; set; }
        public int EntryCount { get; set; }
        /// <summary>
        /// UseBase, BasePointsRequired and SubtractBasePoints are stored independently of
        /// PointsRequired and of each other.
        /// </summary>
        public bool UseBase { get; set; }
        public int BasePointsRequired { get; set; }
        public bool SubtractBasePoints { get; set; }
    }

    [Table("VisitsCriteriaHeader")]
    public class VisitsCriteriaHeader
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public virtual List<VisitsCriteriaDetail> VisitsCriteriaDetails { get; set; }
    }

    [Table("VisitsCriteriaDetail")]
    public class VisitsCriteriaDetail
    {
        public int ID { get; set; }
        public int VisitsCriteriaHeaderID { get; set; }
        public int? TierID { get; set; }
        public int? GroupID { get; set; }
        public int? PromotionItemPrizeID { get; set; }
        public int VisitsRequired { get; set; }
        public int EntryCount { get; set; }
    }

    [Table("PurchaseCriteriaHeader")]
    public class PurchaseCriteriaHeader
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public int PointsTypeID { get; set; }
        public virtual List<PurchaseCriteriaDetail> PurchaseCriteriaDetails { get; set; }
    }

    [Table("PurchaseCriteriaDetail")]
    public class PurchaseCriteriaDetail
    {
        public int ID { get; set; }
        public int PurchaseCriteriaHeaderID { get; set; }
        public int? TierID { get; set; }
        public int? GroupID { get; set; }
        public int? PromotionItemPrizeID { get; set; }
        /// <summary>
        /// PointsCost is the only requirement column here; unlike the points and visits details,
        /// this detail has no EntryCount.
        /// </summary>
        public int PointsCost { get; set; }
    }

    [Table("FreeCriteriaHeader")]
    public class FreeCriteriaHeader
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public virtual List<FreeCriteriaDetail> FreeCriteriaDetails { get; set; }
    }

    [Table("FreeCriteriaDetail")]
    public class FreeCriteriaDetail
    {
        public int ID { get; set; }
        public int FreeCriteriaHeaderID { get; set; }
        public int? TierID { get; set; }
        public int? GroupID { get; set; }
        public int FreeCount { get; set; }
    }

    [Table("PointsBonusCriteriaHeader")]
    public class PointsBonusCriteriaHeader
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public int PointsTypeID { get; set; }
        public virtual List<PointsBonusCriteriaDetail> PointsBonusCriteriaDetails { get; set; }
    }

    [Table("PointsBonusCriteriaDetail")]
    public class PointsBonusCriteriaDetail
    {
        public int ID { get; set; }
        public int PointsBonusCriteriaHeaderID { get; set; }
        public int? TierID { get; set; }
        public int? GroupID { get; set; }
        public int PointsRequired { get; set; }
        public int EntryCount { get; set; }
    }

    [Table("ScheduledBonusCriteriaHeader")]
    public class ScheduledBonusCriteriaHeader
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public virtual List<ScheduledBonusCriteriaDetail> ScheduledBonusCriteriaDetails { get; set; }
    }

    [Table("ScheduledBonusCriteriaDetail")]
    public class ScheduledBonusCriteriaDetail
    {
        public int ID { get; set; }
        public int ScheduledBonusCriteriaHeaderID { get; set; }
        /// <summary>
        /// Each weekday is its own flag, so any mix of days can be set, including none.
        /// </summary>
        public bool Monday { get; set; }
        public bool Tuesday { get; set; }
        public bool Wednesday { get; set; }
        public bool Thursday { get; set; }
        public bool Friday { get; set; }
        public bool Saturday { get; set; }
        public bool Sunday { get; set; }
        /// <summary>
        /// StartTime and EndTime are full DateTime values; the class has no separate time-of-day
        /// type.
        /// </summary>
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public int EntryCount { get; set; }
    }

    [Table("ContributingBonusCriteriaHeader")]
    public class ContributingBonusCriteriaHeader
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        /// <summary>
        /// The header refers to two promotion items. PromotionItemID ties it to
        /// PromotionItem.ContributingBonusCriteriaHeaders, while ContributeToPromotionItemID is a
        /// plain int with no navigation, so EF maps no relationship for it.
        /// </summary>
        public int ContributeToPromotionItemID { get; set; }
        public ContributingCriteriaType ContributingCriteriaType { get; set; }
        /// <summary>
        /// ContributingEntryType is nullable, while ContributingCriteriaType is required.
        /// </summary>
        public ContributingEntryType? ContributingEntryType { get; set; }
        public int EntryCount { get; set; }
    }

    [Table("SpecialDayBonusCriteriaHeader")]
    public class SpecialDayBonusCriteriaHeader
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        /// <summary>
        /// SpecialDayID is a plain int matched by value to SpecialDay.ID.
        /// </summary>
        public int SpecialDayID { get; set; }
        public int EntryCount { get; set; }
    }

    public class StageGame
    {
    }

    public class StageGamePeriod
    {
    }

    public class StageGamePrize
    {
    }

    [Table("VoucherConfig")]
    public class VoucherConfig
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        /// <summary>
        /// The voucher, electronic draw and manual draw configs all repeat Limited and LimitedTo.
        /// LimitedTo is nullable, so a row can be Limited with no count.
        /// </summary>
        public bool Limited { get; set; }
        public int? LimitedTo { get; set; }
        public decimal Cost { get; set; }
    }

    [Table("ElectronicDrawConfig")]
    public class ElectronicDrawConfig
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public bool Limited { get; set; }
        public int? LimitedTo { get; set; }
    }

    public class ElectronicDrawGroup
    {
    }

    public class ElectronicDrawPrize
    {
    }

    [Table("ManualDrawConfig")]
    public class ManualDrawConfig
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public bool Limited { get; set; }
        public int? LimitedTo { get; set; }
    }

    public class ManualDrawGroup
    {
    }

    public class ManualDrawPrize
    {
    }

    public class DiceAPrizeConfig
    {
    }

    public class DiceAPrizePrize
    {
    }

    public class DragonPickConfig
    {
    }

    public class DragonPickPrize
    {
    }

    [Table("IncentivisorConfig")]
    public class IncentivisorConfig
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        /// <summary>
        /// Prizes attach through IncentivisorPrize.IncentivisorConfigID.
        /// </summary>
        public virtual List<IncentivisorPrize> IncentivisorPrizes { get; set; }
    }

    [Table("IncentivisorPrize")]
    public class IncentivisorPrize
    {
        public int ID { get; set; }
        public int IncentivisorConfigID { get; set; }
        /// <summary>
        /// PromotionItemPrizeID refers to a PromotionItemPrize row by value, and Position and
        /// Disabled are stored for each prize.
        /// </summary>
        public int PromotionItemPrizeID { get; set; }
        public int Position { get; set; }
        public bool Disabled { get; set; }
    }

    public class PickABoxConfig
    {
    }

    public class PickABoxPrize
    {
    }

    /// <summary>
    /// Ticket rows of this shape carry both a PromotionItemID and the EntryDetailTxID they belong
    /// to, plus a stored number and a separate friendly form. Redeemed and Cancelled are
    /// independent flags.
    /// </summary>
    [Table("VoucherTicket")]
    public class VoucherTicket
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public int EntryDetailTxID { get; set; }
        public string VoucherNumber { get; set; }
        public string VoucherNumberFriendly { get; set; }
        public bool Redeemed { get; set; }
        public bool Cancelled { get; set; }
    }

    /// <summary>
    /// The same shape as VoucherTicket plus PromotionItemPrizeID, which ties each ticket to a
    /// single prize.
    /// </summary>
    [Table("IncentivisorTicket")]
    public class IncentivisorTicket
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

    [Table("PickABoxTicket")]
    public class PickABoxTicket
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public int EntryDetailTxID { get; set; }
        public string PickABoxNumber { get; set; }
        public string PickABoxNumberFriendly { get; set; }
        public bool Redeemed { get; set; }
        public bool Cancelled { get; set; }
    }

    /// <summary>
    /// Holds a ticket number range together with a stored TicketCount. The count is its own column
    /// and is not computed here from StartTicketNumber and EndTicketNumber.
    /// </summary>
    [Table("ElectronicDrawTicket")]
    public class ElectronicDrawTicket
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public int EntryDetailTxID { get; set; }
        public int StartTicketNumber { get; set; }
        public int EndTicketNumber { get; set; }
        public int TicketCount { get; set; }
        public bool Cancelled { get; set; }
    }

    /// <summary>
    /// Stores a LastTicketNumber value against a PromotionItemID; ManualDrawTicketHeader has the
    /// same shape for manual draws.
    /// </summary>
    [Table("ElectronicDrawTicketHeader")]
    public class ElectronicDrawTicketHeader
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public int LastTicketNumber { get; set; }
    }

    [Table("ManualDrawTicket")]
    public class ManualDrawTicket
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public int EntryDetailTxID { get; set; }
        public int StartTicketNumber { get; set; }
        public int EndTicketNumber { get; set; }
        public int TicketCount { get; set; }
        public bool Cancelled { get; set; }
    }

    [Table("ManualDrawTicketHeader")]
    public class ManualDrawTicketHeader
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public int LastTicketNumber { get; set; }
    }

    /// <summary>
    /// AccountNumber, FullName and CardTier are stored as text on the row itself, so they keep
    /// their written values unless the row is updated. The PromotionItem navigation resolves
    /// through PromotionItemID.
    /// </summary>
    [Table("EntryHeaderTx")]
    public class EntryHeaderTx
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public string AccountNumber { get; set; }
        public string FullName { get; set; }
        public string CardTier { get; set; }
        public int Entries { get; set; }
        public DateTime IssueDateTime { get; set; }
        public virtual PromotionItem PromotionItem { get; set; }
    }

    [Table("EntryDetailTx")]
    public class EntryDetailTx
    {
        public int ID { get; set; }
        /// <summary>
        /// A plain int. EntryHeaderTx has no collection of details and there is no navigation here,
        /// so EF maps no relationship, and queries join on this value directly.
        /// </summary>
        public int EntryHeaderTxID { get; set; }
        public EntryDetailType EntryType { get; set; }
        public int Entries { get; set; }
        public bool TierRule { get; set; }
        public bool GroupRule { get; set; }
        public int QualifyingCriteriaID { get; set; }
        public string PointsTypeCode { get; set; }
        public int? FromPromotionItemID { get; set; }
        public int? SpecialDayID { get; set; }
    }

    [Table("EntryInjection")]
    public class EntryInjection
    {
        public int ID { get; set; }
        public int PromotionItemID { get; set; }
        public string AccountNumber { get; set; }
        public int Amount { get; set; }
        public bool Cancelled { get; set; }
    }

    /// <summary>
    /// The class keeps its underscore and maps to the table of the same name. PaymentAmount is a
    /// double, unlike the decimal costs elsewhere, so amounts are held as binary floating point.
    /// </summary>
    [Table("Bonus_PaymentTx")]
    public class Bonus_PaymentTx
    {
        public int ID { get; set; }
        public string AccountNumber { get; set; }
        public string DisplayName { get; set; }
        public PaymentStatus PaymentStatus { get; set; }
        /// <summary>
        /// The property is named DistributePaymentType while its enum type is
        /// PaymentDistributionType, and BonusQItem names its matching property
        /// PaymentDistributionType.
        /// </summary>
        public PaymentDistributionType DistributePaymentType { get; set; }
        public PaymentTypes PaymentType { get; set; }
        public double PaymentAmount { get; set; }
        public string Comments { get; set; }
        public string PaidToIdentifier { get; set; }
        public int IssuedAtTerminalID { get; set; }
        public string IssuedAtTerminalName { get; set; }
    }

    /// <summary>
    /// A duration is split into Hours, Minutes, Seconds and Milliseconds columns rather than a
    /// single TimeSpan; for example, 1 minute 2.5 seconds is stored as 0, 1, 2 and 500.
    /// </summary>
    [Table("ServiceTiming")]
    public class ServiceTiming
    {
        public int ID { get; set; }
        public Guid SessionGroup { get; set; }
        public string Module { get; set; }
        public string Section { get; set; }
        public DateTime DateTime { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public int Seconds { get; set; }
        public int Milliseconds { get; set; }
    }
}
