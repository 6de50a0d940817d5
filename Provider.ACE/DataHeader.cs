/*
 * Exposes the provider header interface over one ServiceCaller built for a single server address.
 * Each data call passes its arguments, sometimes packed into a request DTO, to the matching
 * asynchronous ServiceCaller method and blocks on the task's Result, so callers get synchronous
 * answers. The constructor creates the caller and waits on a connection test, logging a failure
 * instead of throwing. Operations this provider lacks throw NotSupportedException,
 * GetProviderFeatures returns a fixed capability set, and Dispose releases the caller.
 */
using System;
using System.Collections.Generic;
using Models.System.DTO.Provider;
using log4net;
using Provider.Interfaces;
using Models.System.Enumerations.Payments;

namespace Provider.ACE
{
    public class DataHeader : IProviderHeader, IDisposable
    {
        /// <summary>
        /// Static logger shared by every instance; in this class only the constructor writes to it.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("provider");
        private readonly string _serverAddress = "";
        private string _module = "PROVIDER";
        private object _client;
        private Guid _sessionGroup;
        /// <summary>
        /// Every forwarding call goes through this field; if the ServiceCaller constructor throws,
        /// it stays null, which is why Dispose checks it.
        /// </summary>
        private ServiceCaller m_serviceCaller;

        public DataHeader(string strServerAddress)
        {
            _sessionGroup = Guid.NewGuid();
            _serverAddress = strServerAddress;

            // Wait blocks until the connection test finishes and wraps any failure in an
            // AggregateException; the catch logs it, so the object is still built even when the
            // server is unreachable.
            try
            {
                m_serviceCaller = new ServiceCaller(_serverAddress);
                m_serviceCaller.TestConnection().Wait();
            }
            catch (Exception e)
            {
                log.Error("[Provider.ACE] Failed to connect to Ace Provider", e);
            }
        }

        #region Guest Calls

        public GuestBalanceDTO GetGuestBalancesByAccountNumber(bool includeGuestInfo, string strAccountNumber)
        {
            // Reading Result blocks the calling thread until the service replies, and a failed
            // call surfaces as an AggregateException here rather than as the inner exception.
            return m_serviceCaller.GetGuestBalancesByAccountNumber(includeGuestInfo, strAccountNumber).Result;
        }

        public GuestInfo GetGuestInfoByAccountNumber(string strAccountNumber)
        {
            return m_serviceCaller.GetGuestInfoByAccountNumber(strAccountNumber).Result;
        }

        public GuestInfo GetGuestInfoByCardNumber(string strCardNumber)
        {
            return m_serviceCaller.GetGuestInfoByCardNumber(strCardNumber).Result;
        }

        public GuestPoints GetGuestPlayByAccountNumber(bool bIncludeGuestInfo, string strAccountNumber,
            DateTime dtStartDate, DateTime dtEndDate, List<string> lsAreas, Guid? gGameUID)
        {
            // A null game id becomes Guid.Empty, so a call with gGameUID = null sends an all-empty
            // GameIdentifier alongside the date range and area list.
            PlayRequestDTO req = new PlayRequestDTO
            {
                AreaList = lsAreas,
                EndDateTime = dtEndDate,
                StartDateTime = dtStartDate,
                GameIdentifier = gGameUID ?? Guid.Empty,
                Identifier = strAccountNumber,
                IncludeGuestInfo = bIncludeGuestInfo,
            };
            return m_serviceCaller.GetGuestPlayByAccountNumber(req).Result;
        }

        public GuestPoints GetGuestPlayByCardNumber(bool bIncludeGuestInfo, string strCardNumber, DateTime dtStartDate, DateTime dtEndDate,
            List<string> lsAreas, Guid? gGameUID)
        {
            // Same request shape as the account variant; only the Identifier carries a card number
            // instead of an account number.
            PlayRequestDTO req = new PlayRequestDTO
            {
                AreaList = lsAreas,
                EndDateTime = dtEndDate,
                StartDateTime = dtStartDate,
                GameIdentifier = gGameUID ?? Guid.Empty,
                Identifier = strCardNumber,
                IncludeGuestInfo = bIncludeGuestInfo,
            };
            return m_serviceCaller.GetGuestPlayByCardNumber(req).Result;
        }

        public GuestVisits GetGuestVisitsByAccount(bool bIncludeGuestInfo, string strAccountNumber, DateTime dtStartDate, DateTime dtEndDate)
        {
            // Visit requests carry no area list or game id, only the identifier, the date range
            // and the guest-info flag.
            VisitRequestDTO req = new VisitRequestDTO
            {
                EndDateTime = dtEndDate,
                StartDateTime = dtStartDate,
                Identifier = strAccountNumber,
                IncludeGuestInfo = bIncludeGuestInfo,
            };
            return m_serviceCaller.GetGuestVisitsByAccount(req).Result;
        }

