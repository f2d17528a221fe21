using System;

namespace Admx1001.Source
{
    /// <summary>
    /// The 'SingleTone' class. Represents a sinusoidal waveform of certain frequency and amplitude. This object derives from the Tone class, then also the Waveform class.
    /// </summary>
   
    public class SingleTone : Tone
    {
        /// <summary>
        /// Field containing the units in which the amplitude will be measured.
        /// </summary>
        private MagnitudeUnit magnitudeUnit;
        /// <summary>
        /// Field containing the magnitude or amplitude of the sinusoidal waveform.
        /// </summary>
        private double magnitude;
        /// <summary>
        /// Number of samples per cycle. Higher values will produce better renders of the sine wave
        /// </summary>
        private uint samples = 10000;

        /// <summary>
        /// Default constructor, initializing the values to their default values: Voltage unit to VRMS, amplitude to 1 at 1 kHz, and continuous repetition.
        /// </summary>
        public SingleTone()
        {
            IsChanged = false;
            MagnitudeUnit = MagnitudeUnit.VRMS;
            magnitude = Constants.DefaultMagnitude;
            frequency = Constants.DefaultFrequency;
            Cycles = 0;
        }
        /// <summary>
        /// Initializes the object with the specified parameters.
        /// </summary>
        /// <param name = "magnitudeUnit">Voltage unit to output voltage in. Possible units are described by the <see cref="MagnitudeUnit"/></param>
        /// <param name = "magnitude">Amplitude value of the sinusoidal wave.</param>
        /// <param name = "frequency">Frequency in hertz of the sinusoidal wave. The minimum frequency is 50 Hz and the maximum is 40 kHz.
        /// The allowed amplitude decreases as the frequency rises.</param>
        /// <param name = "cycles">Number of times the waveform will be repeated. If 0 then continuously.</param>
        public SingleTone(MagnitudeUnit magnitudeUnit, double magnitude, double frequency, uint cycles)
        {
            IsChanged = false;
            IsLoaded = false;
            MagnitudeUnit = magnitudeUnit;
            Frequency = frequency;
            Magnitude = magnitude;
            Cycles = cycles;
        }
        /// <summary>
        /// Controls the magnitude and voltage scale of the 'SingleTone' object.
        /// </summary>
        public MagnitudeUnit MagnitudeUnit
        {
            get { return magnitudeUnit; }
            set { magnitudeUnit = value; IsLoaded = false; }
        }
        /// <summary>
        /// Controls the frequency of the 'SingleTone' object.
        /// </summary>
        public double Frequency
        {

            get { return frequency; }
            set
            {

                if ((value >= Constants.MinimumFrequency) && (value <= Constants.MaximumFrequency))
                {
                    frequency = value;
                    IsLoaded = false;
                    Log.AddMessage(MessageType.Status, 0, "");
                }
                else
                {
                    Log.AddMessage(MessageType.Error, 0, String.Format("Frequency = {0} and Magnitude = {1} is out of range", value, magnitude));
                    throw new ArgumentException(String.Format("Frequency = {0} and Magnitude = {1} is out of range", value, magnitude));
                }
            }

        }
        /// <summary>
        /// Controls the amplitude of the 'SingleTone' object.
        /// </summary>
        public double Magnitude
        {
            get { return (magnitude); }
            set
            {
                double convertedMagnitude = ConvertMag(magnitudeUnit, value);
                Boolean limitOk = false;
                if ((frequency >= Constants.MinimumFrequency) && (frequency <= Constants.MaximumFrequency3))
                {
                    if ((convertedMagnitude >= Constants.MinimumMagnitude) && (convertedMagnitude <= Constants.MaximumMagnitude))
                    {
                        magnitude = value;
                        limitOk = true;
                        Log.AddMessage(MessageType.Status, 0, "");
                    }
                }
                else if ((frequency >= Constants.MinimumFrequency) && (frequency <= Constants.MaximumFrequency2))
                {
                    if ((convertedMagnitude >= Constants.MinimumMagnitude) && (convertedMagnitude <= Constants.MaximumMagnitude1))
                    {
                        magnitude = value;
                        limitOk = true;
                        Log.AddMessage(MessageType.Status, 0, "");
                    }
                }
                else if ((frequency >= Constants.MinimumFrequency) && (frequency <= Constants.MaximumFrequency1))
                {
                    if ((convertedMagnitude >= Constants.MinimumMagnitude) && (convertedMagnitude <= Constants.MaximumMagnitude2))
                    {
                        magnitude = value;
                        limitOk = true;
                        Log.AddMessage(MessageType.Status, 0, "");
                    }
                }
                else if ((frequency >= Constants.MinimumFrequency) && (frequency <= Constants.MaximumFrequency))
                {
                    if ((convertedMagnitude >= Constants.MinimumMagnitude) && (convertedMagnitude <= Constants.MaximumMagnitude3))
                    {
                        magnitude = value;
                        limitOk = true;
                        Log.AddMessage(MessageType.Status, 0, "");
                    }
                }
                else
                {
                    Log.AddMessage(MessageType.Error, 0, String.Format("Frequency = {0} and Magnitude = {1} is out of range", frequency, value));
                    throw new ArgumentException(String.Format("Frequency = {0} and Magnitude = {1} is out of range", frequency, value));
                }
                if (!limitOk)
                {
                    Log.AddMessage(MessageType.Error, 0, String.Format("Frequency = {0} and Magnitude = {1} is out of range", frequency, value));
                    throw new ArgumentException(String.Format("Frequency = {0} and Magnitude = {1} is out of range", frequency, value));
                }
                IsLoaded = false;
            }
        }
        /// <summary>
        /// Controls the number of times the 'SingleTone' object will repeat the waveform, or 0 if continuously.
        /// </summary>
        public uint Cycles
        {
            get { return cycles; }
            set
            {
                if (value == 0)
                {
                    cycles = value;
                    Log.AddMessage(MessageType.Status, 0, "");
                }
                else if ((value <= Constants.MaximumCycles) && (value >= Constants.MinimumCycles))
                {
                    cycles = value;
                    Log.AddMessage(MessageType.Status, 0, "");
                }
                else
                {
                    Log.AddMessage(MessageType.Error, 0, String.Format("Cycles = {0} is out of range", value));
                    throw new ArgumentException(String.Format("Cycles = {0} is out of range", value));
                }
                IsLoaded = false;
            }
        }
        /// <summary>
        /// Returns whether or not this waveform is currently being produced.
        /// </summary>
        public bool IsEnabled { get { return IsChanged; } }
        /// <summary>
        /// Private helper method to convert the desired output voltage into a SPI command for the board amplitude setting.
        /// </summary>
        private uint ReqAmp
        {
            get
            {
                double convertedMagnitude = ConvertMag(magnitudeUnit, magnitude);
                return (uint)(1000000 * convertedMagnitude);
            }
        }
        /// <summary>
        /// Private helper method to get the low 32 bits of the desired SingleTone frequency.
        /// </summary>
        private uint ReqFreqLow { get { return (uint) ((ulong) (1000000 * frequency) & 0xFFFFFFFF); } }
        /// <summary>
        /// Private helper method to get the high 32 bits of the desired SingleTone frequency.
        /// </summary>
        private uint ReqFreqHigh { get { return (uint) (((ulong) (1000000 * frequency) & 0xFFFFFFFF00000000) >> 32); } }

