using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Admx1001;
using Xunit;

// The board stand-in, Sdp.IsSdpS and Log are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Admx1001.Tests
{
    /// <summary>One Admx connected to the SDP-H1 stand-in for a test class.</summary>
    public sealed class ConnectedBoard : IDisposable
    {
        public Admx Admx { get; }

        public ConnectedBoard()
        {
            Environment.SetEnvironmentVariable("ADMX1001_SDP_BOARD", null);
            Admx = new Admx();
            Admx.Sdp.Init();
        }

        public void Dispose()
        {
            Admx.Sdp.Disconnect();
        }
    }

    static class Board
    {
        public static List<string> Messages(MessageType type)
        {
            return Log.GetMessageArray(type).Select(m => m.Item3).ToList();
        }

        /// <summary>The values written to a board register, in order, as the SourceCommand log holds them.</summary>
        public static List<string> Writes(uint address)
        {
            string suffix = " to register address " + address.ToString("X");
            return Messages(MessageType.SourceCommand).Where(m => m.StartsWith("Write ") && m.EndsWith(suffix))
                .Select(m => m.Substring(6, m.Length - 6 - suffix.Length)).ToList();
        }

        public static string TempFile(IEnumerable<string> lines)
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            return path;
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            for (int i = 0; i < seconds * 10; i++)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }
    }
}
