/*
 * Runs a background thread that polls the board's status and control registers over Admx1001Spi
 * every two seconds and logs a BoardStatus message when the observed state changes. Callers switch
 * polling on and off with StartStatusReader and StopStatusReader. These share two flags with the
 * thread under a mutex: BoardReadEnabled asks the thread to poll, and BoardReadDisabled is the
 * thread's acknowledgement that it has stopped. StopStatusReader blocks until that acknowledgement
 * arrives.
 */
using sdpApi1.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Admx1001
{
    /// <summary>
    /// Class containing APIs update Admx1001 board status
    /// </summary>
    public class BoardStatusMessage
    {
        /// <summary>
        /// BoardReadEnabled is written by callers and read by the thread; BoardReadDisabled is
        /// written by the thread (and the constructor) and read by StopStatusReader. Both are
        /// accessed only while StatusReadLock is held.
        /// </summary>
        private bool BoardReadEnabled;
        private bool BoardReadDisabled;

        /// <summary>
        /// Both are static, so every instance shares one mutex, created by the first constructor
        /// through ??=. StatusReader is replaced with a new thread each time an instance is
        /// constructed.
        /// </summary>
        static System.Threading.Thread StatusReader;
        static System.Threading.Mutex StatusReadLock;
        public BoardStatusMessage()
        {
            StatusReader = new System.Threading.Thread(new ThreadStart(ReadBoardStatus));
            // As a background thread, the endless polling loop does not keep the process alive at
            // exit.
            StatusReader.IsBackground = true;
            StatusReadLock = StatusReadLock ?? new System.Threading.Mutex();
            BoardReadEnabled = false;
            // Starting with BoardReadDisabled true means StopStatusReader returns at once if the
            // thread has never seen polling enabled.
            BoardReadDisabled = true;
            StatusReader.Start();
        }

        /// <summary>
        /// Run this method in a background task to read board status as information messages
        /// </summary>
        public void ReadBoardStatus()
        {
            uint record = 0;
            uint genControlReg = 0;
            var taskType = TaskType.None;
            var previousTask = TaskType.None;
            bool newMessage;
            MessageType fpgaStatus = MessageType.BoardStatus;
            // status records the last state that was logged. Each error branch logs only when
            // status changes, so a persistent failure produces one message rather than one every
            // two seconds.
            BoardStatusType status = BoardStatusType.None;
            Dictionary<TaskType, string> taskName = new Dictionary<TaskType, string>
            {
                {TaskType.Idle,"Idle State" },
                {TaskType.LoadProfile,"Load Profile" },
                {TaskType.SaveProfile,"Save Profile" },
                {TaskType.GenerateSignal,"Generate tone signal" },
                {TaskType.CalibrateSignal,"Calibrate Signal" },
                {TaskType.RunAwg,"Generate arbitrary signal" }
            };
            while (true)
            {
                System.Threading.Thread.Sleep(2000);
                StatusReadLock.WaitOne();
                // The flag is copied under the lock so the SPI work below runs without holding the
                // mutex. Clearing BoardReadDisabled tells StopStatusReader that a poll is in
                // progress.
                bool continueReading = BoardReadEnabled;
                if (BoardReadEnabled)
                {
                    BoardReadDisabled = false;
                }
                StatusReadLock.ReleaseMutex();
                newMessage = true;
                if (continueReading)
                {
                    try
                    {
                        // On a failed status read the loop skips this poll, and BoardReadDisabled
                        // stays false until a later pass sees polling disabled.
                        if(!Admx1001Spi.SpiRead((uint)FmcRegisterAddress.Status, out record))
                        {
                            if (status != BoardStatusType.RegisterReadFail)
                            {
                                status = BoardStatusType.RegisterReadFail;
                                Log.AddMessage(fpgaStatus,0, "SPI Register Read failed");
                            }
                            continue;
                        }
                        Admx1001Spi.SpiRead((uint)FmcRegisterAddress.Control, out genControlReg);
                        previousTask = taskType;
                        // The task code sits in bits 8–15 of the control register. For example, a
                        // value of 0x0301 gives (0x0300) >> 8 = 3.
                        taskType = (TaskType)((genControlReg & 0xFF00) >> 8);
                    }
                    catch (Exception)
                    {
                        if (status != BoardStatusType.FpgaNull)
                        {
                            status = BoardStatusType.FpgaNull;
                            Log.AddMessage(fpgaStatus,0, "FPGA connection uninitialised");
                        }
                        continue;
                    }

                    try
                    {
                        // The status word is decoded in priority order. Bit 0x02 set means a
                        // signal is being generated. Otherwise, bit 0x04 clear means a task is
                        // ongoing. Otherwise the task has ended, and bit 0x08 picks success or
                        // failure.
                        if ((record & 0x00000002) == 0x00000002)
                        {
                            // A message is suppressed only when both the task code and the logged
                            // state are unchanged since the previous poll.
                            if ((previousTask == taskType) && (status == BoardStatusType.SignalGenerating))
                            {
                                newMessage = false;
                            }
                            else if (taskType == TaskType.GenerateSignal)
                            {
                                Admx1001Spi.SpiRead((uint)FmcRegisterAddress.RequestedSignalType, out uint signalType);
                                // Only signal-type codes 0x00, 0x01 and 0x05 produce a message;
                                // any other code logs nothing, but the state still becomes
                                // SignalGenerating.
                                switch (signalType)
                                {
                                    case 0x00:
                                        if (newMessage)
                                        {
                                            Log.AddMessage(fpgaStatus,0, "Generating SingleTone Waveform");
                                        }
                                        break;
                                    case 0x01:
                                        if (newMessage)
                                        {
                                            Log.AddMessage(fpgaStatus,0, "Generating DC Waveform");
                                        }
                                        break;
                                    case 0x05:
                                        if (newMessage)
                                        {
                                            Log.AddMessage(fpgaStatus,0, "Generating DualTone Waveform");
                                        }
                                        break;
                                }
                            }
                            else if(taskType == TaskType.RunAwg)
                            {
                                if (newMessage)
                                {
                                    Log.AddMessage(fpgaStatus,0, "AWG signal generating");
                                }
                            }
                            status = BoardStatusType.SignalGenerating;
                        }
                        else if ((record & 0x00000004) != 0x00000004)
                        {
                            if ((previousTask == taskType) && (status == BoardStatusType.TaskOngoing))
                            {
                                newMessage = false;
                            }
                            else if (taskType == TaskType.GenerateSignal)
                            {
                                Admx1001Spi.SpiRead((uint)FmcRegisterAddress.RequestedSignalType, out uint signalType);
                                switch (signalType)
                                {
                                    case 0x00:
                                        if (newMessage)
                                        {
                                            Log.AddMessage(fpgaStatus,0, "SingleTone Waveform Generation ongoing");
                                        }
                                        break;
                                    case 0x01:
                                        if (newMessage)
                                        {
                                            Log.AddMessage(fpgaStatus,0, "DC Waveform Generation ongoing");
                                        }
                                        break;
                                    case 0x05:
                                        if (newMessage)
                                        {
                                            Log.AddMessage(fpgaStatus,0, "DualTone Waveform Generation ongoing");
                                        }
                                        break;
                                }
                            }
                            else if (newMessage)
                            {
                                // taskName throws KeyNotFoundException for a task code it does not
                                // list. The catch below logs that exception's message and sets
                                // status to FpgaNull.
                                Log.AddMessage(fpgaStatus, 0, taskName[taskType] + " ongoing");
                            }
                            status = BoardStatusType.TaskOngoing;
                        }
                        else
                        {

                            if ((previousTask == taskType) && (status == BoardStatusType.NoOutput))
                            {
                                newMessage = false;
                            }
                            else if ((record & 0x00000002) == 0x00000002)
                            {
                                if(newMessage)
                                {
                                    Log.AddMessage(fpgaStatus, 0, "Status read corrupted");
                                }
                            }
                            else if ((record & 0x00000008) != 0x00000008)
                            {
                                if (newMessage)
                                {
                                    Log.AddMessage(fpgaStatus,0, taskName[taskType] + " failure");
                                }
                            }
                            else if (newMessage)
                            {
                                Log.AddMessage(fpgaStatus,0, taskName[taskType] + " finished successfully");
                            }
                            status = BoardStatusType.NoOutput;
                        }
                    }
                    catch (Exception e)
                    {
                        if (status != BoardStatusType.FpgaNull)
                        {
                            status = BoardStatusType.FpgaNull;
                            Log.AddMessage(fpgaStatus,0, e.Message);
                        }
                        continue;
                    }
                }
                else
                {
                    //stop
                    StatusReadLock.WaitOne();
                    // The acknowledgement is written only on a pass that finds polling disabled.
                    // The thread then keeps looping every two seconds without touching the board.
                    BoardReadDisabled = true;
                    StatusReadLock.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Open this method if the quiet mode is set to False from Sdp.CommonMode structure
        /// This method enables the background reading of board status
        /// </summary>
        public void StartStatusReader()
        {
            // Polling begins on the thread's next wake-up, up to about two seconds later.
            StatusReadLock.WaitOne();
            BoardReadEnabled = true;
            StatusReadLock.ReleaseMutex();
        }

        /// <summary>
        /// Run this method before updating Admx1001 board
        /// by setting the boolean BoardReadEnabled to false
        /// </summary>
        public void StopStatusReader()
        {
            // After clearing the request, this waits in 100 ms steps for the thread to
            // acknowledge. That can take up to one two-second sleep plus any register reads
            // already in progress.
            StatusReadLock.WaitOne();
            BoardReadEnabled = false;
            StatusReadLock.ReleaseMutex();
            while(true)
            {
                StatusReadLock.WaitOne();
                var stopReading = BoardReadDisabled;
                StatusReadLock.ReleaseMutex();
                if (stopReading)
                {
                    break;
                }
                System.Threading.Thread.Sleep(100);
            }
        }
    }
}
