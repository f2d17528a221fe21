using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Admx1001;
using Xunit;

namespace Admx1001.Tests
{
    public class AcquisitionTests : IClassFixture<ConnectedBoard>, IDisposable
    {
        /// <summary>
        /// 2^23 = 8388608, the full-scale magnitude of a signed 24-bit code. The tests expect a
        /// code divided by it and multiplied by the gain mode's range to give volts.
        /// </summary>
        const double FullScale = 1 << 23;
        readonly Acquisition.Acquisition acquisition;

        public AcquisitionTests(ConnectedBoard board)
        {
            acquisition = board.Admx.acquisition;
            acquisition.ContinuousAcquisition = false;
            acquisition.TriggeredAcquisition = false;
            acquisition.Samples = 1024;
            acquisition.GainMode = 0;
            Log.ClearMessages();
        }

        public void Dispose()
        {
            acquisition.Stop();
            Environment.SetEnvironmentVariable("ADMX1001_ADC_INPUT", null);
        }

        static void Input(IEnumerable<int> codes)
        {
            Environment.SetEnvironmentVariable("ADMX1001_ADC_INPUT", Board.TempFile(codes.Select(c => c.ToString())));
        }

        double[] NextBuffer()
        {
            double[] buffer = null;
            Assert.True(Board.WaitFor(() =>
            {
                acquisition.ReadSamples(out buffer);
                return buffer != null;
            }, 20));
            return buffer;
        }

        static IEnumerable<double> Rounded(IEnumerable<double> values)
        {
            // Rounding to 9 places keeps tiny floating-point differences in the scaling from
            // failing exact comparisons.
            return values.Select(v => Math.Round(v, 9));
        }

        [Fact]
        public void Single_shot_gives_the_input_in_volts_of_the_gain_mode_and_stops()
        {
            // Codes run from -4000000 upward in steps of 8191 to 1023*8191-4000000 = 4379393, so
            // both signs are covered within the 24-bit range.
            var codes = Enumerable.Range(0, 1024).Select(i => i * 8191 - 4000000).ToArray();
            Input(codes);
            acquisition.GainMode = 2;
            acquisition.Start();

            var buffer = NextBuffer();
            // With gain mode 2 each expected value is code/2^23*3.151; for example, -4000000 gives
            // about -1.5025 V.
            Assert.Equal(Rounded(codes.Select(c => c / FullScale * 3.151)), Rounded(buffer));
            // After a pause ReadSamples must give null, because single shot delivers one buffer
            // and then stops.
            Thread.Sleep(500);
            acquisition.ReadSamples(out buffer);
            Assert.Null(buffer);
        }

        [Fact]
        public void Continuous_gives_buffer_after_buffer_until_stopped()
        {
            Input(Enumerable.Range(0, 4096).Select(i => i * 2000));
            acquisition.ContinuousAcquisition = true;
            acquisition.Start();

            var firsts = new HashSet<double>();
            for (int i = 0; i < 3; i++)
            {
                var buffer = NextBuffer();
                Assert.Equal(1024, buffer.Length);
                firsts.Add(buffer[0]);
            }
            Assert.Equal(3, firsts.Count);
            acquisition.Stop();
            acquisition.ReadSamples(out var after);
            Assert.Null(after);
        }

        [Fact]
        public void Triggered_buffer_starts_at_a_rising_crossing()
        {
            // One period of a 1 Vp sine in 256 codes, starting at 100/256 of its period.
            const double code = FullScale / 12.603;
            // The 256-code file starts 100 samples into the period, at about 0.63 and falling. Its
            // rising zero crossing is file sample 156, where n+100 reaches 256. Here code is 1 V
            // in counts, about 665604.
            Input(Enumerable.Range(0, 256).Select(n => (int)Math.Round(code * Math.Sin(2 * Math.PI * (n + 100) / 256))));
            acquisition.TriggeredAcquisition = true;
            acquisition.Start();

            var buffer = NextBuffer();
            // A triggered buffer should start at that crossing and repeat the 256-code period four
            // times. The comparison uses 4 places because the codes are rounded integers.
            var sine = Enumerable.Range(0, 1024).Select(i => Math.Sin(2 * Math.PI * i / 256));
            Assert.Equal(sine.Select(v => Math.Round(v, 4)), buffer.Select(v => Math.Round(v, 4)));
        }

        [Theory]
        [InlineData(Filter.Sinc3, 64, "Write 30 to register address 00000319", "Write 3 to register address 0000031B", "Write 0 to register address 0000031A")]
        [InlineData(Filter.Sinc5, 1024, "Write 10 to register address 00000319")]
        [InlineData(Filter.Wideband, 8, "Write 45 to register address 00000319")]
        public void Start_sets_the_filter_data_rate_and_gain_mode(Filter filter, int rate, params string[] writes)
        {
            acquisition.DigitalFilter = filter;
            acquisition.Sinc3Rate = (Sinc3DataRate)rate;   // the three rate properties share one data rate
            acquisition.GainMode = 4;
            acquisition.Start();
            // The log is read before Stop, so any writes Stop makes cannot satisfy the check.
            var log = Board.Messages(MessageType.AcquisitionCommand);
            acquisition.Stop();
            // Restores Sinc5 at 256 because the fixture keeps these settings for later tests and
            // the constructor does not reset filter or rate.
            acquisition.DigitalFilter = Filter.Sinc5;
            acquisition.Sinc5Rate = Sinc5DataRate.TwoFiftySix;

            // Every expected write, plus the write of 2 to 0x31F expected in every case, must
            // appear in the log; other writes are allowed.
            Assert.Subset(log.ToHashSet(), writes.Append("Write 2 to register address 0000031F").ToHashSet());
        }

        [Fact]
        public void Samples_out_of_range_are_refused()
        {
            // Both 0 and 65536 must be refused. The first refusal's text is compared exactly and
            // must also appear in the Error log.
            var e = Assert.Throws<ArgumentException>(() => acquisition.Samples = 0);
            Assert.Equal("Acquisition Length = 0 is out of range", e.Message);
            Assert.Throws<ArgumentException>(() => acquisition.Samples = 65536);
            Assert.Contains(e.Message, Board.Messages(MessageType.Error));
        }
    }
}
