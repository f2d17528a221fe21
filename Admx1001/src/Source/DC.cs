/*
 * Produces a constant voltage by programming the tone engine's registers with a fixed amplitude
 * encoding, fixed frequency words and a sample count derived from the requested duration.
 * Magnitude and Duration are range-checked in their setters and clear the validated flag; Duration
 * also sets the inherited cycles field that GenerateWaveform uses to choose between continuous and
 * finite output. Enable writes parameters through Validate when needed, sends the start command,
 * waits for a status bit and then hands over to GenerateWaveform. Load rebuilds magnitude and
 * duration from the same registers.
 */
#region Using Directives
using System;
using System.Linq;
#endregion

namespace Admx1001.Source
{
  /// <summary>
  ///   DC generates a Direct Current signal based on user defined output.
  /// </summary>
  public class DC : Tone
  {
    #region Constructors
    /// <summary>
    ///   Constructs DC with 1V and 0 duration.
    /// </summary>
    public DC()
    {
      isEnabled = false;
      isValidated = false;
      Magnitude = 1;
      Duration = 0;
      // With frequency at 0, GenerateWaveform skips its cycles/frequency wait for a finite DC
      // output; the other constructor leaves the field at its default, which is also 0.
      this.frequency = 0;
    }

    /// <summary>
    ///   Constructs DC with specified magnitude in volts and duration.
    /// </summary>
    public DC(double magnitude, uint duration)
    {
      isEnabled = false;
      isValidated = false;
      // Going through the setters applies their range checks, so invalid arguments throw from the
      // constructor.
      Magnitude = magnitude;
      Duration = duration;
    }
    #endregion

    #region Member variables
    private double magnitude;
    /// <summary>
    /// Chosen so that duration / 10 is the per-cycle sample count; 0 selects continuous generation.
    /// </summary>
    private uint duration;
    private bool isEnabled;
    private bool isValidated;
    #endregion

    #region Properties
    /// <summary>
    ///   Get/Sets magnitude of signal from -5V to 5V in volts.
    /// </summary>
    public double Magnitude
    {
      get
      {
        return magnitude;
      }

      set
      {
        // Both bounds are inclusive; negative values are accepted down to MinimumVoltageValue.
        if (value <= Constants.MaximumVoltageValue && value >= Constants.MinimumVoltageValue)
        {
          magnitude = value;
          isValidated = false;
          Log.AddMessage(MessageType.Status, 0, "");
        }
        else
        {
          Log.AddMessage(MessageType.Error, 0, string.Format("Magnitude = {0} is out of range", value));
          throw new ArgumentException(string.Format("Magnitude = {0} is out of range", value));
        }
      }
    }

    /// <summary>
    ///   Get/Sets duration of signal.
    /// </summary>
    public uint Duration
    {
      get
      {
        return duration;
      }

      set
      {
        // Worked example: 1000 gives 100 samples and 10 cycles. Integer division drops the
        // remainder, so 1005 also gives 100 samples.
        uint samples = value / 10;

        // Zero bypasses the sample range check and sets cycles to 0, which GenerateWaveform treats
        // as continuous output.
        if (value == 0)
        {
          duration = value;
          cycles = 0;
          Log.AddMessage(MessageType.Status, 0, "");
        }
        else if (samples <= Constants.MaximumSamples && samples >= Constants.MinimumSamples)
        {
          duration = value;
          cycles = 10;
          Log.AddMessage(MessageType.Status, 0, "");
        }
        else
        {
          Log.AddMessage(MessageType.Error, 0, string.Format("Duration = {0} is out of range", value));
          throw new ArgumentException(string.Format("Duration = {0} is out of range", value));
        }
        // Reached only on success, since the else branch throws first.
        isValidated = false;
      }
    }

    /// <summary>
    ///   Get enabled status of DC.
    /// </summary>
    public bool IsEnabled
    {
      get
      {
        return isEnabled;
      }
    }
    #endregion

