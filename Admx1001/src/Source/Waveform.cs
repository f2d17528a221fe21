using System;

namespace Admx1001.Source
{
    /// <summary>
    /// The 'Waveform' class. Represents a generic waveform, with attributes that are common to the waveforms that we can generate.
    /// </summary>
    public abstract class Waveform
    {
        /// <summary>
        /// Flag to indicate whereas this waveform is the one currently being produced
        /// </summary>
        protected bool IsChanged;
        /// <summary>
        /// Flag to indicate whereas this waveform parameters have been loaded from the SPI registers
        /// </summary>
        protected bool IsLoaded;
        /// <summary>
        /// Flag to indicate whereas this waveform will be continuously produced, or it will only when called
        /// </summary>
        public bool IsContinuous = true;

        /// <summary>
        /// Default constructor. Doesn't need to initialize anything
        /// </summary>
        protected Waveform() {}
        /// <summary>
        /// Alias for the 'Enable' method. Needs to be implemented by children
        /// </summary>
        /// <returns>Returns true if a READY was reached (meaning a new waveform is loaded). Returns false if a BUSY was reached, meaning the same waveform samples is produced again.</returns>
        public abstract bool Enable();
        /// <summary>
        /// Alias for the 'GetProfileParams' method. Needs to be implemented by children
        /// </summary>
        public abstract void GetProfileParams(out string Param1, out string Param2, out string Param3, out string Param4);
        /// <summary>
        /// Alias for the 'Validate' method. Needs to be implemented by children.
        /// </summary>
        public abstract void Validate();
        /// <summary>
        /// Alias for the 'Load' method, loads the parameters of the given waveform from the SPI registers. Needs to be implemented by children.
        /// </summary>
        public abstract void Load();
        /// <summary>
        /// Initializes the board and sets it up for waveform generation. Static so it is shared across all generators.
        /// Specifically, the 'InitGeneration' method consists of two sub-steps:
        /// 
        /// First, the common-mode voltage is sent through the FPGA to the interface board.
        /// This is only done for SDPv2 operations, and is skipped for SDP-S.
        /// 
        /// Second, the DAPMUX register is configured.
        /// </summary>
        protected static void InitGeneration()
        {
            uint commonModeWord;

            //Setup common-mode voltage
            commonModeWord = (UInt32) ((CommonMode.volt * 0x10000)/2.5);
            if (!Sdp.IsSdpS)
            {
                Admx1001Spi.RegisterRWLock.WaitOne();
                Fpga.FpgaSpiWrite(FpgaRegisterAddress.FMCDataLow, ((commonModeWord & 0xfff) << 4));
                Fpga.FpgaSpiWrite(FpgaRegisterAddress.FMCDataHigh, 0x30 + (commonModeWord >> 12));
                Fpga.FpgaSpiWrite(FpgaRegisterAddress.FMCCommand, 0x10);
                Fpga.FpgaSpiWaitLow(FpgaRegisterAddress.FMCCommand, 4, 10);
                Admx1001Spi.RegisterRWLock.ReleaseMutex();
            }
            //Enables IN1P/N & IN2P/N
            //Disables bypass for IN1R/N & IN2R/N
            //Enables IN1R/N & IN2R/N differential probing mux
            Admx1001Spi.SpiWrite(0x104, 3);
        }

        /// <summary>
        /// Static helper method to clear a certain bit of a given UInt32.
        /// </summary>
        protected static UInt32 ClearBit(UInt32 data, Int32 position)
        {
            if (position < 0 || position > 31)
            {
                throw new ArgumentException("Position value out of range");
            }
            else
            {
                return data & ~((UInt32)1 << position);
            }
        }
        /// <summary>
        /// Disables generation for the current waveform object. Configurations made are kept, but the board will go back to default pinset.
        /// </summary>
        public virtual void Disable()
        {
            //Turn off AWG auxiliary bits
            uint control = 0;
            Admx1001Spi.SpiRead((uint)FmcRegisterAddress.ExtendedControl, out control);
           control = ClearBit(control, 0);
           Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.ExtendedControl, control);

           //Turn off Multi-Prog Pins
           if (!Sdp.IsSdpS)
            {
                Admx1001Spi.RegisterRWLock.WaitOne();
                Fpga.FpgaSpiWrite(FpgaRegisterAddress.FMCDataLow, 0);
                Fpga.FpgaSpiWrite(FpgaRegisterAddress.FMCDataHigh, 0x30);
                Fpga.FpgaSpiWrite(FpgaRegisterAddress.FMCCommand, 0x10);
                Fpga.FpgaSpiWaitLow(FpgaRegisterAddress.FMCCommand, 4, 10);
                Admx1001Spi.RegisterRWLock.ReleaseMutex();
            }
           //Turn off global enable
            Admx1001Spi.SpiRead((uint)FmcRegisterAddress.Control, out control);
            control = ClearBit(control, 0);
            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.Control, control);
        }
    }
}
