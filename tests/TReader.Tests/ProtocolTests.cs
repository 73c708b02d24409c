/*
 * Tests the tester's serial protocol in two groups. The command tests pair a pseudo-terminal
 * standing for COM7 with a device record. A task plays the tester, reading each request and
 * writing an answer, while the URTR call under test blocks on the port. Frame builds correctly
 * sized, CRC-sealed frames for both sides. The wrench packet tests build raw packet bytes by hand
 * and check how URTR.getWrcPkt splits them into fields. They also check the packed time stamp
 * decoding and the 30-second duplicate check.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using dalveLix;
using Xunit;

namespace TReader.Tests
{
    /// <summary>Job 11: command exchange with a pty playing the tester on COM7.</summary>
    public class CommandTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh pseudo-terminal
        /// and device record.
        /// </summary>
        readonly Pty tester = new Pty("COM7");
        RCVREC dev = new RCVREC { portName = "COM7", baud = 115200 };

        public void Dispose()
        {
            // The port is closed before the pseudo-terminal is disposed.
            if (dev.port != null) dev.port.Close();
            tester.Dispose();
        }

        /// <summary>
        /// Appends two bytes for the CRC, writes the total length into byte 1, and lets calcCRC
        /// with true fill those two bytes over everything before them. For example, Frame(0xA5, 0,
        /// 0xF4, 0x12, 0x34) is 7 bytes long, with 7 in byte 1.
        /// </summary>
        static byte[] Frame(params byte[] head)
        {
            var frame = head.Concat(new byte[2]).ToArray();
            frame[1] = (byte)frame.Length;
            URTR.calcCRC(frame, 0, frame.Length - 2, true);
            return frame;
        }

        /// <summary>The tester reads a request of count bytes and answers it.</summary>
        Task<byte[]> Device(int count, Func<byte[], byte[]> answer)
        {
            // Runs on another task so the tester can answer while the command under test waits on
            // the port.
            return Task.Run(() =>
            {
                byte[] request = tester.Read(count);
                tester.Write(answer(request));
                return request;
            });
        }

        [Fact]
        public void RunCmdReturnsTheAnswerWithTheSameCommandAndAValidCrc()
        {
            Task<byte[]> device = Device(6, r => Frame(0xA5, 0, 0xF4, 0x12, 0x34));
            byte[] answer = URTR.runCmd(new byte[] { 0xA5, 6, 0xF4, 0, 0, 0 }, ref dev);
            byte[] request = device.Result;
            // The request reaches the tester with its CRC filled in, and calcCRC with false
            // verifies it.
            Assert.Equal(new byte[] { 0xA5, 6, 0xF4, 0 }, request.Take(4));
            Assert.True(URTR.calcCRC(request, 0, 4, false));
            Assert.Equal(Frame(0xA5, 0, 0xF4, 0x12, 0x34), answer);

            device = Device(6, r => Frame(0xA5, 0, 0xF5, 0x12, 0x34));
            // An answer carrying a different command byte (0xF5 for 0xF4) gives null.
            Assert.Null(URTR.runCmd(new byte[] { 0xA5, 6, 0xF4, 0, 0, 0 }, ref dev));
            // Waiting for the tester task keeps its read from overlapping the next exchange.
            device.Wait();
            // Flipping a bit in the last CRC byte must also make runCmd return null.
            device = Device(6, r => { byte[] a = Frame(0xA5, 0, 0xF4, 0x12, 0x34); a[6] ^= 1; return a; });
            Assert.Null(URTR.runCmd(new byte[] { 0xA5, 6, 0xF4, 0, 0, 0 }, ref dev));
            device.Wait();
        }

        [Fact]
        public void RunCmdExExchangesXxteaFramesKeyedByRotKey()
        {
            dev.rotKey = 0x1234;
            byte[] key = XXTEA.rotKey(dev.rotKey);
            // The tester reads the two-byte head, decrypts the declared remaining length with the
            // key derived from rotKey, and undoes the byte chaining before answering with a frame
            // sealed by encCmd.
            Task<byte[]> device = Task.Run(() =>
            {
                byte[] head = tester.Read(2);
                byte[] request = XXTEA.Decrypt(tester.Read(head[1] - 2), key);
                XXTEA.ranXor(request, false);
                tester.Write(URTR.encCmd(new byte[] { 0, 7, 0xEB, 0x55, 0xAA, 0, 0 }, key, ref dev));
                return head.Concat(request).ToArray();
            });
            byte[] answer = URTR.runCmdEx(new byte[] { 0, 6, 0xEB, 0x01, 0, 0 }, ref dev);
            byte[] sent = device.Result;
            // 0xA8 opens the frame, and 18 leaves 16 encrypted bytes after the head.
            Assert.Equal(new byte[] { 0xA8, 18 }, sent.Take(2));
            Assert.Equal(new byte[] { 6, 0xEB, 0x01 }, sent.Skip(3).Take(3));
            // The CRC covers the three request bytes that follow the first decrypted byte.
            Assert.True(URTR.calcCRC(sent, 3, 3, false));
            Assert.Equal(new byte[] { 7, 0xEB, 0x55, 0xAA }, answer.Skip(1).Take(4));

            // a write that times out leaves the port closed
            tester.StopOutput();
            Assert.Throws<TimeoutException>(() => URTR.runCmdEx(new byte[] { 0, 6, 0xEB, 0x01, 0, 0 }, ref dev));
            Assert.True(tester.HungUp);
        }

        /// <summary>
        /// Reads every waiting byte and hands it over through dev.response, clearing
        /// dev.waitResponse.
        /// </summary>
        void Received(object sender, SerialDataReceivedEventArgs e)
        {
            var port = (SerialPort)sender;
            var got = new byte[port.BytesToRead];
            port.Read(got, 0, got.Length);
            dev.response = got;
            dev.waitResponse = false;
        }

        /// <summary>
        /// listenSerialEX sets ReceivedBytesThreshold, whose setter Mono leaves unimplemented
        /// (NotImplementedException), so here the port is opened with its other settings and the
        /// same handler.
        /// </summary>
        SerialPort Listen()
        {
            try { return URTR.listenSerialEX(ref dev, Received); }
            catch (NotImplementedException) when (Type.GetType("Mono.Runtime") != null) { }
            var port = new SerialPort(dev.portName, dev.baud) { ReadTimeout = 300, WriteTimeout = 300 };
            port.Open();
            // The handler is attached after Open, so any received data is handled the same way as
            // through listenSerialEX.
            port.DataReceived += Received;
            return port;
        }

        [Fact]
        public void RunCmdWaitGetsTheAnswerThatTheListenerReceives()
        {
            dev.port = Listen();
            Assert.True(dev.port.IsOpen);
            Task<byte[]> device = Task.Run(() => { byte[] r = tester.Read(6); tester.Send(dev.port, 0xA5, 4, 0xE5, 0x64); return r; });
            // runCmdWait returns the bytes the listener received.
            Assert.Equal(new byte[] { 0xA5, 4, 0xE5, 0x64 }, URTR.runCmdWait(ref dev, Frame(0xA5, 0, 0xE5, 0), 2000));
            Assert.Equal(Frame(0xA5, 0, 0xE5, 0), device.Result);

            device = Task.Run(() => { byte[] r = tester.Read(6); tester.Send(dev.port, Frame(0xA5, 0, 0xE1, 2)); return r; });
            // The request given with zeroed CRC bytes reaches the tester as the complete
            // Frame(0xA5, 0, 0xE1, 1), since its length byte is already 6.
            Assert.Equal(Frame(0xA5, 0, 0xE1, 2), URTR.runCmdWaitResp(ref dev, new byte[] { 0xA5, 6, 0xE1, 1, 0, 0 }, 2000));
            Assert.Equal(Frame(0xA5, 0, 0xE1, 1), device.Result);
            // The answer is taken out of dev.response, leaving it null.
            Assert.Null(dev.response);

            // When nothing answers within 200 ms, the result is null.
            Assert.Null(URTR.runCmdWait(ref dev, Frame(0xA5, 0, 0xE5, 0), 200));
        }

        [Fact]
        public void XxteaMatchesTheReferenceAndReverses()
        {
            byte[] data = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            byte[] key = Enumerable.Range(0x10, 16).Select(i => (byte)i).ToArray();
            // The clone keeps data as the unaltered reference for the decrypt check.
            byte[] sealed_ = XXTEA.Encrypt((byte[])data.Clone(), key);
            // A fixed ciphertext for this data and key.
            Assert.Equal("31f7218d483d9b7ee9128a133213aa91", string.Concat(sealed_.Select(b => b.ToString("x2"))));
            Assert.Equal(data, XXTEA.Decrypt(sealed_, key));
        }

        [Fact]
        public void RanXorChainsAndUnchainsBytes()
        {
            byte[] buf = { 1, 2, 4, 8 };
            XXTEA.ranXor(buf, true);
            // Each byte is XORed with the result before it: 2^1 = 3, 4^3 = 7 and 8^7 = 15. Passing
            // false walks the chain back.
            Assert.Equal(new byte[] { 1, 3, 7, 15 }, buf);
            XXTEA.ranXor(buf, false);
            Assert.Equal(new byte[] { 1, 2, 4, 8 }, buf);
        }

        [Fact]
        public void CkSumMakesTheFrameSumZeroAndChecksIt()
        {
            byte[] buf = { 0xA5, 5, 0x10, 0x20, 0, 0x99 };
            // Byte 1 gives a frame of 5 bytes. 0xA5 + 5 + 0x10 + 0x20 = 218, so byte 4 becomes 38
            // to bring the sum to 0 mod 256, and byte 5 lies outside the frame.
            Assert.True(URTR.calcCKSum(buf, 0, buf.Length, CMM.CKSUM_SET));
            Assert.Equal(0, (0xA5 + 5 + 0x10 + 0x20 + buf[4]) & 0xFF);
            Assert.True(URTR.calcCKSum(buf, 0, buf.Length, CMM.CKSUM_CHECK));
            buf[2]++;
            // Changing any byte inside the frame breaks the sum.
            Assert.False(URTR.calcCKSum(buf, 0, buf.Length, CMM.CKSUM_CHECK));
            Assert.False(URTR.calcCKSum(buf, 0, 4, CMM.CKSUM_CHECK));  // frame runs past the end
            Assert.False(URTR.calcCKSum(buf, 5, 6, CMM.CKSUM_CHECK));  // no length byte
        }
    }

    /// <summary>Job 12: wrench packets, their time stamps and duplicates.</summary>
    public class WrenchPacketTests
    {
        /// <summary>
        /// Seconds and minutes take 6 bits each, then hour and day 5 bits each, month 4 bits, and
        /// the year counts from 2000.
        /// </summary>
        static readonly uint Time = 30u | 20u << 6 | 10u << 12 | 1u << 17 | 3u << 22 | 26u << 26; // 2026-03-01 10:20:30

        /// <summary>A packet in the WrenchPacketByte layout, placed at offset 2 of the buffer.</summary>
        static byte[] Packet(int length, byte modeUnit, byte fixPoint, ushort mValue, ushort tValue, ushort mValue2, params byte[] tail)
        {
            // The buffer is never shorter than a 24-byte packet, plus the 2 bytes of offset.
            var p = new byte[2 + Math.Max(24, length)];
            // The fields in order are the start byte, length, command 0xE2, status, unit ID, time,
            // sequence number, mode and unit, fixed point, measured value, target value, the two
            // tolerances, a second measured value, and then the tail.
            byte[] fields = new byte[] { 0xA5, (byte)length, 0xE2, 0x40 }
                .Concat(BitConverter.GetBytes((ushort)0x0107)).Concat(BitConverter.GetBytes(Time))
                .Concat(BitConverter.GetBytes((ushort)300)).Concat(new byte[] { modeUnit, fixPoint })
                .Concat(BitConverter.GetBytes(mValue)).Concat(BitConverter.GetBytes(tValue))
                .Concat(new byte[] { 55, 45 }).Concat(BitConverter.GetBytes(mValue2)).Concat(tail).ToArray();
            Array.Copy(fields, 0, p, 2, fields.Length);
            return p;
        }

        [Fact]
        public void TorquePacketBecomesAWrenchRecord()
        {
            // 0x21 splits into unit 1 and mode 2, and 0x32 gives 2 decimals, so 1234 reads as
            // 12.34 and 1500 as 15. The tolerances 55 and 45 read as tenths. The two tail bytes,
            // 0xCD and 0xAB, form the little-endian CRC 0xABCD.
            xWrenchRec r = URTR.getWrcPkt(Packet(24, 0x21, 0x32, 1234, 1500, 0, 0xCD, 0xAB), 2);
            Assert.Equal(0x0107, r.tID);
            Assert.Equal(300, r.seqno);
            Assert.Equal(new DateTime(2026, 3, 1, 10, 20, 30), r.dTime);
            Assert.Equal(1, r.unit);
            Assert.Equal(2, r.mode);
            Assert.Equal(2, r.fp);
            Assert.Equal(12.34f, r.mTorque);
            Assert.Equal(15f, r.tTorque);
            Assert.Equal(5.5f, r.upTol);
            Assert.Equal(4.5f, r.downTol);
            Assert.Equal(0x40, r.status);
            Assert.Equal(0xABCD, r.crc);

            Assert.Equal(1234f, URTR.getWrcPkt(Packet(24, 0x21, 0x06, 1234, 1500, 0), 2).mTorque); // no scaling past 5
        }

        [Fact]
        public void TransducerPacketCarriesAnglesAndTheExtendedTarget()
        {
            // In mode 3 the first two values are angles in tenths of a degree (905 gives 90.5).
            // The torque then comes from the second measured value, 456, which gives 45.6, and a
            // 24-byte packet has no target torque.
            xWrenchRec r = URTR.getWrcPkt(Packet(24, 0x30, 1, 905, 900, 456), 2);
            Assert.Equal(3, r.mode);
            Assert.Equal(90.5f, r.mAngle);
            Assert.Equal(90f, r.tAngle);
            Assert.Equal(45.6f, r.mTorque);
            Assert.Equal(0f, r.tTorque);

            // In a 28-byte packet, tail byte 1 takes the target 0x012C = 300, which gives 30.0,
            // and the CRC moves to the last two bytes. With 0 in that byte the target stays 0.
            r = URTR.getWrcPkt(Packet(28, 0x30, 1, 905, 900, 456, 1, 0, 0x2C, 0x01, 0x34, 0x12), 2);
            Assert.Equal(30f, r.tTorque);
            Assert.Equal(0x1234, r.crc);
            Assert.Equal(0f, URTR.getWrcPkt(Packet(28, 0x30, 1, 905, 900, 456, 0, 0, 0x2C, 0x01, 0x34, 0x12), 2).tTorque);
        }

        [Fact]
        public void ShortOrMissingBuffersGiveNoRecord()
        {
            Assert.Null(URTR.getWrcPkt(null, 0));
            Assert.Null(URTR.getWrcPkt(new byte[23], 0));
            // Offset 3 points one byte past where the packet starts.
            Assert.Null(URTR.getWrcPkt(Packet(24, 0x21, 2, 1, 1, 0), 3));
            Assert.Null(URTR.getWrcPkt(Packet(40, 0x21, 2, 1, 1, 0).Take(30).ToArray(), 2)); // length past the data
            Assert.Null(URTR.getWrcPkt(Packet(20, 0x21, 2, 1, 1, 0), 2)); // too short for a wrench packet
            byte[] other = Packet(24, 0x21, 2, 1, 1, 0);
            other[4] = 0xE3;
            Assert.Null(URTR.getWrcPkt(other, 2)); // another command
        }

        [Fact]
        public void DateTimeFromLongFallsBackToNowOnAnInvalidField()
        {
            Assert.Equal(new DateTime(2026, 3, 1, 10, 20, 30), URTR.dateTimeFromLong(Time));
            DateTime now = DateTime.Now;
            // Month 13 does not fit a date, so the result is the current time cut to whole
            // seconds.
            DateTime bad = URTR.dateTimeFromLong((Time & ~(0xFu << 22)) | 13u << 22);
            Assert.InRange(bad, now.AddSeconds(-2), now.AddSeconds(2));
            Assert.Equal(0, bad.Millisecond);
        }

        [Fact]
        public void DuplicatedIsTheSameUnitAndSeqnoWithin30Seconds()
        {
            Assert.False(URTR.duplicated(new xWrenchRec { tID = 501, seqno = 9 }));
            // The key is the unit ID shifted left by 16 bits, joined with the sequence number, so
            // only the same pair counts as seen.
            Assert.True(URTR.duplicated(new xWrenchRec { tID = 501, seqno = 9 }));
            Assert.False(URTR.duplicated(new xWrenchRec { tID = 502, seqno = 9 }));
            Assert.False(URTR.duplicated(new xWrenchRec { tID = 501, seqno = 10 }));
            // recKey holds the second at which a key expires, 30 seconds after it was seen, so now
            // − 1 has already expired.
            URTR.recKey[(501u << 16) | 9u] = (uint)(DateTime.Now.Ticks / 10000000) - 1;
            Assert.False(URTR.duplicated(new xWrenchRec { tID = 501, seqno = 9 }));

            // past 300 keys only expired ones are dropped: one seen a second ago stays
            URTR.recKey[(501u << 16) | 9u] = (uint)(DateTime.Now.Ticks / 10000000) + 29;
            // 301 new keys push the table past 300 entries, but the key that expires in 29 seconds
            // must survive the pruning.
            for (int n = 0; n <= 300; n++) URTR.duplicated(new xWrenchRec { tID = 700, seqno = n });
            Assert.True(URTR.duplicated(new xWrenchRec { tID = 501, seqno = 9 }));
        }
    }
}
