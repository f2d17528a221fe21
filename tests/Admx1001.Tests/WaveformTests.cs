/*
 * Drives each waveform source on the shared connected board and checks three things: the register
 * values written, the status register, and the logged messages. It also checks the range rules
 * each setter applies. The tone and DC sources are checked through their parameter registers.
 * Pulse, ramp, triangle and arbitrary waveforms are checked as the list of samples written to
 * 0x250, each built by Sample. The constructor clears the message log before each test, and
 * several tests disable their waveform afterwards, in finally where a failed assertion could
 * otherwise skip that step.
 */
using System;
using System.Linq;
using Admx1001;
using sdpApi1.Driver;
using Xunit;

namespace Admx1001.Tests
{
    public class WaveformTests : IClassFixture<ConnectedBoard>
    {
        readonly Admx admx;

        public WaveformTests(ConnectedBoard board)
        {
            admx = board.Admx;
            Log.ClearMessages();
        }

        /// <summary>An AWG sample as AwgWrite sends it to register 0x250.</summary>
        static string Sample(double volt)
        {
            // Sample(-3) gives 1.0f, whose IEEE 754 bits are 3F800000. Sample(1.5) gives -0.5f,
            // which is BF000000.
            return BitConverter.SingleToUInt32Bits((float)(volt / -3.0)).ToString("X");
        }

        uint Status()
        {
            // The tests mask two bits of this register: value 2, set while the single tone runs
            // continuously and clear for a burst; and value 1, set after low-distortion
            // calibration.
            admx.Sdp.FmcSpiRead(0x04, out uint status);
            return status;
        }

        [Fact]
        public void Single_tone_plays_continuously_then_as_a_burst()
        {
            var tone = admx.SingleTone;
            tone.Frequency = 1000;
            tone.MagnitudeUnit = MagnitudeUnit.VRMS;
            tone.Magnitude = 1;
            // Cycles = 0 requests continuous output. It shows as FFFFFFFF in 0x4C and as status
            // bit value 2.
            tone.Cycles = 0;
            try
            {
                Assert.True(tone.Enable());
                // Board.Writes returns the hex strings written to one register address since the
                // log was last cleared. Each single-element array shows that register was written
                // exactly once.
                Assert.Equal(new[] { "F4240" }, Board.Writes(0x40));
                Assert.Equal(new[] { "3B9ACA00" }, Board.Writes(0x44));
                Assert.Equal(new[] { "0" }, Board.Writes(0x48));
                Assert.Equal(new[] { "FFFFFFFF" }, Board.Writes(0x4C));
                Assert.Equal(2u, Status() & 2);
                // The board status message arrives asynchronously, so the test polls for it
                // through WaitFor instead of checking the log at once.
                Assert.True(Board.WaitFor(() => Board.Messages(MessageType.BoardStatus).Contains("Generating SingleTone Waveform"), 8));
            }
            finally
            {
                // Disable runs in finally so that a failed assertion cannot leave a continuous
                // tone playing on the shared board.
                tone.Disable();
            }
            Assert.True(Board.WaitFor(() => Board.Messages(MessageType.BoardStatus).Contains("Generate tone signal finished successfully"), 8));

            // Clearing the log makes the 0x4C check below see only the burst's write.
            Log.ClearMessages();
            tone.Cycles = 100;
            Assert.True(tone.Enable());
            // 100 cycles is written as hex 64, replacing the FFFFFFFF used for continuous output.
            Assert.Equal(new[] { "64" }, Board.Writes(0x4C));
            Assert.False(tone.IsContinuous);
            Assert.Equal(0u, Status() & 2);
            Assert.Contains("SingleTone generation successful", Board.Messages(MessageType.Status));
        }

        [Fact]
        public void Tone_frequency_and_magnitude_outside_their_ranges_are_refused()
        {
            var tone = new Source.SingleTone();
            // This tone is not attached to a board. The message shows the default magnitude of 1
            // alongside the refused frequency.
            var e = Assert.Throws<ArgumentException>(() => tone.Frequency = 45000);
            Assert.Equal("Frequency = 45000 and Magnitude = 1 is out of range", e.Message);
            Assert.Contains(e.Message, Board.Messages(MessageType.Error));

            // The magnitude limit falls as the frequency rises: 3 VRMS is allowed at 1 kHz, not at 15 kHz.
            tone = new Source.SingleTone { Magnitude = 3 };
            // Raising the frequency to 15 kHz is accepted while the magnitude is 3, but setting 3
            // VRMS again at this frequency is refused.
            tone.Frequency = 15000;
            Assert.Throws<ArgumentException>(() => tone.Magnitude = 3);
            Assert.Throws<ArgumentException>(() => new Source.DC { Magnitude = 5.1 });
        }

