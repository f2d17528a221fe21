/*
 * Runs a list of stored profiles one after another by loading and enabling each in turn. The
 * ProfilesToRun setter checks every id against the table size and rejects any profile whose cycle
 * count is zero, which the error text calls continuous. Enable repeats that check for each profile
 * as it runs. Only Enable and Disable work; Load, Validate and GetProfileParams always throw.
 */
using System;
using System.Collections.Generic;

namespace Admx1001.Source
{
    public class ProfileSequence : Waveform
    {
        private Sdp sdpInstance;
        private ProfileTable profileTableInstance;
        private List<uint> profilesToRun;
        Profile CurrentProfile;
        private bool isEnabled;
        public ProfileSequence(Sdp sdp, ProfileTable profileTable)
        {
            sdpInstance = sdp;
            profileTableInstance = profileTable;
        }

        public List<uint> ProfilesToRun
        {
            get
            {
                return profilesToRun;
            }
            set
            {
                // Valid ids run from 0 to ProfileNumber−3, so with a count of 16 the range is
                // 0–13. Checking stops at the first bad id, and the list is stored only when every
                // id passed. Pulse, Ramp, Triangle, arbitrary and None profiles always report zero
                // cycles from GetCycles, so they are rejected here.
                foreach (var id in value)
                {
                    if (id < (uint)profileTableInstance.ProfileNumber - 2)
                    {
                        CurrentProfile = profileTableInstance.Table[id];
                        CurrentProfile.GetCycles(out uint cyclesInt, out string cycles);
                        if (cyclesInt == 0)
                        {
                            Log.AddMessage(MessageType.Error, 0, "Continous signal sequencing is not allowed");
                            throw new ArgumentException("Continous signal sequencing is not allowed");
                        }
                    }
                    else
                    {
                        Log.AddMessage(MessageType.Error, 0, "Profile ID out of range");
                        throw new ArgumentException("Profile ID out of range");
                    }
                }
                profilesToRun = value;
            }
        }
        public override bool Enable()
        {
            // Profiles are loaded and enabled in list order, and an empty list enables nothing but
            // still returns true. Any failure is rethrown as ArgumentException with only its
            // message, and profiles enabled earlier in the loop are left as they are.
            foreach (var id in profilesToRun)
            {
                CurrentProfile = profileTableInstance.Table[id];
                try
                {
                    CurrentProfile.Load();
                    CurrentProfile.Enable();
                    CurrentProfile.GetCycles(out uint cyclesInt, out string cycles);
                    // This check comes after Enable, so a zero-cycle profile has already been
                    // started when base.Disable is called.
                    if (cyclesInt == 0)
                    {
                        base.Disable();
                        throw new ArgumentException("Continous signal sequencing is not allowed");
                    }
                }
                catch (Exception e)
                {
                    
                    throw new ArgumentException(e.Message);
                }

            }
            isEnabled = true;
            return true;
        }

        public override void Disable()
        {
            base.Disable();
            isEnabled = false;
        }
        public override void Load()
        {
            throw new ArgumentException("Load() unimplemented for ProfileSequence");
        }

        public override void Validate()
        {
            throw new ArgumentException("Validate not enabled");
        }

        public override void GetProfileParams(out string Param1, out string Param2, out string Param3, out string Param4)
        {
            Param1 = "";
            Param2 = "";
            Param3 = "";
            Param4 = "";
            throw new ArgumentException("Parameters exist only for signals");
        }
    }
}
