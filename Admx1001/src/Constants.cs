using System;
namespace Admx1001
{
    public enum BoardStatusType
    {
        None,
        RegisterReadFail,
        FpgaNull,
        IdleReady,
        TaskOngoing,
        NoOutput,
        SignalGenerating
    }

    public static class Constants
    {
        public const uint SamplingRate = 1000000;     // Output driver stage of the SDP-H1 has a sample rate of 1 MHz
        public const uint MaximumAcquisition = 65535;
        public const int MinimumFrequency = 50;
        public const int MaximumFrequency = 40000;
        public const int MinimumCycles = 10;
        public const int MaximumCycles = 1000000;
        public const int MinimumSamples = 32;
        public const int MaximumSamples = 1048576;//0x100000
        public const double MinimumVoltageValue = -5.0;
        public const double MaximumVoltageValue = 5.0;
        public const double MinimumMagnitude = 0.1;
        public const double MaximumMagnitude = 3.5;
        public const double MaximumMagnitude1 = 2.5;
        public const double MaximumMagnitude2 = 2.0;
        public const double MaximumMagnitude3 = 1.0;
        public const double MaximumFrequency1 = 20500.0;
        public const double MaximumFrequency2 = 15500.0;
        public const double MaximumFrequency3 = 10500.0;
        public const double MaximumCalFrequency = 20000.0; // ADCx1x signal calibration is best done at 20Khz
        public const double MinimumCalMagnitude = 0.4;
        public const double MinimumCommonModeVolt = 0.0; // ADMx1001 is locked to 0V
        public const double MaximumCommonModeVolt = 2.5;
        public const double DefaultSecondaryFrequency = 7000.0;	// Audible frequency, marketing sweetener
        public const double DefaultSecondaryMagnitude = 0.25;	// Quarter max
        public const double DefaultFrequency = 1000.0;			// Audible frequency, marketing sweetener
        public const double DefaultMagnitude = 1.0;				// Half max
        public const int MinorDelay = 100;
        public const int PollingDelay = 500;
        public const int AwgWriteDelay = 3;
    };
}