        [Fact]
        public void Dual_tone_writes_both_tones()
        {
            var dual = admx.DualTone;
            dual.Cycles = 50;
            Assert.True(dual.Enable());
            Assert.Equal(new[] { "F4240" }, Board.Writes(0x40));
            Assert.Equal(new[] { "3B9ACA00" }, Board.Writes(0x44));
            Assert.Equal(new[] { "3D090" }, Board.Writes(0x80));
            Assert.Equal(new[] { "A13B8600" }, Board.Writes(0x84));
            Assert.Equal(new[] { "1" }, Board.Writes(0x88));
            Assert.Equal(new[] { "5" }, Board.Writes(0x5C));
            Assert.Contains("DualTone generation successful", Board.Messages(MessageType.Status));

            // Loaded from the board, then changed: the new frequency is written; refused values are not kept.
            var loaded = new Source.DualTone();
            // Load reads back the dual tone enabled just above. The refused assignments that
            // follow must leave the loaded values in place, as the tuple check shows.
            loaded.Load();
            loaded.Frequency = 2000;
            Assert.Throws<ArgumentException>(() => loaded.Frequency = 45000);
            Assert.Throws<ArgumentException>(() => loaded.Magnitude = 5);
            Assert.Throws<ArgumentException>(() => loaded.SecondaryFrequency = 10);
            Assert.Throws<ArgumentException>(() => loaded.SecondaryMagnitude = 5);
            Assert.Equal((2000.0, 1.0, 7000.0, 0.25), (loaded.Frequency, loaded.Magnitude, loaded.SecondaryFrequency, loaded.SecondaryMagnitude));
            Assert.True(loaded.Enable());
            // 0x77359400 is twice 0x3B9ACA00, the value written at 1000 Hz, matching the frequency
            // raised to 2000.
            Assert.Equal("77359400", Board.Writes(0x44).Last());
        }

        [Fact]
        public void Low_distortion_tone_is_calibrated_then_played()
        {
            var tone = admx.LowDistortion;
            tone.Frequency = 2000;
            tone.Cycles = 20;
            // Calibrate runs before Enable and leaves status bit value 1 set.
            tone.Calibrate();
            Assert.Contains("LowDistortion Calibration successful", Board.Messages(MessageType.Status));
            Assert.Equal(1u, Status() & 1);

            Assert.True(tone.Enable());
            // 0x44 carries the same value as the 2000 Hz dual tone above.
            Assert.Equal(new[] { "77359400" }, Board.Writes(0x44));
            Assert.Contains("LowDistortion generation successful", Board.Messages(MessageType.Status));
        }

        [Fact]
        public void Negative_DC_level_is_written_with_its_sign_and_loads_back()
        {
            admx.DC.Magnitude = -1.5;
            admx.DC.Duration = 10000;
            Assert.True(admx.DC.Enable());
            Assert.Equal(new[] { "FFEFD0CC" }, Board.Writes(0x40));
            Assert.Equal(new[] { "3E8" }, Board.Writes(0x50));

            var loaded = new Source.DC();
            loaded.Load();
            // The negative level survives the round trip through the board to 5 decimal places.
            Assert.Equal(-1.5, loaded.Magnitude, 5);
        }

        [Fact]
        public void Pulse_holds_the_first_level_for_the_pulse_duration_then_the_second()
        {
            var pulse = admx.Pulse;
            pulse.FirstLevel = 1;
            pulse.SecondLevel = -2;
            pulse.TotalDuration = 64;
            pulse.PulseDuration = 32;
            pulse.Cycles = 10;
            Assert.True(pulse.Enable());
            // With TotalDuration 64 and PulseDuration 32, the 64 samples are 32 at the first level
            // followed by 32 at the second.
            var expected = Enumerable.Repeat(Sample(1), 32).Concat(Enumerable.Repeat(Sample(-2), 32));
            Assert.Equal(expected, Board.Writes(0x250));
            // The hex values match the settings: 64 is written as 40, and 10 cycles as A.
            Assert.Equal(new[] { "40" }, Board.Writes(0x248));
            Assert.Equal(new[] { "A" }, Board.Writes(0x24C));
            Assert.Contains("Pulse generation successful", Board.Messages(MessageType.Status));
            pulse.Disable();
        }

