/*
 * Moves 32-bit register values to and from the board over two SPI transports. SdpSSpi packs
 * 12-byte frames for the SDP SPI port. FmcSpi instead drives a set of FPGA registers through Fpga,
 * whose 16-bit transfers go over fpgaControl. On that route a 32-bit value is split into low and
 * high halves, and a command register is polled until bit 0x04 clears before and after each
 * command.
 */
using System;

using sdpApi1.Peripherals;
using sdpApi1.Misc;

namespace Admx1001
{
	internal static class SdpSSpi
	{
		/// <summary>
		/// The frame layout is: byte 0 holds 0x02 for a write (0x03 for a read), bytes 1–2 hold the
		/// low 16 bits of the address in little-endian order, and bytes 3–7 are zero. Bytes 8–11
		/// carry the data in little-endian order; for example, 0x12345678 is sent as 78 56 34 12.
		/// </summary>
		public static bool SpiWrite(uint address, uint data)
		{
			uint totalBytes = 12;
			Byte[] writedata = new Byte[12];
			Byte[] readdata = new Byte[12];
			for (int i = 0; i < 12; i++)
			{ writedata[i] = readdata[i] = 0x00; }
			writedata[0] = 0x02;
			writedata[1] = (Byte)(address & 0x00FF);
			writedata[2] = (Byte)((address & 0xFF00) >> 8);
			writedata[3] = (Byte)0x00;
			writedata[8] = (Byte)(data & 0x000000FF);
			writedata[9] = (Byte)((data & 0x0000FF00) >> 8);
			writedata[10] = (Byte)((data & 0x00FF0000) >> 16);
			writedata[11] = (Byte)((data & 0xFF000000) >> 24);
			readdata = RawSpiRW(writedata, totalBytes);
			return true;
		}

		public static bool SpiRead(uint address, out uint rdata)
		{
			uint totalBytes = 12;
			Byte[] writedata = new Byte[12];
			Byte[] readdata = new Byte[12];
			for (int i = 0; i < 12; i++)
			{ writedata[i] = readdata[i] = 0x00; }
			writedata[0] = 0x03;
			writedata[1] = (Byte)(address & 0x00FF);
			writedata[2] = (Byte)((address & 0xFF00) >> 8);
			writedata[3] = (Byte)0x00;
			readdata = RawSpiRW(writedata, totalBytes);
			// The reply value is rebuilt from bytes 8–11, with byte 11 as the most significant.
			// The method reports true whatever the transfer returns.
			uint ch = readdata[11];
			ch = (ch << 8) | readdata[10];
			ch = (ch << 8) | readdata[9];
			ch = (ch << 8) | readdata[8];
			rdata = ch;
			return true;
		}

		static byte[] RawSpiRW(byte[] binaryWriteData, uint len)
		{
			byte[] binaryReadData = new Byte[binaryWriteData.Length];
			Sdp.Spi.writeReadU8(binaryWriteData, (int)len, out binaryReadData);
			return binaryReadData;
		}

	}

	internal static class Fpga
	{
		/// <summary>
		/// This must be assigned before any Fpga call; a null value makes the read and write
		/// methods throw.
		/// </summary>
		public static sdpApi1.Peripherals.IFpga fpga;

		public static void FpgaSpiWrite(FpgaRegisterAddress address, uint data)
		{
			if (fpga == null)
			{
				// The shared mutex is released before throwing. ReleaseMutex throws
				// ApplicationException unless the calling thread owns the mutex.
				Admx1001.Admx1001Spi.RegisterRWLock.ReleaseMutex();
				throw new System.ArgumentException("Fpga connection is not initiated");
			}
			int NumTransfers = 1;
			UInt32[] DataWrite = new UInt32[1];
			UInt32[] DataRead = new UInt32[1];
			// The control word puts a 14-bit address in bits 16–29, the data's low 16 bits in bits
			// 0–15, and leaves bit 31 clear for a write. For example, address 0x5 with data 0xABCD
			// gives 0x0005ABCD.
			DataWrite[0] = (((uint)address & 0x3FFF) << 16) | (data & 0x0000FFFF);
			fpga.fpgaControl(DataWrite, NumTransfers, out DataRead);
		}

