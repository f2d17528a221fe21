/*
 * Lists the window shapes that can be applied before the FFT.
 */
namespace Measurement
{
    public enum WindowType
    {
        Blackman,
        Hanning,
        FlatTop,
        Rectangular
    }
}