        [Fact]
        public void Ramp_runs_from_its_initial_to_its_final_value()
        {
            var ramp = admx.Ramp;
            ramp.FinalValue = 3;
            ramp.InitialValue = -3;
            ramp.Duration = 32;
            ramp.Cycles = 5;
            Assert.True(ramp.Enable());
            // 32 samples run from -3 to 3 inclusive in steps of 6 / 31. For example, i = 31 gives
            // -3 + 6 = 3, and i = 0 gives Sample(-3) = 3F800000.
            Assert.Equal(Enumerable.Range(0, 32).Select(i => Sample(-3 + 6.0 * i / 31)), Board.Writes(0x250));
            ramp.Disable();

            // The first two constructor arguments become InitialValue and FinalValue, in that
            // order.
            var rising = new Source.Ramp(2, 4, 100, 1);
            Assert.Equal((2.0, 4.0), (rising.InitialValue, rising.FinalValue));
        }

        [Fact]
        public void Triangle_rises_to_its_median_value_and_falls_back()
        {
            var triangle = admx.Triangle;
            triangle.MedianValue = 2;
            triangle.Duration = 32;
            triangle.Cycles = 5;
            Assert.True(triangle.Enable());
            // With the initial value left at 0, the samples climb by 0.125 to 2 at i = 16, then
            // fall to 0.125 at i = 31.
            var expected = Enumerable.Range(0, 32).Select(i => Sample(i < 16 ? 2.0 * i / 16 : 2 - 2.0 * (i - 16) / 16));
            Assert.Equal(expected, Board.Writes(0x250));
            Assert.Empty(Board.Messages(MessageType.Error));
            triangle.Disable();

            var above = new Source.Triangle(1, 3, 40, 2);
            // Values of -6 and 6 are refused, and the tuple check shows that the refusals leave 1
            // and 3 unchanged.
            Assert.Throws<ArgumentException>(() => above.InitialValue = -6);
            Assert.Throws<ArgumentException>(() => above.MedianValue = 6);
            Assert.Equal((1.0, 3.0), (above.InitialValue, above.MedianValue));
        }

        [Fact]
        public void Arbitrary_waveform_sends_the_file_lines_in_order()
        {
            // The 40 values run from -2.0 to 1.9 in steps of 0.1. They must reach 0x250 in file
            // order.
            var values = Enumerable.Range(0, 40).Select(i => i / 10.0 - 2).ToArray();
            admx.Awg.InputPath = Board.TempFile(values.Select(v => v.ToString()));
            try
            {
                Assert.True(admx.Awg.Enable());
                Assert.Equal(values.Select(Sample), Board.Writes(0x250));
                Assert.Contains("Arbitrary waveform generation successful", Board.Messages(MessageType.Status));
            }
            finally
            {
                admx.Awg.Disable();
            }
        }

        [Fact]
        public void Arbitrary_waveform_files_that_are_missing_short_or_over_5_V_are_refused()
        {
            var awg = admx.Awg;
            var e = Assert.Throws<ArgumentException>(() => awg.InputPath = "/nonexistent/samples.txt");
            Assert.Equal("Input file does not exist", e.Message);
            try
            {
                // A file of 31 lines is reported as holding no valid samples. The other sample
                // waveforms here use 32.
                awg.InputPath = Board.TempFile(Enumerable.Repeat("1", 31));
                e = Assert.Throws<ArgumentException>(() => awg.Enable());
                Assert.Equal("No valid samples in input file", e.Message);

                // The sample index in the message counts from 1, so 5.5 on the third line is
                // reported as sample 3.
                awg.InputPath = Board.TempFile(new[] { "1", "2", "5.5" }.Concat(Enumerable.Repeat("0", 40)));
                e = Assert.Throws<ArgumentException>(() => awg.Enable());
                Assert.Equal("Input sample 3 is larger than voltage range", e.Message);
            }
            finally
            {
                awg.Disable();
            }
        }

        [Fact]
        public void Common_mode_voltage_goes_to_the_interface_board_when_a_waveform_is_enabled()
        {
            admx.CommonMode.Volt = 1.0;
            admx.DC.Magnitude = 1;
            // A duration of 0 is used here. The test only checks the interface word written on
            // Enable.
            admx.DC.Duration = 0;
            try
            {
                Assert.True(admx.DC.Enable());
                // DAC code 0x6666 for 1.0 V of 2.5 V: its low 12 bits shifted up in the low word, the rest under 0x30.
                Assert.Equal(0x366660u, FpgaPort.InterfaceWord);
            }
            finally
            {
                // Resetting the common-mode voltage and disabling DC in finally returns the shared
                // board to its idle state for later tests.
                admx.CommonMode.Volt = 0;
                admx.DC.Disable();
            }
        }
    }

    public class UnconnectedTests
    {
        [Fact]
        public void Enabling_before_a_board_is_connected_throws()
        {
            // This Admx is created without a ConnectedBoard, so Enable fails with the connection
            // message before anything is written.
            var admx = new Admx();
            var e = Assert.Throws<ArgumentException>(() => admx.SingleTone.Enable());
            Assert.Equal("Fpga connection is not initiated", e.Message);
        }
    }
}
