/*
 * Loads a waveform of voltage samples from a text file, one number per line, checks each against
 * the voltage limits and streams it to the board's arbitrary waveform generator. Setting Cycles or
 * InputPath clears the validated flag. Enable then runs Validate, which rereads the file, programs
 * the sample count and repeat count, and writes every sample before starting the generator. Load
 * instead reads the length and repeat count back from board registers and marks the state
 * validated, so the next Enable starts without rewriting samples.
 */
#region Using Directives
using System;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
#endregion

namespace Admx1001.Source
{
  /// <summary>
  ///   Awg generates arbitrary waveform based on user defined output.
  /// </summary>
  public class Awg : ArbitraryWaveform
  {
    #region Constructor
    /// <summary>
    ///   Constructs Awg with waveform 1,1,1,0,0,0 of 6 samples and 0 cycles.
    /// </summary>
    public Awg()
    {
      // The default data and the count of 6 are assigned straight to fields, so the Samples range
      // check does not run on them.
      isEnabled = false;
      isValidated = false;
      cycles = 0;
      samples = 6;
      awgData = new double[] {1, 1, 1, 0, 0, 0};
    }
    #endregion

    #region Member variables
    /// <summary>
    /// Replaced as a whole each time PopulateAwgData parses the input file; AwgData returns this
    /// same array.
    /// </summary>
    private double[] awgData;
    private uint samples;
    private uint cycles;
    /// <summary>
    /// Stays null until a path is set; Validate needs it, because File.ReadAllLines throws on a
    /// null path.
    /// </summary>
    private string inputPath;
    private bool isEnabled;
    /// <summary>
    /// False means the board may not hold the current settings; Enable reads it to decide whether
    /// to rewrite the samples.
    /// </summary>
    private bool isValidated;
    #endregion

    #region Properties
    /// <summary>
    ///   Get/Sets Awg cycles from 0 to 999999.
    /// </summary>
    public uint Cycles
    {
      get
      {
        return cycles;
      }

      set
      {
        // The upper bound is exclusive, so a value equal to MaximumCycles is rejected; zero is
        // accepted and matches what Load produces from an all-ones repeat register.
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
    ///   Get/Sets input file path of arbitrary waveform.
    /// </summary>
    public string InputPath
    {
      get
      {
        return inputPath;
      }

      set
      {
        // Existence is checked only when the path is set; the file itself is read later, in
        // PopulateAwgData.
        if (File.Exists(value))
        {
          inputPath = value;
          isValidated = false;
          Log.AddMessage(MessageType.Status, 0, "");
        }
        else
        {
          Log.AddMessage(MessageType.Error, 0, "Input file does not exist");
          throw new ArgumentException("Input file does not exist");
        }
      }
    }

    /// <summary>
    ///   Get/Sets samples of Awg from 32 to 1048576.
    /// </summary>
    public uint Samples
    {
      get
      {
        return samples;
      }

      set
      {
        // Called from PopulateAwgData with the parsed line count; unlike the other setters it logs
        // nothing and leaves isValidated unchanged.
        if (value > Constants.MaximumSamples)
        {
          throw new ArgumentException("Too many samples in input file");
        }

        if (value < Constants.MinimumSamples)
        {
          throw new ArgumentException("No valid samples in input file");
        }

        samples = value;
      }
    }

    /// <summary>
    ///   Get Awg data points.
    /// </summary>
    public double[] AwgData
    {
      get
      {
        return awgData;
      }
    }

    /// <summary>
    ///   Get enabled status of Awg.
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
    private void PopulateAwgData()
    {
      // Every line, including a blank one, must parse as a double, otherwise double.Parse throws a
      // FormatException before any sample is written.
      string[] strSamples = File.ReadAllLines(inputPath);

      awgData = Array.ConvertAll(strSamples, double.Parse);
      // awgData has already been replaced at this point, so if the count is out of range the
      // rejected values remain visible through AwgData.
      Samples = (uint)awgData.Length;

      for (int idx = 0; idx < samples; idx++)
      {
        // Both bounds are inclusive; the message numbers samples from 1, so a bad third line
        // reports sample 3.
        if (awgData[idx] > Constants.MaximumVoltageValue || awgData[idx] < Constants.MinimumVoltageValue)
        {
          throw new ArgumentException(string.Format("Input sample {0} is larger than voltage range", idx + 1));
        }
      }
    }

    private void WriteSamples()
    {
      // Parsing comes first so that InitAwg receives the new sample count before the values are
      // written in file order.
      PopulateAwgData();
      ArbitraryWaveform.InitAwg(samples, cycles);

      for (int ii = 0; ii < samples; ii++)
      {
        ArbitraryWaveform.AwgWrite(awgData[ii]);
      }
    }
    #endregion

    #region Public methods
    /// <summary>
    ///   Enables Arbitory Waveform Generator.
    /// </summary>
    public override bool Enable()
    {
      // Generation is initialised and the generator enabled before Validate uploads samples;
      // StartAwg runs last.
      isEnabled = true;
      Waveform.InitGeneration();
      ArbitraryWaveform.EnableAwg();

      if (!isValidated)
      {
        Validate();
      }

      // The returned flag comes straight from StartAwg, and the status message below is logged in
      // either case.
      bool enabled = ArbitraryWaveform.StartAwg();

      Log.AddMessage(MessageType.Status, 1, "Arbitrary waveform generation successful");

      return enabled;
    }

    /// <summary>
    ///   Validates Arbitory Waveform Generator.
    /// </summary>
    public override void Validate()
    {
      WriteSamples();
      ArbitraryWaveform.ValidateSamples();
    }

    /// <summary>
    ///   Loads Awg from board.
    /// </summary>
    public override void Load()
    {
      // Marking the state validated makes the next Enable start whatever the board already holds;
      // awgData and inputPath are not read back.
      isValidated = true;

      Admx1001Spi.SpiRead((uint)FmcRegisterAddress.AWGLength, out samples);
      Admx1001Spi.SpiRead((uint)FmcRegisterAddress.AWGRepeat, out cycles);

      // An all-ones repeat count is mapped back to 0, the value this class uses for it.
      if (cycles == 0xFFFFFFFF)
      {
        cycles = 0;
      }
    }

    /// <summary>
    ///   Disables Awg.
    /// </summary>
    public override void Disable()
    {
      isEnabled = false;
      base.Disable();
    }

    public override void GetProfileParams(out string Param1, out string Param2, out string Param3, out string Param4)
    {
      // No profile parameters are reported for this generator; all four are empty strings.
      Param1 = "";
      Param2 = "";
      Param3 = "";
      Param4 = "";
    }
    #endregion
  }
}
