/*
 * Provides the start-up, validation and unit-conversion steps shared by the tone-engine
 * generators. Subclasses write their parameter registers, call ValidateWaveform to have the board
 * check them, and after their own start command call GenerateWaveform. GenerateWaveform reads the
 * protected cycles and frequency fields to choose between continuous and finite generation.
 * ConvertMag turns any supported magnitude unit into VRMS.
 */
#region Using Directives
using System;
#endregion

namespace Admx1001.Source
{
  /// <summary>
  ///   Base class for signal generators.
  /// </summary>
  public abstract class Tone : Waveform
  {
    #region Constructor
    /// <summary>
    ///   Constructs Tone.
    /// </summary>
    protected Tone()
    {
    }
    #endregion

    #region Member variables
    /// <summary>
    /// 0 means continuous generation; any other value is the cycle count used together with
    /// frequency to time a finite run.
    /// </summary>
    protected uint cycles;
    protected double frequency;
    #endregion

    #region Private methods
    protected void GenerateWaveform()
    {
      bool isLowDone = false;

      // After this command pair the busy bit 0x04 must clear, otherwise generation is reported as
      // failed.
      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.Control, 0x400);
      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.Control, 0x401);

      // Check for board busy status
      if (!Admx1001Spi.SpiWaitLow((uint)FmcRegisterAddress.Status, 0x04, 10))
      {
        Log.AddMessage(MessageType.Error, 1, "Signal Generation Failed, board still busy");
        throw new ArgumentException("Signal Generation Failed, board still busy");
      }

      // Check for continuous generation (cycles = 0)
      if (cycles == 0)
      {
        // Wait for generation to be initiated and then validate generation state is high
        Sdp.WaitMs(2000);

        // Continuous output: after a fixed 2 s pause status bit 0x02 must read high. IsContinuous
        // is set before that check, so it stays true even when the check throws.
        IsContinuous = true;
        if (!Admx1001Spi.SpiWaitHigh((uint)FmcRegisterAddress.Status, 0x02, 10))
        {
          Log.AddMessage(MessageType.Error, 1, "Signal Generation Failed");
          throw new ArgumentException("Signal Generation Failed");
        }
      }
      else
      {
        IsContinuous = false;
        // Finite waveform generation
        // Wait for cycles / frequency timeout, then validate generation state is low

        if (frequency != 0)
        {
          // Waits the expected run time in milliseconds: 10 cycles at 1000 Hz gives 10 ms. A zero
          // frequency, as in DC, skips the wait.
          Sdp.WaitMs((int)(1000.0 * cycles / frequency));
        }

        // Check for low generation state with multiple attempts
        for (int idx = 0; idx < 50; idx++)
        {
          // Up to 50 checks for bit 0x02 low, with PollingDelay between failed checks.
          isLowDone = Admx1001Spi.SpiWaitLow((uint)FmcRegisterAddress.Status, 0x02, 10);

          if (isLowDone == true)
          {
            break;
          }

          Sdp.WaitMs(Constants.PollingDelay);
        }

        // Disable runs whether or not the generation stopped, before any exception is thrown.
        base.Disable();
        
        if (isLowDone == false)
        {
          Log.AddMessage(MessageType.Error, 0, "Single-Shot signal generation did not stop");
          throw new ArgumentException("Single-Shot signal generation did not stop");
        }
      }
    }

    protected static void ValidateWaveform()
    {
      // 0x03 asks the board to validate the written parameters; after the busy bit 0x04, the
      // amplitude, frequency and cycle valid bits are checked in that order, and the first failure
      // throws.
      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.Control, 0x03);

      // Check if board is busy
      if (!Admx1001Spi.SpiWaitHigh((uint)FmcRegisterAddress.Status, 0x04, 10))
      {
        Log.AddMessage(MessageType.Error, 1, "Validate enable failed");
        throw new ArgumentException("Validate enable failed");
      }

      // Check for amplitude valid
      if (!Admx1001Spi.SpiWaitHigh((uint)FmcRegisterAddress.Status, 0x10000, 1))
      {
        Log.AddMessage(MessageType.Error, 1, "Amplitude Invalid");
        throw new ArgumentException("Amplitude Invalid");
      }

      // Check for frequency valid
      if (!Admx1001Spi.SpiWaitHigh((uint)FmcRegisterAddress.Status, 0x20000, 1))
      {
        Log.AddMessage(MessageType.Error, 1, "Frequency Invalid");
        throw new ArgumentException("Frequency Invalid");
      }

      // Check for cycles valid
      if (!Admx1001Spi.SpiWaitHigh((uint)FmcRegisterAddress.Status, 0x40000, 1))
      {
        Log.AddMessage(MessageType.Error, 1, "Signal Cycles Invalid");
        throw new ArgumentException("Signal Cycles Invalid");        
      }
    }

    protected static double ConvertMag(MagnitudeUnit magnitudeUnit, double magnitude)
    {
      double convertedMagnitude = 0.0;

      // Returns VRMS. Vpp is divided by 2√2 and Vp by √2, as for a sine; dBV gives 10^(dB/20), so
      // -6 dBV is about 0.501; dBFS scales that result by 3.5; any other unit value returns 0.
      switch (magnitudeUnit)
      {
        case MagnitudeUnit.VRMS:
          convertedMagnitude = magnitude;
          break;
        case MagnitudeUnit.Vpp:
          convertedMagnitude = magnitude / Math.Sqrt(8);
          break;
        case MagnitudeUnit.Vp:
          convertedMagnitude = magnitude / Math.Sqrt(2);
          break;
        case MagnitudeUnit.dBV:
          convertedMagnitude = Math.Pow(10, magnitude / 20);
          break;
        case MagnitudeUnit.dBFS:
          convertedMagnitude = 3.5 * Math.Pow(10, magnitude / 20);
          break;
      }

      return convertedMagnitude;
    }
    #endregion
  }
}
