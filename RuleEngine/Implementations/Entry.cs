/*
 * Reads a guest's promotion entries and their tickets from the database and shapes them for
 * display or for counting. The two DetermineEntriesList overloads go from entry header rows to
 * their detail rows, then to the ticket table that fits the promotion item's type. From those
 * tickets they build display ranges and per-ticket EntryInfo items. Each query method runs Dapper
 * SQL against the SqlConnection the caller passes in. Ticket readers log a database error and
 * return an empty list, header and detail readers log and return null, and the HasAnyEntries and
 * GetTotal counting methods catch nothing. The timing helpers share one Stopwatch field, so
 * Start_DebugSectionTimings must run before any Stop_DebugSectionTimings call on an instance.
 */
using DataAccess.DataSource;
using Dapper;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;

using Models.System.DTO;
using Models.System.DTO.Engine;
using Models.System.DTO.Provider;
using Models.System;

using RuleEngine.Interfaces;
using Models.System.Enumerations;

namespace RuleEngine.Implementations
{
    /// <summary>
    /// The only state an instance holds is the timing stopwatch. Every query method takes its
    /// connection as a parameter, and none of them opens or disposes it.
    /// </summary>
    public class Entry : IEntry
    {
        /// <summary>
        /// Every catch block in the class writes its error and exception to this logger.
        /// </summary>
        private static readonly ILog pLog = LogManager.GetLogger("rule-engine");
        private static readonly ILog vLog = LogManager.GetLogger("verbose");
        /// <summary>
        /// Section timings are written here at Debug level, so they appear only when the logging
        /// configuration enables Debug for this logger.
        /// </summary>
        private static readonly ILog tLog = LogManager.GetLogger("timings");

        /// <summary>
        /// Shared by both DetermineEntriesList overloads through the Start and Stop helpers. It
        /// holds one running section per instance at a time, so a new Start replaces whatever
        /// section was being timed.
        /// </summary>
        private Stopwatch _sectionStopWatch;

