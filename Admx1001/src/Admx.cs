/*
 * Holds one instance of each signal source, a profile table of saved settings, and the SPI steps
 * that store a profile on the board. The constructor fills the table and then selects slot 0
 * through ProfileID, which reads that table. SaveProfile takes the source picked by waveformType,
 * validates it, and stores a separate snapshot of its settings in the slot given by profileID. It
 * then runs a write, read-back, trigger and wait sequence over Admx1001Spi. It ends by pointing
 * the board at the last bank through ResetProfileID.
 */
using System;

namespace Admx1001
{
	

	public class Admx
	{
		/// <summary>
		/// Slot index that SaveProfile writes into; it is set either through the range-checked
		/// ProfileID property or by SetProfileID.
		/// </summary>
		private uint profileID;
		/// <summary>
		/// tableFull and profileToOverWrite are read and written only by SetProfileID, to rotate
		/// overwrites once no slot is free.
		/// </summary>
		private bool tableFull;
		private uint profileToOverWrite;


		public Admx()
		{
			Sdp = new Sdp();
			waveformType = WaveformType.SingleTone;
			SingleTone = new Source.SingleTone();
			LowDistortion = new Source.LowDistortion();
			DualTone = new Source.DualTone();
			DC = new Source.DC();
			Awg = new Source.Awg();
			Pulse = new Source.Pulse();
			Triangle = new Source.Triangle();
			Ramp = new Source.Ramp();
			ProfileTable = new Source.ProfileTable();
			// Only slots 0 to ProfileNumber-3 get a Profile here; ResetProfileID addresses index
			// ProfileNumber-2 directly rather than through this loop.
			for (uint i = 0; i < (uint)ProfileTable.ProfileNumber - 2; i++)
			{
				ProfileTable.Table[i] = new Source.Profile(i);
			}
			// ProfileTable must be assigned before ProfileID = 0, because the setter indexes
			// ProfileTable.Table; ProfileSequence is given the same Sdp and table.
			Sdp.ProfileTable = ProfileTable;
			ProfileID = 0;
			ProfileSequence = new Source.ProfileSequence(Sdp, ProfileTable);
			CommonMode = Source.CommonMode.Instance;
			acquisition = new Acquisition.Acquisition();
		}

		public Sdp Sdp { get; }
		public Source.CommonMode CommonMode { get; set; }
		public WaveformType waveformType { get; set; }
		public Source.Awg Awg { get; set; }
		public Source.SingleTone SingleTone { get; set; }
		public Source.LowDistortion LowDistortion { get; set; }
		public Source.DualTone DualTone { get; set; }
		public Source.DC DC { get; set; }
		public Source.Pulse Pulse { get; set; }
		public Source.Ramp Ramp { get; set; }
		public Source.Triangle Triangle { get; set; }

		public Source.ProfileTable ProfileTable { get; set; }
		public Source.Profile Profile { get; set; }
		public Source.ProfileSequence ProfileSequence { get; set; }
		public uint ProfileID { 
            get { return profileID; }
		    set { 
				// Valid IDs run from 0 to ProfileNumber-3. For example, with a ProfileNumber of
				// 10, values 0 to 7 are stored and 8 throws. Profile is repointed to the chosen
				// slot, so it always matches the current ID.
				if(value < ((uint)ProfileTable.ProfileNumber - 2))
				{
					profileID = value;
					Profile = ProfileTable.Table[profileID];
				}
				else
				{
					throw new ArgumentException("Profile ID out of range");
				}
                } }

		public Acquisition.Acquisition acquisition { get; }

		/// <summary>
		/// Return true if one profile can be overwritten, 
		/// return false if table is full
		/// </summary>
		private bool SetProfileID()
		{
			bool success = false;

			// Takes the lowest slot whose ProfileType is None; finding one also clears tableFull
			// further down.
			for (uint i = 0; i < (uint)ProfileTable.ProfileNumber - 2; i++)
			{ 
				if(ProfileTable.Table[i].ProfileType == WaveformType.None)
				{
					profileID = i;
					success = true;
					break;
				}
			}

			// With no free slot, slots are overwritten in rotation. The first full-table call
			// starts at 0, and each later call moves up one. For example, with 8 usable slots the
			// calls give 0, 1, …, 7 and then wrap back to 0.
			if(!success)
			{
				if(tableFull)
				{
					profileToOverWrite++;
					if (profileToOverWrite >= ((uint)ProfileTable.ProfileNumber - 2))
					{
						profileToOverWrite = 0;
						profileID = 0;
					}
				}
				else
				{
					tableFull = true;
					profileToOverWrite = 0;
					profileID = 0;
				}
				profileID = profileToOverWrite;
				success = true;
			}
            else
            {
				tableFull = false;
            }

			return success;
		}

		/// <summary>
		///Save calibration of current waveformType to profile table
		///at given Profile ID bank.
		/// </summary>
		public void SaveProfile()
		{
			// The slot is replaced and the ProfileID register written before the type is checked,
			// so an unsupported type reaches the default case after both have already changed.
			Source.Profile profile = new Source.Profile(profileID, waveformType);
            ProfileTable.Table[profileID] = profile;
			Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.ProfileID, profileID);