        public GuestBalanceDTO GetGuestBalancesByCardNumber(bool includeGuestInfo, string strCardNumber)
        {
            return m_serviceCaller.GetGuestBalancesByCardNumber(includeGuestInfo, strCardNumber).Result;
        }

        public object GetGuestSummaryByAccountNumber(string strAccountNumber)
        {
            // Unsupported by this provider; any call throws at once without touching the service.
            throw new NotSupportedException();
        }

        public SegmentationResultDTO GetPlayerSearch(SegmentationSearchDTO searchData)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region Jackpot Calls

        public SpecialDatesDTO GetSpecialDates(string strAccountNumber)
        {
            return m_serviceCaller.GetSpecialDates(strAccountNumber).Result;
        }

        /// <summary>
        /// Neither jackpot query is served by this provider, so both throw NotSupportedException.
        /// </summary>
        public JackpotPayoutDTO GetJackpotPayouts(DateTime dtStart, DateTime dtEnd, int numberOfLines)
        {
            throw new NotSupportedException();
        }

        public MachineJackpotResponseDTO GetMachineJackpots(string strBankSlot, int numberOfLines)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region Provider Utility Calls


        public bool TestConnection()
        {
            // Unlike the constructor's test, this one lets a failed call propagate to the caller
            // as an exception.
            return m_serviceCaller.TestConnection().Result;
        }

        public void Dispose()
        {
            // The null check covers an instance whose ServiceCaller could not be created in the
            // constructor.
            if (m_serviceCaller != null)
                m_serviceCaller.Dispose();
        }


        public RevenueCentersDTO GetRevenueCenters()
        {
            return m_serviceCaller.GetRevenueCenters().Result;
        }


        /// <summary>
        ///     Handles the points redemption using a card number
        /// </summary>
        public Base DoPointsRedemptionByCard(string strPin, int iTerminalID, string strCardNumber, string strAccountNumber, string strRevenueCentreID,
            int pointsAmount, int numberOfEntries, string strComments)
        {
            // Both the card number and the account number are passed through unchanged, along with
            // the pin, terminal, revenue centre, point amount and entry count.
            return
                m_serviceCaller.DoPointsRedemptionByCard(strPin, iTerminalID, strCardNumber, strAccountNumber, strRevenueCentreID, pointsAmount,
                    numberOfEntries, strComments).Result;
        }

        /// <summary>
        ///     Handles the points redemption using an account number
        /// </summary>
        public Base DoPointsRedemptionByAccount(string strPin, int iTerminalID, string strAccountNumber, string strRevenueCentreID, int pointsAmount,
            int numberOfEntries, string strComments)
        {
            // Same as the card variant but without a card number, so the account number alone
            // identifies the guest.
            return
                m_serviceCaller.DoPointsRedemptionByAccount(strPin, iTerminalID, strAccountNumber, strRevenueCentreID, pointsAmount, numberOfEntries,
                    strComments).Result;
        }

        public Base ProcessPayment(int paymentTxID, PaymentDistributionType paymentDistributionType, PaymentTypes paymentType, string strPin,
            int iTerminalID, string strIdentifier, double amount, string strComments)
        {
            // The identifier and amount are forwarded as given; the distribution and payment types
            // decide how the service applies the payment.
            return
                m_serviceCaller.ProcessPayment(paymentTxID, paymentDistributionType, paymentType, strPin, iTerminalID, strIdentifier, amount,
                    strComments).Result;
        }

        public QualifierSegmentationPlayerCheck_ResultDTO QualifierSegmentationPlayerCheck(string strAccountNumber, QualifierSegmentationPlayerCheckDTO segmentationRequest)
        {
            // Throws because segmentation is not offered, which matches CanSegmentQualifiers being
            // false in GetProviderFeatures.
            throw new NotSupportedException();
        }

        public ProviderFeatureDTO GetProviderFeatures()
        {
            // The flags are constants and do not depend on the server, so this answer is the same
            // whether or not the connection test passed.
            return new ProviderFeatureDTO
            {
                CanBalance = true,
                CanFree = true,
                CanPayout = true,
                CanPointsEarn = true,
                CanPurchase = true,
                CanVisitEarn = true,
                CanSegmentQualifiers = false,
            };
        }

        #endregion  Provider Utility Calls
    }
}
