/*
 * Ranges numbered one through seven; the default zero matches no member.
 */
namespace Admx1001
{
    public enum InputRange
    {
        One = 1,
        Two = 2,
        Three = 3,
        Four = 4,
        Five = 5,
        Six = 6,
        Seven = 7
    };
}
