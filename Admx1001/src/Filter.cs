/*
 * Digital filter choices; Sinc5, being zero, is also the default field value.
 */
namespace Admx1001
{
    public enum Filter
    {
        Sinc5,
        Sinc3,
        Wideband
    };
}