    #region Private methods
    private void WriteParams()
    {
      uint samples = duration / 10;

      const uint reservedMask = 0xA13B8600;
      const uint sampleRateFreqLsw = 250000;
      const uint sampleRateFreqMsw = 1000000000;

      Sdp.WaitMs(Constants.MinorDelay);

      // Divided by the square root of 2, then scaled to micro-units; the int cast keeps a negative
      // magnitude as its two's-complement bit pattern. Example: 1 V gives 707106.
      uint value = (uint)(int)(1e6 * magnitude / Math.Sqrt(2));
      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedAmplitude, value);
      // The remaining amplitude and frequency registers receive fixed constants rather than values
      // from this object.
      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedSecondaryAmplitude, sampleRateFreqLsw);

      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedFrequencyLow, sampleRateFreqMsw);
      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedFrequencyHigh, 0x00);
      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedSecondaryFrequencyLow, reservedMask);

      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedSecondaryFrequencyHigh, 1);

      Sdp.WaitMs(Constants.MinorDelay);

      // Zero duration writes an all-ones cycle count with 10000 samples; otherwise it writes 10
      // cycles of duration / 10 samples, matching the cycles set by Duration.
      if (duration == 0)
      {
        Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedSignalCycles, 0xFFFFFFFF);
        Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedSamples, 10000);
      }
      else
      {
        Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedSignalCycles, 10);
        Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedSamples, samples);
      }

      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.TargetSampleRateLow, 0x40420F00);
      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.TargetSampleRateHigh, 0);
      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedSignalType, 0x01);
    }
    #endregion

    #region Public methods
    /// <summary>
    ///   Enables DC signal.
    /// </summary>
    public override bool Enable()
    {
      isEnabled = true;
      Waveform.InitGeneration();

      if (!isValidated)
      {
        Validate();
      }
      
      // Any validation happens before this start command. A timeout on status bit 0x04 returns
      // false rather than throwing, while GenerateWaveform throws on its own failures.
      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.Control, 0x05);

      // Wait until idle
      if (!Admx1001Spi.SpiWaitHigh((uint)FmcRegisterAddress.Status, 0x04, 10))
      {
        return false;
      }

      GenerateWaveform();
      Log.AddMessage(MessageType.Status, 1, "DC level generation successful");

      return true;
    }

    /// <summary>
    ///   Validates DC.
    /// </summary>
    public override void Validate()
    {
      WriteParams();
      Tone.ValidateWaveform();
    }

    /// <summary>
    ///   Loads DC from board.
    /// </summary>
    public override void Load()
    {
      // Fields are set directly, so no setter check runs, and the inherited cycles field is not
      // updated here.
      isValidated = true;

      uint value;
      // The int cast reverses the signed encoding used by WriteParams; 707106 reads back as about
      // 0.9999994 V, so the value does not round-trip exactly.
      Admx1001Spi.SpiRead((uint)FmcRegisterAddress.RequestedAmplitude, out value);

      // Gets RMS value
      magnitude = ((int)value * Math.Sqrt(2)) / 1e6;

      uint cycle;
      Admx1001Spi.SpiRead((uint)FmcRegisterAddress.RequestedSignalCycles, out cycle);

      uint samples;
      Admx1001Spi.SpiRead((uint)FmcRegisterAddress.RequestedSamples, out samples);

      // An all-ones count means the zero-duration continuous setting; otherwise duration is
      // rebuilt from cycles times samples, so 10 × 100 gives 1000.
      if (cycle == 0xFFFFFFFF)
      {
        duration = 0;
      }
      else
      {
        duration = cycle * samples;
      }
    }

    /// <summary>
    ///   Disables DC.
    /// </summary>
    public override void Disable()
    {
      isEnabled = false;
      base.Disable();
    }

    public override void GetProfileParams(out string Param1, out string Param2, out string Param3, out string Param4)
    {
      // The magnitude is rounded to six decimals; the frequency and second-magnitude slots stay
      // empty.
      Param1 = Math.Round(Magnitude, 6).ToString();
      Param2 = "";
      Param3 = Duration.ToString();
      Param4 = "";
    }
    #endregion
  }
}
