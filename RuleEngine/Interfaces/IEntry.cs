/*
 * Declares the entry lookups the rule engine uses: ticket lists keyed by entry detail IDs, header
 * and detail record queries, and per-account totals and existence checks by promotion item type.
 * In Total.TotalIssued, the voucher, draw and pick-a-box ticket lists supply the cancelled and
 * redeemed counts, while the issued count comes from the EntryDetailTx rows the caller passes in.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using DataAccess.DataSource;
using Models.System;
using Models.System.DTO;
using Models.System.DTO.Engine;
using Models.System.DTO.Provider;
using Models.System.Enumerations;

namespace RuleEngine.Interfaces
{
    public interface IEntry
    {
        /// <summary>
        /// Takes the qualification by ref, so an implementation may fill it in place or replace the
        /// caller's instance.
        /// </summary>
        void DetermineEntriesList(DataService db, SqlConnection dapperCon, GuestInfo guestInfo, ref QItemDTO qualification);
        /// <summary>
        /// This overload returns entries for one entry header ID instead of updating a
        /// qualification.
        /// </summary>
        List<EntriesDTO> DetermineEntriesList(DataService db, SqlConnection dapperCon, GuestInfo guestInfo, int entryHeaderTxID, PromotionItem promotionItem);

        // Solely For Data Purposes - NOT Calcualtions
        // Receipts
        List<IncentivisorTicket> GetIncentivisorEntryList(SqlConnection dapperCon, List<int> entryDetailIDs, bool includeRedeemed);
        List<VoucherTicket> GetVoucherEntryList(SqlConnection dapperCon, List<int> entryDetailIDs);
        /// <summary>
        /// Total.TotalIssued counts each row returned here as one redeemed voucher.
        /// </summary>
        List<VoucherTicket> GetRedeemedVoucherEntryList(SqlConnection dapperCon, List<int> entryDetailIDs);
        /// <summary>
        /// Total.TotalIssued counts each row returned here as one cancelled voucher.
        /// </summary>
        List<VoucherTicket> GetCancelledVoucherEntryList(SqlConnection dapperCon, List<int> entryDetailIDs);
        /// <summary>
        /// Total.TotalIssued reads this list the same way as the electronic draw list.
        /// </summary>
        List<ManualDrawTicket> GetManualDrawEntryList(SqlConnection dapperCon, List<int> entryDetailIDs);
        /// <summary>
        /// Total.TotalIssued keeps the rows flagged Cancelled and sums their TicketCount.
        /// </summary>
        List<ElectronicDrawTicket> GetElectronicDrawEntryList(SqlConnection dapperCon, List<int> entryDetailIDs);
        List<ElectronicDrawTicketRangeDTO> GetElectronicDrawEntryTicketRangeList(SqlConnection dapperCon, List<int> entryDetailIDs);
        List<ElectronicDrawTicketRangeDTO> GetManualDrawEntryTicketRangeList(SqlConnection dapperCon, List<int> entryDetailIDs);
        List<EntryInfo> GetManualDrawTicketList(SqlConnection dapperCon, List<int> entryDetailIDs);
        List<int> GetEntryHeaderIDList(SqlConnection dapperCon, GuestInfo guestInfo, int promotionItemID);
        /// <summary>
        /// Total.TotalIssued calls this with includeRedeemed true and counts both Redeemed and
        /// Cancelled rows from the one list.
        /// </summary>
        List<PickABoxTicket> GetPickABoxEntryList(SqlConnection dapperCon, List<int> entryDetailIDs, bool includeRedeemed);
        
        // Queries
        // From Retrieve System
        List<EntryHeaderTx> GetEntryHeaderRecordList(SqlConnection dapperCon, GuestInfo guestInfo, int promotionItemID);

        #region Overloaded Entry Detail Get methods

        List<EntryDetailTx> GetEntryDetailRecords(SqlConnection dapperCon, int entryHeaderID);
        List<EntryDetailTx> GetEntryDetailRecords(SqlConnection dapperCon, List<int> entryHeaderTxList);
        /// <summary>
        /// Adds an entry detail type to the header ID list; pointsTypeCode is null when it is
        /// omitted.
        /// </summary>
        List<EntryDetailTx> GetEntryDetailRecords(SqlConnection dapperCon, EntryDetailType entryType, List<int> entryHeaderTxList, string pointsTypeCode = null);

        /// <summary>
        /// Takes an issue start and end time along with the header IDs; pointsTypeCode is optional
        /// and defaults to null.
        /// </summary>
        List<EntryDetailTx> GetEntryDetailRecordsScheduledBonus(SqlConnection dapperCon, EntryDetailType entryType, 
                                                                List<int> entryHeaderTxIdList,
                                                                System.DateTime dtIssueStart,
                                                                System.DateTime dtIssueEnd,
                                                                string pointsTypeCode = null);

        /// <summary>
        /// Keyed by the promotion ID that contributed the entries.
        /// </summary>
        List<EntryDetailTx> GetEntryDetailRecordsContributingBonus(SqlConnection dapperCon, EntryDetailType entryType,
                                                                   List<int> entryHeaderTxIdList, int fromPromotionID);

        /// <summary>
        /// Keyed by a special day ID rather than by a time window.
        /// </summary>
        List<EntryDetailTx> GetEntryDetailRecordsSpecialDayBonus(SqlConnection dapperCon, EntryDetailType entryType,
                                                                 List<int> entryHeaderTxIdList, int specialDayID);

        #endregion

        #region Has Any / Get Totals Overloaded Methods

        // Has Any
        bool HasAnyEntries(SqlConnection dapperCon, PromotionItemType type, int promotionItemID, string accountNumber);

        // Get Totals
        int GetTotalEntries(SqlConnection dapperCon, PromotionItemType type, int promotionItemID, string accountNumber);
        /// <summary>
        /// Unlike the other totals, this takes both the promotion item and the item it contributes
        /// to.
        /// </summary>
        int GetTotalContributingBonusEntries(SqlConnection dapperCon, PromotionItemType type, int promotionItemID, int contributeToPromotionItemID, string accountNumber);
        int GetTotalPointsEntries(SqlConnection dapperCon, PromotionItemType type, int promotionItemID, string accountNumber);
        int GetTotalVisitEntries(SqlConnection dapperCon, PromotionItemType type, int promotionItemID, string accountNumber);
        int GetTotalFreeEntries(SqlConnection dapperCon, PromotionItemType type, int promotionItemID, string accountNumber);
        int GetTotalPurchaseEntries(SqlConnection dapperCon, PromotionItemType type, int promotionItemID, string accountNumber);

        #endregion
    }
}
