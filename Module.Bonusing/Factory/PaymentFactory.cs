/*
 * Returns a new BonusPaymentHandler as the IPaymentQualification implementation on every call.
 */
using Module.Bonusing.Handlers;
using Module.Bonusing.Interfaces;


namespace Module.Bonusing.Factory
{
    public class PaymentFactory
    {
        public static IPaymentQualification GetPaymentImplementation()
        {
            return new BonusPaymentHandler();
        }
    }
}
