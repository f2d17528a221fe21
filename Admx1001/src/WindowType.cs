/*
 * Window choices numbered zero to two, so Rectangular is the default.
 */
namespace Admx1001
{
    public enum WindowType
    {
        Rectangular,
        Hanning,
        FlatTop
    };
}
