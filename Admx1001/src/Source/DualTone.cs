/*
 * Drives two simultaneous tones through the tone engine; each tone has its own unit, magnitude and
 * frequency, and both share one cycle count and one sample count. Magnitudes are kept in the
 * user's chosen unit and converted to VRMS with Tone.ConvertMag, both for range checks and when
 * register words are built. The private Req properties turn the stored values into micro-unit
 * register words and split each frequency into low and high 32-bit halves. WriteParams writes
 * these words, Validate adds the board's validity checks, and Enable starts generation through
 * Tone.GenerateWaveform. Load reads the same registers back and resets both units to VRMS.
 */
#region Using Directives
using System;
using System.Linq;
#endregion

namespace Admx1001.Source
{
  /// <summary>
  ///   DualTone generates two tones (primary and secondary) based on user defined output.
  /// </summary>
  public class DualTone : Tone
  {
    #region Constructors
    /// <summary>
    ///   Constructs DualTone with 1V at 1000Hz and 0.25V at 7000Hz.
    /// </summary>
    public DualTone()
    {
      isEnabled = false;
      // Units are set before the magnitudes, and the defaults go straight into fields, so no
      // frequency-dependent magnitude check runs here; isValidated keeps its default of false.
      this.MagnitudeUnit = MagnitudeUnit.VRMS;
      magnitude = Constants.DefaultMagnitude;
      frequency = Constants.DefaultFrequency;
      SecondaryMagnitudeUnit = MagnitudeUnit.VRMS;
      secondaryMagnitude = Constants.DefaultSecondaryMagnitude;
      secondaryFrequency = Constants.DefaultSecondaryFrequency;
      // Cycles goes through its setter, which also clears isValidated.
      Cycles = 0;
    }
    #endregion

    #region Member variables
    /// <summary>
    /// The unit in which magnitude is stored; changing it reinterprets the stored number without
    /// converting it.
    /// </summary>
    MagnitudeUnit magnitudeUnit;
    double magnitude;
    MagnitudeUnit secondaryMagnitudeUnit;
    double secondaryFrequency;
    double secondaryMagnitude;
    /// <summary>
    /// Per-cycle sample count written to RequestedSamples; only Load changes it from 10000.
    /// </summary>
    uint samples = 10000;
    private bool isEnabled;
    /// <summary>
    /// Set true only by Load, so after a Load the next Enable skips WriteParams; any setter clears
    /// it again.
    /// </summary>
    private bool isValidated;
    #endregion

    #region Properties
    /// <summary>
    ///   Get/Sets a primary magnitude unit.
    /// </summary>
    public MagnitudeUnit MagnitudeUnit
    {
      get
      {
        return magnitudeUnit;
      }

      set
      {
        magnitudeUnit = value;
        isValidated = false;
      }
    }

