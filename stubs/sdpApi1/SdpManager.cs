// Stand-in for the controller board's driver library: no board is attached to this machine.
// connect succeeds only for the board ID named by ADMX1001_SDP_BOARD (unset: EV-ADMX1001-1FMCZ,
// the SDP-H1); programming the DSP and FPGA and flashing the LED have no effect.
using System;
using sdpApi1.Driver;
using sdpApi1.Enum;
using sdpApi1.Generic;
using sdpApi1.Peripherals;

namespace sdpApi1
{
    public static class SdpManager
    {
        public static void connect(string boardId, string description, bool quiet, out SdpBase sdp)
        {
            string attached = Environment.GetEnvironmentVariable("ADMX1001_SDP_BOARD") ?? "EV-ADMX1001-1FMCZ";
            if (boardId != attached)
            {
                throw new Exception("No board with ID " + boardId + " attached");
            }
            sdp = new CsaController();
        }

        public static void reset()
        {
        }
    }

    public class SdpBase
    {
        public void newSpi(SdpConnector connector, SpiSel select, int wordSize, bool clockPolarity, bool clockPhase,
            bool lsbFirst, int frequency, int delay, out ISpi spi)
        {
            spi = new SpiPort();
        }

        public void newFpga(out IFpga fpga)
        {
            fpga = new FpgaPort();
        }

        public void programSdram(string path, bool verify, bool boot)
        {
        }

        public void flashLed1()
        {
        }
    }
}

namespace sdpApi1.Generic
{
    public class CsaController : SdpBase
    {
        public void disconnect()
        {
        }
    }
}

namespace sdpApi1.Enum
{
    public enum SdpConnector
    {
        connectorA,
        connectorB
    }

    public enum SpiSel
    {
        selA,
        selB
    }
}

namespace sdpApi1.Peripherals
{
    public interface ISpi
    {
        void writeReadU8(byte[] writeData, int length, out byte[] readData);
    }

    public interface IFpga
    {
        int fpgaControlSClk { get; set; }
        int ebiuAMBCTL0 { get; set; }
        void programFpga(string path);
        void fpgaControl(uint[] writeData, int count, out uint[] readData);
        void fpgaReadU32(int count, out uint[] readData);
    }
}
