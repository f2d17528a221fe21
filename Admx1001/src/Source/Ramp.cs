using System;

namespace Admx1001.Source
{
    /// <summary>
    /// The 'Ramp' class. Represents a staircase waveform constituted of a linear ramp starting at a certain voltage level, and finishing at a different voltage level. This object derives from the ArbitraryWaveform class, then also the Waveform class.
    /// </summary>
    public class Ramp : ArbitraryWaveform
    {
        /// <summary>
        /// Field indicating the voltage level of the starting point of the ramp
        /// </summary>
        private double initialValue;
        /// <summary>
        /// Field indicating the voltage level of the end point of the ramp
        /// </summary>
        private double finalValue;
        /// <summary>
        /// Field indicating the total number of samples of the ramp
        /// </summary>
        private uint duration;
        /// <summary>
        /// Field indicating the number of times that the ramp will be repeated. If 0, infinite.
        /// </summary>
        private uint cycles;

        /// <summary>
        /// Default constructor, initializing the values to their default values: initial value to 0, final value to 1, duration to 100 samples, and continuous repetition.
        /// </summary>
        public Ramp()
        {
            IsChanged = false;
            IsLoaded = false;
            InitialValue = 0;
            FinalValue = 1;
            Duration = 100;
            Cycles = 0;
        }
        /// <summary>
        /// Initializes the 'Ramp' object with the specified parameters.
        /// </summary>
        /// <param name="initialValue">Voltage level of the ramp starting point</param>
        /// <param name="finalValue">Voltage level of the ramp end point</param>
        /// <param name="duration">Total number of samples of the ramp</param>
        /// <param name="cycles">Number of times that the ramp will be repeated. If 0 then continuously.</param>
        public Ramp(double initialValue, double finalValue, uint duration,uint cycles)
        {
            IsChanged = false;
            IsLoaded = false;
            this.finalValue = finalValue;
            InitialValue = initialValue;
            FinalValue = finalValue;
            Duration = duration;
            Cycles = cycles;
        }

        /// <summary>
        /// Controls the voltage level of the starting point of the 'Ramp' object.
        /// </summary>
        public double InitialValue
        {
            get { return initialValue; }
            set
            {
                if ((value <= finalValue) && (value >= Constants.MinimumVoltageValue))
                {
                    initialValue = value;
                    IsLoaded = false;
                    Log.AddMessage(MessageType.Status, 0, "");
                }
                else
                {
                    Log.AddMessage(MessageType.Error, 0, String.Format("InitialValue = {0} is out of range", value));
                    throw new ArgumentException(String.Format("InitialValue = {0} is out of range", value));
                }
            }
        }
        /// <summary>
        /// Controls the voltage level of the end of the 'Ramp' object.
        /// </summary>
        public double FinalValue
        {
            get { return finalValue; }
            set
            {
                if ((value <= Constants.MaximumVoltageValue) && (value >= initialValue))
                {
                   finalValue = value;
                    IsLoaded = false;
                    Log.AddMessage(MessageType.Status, 0, "");
                }
                else
                {
                    Log.AddMessage(MessageType.Error, 0, String.Format("FinalValue = {0} is out of range", value));
                    throw new ArgumentException(String.Format("FinalValue = {0} is out of range", value));
                }
            }
        }
       /// <summary>
        /// Controls the total duration of the ramp
        /// </summary>
        public uint Duration
        {
            get { return duration; }
            set
            {
                if ((value <= Constants.MaximumSamples) && (value >= Constants.MinimumSamples))
                {
                    duration = value;
                    IsLoaded = false;
                    Log.AddMessage(MessageType.Status, 0, "");
                }
                else
                {
                    Log.AddMessage(MessageType.Error, 0, String.Format("Duration = {0} is out of range", value));
                    throw new ArgumentException(String.Format("Duration = {0} is out of range", value));
                }
            }
        }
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
        private void WriteSamples(){
            uint WaveformLength = duration;
            //Waveform must be even
            if ((WaveformLength % 2) != 0) WaveformLength++;
            InitAwg(WaveformLength, cycles);
            for (int i = 0; i < WaveformLength; i++)
            {
                AwgWrite(initialValue + (finalValue - initialValue) * ((double) i / (WaveformLength - 1)));
            }
        }
        /// <summary>
        /// Enables the 'Ramp' object. Essentially, triggers the synthesis of the staircase signal.
        /// </summary>
        /// <returns>Returns true if a READY was reached (meaning a new waveform is loaded). Returns false if a BUSY was reached, meaning the same waveform samples is produced again.</returns>
        public override Boolean Enable()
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
            Log.AddMessage(MessageType.Status, 1, "Ramp generation successful");
            return retVal;
        }
        /// <summary>
        /// Loads the 'Ramp' object parameters into the board registers, and checks they are valid.
        /// </summary>
        public override void Validate()
        {
            WriteSamples();
            ValidateSamples();
        }
        public override void Load()
        {
            IsLoaded = true;
            Admx1001Spi.SpiRead((uint)FmcRegisterAddress.AWGLength, out duration);
            Admx1001Spi.SpiRead((uint)FmcRegisterAddress.AWGRepeat, out cycles);
            if (cycles == UInt32.MaxValue)
                cycles = 0;
        }
        /// <summary>
        /// Disables the 'Ramp' object. Essentially, turns off the SPI Arbitrary Waveform Registers.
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
            Param1 = InitialValue.ToString();
            Param2 = FinalValue.ToString();
            Param3 = Duration.ToString();
            Param4 = "";
        }

    }
}
