/*
 * Result shapes produced by the rule engine and handed to callers. QItemDTO reports one promotion
 * item: whether it qualified, its Reasons, per-criteria QCriteriaItemDTO lists, the issued entries
 * and running totals. QualifyingDTO wraps a whole promotion for a device with its items,
 * standalone results and bonus headers. The RacedayCars types carry one event with its prize
 * pools, runners, selection history and tickets, and IssueRequest carries a guest's picks back in.
 * None of these classes computes anything.
 */
using System;
using System.Collections.Generic;
using Models.System.DTO.Bonusing;
using Models.System.DTO.Engine.Standalone;
using Models.System.DTO.Engine.Standalone.RacedayCars;
using Models.System.DTO.Provider;
using Models.System.Enumerations;

// What the rule engine works out and hands back.
namespace Models.System.DTO.Engine
{
    public class Base
    {
        /// <summary>
        /// Starts true, so a new result reports success until code sets it false; the two error
        /// strings stay null otherwise.
        /// </summary>
        public bool Success { get; set; } = true;
        public string ErrorHint { get; set; }
        public string TechnicalError { get; set; }
    }

    public class QItemDTO
    {
        public PromotionItemDTO PromotionItem { get; set; }
        public bool Qualified { get; set; }
        public bool OutOfIssuePeriod { get; set; }
        public bool LimitReached { get; set; }
        public bool GroupRuleApplies { get; set; }
        public string RuleAppliedStringValue { get; set; }
        /// <summary>
        /// Null until set, like every list on this class.
        /// </summary>
        public List<string> Reasons { get; set; }
        public List<QCriteriaItemDTO> Free { get; set; }
        public List<QCriteriaItemDTO> Injected { get; set; }
        public List<QCriteriaItemDTO> Points { get; set; }
        public List<QCriteriaItemDTO> Visits { get; set; }
        public List<QCriteriaItemDTO> Purchase { get; set; }
        public List<QCriteriaItemDTO> PointsBonus { get; set; }
        public List<QCriteriaItemDTO> ScheduledBonus { get; set; }
        public List<QCriteriaItemDTO> ContributingBonus { get; set; }
        public List<QCriteriaItemDTO> SpecialDayBonus { get; set; }
        public ProviderEnquiryHeader ProviderEnquiryHeader { get; set; }
        public List<EntriesDTO> EntryList { get; set; }
        /// <summary>
        /// Tier, Group, Bonus and the overall figures each come as Total, Issued and Available
        /// ints. The class does not derive Available, so the producer must keep, for example, Total
        /// 10, Issued 4 and Available 6 consistent itself.
        /// </summary>
        public int TierTotal { get; set; }
        public int TierTotalIssued { get; set; }
        public int TierTotalAvailable { get; set; }
        public int GroupTotal { get; set; }
        public int GroupTotalIssued { get; set; }
        public int GroupTotalAvailable { get; set; }
        public int BonusTotal { get; set; }
        public int BonusTotalIssued { get; set; }
        public int BonusTotalAvailable { get; set; }
        public int Total { get; set; }
        public int TotalIssued { get; set; }
        public int TotalAvailable { get; set; }
        public int TotalRedeemed { get; set; }
        public int TotalCancelled { get; set; }
        /// <summary>
        /// LimitName and LimitValue are independent of LimitApplied; nothing clears them when it is
        /// false.
        /// </summary>
        public bool LimitApplied { get; set; }
        public string LimitName { get; set; }
        public int LimitValue { get; set; }
    }

