/*
 * Drives the upload window against a pseudo-terminal that plays a tester on COM7. Each test writes
 * the device file that decides which COM ports are listed, then opens the window and reads its
 * record for the port from rcvDic. Answer reads the 6-byte discovery frame the window sends and
 * replies with an ACK built by Ack. The tests then check the record's state, the group box
 * caption, the grid and the history database. Dispose closes the window and the pty and empties
 * the device file, so the next test starts with no ports.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using dalveLix;
using WindowsFormsApplication1;
using Xunit;

namespace TReader.Tests
{
    /// <summary>Jobs 2, 3, 4 and 9: the window with a pty playing the tester on COM7.</summary>
    public class SerialTests : IDisposable
    {
        /// <summary>
        /// A device-file line: port name, hardware id, then a description that ends with the port
        /// name in brackets.
        /// </summary>
        const string Cp210x = @"COM7 USB\VID_10C4&PID_EA60\0001 CP210x USB to UART Bridge (COM7)";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own pty linked as COM7.
        /// </summary>
        readonly Pty tester = new Pty("COM7");
        fUpload f;

        public void Dispose()
        {
            // The window must be closed on its own thread, before the pty goes, so that its port
            // is closed first.
            if (f != null) Ui.Run(() => f.Close());
            tester.Dispose();
            Ui.Devices();
        }

        /// <summary>
        /// Only COM7 is listed, so rcvDic holds just the tester's record.
        /// </summary>
        RCVREC StartWithTester()
        {
            Ui.Devices(Cp210x);
            f = Ui.Start();
            return f.rcvDic["COM7"];
        }

        string Header() { return Ui.Run(() => Ui.Field<GroupBox>(f, "gbUpload").Text); }

        /// <summary>An ACK to discovery: id 0x1234, type, model, the MCU code, then the CRC.</summary>
        static byte[] Ack(int mcu)
        {
            // The MCU code goes low byte first into bytes 11 and 12, so Ack(515) puts 3 there,
            // then 2.
            var ack = new byte[] { 0xA5, 15, 0xF0, 0, 0, 0x34, 0x12, 1, 0, 2, 0, (byte)mcu, (byte)(mcu >> 8), 0, 0 };
            URTR.calcCRC(ack, 0, 13, true);
            return ack;
        }

        /// <summary>Waits for the discovery frame, answers it, and returns the port.</summary>
        SerialPort Answer(RCVREC dev, byte[] ack)
        {
            // The discovery frame is 4 bytes and a 2-byte CRC, which is checked over the first 4.
            byte[] frame = tester.Read(6);
            Assert.Equal(new byte[] { 0xA5, 6, 0xF0, 0 }, frame.Take(4));
            Assert.True(URTR.calcCRC(frame, 0, 4, false));
            // Send also raises DataReceived, which Mono does not do by itself.
            tester.Send(dev.port, ack);
            return dev.port;
        }

        [Fact]
        public void DiscoveryAckWithTesterMcuMarksPortDiscovered()
        {
            RCVREC dev = StartWithTester();
            Answer(dev, Ack(2));
            byte[] badCrc = Ack(1);
            // Flipping the last byte breaks the CRC, so this ACK must be ignored.
            badCrc[14] ^= 0xFF;
            Answer(dev, badCrc);
            // Neither the MCU 2 ACK nor the broken ACK marks the port discovered.
            Assert.Equal(DSTA.UNKNOW, dev.state);
            Assert.Equal("No Device", Header());

            // The ACK with a reading right behind it, both handled while the window's thread is busy.
            Ui.Run(() =>
            {
                // The window's thread is held here until bQueue drains, plus 200 ms, so both
                // frames are handled off that thread.
                Answer(dev, Ack(1).Concat(Encoding.ASCII.GetBytes("4.75 N.m OK\r\n")).ToArray());
                for (int i = 0; i < 100 && f.bQueue.Count > 0; i++) Thread.Sleep(20);
                Thread.Sleep(200);
            });
            Assert.Equal(DSTA.DISCOVERED, dev.state);
            Assert.Equal(0x1234, dev.id);
            Assert.True(Ui.Until(() => Header() == "Tester Connected"));
        }

        [Fact]
        public void ReadingLinesBecomeHistoryRowsAndGridRows()
        {
            RCVREC dev = StartWithTester();
            SerialPort port = Answer(dev, Ack(515));
            Ui.Run(() => Ui.Field<TextBox>(f, "tbTag").Text = "bolt-7");
            // The "30.2" at the end has no line end, so it waits for the next send to complete
            // "30.25 lbf.ft HI".
            tester.Send(port, Encoding.ASCII.GetBytes("12.5 N.m OK\r\nno value here\r\n-3.25 lbf.in LO\r\n30.2"));
            tester.Send(port, Encoding.ASCII.GetBytes("5 lbf.ft HI\r\n"));

            DataGridView grid = Ui.Field<DataGridView>(f, "dgvUpload");
            Assert.True(Ui.Until(() => grid.RowCount == 3));
            List<object[]> rows = Ui.Rows(CMM.histDB, "SELECT rid, tag, unit, torque2, result FROM torx WHERE tag = 'bolt-7' ORDER BY rid");
            Assert.Equal(3, rows.Count); // the line with no number stores nothing
            Assert.Equal(new object[] { "bolt-7", 0L, 12.5, 2 }, rows[0].Skip(1));
            Assert.Equal(new object[] { "bolt-7", 1L, -3.25, 1 }, rows[1].Skip(1));
            // Unit codes 0, 1, 2 match N.m, lbf.in and lbf.ft, and results OK, LO and HI store as
            // 2, 1 and 3.
            Assert.Equal(new object[] { "bolt-7", 2L, 30.25, 3 }, rows[2].Skip(1)); // a line split over two reads
            Ui.Run(() =>
            {
                Assert.Equal(rows[0][0].ToString(), grid[0, 0].Value);
                Assert.Equal(rows[1][0].ToString(), grid[0, 1].Value);
                Assert.Equal("OK", grid[5, 0].Value);
                // Column 0 shows the rid and column 5 the result, and unit 1 is shown as "in.lb".
                Assert.Equal("in.lb", grid[4, 1].Value);
            });

            // A burst longer than the receive buffer stores each line once.
            Ui.Run(() => Ui.Field<TextBox>(f, "tbTag").Text = "burst");
            tester.Send(port, Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(1, 300).Select(n => n + " N.m OK\r\n"))));
            // 303 rows are the 3 earlier readings and the 300 new ones.
            Assert.True(Ui.Until(() => grid.RowCount == 303));
            Assert.Equal(Enumerable.Range(1, 300).Select(n => (object)(double)n),
                Ui.Rows(CMM.histDB, "SELECT torque2 FROM torx WHERE tag = 'burst' ORDER BY rid").Select(r => r[0]));
        }

        [Fact]
        public void SilentDeviceIsLostAndHeaderShowsNoDevice()
        {
            RCVREC dev = StartWithTester();
            Answer(dev, Ack(1));
            Assert.True(Ui.Until(() => Header() == "Tester Connected"));
            // Ticks count 10,000,000 a second, so the last contact is set 46 s in the past.
            dev.timeout = DateTime.Now.Ticks - 46 * 10000000L;
            Assert.True(Ui.Until(() => dev.state == DSTA.UNKNOW && Header() == "No Device"));
        }

        [Fact]
        public void PluggedPortIsAddedAndRemovedPortDropped()
        {
            // An empty device file lists no ports, so the window starts with none.
            Ui.Devices();
            f = Ui.Start();
            Assert.Empty(f.rcvDic);
            string stm = @"COM8 USB\VID_0483&PID_5740\0002 STM Virtual COM Port (COM8)";
            // Only the STM port (COM8) is taken; the CH340 port (COM9) is never added.
            Ui.Devices(stm, @"COM9 USB\VID_1A86&PID_7523\0003 USB-SERIAL CH340 (COM9)");
            Assert.True(Ui.Until(() => f.rcvDic.ContainsKey("COM8")));
            RCVREC dev = f.rcvDic["COM8"];
            Assert.Equal(DSTA.UNKNOW, dev.state);
            Assert.False(f.rcvDic.ContainsKey("COM9"));

            Ui.Devices(@"COM9 USB\VID_1A86&PID_7523\0003 USB-SERIAL CH340 (COM9)");
            // When COM8 leaves the list, its record is marked REMOVED and dropped from rcvDic.
            Assert.True(Ui.Until(() => dev.state == DSTA.REMOVED && !f.rcvDic.ContainsKey("COM8")));
        }

        [Fact]
        public void MonitoredPortsAreTheSupportedComDevices()
        {
            Ui.Devices(Cp210x,
                @"COM8 USB\VID_0483&PID_5740\0002 STM Virtual COM Port (COM8)",
                @"COM9 USB\VID_067B&PID_23D3\0003 Prolific USB-to-Serial (COM9)",
                @"COM10 USB\VID_10C4&PID_EA60\0004 CP210x USB to UART Bridge",
                @"COM11 USB\VID_1A86&PID_7523\0005 USB-SERIAL CH340 (COM11)");
            Dictionary<string, RCVREC> ports;
            COMMS.loadMonitoredPorts(255u, out ports);
            // COM9 and COM11 are dropped for their adapters, and COM10 is dropped although it is a
            // CP210x, since its description lacks "(COM10)".
            Assert.Equal(new[] { "COM7", "COM8" }, ports.Keys);
            Assert.All(ports.Values, p => Assert.True(p.state == DSTA.UNKNOW && p.port == null && p.baud == 115200));
        }

        [Fact]
        public void ClosingEndsTheLoopsAndClosesThePorts()
        {
            RCVREC dev = StartWithTester();
            SerialPort port = Answer(dev, Ack(1));
            Ui.Run(() => f.Close());
            fUpload closed = f;
            f = null;
            // The port is already closed when Close returns, but the loops and the queue may take
            // longer to finish.
            Assert.False(port.IsOpen);
            Assert.True(Ui.Until(() => dev.port == null && closed.bQueue.Count == 0));
            Assert.False(closed.keepRunning);
        }
    }
}
