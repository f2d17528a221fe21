using System;
using System.Collections.Generic;
using System.Threading;

namespace Admx1001.Acquisition
{
    /*
     *
     * The ADMx1001 can measure multiple types of input voltages (signals) by varying the amount
     * of attenuation applied by the input signal chain. The input signal chain attenuation
     * is controlled by two digital GPIO signals known as GAIN_IN_A and GAIN_IN_B which combine
     * to create four different gain modes. Correction factors are applied to the raw data to
     * ensure consistency across the multiple gain modes.
     * Only certain gain modes can be used for specific measurement types.
     * 
     * Measurement Type = supported Gain Modes
     * Vp = 0,2,4,6
     * dBV = 0,2,4,6
     * Vrms = 1,3,5
     * dBfs = 1,3,5
     * Vpp = 0,1,2,3,4,5
     * 
     * Please refer to the hardware guide to get the measurement range for different gainmodes.
     * */
    public class Acquisition
    {
        /*
         * A pair of buffers that will be read into alternatively
         * in a multi-threaded implementation.
         * ping and pong are variables that track the full states
         * of these buffers.
         * */
        private double[] pingBuffer;
        private double[] pongBuffer;

        /*
         * Highest valid Gainmode, also used to derive the GPIO gain value.
         * The Gainmode will always be between 0 and 6
         * */
        uint maxGainMode = 6;

        /*
         * Thread is populating ping switches to pong when its full
         * Thread is populating pong switches to ping when its full
         * 
         * This way one buffer can be read by the user while 
         * other buffer is being populated.
         * 
         * ping and pong indicates if their respective buffers are full.
         * */
        private bool ping = false;
        private bool pong = false;

        /*
         * isContinuous = continuous measurement. 
         * isTriggered = triggered measurement. 
         * isSingleShot = single acquisition, synonymous to !isContinuous.
         * acquisitionStatus = measurement error.
         * isStopped = acquisition thread is idle
         * */
        bool isContinuous;
        bool isTriggered;
        bool isSingleShot;
        bool acquisitionStatus;
        bool isStopped;

        /*
         * This indicates the amount of digital attenuation applied
         * externally with the GAIN_IN_A, GAIN_IN_B pair.
         * 0- VpGainmode - Range -12.6 to 12.6
         * 1- VRMSGainMode - Range 8.9 to -8.9
         * 2- VpGainmode - Range 6.3 to -6.3
         * 3- VRMSGainMode - Range 4.4 to -4.4
         * 4- VpGainmode - Range 3.15 to -3.15
         * 5- VRMSGainMode - Range 2.2 to -2.2
         * 6- VpGainmode - Range 1.57 to -1.57
         * */
        uint gainMode;

        /*
         * Number of samples to be acquired 
         * */
        uint samples;

        /*
         * Since extra samples could be acquired for trigger analysis
         * this variable is used to keep track of that number
         * */
        uint captureSize;

        /*
         * Delay to wait for settling, if needed
         * */
        int acquisitionDelay;

        /*
         * Sampling rate of the ADC for the chosen filter
         * */
        DataRate samplingDataRate;

        /*
         * Filter used for acquisition, can be Sinc3, Sinc5 or Wideband
         * */
        Filter digitalFilter;

        /*
         * Locks to protect different aspects of the aquisition thread
         * */
        static Mutex acquisitionModeLock;
        static Mutex propertiesLock;
        static Thread SamplesWriter;
        static Mutex bufferStateLock;

        public Acquisition()
        {
            initLockedProperties();
            Samples = 1024;
            AcquisitionDelay = 100;
            DigitalFilter = Filter.Sinc5;
            Sinc3Rate = Sinc3DataRate.TwoFiftySix;
            Sinc5Rate = Sinc5DataRate.TwoFiftySix;
            WideBandRate = WideBandDataRate.TwoFiftySix;
            GainMagnitudeUnit = MagnitudeUnit.Vp;
            GainMode = 0;
        }

