/*
 * States an invoice can hold; ERROR is 99, apart from 1 to 7.
 */
namespace Models.Purchase.Enumerations
{
    public enum InvoiceStatus
    {
        UNPAID = 1,
        PAID = 2,
        CANCELLED = 3,
        ONHOLD = 4,
        REFUNDED = 5,
        FREE = 6,
        EFT_PENDING = 7,
        ERROR = 99
    }
}
