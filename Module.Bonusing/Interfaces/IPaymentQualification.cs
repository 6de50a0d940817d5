/*
 * Contract for bonus payment work on a guest account: listing payable records, checking whether
 * any exist, and paying one record through a provider with terminal and PIN details, as
 * BonusPaymentHandler does.
 */
using DataAccess.DataSource;
using Models.System.DTO.Engine;
using System;

using Models.System;
using Models.System.Enumerations.Modules;
using Models.System.DTO.Bonusing;

using Models.System.DTO.Provider;
using Provider.Interfaces;

namespace Module.Bonusing.Interfaces
{
    public interface IPaymentQualification
    {
        BonusQualifyingHeader GetQualifications(DataService db, GuestInfo guestInfo);

        Models.System.DTO.Engine.Base ProcessPayment(DataService db, IProviderHeader provider, Bonus_PaymentTx paymentRequest, 
            String payToIdentifier, int terminalID, String terminalName, string strPin);

        bool QualifiesForBonus(DataService db, GuestInfo guestInfo);
    }
}
