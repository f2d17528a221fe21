/*
 * Builds a symmetric triangle waveform in software and loads it into the arbitrary waveform
 * generator: the output ramps from InitialValue up to MedianValue over the first half of the
 * samples and back down over the second half. The setters keep InitialValue at or below
 * MedianValue and within the voltage limits, and each clears the validated flag. When not
 * validated, Enable runs Validate, which computes and writes every sample, and then starts the
 * generator. Load reads only the length and repeat count back from the board.
 */
#region Using Directives
using System;
using System.Linq;
#endregion

namespace Admx1001.Source
{
  /// <summary>
  ///   Triangle generates triangle waveform based on user defined output.
  /// </summary>
  public class Triangle : ArbitraryWaveform
  {
    #region Constructors
    /// <summary>
    ///   Constructs Triangle with 0,1,1001,0 values.
    /// </summary>
    public Triangle()
    {
      isEnabled = false;
      isValidated = false;
      InitialValue = 0;
      MedianValue = 1;
      // InitialValue 0 is checked against the still-zero medianValue, then MedianValue 1 against
      // it, so this order passes both checks.
      Duration = 1001;
      Cycles = 0;
    }

    /// <summary>
    ///   Constructs Triangle with specified values.
    /// </summary>
    public Triangle(double initialValue, double medianValue, uint duration, uint cycles)
    {
      isEnabled = false;
      isValidated = false;
      // medianValue is assigned directly first so that the InitialValue check compares against the
      // requested median instead of 0; for example (1, 3, ...) would otherwise fail because 1 > 0.
      // The setters then apply both range checks.
      this.medianValue = medianValue;
      InitialValue = initialValue;
      MedianValue = medianValue;
      Duration = duration;
      Cycles = cycles;
    }
    #endregion

    #region Member variables
    private double initialValue;
    private double medianValue;
    private uint duration;
    /// <summary>
    /// Separate from Tone's field; 0 selects continuous output, and Load maps all ones to it.
    /// </summary>
    private uint cycles;
    private bool isEnabled;
    private bool isValidated;
    #endregion

    #region Properties
    /// <summary>
    ///   Get/Sets InitialValue of triangle from -5V to MedianValue in volts.
    /// </summary>
    public double InitialValue
    {
      get
      {
        return initialValue;
      }

      set
      {
        // The upper bound is the current medianValue, so when moving the whole range up
        // MedianValue must be set first, and when moving it down InitialValue must be set first.
        if (value <= medianValue && value >= Constants.MinimumVoltageValue)
        {
          initialValue = value;
          isValidated = false;
          Log.AddMessage(MessageType.Status, 0, "");
        }
        else
        {
          Log.AddMessage(MessageType.Error, 0, string.Format("InitialValue = {0} is out of range", value));
          throw new ArgumentException(string.Format("InitialValue = {0} is out of range", value));
        }
      }
    }

    /// <summary>
    ///   Get/Sets MedianValue of triangle from InitialValue to 5V in volts.
    /// </summary>
    public double MedianValue
    {
      get
      {
        return medianValue;
      }

      set
      {
        if (value <= Constants.MaximumVoltageValue && value >= initialValue)
        {
          medianValue = value;
          isValidated = false;
          Log.AddMessage(MessageType.Status, 0, "");
        }
        else
        {
          Log.AddMessage(MessageType.Error, 0, string.Format("MedianValue = {0} is out of range", value));
          throw new ArgumentException(string.Format("MedianValue = {0} is out of range", value));
        }
      }
    }

    /// <summary>
    ///   Get/Sets duration of triangle from 32 to 1048576 samples.
    /// </summary>
    public uint Duration
    {
      get
      {
        return duration;
      }

      set
      {
        // Counted in samples; WriteSamples rounds an odd count up by one.
        if (value <= Constants.MaximumSamples && value >= Constants.MinimumSamples)
        {
          duration = value;
          isValidated = false;
          Log.AddMessage(MessageType.Status, 0, "");
        }
        else
        {
          Log.AddMessage(MessageType.Error, 0, string.Format("Duration = {0} is out of range", value));
          throw new ArgumentException(string.Format("Duration = {0} is out of range", value));
        }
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
    ///   Get enabled status of Triangle.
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
    private void WriteSamples()
    {
      double triangle;
      // An odd count is bumped to even so both halves have equal length: 1001 becomes 1002, with
      // 501 samples per half.
      uint samples = duration;

      // Check for odd-number of samples
      if ((samples % 2) != 0)
      {
        samples++;
      }

      // isEnabled is set here as well as in Enable, so Validate alone marks the generator enabled.
      isEnabled = true;

      ArbitraryWaveform.InitAwg(samples, cycles);

      for (int idx = 0; idx < samples; idx++)
      {
        if (idx < (samples / 2))
        {
          // Rising half: idx 0 gives initialValue, and each step adds span / half; with a range of
          // 0 to 1 and 1002 samples, idx 500 gives 500/501, about 0.998.
          triangle = initialValue + ((medianValue - initialValue) * idx / (samples / 2));
        }
        else
        {
          // The falling half starts at medianValue at idx 501 and ends at initialValue + span/501
          // on the last sample, so the next cycle steps back to initialValue.
          triangle = medianValue - ((medianValue - initialValue) * (idx - (samples / 2)) / (samples - (samples / 2)));
        }

        ArbitraryWaveform.AwgWrite(triangle);
      }
    }
    #endregion

    #region Public methods
    /// <summary>
    ///   Enables Triangle.
    /// </summary>
    public override bool Enable()
    {
      isEnabled = true;
      Waveform.InitGeneration();
      // The generator is enabled before Validate writes the samples; StartAwg runs last and its
      // result is returned.
      ArbitraryWaveform.EnableAwg();

      if (!isValidated)
      {
        Validate();
      }

      bool enable = ArbitraryWaveform.StartAwg();

      Log.AddMessage(MessageType.Status, 1, "Triangle generation successful");

      return enable;
    }

    /// <summary>
    ///   Validates Triangle.
    /// </summary>
    public override void Validate()
    {
      WriteSamples();
      ArbitraryWaveform.ValidateSamples();
    }

    /// <summary>
    ///   Loads Triangle from board.
    /// </summary>
    public override void Load()
    {
      isValidated = true;

      // Read straight into the fields, so no range check runs; initialValue and medianValue keep
      // their current values.
      Admx1001Spi.SpiRead((uint)FmcRegisterAddress.AWGLength, out duration);
      Admx1001Spi.SpiRead((uint)FmcRegisterAddress.AWGRepeat, out cycles);

      // All ones maps back to 0, the continuous setting.
      if (cycles == 0xFFFFFFFF)
      {
        cycles = 0;
      }
    }

    /// <summary>
    ///   Disables Triangle.
    /// </summary>
    public override void Disable()
    {
      isEnabled = false;
      base.Disable();
    }

    public override void GetProfileParams(out string Param1, out string Param2, out string Param3, out string Param4)
    {
      // Values are reported unrounded, and the last slot is empty.
      Param1 = InitialValue.ToString();
      Param2 = MedianValue.ToString();
      Param3 = Duration.ToString();
      Param4 = "";
    }
    #endregion
  }
}
