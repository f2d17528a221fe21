using System;
using System.Collections.Generic;
using Admx1001;
using Xunit;

namespace Admx1001.Tests
{
    public class ConnectionTests
    {
        [Theory]
        [InlineData(null, false)]
        [InlineData("60657100000000BC", true)]
        public void Connects_reads_the_versions_and_registers_and_disconnects(string boardId, bool isSdpS)
        {
            Environment.SetEnvironmentVariable("ADMX1001_SDP_BOARD", boardId);
            var admx = new Admx();
            var events = new List<bool>();
            admx.Sdp.DeviceConnected += (sender, e) => events.Add(e.isConnected);
            Log.ClearMessages();
            try
            {
                admx.Sdp.Init();

                Assert.Equal(isSdpS, Sdp.IsSdpS);
                // Init must raise exactly one event, with isConnected true.
                Assert.Equal(new[] { true }, events);
                Assert.Contains("Board connection successful", Board.Messages(MessageType.Status));
                // The four values are compared as one tuple so a failure shows all of them
                // together.
                Assert.Equal((3u, 2u, 1u, 0x1001u),
                    (admx.Sdp.VerilogVersion, admx.Sdp.FirmwareVersion, admx.Sdp.PCBVersion, admx.Sdp.ModuleID));
                Assert.True(admx.Sdp.FmcSpiWrite(0x2A8, 0x12345678));
                admx.Sdp.FmcSpiRead(0x2A8, out uint value);
                Assert.Equal(0x12345678u, value);
            }
            finally
            {
                admx.Sdp.Disconnect();
                Environment.SetEnvironmentVariable("ADMX1001_SDP_BOARD", null);
            }
            // Disconnect adds a second event, with isConnected false.
            Assert.Equal(new[] { true, false }, events);
            Assert.Contains("Board disconnection successful", Board.Messages(MessageType.Status));
        }

        [Fact]
        public void Connecting_with_no_board_attached_fails()
        {
            Environment.SetEnvironmentVariable("ADMX1001_SDP_BOARD", "none");
            var admx = new Admx();
            var events = new List<bool>();
            admx.Sdp.DeviceConnected += (sender, e) => events.Add(e.isConnected);
            try
            {
                // Init reports the failure as an ArgumentException whose text names the expected
                // board ID. It raises one event with isConnected false and no connected event.
                var e = Assert.Throws<ArgumentException>(() => admx.Sdp.Init());
                Assert.StartsWith("Connection to SDP failed, ", e.Message);
                Assert.Contains("EV-ADMX1001-1FMCZ", e.Message);
                Assert.Equal(new[] { false }, events);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ADMX1001_SDP_BOARD", null);
            }
        }
    }

    /// <summary>
    /// Drives the static Log directly; no board is connected.
    /// </summary>
    public class LogTests
    {
        [Fact]
        public void Keeps_the_newest_200_messages_of_each_type_in_its_own_queue()
        {
            Log.ClearMessages();
            // 201 messages into a queue holding 200 drop the oldest, so index 0 is command 1 and
            // the last entry is command 200.
            for (int i = 0; i < 201; i++)
            {
                Log.AddMessage(MessageType.AcquisitionCommand, 1, "command " + i);
            }
            // A message of another type goes into its own queue and keeps its level, 2, as Item1.
            Log.AddMessage(MessageType.SourceCommand, 2, "source");

            var commands = Log.GetMessageArray(MessageType.AcquisitionCommand);
            Assert.Equal(200, commands.Length);
            Assert.Equal("command 1", Log.GetMessage(MessageType.AcquisitionCommand, 0).Item3);
            Assert.Equal("command 200", commands[199].Item3);
            var source = Log.GetMessage(MessageType.SourceCommand, 0);
            Assert.Equal((2u, "source"), (source.Item1, source.Item3));

            Log.ClearMessages();
            Assert.Empty(Log.GetMessageArray(MessageType.AcquisitionCommand));
        }

        [Fact]
        public void Raises_status_and_error_texts_and_keeps_empty_ones_out_of_the_queues()
        {
            Log.ClearMessages();
            var raised = new List<string>();
            // The handler is kept in a variable so finally can unsubscribe it; the event is static
            // and would otherwise keep collecting texts in later tests.
            EventHandler<StatusMessage.StatusEventArgs> handler = (sender, e) => raised.Add(e.statusMsg);
            StatusMessage.StatusMessageNotified += handler;
            try
            {
                Log.AddMessage(MessageType.Status, 1, "status");
                Log.AddMessage(MessageType.Error, 1, "error");
                // An empty Error text is still raised to StatusMessageNotified but is not queued.
                // A BoardStatus text is queued but not raised.
                Log.AddMessage(MessageType.Error, 1, "");
                Log.AddMessage(MessageType.BoardStatus, 1, "board");
            }
            finally
            {
                StatusMessage.StatusMessageNotified -= handler;
            }
            Assert.Equal(new[] { "status", "error", "" }, raised);
            Assert.Equal(new[] { "error" }, Board.Messages(MessageType.Error));
            Assert.Equal(new[] { "board" }, Board.Messages(MessageType.BoardStatus));
        }
    }
}
