/*
 * Turns the name of an RngType member into a new IRNG generator, creating a fresh instance on
 * every call. The name is parsed first, then a definedness check runs, then a switch picks the
 * concrete class.
 */
using RNG.Common.Interfaces;
using RNG.VelmeRo;
using RNG.MersenneTwister;
using RNG.TortaRel;
using System;

namespace RNG.Consumer.Factory
{
    public class RngFactory
    {
        public IRNG GetRNG(string rng_name)
        {
            // Enum.Parse also accepts numeric strings, so "2" yields JalleMex, while an unknown
            // name or null throws here.
            RngType rng = (RngType)Enum.Parse(typeof(RngType), rng_name);
            if (Enum.IsDefined(typeof(RngType), rng) | rng.ToString().Contains(","))
            {
                switch (rng)
                {
                    case RngType.DI_RNG:
                        return new DIRNG();
                    case RngType.MersenneTwister:
                        return new MersenneTwister.RNG();
                    case RngType.JalleMex:
                        return new TortaRelRNG();

                    default:
                        return null;
                }
            }
            else
            {
                // Reached by numeric input that matches no member, such as "7".
                throw new InvalidOperationException(rng_name + " is not an underlying value of the YourEnum enumeration.");
            }
        }
    }
    public enum RngType
    {
        DI_RNG = 1,
        JalleMex = 2,
        MersenneTwister = 3
    }
}
