using System;

namespace Admx1001.Source
{
    /// <summary>
    /// The 'Pulse' class. Represents a square wave composed of two discrete levels, alternating between them. This object derives from the ArbitraryWaveform class, then also the Waveform class.
    /// </summary>
    public class Pulse : ArbitraryWaveform
    {
        /// <summary>
        /// Field indicating the voltage level of the first plateau of the pulse
        /// </summary>
        private double firstLevel;
        /// <summary>
        /// Field indicating the voltage level of the second plateau of the pulse
        /// </summary>
        private double secondLevel;
        /// <summary>
        /// Field indicating the number of samples of the first plateau of the pulse
        /// </summary>
        private uint pulseDuration;
        /// <summary>
        /// Field indicating the total number of samples of the pulse
        /// </summary>
        private uint totalDuration;
        /// <summary>
        /// Field indicating the number of times that the pulse will be repeated. If 0, continuously.
        /// </summary>
        private uint cycles;

        /// <summary>
        /// Default constructor, initializing the values to their default values: first level to 0, second level to 1, total duration to 100 samples, pulse duration to 50 samples, and continuous repetition.
        /// </summary>
        public Pulse()
        {
            IsChanged = false;
            IsLoaded = false;
            FirstLevel = 0;
            SecondLevel = 1;
            TotalDuration = 100;
            PulseDuration = 50;
            Cycles = 0;
        }
        /// <summary>
        /// Initializes the 'Pulse' object with the specified parameters.
        /// </summary>
        /// <param name="firstLevel">Voltage level of the first plateau of the pulse</param>
        /// <param name="secondLevel">Voltage level of the second plateau of the pulse</param>
        /// <param name="pulseDuration">Number of samples of the first plateau of the pulse</param>
        /// <param name="totalDuration">Total number of samples of the pulse</param>
        /// <param name="cycles">Number of times that the pulse will be repeated. If 0 then continuously.</param>
        public Pulse(double firstLevel, double secondLevel, uint pulseDuration, uint totalDuration, uint cycles)
        {
            IsChanged = false;
            IsLoaded = false;
            FirstLevel = firstLevel;
            SecondLevel = secondLevel;
            TotalDuration = totalDuration;
            PulseDuration = pulseDuration;
            Cycles = cycles;
        }

        /// <summary>
        /// Controls the voltage level of the first plateau of the 'Pulse' object.
        /// </summary>
        public double FirstLevel
        {
            get { return firstLevel; }
            set
            {
                if ((value <= Constants.MaximumVoltageValue) && (value >= Constants.MinimumVoltageValue))
                {
                    firstLevel = value;
                    IsLoaded = false;
                    Log.AddMessage(MessageType.Status, 0, "");
                }
                else
                {
                    Log.AddMessage(MessageType.Error, 0, String.Format("FirstLevel = {0} is out of range", value));
                    throw new ArgumentException(String.Format("FirstLevel = {0} is out of range", value));
                }
            }
        }
        /// <summary>
        /// Controls the voltage level of the second plateau of the 'Pulse' object.
        /// </summary>
        public double SecondLevel
        {
            get { return secondLevel; }
            set
            {
                if ((value <= Constants.MaximumVoltageValue) && (value >= Constants.MinimumVoltageValue))
                {
                    secondLevel = value;
                    IsLoaded = false;
                    Log.AddMessage(MessageType.Status, 0, "");
                }
                else
                {
                    Log.AddMessage(MessageType.Error, 0, String.Format("SecondLevel = {0} is out of range", value));
                    throw new ArgumentException(String.Format("SecondLevel = {0} is out of range", value));
                }
            }
        }
        /// <summary>
        /// Controls the pulse duration (how long the pulse is at FirstLevel)
        /// </summary>
        public uint PulseDuration
        {
            get { return pulseDuration; }
            set {
                if ((value <= totalDuration) && (value >= Constants.MinimumSamples))
                {
                    pulseDuration = value;
                    IsLoaded = false;
                    Log.AddMessage(MessageType.Status, 0, "");
                }
                else
                {
                    Log.AddMessage(MessageType.Error, 0, String.Format("PulseDuration = {0} is out of range", value));
                    throw new ArgumentException(String.Format("PulseDuration = {0} is out of range", value));
                }
            }
        }
        /// <summary>
        /// Controls the pulse total duration.
        /// </summary>
        public uint TotalDuration
        {
            get { return totalDuration; }
            set
            {
                if ((value <= Constants.MaximumSamples) && (value >= pulseDuration))
                {
                    totalDuration = value;
                    IsLoaded = false;
                    Log.AddMessage(MessageType.Status, 0, "");
                }
                else
                {
                    Log.AddMessage(MessageType.Error, 0, String.Format("TotalDuration = {0} is out of range", value));
                    throw new ArgumentException(String.Format("TotalDuration = {0} is out of range", value));
                }
            }
        }
        /// <summary>
        /// Controls how many times the pulse will be repeated. If 0, continuously.
        /// </summary>
        public uint Cycles
        {
            get { return cycles; }
            set
            {
                if ((value < Constants.MaximumCycles))
                {
                    cycles = value;
                    IsLoaded = false;
                    Log.AddMessage(MessageType.Status, 0, "");
                }
                else
                {
                    Log.AddMessage(MessageType.Error, 0, String.Format("Cycles = {0} is out of range", value));
                    throw new ArgumentException(String.Format("Cycles = {0} is out of range", value));
                }
            }
        }
        /// <summary>
        /// Returns whether or not this waveform is currently being produced.
        /// </summary>
        public bool IsEnabled { get { return IsChanged; } }