    public class QCriteriaItemDTO
    {
        public int CriteriaID { get; set; }
        /// <summary>
        /// Group and Tier are separate booleans, so a criteria row can mark both or neither.
        /// </summary>
        public bool Group { get; set; }
        public bool Tier { get; set; }
        public string DisplayName { get; set; }
        public string DisplayString { get; set; }
        public string Code { get; set; }
        public int RequiredAmount { get; set; }
        /// <summary>
        /// An int, so it holds whole percentages only.
        /// </summary>
        public int PercentageToNext { get; set; }
        /// <summary>
        /// The prize, contributing-item and special-day links are each optional.
        /// </summary>
        public int? PromotionItemPrizeID { get; set; }
        public int? ContributedFromPromotionItemID { get; set; }
        public int? SpecialDayID { get; set; }
        public int Total { get; set; }
        public int TotalIssued { get; set; }
        public int TotalAvailable { get; set; }
        public int TotalRedeemed { get; set; }
        public int TotalCancelled { get; set; }
    }

    public class EntriesDTO
    {
        /// <summary>
        /// The header and the ticket lists use the non-DTO type names (VoucherTicket, not
        /// VoucherTicketDTO), matching names DbContext exposes as tables.
        /// </summary>
        public EntryHeaderTx EntryHeader { get; set; }
        public List<string> Ranges { get; set; }
        public List<EntryInfo> Entries { get; set; }
        public List<VoucherTicket> VoucherTickets { get; set; }
        public List<IncentivisorTicket> IncentivisorTickets { get; set; }
        public List<PickABoxTicket> PickABoxTickets { get; set; }
    }

    public class EntryInfo
    {
        /// <summary>
        /// Friendly, Unique and CustomName are three independent strings for one entry.
        /// </summary>
        public string Friendly { get; set; }
        public string Unique { get; set; }
        public string CustomName { get; set; }
    }

    public class ElectronicDrawTicketRangeDTO
    {
        public string AcctNo { get; set; }
        /// <summary>
        /// The ticket bounds are kept as strings, not numbers.
        /// </summary>
        public string FromTicket { get; set; }
        public string ToTicket { get; set; }
    }

    public class PrizeDetailDTO
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public int AmountRequired { get; set; }
        /// <summary>
        /// Four independent flags; nothing here stops, say, IsAvailable and IsOutOfStock both being
        /// true.
        /// </summary>
        public bool IsAvailable { get; set; }
        public bool IsOutOfStock { get; set; }
        public bool IsIssued { get; set; }
        public bool IsClaimed { get; set; }
    }
}

namespace Models.System.DTO.Device
{
    /// <summary>One promotion's qualification as handed to a kiosk.</summary>
    public class QualifyingDTO
    {
        /// <summary>
        /// Unlike Engine.Base, Success has no initializer here, so a new QualifyingDTO reports
        /// false until set.
        /// </summary>
        public bool Success { get; set; }
        public List<string> Errors { get; set; }
        public bool Qualified { get; set; }
        public PromotionDTO Promotion { get; set; }
        public List<Engine.QItemDTO> Items { get; set; }
        /// <summary>
        /// IsStandalone and IsBonusPayment are separate from their lists, so a flag can be set
        /// while the matching list is null.
        /// </summary>
        public bool IsStandalone { get; set; }
        public List<StandaloneDTO> StandaloneItems { get; set; }
        public bool IsBonusPayment { get; set; }
        public List<BonusQualifyingHeader> BonusQualifications { get; set; }
    }
}

namespace Models.System.DTO.Engine.Standalone
{
    /// <summary>
    /// Inherits Base, so a new standalone result starts with Success true.
    /// </summary>
    public class StandaloneDTO : Engine.Base
    {
        public StandaloneItemType StandaloneItemType { get; set; }
        public RacedayCarsDTO RacedayCars { get; set; }
        public ProviderEnquiryHeader ProviderEnquiryHeader { get; set; }
        /// <summary>
        /// The totals and their Slots and Tables splits are separate fields. The class does not
        /// require Total to equal slots plus tables, so 5 slots, 3 tables and Total 8 agree only if
        /// the producer sets them so.
        /// </summary>
        public int Total { get; set; }
        public int TotalIssued { get; set; }
        public int TotalAvailable { get; set; }
        public int TotalSlots { get; set; }
        public int TotalIssuedSlots { get; set; }
        public int TotalAvailableSlots { get; set; }
        public int TotalTables { get; set; }
        public int TotalIssuedTables { get; set; }
        public int TotalAvailableTables { get; set; }
    }
}

