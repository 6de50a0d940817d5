/*
 * Contract for printing a receipt described by a JSON list of items.
 */
namespace Printer
{
    public interface IReceipt
    {
        bool PrintGenericReceipt(string JSON, int pageWidth);
    }
}
