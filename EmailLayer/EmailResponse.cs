/*
 * Empty result returned by email sends; it carries no status.
 */
namespace EmailLayer
{
    public class EmailResponse
    {
    }
}