        /*
         * Member Variables:
         * acquisitionModeLock, 
         * propertiesLock,
         * SamplesWriter,
         * bufferStateLock
         * */
        public void initLockedProperties()
        {
            /*
             * Setting mode to Singleshot
             * */
            ContinuousAcquisition = false;
            TriggeredAcquisition = false;

            /*
             * Mode state
             * */
            isContinuous    = false;
            isTriggered     = false;
            isSingleShot    = false;
            isStopped       = true;

            /*
             * Synchronization
             * */
            acquisitionModeLock = acquisitionModeLock ?? new Mutex();
            bufferStateLock     = bufferStateLock ?? new Mutex();
            propertiesLock      = propertiesLock ?? new Mutex();

            /*
             * Acquisition thread
             * */
            SamplesWriter               = new Thread(PopulateSamples);
            SamplesWriter.IsBackground  = true;

            /*
             * Initial state
             * Buffers are empty
             * */
            ping                = false;
            pong                = false;
            acquisitionStatus   = true;

            SamplesWriter.Start();
        }

        /*
         * Member Variables:
         * gainMode
         * */
        public MagnitudeUnit GainMagnitudeUnit { get; set; }
        public uint GainMode
        {
            get { return gainMode; }
            set
            {
                if(value < 0 || value > maxGainMode)
                {
                    throw new ArgumentException(string.Format("{0} is out of range", value));
                }
                gainMode = value;
            }
        }

        public double[] GainTable
        {
            get
            {
                switch (GainMagnitudeUnit)
                {
                    case MagnitudeUnit.VRMS:
                        return gainTableVRMS;
                    case MagnitudeUnit.Vp:
                        return gainTableVp;
                    case MagnitudeUnit.Vpp:
                        return gainTableVpp;
                    case MagnitudeUnit.dBV:
                        return gainTabledBV;
                    case MagnitudeUnit.dBFS:
                        return gainTabledBFS;
                    default:
                        return gainTableVp;
                }
            }
        }

        /*
         * Maximum number of samples is Constants.MaximumAcquisition
         * 
         * Member Variables:
         * samples
         * */
        public uint Samples
        {
            get { return samples; }
            set
            {
                if (value > 0 && value <= Constants.MaximumAcquisition)
                {
                    propertiesLock.WaitOne();
                    samples = value;
                    propertiesLock.ReleaseMutex();
                    Log.AddMessage(MessageType.Status, 0, "");
                }
                else
                {
                    Log.AddMessage(MessageType.Error, 0, string.Format("Acquisition Length = {0} is out of range", value));
                    throw new ArgumentException(string.Format("Acquisition Length = {0} is out of range", value));
                }
            }
        }

        /*
         * Member Variables:
         * acquisitionDelay
         * */
        public int AcquisitionDelay
        {
            get { return acquisitionDelay; }
            set
            {
                if (value < 0 || value > 10000)
                {
                    throw new ArgumentException(string.Format("{0} is out of range", value));
                }
                acquisitionDelay = value;
            }
        }

        /*
         * Filter dependant for setting
         * */
        public DataRate SamplingDataRate
        {
            get { return samplingDataRate; }
        }

        public Sinc3DataRate Sinc3Rate
        {
            get { return (Sinc3DataRate)samplingDataRate; }
            set
            {
                propertiesLock.WaitOne();
                samplingDataRate = (DataRate)value;
                propertiesLock.ReleaseMutex();
            }
        }

        public Sinc5DataRate Sinc5Rate
        {
            get { return (Sinc5DataRate)samplingDataRate; }
            set
            {
                propertiesLock.WaitOne();
                samplingDataRate = (DataRate)value;
                propertiesLock.ReleaseMutex();
            }
        }

        public WideBandDataRate WideBandRate
        {
            get { return (WideBandDataRate)samplingDataRate; }
            set
            {
                propertiesLock.WaitOne();
                samplingDataRate = (DataRate)value;
                propertiesLock.ReleaseMutex();
            }
        }

        /*
         * Member Variables:
         * digitalFilter
         * */
        public Filter DigitalFilter
        {
            get { return digitalFilter; }
            set
            {
                digitalFilter = value;
            }
        }

        /*
         * Setting measurement mode
         * Every "Start" will configure the ADC based on these variables
         * */
        public bool ContinuousAcquisition { get; set; }
        public bool TriggeredAcquisition { get; set; }

        private static readonly Dictionary<DataRate, uint> SamplingDataRateDictionary = new Dictionary<DataRate, uint> {
            { DataRate.TwoFiftySix,     51 },
            { DataRate.OneTwentyEight,  35 },
            { DataRate.SixtyFour,       19 },
            { DataRate.ThirtyTwo,       3 }
        };

