/*
 * Wraps the FPGA's SPI register access for the acquisition side. Single reads and writes go
 * straight to Fpga and then log the value and address in hex under AcquisitionCommand.
 * ExpectedRead compares one logged read with a value. WaitHigh and WaitLow poll a register until
 * the masked bits are all set or all clear. The polls call Fpga directly, so each poll read is
 * unlogged and only the final outcome of a wait is logged. No lock or shared state is held here.
 */
using System.Linq;

using sdpApi1.Peripherals;
using sdpApi1.Misc;

namespace Admx1001
{
    internal static class AcquisitionFpga
    {
        public static void Write(FpgaRegisterAddress address, uint data)
        {
            Fpga.FpgaSpiWrite(address, data);
            Log.AddMessage(MessageType.AcquisitionCommand, 1, string.Format("Write {0} to register address {1}", data.ToString("X"), address.ToString("X")));
        }

        public static uint Read(FpgaRegisterAddress address)
        {
            uint record = Fpga.FpgaSpiRead(address);
            Log.AddMessage(MessageType.AcquisitionCommand, 1, string.Format("Read {0} from register address {1}", record.ToString("X"),address.ToString("X")));
            return record;
        }
        /// <summary>
        /// True only when all 32 bits of the logged read equal expectedValue; any difference gives
        /// false.
        /// </summary>
        public static bool ExpectedRead(FpgaRegisterAddress address, uint expectedValue)
        {
            var data = Read(address);
            if (data != expectedValue)
            {
              return false;
            }
            return true;
        }

        /// <summary>
        /// Polls up to tries times with no pause between reads and succeeds only when every mask
        /// bit is set; mask 0x06 against a read of 0x04 keeps polling. Setting i to tries ends the
        /// loop on the first match. With tries 0 nothing is read and the result is false, while
        /// mask 0 succeeds on the first read.
        /// </summary>
        public static bool WaitHigh(FpgaRegisterAddress address, uint mask, uint tries)
        {
            var timeout = true;
            for(uint i=0; i<tries; i++)
            {
                if ((Fpga.FpgaSpiRead(address) & mask) == mask)
                {
                    i = tries;
                    timeout = false;
                }
            }
            if (timeout)
            {
                Log.AddMessage(MessageType.AcquisitionCommand,1, string.Format("Wait Hi with mask {0} for register address {1} failed", mask.ToString("X"), address.ToString("X")));
                return false;
            }
            Log.AddMessage(MessageType.AcquisitionCommand, 1, string.Format("Wait Hi with mask {0} for register address {1} successful", mask.ToString("X"), address.ToString("X")));
            return true;
        }

        /// <summary>
        /// Same polling as WaitHigh, but it succeeds when every mask bit reads 0, so mask 0x06
        /// against 0x04 keeps polling. Mask 0 succeeds on the first read.
        /// </summary>
        public static bool WaitLow(FpgaRegisterAddress address, uint mask, uint tries)
        {
            var timeout = true;
            for (uint i = 0; i < tries; i++)
            {
                if ((Fpga.FpgaSpiRead(address) & mask) == 0)
                {
                    i = tries;
                    timeout = false;
                }
            }
            if (timeout)
            {
                Log.AddMessage(MessageType.AcquisitionCommand, 1, string.Format("Wait Low with mask {0} for register address {1} failed", mask.ToString("X"), address.ToString("X")));
                return false;
            }
            Log.AddMessage(MessageType.AcquisitionCommand, 1, string.Format("Wait Low with mask {0} for register address {1} successful", mask.ToString("X"), address.ToString("X")));
            return true;
        }
    }
}
