/*
 * Finds a guest's bonus payment records that are still open to payment and pays out a single
 * record through a provider. GetQualifications wraps each open record in a BonusQItem tagged with
 * the Bonusing module, and QualifiesForBonus runs the same query but only reports whether any
 * exist. ProcessPayment saves the record as Processing, with payee and terminal details, before
 * calling the provider. If the provider fails or an exception occurs, it sets the record back to
 * Failed, and that status makes the record show up in both queries again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DataAccess.DataSource;
using Module.Bonusing.Interfaces;

using Models.System.Enumerations.Payments;

using Models.System;
using Models.System.DTO.Bonusing;
using Models.System.DTO.Engine;

using Models.System.DTO.Provider;


using Provider.Interfaces;

namespace Module.Bonusing.Handlers
{
    public class BonusPaymentHandler : IPaymentQualification
    {
        public BonusQualifyingHeader GetQualifications(DataService db, GuestInfo guestInfo)
        {
            BonusQualifyingHeader qualifyingHeader = new BonusQualifyingHeader();
            //Check if the guest has specified available lines of payment that can be used in Bonusing
            List<Models.System.Bonus_PaymentTx> payments = db.BonusPaymentTx.Find(m => m.AccountNumber == guestInfo.AccountNumber 
            && (m.PaymentStatus == PaymentStatus.Pending || m.PaymentStatus == PaymentStatus.Failed)).ToList();

            if (payments != null && payments.Count > 0)
            {
                qualifyingHeader.Qualifies = true;
                // BonusItems is only created when at least one record matches; on the
                // non-qualifying path it keeps whatever BonusQualifyingHeader gives it by default.
                qualifyingHeader.BonusItems = new List<BonusQItem>();

                foreach (Models.System.Bonus_PaymentTx payment in payments)
                {
                    // Each item holds the whole record in PaymentRecord, which is the type
                    // ProcessPayment takes; the distribution and payment types are copied from
                    // that record.
                    BonusQItem bqi = new BonusQItem()
                    {
                         BonusModuleSource = Models.System.Enumerations.Modules.ModuleTypes.Bonusing,
                         PaymentDistributionType = payment.DistributePaymentType,  
                         PaymentRecord = payment,
                         PaymentType = payment.PaymentType
                    };

                    qualifyingHeader.BonusItems.Add(bqi);
                }
            }
            else
            {
                qualifyingHeader.Qualifies = false;
            }
            return qualifyingHeader;
        }

        /// <summary>
        /// Changes paymentRequest in place, so the caller's object ends with the last status
        /// written; the returned Base carries an operator-facing ErrorHint and a TechnicalError for
        /// support.
        /// </summary>
        public Models.System.DTO.Engine.Base ProcessPayment(DataService db, IProviderHeader provider, Bonus_PaymentTx paymentRequest, string payToIdentifier, int terminalID, string terminalName, string strPin)
        {
            Models.System.DTO.Engine.Base response = new Models.System.DTO.Engine.Base();
            try
            {
                // The record is saved as Processing before the provider is called, which removes
                // it from the Pending/Failed query so it is not offered again while the payout
                // runs.
                paymentRequest.PaymentStatus = PaymentStatus.Processing;
                paymentRequest.PaidToIdentifier = payToIdentifier;
                paymentRequest.IssuedAtTerminalID = terminalID;
                paymentRequest.IssuedAtTerminalName = terminalName;

                // If this save returns false, the provider is never called and an error response
                // is returned; the in-memory record keeps the Processing values.
                bool updResponse = db.BonusPaymentTx.Update(paymentRequest, true);
                if (updResponse == false)
                {
                    response.Success = false;
                    response.ErrorHint = "Failed to update the database payment status for : " + paymentRequest.DisplayName;
                    response.TechnicalError = "The db update returned false. Check database logs";
                    return response;
                }
                else
                {
                    // The record ID, amount and comments come from the stored record, while the
                    // PIN, terminal ID and payee are passed straight through from the caller.
                    Models.System.DTO.Provider.Base paymentResponse = provider.ProcessPayment(paymentRequest.ID, paymentRequest.DistributePaymentType,
                         paymentRequest.PaymentType, strPin, terminalID, payToIdentifier, paymentRequest.PaymentAmount, paymentRequest.Comments); 
                    
                    // On provider failure the provider's messages are copied into the response,
                    // and the record is reset to Failed with payee and terminal cleared to empty
                    // strings and zero, so it qualifies again.
                    if (paymentResponse.Success == false)
                    {
                        response.Success = paymentResponse.Success;
                        response.ErrorHint = paymentResponse.ErrorHint;
                        response.TechnicalError = paymentResponse.TechnicalError;

                        paymentRequest.PaymentStatus = PaymentStatus.Failed;
                        paymentRequest.PaidToIdentifier = "";
                        paymentRequest.IssuedAtTerminalID = 0;
                        paymentRequest.IssuedAtTerminalName = "";

                        bool updResp = db.BonusPaymentTx.Update(paymentRequest, true);
                        if (updResp == false)
                        {
                            response.Success = false;
                            // Appends to the provider's messages with " --> " so both failures
                            // read as one message.
                            response.ErrorHint = response.ErrorHint + " --> Failed to update the database payment status to failed. The provider failed to Process the Payment for : " + paymentRequest.DisplayName;
                            response.TechnicalError = response.TechnicalError + " --> The db update returned false. Check database logs";
                            return response;
                        }
                    }                   
                }
                // Reached after a provider success, and also after a provider failure whose Failed
                // status saved; in that case Success is false, copied from the provider response.
                return response;
            }
            catch(Exception ex)
            {
                // Any exception above, including one from the provider or an update, marks the
                // record Failed and saves it again before rethrowing; unlike the provider-failure
                // path, payee and terminal fields are not cleared here.
                paymentRequest.PaymentStatus = PaymentStatus.Failed;
                db.BonusPaymentTx.Update(paymentRequest, true);

                throw ex;
            }                      
        }

        /// <summary>
        /// Uses the same Pending/Failed query as GetQualifications, reduced to true when at least
        /// one record exists for the account.
        /// </summary>
        public bool QualifiesForBonus(DataService db, GuestInfo guestInfo)
        {
            bool result = false;
            //Check if the guest has specified available lines of payment that can be used in Bonusing
            List<Models.System.Bonus_PaymentTx> payments = db.BonusPaymentTx.Find(m => m.AccountNumber == guestInfo.AccountNumber 
            && (m.PaymentStatus == PaymentStatus.Pending || m.PaymentStatus == PaymentStatus.Failed)).ToList();

            if (payments != null && payments.Count > 0)
            {
                result = true;                
            }            
            return result;
        }

    }
}
