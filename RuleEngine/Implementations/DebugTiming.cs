namespace RuleEngine.Implementations
{
    using RuleEngine.Interfaces;

    /// <summary>
    /// The debug timing.
    /// </summary>
    public class DebugTiming : IDebugTiming
    {
    }
}
