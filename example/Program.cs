// What a calling application does: connect, play a tone, acquire it and measure it.
using System;
using System.Threading;
using Admx1001;
using Measurement;

var admx = new Admx();
// Connects first; the version fields printed next are read after Init has run.
admx.Sdp.Init();
Console.WriteLine($"Firmware {admx.Sdp.FirmwareVersion}, module 0x{admx.Sdp.ModuleID:X}, PCB {admx.Sdp.PCBVersion}, Verilog {admx.Sdp.VerilogVersion}");

admx.SingleTone.Frequency = 1000;
admx.SingleTone.Magnitude = 1;
admx.SingleTone.Enable();

admx.acquisition.Start();
double[] samples;
// ReadSamples gives null until a buffer is ready, so this loop checks every 100 ms. It has no
// timeout and keeps waiting if no buffer ever arrives.
do
{
    Thread.Sleep(100);
    admx.acquisition.ReadSamples(out samples);
} while (samples == null);

var spectrum = new Spectrum
{
    SampleData = samples,
    SamplingRate = (int)admx.acquisition.SamplingDataRate,
    GainMode = admx.acquisition.GainMode,
    AmplitudeUnit = MagUnit.VRMS,
};
spectrum.ProcessSamples(false);
Console.WriteLine($"Fundamental {spectrum.FundamentalFrequency} Hz, amplitude {spectrum.Amplitude:F4} VRMS, SNR {spectrum.SNR:F1} dB, THD {spectrum.THD:F1} dB");

admx.SingleTone.Disable();
admx.Sdp.Disconnect();