        private static readonly Dictionary<Sinc3DataRate, uint> Sinc3DataRateDictionary = new Dictionary<Sinc3DataRate, uint> {
            { Sinc3DataRate.TwoFiftySix,    0},
            { Sinc3DataRate.OneTwentyEight, 1},
            { Sinc3DataRate.SixtyFour,      3},
            { Sinc3DataRate.ThirtyTwo,      7},
            { Sinc3DataRate.Sixteen,        15},
            { Sinc3DataRate.Eight,          31}
        };

        private static readonly Dictionary<Sinc5DataRate, uint> Sinc5DataRateDictionary = new Dictionary<Sinc5DataRate, uint> {
            { Sinc5DataRate.OneThousandTwentyFour,  16},
            { Sinc5DataRate.FiveHundredTwelve,      32},
            { Sinc5DataRate.TwoFiftySix,            0},
            { Sinc5DataRate.OneTwentyEight,         1},
            { Sinc5DataRate.SixtyFour,              2},
            { Sinc5DataRate.ThirtyTwo,              3},
            { Sinc5DataRate.Sixteen,                4}
        };

        private static readonly Dictionary<WideBandDataRate, uint> WideBandDataRateDictionary = new Dictionary<WideBandDataRate, uint> {
            { WideBandDataRate.TwoFiftySix,     64},
            { WideBandDataRate.OneTwentyEight,  65},
            { WideBandDataRate.SixtyFour,       66},
            { WideBandDataRate.ThirtyTwo,       67},
            { WideBandDataRate.Sixteen,         68},
            { WideBandDataRate.Eight,           69}
        };

        private static readonly double[] gainTableVp        = { 12.603, 6.302, 3.151, 1.575, 0.788, 0.394, 0.197 };
        private static readonly double[] gainTableVpp       = { 25.206, 12.603, 6.302, 3.151, 1.575, 0.788, 0.394 };
        private static readonly double[] gainTableVRMS      = { 8.912, 4.456, 2.228, 1.114, 0.557, 0.279, 0.139 };
        private static readonly double[] gainTabledBV       = { 22.009, 15.990, 9.969, 3.946, -2.069, -8.090, -14.111 };
        private static readonly double[] gainTabledBFS      = { 5.108, -0.912, -6.933, -12.956, -18.971, -24.992, -31.013 };

        /*
         * Takes in the filter select by the user and 
         * configures the GPIOs to select filter.
         * */
        private void SelectFilter()
        {
            switch (DigitalFilter)
            {
                case Filter.Sinc3:
                    AcquisitionFpga.Write(FpgaRegisterAddress.DigitalFilter, 0x30);
                    AcquisitionFpga.Write(FpgaRegisterAddress.Sinc3LSB, Sinc3DataRateDictionary[Sinc3Rate]);
                    AcquisitionFpga.Write(FpgaRegisterAddress.Sinc3MSB, 0x00);
                    break;
                case Filter.Sinc5:
                    AcquisitionFpga.Write(FpgaRegisterAddress.DigitalFilter, Sinc5DataRateDictionary[Sinc5Rate]);
                    break;
                case Filter.Wideband:
                    AcquisitionFpga.Write(FpgaRegisterAddress.DigitalFilter, WideBandDataRateDictionary[WideBandRate]);
                    break;
                default:
                    break;
            }
        }

        private double ConvertToDouble(uint value)
        {
            // if the number is 24bit 2's complement it needs to be sign extended
            const double maxVal = 1 << 23;
            double result = value;
            if (result >= maxVal)
                result -= Math.Pow(2, 24);


            result = gainTableVp[GainMode] * (result / maxVal);

            return result;
        }

