/*
 * Wraps a SingleTone and adds a calibration step. Each setting is stored here and, except Cycles,
 * forwarded to the inner tone at once; Validate copies all of them across again before letting the
 * SingleTone write and check the board. Calibrate runs Validate, sends the calibration command and
 * polls the busy bit for up to 180 attempts before checking a pass bit. Enable writes no
 * parameters of its own and starts whatever the board holds, so Validate or Calibrate must come
 * first. Load reads frequency, magnitude and cycles back from the board registers.
 */
#region Using Directives
using System;
using System.Linq;
#endregion

namespace Admx1001.Source
{
  /// <summary>
  ///   LowDistortion generates low-distortion single tone based on user defined output.
  /// </summary>
  public class LowDistortion : Tone
  {
    #region Constructors
    /// <summary>
    ///   Constructs LowDistortion with 1V at 1000Hz.
    /// </summary>
    public LowDistortion()
    {
      isEnabled = false;
      isValidated = false;
      magnitudeUnit = MagnitudeUnit.VRMS;
      magnitude = Constants.DefaultMagnitude;
      frequency = Constants.DefaultFrequency;
      Cycles = 0;

      // The Cycles setter does not use singleTone, so it can be created after that call; the
      // fields above bypass their setters and forward nothing to it.
      singleTone = new SingleTone();
    }

    /// <summary>
    ///   Constructs LowDistortion with specified values.
    /// </summary>
    public LowDistortion(MagnitudeUnit magnitudeUnit, double magnitude, double frequency, uint cycles)
    {
      // Created first because the MagnitudeUnit, Magnitude and Frequency setters below forward to
      // it; MagnitudeUnit is set before Magnitude because the magnitude range check converts
      // through the unit.
      singleTone = new SingleTone();

      isEnabled = false;
      isValidated = false;
      MagnitudeUnit = magnitudeUnit;
      Magnitude = magnitude;
      Frequency = frequency;
      Cycles = cycles;
    }
    #endregion

    #region Member variables
    MagnitudeUnit magnitudeUnit;
    double magnitude;
    readonly SingleTone singleTone;
    readonly uint samples = 10000;
    private bool isEnabled;
    private bool isValidated;
    #endregion

    #region Properties
    /// <summary>
    /// Get/Sets a magnitude unit.
    /// </summary>
    public MagnitudeUnit MagnitudeUnit
    {
      get
      {
        return magnitudeUnit;
      }

      set
      {
        // Changing the unit reinterprets the stored magnitude without converting or rechecking it.
        magnitudeUnit = value;
        singleTone.MagnitudeUnit = magnitudeUnit;
      }
    }

    /// <summary>
    /// Get/Sets a frequency of 50Hz to 20000Hz.
    /// </summary>
    public double Frequency
    {
      get
      {
        return frequency;
      }

      set
      {
        // The upper limit is MaximumCalFrequency, not the MaximumFrequency used by the other
        // tones.
        if (value >= Constants.MinimumFrequency && value <= Constants.MaximumCalFrequency)
        {
          frequency = value;
          singleTone.Frequency = value;
          Log.AddMessage(MessageType.Status, 0, "");
        }
        else
        {
          Log.AddMessage(MessageType.Error, 0, string.Format("Frequency = {0} and Magnitude = {1} is out of range", value, magnitude));
          throw new ArgumentException(string.Format("Frequency = {0} and Magnitude = {1} is out of range", value, magnitude));
        }
      }
    }

    /// <summary>
    /// Get/Sets a magnitude.
    /// </summary>
    public double Magnitude
    {
      get
      {
        return magnitude;
      }

      set
      {
        double presetMagnitude = Tone.ConvertMag(magnitudeUnit, value);

        // One cap applies at every frequency, from MinimumCalMagnitude to MaximumMagnitude1,
        // checked on the VRMS equivalent.
        if (presetMagnitude >= Constants.MinimumCalMagnitude && presetMagnitude <= Constants.MaximumMagnitude1)
        {
          magnitude = value;
          singleTone.Magnitude = magnitude;
          Log.AddMessage(MessageType.Status, 0, "");
        }
        else
        {
          Log.AddMessage(MessageType.Error, 0, string.Format("Frequency = {0} and Magnitude = {1} is out of range", frequency, value));
          throw new ArgumentException(string.Format("Frequency = {0} and Magnitude = {1} is out of range", frequency, value));
        }
      }
    }

    /// <summary>
    ///   Get/Sets a cycle from 0 to 999999 where 0 is for constant waveform.
    /// </summary>
    public uint Cycles
    {
      get
      {
        return cycles;
      }

      set
      {
        // Unlike the other setters here, this one does not forward to singleTone; Validate copies
        // cycles across later.
        if (value < Constants.MaximumCycles)
        {
          cycles = value;
          Log.AddMessage(MessageType.Status, 0, "");
        }
        else
        {
          Log.AddMessage(MessageType.Error, 0, string.Format("Cycles = {0} is out of range", value));
          throw new ArgumentException(string.Format("Cycles = {0} is out of range", value));
        }
      }
    }

    /// <summary>
    /// Get enabled status.
    /// </summary>
    public bool IsEnabled
    {
      get
      {
        return isEnabled;
      }
    }
    #endregion

