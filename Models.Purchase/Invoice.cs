using Microsoft.AspNet.Identity.EntityFramework;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace Models.Purchase
{
    [Table("Invoice")]
    public class Invoice
    {
        [Key]
        public int ID { get; set; }

        /// <summary>
        /// UID is a Guid separate from the int key.
        /// </summary>
        public Guid UID { get; set; }

        [Required]
        public IdentityUser User { get; set; }

        /// <summary>
        /// Required has no effect on a non-nullable int, so zero still passes validation.
        /// </summary>
        [Required]
        public int PackageID { get; set; }

        [Required]
        public string ItemName { get; set; }

        public string ItemDescription { get; set; }

        /// <summary>
        /// TotalAmount is decimal while Package.Cost is int; the two use different units unless
        /// converted.
        /// </summary>
        [Required]
        public decimal TotalAmount { get; set; }

        /// <summary>
        /// Held beside TotalAmount as text, so the two must be kept in step by whoever writes them.
        /// </summary>
        [Required]
        public string TotalAmountString { get; set; }

        [Required]
        public int Qty { get; set; }

        /// <summary>
        /// UNPAID, PAID, CANCELLED, ONHOLD, REFUNDED, FREE, EFT_PENDING, ERROR
        /// </summary>
        [Required]
        public Enumerations.InvoiceStatus InvoiceStatus { get; set; }

        [Required]
        public DateTime InvoiceDate { get; set; }

        /// <summary>
        /// Null until payment; CancelledDate likewise stays null unless cancelled.
        /// </summary>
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

        /// <summary>
        /// Virtual, so Entity Framework can lazy-load the package.
        /// </summary>
        public virtual Package Package { get; set; }

    }
}
