/*
 * Allowed profile counts, each a power of two from two to sixteen.
 */
namespace Admx1001
{
    public enum NumberOfProfiles
    {
        Two = 2,
        Four = 4,
        Eight = 8,
        Sixteen = 16
    }
}
