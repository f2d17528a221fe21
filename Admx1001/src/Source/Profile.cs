/*
 * Wraps one profile slot: its id, its waveform type and the one waveform object of that type, plus
 * the board handshake that makes the slot current. Typed properties expose the waveform only when
 * ProfileType matches, and their setters also record it in a dictionary keyed by type. Load,
 * Enable, Disable, Validate and GetProfileParams all delegate through that dictionary. Load writes
 * and verifies the id, latches the slot and then calls the waveform's own Load. GetCycles and
 * GetDuration report the repeat count and length that ProfileSequence relies on.
 */
using System;
using System.Collections.Generic;

namespace Admx1001.Source
{
    public class Profile : ArbitraryWaveform
    {
        private WaveformType profileType;
        private uint profileID;
        private SingleTone singleToneProfile;
        private LowDistortion lowDistortionProfile;
        private DualTone dualToneProfile;
        private DC dcProfile;
        private Pulse pulseProfile;
        private Ramp rampProfile;
        private Triangle triangleProfile;
        private Awg awgProfile;

        /// <summary>
        /// Built with every entry null, so all eight mapped types are keys from the start. A
        /// waveform object is reached only after its typed setter has replaced the null, so the
        /// matching sub-profile must be assigned before Load, Enable, Disable, Validate or
        /// GetProfileParams.
        /// </summary>
        Dictionary<WaveformType, Waveform> WaveformDictionary;
        /// <summary>
        /// Set false by Load, Disable and Validate and true by Enable, and read through IsEnabled.
        /// </summary>
        private bool isEnabled;

        public Profile(uint profileID)
        {
            isEnabled = false;
            profileType = WaveformType.None;
            this.ProfileID = profileID;
            CreateWaveformDictionary();
        }
        public Profile(uint profileID, WaveformType profileType)
        {
            isEnabled = false;
            this.profileType = profileType;
            this.ProfileID = profileID;
            CreateWaveformDictionary();
        }

        void CreateWaveformDictionary()
        {
            WaveformDictionary = new Dictionary<WaveformType, Waveform>
            {
                { WaveformType.SingleTone, singleToneProfile },
                { WaveformType.DualTone, dualToneProfile },
                { WaveformType.DC, dcProfile },
                { WaveformType.LowDistortion , lowDistortionProfile},
                { WaveformType.Pulse, pulseProfile },
                { WaveformType.Ramp, rampProfile },
                { WaveformType.Triangle, triangleProfile},
                { WaveformType.ArbitaryWaveform, awgProfile },
            };
        }

        /// <summary>
        /// Changing the type does not clear stored sub-profiles or dictionary entries; the typed
        /// getters just return null for a type that no longer matches, and switching back exposes
        /// the old object again.
        /// </summary>
        public WaveformType ProfileType
        {
            get
            {
                return profileType;
            }
            set
            {
                profileType = value;
            }
        }
        public uint ProfileID
        {
            get
            {
                return profileID;
            }
            set
            {
                profileID = value;
            }
        }