namespace Models.System.DTO.Engine.Standalone.RacedayCars
{
    public class RacedayCarsDTO
    {
        public int EventID { get; set; }
        /// <summary>
        /// A plain int here, not the PromotionItemType enum used on GameDTO.
        /// </summary>
        public int GameType { get; set; }
        public string Name { get; set; }
        public DateTime EventTime { get; set; }
        public DateTime PointsOpenTime { get; set; }
        public DateTime TicketSalesOpenTime { get; set; }
        public DateTime TicketSalesCloseTime { get; set; }
        public DateTime CollectPrizesUntilDateTime { get; set; }
        public bool BatchSelection { get; set; }
        public int Selections { get; set; }
        public bool Claim { get; set; }
        /// <summary>
        /// Payout is a decimal here, while PrizePool.Payout below is a long.
        /// </summary>
        public decimal Payout { get; set; }
        public List<PrizePool> PrizePools { get; set; }
        public List<ParticipantSimple> Participants { get; set; }
        public List<SelectionHistoryResult> SelectionHistoryList { get; set; }
        public List<ResultTicketResult> Entries { get; set; }
    }

    public class PrizePool
    {
        public int Finish { get; set; }
        /// <summary>
        /// A long, so moving a decimal payout into it needs an explicit conversion that drops any
        /// fraction.
        /// </summary>
        public long Payout { get; set; }
    }

    public class ParticipantSimple
    {
        /// <summary>
        /// Named Runner_ID here but RunnerID on SelectionHistoryResult, so joining the two lists by
        /// runner must pair the differing names.
        /// </summary>
        public int Runner_ID { get; set; }
        public string Runner { get; set; }
        public int Draw { get; set; }
    }

    public class SelectionHistoryResult
    {
        public int RunnerID { get; set; }
        public int Draw { get; set; }
        /// <summary>
        /// Two independent counts, and the class does not require the customer's count to be at
        /// most the total.
        /// </summary>
        public int TotalSelections { get; set; }
        public int CustomerSpecificSelections { get; set; }
    }

    public class ResultTicketResult
    {
        public int TicketID { get; set; }
        public decimal PayoutAmount { get; set; }
        public bool IsTransferredToCard { get; set; }
        public bool IsClaimPrinted { get; set; }
        /// <summary>
        /// This timestamp and RedeemedDateTime are non-nullable and hold DateTime.MinValue unless
        /// set, so read them together with IsClaimPrinted and IsRedeemed.
        /// </summary>
        public DateTime ClaimedPrintedDateTime { get; set; }
        public bool IsRedeemed { get; set; }
        public DateTime RedeemedDateTime { get; set; }
        public DateTime DateTimeIssued { get; set; }
        public string TerminalIssued { get; set; }
        public string TerminalClaimed { get; set; }
        public string TerminalRedeemed { get; set; }
        public List<TicketSelectionResult> TicketSelections { get; set; }
    }

    public class TicketSelectionResult
    {
        public int DrawNumber { get; set; }
        public string ParticipantName { get; set; }
        /// <summary>
        /// A plain int with no range check against the PrizePool finishes.
        /// </summary>
        public int FinishPosition { get; set; }
    }

    /// <summary>A guest's ticket selections for one raceday cars event (EntryHandler.IssueTickets).</summary>
    public class IssueRequest
    {
        public GuestInfo GuestInfo { get; set; }
        public string TerminalID { get; set; }
        public RacedayCarsDTO RacedayCars { get; set; }
        /// <summary>
        /// Null unless set; the class holds no default list.
        /// </summary>
        public List<IssueSelection> Selections { get; set; }
    }

    /// <summary>Source "T" (tables) or "S" (slots), and the draw number chosen.</summary>
    public class IssueSelection
    {
        /// <summary>
        /// A plain string, so values other than "T" and "S" are not rejected here.
        /// </summary>
        public string Source { get; set; }
        public int Draw { get; set; }
    }
}
