/*
 * Declares ConsumerHost, an empty public class in RNG.Consumer.
 */
using RNG.Common;
using RNG.Consumer.Factory;

namespace RNG.Consumer
{
    public class ConsumerHost
    {
    }
}
