/*
 * Shared AWG register helpers for the sample-based waveform types. EnableAwg switches the AWG on
 * and confirms it, and InitAwg enables it and then sets the sample and cycle counts. AwgWrite
 * writes one voltage value to register 592, StartAwg latches the profile and ValidateSamples
 * checks the AWG status bits. Every failure is logged as an Error before an ArgumentException is
 * thrown.
 */
using System;
using System.Text;

namespace Admx1001.Source
{
    public abstract class ArbitraryWaveform : Waveform
    {
        protected static void AwgWrite(double volt)
        {
            // The voltage is divided by −3.0, narrowed to float and its four bytes reassembled
            // with bytes[3] on top. On a little-endian machine this yields the float's raw
            // IEEE-754 bit pattern: a volt value of −3.0 gives 1.0f and 0x3F800000.
            var bytes = BitConverter.GetBytes((float)(volt / -3.0));
            uint voltData = bytes[3];
            voltData = voltData * 0x100 + bytes[2];
            voltData = voltData * 0x100 + bytes[1];
            voltData = voltData * 0x100 + bytes[0];
            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.AWGWrite, voltData);  // Send the amplitude to the arb
        }
        protected static void EnableAwg()
        {
            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.ExtendedControl, 0x01);     // Enable the AWG
            Sdp.WaitMs(Constants.MinorDelay);
            // The AWG counts as enabled only when bit 0x01 of register 576 reads back high within
            // the polling limit.
            if (!Admx1001Spi.SpiWaitHigh((uint)FmcRegisterAddress.ExtendedControl, 0x01, 100))
            {
                Log.AddMessage(MessageType.Error, 1, "AWG could not be enabled");
                throw new ArgumentException("AWG could not be enabled");
            }
        }
        protected static void InitAwg(uint samples, uint cycles)
        {
            EnableAwg();
            Sdp.WaitMs(1000);
            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.AWGLength, samples);    // Number of Samples
            if (cycles == 0)  // Continuous: max value
            {
                Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.AWGRepeat, 0xFFFFFFFF);
            }
            else
            {
                Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.AWGRepeat, cycles);   // Number of Cycles
            }

            Log.AddMessage(MessageType.Status, 1, "Writing AWG Sample Data");
        }
        /// <summary>
        /// Always returns true after a fixed 100 ms pause that follows the two latch writes.
        /// </summary>
        protected static bool StartAwg()
        {
            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.Control, 0xB00);    //load & latch the Profile
            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.Control, 0xB01);
            Sdp.WaitMs(Constants.MinorDelay);
            return true;
        }
        /// <summary>
        /// After the validate command and a 1 s pause, status register 580 is checked in a fixed
        /// order: bits 0x02 and 0x04 must be set, and 0x10, 0x20, 0x40 and 0x80 must be clear. The
        /// first failing check throws, so later bits are not examined.
        /// </summary>
        protected static void ValidateSamples()
        {
            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.AWGCRC, 0x12345678);      // Validate samples
            Sdp.WaitMs(1000);
            if (!Admx1001Spi.SpiWaitHigh((uint)FmcRegisterAddress.ExtendedStatus, 0x02, 1000))
            {
                Log.AddMessage(MessageType.Error, 1, "AWG CRC validation failed");
                throw new ArgumentException("AWG CRC validation failed");
            }
            if (!Admx1001Spi.SpiWaitHigh((uint)FmcRegisterAddress.ExtendedStatus, 0x04, 10))
            {
                Log.AddMessage(MessageType.Error, 1, "AWG Load failed");
                throw new ArgumentException("AWG Load failed");
            }
            if (!Admx1001Spi.SpiWaitLow((uint)FmcRegisterAddress.ExtendedStatus, 0x10, 10))
            {
                Log.AddMessage(MessageType.Error, 1, "AWG CRC set failed");
                throw new ArgumentException("AWG CRC set failed");
            }
            if (!Admx1001Spi.SpiWaitLow((uint)FmcRegisterAddress.ExtendedStatus, 0x20, 1))
            {
                Log.AddMessage(MessageType.Error, 1, "AWG length invalid");
                throw new ArgumentException("AWG length invalid");
            }
            if (!Admx1001Spi.SpiWaitLow((uint)FmcRegisterAddress.ExtendedStatus, 0x40, 1))
            {
                Log.AddMessage(MessageType.Error, 1, "AWG buffer overrun");
                throw new ArgumentException("AWG buffer overrun");
            }
            if (!Admx1001Spi.SpiWaitLow((uint)FmcRegisterAddress.ExtendedStatus, 0x80, 1))
            {
                Log.AddMessage(MessageType.Error, 1, "AWG cycles invalid");
                throw new ArgumentException("AWG cycles invalid");
            }
        }
    }
}
