/*
 * Declares a disposable interface whose members take a connection target, integer bounds or
 * request objects and return integers, integer lists or success flags.
 */
using System;
using System.Collections.Generic;

namespace RNG.Common.Interfaces
{
    public interface IRNG : IDisposable
    {
        bool Connect(bool websocket, string source, string ip, string port);


        int Random(int start, int end);
        /// <summary>
        /// Takes the same start and end bounds as Random, plus a count.
        /// </summary>
        List<int> RandomFrequency(int count, int start, int end);

        List<int> RandomizeList(RandomizeListRequest request);

        int GetRandomWithExclusion(RandomizeWithExclusionRequest request);

        bool Disconnect();
    }
}
