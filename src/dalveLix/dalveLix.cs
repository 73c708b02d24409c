/*
 * Builds, sends and reads back command packets on serial ports, and decodes measurement upload
 * packets into xWrenchRec objects. A plain packet carries its total length in byte 1 and ends with
 * a two-byte CRC from calcCRC. runCmdEx instead seals the packet with encCmd: it pads to 16 bytes,
 * prefix-XORs with ranXor, encrypts with XXTEA under a key from rotKey, and adds a two-byte
 * header, then reverses those steps on the reply. runCmdWait and runCmdWaitResp write to a port
 * that listenSerial has already opened and poll the shared devInfo.response and
 * devInfo.waitResponse fields for the answer. getWrcPkt maps the raw bytes onto a packed 24-byte
 * layout, and duplicated drops repeated records by unit and sequence number.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO.Ports;

namespace dalveLix
{
    /// <summary>
    /// XXTEA block cipher over whole arrays of 32-bit words, with little-endian byte packing
    /// helpers and the key rotation and XOR chaining used by encCmd and runCmdEx.
    /// </summary>
    public class XXTEA
    {
        /// <summary>
        /// Base 128-bit key; only rotKey reads it, and always through a copy, so the stored bytes
        /// never change.
        /// </summary>
        static byte[] iKey = new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                         0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        /// <summary>
        /// Packs bytes little-endian into words with no length word, so a 10-byte input comes back
        /// as 12 bytes (3 words) with the tail padded. An empty array is returned as the same
        /// instance.
        /// </summary>
        public static byte[] Encrypt(byte[] Data, byte[] Key)
        {
            if (Data.Length == 0)
            {
                return Data;
            }
            return ToByteArray(Encrypt(ToUInt32Array(Data, false), ToUInt32Array(Key, false)), false);
        }
        /// <summary>
        /// Mirror of the byte Encrypt; it restores the original bytes only when the input length is
        /// a multiple of 4, as the 16-byte padding in encCmd ensures.
        /// </summary>
        public static byte[] Decrypt(byte[] Data, byte[] Key)
        {
            if (Data.Length == 0)
            {
                return Data;
            }
            return ToByteArray(Decrypt(ToUInt32Array(Data, false), ToUInt32Array(Key, false)), false);
        }

        /// <summary>
        /// Encrypts v in place and returns the same array. Fewer than two words are left unchanged.
        /// A key shorter than four words is zero-padded, and only words 0 to 3 are ever indexed.
        /// </summary>
        public static UInt32[] Encrypt(UInt32[] v, UInt32[] k)
        {
            int n = (v.Length - 1);
            if (n < 1)
                return v;

            UInt32 z, y, d, q, sum;
            int l, rounds;

            if (k.Length < 4)
            {
                UInt32[] Key = new UInt32[4];

                k.CopyTo(Key, 0);
                k = Key;
            }
            z = v[n];
            y = v[0];
            d = 0x9E3779B9;
            sum = 0;
            // Fewer words get more passes: a 32-byte buffer is 8 words, so n = 7 and rounds = 6 +
            // 52/8 = 12.
            rounds = 6 + 52 / (n + 1);

            while (rounds-- > 0)
            {
                sum += d;
                // Two bits of the running sum choose the key word order for this pass; (l & 3) ^ q
                // below always lands in 0..3.
                q = (sum >> 2) & 3;
                for (l = 0; l < n; l++)
                {
                    y = v[l + 1];
                    // Each word is mixed with its already-updated left neighbour z and its
                    // original right neighbour y, so one change spreads through the whole block
                    // over the rounds.
                    v[l] += (((z >> 5) ^ (y << 2)) + ((y >> 3) ^ (z << 4))) ^ ((sum ^ y) + (k[(l & 3) ^ q] ^ z));
                    z = v[l];
                }
                y = v[0];
                // The last word wraps around and uses v[0] as its right neighbour, with l now
                // equal to n for the key index.
                v[n] += ((((z >> 5) ^ (y << 2)) + ((y >> 3) ^ (z << 4))) ^ ((sum ^ y) + (k[(l & 3) ^ q] ^ z)));
                z = v[n];

            }
            return v;
        }
        /// <summary>
        /// Exact inverse of the word Encrypt: it starts from the final sum (rounds times the delta,
        /// wrapping in 32 bits) and undoes the words from the last to the first, subtracting the
        /// same mix terms.
        /// </summary>
        public static UInt32[] Decrypt(UInt32[] v, UInt32[] k)
        {
            int n = (v.Length - 1);
            if (n < 1)
                return v;

            UInt32 z, y, d, q, sum;
            int l, rounds;

            if (k.Length < 4)
            {
                UInt32[] Key = new UInt32[4];

                k.CopyTo(Key, 0);
                k = Key;
            }
            z = v[n];
            y = v[0];
            d = 0x9E3779B9;
            rounds = 6 + 52 / (n + 1);
            sum = (UInt32)(rounds * d);
            do
            {
                q = (sum >> 2) & 3;
                // Walks down from word n so that each step's z is the left neighbour, which has
                // not yet been decrypted in this pass, just as it stood when Encrypt used it.
                for (l = n; l > 0; l--)
                {
                    z = v[l - 1];
                    v[l] -= ((((z >> 5) ^ (y << 2)) + ((y >> 3) ^ (z << 4))) ^ ((sum ^ y) + (k[(l & 3) ^ q] ^ z)));
                    y = v[l];
                }
                z = v[n];
                v[0] -= ((((z >> 5) ^ (y << 2)) + ((y >> 3) ^ (z << 4))) ^ ((sum ^ y) + (k[(l & 3) ^ q] ^ z)));
                y = v[0];
                sum -= d;

            } while (--rounds > 0);
            return v;
        }
        /// <summary>
        /// Byte i goes into word i/4 at bit 8*(i%4). For example, 5 bytes give 2 words and bytes 5
        /// to 7 stay zero. With IncludeLength an extra trailing word holds the byte count.
        /// </summary>
        static UInt32[] ToUInt32Array(Byte[] Data, Boolean IncludeLength)
        {
            int Length = (Data.Length & 3) == 0 ? Data.Length >> 2 : (Data.Length >> 2) + 1;
            UInt32[] Result;

            if (IncludeLength)
            {
                Result = new UInt32[Length + 1];
                Result[Length] = (UInt32)Data.Length;
            }
            else
            {
                Result = new UInt32[Length];
            }
            Length = Data.Length;

            for (int i = 0; i < Length; i++)
            {
                // OR works here only because the new array starts zeroed.
                Result[i >> 2] |= (UInt32)Data[i] << ((i & 3) << 3);
            }
            return Result;
        }

        static Byte[] ToByteArray(UInt32[] Data, Boolean IncludeLength)
        {
            int Length;
            if (IncludeLength)
            {
                // With IncludeLength the trailing word is taken as the byte count; otherwise every
                // word yields 4 bytes.
                Length = (int)Data[Data.Length - 1];
            }
            else
            {
                Length = Data.Length << 2;
            }
            Byte[] Result = new Byte[Length];

            for (int i = 0; i < Length; i++)
            {
                Result[i] = (Byte)(Data[i >> 2] >> ((i & 3) << 3));
            }
            return Result;
        }

        /// <summary>
        /// Returns a fresh 16-byte copy of iKey rotated as one 128-bit little-endian value toward
        /// byte 0 by n bits. Bits shifted out of byte 0 re-enter at the top of byte 15.
        /// </summary>
        public static Byte[] rotKey(int n)
        {
            int i, j, r;
            Byte tmp;
            Byte[] bRes = new Byte[16];

            Array.Copy(iKey, 0, bRes, 0, iKey.Length);
            // Only 7 bits of n are kept, since a 128-bit rotation by 128 changes nothing; for
            // example, n = 130 acts as 2.
            n &= 0x7f;
            while (n>0)
            {
                // Rotates in steps of at most 8 bits because one byte can only borrow from its
                // neighbour; n = 20 runs as 8, 8 and 4.
                r = n < 8 ? n : 8;
                j = 8 - r;
                tmp = bRes[0];
                for (i = 0; i < 15; i++)
                {
                    // Each byte keeps its own high bits shifted down and takes the low bits of the
                    // next byte on top. The byte cast drops bits that overflow.
                    bRes[i] =(byte)( bRes[i] >> r | bRes[(i + 1)] << j);
                }
                // Byte 15 borrows from the saved original byte 0, which closes the rotation.
                bRes[15] = (byte)(bRes[15] >> r | tmp << j);
                n -= r;
            }
            
            return bRes;
        }

        /// <summary>
        /// set turns each byte into the XOR of all bytes up to it, so [a,b,c] becomes [a, a^b,
        /// a^b^c]. Clearing set walks backward and restores [a,b,c]. Byte 0 never changes.
        /// </summary>
        public static void ranXor(byte[] buff, bool set)
        {
            int i;
            if (set)
            {
                for (i = 1; i < buff.Length; i++)
                {
                    buff[i] = (byte)(buff[i - 1] ^ buff[i]);
                }
            }
            else
            {
                // Must run from the end so each byte is XORed with its still-encoded predecessor;
                // (a^b)^(a^b^c) gives back c.
                for (i = buff.Length - 1; i > 0; i--)
                {
                    buff[i] = (byte)(buff[i - 1] ^ buff[i]);
                }
            }
        }
    }
    public class URTR
    {

        /// <summary>
        /// Packed with no padding to exactly 24 bytes, matching the minimum length getWrcPkt
        /// accepts. Multi-byte fields are read in the host's byte order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct WrenchPacketByte
        {
            public Byte preamble;
            public Byte length;
            public Byte command;
            public Byte status;
            public UInt16 tID;
            public UInt32 time;
            public UInt16 seqno;
            public byte modeUnit;
            public byte fixPoint;
            public UInt16 mValue;	// +/- current work point
            public UInt16 tValue;	// +/- work tolerance point
            public byte upTol; // Up settable % for pass
            public byte downTol; // Down settable % for fail
            public UInt16 mValue2;	// reserved
            public UInt16 crc; // reserved, now CRC16	
        };
        /// <summary>
        /// One byte step of a 16-bit CRC: it folds the data byte into the CRC's low byte and
        /// combines shifted copies of it, with no lookup table.
        /// </summary>
        public static UInt16 _crc_ccitt_update(UInt16 crc, byte data)
        {
            UInt16 lo, hi;
            byte crcTemp = data;
            crcTemp ^= (byte)(crc & 0xff);
            crcTemp ^= (byte)(crcTemp << 4);

            hi = crcTemp;
            lo = (UInt16)((hi << 8) | (crc >> 8));

            return (UInt16)(lo ^ (UInt16)(crcTemp >> 4) ^ (UInt16)(hi << 3));
        }
        /// <summary>
        /// Runs the CRC over dLen bytes from offset, starting from seed 0x8821. The result sits
        /// just after those bytes, low byte first. set writes it and returns true; otherwise the
        /// stored pair is compared. It returns false when the buffer cannot hold the data plus two
        /// CRC bytes, or when dLen is negative.
        /// </summary>
        public static bool calcCRC(Byte[] pkt, int offset, int dLen, bool set)
        {
            int i;
            UInt16 checkcrc = 0x8821; //16bit depart value

            if (dLen + offset + 2 > pkt.Length || dLen < 0) return false;

            for (i = 0; i < dLen; i++)
            {
                checkcrc = _crc_ccitt_update(checkcrc, pkt[i + offset]);
            }
          
            if (set)
            {
                i = dLen+offset;
                pkt[i++] = (byte)(checkcrc & 0xFF);
                pkt[i] = (byte)(checkcrc >> 8);
                return true;
            }
            else
            {
                if (pkt[dLen + offset] == (checkcrc & 0xFF) && pkt[dLen + 1 + offset] == (checkcrc >> 8))
                {
                    return true;
                }
                else {
                    return false;
                }
            }
        }

        /// <summary>
        /// Additive 8-bit checksum over a packet whose total length is in byte offset+1. Action 1
        /// writes into the packet's last byte whatever brings the sum to 0 mod 256; any other
        /// action checks that the whole packet sums to 0.
        /// </summary>
        public static bool calcCKSum(byte[] buff, int offset,int bufEnd , byte action)
        {
            byte checkcrc = 0;
            int len;
            int i;

            // The length byte at offset+1 must lie before bufEnd.
            if (offset >= bufEnd - 1) return false;

            len = offset + buff[offset + 1];
            if (len > bufEnd) return false;
            if (action == 1) len--;

            for (i = offset; i < len; i++) checkcrc += buff[i];
            if (action == 1)
            {
                len = checkcrc;
                // For example, bytes 0x10, 0x04, 0x20 sum to 0x34, so 0xCC is stored and the total
                // wraps to 0x00. A sum of 0 gives 256, which the byte cast turns into 0.
                len = 256 - len;
                buff[i] = (byte)len;
                return true;
            }
            else
            {
                if (checkcrc == 0) return true; //checksum, mod of 256, must be 0;
                return false;
            }
        }

        /// <summary>
        /// Unpacks a 32-bit clock value: seconds in bits 0-5, minutes 6-11, hours 12-16, day 17-21,
        /// month 22-25 and years since 2000 in bits 26-30.
        /// </summary>
        public static DateTime dateTimeFromLong(UInt32 rtc)
        {

            int err = 0;
            int ss = (int)rtc & 0x3F;
            int mi = (int)(rtc >> 6) & 0x3F;
            int hh = (int)(rtc >> 12) & 0x1F;
            int dd = (int)(rtc >> 17) & 0x1F;
            int mm = (int)(rtc >> 22) & 0x0F;
            int yy = (int)(rtc >> 26) & 0x1F;

            yy += 2000;
            if (ss < 0 || ss > 59)
            {
                ss = 1;
                err++;
            }
            if (mi < 0 || mi > 59)
            {
                mi = 1;
                err++;
            }
            if (hh < 0 || hh > 23)
            {
                hh = 0;
                err++;
            }
            if (dd < 1 || dd > 31)
            {
                dd = 1;
                err++;
            }
            if (mm < 1 || mm > 12)
            {
                mm = 1;
                err++;
            }
            if (yy < 2000 || yy > 2063)
            {
                yy = 2000;
                err++;
            }
            // Any field out of range, or a day past the month's end such as day 31 of month 2,
            // returns the current local time truncated to whole seconds instead of throwing.
            if (err == 0 && dd <= DateTime.DaysInMonth(yy, mm))
                return new DateTime(yy, mm, dd, hh, mi, ss);
            DateTime now = DateTime.Now;
            return new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
        }

        /// <summary>
        /// Maps a tID/seqno key to the second at which its duplicate window ends; only duplicated
        /// reads or changes it.
        /// </summary>
        public static Dictionary<uint, uint> recKey = new Dictionary<uint, uint>();
        /// <summary>
        /// Mutates cmds: byte 0 gets a random value and the CRC covers bytes 1 to sLen-3, landing
        /// in the last two of the sLen bytes named by cmds[1]. The packet is padded with random
        /// bytes to a multiple of 16, for example 21 to 32. It is then chained with ranXor and
        /// encrypted, and the result follows a header of CMD.ENCRYPTED and the total length
        /// including that header.
        /// </summary>
        public static byte[] encCmd(byte[] cmds, byte[] xxkey, ref RCVREC xDev)
        {
            int iLen, sLen;
            var ranobj = new Random((int)DateTime.Now.Ticks);

                cmds[0] = (byte)ranobj.Next(255);
                sLen = cmds[1];
            calcCRC(cmds, 1, sLen - 3, true);
            iLen = sLen;
            if (sLen % 16 != 0) sLen += 16 - sLen % 16;
            byte[] iCmds = new byte[sLen];
            Array.Copy(cmds, 0, iCmds, 0, iLen);
            while (iLen < sLen) iCmds[iLen++] = (byte)ranobj.Next(255);
            XXTEA.ranXor(iCmds, true);
            byte[] encCmds = XXTEA.Encrypt(iCmds, xxkey);
            byte[] sendCmd = new byte[encCmds.Length + 2];
            sendCmd[0] = CMD.ENCRYPTED;
            sendCmd[1] = (byte)(encCmds.Length + 2);
            Array.Copy(encCmds, 0, sendCmd, 2, encCmds.Length);

            return sendCmd;
        }
        /// <summary>
        /// Opens the port for one encrypted exchange and closes it again. It returns the decrypted
        /// reply, padding included, only when the reply starts with CMD.ENCRYPTED and its inner CRC
        /// checks; otherwise it returns null. An UnauthorizedAccessException on open yields null,
        /// while other open or write errors close the port and are rethrown.
        /// </summary>
        public static byte[] runCmdEx(byte[] cmds, ref RCVREC devInfo)
        {
            byte[] buff = new byte[256];

            int recLen;
            // The same rotated key encrypts the request and decrypts the reply.
            byte[] key = XXTEA.rotKey(devInfo.rotKey);
            byte[] sendCmd = encCmd(cmds, key, ref devInfo);

            recLen = 0;
            int ret = 0;
            SerialPort port = new SerialPort(devInfo.portName);
            port.BaudRate = devInfo.baud;
            port.Parity = Parity.None;
            port.DataBits = 8;
            port.StopBits = StopBits.One;
            port.Handshake = Handshake.None;

            port.ReadTimeout = 300;
            port.WriteTimeout = 300;

            long waitEnd = 0;
            ret = -1;
            try
            {
                port.Open();
                // Drops stale bytes so the reply is read from the start of the buffer.
                port.DiscardInBuffer();
                port.Write(sendCmd, 0, sendCmd.Length);
                // DateTime ticks are 100 ns, so 5,000,000 ticks is 500 ms after the write.
                waitEnd = DateTime.Now.Ticks + 5000000; // 500ms timeout
                ret = 1;
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine(ex.Message);
                ret = -2;
            }
            catch (Exception)
            {
                // A write that fails after Open releases the port before the error goes on.
                port.Close();
                throw;
            }
            if (ret > 0)
            {
                recLen = 0;
                try
                {
                    // Reading goes on while bytes are waiting or the deadline has not passed, and
                    // stops when the 256-byte buffer is full.
                    while ((DateTime.Now.Ticks < waitEnd || port.BytesToRead > 0) && recLen < 256)
                    {
                        if (port.BytesToRead > 0)
                        {
                            recLen += port.Read(buff, recLen, 256 - recLen);
                            waitEnd = DateTime.Now.Ticks + 3000000; //next timeout 300ms
                        }
                        else
                        {
                            Thread.Sleep(50);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("RunCmdEx:{0}", ex.Message);
                }
                try { port.Close(); }
                catch (Exception ex) { Console.WriteLine(String.Format("{0}", ex)); }

                if (recLen > 4)
                {
                    if (buff[0] == CMD.ENCRYPTED)
                    {
                        // Byte 1 of the reply counts its two header bytes, which are skipped here.
                        int blen = buff[1] - 2;
                        var dRetCmds = buff.Skip(2).Take(blen).ToArray();


                        dRetCmds = XXTEA.Decrypt(dRetCmds, key);
                        XXTEA.ranXor(dRetCmds, false);

                        // The inner length at decrypted byte 1 locates the CRC, the same layout
                        // encCmd builds.
                        if (URTR.calcCRC(dRetCmds, 1, dRetCmds[1] - 3, false))
                        {
                            return dRetCmds; //oK
                        }

                        recLen = 0;

                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Plain request and response on a port opened for this call. It fills in the CRC over the
        /// first cmds[1]-2 bytes, writing into cmds, and sends cmds[1] bytes. It returns a copy of
        /// the reply only if the reply starts with CMD.START, echoes the command byte cmds[2] and
        /// passes its CRC.
        /// </summary>
        public static byte[] runCmd(Byte[] cmds, ref RCVREC devInfo)
        {
            byte[] buff = new byte[128];
            int recLen;
            int iSkip = 4;

            recLen = 0;

            bool bOK = false;
            int ret = 0;
            SerialPort port = new SerialPort(devInfo.portName);
            port.BaudRate = devInfo.baud;
            port.Parity = Parity.None;
            port.DataBits = 8;
            port.StopBits = StopBits.One;
            port.Handshake = Handshake.None;

            port.ReadTimeout = 5000;

            // The 500 ms deadline starts before the sleep and the open, so both count against it.
            long waitEnd = DateTime.Now.Ticks + 5000000; // 500ms timeout
            Thread.Sleep(10);
            ret = -1;
            try
            {
                port.Open();
                port.DiscardInBuffer();
                calcCRC(cmds, 0, cmds[1] - 2, true);
                port.Write(cmds, 0, (int)cmds[1]);
                ret = 1;
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine(ex.Message);
                ret = -2;
            }
            catch (Exception)
            {
                // A write that fails after Open releases the port before the error goes on.
                port.Close();
                throw;
            }
            if (ret > 0)
            {
                recLen = 0;
                try
                {
                    // Stops once more bytes have arrived than iSkip, or when no data comes within
                    // 50,000 ticks (5 ms) after the last chunk.
                    while (DateTime.Now.Ticks < waitEnd && recLen <= iSkip)
                    {
                        if (port.BytesToRead > 0)
                        {
                            recLen += port.Read(buff, recLen, 128 - recLen);
                            waitEnd = DateTime.Now.Ticks + 50000;// next timeout
                            // From the fourth byte on, the reply's own length byte sets how much
                            // to wait for.
                            if (recLen > 3) iSkip = buff[1];
                        }
                        else
                        {
                            Thread.Sleep(8);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("{0} Exception caught", ex);
                }

                if (recLen > 0)
                {
                    if (buff[0] == CMD.START && buff[2] == cmds[2])
                    {
                        if (calcCRC(buff, 0, buff[1] - 2, false)) ///2 bytes: crc;
                        {
                            bOK = true;
                        }
                        else
                        {
                            bOK = false;
                        }
                    }
                }
            }

            port.Close();
            if (bOK)
            {
                // Copies exactly the declared reply length, dropping any extra bytes read.
                int pktLen = buff[1];
                Byte[] retBuf1 = new byte[pktLen];
                Array.Copy(buff, 0, retBuf1, 0, pktLen);

                return retBuf1;
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// Uses the port already held in devInfo.port. It adds the CRC to buff, publishes buff in
        /// devInfo.response, sets waitResponse and writes the packet. It then polls every
        /// millisecond until waitResponse turns false with a non-empty response, and returns a copy
        /// of it, clearing the field. It returns null on a write error or on timeout.
        /// </summary>
        public static byte[] runCmdWaitResp(ref RCVREC devInfo, byte[] buff, int waitTime)
        {
            var pktLen = buff[1];
            long waitTimeout = DateTime.Now.Ticks;

            // waitTime is in ms; 1 ms is 10,000 ticks, and 0 means 500 ms.
            if (waitTime == 0) waitTimeout += 5000000; //500ms default
            else waitTimeout += waitTime * 10000;

            // devInfo.timeout is always set 500 ms ahead, whatever waitTime is.
            devInfo.timeout = DateTime.Now.Ticks + 5000000; // for receiving task


            calcCRC(buff, 0, pktLen - 2, true);

            devInfo.response = buff;
            devInfo.waitResponse = true;

            try { devInfo.port.Write(buff, 0, buff[1]); }
            catch (System.Exception ex)
            {
                Console.WriteLine("{0}:{1}", devInfo.portName, ex.Message);
                return null;
            }
            
            while (DateTime.Now.Ticks < waitTimeout)
            {
                Thread.Sleep(1);
                // This method only sets waitResponse to true; the loop ends early only when that
                // field is cleared elsewhere.
                if (devInfo.waitResponse == false && devInfo.response.Length > 0)
                {
                    Byte[] retBuf = new Byte[devInfo.response.Length];
                    Array.Copy(devInfo.response, retBuf, devInfo.response.Length);
                    devInfo.response = null;
                    return retBuf;
                }
            }
            return null;
        }
        /// <summary>
        /// send command to one device
        /// </summary>
        /// <param name="devInfo">device id and port</param>
        /// <param name="buff">command packet</param>
        /// <param name="waitTime">wait time for response packet. unit ms</param>
        /// <returns></returns>
        public static byte[] runCmdWait(ref RCVREC devInfo, byte[] buff, int waitTime)
        {
            // Unlike runCmdWaitResp, it sends buff as given with no CRC and returns
            // devInfo.response itself rather than a copy.
            long waitTimeout = DateTime.Now.Ticks;
            int i;

            // 10,000,060 ticks is just over one second.
            if (waitTime == 0) waitTimeout += 10000060; //1 second default
            else waitTimeout += waitTime * 10000;

            devInfo.response = buff;
            devInfo.waitResponse = true;
            try { devInfo.port.Write(buff, 0, buff.Length); }
            catch(System.Exception ex)
            {
                Console.WriteLine("{0}:{1}", devInfo.portName, ex.Message);
                return null;
            }

            i = 0;
            while (DateTime.Now.Ticks < waitTimeout)
            {
                if (devInfo.waitResponse == false)
                {
                    i = 1;
                    break;
                }

                Thread.Sleep(1);
            }

            if (i > 0) return devInfo.response;
            return null;
        }

        /// <summary>
        /// Sleeps 500 ms, opens the port with DataReceived routed to myHandler, and stores the open
        /// port in devInfo with connected set to 1. Only an UnauthorizedAccessException is caught,
        /// and it clears both fields; other open errors propagate.
        /// </summary>
        public static bool listenSerial(ref RCVREC devInfo, SerialDataReceivedEventHandler myHandler)
        {
            bool bRes = false;

            Thread.Sleep(500);

            SerialPort port = new SerialPort(devInfo.portName);
            port.BaudRate = devInfo.baud;
            port.Parity = Parity.None;
            port.DataBits = 8;
            port.StopBits = StopBits.One;
            port.Handshake = Handshake.None;

            port.ReadTimeout = 100;
            // DataReceived fires once at least 4 bytes are waiting.
            port.ReceivedBytesThreshold = 4;
            port.WriteTimeout = 1000;
            try
            {
                port.Open();
                port.DiscardInBuffer();
                port.DiscardOutBuffer();

                port.DataReceived += new SerialDataReceivedEventHandler(myHandler.Invoke);

                devInfo.connected = 1;
                devInfo.port = port;

                bRes = true;
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine(ex.Message);
                devInfo.connected = 0;

                devInfo.port = null;
            }

            return bRes;
        }

        /// <summary>
        /// Like listenSerial, but it returns the open port instead of storing it in devInfo, fires
        /// at 5 bytes, and on any failure unhooks, closes and disposes the port and returns null.
        /// </summary>
        public static SerialPort listenSerialEX(ref RCVREC devInfo, SerialDataReceivedEventHandler myHandler)
        {
            SerialPort resPort;

            Thread.Sleep(50);

            SerialPort port = new SerialPort(devInfo.portName);
            port.BaudRate = devInfo.baud;
            port.Parity = Parity.None;
            port.DataBits = 8;
            port.StopBits = StopBits.One;
            port.Handshake = Handshake.None;

            port.ReadTimeout = 300;
            port.ReceivedBytesThreshold = 5;
            port.WriteTimeout = 300;
            try
            {
                Console.Write("\nOpening {0}...", devInfo.portName);
                port.Open();
                Thread.Sleep(100);
                port.DiscardInBuffer();
                port.DiscardOutBuffer();
                Console.WriteLine("...{0} opened", devInfo.portName);

                port.DataReceived += new SerialDataReceivedEventHandler(myHandler.Invoke);

                resPort = port;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Listen on {0} Failed:{1}", devInfo.portName, ex.Message);
                if (port.IsOpen)
                {
                    port.DiscardInBuffer();
                    port.DiscardOutBuffer();
                    // A new delegate over the same handler target and Invoke method compares
                    // equal, so this removes the one added above.
                    port.DataReceived -= new SerialDataReceivedEventHandler(myHandler.Invoke);
                    port.Close();
                }
                port.Dispose();

                resPort = null;
            }

            return resPort;
        }
        /// <summary>
        /// is this packet been received before?
        /// </summary>
        /// <param name="wRec">wrench record with unit id and bulk number (cycle 256)</param>
        /// <returns>true: duplicated</returns>
        public static bool duplicated(xWrenchRec wRec)
        {
            bool ret = false;
            // Unit id in the upper 16 bits and sequence number in the lower 16; tID 5 with seqno 9
            // gives 0x00050009.
            var key = ((uint)wRec.tID << 16) | (uint)wRec.seqno;
            uint timeout;
            // Current time in whole seconds, cast to uint.
            uint ctick = (uint)(DateTime.Now.Ticks / 10000000);
 
            if (recKey.TryGetValue(key, out timeout))
            {
                // An entry counts as a duplicate only until its stored expiry passes. For example,
                // seen at 100 it stores 130; again at 120 it is a duplicate and stores 150; at 151
                // it is new again.
                if (timeout < ctick) 
                {
                    ret = false; //timeout
                }
                else
                {
                    ret = true; // dupicated ;
                }

                // Each sighting pushes the window 30 seconds past now, whether or not it was a
                // duplicate.
                ctick += 30;
                recKey[key] = ctick;
            }
            else
            {
                ctick += 30;
                recKey.Add(key, ctick);
                ret = false; // no duplicated;
            }

            // Past 300 entries it drops those already expired; ctick is now+30 here, so ctick - 30
            // is the present second.
            if (recKey.Count > 300)
            {
                // ToList snapshots the matches first, because removing from a Dictionary while
                // enumerating it throws.
                foreach(var kvp in recKey.Where(kvp => kvp.Value < ctick - 30).ToList())
                {
                    recKey.Remove(kvp.Key);
                }
            }

            return ret;
        }
        /// <summary>
        /// Returns null unless at least 24 bytes follow start, the command is CMD.DRAIN_UPLOAD and
        /// the declared length is at least 24. Longer packets must fit the buffer.
        /// </summary>
        public static xWrenchRec getWrcPkt(byte[] buff, int start)
        {
            double scale = 1;
            ushort iValue3 = 0;
            if (buff == null || start < 0 || start > buff.Length - Marshal.SizeOf(typeof(WrenchPacketByte)))
            {
                return null;
            }
            // Pinning keeps the array from moving while the struct is copied out; the copy stays
            // valid after Free.
            GCHandle pinnedPacket = GCHandle.Alloc(buff, GCHandleType.Pinned);

            var wPkt = (WrenchPacketByte)Marshal.PtrToStructure(
                                     pinnedPacket.AddrOfPinnedObject() + start,
                                     typeof(WrenchPacketByte));
            pinnedPacket.Free();

            if (wPkt.command != CMD.DRAIN_UPLOAD || wPkt.length < 24)
            {
                if (wPkt.length > 0) Console.WriteLine(String.Format("Packet Error CMD:{0}, LEN{1}", wPkt.command, wPkt.length));
                return null;
            }
            byte tStatus = 0;

            xWrenchRec xRec = new xWrenchRec();
            xRec.tID = wPkt.tID;
            xRec.seqno = wPkt.seqno;
            xRec.dTime = dateTimeFromLong(wPkt.time);
            // Only the low nibble counts; values 0 to 5 scale by 10^fixPoint, and anything higher
            // leaves the scale at 1. For example, fixPoint 2 with mValue 1234 gives 12.34.
            wPkt.fixPoint = (byte)(wPkt.fixPoint & 0x0F);
            if (wPkt.fixPoint < 6)
                scale = Math.Pow(10, wPkt.fixPoint);

            // Low nibble is the unit, high nibble is the mode.
            xRec.unit = (byte)(wPkt.modeUnit & 0x0F);
            xRec.mode = (byte)(wPkt.modeUnit >> 4);

            

            if(wPkt.length > 24) {
                if (wPkt.length > buff.Length - start)
                {
                    Console.WriteLine(String.Format("Packet Error CMD:{0}, LEN{1}", wPkt.command, wPkt.length));
                    return null;
                }
                // In longer packets the CRC is read from the last two bytes, low byte first,
                // overriding the struct's crc field.
                iValue3 = buff[start + wPkt.length - 2];
                iValue3 |= (ushort)((ushort)(buff[start + wPkt.length - 1]) << 8);
                wPkt.crc = iValue3;

                // Offset 22, the crc slot of the 24-byte layout, carries a status flag when the
                // packet is longer.
                tStatus = buff[start + 16 + 6];
            }


            // Mode 3 reads tValue and mValue as angles in tenths and mValue2 as the measured
            // torque. The target torque comes from bytes 24 and 25 only when the flag is 1 and
            // both bytes lie inside the buffer.
            if(xRec.mode == 3) //transducer mode
            {
                xRec.tAngle = (float)(wPkt.tValue / 10.0);
                xRec.mAngle = (float)(wPkt.mValue / 10.0);
                xRec.mTorque = (float)(wPkt.mValue2 / scale);
                if (tStatus == 1 && start + 19 + 6 < buff.Length)
                {
                    iValue3 = buff[start + 18 + 6];
                    iValue3 |= (ushort)((uint)buff[start + 19 + 6] << 8);

                    xRec.tTorque = (float)(iValue3 / scale); // fix tTorque in newer transducer scb
                } 
            }
           else
           {
                xRec.tTorque = (float)(wPkt.tValue / scale);
                xRec.mTorque = (float)(wPkt.mValue / scale);
           }
            // Tolerances are in tenths, so 55 becomes 5.5. fp keeps the masked fixPoint even when
            // it was too large to scale.
            xRec.upTol = (float)(wPkt.upTol / 10.0);
            xRec.downTol = (float)(wPkt.downTol / 10.0);
            xRec.fp = wPkt.fixPoint;
            xRec.crc = wPkt.crc;
            xRec.status = wPkt.status;

            return xRec;
        }
    }
}