        /// <summary>
        /// Writes the SingleTone parameters directly to the SPI SingleTone registers. Some other parameters also configured.
        /// </summary>
        private void WriteParams()
        {
            //Set up SPI of the SingleTone
            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedAmplitude, ReqAmp) ;
            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedSecondaryAmplitude, 250000);
            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedFrequencyLow, ReqFreqLow);
            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedFrequencyHigh, ReqFreqHigh);
            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedSecondaryFrequencyLow, 0xa13b8600);
            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedSecondaryFrequencyHigh, 1);
            if (cycles == 0)
                Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedSignalCycles, UInt32.MaxValue);
            else
                Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedSignalCycles, cycles);
            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedSamples, samples);
            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.TargetSampleRateLow, 0x40420F00);
            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.TargetSampleRateHigh, 0);
            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedSignalType, 0);
        }
        /// <summary>
        /// Enables the 'SingleTone' object. Essentially, triggers the synthesis of the sinusoidal signal.
        /// If triggered while it's still being produced, it will always produce a valid BUSY signal (meaning the waveform stays the same, for the same number of samples set in the Cycles variable). 
        /// It will generate an error though, as it wasn't enough time to generate another one, so no new waveform is produced, but the output is coherent and valid.
        /// </summary>
        /// <returns>Returns true if a READY was reached (meaning a new waveform is loaded). Returns false if a BUSY was reached, meaning the same waveform samples is being produced again.</returns>
        public override bool Enable()
        {
            IsChanged = true;
            InitGeneration();

            //Validator is not enabled, assuming Validate was already called manually or through profile.
            if (!IsLoaded)
            {
                Validate();
            }
            //Enables Auxiliary bits for SingleTone
            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.Control, 5);
            //There's a need to check that the current command has finished as we can't have priority check while data is being transferred
            if (!Admx1001Spi.SpiWaitHigh((uint)FmcRegisterAddress.Status, 4, 10)){
                Log.AddMessage(MessageType.Error, 1, "Board is still busy, coherency issue");
                throw new ArgumentException("Board is still busy, coherency issue");
            }
            GenerateWaveform();
            Log.AddMessage(MessageType.Status, 1, "SingleTone generation successful");
            return true;
        }
        /// <summary>
        /// Loads the 'SingleTone' object parameters into the board registers, and checks them.
        /// </summary>
        public override void Validate()
        {
            WriteParams();
            ValidateWaveform();
        }
        /// <summary>
        /// Get the SingleTone object parameters from the SPI registers
        /// </summary>
        public override void Load()
        {
            IsLoaded = true;
            uint freqLow;
            Admx1001Spi.SpiRead((uint)FmcRegisterAddress.RequestedFrequencyLow, out freqLow);
            uint freqHigh;
            Admx1001Spi.SpiRead((uint)FmcRegisterAddress.RequestedFrequencyHigh, out freqHigh);
            frequency = ((ulong) freqHigh << 32) / 1000000.0;
            frequency += freqLow / 1000000.0;

            magnitudeUnit = MagnitudeUnit.VRMS;
            uint amp;
            Admx1001Spi.SpiRead((uint)FmcRegisterAddress.RequestedAmplitude, out amp);
            magnitude = (double)amp / 1000000;

            uint cycle;
            Admx1001Spi.SpiRead((uint)FmcRegisterAddress.RequestedSignalCycles, out cycle);
            if (cycle == UInt32.MaxValue)
                cycles = 0;
            else
                cycles = cycle;

            Admx1001Spi.SpiRead((uint)FmcRegisterAddress.RequestedSamples, out  samples);

        }
        /// <summary>
        /// Disables the 'SingleTone' object. Essentially, turns off the SPI SingleTone registers.
        /// </summary>
        public override void Disable()
        {
            IsChanged = false;
            base.Disable();
        }
        /// <summary>
        /// Method for the process to get information about the waveform currently being produced. This method shouldn't be needed by other classes.
        /// </summary>
        public override void GetProfileParams(out string Param1, out string Param2, out string Param3, out string Param4)
        {
            double convertedMagnitude = ConvertMag(MagnitudeUnit, Magnitude);
            Param1 = Math.Round(convertedMagnitude, 6).ToString();
            Param2 = Frequency.ToString();
            Param3 = "";
            Param4 = "";
        }

    }
}
