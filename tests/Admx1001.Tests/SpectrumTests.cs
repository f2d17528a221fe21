/*
 * Feeds synthetic sine samples to Spectrum and checks what ProcessSamples derives from them:
 * fundamental frequency, amplitude in each MagUnit, min, max, mean, SNR, THD and the magnitude
 * spectrum under each window. Samples are generated at 256 kS/s and SamplingRate is set to 256.
 * With 4096 samples, the 1 kHz tone falls exactly on bin 16, so its peak can be read at a fixed
 * index. The averaging test passes true to ProcessSamples and restarts the average with
 * ClearMovingAverage; the other tests pass false.
 */
using System;
using System.Linq;
using Measurement;
using Xunit;

namespace Admx1001.Tests
{
    using WindowType = Measurement.WindowType;

    public class SpectrumTests
    {
        const int Length = 4096;   // 16 periods of 1 kHz at 256 kS/s: the tone lies on bin 16

        static double[] Tone(double peak, double thirdHarmonicPeak = 0)
        {
            // Sample n is taken at n / 256000 s. The optional 3 kHz term adds a third harmonic,
            // which lands on bin 48.
            return Enumerable.Range(0, Length).Select(n => peak * Math.Sin(2 * Math.PI * 1000 * n / 256000)
                + thirdHarmonicPeak * Math.Sin(2 * Math.PI * 3000 * n / 256000)).ToArray();
        }

        static Spectrum Process(double[] samples, WindowType window = WindowType.Hanning)
        {
            // The window defaults to Hanning. DisplayUnit Vp makes spectrum bins read in peak
            // volts, so a 0.5 peak tone reads 0.5 at bin 16.
            var spectrum = new Spectrum { SampleData = samples, SamplingRate = 256, WindowingType = window, DisplayUnit = MagUnit.Vp };
            spectrum.ProcessSamples(false);
            return spectrum;
        }

        [Fact]
        public void A_tone_gives_its_frequency_amplitude_and_spectrum()
        {
            var spectrum = new Spectrum { SampleData = Tone(0.5), SamplingRate = 256, GainMode = 1, DisplayUnit = MagUnit.Vp };
            int completed = 0;
            spectrum.processSamplesCompleted += (sender, e) => completed++;
            spectrum.ProcessSamples(false);

            Assert.Equal(1, completed);
            Assert.Equal(1000, spectrum.FundamentalFrequency, 6);
            // With no AmplitudeUnit set, Amplitude is the RMS value: 0.5 / √2 ≈ 0.353553. Vp then
            // gives 0.5, Vpp gives 1.0, and dBV gives 20·log10(0.353553) ≈ -9.03.
            Assert.Equal(0.5 / Math.Sqrt(2), spectrum.Amplitude, 6);
            spectrum.AmplitudeUnit = MagUnit.Vp;
            Assert.Equal(0.5, spectrum.Amplitude, 6);
            spectrum.AmplitudeUnit = MagUnit.Vpp;
            Assert.Equal(1.0, spectrum.Amplitude, 6);
            spectrum.AmplitudeUnit = MagUnit.dBV;
            Assert.Equal(20 * Math.Log10(0.5 / Math.Sqrt(2)), spectrum.Amplitude, 6);
            spectrum.AmplitudeUnit = MagUnit.dBFS;
            // dBFS divides the RMS value by 4.456 before taking 20·log10.
            Assert.Equal(20 * Math.Log10(0.5 / Math.Sqrt(2) / 4.456), spectrum.Amplitude, 6);
            // Min and max are rounded to 3 places; the mean over 16 whole periods rounds to 0.
            Assert.Equal((0.5, -0.5, 0.0), (Math.Round(spectrum.MaxValue, 3), Math.Round(spectrum.MinValue, 3), Math.Round(spectrum.AvgValue, 6)));
            Assert.True(spectrum.SNR > 100);

            Assert.Equal(Length, spectrum.CapturedWaveform.Length);
            // One sample at 256 kS/s lasts 1 / 256000 s = 0.00390625 ms.
            Assert.Equal(1 / 256.0, spectrum.CapturedWaveformTiming[1], 12);   // ms at 256 kS/s
            Assert.Equal(Length / 2, spectrum.SpectralWaveform.Length);
            // The spectrum has 2048 bins of 256000 / 4096 = 62.5 Hz each, so the 1 kHz peak is bin
            // 16: 16 × 62.5 = 1000 Hz.
            Assert.Equal(16, Array.IndexOf(spectrum.SpectralWaveform, spectrum.SpectralWaveform.Max()));
            Assert.InRange(spectrum.SpectralWaveformFrequency[16], 999, 1001);
        }

        [Fact]
        public void A_third_harmonic_raises_the_THD()
        {
            // The clean tone sets a baseline below -100. A third harmonic at 1% of the fundamental
            // must lift THD into the range -60 to -50.
            double clean = Process(Tone(0.5)).THD;
            var distorted = Process(Tone(0.5, 0.005));

            Assert.True(clean < -100, "clean THD " + clean);
            Assert.InRange(distorted.THD, -60, -50);
            Assert.True(distorted.THDWithNoise > clean);
        }

        [Theory]
        [InlineData(WindowType.Rectangular)]
        [InlineData(WindowType.Hanning)]
        [InlineData(WindowType.Blackman)]
        [InlineData(WindowType.FlatTop)]
        public void Each_window_keeps_the_tone_peak(WindowType window)
        {
            // The tone sits exactly on a bin, so every window is expected to read the 0.5 peak at
            // bin 16 to 2 decimals.
            var spectrum = Process(Tone(0.5), window);
            Assert.Equal(0.5, spectrum.SpectralWaveform[16], 2);
        }

        [Fact]
        public void Average_takes_the_mean_of_the_last_spectra_until_cleared()
        {
            // Average = 2 keeps the mean of the last two spectra.
            var spectrum = new Spectrum { SamplingRate = 256, DisplayUnit = MagUnit.Vp, Average = 2 };
            double Add(double peak)
            {
                spectrum.SampleData = Tone(peak);
                spectrum.ProcessSamples(true);
                return spectrum.SpectralWaveform[16];
            }

            Assert.Equal(0.5, Add(0.5), 6);
            // The second spectrum averages with the first: (0.5 + 0.25) / 2 = 0.375. In the next
            // call the 0.5 spectrum has dropped out: (0.25 + 0.25) / 2 = 0.25.
            Assert.Equal(0.375, Add(0.25), 6);
            Assert.Equal(0.25, Add(0.25), 6);
            // After clearing, the average starts over, so the next single spectrum gives its own
            // peak of 0.5.
            spectrum.ClearMovingAverage();
            Assert.Equal(0.5, Add(0.5), 6);
        }
    }
}
