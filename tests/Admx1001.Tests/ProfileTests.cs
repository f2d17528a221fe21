/*
 * Tests the profile store on a connected board. A waveform's settings are saved to a numbered
 * slot, read back through ProfileTable, and then loaded and played either singly through Profile
 * or in order through ProfileSequence. Every save here follows one order: set the waveform's
 * fields, then ProfileID, then waveformType, then call SaveProfile. ProfileTableTests opens and
 * closes its own boards, so the second connection has nothing to go on but what the board kept.
 * ProfileTests shares one ConnectedBoard through an xUnit class fixture and clears the message log
 * before each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Admx1001;
using Xunit;

namespace Admx1001.Tests
{
    public class ProfileTableTests
    {
        [Fact]
        public void Saved_profiles_are_read_back_from_the_board_after_a_reconnect()
        {
            // The first board is disposed in finally before the second one is created, so the two
            // connections never overlap, even when an assertion fails.
            var first = new ConnectedBoard();
            try
            {
                var admx = first.Admx;
                admx.SingleTone.Frequency = 2000;
                admx.SingleTone.Magnitude = 0.5;
                admx.SingleTone.Cycles = 100;
                admx.ProfileID = 1;
                admx.waveformType = WaveformType.SingleTone;
                admx.SaveProfile();
                Assert.Contains("Saved profile for SingleTone waveform", Board.Messages(MessageType.Status));
                // SaveProfile already updates the in-memory ProfileTable at this point, before any
                // reconnect.
                Assert.Equal(2000, admx.ProfileTable.Table[1].SingleToneProfile.Frequency);

                admx.DC.Magnitude = 2.5;
                admx.DC.Duration = 10000;
                admx.ProfileID = 2;
                admx.waveformType = WaveformType.DC;
                admx.SaveProfile();

                // Only Cycles is set on the dual tone, yet the reconnect later expects a 7000 Hz
                // secondary frequency, which this test never sets.
                admx.DualTone.Cycles = 30;
                admx.ProfileID = 3;
                admx.waveformType = WaveformType.DualTone;
                admx.SaveProfile();

                admx.LowDistortion.Cycles = 40;
                admx.ProfileID = 4;
                admx.waveformType = WaveformType.LowDistortion;
                admx.SaveProfile();
            }
            finally
            {
                first.Dispose();
            }

            var second = new ConnectedBoard();
            try
            {
                var table = second.Admx.ProfileTable.Table;
                var tone = table[1].SingleToneProfile;
                Assert.Equal((2000.0, 0.5, 100u), (tone.Frequency, tone.Magnitude, tone.Cycles));
                // The magnitude is read back as a double and compared to 5 decimal places; the
                // duration is a uint and is compared exactly.
                Assert.Equal(2.5, table[2].DCProfile.Magnitude, 5);
                Assert.Equal(10000u, table[2].DCProfile.Duration);
                Assert.Equal((7000.0, 30u), (table[3].DualToneProfile.SecondaryFrequency, table[3].DualToneProfile.Cycles));
                Assert.Equal(40u, table[4].LowDistortionProfile.Cycles);
                // Slot 13 was never saved and reads as WaveformType.None. Index 13 is valid here,
                // while id 14 is refused as out of range in the last test.
                Assert.Equal(WaveformType.None, table[13].ProfileType);
            }
            finally
            {
                second.Dispose();
            }
        }
    }

    /// <summary>
    /// The fixture board stays connected across all tests in this class. Each test therefore uses
    /// its own profile ids, 5 to 9, so its saves don't overwrite another test's slot.
    /// </summary>
    public class ProfileTests : IClassFixture<ConnectedBoard>
    {
        readonly Admx admx;

        public ProfileTests(ConnectedBoard board)
        {
            admx = board.Admx;
            Log.ClearMessages();
        }

        /// <summary>
        /// Saves a single tone at magnitude 1 into slot id. ProfileID and waveformType are set
        /// after the tone fields and before SaveProfile, which acts on both.
        /// </summary>
        void SaveTone(uint id, double frequency, uint cycles)
        {
            admx.SingleTone.Frequency = frequency;
            admx.SingleTone.Magnitude = 1;
            admx.SingleTone.Cycles = cycles;
            admx.ProfileID = id;
            admx.waveformType = WaveformType.SingleTone;
            admx.SaveProfile();
        }

        [Fact]
        public void A_stored_profile_loads_its_values_from_the_board_and_plays()
        {
            SaveTone(5, 1500, 50);
            admx.Sdp.FmcSpiWrite(0x44, 0);   // the board's current tone changes; its bank keeps 1500 Hz
            // Load runs before Enable. The checks below show the values came from slot 5 rather
            // than from the register just zeroed.
            admx.ProfileID = 5;
            var profile = admx.Profile;
            // Clearing here leaves only the messages from Load and Enable for the assertions.
            Log.ClearMessages();

            profile.Load();
            Assert.True(profile.Enable());
            profile.GetProfileParams(out string magnitude, out string frequency, out _, out _);
            Assert.Equal(("1", "1500"), (magnitude, frequency));
            profile.GetCycles(out uint cycles, out string cyclesText);
            Assert.Equal((50u, "50"), (cycles, cyclesText));
            // The duration is 1e6 / 1500 ≈ 666.666667, derived from the 1500 Hz frequency alone;
            // the 50 cycles do not enter it.
            Assert.Equal(1e6 / 1500, profile.GetDuration(), 6);
            Assert.Contains("Load for SingleTone successful", Board.Messages(MessageType.SourceCommand));
            Assert.Contains("401", Board.Writes(0x00));
        }

        [Fact]
        public void A_profile_of_type_None_is_not_saved()
        {
            admx.ProfileID = 8;
            admx.waveformType = WaveformType.None;
            // The exception must be exactly ArgumentException, and the same text must also appear
            // in the error log.
            var e = Assert.Throws<ArgumentException>(() => admx.SaveProfile());
            Assert.Equal("None type profile cannot be saved", e.Message);
            Assert.Contains(e.Message, Board.Messages(MessageType.Error));
        }

        [Fact]
        public void A_sequence_loads_and_plays_each_profile_in_order()
        {
            SaveTone(6, 1000, 20);
            admx.DC.Magnitude = 1;
            admx.DC.Duration = 10000;
            admx.ProfileID = 7;
            admx.waveformType = WaveformType.DC;
            admx.SaveProfile();

            // Ids are checked when ProfilesToRun is assigned, as the last test shows, so bad ids
            // fail here rather than in Enable.
            admx.ProfileSequence.ProfilesToRun = new List<uint> { 6, 7 };
            Log.ClearMessages();
            Assert.True(admx.ProfileSequence.Enable());

            var log = Board.Messages(MessageType.SourceCommand);
            // Collects the log position of every generate write. Exactly two are expected, one for
            // each profile in the sequence.
            var generate = Enumerable.Range(0, log.Count).Where(i => log[i] == "Write 401 to register address 0").ToList();
            Assert.Equal(2, generate.Count);
            // The ordering checks require each profile to be loaded and then generated before the
            // next profile loads: SingleTone load, generate, DC load, generate.
            Assert.True(log.IndexOf("Load for SingleTone successful") < generate[0]);
            Assert.True(generate[0] < log.IndexOf("Load for DC successful"));
            Assert.True(log.IndexOf("Load for DC successful") < generate[1]);
        }

        [Fact]
        public void A_sequence_refuses_a_continuous_profile_and_an_id_past_the_table()
        {
            // A tone with 0 cycles runs continuously, and a sequence refuses it at assignment. The
            // message is matched verbatim, spelling included.
            SaveTone(9, 1000, 0);
            var e = Assert.Throws<ArgumentException>(() => admx.ProfileSequence.ProfilesToRun = new List<uint> { 9 });
            Assert.Equal("Continous signal sequencing is not allowed", e.Message);
            e = Assert.Throws<ArgumentException>(() => admx.ProfileSequence.ProfilesToRun = new List<uint> { 14 });
            Assert.Equal("Profile ID out of range", e.Message);
        }
    }
}