        /// <summary>
        /// The getter returns null and the setter silently ignores the value unless ProfileType is
        /// SingleTone, so ProfileType has to be set first; every other typed property follows the
        /// same rule for its own type.
        /// </summary>
        public SingleTone SingleToneProfile
        {
            get
            {
                if (profileType == WaveformType.SingleTone)
                {
                    return singleToneProfile;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                if (profileType == WaveformType.SingleTone)
                {
                    singleToneProfile = value;
                    WaveformDictionary[profileType] = value;
                }
            }
        }

        public LowDistortion LowDistortionProfile
        {
            get
            {
                if (profileType == WaveformType.LowDistortion)
                {
                    return lowDistortionProfile;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                if (profileType == WaveformType.LowDistortion)
                {
                    lowDistortionProfile = value;
                    WaveformDictionary[profileType] = value;
                }
            }
        }
        public DualTone DualToneProfile
        {
            get
            {
                if (profileType == WaveformType.DualTone)
                {
                    return dualToneProfile;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                if (profileType == WaveformType.DualTone)
                {
                    dualToneProfile = value;
                    WaveformDictionary[profileType] = value;
                }
            }
        }
        public DC DCProfile
        {
            get
            {
                if (profileType == WaveformType.DC)
                {
                    return dcProfile;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                if (profileType == WaveformType.DC)
                {
                    dcProfile = value;
                    WaveformDictionary[profileType] = value;
                }
            }
        }
        public Pulse PulseProfile
        {
            get
            {
                if (profileType == WaveformType.Pulse)
                {
                    return pulseProfile;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                if (profileType == WaveformType.Pulse)
                {
                    pulseProfile = value;
                    WaveformDictionary[profileType] = value;
                }
            }
        }
        public Ramp RampProfile
        {
            get
            {
                if (profileType == WaveformType.Ramp)
                {
                    return rampProfile;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                if (profileType == WaveformType.Ramp)
                {
                    rampProfile = value;
                    WaveformDictionary[profileType] = value;
                }
            }
        }
        public Triangle TriangleProfile
        {
            get
            {
                if (profileType == WaveformType.Triangle)
                {
                    return triangleProfile;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                if (profileType == WaveformType.Triangle)
                {
                    triangleProfile = value;
                    WaveformDictionary[profileType] = value;
                }
            }
        }
        public Awg AwgProfile
        {
            get
            {
                if (profileType == WaveformType.ArbitaryWaveform)
                {
                    return awgProfile;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                if (profileType == WaveformType.ArbitaryWaveform)
                {
                    awgProfile = value;
                    WaveformDictionary[profileType] = value;
                }
            }
        }

        public bool IsEnabled
        {
            get
            {
                return isEnabled;
            }
        }

        /// <summary>
        /// A None profile returns at once without touching the board. Any other type writes its id
        /// to register 104 and reads it back after 100 ms, and a mismatch throws before anything is
        /// latched.
        /// </summary>
        public override void Load()
        {
            isEnabled = false;
            if (profileType == WaveformType.None)
            {
                return;
            }
            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.ProfileID, ProfileID);
            Sdp.WaitMs(Constants.MinorDelay);
            Admx1001Spi.SpiRead((uint)FmcRegisterAddress.ProfileID, out uint id);
            if (id != ProfileID)
            {
                Log.AddMessage(MessageType.Error, 1, "Profile ID not written");
                throw new ArgumentException("Profile ID not written");
            }

            // Pulse, Ramp, Triangle and arbitrary profiles switch the AWG on before the latch,
            // while tone and DC profiles skip this step.
            switch (ProfileType)
            {
                case WaveformType.Pulse:
                case WaveformType.Ramp:
                case WaveformType.Triangle:
                case WaveformType.ArbitaryWaveform:
                    EnableAwg();
                    break;
            }

            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.Control, 0x108);  // Load and latch the Profile
            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.Control, 0x109);

            // The board must report ready and then set bit 0x08 of register 4. Unlike the scan in
            // Sdp.PopulateProfileTable, a missing bit here is an error rather than an empty slot.
            if (!Admx1001Spi.WaitReady())
            {
                Log.AddMessage(MessageType.Error, 1, "Board still busy");
                throw new ArgumentException("Board still busy");
            }
            if (!Admx1001Spi.SpiWaitHigh((uint)FmcRegisterAddress.Status, 0x08, 10))  // Wait for initialization done
            {
                Log.AddMessage(MessageType.Error, 1, "Load failed");
                throw new ArgumentException("Load failed");
            }
            Sdp.WaitMs(Constants.MinorDelay);
            // A type outside the eight mapped ones only gets a "failed" log entry and no
            // exception.
            if (WaveformDictionary.ContainsKey(ProfileType))
            {
                WaveformDictionary[ProfileType].Load();
                Log.AddMessage(MessageType.SourceCommand, 1, "Load for " + ProfileType.ToString() + " successful");
            }
            else
            {
                Log.AddMessage(MessageType.SourceCommand, 1, "Load for " + ProfileType.ToString() + " failed");
            }

        }

        public override bool Enable()
        {
            // The flag is set before the type check, so IsEnabled reads true even when false is
            // returned for an unmapped type such as None.
            isEnabled = true;
            if (WaveformDictionary.ContainsKey(ProfileType))
            {
                WaveformDictionary[ProfileType].Enable();
                return true;
            }
            return false;
        }

        public override void Disable()
        {
            isEnabled = false;
            if (WaveformDictionary.ContainsKey(ProfileType))
            {
                WaveformDictionary[ProfileType].Disable();
            }
        }

        public override void Validate()
        {
            isEnabled = false;

            if (WaveformDictionary.ContainsKey(ProfileType))
            {
                WaveformDictionary[ProfileType].Validate();
            }

        }

        /// <summary>
        /// Unmapped types report four empty strings instead of throwing.
        /// </summary>
        public override void GetProfileParams(out string Param1, out string Param2, out string Param3, out string Param4)
        {
            if (WaveformDictionary.ContainsKey(ProfileType))
            {
                WaveformDictionary[ProfileType].GetProfileParams(out Param1, out Param2, out Param3, out Param4);
            }
            else
            {
                Param1 = "";
                Param2 = "";
                Param3 = "";
                Param4 = "";
            }
        }

        public void GetCycles(out uint cyclesInt, out string cycles)
        {
            // Sample-based types always give 0, while tones give their Cycles and DC gives its
            // Duration. A zero becomes the text "Cont." and sets IsContinuous, and an unmapped
            // type gives 0 with empty text. For example, a SingleTone with Cycles 5 yields 5 and
            // "5".
            bool invalidProfileType = false;
            switch (ProfileType)
            {
                case WaveformType.Ramp:
                case WaveformType.Pulse:
                case WaveformType.Triangle:
                case WaveformType.ArbitaryWaveform:
                    cyclesInt = 0;
                    break;
                case WaveformType.SingleTone:
                    cyclesInt = SingleToneProfile.Cycles;
                    break;
                case WaveformType.DualTone:
                    cyclesInt = DualToneProfile.Cycles;
                    break;
                case WaveformType.LowDistortion:
                    cyclesInt = LowDistortionProfile.Cycles;
                    break;
                case WaveformType.DC:
                    cyclesInt = DCProfile.Duration;
                    break;
                default:
                    cyclesInt = 0;
                    invalidProfileType = true;
                    break;
            }

            if (invalidProfileType)
            {
                cycles = "";
            }
            else if (cyclesInt == 0)
            {
                cycles = "Cont.";
                IsContinuous = true;
            }
            else
            {
                cycles = cyclesInt.ToString();
            }
        }

        public double GetDuration()
        {
            // Tone cases return 1,000,000 divided by the frequency, so 1000 gives 1000.0. The
            // arbitrary case returns its sample count, DC returns its Duration divided by 10, and
            // unmapped types return 0.
            switch (ProfileType)
            {
                case WaveformType.ArbitaryWaveform:
                    return AwgProfile.AwgData.Length;
                case WaveformType.Pulse:
                    return PulseProfile.TotalDuration;
                case WaveformType.Triangle:
                    return TriangleProfile.Duration;
                case WaveformType.Ramp:
                    return RampProfile.Duration;
                case WaveformType.SingleTone:
                    return 1000000.0 / SingleToneProfile.Frequency;
                case WaveformType.DualTone:
                    // Takes the lower of the two frequencies, which gives the longer period: with
                    // 1000 and 250 the result is 1,000,000 / 250 = 4000.
                    if (DualToneProfile.SecondaryFrequency < DualToneProfile.Frequency)
                    {
                        return 1000000.0 / DualToneProfile.SecondaryFrequency;
                    }
                    else
                    {
                        return 1000000.0 / DualToneProfile.Frequency;
                    }
                case WaveformType.LowDistortion:
                    return 1000000.0 / LowDistortionProfile.Frequency;
                case WaveformType.DC:
                    return DCProfile.Duration / 10;
                default:
                    return 0;
            }

        }
    }
}