        /// <summary>
        /// Fills qualification.EntryList with one EntriesDTO for each entry header that the guest's
        /// account holds for the qualification's promotion item. qualification is passed by ref,
        /// but only its EntryList property is replaced and the reference itself is never
        /// reassigned. Any exception inside is logged and swallowed. EntryList then keeps the DTOs
        /// added before the failure, so a caller can get a partial list with no error signal.
        /// </summary>
        public void DetermineEntriesList(DataService db, SqlConnection dapperCon, GuestInfo guestInfo, ref QItemDTO qualification)
        {
            // Starts the section that the per-type case and the final Stop both report. The watch
            // is not restarted between headers, so every label logged in this call measures from
            // this point.
            Start_DebugSectionTimings();

            try
            {
                // Read once and reused by the header query and by the Incentivisor prize lookup
                // further down.
                int promotionItemID = qualification.PromotionItem.ID;

                // Selects headers by the guest's AccountNumber and this promotion item ID. A
                // failed query returns null, and the check below treats null the same as no
                // headers.
                List<EntryHeaderTx> entryHeaderRecords = GetEntryHeaderRecordList(dapperCon, guestInfo, promotionItemID);

                // Reset before the header check, so a guest with no headers, or a failed header
                // query, ends with an empty list rather than null or an earlier call's entries.
                qualification.EntryList = new List<EntriesDTO>();

                if (entryHeaderRecords != null && entryHeaderRecords.Count > 0)
                {
                    foreach (EntryHeaderTx header in entryHeaderRecords)
                    {
                        // Clears the header's PromotionItem reference before the header is stored
                        // in the DTO, so the DTO's EntryHeader never carries a PromotionItem.
                        header.PromotionItem = null;

                        // The DTO starts with empty Entries and Ranges. A header with no detail
                        // rows, or one whose type has no case below, is still added with empty
                        // lists instead of nulls.
                        EntriesDTO entries = new EntriesDTO()
                        {
                            Entries = new List<EntryInfo>(),
                            EntryHeader = header,
                            Ranges = new List<string>()
                        };

                        // Runs one detail query per header. On a database error it returns null,
                        // the null check skips the switch, and the header is still added with
                        // empty lists.
                        List<EntryDetailTx> entryRecords = GetEntryDetailRecords(dapperCon, header.ID);

                        if (entryRecords != null && entryRecords.Count > 0)
                        {
                            // The type comes from the qualification's promotion item, not from
                            // each header. All headers in this call are read from the same ticket
                            // table.
                            switch (qualification.PromotionItem.Type)
                            {
                                case PromotionItemType.Vouchers:
                                    // Only tickets that are neither cancelled nor redeemed come
                                    // back, so a fully redeemed header shows no vouchers and no
                                    // range.
                                    entries.VoucherTickets = GetVoucherEntryList(dapperCon, entryRecords.Select(t => t.ID).ToList());

                                    // Replaces the initializer's empty list with another empty one
                                    // before the range is added.
                                    entries.Ranges = new List<string>();

                                    if (entries.VoucherTickets != null && entries.VoucherTickets.Count > 0)
                                    {
                                        // A single voucher shows its friendly number alone. For
                                        // three vouchers A, B and C the single range is "A - C".
                                        // First and last follow the order in which the database
                                        // returned the rows, because the query sets no ORDER BY.
                                        if (entries.VoucherTickets.Count == 1)
                                            entries.Ranges.Add(entries.VoucherTickets[0].VoucherNumberFriendly);
                                        else
                                            entries.Ranges.Add(entries.VoucherTickets.First().VoucherNumberFriendly + " - " + entries.VoucherTickets.Last().VoucherNumberFriendly);

                                        // Besides the one summary range, each voucher is listed on
                                        // its own with its friendly and raw numbers.
                                        foreach (VoucherTicket t in entries.VoucherTickets)
                                        {
                                            entries.Entries.Add(new EntryInfo() { Friendly = t.VoucherNumberFriendly, Unique = t.VoucherNumber });
                                        }
                                    }

                                    // Logs the time since method entry under a voucher label. The
                                    // watch stays stopped afterwards, so later Stop calls in this
                                    // method report the same elapsed time.
                                    Stop_DebugSectionTimings("DetermineEntriesList_voucher");
                                    break;

                                case PromotionItemType.ElectronicDraw:
                                    // Produces one range string for each uncancelled electronic
                                    // draw ticket row. Electronic draws never fill Entries, so
                                    // their Entries list stays empty.
                                    List<ElectronicDrawTicketRangeDTO> electronicEntryTicketRanges = GetElectronicDrawEntryTicketRangeList(dapperCon, entryRecords.Select(t => t.ID).ToList());

                                    // Ranges is replaced only when rows were found; otherwise the
                                    // initializer's empty list remains.
                                    if (electronicEntryTicketRanges != null && electronicEntryTicketRanges.Count > 0)
                                    {
                                        entries.Ranges = new List<string>();

                                        foreach (ElectronicDrawTicketRangeDTO range in electronicEntryTicketRanges)
                                        {
                                            // For a promotion item with ID 12 and a ticket row
                                            // from 1 to 50, the query yields "0012000001" and
                                            // "0012000050", so this adds "0012000001 -
                                            // 0012000050".
                                            entries.Ranges.Add(range.FromTicket + " - " + range.ToTicket);
                                        }
                                    }

                                    Stop_DebugSectionTimings("DetermineEntriesList_" + "Electronic draw");
                                    break;

                                case PromotionItemType.ManualDraw:
                                    // Uses the same range SQL shape as the electronic draw, run
                                    // against the manual draw ticket table and mapped into the
                                    // same range DTO type.
                                    List<ElectronicDrawTicketRangeDTO> manualEntryTicketRanges = GetManualDrawEntryTicketRangeList(dapperCon, entryRecords.Select(t => t.ID).ToList());

                                    if (manualEntryTicketRanges != null && manualEntryTicketRanges.Count > 0)
                                    {
                                        entries.Ranges = new List<string>();

                                        foreach (ElectronicDrawTicketRangeDTO range in manualEntryTicketRanges)
                                        {
                                            entries.Ranges.Add(range.FromTicket + " - " + range.ToTicket);
                                        }
                                    }

                                    // Replaces Entries with one EntryInfo for every individual
                                    // ticket number, expanded by a database function for each
                                    // uncancelled ticket row. This runs even when no ranges were
                                    // found, and then it returns an empty list.
                                    entries.Entries = GetManualDrawTicketList(dapperCon, entryRecords.Select(t => t.ID).ToList());

                                    Stop_DebugSectionTimings("DetermineEntriesList_" + "Manual draw");
                                    break;

                                case PromotionItemType.Incentivisor:
                                    // false excludes redeemed tickets as well as cancelled ones,
                                    // matching the voucher rule.
                                    entries.IncentivisorTickets = GetIncentivisorEntryList(dapperCon, entryRecords.Select(t => t.ID).ToList(), false);

                                    entries.Ranges = new List<string>();

                                    if (entries.IncentivisorTickets != null && entries.IncentivisorTickets.Count > 0)
                                    {
                                        // Uses the same one-or-first-to-last range rule as
                                        // vouchers, in database return order.
                                        if (entries.IncentivisorTickets.Count == 1)
                                            entries.Ranges.Add(entries.IncentivisorTickets[0].IncentivisorNumberFriendly);
                                        else
                                            entries.Ranges.Add(entries.IncentivisorTickets.First().IncentivisorNumberFriendly + " - " + entries.IncentivisorTickets.Last().IncentivisorNumberFriendly);


                                        // Prizes are loaded once per header, and only when that
                                        // header has tickets. They are filtered on the promotion
                                        // item ID read at the top of the method.
                                        List<PromotionItemPrize> itemPrizes = db.PromotionItemPrize.Find(m => m.PromotionItemID == promotionItemID).ToList();

                                        foreach (IncentivisorTicket ticket in entries.IncentivisorTickets)
                                        {
                                            // CustomName is the name of the prize whose ID matches
                                            // the ticket's PromotionItemPrizeID. If no prize
                                            // matches, Find returns null and reading Name throws.
                                            // The outer catch then ends the whole build, and
                                            // EntryList keeps only the earlier headers.
                                            entries.Entries.Add(new EntryInfo() { Friendly = ticket.IncentivisorNumberFriendly, Unique = ticket.IncentivisorNumber, CustomName = itemPrizes.Find(m => m.ID == ticket.PromotionItemPrizeID).Name });
                                        }
                                    }

                                    Stop_DebugSectionTimings("DetermineEntriesList_" + "incentivisor");
                                    break;

                                case PromotionItemType.PickABox:
                                    // Passes true, so pick-a-box tickets that are already redeemed
                                    // are included and only cancelled ones are left out. Vouchers
                                    // and incentivisor tickets both exclude redeemed tickets.
                                    entries.PickABoxTickets = GetPickABoxEntryList(dapperCon, entryRecords.Select(t => t.ID).ToList(), true);

                                    entries.Ranges = new List<string>();

                                    if (entries.PickABoxTickets != null && entries.PickABoxTickets.Count > 0)
                                    {
                                        // Uses the same single-or-range rule as vouchers and
                                        // incentivisor tickets.
                                        if (entries.PickABoxTickets.Count == 1)
                                            entries.Ranges.Add(entries.PickABoxTickets[0].PickABoxNumberFriendly);
                                        else
                                            entries.Ranges.Add(entries.PickABoxTickets.First().PickABoxNumberFriendly + " - " + entries.PickABoxTickets.Last().PickABoxNumberFriendly);

                                        foreach (PickABoxTicket ticket in entries.PickABoxTickets)
                                        {
                                            entries.Entries.Add(new EntryInfo() { Friendly = ticket.PickABoxNumberFriendly, Unique = ticket.PickABoxNumber });
                                        }
                                    }

                                    Stop_DebugSectionTimings("DetermineEntriesList_" + "pickabox");
                                    break;

                                // Any other promotion item type adds nothing, but the header is
                                // still appended below with empty lists.
                                default:
                                    break;
                            }
                        }

                        // Appended whether or not detail rows or tickets were found, so EntryList
                        // has one DTO per header read.
                        qualification.EntryList.Add(entries);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed. The caller's qualification keeps whatever EntryList held
                // at the point of failure.
                pLog.Error("[ENTRIES LIST] Failed to get entries list of tickets issued", ex);
            }

            // Logs under the overall label. If a type case already stopped the watch, this repeats
            // the same elapsed time.
            Stop_DebugSectionTimings("DetermineEntriesList");
        }

        /// <summary>
        /// Converts stored database transactions for a single entryheader into a list of tickets which the UI can use
        /// </summary>
        /// <param name="db">Database connection</param>
        /// <param name="dapperCon">SQL connection used for the queries</param>
        /// <param name="guestInfo">guest context details of succesfuly guest login</param>
        /// <param name="entryHeaderTxID">Entry header transaction ID</param>
        /// <param name="promotionItem">Promotion item associate with entry header id</param>
        /// <returns>A list of entries</returns>
        public List<EntriesDTO> DetermineEntriesList(DataService db, SqlConnection dapperCon, GuestInfo guestInfo, int entryHeaderTxID, PromotionItem promotionItem)
        {
            // Times this call from entry. The per-type Stop and the final Stop both measure from
            // here.
            Start_DebugSectionTimings();

            // The result holds at most one DTO. It stays empty when no header has this ID or when
            // any step throws.
            List<EntriesDTO> entries = new List<EntriesDTO>();

            try
            {
                // The header is chosen only by its ID through the DataService. guestInfo is not
                // read in this overload.
                EntryHeaderTx header = db.EntryHeaderTx.Get(entryHeaderTxID);

                if (header != null)
                {
                    // Clears the PromotionItem reference for the same reason as in the ref
                    // overload, so the DTO's EntryHeader carries none.
                    header.PromotionItem = null;

                    EntriesDTO entryDto = new EntriesDTO()
                    {
                        Entries = new List<EntryInfo>(),
                        EntryHeader = header,
                        Ranges = new List<string>()
                    };

                    // Runs a single detail query. A database error gives null, which skips the
                    // switch and still returns the header with empty lists.
                    List<EntryDetailTx> entryRecord = GetEntryDetailRecords(dapperCon, header.ID);

                    if (entryRecord != null && entryRecord.Count > 0)
                    {
                        // The type comes from the promotionItem argument. This switch has no
                        // PickABox case, so a pick-a-box header falls to default and comes back
                        // with empty lists. A null promotionItem throws here only once detail rows
                        // exist, and the catch then returns the empty list.
                        switch (promotionItem.Type)
                        {
                            case PromotionItemType.Vouchers:
                                // Unredeemed, uncancelled vouchers only, as in the ref overload.
                                entryDto.VoucherTickets = GetVoucherEntryList(dapperCon, entryRecord.Select(t => t.ID).ToList());

                                entryDto.Ranges = new List<string>();

                                if (entryDto.VoucherTickets != null && entryDto.VoucherTickets.Count > 0)
                                {
                                    // A single voucher shows its friendly number; otherwise the
                                    // range runs from the first to the last voucher in database
                                    // return order.
                                    if (entryDto.VoucherTickets.Count == 1)
                                        entryDto.Ranges.Add(entryDto.VoucherTickets[0].VoucherNumberFriendly);
                                    else
                                        entryDto.Ranges.Add(entryDto.VoucherTickets.First().VoucherNumberFriendly + " - " + entryDto.VoucherTickets.Last().VoucherNumberFriendly);

                                    foreach (VoucherTicket t in entryDto.VoucherTickets)
                                    {
                                        entryDto.Entries.Add(new EntryInfo() { Friendly = t.VoucherNumberFriendly, Unique = t.VoucherNumber });
                                    }
                                }
                                Stop_DebugSectionTimings("DetermineEntriesList_Voucher");
                                break;

                            case PromotionItemType.ElectronicDraw:
                                // Produces one range per uncancelled ticket row. Entries stays
                                // empty for electronic draws.
                                List<ElectronicDrawTicketRangeDTO> electronicEntryTicketRanges = GetElectronicDrawEntryTicketRangeList(dapperCon, entryRecord.Select(t => t.ID).ToList());

                                if (electronicEntryTicketRanges != null && electronicEntryTicketRanges.Count > 0)
                                {
                                    entryDto.Ranges = new List<string>();

                                    foreach (ElectronicDrawTicketRangeDTO range in electronicEntryTicketRanges)
                                    {
                                        entryDto.Ranges.Add(range.FromTicket + " - " + range.ToTicket);
                                    }

                                }

                                Stop_DebugSectionTimings("DetermineEntriesList_" + " Electronic draw");
                                break;

                            case PromotionItemType.ManualDraw:
                                // Ranges are built here from ticket rows, and the individual
                                // tickets are expanded below.
                                List<ElectronicDrawTicketRangeDTO> manualEntryTicketRanges = GetManualDrawEntryTicketRangeList(dapperCon, entryRecord.Select(t => t.ID).ToList());

                                if (manualEntryTicketRanges != null && manualEntryTicketRanges.Count > 0)
                                {
                                    entryDto.Ranges = new List<string>();

                                    foreach (ElectronicDrawTicketRangeDTO range in manualEntryTicketRanges)
                                    {
                                        entryDto.Ranges.Add(range.FromTicket + " - " + range.ToTicket);
                                    }
                                }

                                // Each uncancelled ticket row is expanded into its individual
                                // ticket numbers by a database function call, one call per row.
                                entryDto.Entries = GetManualDrawTicketList(dapperCon, entryRecord.Select(t => t.ID).ToList());

                                Stop_DebugSectionTimings("DetermineEntriesList_" + " Manual Draw");
                                break;

                            case PromotionItemType.Incentivisor:
                                // Excludes redeemed and cancelled incentivisor tickets.
                                entryDto.IncentivisorTickets = GetIncentivisorEntryList(dapperCon, entryRecord.Select(t => t.ID).ToList(), false);

                                entryDto.Ranges = new List<string>();

                                if (entryDto.IncentivisorTickets != null && entryDto.IncentivisorTickets.Count > 0)
                                {
                                    if (entryDto.IncentivisorTickets.Count == 1)
                                        entryDto.Ranges.Add(entryDto.IncentivisorTickets[0].IncentivisorNumberFriendly);
                                    else
                                        entryDto.Ranges.Add(entryDto.IncentivisorTickets.First().IncentivisorNumberFriendly + " - " + entryDto.IncentivisorTickets.Last().IncentivisorNumberFriendly);

                                    // Prizes are filtered by the promotionItem argument's ID, not
                                    // by the header's PromotionItemID column.
                                    List<PromotionItemPrize> itemPrizes = db.PromotionItemPrize.Find(m => m.PromotionItemID == promotionItem.ID).ToList();


                                    foreach (IncentivisorTicket ticket in entryDto.IncentivisorTickets)
                                    {
                                        // A ticket whose prize ID matches no loaded prize makes
                                        // Find return null, and reading Name throws. The catch
                                        // then returns the still-empty result list, because the
                                        // DTO has not been added yet.
                                        entryDto.Entries.Add(new EntryInfo() { Friendly = ticket.IncentivisorNumberFriendly, Unique = ticket.IncentivisorNumber, CustomName = itemPrizes.Find(m => m.ID == ticket.PromotionItemPrizeID).Name });
                                    }
                                }

                                Stop_DebugSectionTimings("DetermineEntriesList_" + " Incentivisor");
                                break;

                            default:
                                break;
                        }

                    }

                    // Added after the switch, so an exception inside the switch leaves the result
                    // empty rather than holding a half-built DTO.
                    entries.Add(entryDto);
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed. The caller cannot tell a failure from a missing header,
                // because both return an empty list.
                pLog.Error("[ENTRIES LIST] Failed to get entries list of tickets issued by single header", ex);
            }

            Stop_DebugSectionTimings("DetermineEntriesList");

            // Callers read the single DTO, when present, from index 0.
            return entries;
        }

        /// <summary>
        /// Get incentivisor ticket list for entry detail record list
        /// </summary>
        /// <param name="dapperCon"></param>
        /// <param name="entryDetailIDs">List of entry detail transactions ids to use in search ticket list</param>
        /// <param name="includeRedeemed">Include or exclude reedeemed tickets; inlude is used as last step before awarding prize to record the incentivisor ticket in the guest prize transction</param>
        /// <returns></returns>
        public List<IncentivisorTicket> GetIncentivisorEntryList(SqlConnection dapperCon, List<int> entryDetailIDs, bool includeRedeemed)
        {
            // The result starts empty, so an empty input or a failed query both return an empty
            // list, never null.
            List<IncentivisorTicket> myIncentivisorTicket = new List<IncentivisorTicket>();

            // Returning early avoids building an "IN ()" clause, which SQL Server rejects as a
            // syntax error.
            if (entryDetailIDs == null || entryDetailIDs.Count == 0)
                return myIncentivisorTicket;

            try
            {
                // The integer IDs are joined into the SQL text: [4, 9] becomes "IN (4,9)".
                // Cancelled tickets are always left out.
                string sql = "SELECT * FROM IncentivisorTicket WHERE EntryDetailTxID IN (" + string.Join(",", entryDetailIDs) + ") AND Cancelled = 0 ";

                // With includeRedeemed true, redeemed tickets that are not cancelled are returned
                // too.
                if (!includeRedeemed)
                {
                    sql += " AND Redeemed = 0 ";
                }

                // On failure the assignment never happens and the empty list is returned.
                myIncentivisorTicket = dapperCon.Query<IncentivisorTicket>(sql).ToList();
            }
            catch (Exception ex)
            {
                pLog.Error("[ENTRIES-INCENTIVISOR] Failed to get incentivisor tickets", ex);
            }

            return myIncentivisorTicket;
        }

        /// <summary>
        /// Returns the voucher tickets of the given detail rows that are neither cancelled nor
        /// redeemed, or an empty list for no IDs or on a database error.
        /// </summary>
        public List<VoucherTicket> GetVoucherEntryList(SqlConnection dapperCon, List<int> entryDetailIDs)
        {
            List<VoucherTicket> myVoucherTicket = new List<VoucherTicket>();

            if (entryDetailIDs == null || entryDetailIDs.Count == 0)
                return myVoucherTicket;

            try
            {
                // Both flags are fixed in the SQL; redeemed and cancelled vouchers have their own
                // readers further down.
                string sql = "SELECT * FROM VoucherTicket WHERE EntryDetailTxID IN (" + string.Join(",", entryDetailIDs) + ") AND Cancelled = 0 AND Redeemed = 0";

                myVoucherTicket = dapperCon.Query<VoucherTicket>(sql).ToList();
            }
            catch (Exception ex)
            {
                pLog.Error("[ENTRIES-VOUCHER] Failed to get voucher tickets", ex);
            }

            return myVoucherTicket;
        }

        /// <summary>
        /// Returns full electronic draw ticket rows for the given detail IDs, or an empty list for
        /// no IDs or on error.
        /// </summary>
        public List<ElectronicDrawTicket> GetElectronicDrawEntryList(SqlConnection dapperCon, List<int> entryDetailIDs)
        {
            List<ElectronicDrawTicket> myElectronicDrawTicket = new List<ElectronicDrawTicket>();

            if (entryDetailIDs == null || entryDetailIDs.Count == 0)
                return myElectronicDrawTicket;

            try
            {
                // This query has no Cancelled or Redeemed filter, so cancelled rows are returned
                // along with the rest.
                string sql = "SELECT * FROM ElectronicDrawTicket WHERE EntryDetailTxID IN (" + string.Join(",", entryDetailIDs) + ")";

                myElectronicDrawTicket = dapperCon.Query<ElectronicDrawTicket>(sql).ToList();
            }
            catch (Exception ex)
            {
                pLog.Error("[ENTRIES-ELECTRONIC-DRAW] Failed to get electronic draw tickets", ex);
            }

            return myElectronicDrawTicket;
        }

        /// <summary>
        /// Returns full manual draw ticket rows for the given detail IDs, or an empty list for no
        /// IDs or on error.
        /// </summary>
        public List<ManualDrawTicket> GetManualDrawEntryList(SqlConnection dapperCon, List<int> entryDetailIDs)
        {
            List<ManualDrawTicket> myManualDrawTicket = new List<ManualDrawTicket>();

            if (entryDetailIDs == null || entryDetailIDs.Count == 0)
                return myManualDrawTicket;

            try
            {
                // Like the electronic draw reader, this applies no Cancelled filter.
                string sql = "SELECT * FROM ManualDrawTicket WHERE EntryDetailTxID IN (" + string.Join(",", entryDetailIDs) + ")";

                myManualDrawTicket = dapperCon.Query<ManualDrawTicket>(sql).ToList();
            }
            catch (Exception ex)
            {
                pLog.Error("[ENTRIES-MANUAL-DRAW] Failed to get manual draw tickets", ex);
            }

            return myManualDrawTicket;
        }

        /// <summary>
        /// Builds one display range per uncancelled electronic draw ticket row, or an empty list
        /// for no IDs or on error.
        /// </summary>
        public List<ElectronicDrawTicketRangeDTO> GetElectronicDrawEntryTicketRangeList(SqlConnection dapperCon, List<int> entryDetailIDs)
        {
            List<ElectronicDrawTicketRangeDTO> myElectronicDrawEntryTicketrangeList = new List<ElectronicDrawTicketRangeDTO>();

            if (entryDetailIDs == null || entryDetailIDs.Count == 0)
                return myElectronicDrawEntryTicketrangeList;

            try
            {
                // Each ticket number is the promotion item ID padded to four digits, followed by
                // the ticket number padded to six: ID 12 and ticket 345 give "0012000345". SQL
                // Server FORMAT pads to at least those widths, so an ID of 12345 gives a longer
                // number. Dapper maps the aliases AcctNo, FromTicket and ToTicket onto the range
                // DTO's properties by name.
                string sql = @"SELECT
                                                                                                               H.AccountNumber AS AcctNo
                                                                                                               ,FORMAT(PI.ID,'0000') + FORMAT(T.StartTicketNumber,'000000') AS FromTicket
                                                                                                               ,FORMAT(PI.ID,'0000') + FORMAT(T.EndTicketNumber,'000000') AS ToTicket
                                                                                                        FROM ElectronicDrawTicket  T
                                                                                                        INNER JOIN EntryDetailTx D ON D.ID = T.EntryDetailTxID
                                                                                                        INNER JOIN EntryHeaderTx H ON H.ID = D.EntryHeaderTxID
                                                                                                        INNER JOIN PromotionItem PI ON PI.ID = H.PromotionItemID
                                                                                                        WHERE D.ID IN (" + string.Join(",", entryDetailIDs) + ") AND Cancelled = 0";

                // On failure the assignment is skipped and the empty list is returned.
                myElectronicDrawEntryTicketrangeList = dapperCon.Query<ElectronicDrawTicketRangeDTO>(sql).ToList();
            }
            catch (Exception ex)
            {
                pLog.Error("[ENTRIES-ELECTRONICDRAW] Failed to get Electronic Draw tickets", ex);
            }

            return myElectronicDrawEntryTicketrangeList;
        }

        /// <summary>
        /// Produces the manual draw counterpart of the range list, mapped into the same range DTO
        /// type.
        /// </summary>
        public List<ElectronicDrawTicketRangeDTO> GetManualDrawEntryTicketRangeList(SqlConnection dapperCon, List<int> entryDetailIDs)
        {
            List<ElectronicDrawTicketRangeDTO> myManualDrawEntryTicketrangeList = new List<ElectronicDrawTicketRangeDTO>();

            if (entryDetailIDs == null || entryDetailIDs.Count == 0)
                return myManualDrawEntryTicketrangeList;

            try
            {
                // Uses the same ticket number format as the electronic query: the padded promotion
                // item ID joined to the padded start or end ticket number, from uncancelled manual
                // draw rows only.
                string sql = @"SELECT
                                                                                                               H.AccountNumber AS AcctNo
                                                                                                               ,FORMAT(PI.ID,'0000') + FORMAT(T.StartTicketNumber,'000000') AS FromTicket
                                                                                                               ,FORMAT(PI.ID,'0000') + FORMAT(T.EndTicketNumber,'000000') AS ToTicket
                                                                                                        FROM ManualDrawTicket  T
                                                                                                        INNER JOIN EntryDetailTx D ON D.ID = T.EntryDetailTxID
                                                                                                        INNER JOIN EntryHeaderTx H ON H.ID = D.EntryHeaderTxID
                                                                                                        INNER JOIN PromotionItem PI ON PI.ID = H.PromotionItemID
                                                                                                        WHERE D.ID IN (" + string.Join(",", entryDetailIDs) + ") AND Cancelled = 0";

                myManualDrawEntryTicketrangeList = dapperCon.Query<ElectronicDrawTicketRangeDTO>(sql).ToList();
            }
            catch (Exception ex)
            {
                pLog.Error("[ENTRIES-MANUALDRAW] Failed to get Manual Draw tickets", ex);
            }

            return myManualDrawEntryTicketrangeList;
        }

        /// <summary>
        /// Retrieve the list of manual draw tickets issued
        /// </summary>
        /// <param name="dapperCon">SQL connection used for the query</param>
        /// <param name="entryDetailIDs">Entry details transactions ids to use in the query search</param>
        /// <returns>A list of entry information</returns>
        public List<EntryInfo> GetManualDrawTicketList(SqlConnection dapperCon, List<int> entryDetailIDs)
        {
            // The result starts empty, so no IDs or a failure returns an empty list.
            List<EntryInfo> manualEntryTicketList = new List<EntryInfo>();

            if (entryDetailIDs == null || entryDetailIDs.Count == 0)
                return manualEntryTicketList;

            try
            {
                // Ticket numbers are collected here first and converted to EntryInfo only after
                // every database call has succeeded. An exception in any call therefore returns an
                // empty list rather than a partial one.
                List<string> entryTickets = new List<string>();

                // As in the range queries, cancelled tickets are left out.
                List<int> manualDraws = dapperCon.Query<int>("SELECT ID FROM ManualDrawTicket WHERE EntryDetailTxID IN (" + string.Join(",", entryDetailIDs) + ") AND Cancelled = 0").ToList();

                if (manualDraws != null && manualDraws.Count > 0)
                {
                    // Makes one function call per ticket row, so the number of round trips grows
                    // with the number of rows.
                    foreach (int manualDraw in manualDraws)
                    {
                        //old format string caused an error when ticket count is over 99
                        List<string> rangeTickets = dapperCon.Query<string>("SELECT * FROM [dbo].[fn_ManualDraw_GetTransactionTickets] " +
                                    "(@ManualDrawTicketID) OPTION(MAXRECURSION 0)", new { ManualDrawTicketID = manualDraw }).ToList();

                        // Rows that yield no tickets add nothing.
                        if (rangeTickets != null && rangeTickets.Count > 0)
                        {
                            entryTickets.AddRange(rangeTickets);
                        }
                    }
                }

                foreach (string ticket in entryTickets)
                {
                    // Each ticket string fills both Friendly and Unique, because the function
                    // returns a single string per ticket.
                    manualEntryTicketList.Add(new EntryInfo() { Friendly = ticket, Unique = ticket });
                }

                return manualEntryTicketList;
            }
            catch (Exception ex)
            {
                pLog.Error("[ENTRIES-MANUALDRAW] Failed to get Manual Draw tickets", ex);
            }

            return manualEntryTicketList;
        }

        /// <summary>
        /// Returns the IDs of every header for the guest's account and promotion item. The result
        /// is an empty list when none exist and null when the query fails, so callers must check
        /// for both.
        /// </summary>
        public List<int> GetEntryHeaderIDList(SqlConnection dapperCon, GuestInfo guestInfo, int promotionItemID)
        {
            try
            {
                // Both values are sent as Dapper parameters rather than written into the SQL text.
                string sql = @"SELECT ID FROM EntryHeaderTx WHERE AccountNumber = @AccountNumber AND PromotionItemID = @PromotionItemID";

                return dapperCon.Query<int>(sql, new { AccountNumber = guestInfo.AccountNumber, PromotionItemID = promotionItemID }).ToList();
            }
            catch (Exception ex)
            {
                pLog.Error("[ENTRIES-HEADERS-IDS-LIST] Failed to get entry headers", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the full header rows for the guest's account and promotion item.
        /// DetermineEntriesList checks for both null and empty before iterating.
        /// </summary>
        public List<EntryHeaderTx> GetEntryHeaderRecordList(SqlConnection dapperCon, GuestInfo guestInfo, int promotionItemID)
        {
            try
            {
                string sql = @"SELECT * FROM EntryHeaderTx WHERE AccountNumber = @AccountNumber AND PromotionItemID = @PromotionItemID";

                return dapperCon.Query<EntryHeaderTx>(sql, new { AccountNumber = guestInfo.AccountNumber, PromotionItemID = promotionItemID }).ToList();
            }
            catch (Exception ex)
            {
                pLog.Error("[ENTRIES-HEADERS-RECORDS] Failed to get entry headers", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns every detail row under one header, or null on a database error. Both
        /// DetermineEntriesList overloads treat null as no detail rows.
        /// </summary>
        public List<EntryDetailTx> GetEntryDetailRecords(SqlConnection dapperCon, int entryHeaderID)
        {
            try
            {
                string sql = @"SELECT * FROM EntryDetailTx WHERE EntryHeaderTxID = @EntryHeaderTxID ";

                return dapperCon.Query<EntryDetailTx>(sql, new { EntryHeaderTxID = entryHeaderID }).ToList();
            }
            catch (Exception ex)
            {
                pLog.Error("[ENTRIES-DETAIL] Failed to get entry details", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns detail rows for several headers in one query. A null or empty ID list gives an
        /// empty list without a query, while a database error gives null.
        /// </summary>
        public List<EntryDetailTx> GetEntryDetailRecords(SqlConnection dapperCon, List<int> entryHeaderTxIdList)
        {
            List<EntryDetailTx> entryTransactions = new List<EntryDetailTx>();

            if (entryHeaderTxIdList == null || entryHeaderTxIdList.Count == 0)
                return entryTransactions;

            try
            {
                // The header IDs are joined into the IN clause: [3, 7] becomes "IN (3,7)".
                string sql = @"SELECT * FROM EntryDetailTx WHERE EntryHeaderTxID IN (" + string.Join(",", entryHeaderTxIdList) + ") ";

                entryTransactions = dapperCon.Query<EntryDetailTx>(sql).ToList();

                return entryTransactions;
            }
            catch (Exception ex)
            {
                pLog.Error("[ENTRIES-DETAIL] Failed to get entry details", ex);
                return null;
            }
        }

        /// <summary>
        /// Get all entry detail transaction records of the specified type, the specified entry headers and the specified point type code
        /// </summary>
        /// <param name="dapperCon"></param>
        /// <param name="entryType"></param>
        /// <param name="entryHeaderTxIdList"></param>
        /// <param name="pointsTypeCode"></param>
        /// <returns></returns>
        public List<EntryDetailTx> GetEntryDetailRecords(SqlConnection dapperCon, EntryDetailType entryType, List<int> entryHeaderTxIdList, string pointsTypeCode = null)
        {
            // An empty header list returns an empty list, and a database error returns null.
            List<EntryDetailTx> entryTransactions = new List<EntryDetailTx>();

            if (entryHeaderTxIdList == null || entryHeaderTxIdList.Count == 0)
                return entryTransactions;

            try
            {
                // The enum is written into the SQL as its integer value. The header IDs form the
                // IN list.
                string sql = string.Format(@"SELECT * FROM EntryDetailTx WHERE EntryType = {0} AND EntryHeaderTxID IN ({1}) ", (int)entryType, string.Join(",", entryHeaderTxIdList));

                string upperPointsTypeCode = null;

                // Matching ignores case because both sides are upper-cased: "abc" becomes "ABC"
                // and is compared against UPPER(PointsTypeCode). With no code, detail rows of
                // every points type are returned.
                if (!string.IsNullOrEmpty(pointsTypeCode))
                {
                    sql += " AND UPPER(PointsTypeCode) = @PointsTypeCode";
                    upperPointsTypeCode = pointsTypeCode.ToUpper();
                }

                // The parameter object always has PointsTypeCode; it is null when no code was
                // given and the clause was not added.
                entryTransactions = dapperCon.Query<EntryDetailTx>(sql, new { PointsTypeCode = upperPointsTypeCode }).ToList();

                return entryTransactions;
            }
            catch (Exception ex)
            {
                pLog.Error("[ENTRIES-DETAIL] Failed to get entry details", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns detail rows of the given type under the given headers whose FromPromotionItemID
        /// equals fromPromotionID. An empty header list gives an empty list, and a database error
        /// gives null.
        /// </summary>
        public List<EntryDetailTx> GetEntryDetailRecordsContributingBonus(SqlConnection dapperCon, EntryDetailType entryType, List<int> entryHeaderTxIdList, int fromPromotionID)
        {
            List<EntryDetailTx> entryTransactions = new List<EntryDetailTx>();

            if (entryHeaderTxIdList == null || entryHeaderTxIdList.Count == 0)
                return entryTransactions;

            try
            {
                // The entry type and header IDs go into the SQL text, while the promotion ID is a
                // Dapper parameter.
                string sql = string.Format(@"SELECT * FROM EntryDetailTx WHERE EntryType = {0} AND EntryHeaderTxID IN ({1}) AND FromPromotionItemID = @FromPromotionItemID", (int)entryType, string.Join(",", entryHeaderTxIdList));

                entryTransactions = dapperCon.Query<EntryDetailTx>(sql, new { FromPromotionItemID = fromPromotionID }).ToList();

                return entryTransactions;
            }
            catch (Exception ex)
            {
                pLog.Error("[ENTRIES-DETAIL-CONTRIBUTING-BONUS] Failed to get entry details contributing bonus records", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns detail rows of the given type under the given headers that are tied to one
        /// special day. An empty header list gives an empty list, and a database error gives null.
        /// </summary>
        public List<EntryDetailTx> GetEntryDetailRecordsSpecialDayBonus(SqlConnection dapperCon, EntryDetailType entryType, List<int> entryHeaderTxIdList, int specialDayID)
        {
            List<EntryDetailTx> entryTransactions = new List<EntryDetailTx>();

            if (entryHeaderTxIdList == null || entryHeaderTxIdList.Count == 0)
                return entryTransactions;

            try
            {
                // The special day ID is sent as a parameter; the type and header IDs are formatted
                // into the text.
                string sql = string.Format(@"SELECT * FROM EntryDetailTx WHERE EntryType = {0} AND EntryHeaderTxID IN ({1}) AND SpecialDayID = @SpecialDayID", (int)entryType, string.Join(",", entryHeaderTxIdList));

                entryTransactions = dapperCon.Query<EntryDetailTx>(sql, new { SpecialDayID = specialDayID }).ToList();

                return entryTransactions;
            }
            catch (Exception ex)
            {
                pLog.Error("[ENTRIES-DETAIL-SPECIAL-DAY-BONUS] Failed to get entry details special day bonus records", ex);
                return null;
            }
        }

        /// <summary>
        /// Get transactions for bonus which are scheduled to issue
        /// </summary>
        /// <param name="dapperCon"></param>
        /// <param name="entryType"></param>
        /// <param name="entryHeaderTxIdList"></param>
        /// <param name="dtIssueStart"></param>
        /// <param name="dtIssueEnd"></param>
        /// <param name="pointsTypeCode"></param>
        /// <returns></returns>
        public List<EntryDetailTx> GetEntryDetailRecordsScheduledBonus(SqlConnection dapperCon, EntryDetailType entryType, List<int> entryHeaderTxIdList, DateTime dtIssueStart, DateTime dtIssueEnd, string pointsTypeCode = null)
        {
            // An empty header list returns an empty list, and a database error returns null.
            List<EntryDetailTx> entryTransactions = new List<EntryDetailTx>();

            if (entryHeaderTxIdList == null || entryHeaderTxIdList.Count == 0)
                return entryTransactions;

            try
            {
                // Joins each detail row to its header to filter on the header's IssueDateTime.
                // Both ends are inclusive, so a header issued exactly at dtIssueEnd is counted.
                // Only the ten listed columns are selected, so any other EntryDetailTx properties
                // stay at their default values.
                string sql = string.Format(@"SELECT EntryDetailTx.[ID]
                            ,EntryDetailTx.[EntryHeaderTxID]
                            ,EntryDetailTx.[EntryType]
                            ,EntryDetailTx.[Entries]
                            ,EntryDetailTx.[TierRule]
                            ,EntryDetailTx.[GroupRule]
                            ,EntryDetailTx.[QualifyingCriteriaID]
                            ,EntryDetailTx.[PointsTypeCode]
                            ,EntryDetailTx.[FromPromotionItemID]
                            ,EntryDetailTx.[SpecialDayID]
                            FROM EntryDetailTx 
                            INNER JOIN EntryHeaderTx ON EntryDetailTx.EntryHeaderTxID = EntryHeaderTx.ID
                            WHERE EntryType = {0} AND EntryHeaderTxID IN ({1}) AND EntryHeaderTx.IssueDateTime >= @IssueStart AND EntryHeaderTx.IssueDateTime <= @IssueEnd", (int)entryType, string.Join(",", entryHeaderTxIdList));

                string upperPointsTypeCode = null;

                // Uses the same case-insensitive points type filter as the typed detail reader:
                // the argument is upper-cased and compared with UPPER(PointsTypeCode).
                if (!string.IsNullOrEmpty(pointsTypeCode))
                {
                    sql += " AND UPPER(PointsTypeCode) = @PointsTypeCode";
                    upperPointsTypeCode = pointsTypeCode.ToUpper();
                }

                // Start, end and the upper-cased code are all sent as Dapper parameters.
                entryTransactions = dapperCon.Query<EntryDetailTx>(sql, new { IssueStart = dtIssueStart, IssueEnd = dtIssueEnd, PointsTypeCode = upperPointsTypeCode }).ToList();

                return entryTransactions;
            }
            catch (Exception ex)
            {
                pLog.Error("[ENTRIES-DETAIL-SCHEDULED-BONUS] Failed to get entry details scheduled bonus records", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the pick-a-box tickets of the given detail rows, following the same rules as the
        /// incentivisor reader: cancelled tickets are always excluded, and redeemed ones only when
        /// includeRedeemed is false.
        /// </summary>
        public List<PickABoxTicket> GetPickABoxEntryList(SqlConnection dapperCon, List<int> entryDetailIDs, bool includeRedeemed)
        {
            List<PickABoxTicket> myPickABoxTicket = new List<PickABoxTicket>();

            // Returning early avoids an empty IN list, which SQL Server would reject.
            if (entryDetailIDs == null || entryDetailIDs.Count == 0)
                return myPickABoxTicket;

            try
            {
                string sql = "SELECT * FROM PickABoxTicket WHERE EntryDetailTxID IN (" + string.Join(",", entryDetailIDs) + ") AND Cancelled = 0 ";

                if (!includeRedeemed)
                {
                    sql += " AND Redeemed = 0 ";
                }

                // On failure the empty list is returned.
                myPickABoxTicket = dapperCon.Query<PickABoxTicket>(sql).ToList();
            }
            catch (Exception ex)
            {
                pLog.Error("[ENTRIES-PICKABOX] Failed to get PickABox tickets", ex);
            }

            return myPickABoxTicket;
        }

        /// <summary>
        /// Debug timings for functions below
        /// </summary>
        private void Start_DebugSectionTimings()
        {
            // A section already in progress is stopped and dropped, and its time is never logged.
            if (_sectionStopWatch != null)
                _sectionStopWatch.Stop();

            // A fresh watch begins at zero, so each section measures only from this call.
            _sectionStopWatch = new Stopwatch();
            _sectionStopWatch.Start();
        }

        /// <summary>
        /// Debug timings for functions below
        /// </summary>
        private void Stop_DebugSectionTimings(string section)
        {
            // Needs a prior Start on this instance; otherwise the field is null and this line
            // throws. Stopping an already stopped watch leaves its elapsed time unchanged.
            _sectionStopWatch.Stop();

            // Formats the elapsed time as hours, minutes, seconds and hundredths. For an elapsed
            // time of 1 min 5.678 s, integer division turns 678 ms into 67 and the result is
            // "00:01:05.67". Whole days are dropped, because only the Hours component is shown.
            string elapsedTime = string.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                    _sectionStopWatch.Elapsed.Hours,
                    _sectionStopWatch.Elapsed.Minutes,
                    _sectionStopWatch.Elapsed.Seconds,
                    _sectionStopWatch.Elapsed.Milliseconds / 10);

            // The section label and formatted time are written at Debug level to the timings
            // logger.
            tLog.Debug("[SECTION TIMING] - " + section + " --> " + elapsedTime);
        }

        /// <summary>
        /// Get redeemed voucher list for entry detail list
        /// </summary>
        /// <param name="dapperCon"></param>
        /// <param name="entryDetailIDs">List of entry detail transactions ids to use in search ticket list</param>
        /// <returns></returns>
        public List<VoucherTicket> GetRedeemedVoucherEntryList(SqlConnection dapperCon, List<int> entryDetailIDs)
        {
            // The result starts empty, so no IDs or a failure returns an empty list.
            List<VoucherTicket> myVoucherRedeemedList = new List<VoucherTicket>();

            if (entryDetailIDs == null || entryDetailIDs.Count == 0)
                return myVoucherRedeemedList;

            try
            {
                // Only the Redeemed flag is tested, so a voucher that is both redeemed and
                // cancelled appears here and also in the cancelled list.
                string sql = "SELECT * FROM VoucherTicket WHERE EntryDetailTxID IN (" + string.Join(",", entryDetailIDs) + ") AND Redeemed = 1";

                myVoucherRedeemedList = dapperCon.Query<VoucherTicket>(sql).ToList();
            }
            catch (Exception ex)
            {
                pLog.Error("[ENTRIES-VOUCHER] Failed to get redeemed voucher tickets", ex);
            }

            return myVoucherRedeemedList;
        }

        /// <summary>
        /// Get cancelled voucher list for entry detail list
        /// </summary>
        /// <param name="dapperCon"></param>
        /// <param name="entryDetailIDs">List of entry detail transactions ids to use in search ticket list</param>
        /// <returns></returns>
        public List<VoucherTicket> GetCancelledVoucherEntryList(SqlConnection dapperCon, List<int> entryDetailIDs)
        {
            // The result starts empty, so no IDs or a failure returns an empty list.
            List<VoucherTicket> myCancelledVoucherList = new List<VoucherTicket>();

            if (entryDetailIDs == null || entryDetailIDs.Count == 0)
                return myCancelledVoucherList;

            try
            {
                // Only the Cancelled flag is tested, so cancelled vouchers are returned whether or
                // not they were redeemed.
                string sql = "SELECT * FROM VoucherTicket WHERE EntryDetailTxID IN (" + string.Join(",", entryDetailIDs) + ") AND Cancelled = 1";

                myCancelledVoucherList = dapperCon.Query<VoucherTicket>(sql).ToList();
            }
            catch (Exception ex)
            {
                pLog.Error("[ENTRIES-VOUCHER] Failed to get cancelled voucher tickets", ex);
            }

            return myCancelledVoucherList;
        }

        /// <summary>
        /// Method will identify if any entries exist for the supplied account and promotion and return true of false response
        /// </summary>
        /// <param name="dapperCon">SQL connection dapper object</param>
        /// <param name="type">Promotion game type</param>
        /// <param name="promotionItemID">Promotion ID</param>
        /// <param name="accountNumber">Acccounts to test if entries</param>
        /// <returns>True if entries are found, false if no entries exist</returns>
        public bool HasAnyEntries(SqlConnection dapperCon, PromotionItemType type, int promotionItemID, string accountNumber)
        {
            // Nothing is caught here, so a database error reaches the caller. The promotion item
            // filter is on the ticket row's own PromotionItemID, while the account comes through
            // the joined header.
            switch (type)
            {
                case PromotionItemType.Vouchers:
                    // Counts uncancelled voucher rows. The CancelledEntries alias does not affect
                    // the result, because only the first column of the first row is read. COUNT
                    // gives 0 when nothing matches, which returns false.
                    const string voucherFindEntriesQuery = @"SELECT COUNT(VT.ID) AS CancelledEntries FROM VoucherTicket VT
                                        INNER JOIN EntryDetailTx EDTx ON VT.EntryDetailTxID = EDTx.ID
                                        INNER JOIN EntryHeaderTx EHTx ON EDTx.EntryHeaderTxID = EHTx.ID
                                        WHERE VT.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND Cancelled = 0";

                    int? countVouchers = dapperCon.Query<int?>(voucherFindEntriesQuery, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    // True only for a positive count.
                    return countVouchers.HasValue && countVouchers.Value > 0;

                case PromotionItemType.ElectronicDraw:
                    // Draw tickets carry a TicketCount per row, so these are summed. With no
                    // matching rows SUM returns NULL, the nullable int has no value, and the
                    // method returns false. Rows that all have a TicketCount of zero also give
                    // false.
                    const string electronicFindEntriesQuery = @"SELECT SUM(EDT.TicketCount) AS CancelledEntries FROM ElectronicDrawTicket EDT
                                        INNER JOIN EntryDetailTx EDTx ON EDT.EntryDetailTxID = EDTx.ID
                                        INNER JOIN EntryHeaderTx EHTx ON EDTx.EntryHeaderTxID = EHTx.ID
                                        WHERE EDT.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND Cancelled = 0";

                    int? countElectronic = dapperCon.Query<int?>(electronicFindEntriesQuery, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    return countElectronic.HasValue && countElectronic.Value > 0;
                case PromotionItemType.ManualDraw:
                    // Follows the manual draw counterpart of the electronic rule: uncancelled
                    // rows' TicketCount values are summed, and NULL or zero returns false.
                    const string manualFindEntriesQuery = @"SELECT SUM(MDT.TicketCount) AS CancelledEntries FROM ManualDrawTicket MDT
                                        INNER JOIN EntryDetailTx EDTx ON MDT.EntryDetailTxID = EDTx.ID
                                        INNER JOIN EntryHeaderTx EHTx ON EDTx.EntryHeaderTxID = EHTx.ID
                                        WHERE MDT.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND Cancelled = 0";

                    int? countManual = dapperCon.Query<int?>(manualFindEntriesQuery, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    return countManual.HasValue && countManual.Value > 0;
                case PromotionItemType.Incentivisor:
                    // Counts uncancelled incentivisor rows, the same way vouchers are counted.
                    const string incentivisorFindEntriesQuery = @"SELECT COUNT(IT.ID) AS CancelledEntries FROM IncentivisorTicket IT
                                        INNER JOIN EntryDetailTx EDTx ON IT.EntryDetailTxID = EDTx.ID
                                        INNER JOIN EntryHeaderTx EHTx ON EDTx.EntryHeaderTxID = EHTx.ID
                                        WHERE IT.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND Cancelled = 0";

                    int? countIncentivisor = dapperCon.Query<int?>(incentivisorFindEntriesQuery, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    return countIncentivisor.HasValue && countIncentivisor.Value > 0;
                default:
                    // Pick-a-box and any other type throw here rather than returning false.
                    throw new NotImplementedException("The game could not be identified to test if any entries exist for account and promotion");
            }
        }

        /// <summary>
        /// Get the total entries of type for a promotion and account
        /// </summary>
        /// <param name="dapperCon">SQL connection dapper object</param>
        /// <param name="type">Promotion game type</param>
        /// <param name="promotionItemID">Promotion ID</param>
        /// <param name="accountNumber">Acccounts to test if entries</param>
        /// <returns></returns>
        public int GetTotalEntries(SqlConnection dapperCon, PromotionItemType type, int promotionItemID, string accountNumber)
        {
            // Starts at 0, so an empty SUM (NULL) leaves the result at 0. Unlike HasAnyEntries,
            // the promotion item filter is on the header's PromotionItemID. Only Cancelled is
            // tested, so redeemed tickets still count. Database errors propagate.
            string query = null;
            int calculatedCountReturn = 0;

            switch (type)
            {
                case PromotionItemType.Vouchers:
                    // One voucher row is one entry, so rows are counted: five uncancelled vouchers
                    // return 5.
                    query = @"SELECT COUNT(VT.ID) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN VoucherTicket VT ON VT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND Cancelled = 0";

                    int? countVouchers = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    // COUNT never returns NULL, so this branch always takes the value.
                    if (countVouchers.HasValue)
                        calculatedCountReturn = countVouchers.Value;

                    break;

                case PromotionItemType.ElectronicDraw:
                    // The uncancelled ticket rows' counts are summed, so a detail of 10 entries
                    // split over two range rows adds 10.
                    query = @"SELECT SUM(EDT.TicketCount) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN ElectronicDrawTicket EDT ON EDT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND Cancelled = 0";

                    int? countEletronicDraw = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    if (countEletronicDraw.HasValue)
                        calculatedCountReturn = countEletronicDraw.Value;

                    break;

                case PromotionItemType.ManualDraw:
                    // Sums TicketCount over uncancelled manual draw rows. Two rows of 4 and 6
                    // return 10.
                    query = @"SELECT SUM(MDT.TicketCount) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN ManualDrawTicket MDT ON MDT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND Cancelled = 0";

                    int? countManualDraw = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    if (countManualDraw.HasValue)
                        calculatedCountReturn = countManualDraw.Value;

                    break;

                case PromotionItemType.Incentivisor:
                    // Counts one per uncancelled incentivisor row.
                    query = @"SELECT COUNT(IT.ID) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN IncentivisorTicket IT ON IT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND Cancelled = 0";

                    int? countIncentivitorDraw = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    if (countIncentivitorDraw.HasValue)
                        calculatedCountReturn = countIncentivitorDraw.Value;

                    break;

                default:
                    // Pick-a-box and any other type throw instead of returning 0.
                    throw new NotImplementedException("The game could not be identified to calculate tickets");
            }

            return calculatedCountReturn;
        }

        /// <summary>
        /// Gets number of contributing bonus entries in a specified promotion for an account
        /// </summary>
        /// <param name="dapperCon">SQL connection dapper object</param>
        /// <param name="type">Promotion game type</param>
        /// <param name="promotionItemID">Promotion ID</param>
        /// <param name="contributeToPromotionItemID">Promotion ID that the contribution bonus is linked to</param>
        /// <param name="accountNumber">Acccounts to test if entries</param>
        /// <returns></returns>
        public int GetTotalContributingBonusEntries(SqlConnection dapperCon, PromotionItemType type, int promotionItemID, int contributeToPromotionItemID, string accountNumber)
        {
            // Uses the same counting rules as GetTotalEntries, narrowed to detail rows whose
            // EntryType is the contribution value. The promotion filter is on the header's
            // PromotionItemID, and errors propagate.
            string query = null;
            int calculatedCountReturn = 0;

            switch (type)
            {
                case PromotionItemType.Vouchers:
                    // The enum value is formatted into the SQL as an integer, while the promotion
                    // and account are Dapper parameters.
                    query = string.Format(@"SELECT COUNT(VT.ID) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN VoucherTicket VT ON VT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND EntryType = {0} AND Cancelled = 0", (int)EntryDetailType.Contribution);

                    int? countVouchers = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    // 0 is kept when no value comes back.
                    if (countVouchers.HasValue)
                        calculatedCountReturn = countVouchers.Value;

                    break;

                case PromotionItemType.ElectronicDraw:
                    // As in GetTotalEntries, the uncancelled draw ticket rows' counts are summed.
                    query = string.Format(@"SELECT SUM(EDT.TicketCount) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN ElectronicDrawTicket EDT ON EDT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND EntryType = {0} AND Cancelled = 0", (int)EntryDetailType.Contribution);

                    int? countEletronicDraw = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    if (countEletronicDraw.HasValue)
                        calculatedCountReturn = countEletronicDraw.Value;

                    break;

                case PromotionItemType.ManualDraw:
                    // Sums the TicketCount of uncancelled manual draw rows under contribution
                    // detail rows, and gives 0 when there are none.
                    query = string.Format(@"SELECT SUM(MDT.TicketCount) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN ManualDrawTicket MDT ON MDT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND EntryType = {0} AND Cancelled = 0", (int)EntryDetailType.Contribution);

                    int? countManualDraw = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    if (countManualDraw.HasValue)
                        calculatedCountReturn = countManualDraw.Value;

                    break;

                case PromotionItemType.Incentivisor:
                    // Counts incentivisor rows under contribution detail rows, one per uncancelled
                    // ticket.
                    query = string.Format(@"SELECT COUNT(IT.ID) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN IncentivisorTicket IT ON IT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND EntryType = {0} AND Cancelled = 0", (int)EntryDetailType.Contribution);

                    int? countIncentivitorDraw = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    if (countIncentivitorDraw.HasValue)
                        calculatedCountReturn = countIncentivitorDraw.Value;

                    break;

                default:
                    // Pick-a-box and any other type throw.
                    throw new NotImplementedException("The game could not be identified to calculate contributing bonus tickets");
            }

            return calculatedCountReturn;
        }

        /// <summary>
        /// Gets points entries in a promotion
        /// </summary>
        /// <param name="dapperCon">SQL connection dapper object</param>
        /// <param name="type">Promotion game type</param>
        /// <param name="promotionItemID">Promotion ID</param>
        /// <param name="accountNumber">Acccounts to test if entries</param>
        /// <returns></returns>
        public int GetTotalPointsEntries(SqlConnection dapperCon, PromotionItemType type, int promotionItemID, string accountNumber)
        {
            // Uses GetTotalEntries' counting, restricted to detail rows of the points entry type.
            // Vouchers and incentivisor tickets are counted per row, and draws are summed by
            // TicketCount.
            string query = null;
            int calculatedCountReturn = 0;

            switch (type)
            {
                case PromotionItemType.Vouchers:
                    // Voucher rows under points detail rows are counted. Redeemed vouchers still
                    // count, because only Cancelled is tested.
                    query = string.Format(@"SELECT COUNT(VT.ID) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN VoucherTicket VT ON VT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND EntryType = {0} AND Cancelled = 0", (int)EntryDetailType.Points);

                    int? countVouchers = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    if (countVouchers.HasValue)
                        calculatedCountReturn = countVouchers.Value;

                    break;

                case PromotionItemType.ElectronicDraw:
                    // The uncancelled draw ticket rows' counts are summed.
                    query = string.Format(@"SELECT SUM(EDT.TicketCount) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN ElectronicDrawTicket EDT ON EDT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND EntryType = {0} AND Cancelled = 0", (int)EntryDetailType.Points);

                    int? countEletronicDraw = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    if (countEletronicDraw.HasValue)
                        calculatedCountReturn = countEletronicDraw.Value;

                    break;

                case PromotionItemType.ManualDraw:
                    // A NULL sum, when there are no rows, leaves the result at 0.
                    query = string.Format(@"SELECT SUM(MDT.TicketCount) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN ManualDrawTicket MDT ON MDT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND EntryType = {0} AND Cancelled = 0", (int)EntryDetailType.Points);

                    int? countManualDraw = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    if (countManualDraw.HasValue)
                        calculatedCountReturn = countManualDraw.Value;

                    break;

                case PromotionItemType.Incentivisor:
                    // Counts one per uncancelled incentivisor row under points detail rows.
                    query = string.Format(@"SELECT COUNT(IT.ID) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN IncentivisorTicket IT ON IT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND EntryType = {0} AND Cancelled = 0", (int)EntryDetailType.Points);

                    int? countIncentivitorDraw = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    if (countIncentivitorDraw.HasValue)
                        calculatedCountReturn = countIncentivitorDraw.Value;

                    break;

                default:
                    // Pick-a-box and any other type throw.
                    throw new NotImplementedException("The game could not be identified to calculate points tickets");
            }

            return calculatedCountReturn;
        }

        /// <summary>
        /// Gets visit entries in a promotion
        /// </summary>
        /// <param name="dapperCon">SQL connection dapper object</param>
        /// <param name="type">Promotion game type</param>
        /// <param name="promotionItemID">Promotion ID</param>
        /// <param name="accountNumber">Acccounts to test if entries</param>
        /// <returns></returns>
        public int GetTotalVisitEntries(SqlConnection dapperCon, PromotionItemType type, int promotionItemID, string accountNumber)
        {
            // Uses the same counting as GetTotalEntries, limited to detail rows of the visit entry
            // type. Errors propagate to the caller.
            string query = null;
            int calculatedCountReturn = 0;

            switch (type)
            {
                case PromotionItemType.Vouchers:
                    // Counts uncancelled voucher rows under visit detail rows.
                    query = string.Format(@"SELECT COUNT(VT.ID) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN VoucherTicket VT ON VT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND EntryType = {0} AND Cancelled = 0", (int)EntryDetailType.Visit);

                    int? countVouchers = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    if (countVouchers.HasValue)
                        calculatedCountReturn = countVouchers.Value;

                    break;

                case PromotionItemType.ElectronicDraw:
                    // The uncancelled draw ticket rows' counts are summed.
                    query = string.Format(@"SELECT SUM(EDT.TicketCount) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN ElectronicDrawTicket EDT ON EDT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND EntryType = {0} AND Cancelled = 0", (int)EntryDetailType.Visit);

                    int? countEletronicDraw = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    if (countEletronicDraw.HasValue)
                        calculatedCountReturn = countEletronicDraw.Value;

                    break;

                case PromotionItemType.ManualDraw:
                    // Sums TicketCount over uncancelled manual draw rows under visit detail rows,
                    // and gives 0 when none exist.
                    query = string.Format(@"SELECT SUM(MDT.TicketCount) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN ManualDrawTicket MDT ON MDT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND EntryType = {0} AND Cancelled = 0", (int)EntryDetailType.Visit);

                    int? countManualDraw = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    if (countManualDraw.HasValue)
                        calculatedCountReturn = countManualDraw.Value;

                    break;

                case PromotionItemType.Incentivisor:
                    // Counts one per uncancelled incentivisor row.
                    query = string.Format(@"SELECT COUNT(IT.ID) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN IncentivisorTicket IT ON IT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND EntryType = {0} AND Cancelled = 0", (int)EntryDetailType.Visit);

                    int? countIncentivitorDraw = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    if (countIncentivitorDraw.HasValue)
                        calculatedCountReturn = countIncentivitorDraw.Value;

                    break;

                default:
                    // Pick-a-box and any other type throw.
                    throw new NotImplementedException("The game could not be identified to calculate visits tickets");
            }

            return calculatedCountReturn;
        }

        /// <summary>
        /// Gets free entries in a promotion
        /// </summary>
        /// <param name="dapperCon">SQL connection dapper object</param>
        /// <param name="type">Promotion game type</param>
        /// <param name="promotionItemID">Promotion ID</param>
        /// <param name="accountNumber">Acccounts to test if entries</param>
        /// <returns></returns>
        public int GetTotalFreeEntries(SqlConnection dapperCon, PromotionItemType type, int promotionItemID, string accountNumber)
        {
            // Uses the same counting as GetTotalEntries, limited to detail rows of the free entry
            // type. Errors propagate.
            string query = null;
            int calculatedCountReturn = 0;

            switch (type)
            {
                case PromotionItemType.Vouchers:
                    // Counts uncancelled voucher rows under free detail rows.
                    query = string.Format(@"SELECT COUNT(VT.ID) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN VoucherTicket VT ON VT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND EntryType = {0} AND Cancelled = 0", (int)EntryDetailType.Free);

                    int? countVouchers = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    if (countVouchers.HasValue)
                        calculatedCountReturn = countVouchers.Value;

                    break;

                case PromotionItemType.ElectronicDraw:
                    // The uncancelled draw ticket rows' counts are summed.
                    query = string.Format(@"SELECT SUM(EDT.TicketCount) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN ElectronicDrawTicket EDT ON EDT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND EntryType = {0} AND Cancelled = 0", (int)EntryDetailType.Free);

                    int? countEletronicDraw = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    if (countEletronicDraw.HasValue)
                        calculatedCountReturn = countEletronicDraw.Value;

                    break;

                case PromotionItemType.ManualDraw:
                    // Sums TicketCount over uncancelled manual draw rows under free detail rows,
                    // and gives 0 when none exist.
                    query = string.Format(@"SELECT SUM(MDT.TicketCount) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN ManualDrawTicket MDT ON MDT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND EntryType = {0} AND Cancelled = 0", (int)EntryDetailType.Free);

                    int? countManualDraw = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    if (countManualDraw.HasValue)
                        calculatedCountReturn = countManualDraw.Value;

                    break;

                case PromotionItemType.Incentivisor:
                    // Counts one per uncancelled incentivisor row.
                    query = string.Format(@"SELECT COUNT(IT.ID) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN IncentivisorTicket IT ON IT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND EntryType = {0} AND Cancelled = 0", (int)EntryDetailType.Free);

                    int? countIncentivitorDraw = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    if (countIncentivitorDraw.HasValue)
                        calculatedCountReturn = countIncentivitorDraw.Value;

                    break;

                default:
                    // Pick-a-box and any other type throw.
                    throw new NotImplementedException("The game could not be identified to calculate free tickets");
            }

            return calculatedCountReturn;
        }

        /// <summary>
        /// Gets purchase entries in a promotion
        /// </summary>
        /// <param name="dapperCon">SQL connection dapper object</param>
        /// <param name="type">Promotion game type</param>
        /// <param name="promotionItemID">Promotion ID</param>
        /// <param name="accountNumber">Acccounts to test if entries</param>
        /// <returns></returns>
        public int GetTotalPurchaseEntries(SqlConnection dapperCon, PromotionItemType type, int promotionItemID, string accountNumber)
        {
            // Uses the same counting as GetTotalEntries, limited to detail rows of the purchase
            // entry type. Errors propagate.
            string query = null;
            int calculatedCountReturn = 0;

            switch (type)
            {
                case PromotionItemType.Vouchers:
                    // Counts uncancelled voucher rows under purchase detail rows.
                    query = string.Format(@"SELECT COUNT(VT.ID) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN VoucherTicket VT ON VT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND EntryType = {0} AND Cancelled = 0", (int)EntryDetailType.Purchase);

                    int? countVouchers = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    if (countVouchers.HasValue)
                        calculatedCountReturn = countVouchers.Value;

                    break;

                case PromotionItemType.ElectronicDraw:
                    // The uncancelled draw ticket rows' counts are summed.
                    query = string.Format(@"SELECT SUM(EDT.TicketCount) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN ElectronicDrawTicket EDT ON EDT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND EntryType = {0} AND Cancelled = 0", (int)EntryDetailType.Purchase);

                    int? countEletronicDraw = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    if (countEletronicDraw.HasValue)
                        calculatedCountReturn = countEletronicDraw.Value;

                    break;

                case PromotionItemType.ManualDraw:
                    // Sums TicketCount over uncancelled manual draw rows under purchase detail
                    // rows, and gives 0 when none exist.
                    query = string.Format(@"SELECT SUM(MDT.TicketCount) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN ManualDrawTicket MDT ON MDT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND EntryType = {0} AND Cancelled = 0", (int)EntryDetailType.Purchase);

                    int? countManualDraw = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    if (countManualDraw.HasValue)
                        calculatedCountReturn = countManualDraw.Value;

                    break;

                case PromotionItemType.Incentivisor:
                    // Counts one per uncancelled incentivisor row.
                    query = string.Format(@"SELECT COUNT(IT.ID) AS Entries
                            FROM EntryHeaderTx EHTx
                            INNER JOIN EntryDetailTx EDTx ON EHTx.ID = EDTx.EntryHeaderTxID
                            INNER JOIN IncentivisorTicket IT ON IT.EntryDetailTxID = EDTx.ID
                            WHERE EHTx.PromotionItemID = @PromotionItemID AND AccountNumber = @AccountNumber AND EntryType = {0} AND Cancelled = 0", (int)EntryDetailType.Purchase);

                    int? countIncentivitorDraw = dapperCon.Query<int?>(query, new { PromotionItemID = promotionItemID, AccountNumber = accountNumber }).FirstOrDefault();

                    if (countIncentivitorDraw.HasValue)
                        calculatedCountReturn = countIncentivitorDraw.Value;

                    break;

                default:
                    // Pick-a-box and any other type throw.
                    throw new NotImplementedException("The game could not be identified to calculate purchased tickets");
            }

            return calculatedCountReturn;
        }
    }
}
