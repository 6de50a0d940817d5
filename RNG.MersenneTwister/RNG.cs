/*
 * Generates random integers locally with a Mersenne Twister whose 624-word state is seeded once in
 * the constructor from the tick count and a fresh GUID's hash. Next rebuilds the state after every
 * 624 draws and tempers each word it returns; Random maps those words onto an inclusive range, and
 * RandomFrequency, RandomizeList and GetRandomWithExclusion all draw through Random. Connect,
 * Disconnect and Dispose do no work and return success, so no call order is required.
 */
using RNG.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RNG.MersenneTwister
{
    /// <summary>
    /// Draws locally with MT19937; there is no server, so Connect only seeds the generator.
    /// </summary>
    public class RNG : IRNG, IDisposable
    {
        /// <summary>
        /// The 624-word state; every draw reads from it, and it is rewritten in full once all words
        /// are used.
        /// </summary>
        private readonly uint[] _mt = new uint[624];
        private int _index;

        public RNG()
        {
            Seed((uint)Environment.TickCount ^ (uint)Guid.NewGuid().GetHashCode());
        }

        private void Seed(uint seed)
        {
            _mt[0] = seed;
            for (int i = 1; i < 624; i++)
            {
                _mt[i] = 1812433253u * (_mt[i - 1] ^ (_mt[i - 1] >> 30)) + (uint)i;
            }
            // Setting _index to 624 forces the first Next to regenerate the whole state before any
            // output.
            _index = 624;
        }

        private uint Next()
        {
            if (_index >= 624)
            {
                for (int i = 0; i < 624; i++)
                {
                    uint y = (_mt[i] & 0x80000000u) | (_mt[(i + 1) % 624] & 0x7fffffffu);
                    _mt[i] = _mt[(i + 397) % 624] ^ (y >> 1) ^ ((y & 1u) * 0x9908b0dfu);
                }
                _index = 0;
            }
            uint x = _mt[_index++];
            x ^= x >> 11;
            x ^= (x << 7) & 0x9d2c5680u;
            x ^= (x << 15) & 0xefc60000u;
            return x ^ (x >> 18);
        }

        public bool Connect(bool websocket, string source, string ip, string port)
        {
            return true;
        }

        /// <summary>
        /// Both ends are included, as with the server RNGs; a reversed range is refused, as they refuse it.
        /// </summary>
        public int Random(int start, int end)
        {
            if (end < start)
            {
                throw new ArgumentOutOfRangeException("end", "The end of the range is below its start");
            }
            ulong range = (ulong)((long)end - start + 1);
            // Rejection keeps the result unbiased: for 1..6, range is 6 and limit is 4294967292,
            // so the four highest words are redrawn; the full int range gives range and limit of
            // 2^32, and nothing is rejected.
            ulong limit = (0x100000000UL / range) * range;
            ulong n;
            do
            {
                n = Next();
            }
            while (n >= limit);
            return (int)(start + (long)(n % range));
        }

        public List<int> RandomFrequency(int count, int start, int end)
        {
            List<int> list = new List<int>();
            for (int i = 0; i < count; i++)
            {
                list.Add(Random(start, end));
            }
            return list;
        }

        public List<int> RandomizeList(RandomizeListRequest request)
        {
            List<int> list = request.RandomizeList;
            if (list == null)
            {
                return list;
            }
            for (int i = list.Count - 1; i > -1; i--)
            {
                // Moves a random element of the unshuffled front [0, i] to the end, so the list
                // ends shuffled with the same count; the caller's list is reordered in place and
                // ToList returns a copy.
                int randomIndex = Random(0, i);
                list.Add(list[randomIndex]);
                list.RemoveAt(randomIndex);
            }
            return list.ToList();
        }

        public int GetRandomWithExclusion(RandomizeWithExclusionRequest request)
        {
            int data;
            do
            {
                data = Random(request.Start, request.End);
            }
            while (request.ExclusionList.Contains(data));
            return data;
        }

        public bool Disconnect()
        {
            return true;
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
