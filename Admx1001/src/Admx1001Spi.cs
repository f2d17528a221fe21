/*
 * Serialises register access to the Admx1001 board behind one process-wide mutex. On each call it
 * chooses the SDP-S SPI path or, otherwise, the FMC path, as Sdp.IsSdpS says. SpiWrite and SpiRead
 * hold the mutex for a single transfer. The two wait methods hold it across their whole poll loop,
 * so no other register access from this class can interleave with a wait. WaitReady builds on
 * SpiWaitHigh and pauses between short waits on status register 0x04, which frees the mutex in the
 * gaps. Writes and wait outcomes are logged under SourceCommand; reads are not.
 */
using sdpApi1.Peripherals;
using sdpApi1.Misc;

namespace Admx1001
{
    /// <summary>
    /// Class containing methods for Admx1001 register read write
    /// </summary>
	internal static class Admx1001Spi
	{
        /// <summary>
        /// Shared by every method here. A Mutex belongs to the thread that acquired it, so each
        /// WaitOne must be released on that same thread.
        /// </summary>
        public static System.Threading.Mutex RegisterRWLock = new System.Threading.Mutex();

		public static bool SpiWrite(uint address, uint data)
		{
            RegisterRWLock.WaitOne();
            bool status;
			if (Sdp.IsSdpS)
			{
				status = SdpSSpi.SpiWrite(address, data);
			}
			else
			{
				status = FmcSpi.SpiWrite(address, data);
			}
			RegisterRWLock.ReleaseMutex();
            // The log entry is made after the mutex is released and records the attempt whatever
            // status the transfer returned.
            Log.AddMessage(MessageType.SourceCommand, 1, string.Format("Write {0} to register address {1}", data.ToString("X"), address.ToString("X")));
			return status;
		}

		public static bool SpiRead(uint address, out uint rdata)
		{
            RegisterRWLock.WaitOne();
            uint record = 0;
            bool status = false;
			if (Sdp.IsSdpS)
			{
				status = SdpSSpi.SpiRead(address, out record);
			}
			else
			{
                status = FmcSpi.SpiRead(address, out record);
			}
            RegisterRWLock.ReleaseMutex();
            // rdata is copied from the transfer's out value whatever the status, so it is
            // meaningful only when true is returned.
            rdata = record;
			return status;
		}

        /// <summary>
        /// Holds the mutex for the whole poll, so other register access through this class waits
        /// until the poll ends. Success needs every mask bit set in the value read; otherwise the
        /// result is false and the failure is logged.
        /// </summary>
        public static bool SpiWaitHigh(uint address, uint mask, uint tries)
        {
            uint rdata = 0;
            var timeout = true;
            RegisterRWLock.WaitOne();
            {
                bool status;
                for (uint i = 0; i < tries; i++)
                {
                    if (Sdp.IsSdpS)
                    {
                        status = SdpSSpi.SpiRead(address, out rdata);
                    }
                    else
                    {
                        status = FmcSpi.SpiRead(address, out rdata);
                    }
                    if (status)
                    {
                        i = tries;
                    }
                    if ((rdata & mask) == mask)
                    {
                        i = tries;
                        timeout = false;
                    }
                }
            }
            RegisterRWLock.ReleaseMutex();
            if (timeout)
            {
                Log.AddMessage(MessageType.SourceCommand, 1, string.Format("Wait High with mask {0} for register address {1} failed", mask.ToString("X"), address.ToString("X")));
                return false;
            }
            Log.AddMessage(MessageType.SourceCommand, 1, string.Format("Wait High with mask {0} for register address {1} successful", mask.ToString("X"), address.ToString("X")));
            return true;
        }


        /// <summary>
        /// Mirror of SpiWaitHigh. It succeeds when every mask bit reads 0, so mask 0x04 against a
        /// read of 0x06 fails.
        /// </summary>
        public static bool SpiWaitLow(uint address, uint mask, uint tries)
        {
            uint rdata = 0;
            var timeout = true;
            RegisterRWLock.WaitOne();
            {
                bool status;
                for (uint i = 0; i < tries; i++)
                {
                    if (Sdp.IsSdpS)
                    {
                        status = SdpSSpi.SpiRead(address, out rdata);
                    }
                    else
                    {
                        status = FmcSpi.SpiRead(address, out rdata);
                    }
                    if (status)
                    {
                        i = tries;
                    }
                    if ((rdata & mask) == 0)
                    {
                        i = tries;
                        timeout = false;
                    }
                }
            }
            RegisterRWLock.ReleaseMutex();
            if (timeout)
            {
                Log.AddMessage(MessageType.SourceCommand, 1, string.Format("Wait Low with mask {0} for register address {1} failed", mask.ToString("X"), address.ToString("X")));
                return false;
            }
            Log.AddMessage(MessageType.SourceCommand, 1, string.Format("Wait Low with mask {0} for register address {1} successful", mask.ToString("X"), address.ToString("X")));
            return true;
        }

        /// <summary>
        /// To wait for Admx1001 board status as ready
        /// </summary>
        /// <returns> Board status in true or returns false in case of timeout</returns>
        public static bool WaitReady()
		{
			var ready = false;
			// Up to 1000 rounds, each starting with a pause of Constants.PollingDelay ms, so even
			// the first check is delayed. The total wait is at most about 1000 pauses plus SPI
			// time. Ready means bit 0x04 of register 0x04 is set, and each round makes a wait of
			// up to 10 tries.
			for(int i=0;i<1000;i++)
			{
				Sdp.WaitMs(Constants.PollingDelay);
				ready = SpiWaitHigh(0x04, 0x04, 10);
				if(ready) { break; }
			}
			return ready;
		}
	}
}