		public static uint FpgaSpiRead(FpgaRegisterAddress address)
		{
			if (fpga == null)
			{
				Admx1001.Admx1001Spi.RegisterRWLock.ReleaseMutex();
				throw new System.ArgumentException("Fpga connection is not initiated");
			}
			int NumTransfers = 1;
			UInt32[] DataWrite = new UInt32[1];
			UInt32[] DataRead = new UInt32[1];
			// Setting bit 31 marks the word as a read. Only the low 16 bits of the reply are kept.
			DataWrite[0] = 0x80000000 | (((uint)address & 0x3FFF) << 16);
			fpga.fpgaControl(DataWrite, NumTransfers, out DataRead);
			DataRead[0] = DataRead[0] & 0x0000FFFF;
			return DataRead[0];
		}

        public static uint[] FpgaParallelRead(int numReads)
        {
            uint[] adcControlRegisterFlags;
            fpga.fpgaReadU32(numReads, out adcControlRegisterFlags);
            return adcControlRegisterFlags;
        }
        public static bool FpgaSpiExpectedRead(FpgaRegisterAddress address, uint expectedValue)
		{
			var data = FpgaSpiRead(address);

			if (data != expectedValue)
			{
				return false;
			}
			return true;
		}

		public static bool FpgaSpiWaitHigh(FpgaRegisterAddress address, uint mask, uint tries)
		{
			var timeout = true;
			// Setting i to tries ends the loop after the first matching read. A tries value of 0
			// never reads and returns false.
			for (uint i = 0; i < tries; i++)
			{
				if ((FpgaSpiRead(address) & mask) == mask)
				{
					i = tries;
					timeout = false;
				}
			}
			if (timeout)
			{
				return false;
			}
			return true;
		}

		public static bool FpgaSpiWaitLow(FpgaRegisterAddress address, uint mask, uint tries)
		{
			var timeout = true;
			for (uint i = 0; i < tries; i++)
			{
				if ((FpgaSpiRead(address) & mask) == 0)
				{
					i = tries;
					timeout = false;
				}
			}
			if (timeout)
			{
				return false;
			}
			return true;

		}
	}

	internal static class FmcSpi
	{
		public static bool SpiWrite(uint address, uint data)
		{
			// Address and both data halves are loaded first. The method waits for bit 0x04 of
			// FMCCommand to clear, issues command 0x01, and waits again; either wait failing
			// within 10 reads returns false.
			Fpga.FpgaSpiWrite(FpgaRegisterAddress.FMCAddress, address);
			Fpga.FpgaSpiWrite(FpgaRegisterAddress.FMCDataLow, data & 0x0000FFFF);
			Fpga.FpgaSpiWrite(FpgaRegisterAddress.FMCDataHigh, (data & 0xFFFF0000) >> 16);
			if (!Fpga.FpgaSpiWaitLow(FpgaRegisterAddress.FMCCommand, 0x04, 10))
			{
				return false;
			}
			Fpga.FpgaSpiWrite(FpgaRegisterAddress.FMCCommand, 0x01);
			if (!Fpga.FpgaSpiWaitLow(FpgaRegisterAddress.FMCCommand, 0x04, 10))
			{
				return false;
			}
			return true;
		}

		public static bool SpiRead(uint address, out uint rdata)
		{
			uint ch = 0;
			rdata = 0;
			Fpga.FpgaSpiWrite(FpgaRegisterAddress.FMCAddress, address);
			if (!Fpga.FpgaSpiWaitLow(FpgaRegisterAddress.FMCCommand, 0x04, 10))
			{
				return false;
			}
			Fpga.FpgaSpiWrite(FpgaRegisterAddress.FMCCommand, 0x02);
			if (!Fpga.FpgaSpiWaitLow(FpgaRegisterAddress.FMCCommand, 0x04, 10))
			{
				return false;
			}
			ch = Fpga.FpgaSpiRead(FpgaRegisterAddress.FMCDataHigh);
			// Each FpgaSpiRead result is at most 16 bits, so the addition places the low half
			// under the shifted high half without any carry.
			ch = (ch << 16) + Fpga.FpgaSpiRead(FpgaRegisterAddress.FMCDataLow);
			rdata = ch;
			return true;
		}
	}
}
