/*
 * Declares an empty public class with no members or behavior.
 */
namespace RNG.Common
{
    public class CommonInfo
    {
    }
}
