/*
 * Units that pick GainTable; any unlisted value falls back to the Vp table.
 */
namespace Admx1001
{
    public enum MagnitudeUnit
    {
        VRMS,
        Vpp,
        Vp,
        dBV,
        dBFS
    }
}
