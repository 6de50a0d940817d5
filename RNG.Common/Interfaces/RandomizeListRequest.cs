/*
 * Bundles a source string and an integer list into the single argument of IRNG.RandomizeList.
 */
using System.Collections.Generic;

namespace RNG.Common.Interfaces
{
    public class RandomizeListRequest
    {
        public string source { get; set; }
        public List<int> RandomizeList { get; set; }
    }
}