    /// <summary>
    ///   Get/Sets a primary frequency of 50Hz to 40000Hz.
    /// </summary>
    public double Frequency
    {
      get
      {
        return frequency;
      }

      set
      {
        // Accepts values up to MaximumFrequency inclusive, without rechecking the stored magnitude
        // against the band the new frequency falls in.
        if (value >= Constants.MinimumFrequency && value <= Constants.MaximumFrequency)
        {
          frequency = value;
          isValidated = false;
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
    ///   Get/Sets a primary magnitude.
    /// </summary>
    public double Magnitude
    {
      get
      {
        return magnitude;
      }

      set
      {
        // The range checks use the VRMS equivalent, but the raw value in the current unit is what
        // gets stored.
        double presetMagnitude = Tone.ConvertMag(magnitudeUnit, value);
        bool limitOk = false;

        // The first branch whose upper frequency bound covers the current frequency decides the
        // magnitude cap, so frequency should be set before magnitude; a frequency outside every
        // band throws at once.
        if (frequency >= Constants.MinimumFrequency && frequency <= Constants.MaximumFrequency3)
        {
          if (presetMagnitude >= Constants.MinimumMagnitude && presetMagnitude <= Constants.MaximumMagnitude)
          {
            magnitude = value;
            limitOk = true;
            Log.AddMessage(MessageType.Status, 0, "");
          }
        }
        else if (frequency >= Constants.MinimumFrequency && frequency <= Constants.MaximumFrequency2)
        {
          if (presetMagnitude >= Constants.MinimumMagnitude && presetMagnitude <= Constants.MaximumMagnitude1)
          {
            magnitude = value;
            limitOk = true;
            Log.AddMessage(MessageType.Status, 0, "");
          }
        }
        else if (frequency >= Constants.MinimumFrequency && frequency <= Constants.MaximumFrequency1)
        {
          if (presetMagnitude >= Constants.MinimumMagnitude && presetMagnitude <= Constants.MaximumMagnitude2)
          {
            magnitude = value;
            limitOk = true;
            Log.AddMessage(MessageType.Status, 0, "");
          }
        }
        else if (frequency >= Constants.MinimumFrequency && frequency <= Constants.MaximumFrequency)
        {
          if (presetMagnitude >= Constants.MinimumMagnitude && presetMagnitude <= Constants.MaximumMagnitude3)
          {
            magnitude = value;
            limitOk = true;
            Log.AddMessage(MessageType.Status, 0, "");
          }
        }
        else
        {
          Log.AddMessage(MessageType.Error, 0, string.Format("Frequency = {0} and Magnitude = {1} is out of range", frequency, value));
          throw new ArgumentException(string.Format("Frequency = {0} and Magnitude = {1} is out of range", frequency, value));
        }

        // Reached when a band matched but the magnitude fell outside that band's cap.
        if (limitOk == false)
        {
          Log.AddMessage(MessageType.Error, 0, string.Format("Frequency = {0} and Magnitude = {1} is out of range", frequency, value));
          throw new ArgumentException(string.Format("Frequency = {0} and Magnitude = {1} is out of range", frequency, value));
        }
        isValidated = false;
      }
    }

    /// <summary>
    ///   Get/Sets a secondary magnitude unit.
    /// </summary>
    public MagnitudeUnit SecondaryMagnitudeUnit
    {
      get
      {
        return secondaryMagnitudeUnit;
      }

      set
      {
        secondaryMagnitudeUnit = value;
        isValidated = false;
      }
    }

    /// <summary>
    ///   Get/Sets a secondary frequency of 50Hz to 40000Hz.
    /// </summary>
    public double SecondaryFrequency
    {
      get
      {
        return secondaryFrequency;
      }

      set
      {
        // Same range as the primary frequency; the secondary magnitude is not rechecked here.
        if (value >= Constants.MinimumFrequency && value <= Constants.MaximumFrequency)
        {
          secondaryFrequency = value;
          isValidated = false;
          Log.AddMessage(MessageType.Status, 0, "");
        }
        else
        {
          Log.AddMessage(MessageType.Error, 0, string.Format("Frequency = {0} and Magnitude = {1} is out of range", value, secondaryMagnitude));
          throw new ArgumentException(string.Format("Frequency = {0} and Magnitude = {1} is out of range", value, secondaryMagnitude));
        }
      }
    }

    /// <summary>
    ///   Get/Sets a secondary magnitude.
    /// </summary>
    public double SecondaryMagnitude
    {
      get
      {
        return secondaryMagnitude;
      }

      set
      {
        // Same band scheme as Magnitude, but keyed on secondaryFrequency and converted with
        // secondaryMagnitudeUnit.
        double presetMagnitude = Tone.ConvertMag(secondaryMagnitudeUnit, value);
        bool limitOk = false;

        if (secondaryFrequency >= Constants.MinimumFrequency && secondaryFrequency <= Constants.MaximumFrequency3)
        {
          if (presetMagnitude >= Constants.MinimumMagnitude && presetMagnitude <= Constants.MaximumMagnitude)
          {
            secondaryMagnitude = value;
            limitOk = true;
            Log.AddMessage(MessageType.Status, 0, "");
          }
        }
        else if (secondaryFrequency >= Constants.MinimumFrequency && secondaryFrequency <= Constants.MaximumFrequency2)
        {
          if (presetMagnitude >= Constants.MinimumMagnitude && presetMagnitude <= Constants.MaximumMagnitude1)
          {
            secondaryMagnitude = value;
            limitOk = true;
            Log.AddMessage(MessageType.Status, 0, "");
          }
        }
        else if (secondaryFrequency >= Constants.MinimumFrequency && secondaryFrequency <= Constants.MaximumFrequency1)
        {
          if (presetMagnitude >= Constants.MinimumMagnitude && presetMagnitude <= Constants.MaximumMagnitude2)
          {
            secondaryMagnitude = value;
            limitOk = true;
            Log.AddMessage(MessageType.Status, 0, "");
          }
        }
        else if (secondaryFrequency >= Constants.MinimumFrequency && secondaryFrequency <= Constants.MaximumFrequency)
        {
          if (presetMagnitude >= Constants.MinimumMagnitude && presetMagnitude <= Constants.MaximumMagnitude3)
          {
            secondaryMagnitude = value;
            limitOk = true;
            Log.AddMessage(MessageType.Status, 0, "");
          }
        }
        else
        {
          Log.AddMessage(MessageType.Error, 0, string.Format("Frequency = {0} and Magnitude = {1} is out of range", secondaryFrequency, value));
          throw new ArgumentException(string.Format("Frequency = {0} and Magnitude = {1} is out of range", secondaryFrequency, value));
        }

        if (limitOk == false)
        {
          Log.AddMessage(MessageType.Error, 0, string.Format("Frequency = {0} and Magnitude = {1} is out of range", secondaryFrequency, value));
          throw new ArgumentException(string.Format("Frequency = {0} and Magnitude = {1} is out of range", secondaryFrequency, value));
        }
        isValidated = false;
      }
    }

    /// <summary>
    ///   Get/Sets cycles from 0 to 999999 where 0 is for constant waveform.
    /// </summary>
    public uint Cycles
    {
      get
      {
        return cycles;
      }

      set
      {
        // The upper bound is exclusive; 0 is written to the board as all ones by WriteParams.
        if (value < Constants.MaximumCycles)
        {
          cycles = value;
          isValidated = false;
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
    ///   Get enabled status.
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
    /// <summary>
    ///   <para> Primary Requested Amplitude Low(uV) to SPI address 0x40 </para>
    /// </summary>
    uint ReqAmp
    {
      get
      {
        // Converted to VRMS, then to micro-units and truncated: 1 Vpp becomes 0.353553 VRMS and
        // the word 353553.
        double convertedMagnitude = Tone.ConvertMag(magnitudeUnit, magnitude);
        return (uint)(1e6 * convertedMagnitude);
      }
    }

    /// <summary>
    ///   <para> Primary Requested Frequency Low (uHz) to SPI address 0x44 </para>
    /// </summary>
    uint ReqFreqLow
    {
      get
      {
        // Frequency in micro-units, low 32 bits: 1000 Hz gives 1,000,000,000, which fits, so the
        // high word is 0.
        return (uint)(((ulong)(1e6 * frequency)) & 0xFFFFFFFF);
      }
    }

    /// <summary>
    ///   <para> Primary Requested Frequency High (uHz) to SPI address 0x48 </para>
    /// </summary>
    uint ReqFreqHigh
    {
      get
      {
        // High 32 bits of the same product: 40000 Hz gives 40,000,000,000, which splits into a
        // high word of 9 and a low word of 1,345,294,336.
        return (uint)((((ulong)(1e6 * frequency)) & 0xFFFFFFFF00000000) >> 32);
      }
    }

    /// <summary>
    ///   <para> Secondary Requested Amplitude Low (uV) to SPI address 0x80 </para>
    /// </summary>
    uint ReqSecondaryAmp
    {
      get
      {
        // Same conversion as ReqAmp, using the secondary unit and magnitude.
        double convertedMagnitude = Tone.ConvertMag(secondaryMagnitudeUnit, secondaryMagnitude);
        return (uint)(1e6 * convertedMagnitude);
      }
    }

    /// <summary>
    ///   <para> Secondary Requested Frequency Low (uHz) to SPI address 0x84</para>
    /// </summary>
    uint ReqSecondaryFreqLow
    {
      get
      {
        return (uint)(((ulong)(1e6 * secondaryFrequency)) & 0xFFFFFFFF);
      }
    }

    /// <summary>
    ///   <para> Secondary Requested Frequency High (uHz) to SPI address 0x88 </para>
    /// </summary>
    uint ReqSecondaryFreqHigh
    {
      get
      {
        return (uint)((((ulong)(1e6 * secondaryFrequency)) & 0xFFFFFFFF00000000) >> 32);
      }
    }

    private void WriteParams()
    {
      // Every register is rewritten on each call, so any setting change is fully reflected at the
      // next Validate.
      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedAmplitude, ReqAmp);
      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedSecondaryAmplitude, ReqSecondaryAmp);
      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedFrequencyLow, ReqFreqLow);
      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedFrequencyHigh, ReqFreqHigh);
      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedSecondaryFrequencyLow, ReqSecondaryFreqLow);
      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedSecondaryFrequencyHigh, ReqSecondaryFreqHigh);
      // Zero cycles is sent as all ones; Load maps all ones back to 0.
      if (cycles == 0)
      {
        Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedSignalCycles, 0xFFFFFFFF);
      }
      else
      {
        Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedSignalCycles, cycles);
      }
      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedSamples, samples);
      // The sample-rate words are the same constants DC writes; only the signal type value
      // differs.
      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.TargetSampleRateLow, 0x40420F00);
      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.TargetSampleRateHigh, 0x0);
      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.RequestedSignalType, 0x05);
    }
    #endregion 

    #region Public methods
    /// <summary>
    ///   Enables Dual Tone waveform.
    /// </summary>
    public override bool Enable()
    {
      // Parameters are written only while isValidated is false; the start command follows, and a
      // timeout on the status wait returns false.
      isEnabled = true;
      Waveform.InitGeneration();

      if (!isValidated)
      {       
        Validate();
      }

      Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.Control, 0x05);

      // Wait until idle
      if (!Admx1001Spi.SpiWaitHigh((uint)FmcRegisterAddress.Status, 0x04, 10))
      {
        return false;
      }
      
      // GenerateWaveform times a finite run from the primary frequency and throws if the board
      // does not start or stop as expected.
      GenerateWaveform();
      Log.AddMessage(MessageType.Status, 1, "DualTone generation successful");

      return true;
    }

    /// <summary>
    ///   Validates DualTone.
    /// </summary>
    public override void Validate()
    {
      WriteParams();
      Tone.ValidateWaveform();
    }

    /// <summary>
    ///   Loads DualTone from board.
    /// </summary>
    public override void Load()
    {
      // Fields are set directly, so no range check runs, and isValidated stays true until the next
      // setter call.
      isValidated = true;

      uint freqLow;
      Admx1001Spi.SpiRead((uint)FmcRegisterAddress.RequestedFrequencyLow, out freqLow);
      uint freqHigh;
      Admx1001Spi.SpiRead((uint)FmcRegisterAddress.RequestedFrequencyHigh, out freqHigh);
      // Recombines the split micro-unit words: a high word of 9 and a low word of 1,345,294,336
      // give 40000 Hz again.
      frequency = ((ulong)freqHigh << 32) / (1e6);
      frequency += freqLow / 1e6;

      uint secondaryFrequencyLow;
      Admx1001Spi.SpiRead((uint)FmcRegisterAddress.RequestedSecondaryFrequencyLow, out secondaryFrequencyLow);
      uint secondaryFrequencyHigh;
      Admx1001Spi.SpiRead((uint)FmcRegisterAddress.RequestedSecondaryFrequencyHigh, out secondaryFrequencyHigh);
      secondaryFrequency = ((ulong)secondaryFrequencyHigh << 32) / (1e6);
      secondaryFrequency += secondaryFrequencyLow / 1e6;

      // The registers hold VRMS micro-units, so the unit is reset to VRMS rather than restoring
      // the unit used when writing.
      magnitudeUnit = MagnitudeUnit.VRMS;
      uint amp;
      Admx1001Spi.SpiRead((uint)FmcRegisterAddress.RequestedAmplitude, out amp);
      magnitude = amp / 1e6;

      secondaryMagnitudeUnit = MagnitudeUnit.VRMS;
      uint secondaryAmp;
      Admx1001Spi.SpiRead((uint)FmcRegisterAddress.RequestedSecondaryAmplitude, out secondaryAmp);
      secondaryMagnitude = secondaryAmp / 1e6;

      uint cycle;
      Admx1001Spi.SpiRead((uint)FmcRegisterAddress.RequestedSignalCycles, out cycle);
      if (cycle == 0xFFFFFFFF)
      {
        cycles = 0;
      }
      else
      {
        cycles = cycle;
      }

      Admx1001Spi.SpiRead((uint)FmcRegisterAddress.RequestedSamples, out samples);
    }

    /// <summary>
    ///   Disables Dual Tone waveform.
    /// </summary>
    public override void Disable()
    {
      isEnabled = false;
      base.Disable();
    }

    public override void GetProfileParams(out string Param1, out string Param2, out string Param3, out string Param4)
    {
      // Both magnitudes are reported in VRMS rounded to six decimals; the frequencies are reported
      // unconverted.
      double magnitude = Tone.ConvertMag(this.MagnitudeUnit, Magnitude);
      Param1 = Math.Round(magnitude, 6).ToString();
      Param2 = Frequency.ToString();

      magnitude = Tone.ConvertMag(SecondaryMagnitudeUnit, SecondaryMagnitude);
      Param3 = Math.Round(magnitude, 6).ToString();
      Param4 = SecondaryFrequency.ToString();
    }
    #endregion
  }
}
