namespace RuleEngine.Implementations
{
    using Intells;
    using Models.ResultTemplates;
    using RuleEngine.Interfaces;

    /// <summary>
    /// The debug timing.
    /// </summary>
    public class DebugTiming : IDebugTiming
    {
    }
}
