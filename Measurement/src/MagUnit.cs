/*
 * Lists the units for amplitude readings and spectrum display values.
 */
namespace Measurement
{
    public enum MagUnit
    {
        VRMS,
        Vpp,
        Vp,
        dBV,
        dBFS
    }
}