    #region Public methods
    /// <summary>
    ///   Calibrates LowDistortion.
    /// </summary>
    public void Calibrate()
    {
      bool calibWaitComplete = false;
      isEnabled = true;

      // Parameters reach the board through the SingleTone before the calibration command is sent.
      Validate();

      // 0x301 starts calibration; after it the busy bit is polled repeatedly.
      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.Control, 0x301);
      Log.AddMessage(MessageType.Status, 1, "Calibration started");

      // Check if calibration is finished
      for (int idx = 0; idx < 180; idx++)
      {
        Log.AddMessage(MessageType.Status, 1, "Calibration running");
        // Each of up to 180 attempts is one short status wait followed by a 1000 ms sleep, so the
        // loop gives up after about three minutes of sleeps.
        calibWaitComplete = Admx1001Spi.SpiWaitHigh((uint)FmcRegisterAddress.Status, 0x04, 1);

        if (calibWaitComplete == true)
        {
          Log.AddMessage(MessageType.Status, 1, "Calibration finished");
          break;
        }

        Sdp.WaitMs(1000);
      }

      // Still busy after every attempt, so calibration is treated as hung.
      if (calibWaitComplete == false)
      {
        Log.AddMessage(MessageType.Error, 1, "Calibration failed and board stuck at busy");
        throw new ArgumentException("Calibration failed and board stuck at busy");
      }

      // Check if calibration is bad
      if (!Admx1001Spi.SpiWaitHigh((uint)FmcRegisterAddress.Status, 0x01, 10))
      {
        Log.AddMessage(MessageType.Error, 1, "Calibration failed");
        throw new ArgumentException("Calibration failed");
      }

      // Reached only when the board went idle and status bit 0x01 was then seen.
      Log.AddMessage(MessageType.Status, 1, "LowDistortion Calibration successful");
    }

    /// <summary>
    ///   Enables LowDistortion.
    /// </summary>
    public override bool Enable()
    {
      isEnabled = true;
      Waveform.InitGeneration();

      // Unlike Enable in DC and DualTone, a timeout on the following status wait throws rather
      // than returning false.
      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.Control, 0x05);

      // Wait until idle
      if (!Admx1001Spi.SpiWaitHigh((uint)FmcRegisterAddress.Status, 0x04, 10))
      {
        Log.AddMessage(MessageType.Error, 1, "Board is still busy, coherency issue");
        throw new ArgumentException("Board is still busy, coherency issue");
      }

      // GenerateWaveform reads this object's frequency and cycles fields, which Validate keeps
      // equal to what the SingleTone wrote.
      GenerateWaveform();
      Log.AddMessage(MessageType.Status, 1, "LowDistortion generation successful");

      return true;
    }

    /// <summary>
    ///   Validates LowDistortion.
    /// </summary>
    public override void Validate()
    {
      isValidated = true;      
      singleTone.MagnitudeUnit = magnitudeUnit;
      singleTone.Frequency = frequency;
      singleTone.Magnitude = magnitude;
      // All four values are copied again, so the SingleTone matches this object even though Cycles
      // is never forwarded by its setter.
      singleTone.Cycles = cycles;
      singleTone.Validate();
    }

    /// <summary>
    ///   Loads LowDistortion from board.
    /// </summary>
    public override void Load()
    {
      // Only this object's fields are refreshed; the inner SingleTone keeps its old values until
      // the next Validate copies these across.
      isValidated = true;

      uint freqLow;
      Admx1001Spi.SpiRead((uint)FmcRegisterAddress.RequestedFrequencyLow, out freqLow);
      uint freqHigh;
      Admx1001Spi.SpiRead((uint)FmcRegisterAddress.RequestedFrequencyHigh, out freqHigh);
      frequency = ((ulong)freqHigh << 32) / (1e6);
      frequency += freqLow / 1e6;

      // The amplitude register holds VRMS micro-units, so the unit is reset to VRMS.
      magnitudeUnit = MagnitudeUnit.VRMS;
      uint amp;
      Admx1001Spi.SpiRead((uint)FmcRegisterAddress.RequestedAmplitude, out amp);
      magnitude = amp / 1e6;

      uint cycle;
      Admx1001Spi.SpiRead((uint)FmcRegisterAddress.RequestedSignalCycles, out cycle);

      // All ones is how WriteParams in the tone generators encodes 0 cycles.
      if (cycle == 0xFFFFFFFF)
      {
        cycles = 0;
      }
      else
      {
        cycles = cycle;
      }
    }

    /// <summary>
    ///   Disables LowDistortion.
    /// </summary>
    public override void Disable()
    {
      isEnabled = false;
      base.Disable();
    }

    public override void GetProfileParams(out string Param1, out string Param2, out string Param3, out string Param4)
    {
      // Reports the magnitude in VRMS rounded to six decimals, plus the frequency; the secondary
      // slots stay empty.
      double magnitude = Tone.ConvertMag(this.MagnitudeUnit, Magnitude);
      Param1 = Math.Round(magnitude, 6).ToString();
      Param2 = Frequency.ToString();
      Param3 = "";
      Param4 = "";
    }
    #endregion
  }
}
