/*
 * Analyzes one block of samples per ProcessSamples call. The input is copied, and the original
 * becomes a time-domain waveform with per-sample timing. Max, min, mean and RMS come from the
 * unwindowed copy, which is then windowed and turned into an FFT magnitude spectrum. That spectrum
 * can be averaged with earlier ones, using a queue and a running sum that persist between calls
 * until ClearMovingAverage. The result is scaled to the display unit for graphing and scanned for
 * its peak bin to derive fundamental frequency, THD, SNR and THD+N, after which the completion
 * event fires. SampleData and SamplingRate must be set before calling ProcessSamples.
 */
using NationalInstruments.Analysis.Dsp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Measurement
{
    public class Spectrum
    { 
        /// <summary>
        /// Defaults are a dBV display, a Hanning window, log scale and an average depth of 1, which
        /// keeps only the newest spectrum; AmplitudeUnit and GainMode keep their default values,
        /// VRMS and 0.
        /// </summary>
        public Spectrum()
        {
            DisplayUnit = MagUnit.dBV;
            WindowingType = WindowType.Hanning;
            IsLogScale = true;
            Average = 1;
        }

        public double[] SampleData { get; set; }

        public int SamplingRate { get; set; }

        public WindowType WindowingType { get; set; }
        /// <summary>
        /// Number of spectra in the moving average; 0 disables dropping old spectra, so the average
        /// then covers every spectrum since the last clear.
        /// </summary>
        public uint Average { get; set; }

        public bool IsLogScale { get; set; }

        public MagUnit AmplitudeUnit { get; set; }

        public MagUnit DisplayUnit { get; set; }

        /// <summary>
        /// Index into gainTable for dBFS values; it must be 0 to 6, otherwise reading any dBFS
        /// result throws IndexOutOfRangeException.
        /// </summary>
        public uint GainMode { get; set; }

        public double[] CapturedWaveform { get { return waveform; } }

        public double[] CapturedWaveformTiming { get { return waveformTiming; } }

        public double[] SpectralWaveform { get { return spectralWaveform; } }

        public double[] SpectralWaveformFrequency { get { return spectralWaveformFrequency; } }

        /// <summary>
        /// Levels that read as 0 dBFS, one per GainMode value.
        /// </summary>
        readonly double[] gainTable = { 8.912, 4.456, 2.228, 1.114, 0.557, 0.279, 0.139 };

        /// <summary>
        /// Spectra currently in the moving average, oldest first; sumSpectrum holds their
        /// element-wise sum.
        /// </summary>
        Queue<double[]> spectrumHistory = new Queue<double[]>();

        double fundamentalFrequency;

        public double FundamentalFrequency { get { return fundamentalFrequency; } }

        double snr;

        public double SNR { get { return snr; } }

        double thd;

        public double THD { get { return thd; } }

        double thdWithNoise;

        public double THDWithNoise { get { return thdWithNoise; } }

        double amplitude;

        public double Amplitude {

            get
            {
                // amplitude holds the RMS value, so Vp multiplies by √2 and Vpp by 2√2; e.g. RMS
                // 1.0 gives 1.414 Vp, 2.828 Vpp and 0 dBV, while RMS 0 gives negative infinity in
                // the dB units.
                double retAmplitude = amplitude;

                switch (AmplitudeUnit)
                {
                    case MagUnit.Vpp:
                        retAmplitude = amplitude * 2.0 * Math.Sqrt(2.0);
                        break;
                    case MagUnit.Vp:
                        retAmplitude = amplitude * Math.Sqrt(2.0);
                        break;
                    case MagUnit.dBV:
                        retAmplitude = 20 * Math.Log10(amplitude);
                        break;
                    case MagUnit.dBFS:
                        retAmplitude = 20 * Math.Log10(amplitude / gainTable[GainMode]);
                        break;
                    default:
                        break;
                }

                return retAmplitude;
            }
        }
        double[] waveform;
        double[] waveformTiming;
        double[] spectralWaveform;
        double[] spectralWaveformFrequency;
        double[] sumSpectrum;

        double maxValue;

        public double MaxValue { get { return maxValue; } }

        double minValue;

        public double MinValue { get { return minValue; } }

        double avgValue;

        public double AvgValue { get { return avgValue; } }

        /// <summary>
        /// Raised synchronously at the end of ProcessSamples, after every result property has been
        /// updated.
        /// </summary>
        public event EventHandler<EventArgs> processSamplesCompleted;

        protected virtual void OnprocessSamplesCompleted(EventArgs e)
        {
            processSamplesCompleted?.Invoke(this, e);
        }

        public void ProcessSamples(bool addSamplesToAverage)
        {
            // The copy is windowed in place later, so the untouched SampleData feeds the captured
            // waveform and the copy feeds the measurements before windowing; a null SampleData
            // throws here.
            double[] sampleDataCopy = (double[])SampleData.Clone();
            GenerateAnalogWaveform(SampleData, SamplingRate);
            PopulateWaveformMeasurements(sampleDataCopy);
            ApplyWindowing(sampleDataCopy, WindowingType);

            // To find out the FFT instantaneous magnitude
            double[] spectrum = Transforms.RealFft(sampleDataCopy).Select(d => d.Magnitude).ToArray();

            // Averaging works on raw FFT magnitudes before unit scaling, so the peak search and
            // the displayed values both use the averaged spectrum.
            if (addSamplesToAverage) { spectrum = MovingAverageSpectrum(spectrum); }

            GenerateSpectralWaveform(spectrum, SamplingRate);
            PopulateSpectralMeasurements(spectrum, SamplingRate);

            OnprocessSamplesCompleted(EventArgs.Empty);
        }

        /// <summary>
        /// The next averaged ProcessSamples call starts from a fresh sum and an empty history.
        /// </summary>
        public void ClearMovingAverage()
        {
            sumSpectrum = null;

            spectrumHistory.Clear();
        }

        /// <summary>
        /// Calculate moving average
        /// </summary>
        double[] MovingAverageSpectrum(double[] newSpectrum)
        {
            #region Add new spectrum to the sum
            // A length change means a different block size, so the old sum and history no longer
            // line up with the new spectrum and are discarded.
            if (sumSpectrum == null || sumSpectrum.Length != newSpectrum.Length)
            {
                sumSpectrum = new double[newSpectrum.Length];
                spectrumHistory.Clear();
            }

            spectrumHistory.Enqueue(newSpectrum);

            sumSpectrum = sumSpectrum.Zip(newSpectrum, (x, y) => x + y).ToArray();
            #endregion

            // Example with Average 3 and spectra A, B, C, D: after D the sum is A+B+C+D with four
            // queued, so A is dequeued and subtracted, leaving (B+C+D)/3. With the default Average
            // 1, only the newest spectrum is returned.
            if (spectrumHistory.Count > Average && Average > 0)
            {
                double[] topSpectrum = spectrumHistory.Dequeue();

                sumSpectrum = sumSpectrum.Zip(topSpectrum, (x, y) => x - y).ToArray();
            }

            // Dividing by the queue count, not by Average, gives a correct mean while the queue is
            // still filling.
            return sumSpectrum.Select(d => d / spectrumHistory.Count).ToArray(); 
        }

        /// <summary>
        /// Applying the selected window to the sample data
        /// </summary>
        void ApplyWindowing(double[] samples, WindowType windowType)
        {
            ScaledWindow window;
            // To apply windowing
            switch (windowType)
            {
                case WindowType.Blackman:
                    window = ScaledWindow.CreateBlackmanWindow(); 
                    break;
                case WindowType.Rectangular:
                    window = ScaledWindow.CreateRectangularWindow();
                    break;
                case WindowType.Hanning:
                    window = ScaledWindow.CreateHanningWindow();
                    break;
                case WindowType.FlatTop:
                    window = ScaledWindow.CreateFlatTopWindow();
                    break;
                // Any value outside the four named members falls back to Blackman.
                default:
                    window = ScaledWindow.CreateBlackmanWindow();
                    break;
            }

            window.Apply(samples);
        }

        void GenerateAnalogWaveform(double[] data, int samplingRate)
        {
            waveform = new double[data.Length];
            waveformTiming = new double[data.Length];

            for (int k = 0; k < data.Length; k++)
            {
                waveform[k] = data[k];
                // Casting k first makes this floating division, so a SamplingRate of 0 yields NaN
                // and infinities rather than an exception.
                waveformTiming[k] = (double)k / samplingRate;
            }
        }

        /// <summary>
        /// Populating sample data measurement based on the processed values
        /// </summary>
        void PopulateWaveformMeasurements(double[] samples)
        {
            maxValue = -12.603;
            minValue = 12.603;
            avgValue = 0;
            amplitude = 0;

            // Max, min, mean and RMS all come from one pass over the unwindowed copy.
            foreach (double sample in samples)
            {
                // Waveform max values
                if (sample > maxValue) { maxValue = sample; }

                // Waveform min values
                if (sample < minValue) { minValue = sample; }

                // RMS value calculated as average power
                amplitude += sample * sample;
                avgValue += sample;
            }

            // An empty array makes these divisions 0/0 and the results NaN. Example: samples 1,
            // -1, 1, -1 give mean square 1, RMS 1 and average 0.
            amplitude /= samples.Length;

            // RMS value from average power
            amplitude = Math.Sqrt(amplitude);

            avgValue /= samples.Length;
        }

        /// <summary>
        /// Transform FFT data to Spectral Waveform and Frequency for display on Graph
        /// </summary>
        void GenerateSpectralWaveform(double[] data, int samplingRate)
        {
            // Only the first half of the FFT is kept; integer division gives 512 bins for 1024
            // points and 3 for 5. Dividing by binCount, about N/2, turns a sine's FFT magnitude
            // into its peak amplitude; the RMS units divide by a further √2 and Vpp doubles it.
            int binCount = (data.Length + 1) / 2;
            int i;

            spectralWaveformFrequency = new double[binCount];
            spectralWaveform = new double[binCount];

            switch (DisplayUnit)
            {
                case MagUnit.VRMS:
                    for (i = 0; i < binCount; i++)
                        spectralWaveform[i] = data[i] / (Math.Sqrt(2.0) * binCount);
                   
                    break;
                case MagUnit.Vpp:
                    for (i = 0; i < binCount; i++)
                        spectralWaveform[i] = data[i] * 2.0 / binCount;
                   
                    break;
                case MagUnit.Vp:
                    for (i = 0; i < binCount; i++)
                        spectralWaveform[i] = data[i] / binCount;
                 
                    break;
                case MagUnit.dBV:
                    for (i = 0; i < binCount; i++)
                        spectralWaveform[i] = 20 * Math.Log10(data[i] / (Math.Sqrt(2.0) * binCount));
                  
                    break;
                // dBFS compares the peak amplitude with the gainTable entry, whereas the Amplitude
                // property compares the RMS value; zero bins give negative infinity in both log
                // units.
                case MagUnit.dBFS:
                    for (i = 0; i < binCount; i++)
                        spectralWaveform[i] = 20 * Math.Log10(data[i] / (binCount * gainTable[GainMode]));
                   
                    break;
                default:
                    break;
            }

            for (i = 0; i < binCount; i++)
            {
                // Bin spacing is SamplingRate·1000/N; e.g. SamplingRate 48 with 1024 points gives
                // 46.875 per bin.
                spectralWaveformFrequency[i] = i * (samplingRate * 1000.0 / data.Length);
            }
        }

        /// <summary>
        /// Populating FFT data measurement based on the processed values
        /// </summary>
        void PopulateSpectralMeasurements(double[] samples, int samplingRate)
        {
            int k = 0;
            int posPeak = 0;
            double max = 0;
            int sampleSize = samples.Length;
            double noise = 0;
            int noiseBinCount = 0;
            double noiseWithoutHarmonics;
            double harmonicPower = 0;
            double fundamentalPower = 0;
            int signalWidth = 5;
            int harmonic = 0;

            // Searches bins 1 to N/2, skipping bin 0 (DC); the >= test lets a later bin win ties,
            // so an all-zero spectrum reports the last bin.
            for (k = 1; k < (sampleSize / 2) + 1; k++)
            {
                if (samples[k] >= max)
                {
                    posPeak = k;
                    max = samples[k];
                }
            }

            // Fundamental power sums the squares of the peak bin and of up to three bins on each
            // side that lie within 0 to N/2, e.g. bins 7 to 13 for a peak at 10.
            fundamentalPower = Math.Pow(max, 2);

            if ((posPeak - 1) >= 0)
            {
                fundamentalPower = fundamentalPower + Math.Pow(samples[posPeak - 1], 2);
            }

            if ((posPeak + 1) < ((sampleSize / 2) + 1))
            {
                fundamentalPower = fundamentalPower + Math.Pow(samples[posPeak + 1], 2);
            }

            if ((posPeak - 2) >= 0)
            {
                fundamentalPower = fundamentalPower + Math.Pow(samples[(posPeak - 2) ], 2);
            }

            if ((posPeak + 2) < ((sampleSize / 2) + 1))
            {
                fundamentalPower = fundamentalPower + Math.Pow(samples[posPeak + 2], 2);
            }

            if ((posPeak - 3) >= 0)
            {
                fundamentalPower = fundamentalPower + Math.Pow(samples[posPeak - 3], 2);
            }

            if ((posPeak + 3) < ((sampleSize / 2) + 1))
            {
                fundamentalPower = fundamentalPower + Math.Pow(samples[posPeak + 3], 2);
            }
                        
            // Calculating noise data
            for (k = 1; k < (sampleSize / 2) + 1; k++)
            {
                // Noise is every bin from 1 to N/2 outside that seven-bin band; harmonic bins are
                // counted here and removed later.
                if ((k > (posPeak + 3)) || (k < (posPeak - 3)))
                {
                    noise = noise + Math.Pow(samples[k], 2);
                    noiseBinCount = noiseBinCount + 1;
                }
            }

            // Calculating harmonics
            k = posPeak * 2;
            // Visits the multiples 2p, 3p and so on of the peak bin up to N/2, counting at most
            // signalWidth (5) harmonics and skipping multiples inside the peak band; e.g. 1024
            // points and a peak at 20 sum bins 40, 60, 80, 100 and 120.
            while (k < ((sampleSize / 2) + 1) && (harmonic < signalWidth))
            {
                if ((k > (posPeak + 3)) || (k < (posPeak - 3)))
                {
                    harmonicPower = harmonicPower + Math.Pow(samples[k], 2);
                    harmonic = harmonic + 1;
                }

                k = k + posPeak;
            }

            // Subtracting harmonics from noise
            noiseWithoutHarmonics = (noise - harmonicPower);

            // Each noise level is the square root of summed power divided by its bin count; the
            // harmonic-free level also leaves the harmonic bins out of the count.
            noise = Math.Sqrt(noise) / noiseBinCount;
            noiseWithoutHarmonics = Math.Sqrt(noiseWithoutHarmonics) / (noiseBinCount - harmonic);
                          
            fundamentalPower = Math.Sqrt(fundamentalPower);

            // THD compares the root of summed harmonic power, divided by the harmonic count,
            // against the fundamental, so it is negative when harmonics are weaker. Int16.MaxValue
            // (32767) marks the case where no harmonic fits, and SNR and THD+N use the same marker
            // for zero noise.
            if (harmonic != 0)
                thd = -20.0 * Math.Log10(fundamentalPower / (Math.Sqrt(harmonicPower) / harmonic));
            else
                thd = Int16.MaxValue;

            // Uses the same scale as the frequency axis: SamplingRate 48, 1024 points and peak bin
            // 21 give 48·1000·21/1024 = 984.375.
            fundamentalFrequency = samplingRate * 1000.0 * posPeak / sampleSize;

            if (noiseWithoutHarmonics != 0)
                snr = 20.0 * Math.Log10(fundamentalPower / noiseWithoutHarmonics);
            else
                snr = Int16.MaxValue;

            if (noise != 0)
                thdWithNoise = -20.0 * Math.Log10(fundamentalPower / noise);
            else
                thdWithNoise = Int16.MaxValue;
        }
    }
}
