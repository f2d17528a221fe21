/*
 * Connects to the controller board, brings it to a known state and gives the rest of the program
 * register access. Init drives start-up. ConnectSdp tries two board IDs and sets the static IsSdpS
 * flag, which then decides whether only an SPI port is opened or the DSP image, FPGA bitstream and
 * FMC link are loaded in turn. After that, the profile table and version registers are read over
 * Admx1001Spi, the board is reset and the status reader starts. Success and failure are both
 * reported through DeviceConnected, and Disconnect tears the connection down. The controller
 * handle and SPI port are static, so every instance shares one board.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using sdpApi1;
using sdpApi1.Enum;
using sdpApi1.Generic;
using sdpApi1.Peripherals;

namespace Admx1001
{
    public class Sdp
    {
        /// <summary>
        /// Assigned by ConfigureSPI on the SDP-S path of Init.
        /// </summary>
        public static ISpi Spi;
        /// <summary>
        /// Controller handle set by ConnectSdp and used by every programming, LED and disconnect
        /// call; because it is static, all Sdp instances share it.
        /// </summary>
        private static SdpBase sdp;
        private BoardStatusMessage asynchBoardStatus;
        /// <summary>
        /// One instance is reused for every DeviceConnected event, so a handler that keeps the
        /// reference sees its isConnected value change on later events.
        /// </summary>
        private ConnectionEventArgs connectionEventArgs = new ConnectionEventArgs();

        public Sdp()
        {
            // CodeBase is a file URI, and after GetDirectoryName it still starts with the six
            // characters "file:\", which Substring(6) removes to leave a local folder path.
            string firmwareFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
            firmwareFolder = firmwareFolder.Substring(6);
            firmwareFolder = Path.Combine(firmwareFolder, "Firmware");
            DspPath = Path.Combine(firmwareFolder, "SDP_Blackfin_Base.ldr");
            FpgaPath = Path.Combine(firmwareFolder, "ad7768_1_sdp_h1.bin");
            BoardId = "60657100000000BC";
            IsSdpS = false;
            asynchBoardStatus = new BoardStatusMessage();
        }

        /// <summary>
        /// Takes all three values from the caller and, unlike the default constructor, leaves
        /// IsSdpS with whatever value it already had.
        /// </summary>
        public Sdp(String boardId, String dspPath, String fpgaPath)
        {
            BoardId = boardId;
            DspPath = dspPath;
            FpgaPath = fpgaPath;
            asynchBoardStatus = new BoardStatusMessage();
        }

        public String BoardId { get; set; }
        public String DspPath { get; set; }
        public String FpgaPath { get; set; }
        /// <summary>
        /// Must be assigned before Init, because PopulateProfileTable writes straight into it.
        /// </summary>
        public Source.ProfileTable ProfileTable { get; set; }
        public uint FirmwareVersion { get; set; }
        public uint ModuleID { get; set; }
        public uint PCBVersion { get; set; }
        public uint VerilogVersion { get; set; }
        /// <summary>
        /// Set by ConnectSdp: true when the first board ID connected and false when the second one
        /// did; Init and Reset choose their paths by it.
        /// </summary>
        public static bool IsSdpS { get; set; }

        /// <summary>
        /// If any step throws, DeviceConnected is raised with isConnected false and only the
        /// original message survives in the new ArgumentException. The success log entry and the
        /// connected event come after the try block, so they are reached only when every step
        /// passed.
        /// </summary>
        public void Init()
        {
            try
            {
                ConnectSdp();
                if (IsSdpS)
                {
                    ConfigureSPI();
                }
                else
                {
                    ProgramDsp();
                    WaitMs(1000);
                    ProgramFpga();
                    WaitMs(2000);
                    InitFmc();
                }
                PopulateProfileTable();
                PopulateVersion();
                Reset();
                // The status reader starts only after the profile scan, version read and reset
                // succeeded, because an exception in any of them skips this line.
                asynchBoardStatus.StartStatusReader();
                connectionEventArgs.isConnected = true;
            }
            catch (Exception e)
            {
                connectionEventArgs.isConnected = false;
                OnDeviceConnected(connectionEventArgs);
                throw new ArgumentException(e.Message);
            }
            Log.AddMessage(MessageType.Status, 1, "Board connection successful");
            OnDeviceConnected(connectionEventArgs);
        }

        public void PopulateProfileTable()
        {
            // The low byte of register 400 is cast straight to NumberOfProfiles. Ids 0 to count−3
            // are probed, and count−2 is written back at the end; for a low byte of 16, ids 0–13
            // are scanned and 14 is written last.
            Admx1001Spi.SpiRead((uint)FmcRegisterAddress.SetProfileNumber, out uint profileInfo);
            ProfileTable.ProfileNumber = (NumberOfProfiles)(int)(profileInfo & 0xFF);
            uint lastProfileId = (uint)ProfileTable.ProfileNumber - 2;
            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.ExtendedControl, 0x00);     // Disable the AWG

            for (uint id = 0; id < (uint)ProfileTable.ProfileNumber - 2; id++)
            {
                // Each id is written, read back after 100 ms and must match; a mismatch aborts the
                // whole scan with an exception.
                Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.ProfileID, id);
                WaitMs(Constants.MinorDelay);
                Admx1001Spi.SpiRead((uint)FmcRegisterAddress.ProfileID, out uint readId);
                if (readId != id)
                {
                    Log.AddMessage(MessageType.Error, 1, "FPGA Read/Writes failed");
                    throw new ArgumentException("FPGA Read/Writes failed");
                }

                Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.Control, 0x108);  // Load and latch the Profile
                Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.Control, 0x109);
                if (!Admx1001Spi.WaitReady())
                {
                    Log.AddMessage(MessageType.Error, 1, "Board still busy");
                    throw new ArgumentException("Board still busy");
                }

                // After the latch, the board must report ready and then raise bit 0x08 of register
                // 4. If that bit never rises within the polling limit, the slot gets an empty
                // Profile of type None and the scan moves on instead of failing.
                if (!Admx1001Spi.SpiWaitHigh((uint)FmcRegisterAddress.Status, 0x08, 10))
                {
                    ProfileTable.Table[id] = new Source.Profile(id);
                    continue;
                }

                WaitMs(Constants.MinorDelay);
                // Register 92 decides the type. If bit 0 is clear the profile is a tone, split by
                // bit 0x01 of register 4 into LowDistortion when high or SingleTone otherwise.
                // Bits 0 and 2 both set give DualTone, and bit 0 alone gives DC. For example, 0x05
                // gives DualTone and 0x01 gives DC.
                Admx1001Spi.SpiRead((uint)FmcRegisterAddress.RequestedSignalType, out uint signalType);
                if ((signalType & 0x01) == 0)
                {
                    if (Admx1001Spi.SpiWaitHigh((uint)FmcRegisterAddress.Status, 0x01, 10))
                    {
                        // ProfileType is set before the sub-profile because Profile's typed
                        // setters ignore any value whose type does not match the current
                        // ProfileType.
                        ProfileTable.Table[id].ProfileType = WaveformType.LowDistortion;
                        ProfileTable.Table[id].LowDistortionProfile = new Source.LowDistortion();
                        ProfileTable.Table[id].LowDistortionProfile.Load();
                    }
                    else
                    {
                        ProfileTable.Table[id].ProfileType = WaveformType.SingleTone;
                        ProfileTable.Table[id].SingleToneProfile = new Source.SingleTone();
                        ProfileTable.Table[id].SingleToneProfile.Load();
                    }
                }
                else if ((signalType & 0x05) == 0x05)
                {
                    ProfileTable.Table[id].ProfileType = WaveformType.DualTone;
                    ProfileTable.Table[id].DualToneProfile = new Source.DualTone();
                    ProfileTable.Table[id].DualToneProfile.Load();
                }
                else if ((signalType & 0x01) == 0x01)
                {
                    ProfileTable.Table[id].ProfileType = WaveformType.DC;
                    ProfileTable.Table[id].DCProfile = new Source.DC();
                    ProfileTable.Table[id].DCProfile.Load();
                }
                else
                {
                    ProfileTable.Table[id] = new Source.Profile(id);
                }
            }

            // Leaves the id register at count−2, one past the last scanned id, and checks that the
            // write took effect.
            Admx1001Spi.SpiWrite((uint)FmcRegisterAddress.ProfileID, lastProfileId);
            WaitMs(Constants.MinorDelay);
            Admx1001Spi.SpiRead((uint)FmcRegisterAddress.ProfileID, out uint readLastId);
            if (readLastId != lastProfileId)
            {
                Log.AddMessage(MessageType.Error, 1, "Last Profile ID not written");
                throw new ArgumentException("Last Profile ID not written");
            }
        }

        /// <summary>
        /// Besides disconnecting, this resets the manager and clears the static Fpga.fpga handle
        /// that ProgramFpga created, then raises DeviceConnected with isConnected false.
        /// </summary>
        public void Disconnect()
        {
            FlashLed();
            asynchBoardStatus.StopStatusReader();
            ((CsaController)sdp).disconnect();
            SdpManager.reset();
            Fpga.fpga = null;
            Log.AddMessage(MessageType.Status, 1, "Board disconnection successful");
            connectionEventArgs.isConnected = false;
            OnDeviceConnected(connectionEventArgs);
        }

        /// <summary>
        /// Does nothing on SDP-S. Otherwise it holds Admx1001Spi.RegisterRWLock while it sends two
        /// FMC commands, so no other register access can interleave. Each command places a data
        /// word in FMCDataLow and FMCDataHigh, writes 0x10 to FMCCommand and waits for bit 0x04 of
        /// FMCCommand to clear.
        /// </summary>
        public void Reset()
        {
            if (IsSdpS)
            {
                return;
            }
            Admx1001Spi.RegisterRWLock.WaitOne();
            Fpga.FpgaSpiWrite(FpgaRegisterAddress.FMCDataLow, 0);
            Fpga.FpgaSpiWrite(FpgaRegisterAddress.FMCDataHigh, 0x48);
            Fpga.FpgaSpiWrite(FpgaRegisterAddress.FMCCommand, 0x10);
            Fpga.FpgaSpiWaitLow(FpgaRegisterAddress.FMCCommand, 0x04, 10);
            Fpga.FpgaSpiWrite(FpgaRegisterAddress.FMCDataLow, 0);
            Fpga.FpgaSpiWrite(FpgaRegisterAddress.FMCDataHigh, 0x30);
            Fpga.FpgaSpiWrite(FpgaRegisterAddress.FMCCommand, 0x10);
            Fpga.FpgaSpiWaitLow(FpgaRegisterAddress.FMCCommand, 0x04, 10);
            Admx1001Spi.RegisterRWLock.ReleaseMutex();
        }

        /// <summary>
        /// Passes straight through to Admx1001Spi and returns whatever success flag it reports.
        /// </summary>
        public bool FmcSpiWrite(uint address, uint data)
        {
            return Admx1001Spi.SpiWrite(address, data);
        }

        public bool FmcSpiRead(uint address, out uint data)
        {
            return Admx1001Spi.SpiRead(address, out data);
        }

        /// <summary>
        /// Blocks the calling thread; every settling delay in the start-up and profile code goes
        /// through it.
        /// </summary>
        public static void WaitMs(int msecs)
        {
            Thread.Sleep(msecs);
        }

        /// <summary>
        /// Opens SPI on connector A with select A in mode 0 (clock idles low and data is taken on
        /// the leading edge), MSB first, at 1,000,000 Hz. The port lands in the static Spi field,
        /// and any failure is rethrown with its message only.
        /// </summary>
        private void ConfigureSPI()
        {
            bool clockPolarity = false;
            bool clockPhase = false;
            bool lsbFirst = false;
            int frequency = 1000000;
            try
            {
                sdp.newSpi(SdpConnector.connectorA, SpiSel.selA, 8, clockPolarity, clockPhase, lsbFirst, frequency, 0, out Spi);
            }
            catch (Exception e)
            {
                throw new ArgumentException(e.Message);
            }
        }

        private void PopulateVersion()
        {
            // Register 12 is kept whole as ModuleID, while register 8 packs three byte fields:
            // 0x00030201 gives Verilog 1, firmware 2 and PCB 3, and bits 24–31 are ignored.
            Admx1001Spi.SpiRead((uint)FmcRegisterAddress.ModuleID, out uint data);
            ModuleID = data;
            Admx1001Spi.SpiRead((uint)FmcRegisterAddress.VersionNumbers, out data);
            VerilogVersion = data & 0xFF;
            FirmwareVersion = (data >> 8) & 0xFF;
            PCBVersion = (data >> 16) & 0xFF;
        }

        private static void FlashLed()
        {
            // The steps 0, 0.25, 0.5 and 0.75 run the loop four times, so the LED flashes four
            // times.
            for (double step = 0; step < 1; step += 0.25)
            {
                sdp.flashLed1();
            }
        }

        /// <summary>
        /// Tries the first board ID and marks the link SDP-S; only if that throws does it retry
        /// with the second ID and clear the flag. errorMessage keeps the latest failure, so when
        /// both fail the log entry and the exception carry the second attempt's message.
        /// </summary>
        private void ConnectSdp()
        {
            sdp = null;
            bool connected = false;
            String errorMessage = null;
            BoardId = "60657100000000BC";
            try
            {
                SdpManager.connect(BoardId, "", false, out sdp);
                FlashLed();
                connected = true;
                IsSdpS = true;
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
            }

            if (!connected)
            {
                try
                {
                    sdp = null;
                    BoardId = "EV-ADMX1001-1FMCZ";
                    SdpManager.connect(BoardId, "", false, out sdp);
                    FlashLed();
                    connected = true;
                    IsSdpS = false;
                }
                catch (Exception e)
                {
                    errorMessage = e.Message;
                }
            }

            if (!connected)
            {
                Log.AddMessage(MessageType.Error, 1, "Connection to SDP failed, " + errorMessage);
                throw new ArgumentException("Connection to SDP failed, " + errorMessage);
            }
        }

        private void ProgramDsp()
        {
            // Failures are logged as Error before they are rethrown, so the status event shows
            // them as well.
            try
            {
                sdp.programSdram(DspPath, true, true);
                sdp.flashLed1();
            }
            catch (Exception e)
            {
                Log.AddMessage(MessageType.Error, 1, "Flashing blackfin failed, " + e.Message);
                throw new ArgumentException("Flashing blackfin failed, " + e.Message);
            }
        }

        /// <summary>
        /// Writes 0 to FMCControl and polls for bit 0x02 to read low, then writes 1 and polls for
        /// the same bit to read high, with fixed pauses of 1 s and 3 s before the polls.
        /// </summary>
        private void InitFmc()
        {
            Fpga.FpgaSpiWrite(FpgaRegisterAddress.FMCControl, 0);
            WaitMs(1000);
            Fpga.FpgaSpiWaitLow(FpgaRegisterAddress.FMCControl, 0x02, 10);
            Fpga.FpgaSpiWrite(FpgaRegisterAddress.FMCControl, 1);
            WaitMs(3000);
            Fpga.FpgaSpiWaitHigh(FpgaRegisterAddress.FMCControl, 0x02, 100);
        }

        private void ProgramFpga()
        {
            try
            {
                // newFpga stores its handle in the shared static Fpga.fpga, which Disconnect later
                // clears; the clock and bus-control values are set after the bitstream is
                // programmed.
                sdp.newFpga(out Fpga.fpga);
                Fpga.fpga.programFpga(FpgaPath);
                Fpga.fpga.fpgaControlSClk = 5000000;
                Fpga.fpga.ebiuAMBCTL0 = 341120084;
                sdp.flashLed1();
            }
            catch (Exception e)
            {
                Log.AddMessage(MessageType.Error, 1, "Programing fpga failed, " + e.Message);
                throw new ArgumentException("Programing fpga failed, " + e.Message);
            }
        }

        /// <summary>
        /// Raised with isConnected true after a successful Init, and false after a failed Init or a
        /// Disconnect; the sender is this Sdp.
        /// </summary>
        public event EventHandler<ConnectionEventArgs> DeviceConnected;

        private void OnDeviceConnected(ConnectionEventArgs e)
        {
            EventHandler<ConnectionEventArgs> handler = DeviceConnected;
            handler?.Invoke(this, e);
        }

        public class ConnectionEventArgs : EventArgs
        {
            public bool isConnected;
            public ConnectionEventArgs()
            {
                isConnected = false;
            }
        }
    }
}
