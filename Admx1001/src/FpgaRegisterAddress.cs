/*
 * Register addresses for AcquisitionFpga reads and writes; the 0x1xx entries drive capture and
 * readout, and the 0x3xx entries are written during ADC setup in Start.
 */
namespace Admx1001
{
    public enum FpgaRegisterAddress : uint
    {
        FPGARev = 0x100,
        FMCAddress = 0x101,
        FMCDataLow = 0x102,
        FMCDataHigh = 0x103,
        FMCCommand = 0x104,
        FMCControl = 0x105,
        AdcControl = 0x106,
        NumSamples = 0x107,
        SubSamples = 0x108,
        ReadCapture = 0x109,
        AcquisitionSPIConfig = 0x120,
        AcquisitionFMCAddress = 0x140,
        AcquisitionCaptureStatus = 0x14A,
        WriteSratchPad = 0x30A,
        InterfaceFormat = 0x314,
        PowerClock = 0x315,
        AnalogBufferControl = 0x316,
        ConversionControl = 0x318,
        DigitalFilter = 0x319,
        Sinc3MSB = 0x31A,
        Sinc3LSB = 0x31B,
        GpioControl = 0x31E,
        GpioWrite = 0x31F,
        /// <summary>
        /// Every value is explicit, so listing this out of numeric order changes nothing.
        /// </summary>
        SynchronousReset = 0x31D,
        SpiDiagnosticEnable = 0x328,
        AdcDiagnosticEnable = 0x329,
        DigitalDiagnosticEnable = 0x32A,
        SpiDiagnosticStatus = 0x32E,
        ReadScratchPad = 0x34A,
        /// <summary>
        /// Read six times after a capture stops, before ReadCapture data is drained.
        /// </summary>
        ReadExitContinuous = 0x36C,
        ReadMasterStatus = 0x36D
    };
}