        private void ReadAndCapture(out double[] samplesBuffer)
        {
            uint localSamples;
            uint localCaptureSize;
            propertiesLock.WaitOne();
            localSamples = samples;
            localCaptureSize = captureSize;
            propertiesLock.ReleaseMutex();

            samplesBuffer = new double[localSamples];
            double[] localBuffer = new double[localCaptureSize];

            //Blocking FPGA for use.
            Admx1001Spi.RegisterRWLock.WaitOne();

            //Configure Capture
            AcquisitionFpga.Write(FpgaRegisterAddress.InterfaceFormat, 0x85);
            AcquisitionFpga.Write(FpgaRegisterAddress.NumSamples, localCaptureSize);
            AcquisitionFpga.Write(FpgaRegisterAddress.AcquisitionFMCAddress, 2);
            AcquisitionFpga.Write(FpgaRegisterAddress.SubSamples, 0);
            AcquisitionFpga.Write(FpgaRegisterAddress.AcquisitionSPIConfig, 0x141);

            //Blocking capture
            if (!AcquisitionFpga.WaitHigh(FpgaRegisterAddress.AcquisitionCaptureStatus, 1 << 2, 100))
            {
                Log.AddMessage(MessageType.Error, 1, "Acquisition Capture did not start");
                Admx1001Spi.RegisterRWLock.ReleaseMutex();
                throw new ArgumentException("ERROR: capture did not start");
            }
            if (!AcquisitionFpga.WaitLow(FpgaRegisterAddress.AcquisitionCaptureStatus, 1 << 2, 10000))
            {
                Log.AddMessage(MessageType.Error, 1, "Acquisition Capture did not finish");
                Admx1001Spi.RegisterRWLock.ReleaseMutex();
                throw new ArgumentException("ERROR: capture did not finish");
            }

            //Stop capture, read out of capture data
            AcquisitionFpga.Write(FpgaRegisterAddress.AcquisitionSPIConfig, 0x41);
            Sdp.WaitMs(Constants.MinorDelay);
            AcquisitionFpga.Write(FpgaRegisterAddress.AcquisitionSPIConfig, 0x20);
            AcquisitionFpga.Read(FpgaRegisterAddress.ReadExitContinuous);
            AcquisitionFpga.Read(FpgaRegisterAddress.ReadExitContinuous);
            AcquisitionFpga.Read(FpgaRegisterAddress.ReadExitContinuous);
            AcquisitionFpga.Read(FpgaRegisterAddress.ReadExitContinuous);
            AcquisitionFpga.Read(FpgaRegisterAddress.ReadExitContinuous);
            AcquisitionFpga.Read(FpgaRegisterAddress.ReadExitContinuous);

            //Loaded captured sample into local memory in double format
            for (uint i = 0; i < captureSize; i++)
            {
                uint hi;
                uint lo;
                uint value;

                hi = (0xFF & AcquisitionFpga.Read(FpgaRegisterAddress.ReadCapture)) << 16;
                lo = 0xFFFF & AcquisitionFpga.Read(FpgaRegisterAddress.ReadCapture);

                value = hi + lo;
                localBuffer[i] = ConvertToDouble(value);
            }

            Admx1001Spi.RegisterRWLock.ReleaseMutex();

            if (isTriggered)
            {
                uint Offset = 0;
                double DCOffset = 0;
                int TriggerPosition1 = -1, TriggerPosition2 = -1;
                double TriggerPositionError = 1.0;

                for (uint i = 0; i < localCaptureSize; i++)
                {
                    DCOffset += localBuffer[i];
                }
                DCOffset /= localCaptureSize;

                for (int i = 0; i < (int)localCaptureSize; i++)
                {
                    if ((localBuffer[i] - DCOffset) <= 0)
                    {
                        TriggerPosition1 = i;
                    }
                    else
                    {
                        if (((localBuffer[i] - DCOffset) > 0.05) && (TriggerPosition1 != -1))
                        {
                            TriggerPosition2 = i;
                            break;
                        }
                    }
                }
                if ((TriggerPosition2 != -1) && (TriggerPosition1 != -1))
                {
                    for (int i = TriggerPosition1; i <= TriggerPosition2; i++)
                    {
                        if (Math.Abs(localBuffer[i] - DCOffset) < TriggerPositionError)
                        {
                            Offset = (uint)i;
                            TriggerPositionError = Math.Abs(localBuffer[i] - DCOffset);
                        }
                    }
                }
                if (Offset + localSamples > localCaptureSize)
                {
                    for (uint i = 0; i < localCaptureSize; i++)
                    {
                        if (i < localSamples)
                        {
                            samplesBuffer[i] = localBuffer[i];
                        }
                    }
                }
                else
                {
                    for (uint i = 0; i < localSamples; i++)
                    {
                        samplesBuffer[i] = localBuffer[i + Offset];
                    }
                }
            }
            else
            {
                for (uint i = 0; i < localSamples; i++)
                {
                    samplesBuffer[i] = localBuffer[i];
                }
            }
        }

