/*
 * Bundles a source string, Start and End bounds and an exclusion list into the single argument of
 * IRNG.GetRandomWithExclusion.
 */
using System.Collections.Generic;

namespace RNG.Common.Interfaces
{
    public class RandomizeWithExclusionRequest
    {
        public string source { get; set; }
        public int Start { get; set; }
        public int End { get; set; }
        public List<int> ExclusionList { get; set; }
    }
}
