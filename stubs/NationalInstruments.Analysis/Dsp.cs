// Replacement for the analysis library's DSP members that Measurement.Spectrum calls; the work is
// handed to MathNet.Numerics.
using System;
using System.Linq;
using System.Numerics;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace NationalInstruments.Analysis.Dsp
{
    public static class Transforms
    {
        /// <summary>Unscaled complex spectrum of a real signal, as long as the signal.</summary>
        public static Complex[] RealFft(double[] signal)
        {
            Complex[] spectrum = signal.Select(x => new Complex(x, 0)).ToArray();
            Fourier.Forward(spectrum, FourierOptions.NoScaling);
            return spectrum;
        }
    }

    /// <summary>A window scaled by its coherent gain, so that a tone keeps its peak amplitude.</summary>
    public class ScaledWindow
    {
        readonly Func<int, double[]> coefficients;

        ScaledWindow(Func<int, double[]> coefficients)
        {
            this.coefficients = coefficients;
        }

        public static ScaledWindow CreateBlackmanWindow() => new ScaledWindow(Window.Blackman);
        public static ScaledWindow CreateRectangularWindow() => new ScaledWindow(Window.Dirichlet);
        public static ScaledWindow CreateHanningWindow() => new ScaledWindow(Window.HannPeriodic);
        public static ScaledWindow CreateFlatTopWindow() => new ScaledWindow(Window.FlatTop);

        /// <summary>Multiplies the samples in place by the scaled window.</summary>
        public void Apply(double[] samples)
        {
            double[] window = coefficients(samples.Length);
            double gain = window.Average();
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] *= window[i] / gain;
            }
        }
    }
}
