using DataAccess.DataSource;
using Models.System;
using Models.System.DTO.Engine;
using Models.System.DTO.Provider;
using RuleEngine.Implementations;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace RuleEngine.Interfaces
{
    /// <summary>
    /// Contract for totalling a guest's progress under a promotion and the amounts and points
    /// already issued to them. CalculateTotals takes the qualification by ref, so it writes its
    /// results into the caller's object rather than returning them. TotalIssued expects a detail
    /// list that the caller has already filtered to issued points, the applied group and current
    /// vintages. The caller should not rely on TotalIssued to do that filtering itself. When the
    /// detail list is empty, TotalIssued skips the database read altogether. The values it returns
    /// then do not come from the database. TotalIssued takes the same database service and open
    /// connection as the tier contract, so both sets of calls can run on one connection.
    /// </summary>
    public interface ITotal
    {
        /// <summary>
        /// Package the parameter values (mathematical values, and tier queulfications) for consumption
        /// by the business rules calculations. Run the business rules calculations for total
        /// points, visits, purchase, injection, and award (total award is always derived from the total points
        /// achieved whereas promotion awards are derived from the total injections value computed).
        /// </summary>
        /// <param name="promotionItem">Contains the promotoin to be processed</param>
        /// <param name="groupApplied">Contains the group definition for attributes and scenarios this guest resides to.</param>
        /// <param name="guestInfo">Contains the guest or member info who requested this enquiry.</param>
        /// <param name="qualification">Represents all the additions to the criteria values.</param>
        void CalculateTotals(ref QItemDTO qualification, PromotionItem promotionItem, GuestInfo guestInfo, Models.System.Group groupApplied);

        /// <summary>
        /// Sums up the issued amounts (Plowables only) and points remaining for all the detail tx records related to this promotion
        /// and member (if priority), for current vintages (EXPIRY!=E). This is used for award/reward combined total
        /// depending on the business metric associated. Skips database read for speed if the detail tx list has zero
        /// records.
        /// </summary>
        /// <param name="detailTxList">Detail tx records for entry header records related to this promotion. This list contains
        /// details related to issued points only. This list has already been filtered based on group (if priority) % current vintages.</param>
        /// <param name="promotionItem">Contains the definition for the promotion under consideration which needs
        /// to be applied to each member account (if priority) to simulate where they are to reach in that promotion.</param>
        /// <returns>Issued amount, points remaining values</returns>
        TotalsDDF TotalIssued(DataService db, SqlConnection dapperCon, List<EntryDetailTx> detailTxList,
            PromotionItem promotionItem, GuestInfo guestInfo);

    }
}
