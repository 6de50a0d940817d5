/*
 * Declares an interface with no members, so implementing it requires nothing.
 */
namespace RuleEngine.Interfaces
{
    public interface IDebugTiming
    {
    }
}
