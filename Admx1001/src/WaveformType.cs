/*
 * Waveform kinds numbered zero to nine; None is the last, not zero.
 */
namespace Admx1001
{
    public enum WaveformType
    {
        LowDistortion,
        SingleTone,
        DC,
        DualTone,
        Ramp,
        Pulse,
        Triangle,
        ArbitaryWaveform,
        Profile,
        None
    }
}