			// Each case disables the live source and validates it (LowDistortion is calibrated
			// instead). It then stores a newly built source object holding the current settings.
			// For Awg, only InputPath is carried over.
			switch (waveformType)
			{
				case WaveformType.ArbitaryWaveform:
					Awg.Disable();
					Awg.Validate();
					ProfileTable.Table[profileID].AwgProfile = new Source.Awg()
					{
						InputPath = Awg.InputPath,
					};
					break;
				case WaveformType.Pulse:
					Pulse.Disable();
					Pulse.Validate();
					var pulse = new Source.Pulse()
					{
						Cycles = Pulse.Cycles,
						FirstLevel = Pulse.FirstLevel,
						SecondLevel = Pulse.SecondLevel,
						TotalDuration = Pulse.TotalDuration,
						PulseDuration = Pulse.PulseDuration,
					};
					ProfileTable.Table[profileID].PulseProfile = pulse;
					break;
				case WaveformType.Triangle:
					Triangle.Disable();
					Triangle.Validate();
					var tri = new Source.Triangle()
					{
						Cycles = Triangle.Cycles,
						InitialValue = Triangle.InitialValue,
						MedianValue = Triangle.MedianValue,
						Duration = Triangle.Duration,
					};
					ProfileTable.Table[profileID].TriangleProfile = tri;
					break;
				case WaveformType.Ramp:
					Ramp.Disable();
					Ramp.Validate();
					var ramp = new Source.Ramp()
					{
						Cycles = Ramp.Cycles,
						InitialValue = Ramp.InitialValue,
						FinalValue = Ramp.FinalValue,
						Duration = Ramp.Duration,
					};
					ProfileTable.Table[profileID].RampProfile = ramp;
					break;
				case WaveformType.SingleTone:
					SingleTone.Disable();
					SingleTone.Validate();
					ProfileTable.Table[profileID].SingleToneProfile = new Source.SingleTone()
					{
						Cycles = SingleTone.Cycles,
						Frequency = SingleTone.Frequency,
						MagnitudeUnit = SingleTone.MagnitudeUnit,
						Magnitude = SingleTone.Magnitude,
					};
					break;
				case WaveformType.LowDistortion:
					LowDistortion.Disable();
					LowDistortion.Calibrate();
					ProfileTable.Table[profileID].LowDistortionProfile = new Source.LowDistortion()
					{
						Cycles = LowDistortion.Cycles,
						Frequency = LowDistortion.Frequency,
						MagnitudeUnit = LowDistortion.MagnitudeUnit,
						Magnitude = LowDistortion.Magnitude,
					};
					break;
				case WaveformType.DC:
					DC.Disable();
					DC.Validate();
					var dc = new Source.DC()
					{
						Magnitude = DC.Magnitude,
						Duration = DC.Duration,
					};
					ProfileTable.Table[profileID].DCProfile = dc;
					break;
				case WaveformType.DualTone:
					DualTone.Disable();
					DualTone.Validate();
					var dualTone = new Source.DualTone()
					{
						Cycles = DualTone.Cycles,
						Frequency = DualTone.Frequency,
						MagnitudeUnit = DualTone.MagnitudeUnit,
						Magnitude = DualTone.Magnitude,
						SecondaryFrequency = DualTone.SecondaryFrequency,
						SecondaryMagnitudeUnit = DualTone.SecondaryMagnitudeUnit,
						SecondaryMagnitude = DualTone.SecondaryMagnitude,
					};
					ProfileTable.Table[profileID].DualToneProfile = dualTone;
					break;
				default:
					Log.AddMessage(MessageType.Error, 1, "None type profile cannot be saved");
					throw new ArgumentException("None type profile cannot be saved");
			}
			// The ID is written again and read back after MinorDelay; a mismatch throws before any
			// control write is issued.
			Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.ProfileID, profileID);
			Sdp.WaitMs(Constants.MinorDelay);
			Admx1001Spi.SpiRead((uint)FmcRegisterAddress.ProfileID, out uint readId);
			if(readId != profileID)
			{
				Log.AddMessage(MessageType.Error, 1, "Profile ID not written");
				throw new ArgumentException("Profile ID not written");
			}
            // Control is written with 0x200 and then 0x201, in that order. The method then waits
            // for WaitReady and for status bit 0x08 within 10 reads, and throws if either times
            // out.
            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.Control, 0x200);
			Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.Control, 0x201);
			if (!Admx1001Spi.WaitReady())
			{
				Log.AddMessage(MessageType.Error, 1, "Board still busy");
				throw new ArgumentException("Board still busy");
			}
			if (!Admx1001Spi.SpiWaitHigh((uint)FmcRegisterAddress.Status, 0x08U, 10))
			{
				Log.AddMessage(MessageType.Error, 1, "Save failed");
				throw new ArgumentException("Save failed");
			}
            // Only the DC, single-tone, dual-tone and low-distortion saves clear ExtendedControl
            // afterwards.
            switch (waveformType)
			{
				case WaveformType.DC:
				case WaveformType.SingleTone:
				case WaveformType.DualTone:
				case WaveformType.LowDistortion:
					{
						Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.ExtendedControl, 0x00);
						break;
					}
			}
			ResetProfileID();
			Log.AddMessage(MessageType.Status, 2, "Saved profile for " + this.waveformType.ToString() +' ' + "waveform");
			return;
		}
		
		public void ResetProfileID()
		{
            //Load the profile in the last bank
            //This helps for updating profiles which
            // could affect the Acquisitions persistency
			uint lastProfileID = (uint)ProfileTable.ProfileNumber - 2;
			// lastProfileID is one above the highest value the ProfileID setter accepts, so this
			// bank is reachable only here. The read-back after MinorDelay confirms the board took
			// the value.
			Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.ProfileID, lastProfileID);
			Sdp.WaitMs(Constants.MinorDelay);
			Admx1001Spi.SpiRead((uint)FmcRegisterAddress.ProfileID, out uint readId);
			if (readId != lastProfileID)
			{
				Log.AddMessage(MessageType.Error, 1, "Last Profile ID not written");
				throw new ArgumentException("Last Profile ID not written");
			}
		}
	}
}
