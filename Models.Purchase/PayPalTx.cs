using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models.Purchase
{
    /// <summary>
    /// One row per payment-provider transaction, kept so refunds can be issued against it.
    /// </summary>
    [Table("PayPalTx")]
    public class PayPalTx
    {
        [Key]
        public int ID { get; set; }

        /// <summary>
        /// Was the Transaction ID in Paypal
        /// This is used for REFUNDS, etc
        /// </summary>
        public string transaction_ID { get; set; }

        /// <summary>
        /// Our Internal Invoice ID - VERY IMPORTANT
        /// </summary>
        public string invoice_id { get; set; }

        public DateTime create_time { get; set; }

        public DateTime update_time { get; set; }

        /// <summary>
        /// PENDING = Expectations on the payment
        /// COMPLETED = Payment was successful
        /// PARTIALLY REFUNDED
        /// REFUNDED
        /// </summary>
        public string status { get; set; }

        public string payer_emailAddress { get; set; }

        public string payer_id { get; set; }

        public string payer_countryCode { get; set; }

        public string payer_name { get; set; }

        public string payer_surname { get; set; }

        /// <summary>
        /// Amount is kept as the provider's text, not a number, so it must be parsed before any
        /// arithmetic.
        /// </summary>
        public string amount { get; set; }

        /// <summary>
        /// Can contain USD or ZAR
        /// </summary>
        public string currency_code { get; set; }


    }
}
