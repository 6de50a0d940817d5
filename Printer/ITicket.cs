/*
 * Contract for printing a ticket from JSON and a page width.
 */
namespace Printer
{
    public interface ITicket
    {
        bool PrintGenericTicket(string JSON, int pageWidth);
    }
}
