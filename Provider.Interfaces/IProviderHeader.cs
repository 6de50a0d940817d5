/*
 * Declares the calls a provider implementation must answer: guest balances, details, play, visits
 * and special dates, jackpot and revenue-centre queries, points redemption, payments, player
 * search, segmentation checks, feature lists and a connection test. Most guest lookups come in
 * pairs, one keyed by account number and one by card number. Results come back as DTOs, with Base
 * returned by the redemption and payment calls.
 */
using System;
using System.Collections.Generic;
using Models.System.DTO.Provider;
using Models.System.Enumerations.Payments;

namespace Provider.Interfaces
{
    /// <summary>
    /// What every player-tracking provider (and the Wrapper that routes to them) answers.
    /// </summary>
    public interface IProviderHeader
    {
        /// <summary>
        /// Tier calls this with includeGuestInfo false and reads Success and PointsTypes from the
        /// result.
        /// </summary>
        GuestBalanceDTO GetGuestBalancesByAccountNumber(bool includeGuestInfo, string strAccountNumber);
        GuestBalanceDTO GetGuestBalancesByCardNumber(bool includeGuestInfo, string strCardNumber);
        GuestInfo GetGuestInfoByAccountNumber(string strAccountNumber);
        GuestInfo GetGuestInfoByCardNumber(string strCardNumber);
        GuestPoints GetGuestPlayByAccountNumber(bool bIncludeGuestInfo, string strAccountNumber, DateTime dtStartDate, DateTime dtEndDate, List<string> lsAreas, Guid? gGameUID);
        GuestPoints GetGuestPlayByCardNumber(bool bIncludeGuestInfo, string strCardNumber, DateTime dtStartDate, DateTime dtEndDate, List<string> lsAreas, Guid? gGameUID);
        /// <summary>
        /// Returns object, so a caller must know which concrete type the provider in use sends
        /// back.
        /// </summary>
        object GetGuestSummaryByAccountNumber(string strAccountNumber);
        GuestVisits GetGuestVisitsByAccount(bool bIncludeGuestInfo, string strAccountNumber, DateTime dtStartDate, DateTime dtEndDate);
        JackpotPayoutDTO GetJackpotPayouts(DateTime dtStart, DateTime dtEnd, int numberOfLines);
        SpecialDatesDTO GetSpecialDates(string strAccountNumber);
        bool TestConnection();
        MachineJackpotResponseDTO GetMachineJackpots(string strBankSlot, int numberOfLines);
        RevenueCentersDTO GetRevenueCenters();
        /// <summary>
        /// The card variant takes both the card and the account number, unlike the account variant
        /// below.
        /// </summary>
        Base DoPointsRedemptionByCard(string strPin, int iTerminalID, string strCardNumber, string strAccountNumber, string strRevenueCentreID, int pointsAmount, int numberOfEntries, string strComments);
        Base DoPointsRedemptionByAccount(string strPin, int iTerminalID, string strAccountNumber, string strRevenueCentreID, int pointsAmount, int numberOfEntries, string strComments);
        SegmentationResultDTO GetPlayerSearch(SegmentationSearchDTO searchData);
        Base ProcessPayment(int paymentTxID, PaymentDistributionType paymentDistributionType, PaymentTypes paymentType, string strPin, int iTerminalID, string strIdentifier, double amount, string strComments);
        QualifierSegmentationPlayerCheck_ResultDTO QualifierSegmentationPlayerCheck(string strAccountNumber, QualifierSegmentationPlayerCheckDTO segmentationRequest);
        ProviderFeatureDTO GetProviderFeatures();
    }
}
