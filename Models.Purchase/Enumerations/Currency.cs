/*
 * Currencies a Package can be priced in, held in its CurrencyType.
 */
namespace Models.Purchase.Enumerations
{
    public enum Currency
    {
        USD = 1,
        ZAR = 2
    }
}
