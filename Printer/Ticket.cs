/*
 * Ticket printing that returns false without printing anything.
 */
namespace Printer
{
    public class Ticket : ITicket
    {
        public bool PrintGenericTicket(string JSON, int pageWidth)
        {
            return false;
        }
    }
}
