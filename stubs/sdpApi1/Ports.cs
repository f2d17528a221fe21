// Stand-in for the controller board's SPI port (SDP-S) and FPGA (SDP-H1). Both reach the stand-in
// evaluation board in sdpApi1.Misc; the FPGA also captures ADC codes from the text file named by
// ADMX1001_ADC_INPUT (one signed 24-bit code a line, reused from the top; unset, the input is 0).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using sdpApi1.Misc;
using sdpApi1.Peripherals;

namespace sdpApi1.Driver
{
    public class SpiPort : ISpi
    {
        // 12-byte frames: byte 0 is 0x02 (write) or 0x03 (read), bytes 1-2 the register address,
        // bytes 8-11 the data, low byte first.
        public void writeReadU8(byte[] writeData, int length, out byte[] readData)
        {
            readData = new byte[length];
            uint address = (uint)(writeData[1] | writeData[2] << 8);
            if (writeData[0] == 0x02)
            {
                EvalBoard.Write(address, BitConverter.ToUInt32(writeData, 8));
            }
            else if (writeData[0] == 0x03)
            {
                BitConverter.GetBytes(EvalBoard.Read(address)).CopyTo(readData, 8);
            }
        }
    }

    public class FpgaPort : IFpga
    {
        const uint FmcAddress = 0x101, FmcDataLow = 0x102, FmcDataHigh = 0x103, FmcCommand = 0x104, FmcControl = 0x105;
        const uint NumSamples = 0x107, ReadCapture = 0x109, SpiConfig = 0x120, CaptureStatus = 0x14A;
        const uint WriteScratchPad = 0x30A, ReadScratchPad = 0x34A, ReadMasterStatus = 0x36D;

        static string adcPath;
        static int adcNext;

        readonly Dictionary<uint, uint> registers = new Dictionary<uint, uint>();
        uint[] captured = new uint[0];
        int captureReads;
        bool captureStarted;

        /// <summary>The last data word sent through the FMC bridge to the interface board.</summary>
        public static uint InterfaceWord { get; private set; }

        public int fpgaControlSClk { get; set; }
        public int ebiuAMBCTL0 { get; set; }

        /// <summary>
        /// Empty here, so the path is ignored and nothing is loaded, whereas the library's FPGA
        /// port programs the FPGA from that file.
        /// </summary>
        public void programFpga(string path)
        {
        }

        // One word a transfer: bit 31 set for a read, bits 29..16 the address, bits 15..0 the data.
        public void fpgaControl(uint[] writeData, int count, out uint[] readData)
        {
            readData = new uint[count];
            for (int i = 0; i < count; i++)
            {
                uint address = (writeData[i] >> 16) & 0x3FFF;
                if ((writeData[i] & 0x80000000) != 0)
                {
                    readData[i] = Read(address) & 0xFFFF;
                }
                else
                {
                    Write(address, writeData[i] & 0xFFFF);
                }
            }
        }

        public void fpgaReadU32(int count, out uint[] readData)
        {
            readData = captured.Skip(captureReads / 2).Take(count).ToArray();
            captureReads += 2 * readData.Length;
        }

        uint Register(uint address)
        {
            registers.TryGetValue(address, out uint value);
            return value;
        }

        uint Read(uint address)
        {
            switch (address)
            {
                case FmcCommand:
                    return Register(address) & ~0x04u;
                case FmcControl:
                    return (Register(address) & ~0x02u) | (Register(address) & 0x01) << 1;
                case CaptureStatus:
                    uint capture = captureStarted ? 0x07u : 0x03u;
                    captureStarted = false;
                    return capture;
                case ReadCapture:
                    uint code = captureReads / 2 < captured.Length ? captured[captureReads / 2] : 0;
                    return captureReads++ % 2 == 0 ? code >> 16 : code & 0xFFFF;
                case ReadScratchPad:
                    return Register(WriteScratchPad);
                case ReadMasterStatus:
                    return 0;
                default:
                    return Register(address);
            }
        }

        void Write(uint address, uint data)
        {
            registers[address] = data;
            uint word = Register(FmcDataHigh) << 16 | Register(FmcDataLow);
            if (address == FmcCommand && data == 0x01)
            {
                EvalBoard.Write(Register(FmcAddress), word);
            }
            else if (address == FmcCommand && data == 0x02)
            {
                uint value = EvalBoard.Read(Register(FmcAddress));
                registers[FmcDataLow] = value & 0xFFFF;
                registers[FmcDataHigh] = value >> 16;
            }
            else if (address == FmcCommand && data == 0x10)
            {
                InterfaceWord = word;
            }
            else if (address == SpiConfig && data == 0x141)
            {
                captured = Capture((int)Register(NumSamples));
                captureReads = 0;
                captureStarted = true;
            }
        }

        static uint[] Capture(int count)
        {
            string path = Environment.GetEnvironmentVariable("ADMX1001_ADC_INPUT");
            int[] codes = string.IsNullOrEmpty(path) ? new[] { 0 } : File.ReadAllLines(path).Select(int.Parse).ToArray();
            if (path != adcPath)
            {
                adcPath = path;
                adcNext = 0;
            }
            var words = new uint[count];
            for (int i = 0; i < count; i++)
            {
                words[i] = (uint)codes[adcNext] & 0xFFFFFF;
                adcNext = (adcNext + 1) % codes.Length;
            }
            return words;
        }
    }
}