        private void PopulateSamples()
        {
            while(true)
            {
                acquisitionModeLock.WaitOne();
                if(!isContinuous && !isSingleShot)
                {
                    bufferStateLock.WaitOne();
                    ping                = false;
                    pong                = false;
                    acquisitionStatus   = true;
                    isStopped           = true;
                    bufferStateLock.ReleaseMutex();

                    acquisitionModeLock.ReleaseMutex();
                    Thread.Sleep(100);
                }
                else if (isContinuous)
                {
                    acquisitionModeLock.ReleaseMutex();
                    if (!ping)
                    {
                        try
                        {
                            ReadAndCapture(out pingBuffer);

                            bufferStateLock.WaitOne();
                            ping = true;
                            acquisitionStatus = true;
                            bufferStateLock.ReleaseMutex();
                        }
                        catch
                        {
                            acquisitionStatus = false;
                        }
                    }
                    else if(!pong)
                    {
                        try
                        {
                            ReadAndCapture(out pongBuffer);

                            bufferStateLock.WaitOne();
                            pong = true;
                            acquisitionStatus = true;
                            bufferStateLock.ReleaseMutex();
                        }
                        catch
                        {
                            acquisitionStatus = false;
                        }
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                    Thread.Sleep(10);
                }
                else
                {
                    acquisitionModeLock.ReleaseMutex();
                    bufferStateLock.WaitOne();
                    if (!ping)
                    {
                        try
                        {
                            bufferStateLock.ReleaseMutex();
                            ReadAndCapture(out pingBuffer);
                            bufferStateLock.WaitOne();
                            ping = true;
                            acquisitionStatus = true;
                            bufferStateLock.ReleaseMutex();
                        }
                        catch
                        {
                            acquisitionStatus = false;
                        }
                    }
                    else
                    {
                        bufferStateLock.ReleaseMutex();
                        Thread.Sleep(100);
                    }
                    Thread.Sleep(10);
                }
            }
        }

        /*
         * Start acquisition based on the set filter, acquisition mode and length
         * Changes to filter and mode will be captured by Start command and will
         * reconfigure the ADC
         * */
        public void Start()
        {
            if (Sdp.IsSdpS)
            {
                return;
            }

            this.Stop();

            Admx1001Spi.RegisterRWLock.WaitOne();

            //Check conditions before trying to start acquisition
            if (!AcquisitionFpga.WaitHigh(FpgaRegisterAddress.AcquisitionCaptureStatus, 1 << 0, 10))
            {
                Log.AddMessage(MessageType.Error, 1, "PLL is not locked in SDP-H1 FPGA");
                Admx1001Spi.RegisterRWLock.ReleaseMutex();
                throw new ArgumentException("ERROR: PLL is not locked in SDP-H1 FPGA");
            }
            if (!AcquisitionFpga.WaitHigh(FpgaRegisterAddress.AcquisitionCaptureStatus, 1 << 1, 10))
            {
                Log.AddMessage(MessageType.Error, 1, "SDRAM failed calibration in SDP-H1 FPGA");
                Admx1001Spi.RegisterRWLock.ReleaseMutex();
                throw new ArgumentException("ERROR: SDRAM failed calibration in SDP-H1 FPGA");
            }

            // assert Hard Reset
            AcquisitionFpga.Write(FpgaRegisterAddress.AdcControl, 0xC);
            Sdp.WaitMs(Constants.MinorDelay);
            AcquisitionFpga.Write(FpgaRegisterAddress.AdcControl, 0x8);
            Sdp.WaitMs(Constants.MinorDelay);

            // release Synchronous Reset
            AcquisitionFpga.Write(FpgaRegisterAddress.SynchronousReset, 0x83);
            AcquisitionFpga.Write(FpgaRegisterAddress.SynchronousReset, 0x82);
            AcquisitionFpga.Write(FpgaRegisterAddress.SynchronousReset, 0x80);

            // Set established SPI interface
            AcquisitionFpga.Write(FpgaRegisterAddress.AcquisitionSPIConfig, 0x20);

            // Perform a 2-byte scratch pad transaction to verify proper device communication
            AcquisitionFpga.Write(FpgaRegisterAddress.WriteSratchPad, 0x5A);
            AcquisitionFpga.Read(FpgaRegisterAddress.ReadScratchPad);
            AcquisitionFpga.ExpectedRead(FpgaRegisterAddress.ReadScratchPad, 0x5A);
            AcquisitionFpga.Write(FpgaRegisterAddress.WriteSratchPad, 0xA5);
            AcquisitionFpga.Read(FpgaRegisterAddress.ReadScratchPad);
            AcquisitionFpga.ExpectedRead(FpgaRegisterAddress.ReadScratchPad, 0xA5);

            //Power up ADC
            AcquisitionFpga.Write(FpgaRegisterAddress.PowerClock, 0x33);


            SelectFilter();

            //Enable ADC, but keep in standby
            AcquisitionFpga.Write(FpgaRegisterAddress.ConversionControl, 0x00);

            // Enable GPIO Control
            AcquisitionFpga.Write(FpgaRegisterAddress.GpioControl, 0x8F);

            // Update Gain
            AcquisitionFpga.Write(FpgaRegisterAddress.GpioWrite, (maxGainMode - gainMode));

            // Configure interface format
            AcquisitionFpga.Write(FpgaRegisterAddress.InterfaceFormat, 0x84);

            // enable SDP digital inputs for ADMx1001
            AcquisitionFpga.Write(FpgaRegisterAddress.AnalogBufferControl, 0xA0);

            // Enable error checking upon read
            AcquisitionFpga.Write(FpgaRegisterAddress.SpiDiagnosticEnable, 0x1E);
            AcquisitionFpga.Write(FpgaRegisterAddress.AdcDiagnosticEnable, 0x37);
            AcquisitionFpga.Write(FpgaRegisterAddress.DigitalDiagnosticEnable, 0x0D);
            AcquisitionFpga.Write(FpgaRegisterAddress.SpiDiagnosticStatus, 0x17); // clear status

            // deassert Synchronous Reset
            AcquisitionFpga.Write(FpgaRegisterAddress.SynchronousReset, 0x00);
            Sdp.WaitMs(Constants.MinorDelay);

            // verify target Over Range Status to be 0
            AcquisitionFpga.Read(FpgaRegisterAddress.ReadMasterStatus);
            AcquisitionFpga.ExpectedRead(FpgaRegisterAddress.ReadMasterStatus, 0);

            Admx1001Spi.RegisterRWLock.ReleaseMutex();

            //Updating controls for acquisition thread to pick up.
            acquisitionModeLock.WaitOne();
            captureSize = (samples + 511) / 512 * 512;
            if (TriggeredAcquisition)
            {
                captureSize += 1024;
            }
            if (captureSize > Constants.MaximumAcquisition)
            {
                captureSize = Constants.MaximumAcquisition;
            }

            isContinuous = ContinuousAcquisition;
            isTriggered = TriggeredAcquisition;
            isSingleShot = !ContinuousAcquisition;
            isStopped = false;
            acquisitionModeLock.ReleaseMutex();
        }

        /*
         * Copies the next filled buffer into samplesBuffer.
         * samplesBuffer is null when no buffer is ready yet;
         * an error is thrown if the sampling thread failed.
         * A single shot acquisition is stopped once its buffer is read.
         * */
        public void ReadSamples(out double[] samplesBuffer)
        {
            bufferStateLock.WaitOne();
            if (ping && acquisitionStatus)
            {
                bufferStateLock.ReleaseMutex();
                samplesBuffer = new double[pingBuffer.Length];
                pingBuffer.CopyTo(samplesBuffer, 0);
                bufferStateLock.WaitOne();
                ping = false;
                bufferStateLock.ReleaseMutex();
                if (!ContinuousAcquisition)
                {
                    Stop();
                }
            }
            else if (pong && acquisitionStatus)
            {
                bufferStateLock.ReleaseMutex();
                samplesBuffer = new double[pongBuffer.Length];
                pongBuffer.CopyTo(samplesBuffer, 0);
                bufferStateLock.WaitOne();
                pong = false;
                bufferStateLock.ReleaseMutex();
            }
            else if(!acquisitionStatus)
            {
                samplesBuffer = null;
                bufferStateLock.ReleaseMutex();
                Log.AddMessage(MessageType.Error, 1, "Sampling thread threw error, halting acquisition");
                throw new ArgumentException("Sampling thread threw error, halting acquisition");
            }
            else
            {
                samplesBuffer = null;
                bufferStateLock.ReleaseMutex();
            }
        }

        /*
         * Stop acquisition, by disabling ADC acquisition
         * */
        public void Stop()
        {
            if (Sdp.IsSdpS)
            {
                return;
            }
            //Clear all modes to signal the acquisition thread to stop
            acquisitionModeLock.WaitOne();

            isTriggered = false;
            isContinuous = false;
            isSingleShot = false;
            acquisitionModeLock.ReleaseMutex();
            while(true)
            {
                acquisitionModeLock.WaitOne();
                if(isStopped)
                {
                    acquisitionModeLock.ReleaseMutex();
                    return;
                }
                else
                {
                    acquisitionModeLock.ReleaseMutex();
                    Thread.Sleep(100);
                }
            }
        }
    }
}
