using Microsoft.AspNet.Identity.EntityFramework;
using System;

namespace Models.Purchase.DTO
{
    /// <summary>
    /// Plain copy of Invoice without the User and Package references, so it can be sent to the UI
    /// without loading related entities.
    /// </summary>
    public class InvoiceDTO
    {
        /// <summary>
        /// Carries the same values as the matching Invoice fields; a field added to Invoice must be
        /// added here too to reach the UI.
        /// </summary>
        public int ID { get; set; }
        public Guid UID { get; set; }
        public int PackageID { get; set; }
        public string ItemName { get; set; }
        public string ItemDescription { get; set; }
        public decimal TotalAmount { get; set; }
        public string TotalAmountString { get; set; }
        public int Qty { get; set; }

        /// <summary>
        /// UNPAID, PAID, CANCELLED, ONHOLD, REFUNDED, FREE, EFT_PENDING, ERROR
        /// </summary>
        public Enumerations.InvoiceStatus InvoiceStatus { get; set; }

        public DateTime InvoiceDate { get; set; }

        public DateTime? PaymentDate { get; set; }

        public DateTime? CancelledDate { get; set; }

        public string PaymentGateway { get; set; }

        public string TransactionID { get; set; }

        public string BilledTo { get; set; }

        public string AccountInformation { get; set; }

        /// <summary>
        /// Readable status by the
        /// user or the system. Used
        /// when the other messages are
        /// sent back to the UI portion of the
        /// application.
        /// </summary>
        public string StatusString { get; set; }
    }
}