        /// <summary>
        /// Writes the waveform samples directly to the SPI Arbitrary Waveform Registers.
        /// </summary>
        private void WriteSamples()
        {
            double data;
            uint FirstLevelDuration = pulseDuration;
            uint WaveformLength = totalDuration;
            //Waveform must be even
            if ((WaveformLength % 2) != 0) WaveformLength++;
            InitAwg(WaveformLength, cycles);
            for (int i = 0; i < WaveformLength; i++)
            {
                if (i < FirstLevelDuration)
                    data = firstLevel;
                else
                    data = secondLevel;
                AwgWrite(data);
            }
        }

        /// <summary>
        /// Enables the 'Pulse' object. Essentially, triggers the synthesis of the square wave signal.
        /// </summary>
        /// <returns>Returns true if a READY was reached (meaning a new waveform is loaded). Returns false if a BUSY was reached, meaning the same waveform samples is produced again.</returns>
        public override bool Enable()
        {
            IsChanged = true;
            InitGeneration();
            EnableAwg(); //Enable Auxiliary bits for AWG and Validator
            //Validator is not enabled, assuming Validate was already called manually or through profile.
            if (!IsLoaded)
            {
                Validate();
            }
            //Start AWG
            //Continuous or not will have been set by the InitAwg method.
            bool retVal = StartAwg();
            Log.AddMessage(MessageType.Status, 1, "Pulse generation successful");
            return retVal;
            
        }
        /// <summary>
        /// Loads the 'Pulse' object parameters into the board registers, and checks they are valid.
        /// </summary>
        public override void Validate()
        {
            WriteSamples();
            ValidateSamples();
        }
        /// <summary>
        /// Get the Pulse object parameters from the SPI registers
        /// </summary>
        public override void Load()
        {
            IsLoaded = true;
            Admx1001Spi.SpiRead((uint)FmcRegisterAddress.AWGLength, out totalDuration);
            Admx1001Spi.SpiRead((uint)FmcRegisterAddress.AWGRepeat, out cycles);
            if (cycles == UInt32.MaxValue)
                cycles = 0;
        }
        /// <summary>
        /// Disables the 'Pulse' object. Essentially, turns off the SPI Arbitrary Waveform Registers.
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
            Param1 = FirstLevel.ToString();
            Param2 = SecondLevel.ToString();
            Param3 = TotalDuration.ToString();
            Param4 = PulseDuration.ToString();
        }

    }
}
