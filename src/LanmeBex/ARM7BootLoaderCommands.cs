/*
 * Drives a reader's bootloader over one ByteStream chosen from the address string. Instance
 * commands go out as 0xFF, a 16-bit payload length, a command code, the payload and a 16-bit CRC.
 * getResp reads back a reply framed the same way with two status bytes, and checks its CRC and
 * status. The cmd* methods build payloads; the relay ones put a timeout and a delay in front of a
 * module command so the bootloader passes it on and returns the module's answer. FirmwareLoad
 * chains these to flash the main image, verify it and, depending on the file, write a second image
 * to the attached module.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.IO;
using ModuleLibrary;
using System.Diagnostics;
using System.Threading;

namespace LanmeBex
{
    /// <summary>
    /// Instance methods all send and receive on bstream. The static helpers GPIGet, GPOSet and
    /// Hc32f460_EE_Commond take a stream argument instead and do not touch bstream.
    /// </summary>
    internal class ARM7BootLoaderCommands
    {
        /// <summary>
        /// Command codes placed in byte 3 of each bootloader frame. In FirmwareLoad the 0x11–0x14
        /// codes are sent only when ishc32bd is set, while Write_FlashPage and the two verify codes
        /// are sent only when it is not.
        /// </summary>
        private enum BtMsgCode 
        {
            BootLoader_Version = 0x00,
            Soft_Version = 0x01,
            Write_FlashPage = 0x02,
            Read_FlashPage = 0x03,
            Verify_Firmware = 0x04,
            Verify_BtParams = 0x05,
            Set_Relay_Com = 0x06,
            Relay_Cmd = 0x07,
            Boot_Firmware = 0x08,
            Module_PowerOn = 0x09,
            Module_PowerOff = 0x0A,

            HC32F46X_SEND_DATA_INPAGE = 0x11,
            HC32F46X_WRITE_PAGE = 0x12,
            HC32F46X_WRITE_BTPARAMS = 0x13,
            HC32F46X_VERIFY_FIRMWARE = 0x14
        }
        /// <summary>
        /// Page numbers for the 24-byte parameter block written by cmdWriteFlash. The first
        /// FirmwareLoad overload uses 100 when no bootloader version is reported, and 1023 when the
        /// version's second byte is the character '1'.
        /// </summary>
        public const ushort BTPARAMSPAGESTART = 100;
        public const ushort BTPARAMSPAGESTART_V2 = 1023;
        /// <summary>
        /// Created by the constructor and used by every instance command. FirmwareLoad closes and
        /// reopens it while the device switches into update mode.
        /// </summary>
        internal ModuleLibrary.ByteStream bstream = null;

        /// <summary>
        /// Running byte count for the progress fraction of the second FirmwareLoad overload.
        /// Nothing in this class resets it, so repeated calls on one instance keep adding to it,
        /// and progress stays at or below 1 only if allfilesize covers all of them.
        /// </summary>
        private int updatefilesize = 0;

        /// <summary>
        /// Picks the stream class with a case-insensitive substring test. Any address containing
        /// "com" gives a serial stream; otherwise any containing "usb" gives a USB HID stream;
        /// everything else gives a TCP stream. The stream is not opened here.
        /// </summary>
        public ARM7BootLoaderCommands(string addr)
        {//addr类似   "com5@9600"   "192.168.1.190:9090"   "192.168.43.1@8080"

            if (addr.ToLower().Contains("com"))
            {
                bstream = new ModuleLibrary.SerialByteStream();
            }
            else if (addr.ToLower().Contains("usb"))
            {
                bstream = new ModuleLibrary.UsbHidBytesStream();
            }
            else
            {
                bstream = new ModuleLibrary.ARM7SerialOverTcpByteStream();
            }


            // The address string is handed to the stream unparsed.
            bstream.SourUrl = addr;

        }

        /// <summary>
        /// A plain pass-through; the first FirmwareLoad overload also opens and closes bstream
        /// itself.
        /// </summary>
        public void Open()
        {
            bstream.Open();
        }
        public void Close()
        {
            bstream.Close();
        }

        /// <summary>
        /// Reads input pins with a raw text exchange outside the bootloader framing. It sends the
        /// five bytes "IOGET" and expects the same five bytes back, followed by one bitmask byte
        /// where pin n is bit n−1. Example: mask 0x05 gives true for pins 1 and 3 and false for
        /// pins 2 and 4, since (0x05 &gt;&gt; 2) &amp; 1 is 1 and (0x05 &gt;&gt; 1) &amp; 1 is 0.
        /// Pins outside 1–4 are refused before anything is sent.
        /// </summary>
        public static bool GPIGet(ModuleLibrary.ByteStream bs, int pin) 
        {
            if (pin < 1 || pin > 4) throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);

            byte[] tosend = { (byte)'I', (byte)'O', (byte)'G', (byte)'E', (byte)'T' };

            bs.Write(tosend, 0, tosend.Length);

            byte[] torecv = new byte[6];

            ByteStream.ReadAll(bs, torecv, 0, 6);

            // A reply whose first five bytes differ is reported as MSG_FORMAT_ERROR; the mask byte
            // is read only once the echo matches.
            if (torecv[0] != (byte)'I' || torecv[1] != (byte)'O' || torecv[2] != (byte)'G' || torecv[3] != (byte)'E'
                || (torecv[4] != (byte)'T' )) throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);

            if (((torecv[5] >> (pin - 1)) & 0x01) == 1) return true;
            else return false;

        }


        /// <summary>
        /// Computes CRC-16/MODBUS. It starts at 0xFFFF, XORs each byte into the low end, then does
        /// eight shift-right steps that XOR in 0xA001 whenever the dropped bit was 1. Only the
        /// first len bytes are used, so callers can pass a larger buffer. The standard check input
        /// "123456789" gives 0x4B37, returned as {0x37, 0x4B}.
        /// </summary>
        internal static byte[] CRC16_Modbus(byte[] data, int len)
        {
            int id = 0xFFFF;
            for (int i = 0; i < len; i++)
            {
                id ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    int tid = id & 1;
                    id >>= 1;
                    // After the shift, id fits in 15 bits; the mask keeps it non-negative before
                    // the optional 0xA001 XOR.
                    id &= 0x7FFF;
                    if (tid == 1)
                    {
                        id ^= 0xA001;
                    }
                    id &= 0xFFFF;
                }
            }
            byte[] crc = new byte[2];
            // The low byte goes to index 0, the order in which Hc32f460_EE_Commond appends the CRC
            // and later compares it.
            crc[1] = (byte)((id >> 8) & 0xFF);
            crc[0] = (byte)(id & 0xFF);

            return crc;
        }
        /// <summary>
        /// hc32固件执行程序命令集合
        /// </summary>
        /// <param name="bs">异步通信</param>
        /// <param name="timeout">命令超时再提交时间</param>
        /// <param name="cmdid">命令符</param>
        /// <param name="content">命令数据负载</param>

        internal static byte[] Hc32f460_EE_Commond(ModuleLibrary.ByteStream bs, int timeout, int cmdid, byte[] content)
        {
            // Builds a frame of 0xEE, 0x00, payload length high and low, cmdid, a flag byte and
            // the payload; on serial links a CRC16_Modbus over all preceding bytes follows.
            // Example: 3 payload bytes with cmdid 0x21 over serial give EE 00 00 03 21 03 p0 p1 p2
            // crcLo crcHi, 11 bytes. It then waits for a reply with the same command id, checks it
            // and returns only its payload. A non-zero device error code is thrown instead.
            List<byte> cmdpack = new List<byte>();

            cmdpack.Add(0xEE);
            cmdpack.Add(0x00);
            cmdpack.Add((byte)((content.Length >> 8) & 0xFF));
            cmdpack.Add((byte)(content.Length & 0xFF));
            cmdpack.Add((byte)(cmdid & 0xFF));

            byte messageflag = 0x01;

            // Bit 0 is always set. Bit 1 announces the trailing CRC and is set only for serial
            // streams; the reply uses the same bit at byte 5.
            if (bs.SourType == StreamType.bySerial) messageflag |= 0x02;

            cmdpack.Add(messageflag);
             

            cmdpack.AddRange(content);

            if (bs.SourType == StreamType.bySerial) 
            {
                byte[] calcrc = CRC16_Modbus(cmdpack.ToArray(), cmdpack.Count);

                cmdpack.AddRange(calcrc);
            }

            
            

            // The frame is sent once, with no resend, and the timeout set below applies to every
            // read of the reply.
            bs.Write(cmdpack.ToArray(), 0, cmdpack.Count);

            // 2048 bytes bounds the reply: the check before the body read refuses anything whose
            // 10-byte header, extension, payload and CRC add up to more than this.
            byte[] recvdatabuf = new byte[2048];

            bs.readTimeout = timeout;
             
            // Resynchronises on the reply. It reads 10 bytes, finds the first 0xFF, slides it to
            // index 0 and reads the bytes it displaced, so indices 0–9 hold a full header.
            // Example: 0xFF at i = 3 moves 7 bytes down and reads 3 more into indices 7–9. Ten
            // bytes without 0xFF are dropped whole. A header for another command id is also
            // dropped and reading goes on. The loop has no exit other than a matching header or an
            // exception.
            while (true)
            {
                bool ismatchstart = false;
                ModuleLibrary.ByteStream.ReadAll(bs, recvdatabuf, 0, 10);

                for (int i = 0; i < 10; i++) 
                {
                    if (recvdatabuf[i] == 0xff) 
                    {
                        if (i != 0)
                        {
                            byte[] tatemp = new byte[10 - i];
                            Array.Copy(recvdatabuf, i, tatemp, 0, tatemp.Length);
                            Array.Copy(tatemp, 0, recvdatabuf, 0, tatemp.Length);
                            ModuleLibrary.ByteStream.ReadAll(bs, recvdatabuf, (10 - i), i);
                        }
                        ismatchstart = true;
                        break;
                    }
                }

                if (ismatchstart && recvdatabuf[4] == cmdid) 
                {
                    break;
                }
            }

            // Reply header: [0] is 0xFF, [1] the extension length, [2..3] the payload length
            // big-endian, [4] the command id, [5] flags and [6..9] the error code. Extension
            // bytes, then the payload, follow from index 10.
            int head = (int)recvdatabuf[1];
            int len = (int)recvdatabuf[2] << 8 | (int)recvdatabuf[3];
            bool isparitycheck = ((recvdatabuf[5] >> 1) & 0x01) == 1;

            // The two CRC bytes are counted into len only while reading; they are removed again
            // before the payload is copied.
            if (isparitycheck) len += 2;

            if (10 + len + head > recvdatabuf.Length) throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);
         
            ModuleLibrary.ByteStream.ReadAll(bs, recvdatabuf, 10, len + head);

            if (isparitycheck) 
            {
                // The received CRC sits in the last two bytes and is compared with calc[0] shifted
                // up, so the wire order is low byte then high, matching what is sent. Example: a
                // computed 0x4B37 gives calc {0x37, 0x4B} and compares as 0x374B, so the frame
                // must end 37 4B. The CRC covers every byte before it, extension included.
                ushort crcrec = (ushort)((((ushort)recvdatabuf[8 + len + head]) << 8 )|((ushort)recvdatabuf[9 + len + head]));
                byte[] calc = CRC16_Modbus(recvdatabuf, 8 + len + head);
                if (((ushort)calc[0] << 8 | (ushort)calc[1]) != crcrec) throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.MSG_CRC_ERROR);

                len += -2;
               
            }


            // The payload starts after the fixed 10-byte header and the extension; with len 0 an
            // empty array is returned.
            byte[] reval = new byte[len];

            Array.Copy(recvdatabuf, 10 + head, reval, 0, reval.Length);

            // The device error code is checked only after the whole frame has been read off the
            // stream.
            int cmderror = (recvdatabuf[6] << 24) | (recvdatabuf[7] << 16) | (recvdatabuf[8] << 8) | recvdatabuf[9];

            if (cmderror != 0) throw new ModuleLibrary.OpFaidedException((Reader_ErrCode)cmderror);

            return reval;

        }

        /// <summary>
        /// Sets one output pin with a raw 8-byte text command: "IOSET", 0x01, the pin number, then
        /// 1 or 0 for the state. The device must answer with the seven bytes I, O, S, E, T, O, K;
        /// any other byte gives MSG_FORMAT_ERROR. Pins outside 1–4 are refused before sending.
        /// </summary>
        public static void GPOSet(ModuleLibrary.ByteStream bs, int pin, bool state) 
        {

            if (pin < 1 || pin > 4) throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);

            byte[] tosend = new byte[8];

            tosend[0] = (byte)'I';
            tosend[1] = (byte)'O';
            tosend[2] = (byte)'S';
            tosend[3] = (byte)'E';
            tosend[4] = (byte)'T';
            tosend[5] = 0x01;

            tosend[6] = (byte)pin;

            if (state) tosend[7] = 0x01; else tosend[7] = 0x00;

            bs.Write(tosend, 0, tosend.Length);

            byte[] torecv = new byte[7];

            ByteStream.ReadAll(bs, torecv, 0, 7);

            if (torecv[0] != (byte)'I' || torecv[1] != (byte)'O' || torecv[2] != (byte)'S' || torecv[3] != (byte)'E'
                || torecv[4] != (byte)'T' || torecv[5] != (byte)'O') throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);

            if (torecv[6] != (byte)'K') throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);
             
    
        }
        #region private fun

        /// <summary>
        /// Despite its name this is a 16-bit step. For each of the eight bits of ch, most
        /// significant first, it takes bit 15 of beginner, shifts beginner left, puts the data bit
        /// into bit 0, and XORs in 0x1021 if the old bit 15 was set. Example: beginner 0x8000 and a
        /// first data bit of 1 give (0x0000 + 1) ^ 0x1021 = 0x1020 after that bit.
        /// </summary>
        private UInt16 calcCRC8(UInt16 beginner, byte ch) 
        {
            byte cn = 0;
            cn = 0x80;

            byte shiftbit = 0;

            

            UInt32 shiftdata = 0;


            bool[] reversedata = new bool[16];

            for (int i = 0; i < 8; i++) 
            {
                // On a little-endian host, the byte swap, bit-array copy and per-byte reversal put
                // bit 15 of beginner at bits[0]. BitArray numbers bits from each byte's least
                // significant bit, so reversing each 8-bit group moves the high bit of the high
                // byte to index 0.
                byte[] datas = BitConverter.GetBytes(beginner);

                Array.Reverse(datas);

                System.Collections.BitArray bits = new System.Collections.BitArray(datas);

                for (int j = 0; j < bits.Count; j++)
                {
                    reversedata[j] = bits[j];
                }

                Array.Reverse(reversedata, 0, 8);
                Array.Reverse(reversedata, 8, 8);

                for (int j = 0; j < bits.Count; j++)
                {
                    bits[j] = reversedata[j];
                }


                // Turns the bool into 1 or 0; this is the bit shifted out of position 15.
                shiftbit = BitConverter.GetBytes(bits.Get(0))[0];

                beginner <<= 1;

                // cn walks from 0x80 down to 0x01, selecting the data bits of ch from most to
                // least significant.
                shiftdata = (ushort)(ch & cn);

                if (shiftdata != 0) beginner += 1;

                if (shiftbit != 0) beginner ^= 0x1021;

                cn >>= 1;
            }
   
            return beginner;
        }
        /// <summary>
        /// Checks a reply laid out as getResp reads it. It runs calcCRC8 from 0xFFFF over the two
        /// length bytes, the command byte, the two status bytes and the payload, leaving out the
        /// leading 0xFF and the CRC. The payload length comes from indices 1–2, and the +2 covers
        /// the status bytes at indices 4–5. Example: a 4-byte payload means 3 + 6 = 9 bytes go in.
        /// The 16-bit result is returned high byte first on little-endian hosts.
        /// </summary>
        private byte[] calcReturnCRC(byte[] command)
        {
            UInt16 beginner = calcCRC8(0xffff, command[1]);

            beginner = calcCRC8(beginner, command[2]);
            beginner = calcCRC8(beginner, command[3]);

            byte[] re = new byte[2];

            int totalsize = (command[1] << 8) | command[2];

            for (int i = 0; i < totalsize + 2; i++) 
            {
                beginner = calcCRC8(beginner, command[4 + i]);
            }

            re = BitConverter.GetBytes(beginner);

            Array.Reverse(re);

            return re;
        }

        /// <summary>
        /// The same CRC for outgoing frames, over the length bytes, the command code and the
        /// payload only, again skipping the leading 0xFF. The caller appends the result, high byte
        /// first on little-endian hosts. Example: an empty payload runs over three bytes, 00 00 and
        /// the code.
        /// </summary>
        private byte[] calcCRC(byte[] command)
        {
            UInt16 beginner = calcCRC8(0xffff, command[1]);

            beginner = calcCRC8(beginner, command[2]);
            beginner = calcCRC8(beginner, command[3]);

            byte[] re = new byte[2];

            int totalsize = (command[1] << 8) | command[2];

            for (int i = 0; i < totalsize; i++)
            {
                beginner = calcCRC8(beginner, command[4 + i]);
            }

            re = BitConverter.GetBytes(beginner);

            Array.Reverse(re);

            return re;
        }
        //FF  00  00 ...
        private byte[] getResp()
        {

            // Reads one bootloader reply into a 300-byte buffer: 0xFF, a two-byte payload length,
            // then payload length + 5 more bytes. Those are the command byte, two status bytes,
            // the payload and two CRC bytes. The length guard limits payloads to 292 bytes. The
            // whole buffer, header included, is returned, so callers find the payload at index 6
            // and its length at indices 1–2.
            byte[] recvbuffer = new byte[300];

            for (int i = 0; i < recvbuffer.Length; i++) recvbuffer[i] = 0;
  
            int start = 0;

            ModuleLibrary.ByteStream.ReadAll(bstream, recvbuffer, start, 1);

            // There is no resynchronisation: any first byte other than 0xFF fails the call at once
            // with MSG_CRC_ERROR.
            if (!(recvbuffer[start] == 0xff)) throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.MSG_CRC_ERROR);

            start += 1;

            ModuleLibrary.ByteStream.ReadAll(bstream, recvbuffer, start, 2);

            int datalen = recvbuffer[start] << 8 | recvbuffer[start + 1];

            System.Diagnostics.Debug.WriteLine("datalen:" + datalen.ToString());

            start += 2;

            if (start + datalen + 5 > recvbuffer.Length) throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);

            ModuleLibrary.ByteStream.ReadAll(bstream, recvbuffer, start, datalen + 5);

            start += datalen + 5;

            string revs = "revd:";
            for (int i = 0; i < start - 1; i++)
            {
                revs += recvbuffer[i].ToString("X2");
                revs += " ";
            }

            System.Diagnostics.Debug.WriteLine(revs);

            byte[] crc = calcReturnCRC(recvbuffer);

            // Status is looked at only once the CRC matches. A non-zero big-endian status at
            // indices 4–5 is thrown as that Reader_ErrCode; these are the exceptions the retry
            // loops in SendAndRecvBtMsg inspect.
            if (crc[0] == recvbuffer[start - 2] && crc[1] == recvbuffer[start - 1])
            {
                if (recvbuffer[4] != 0x0 || recvbuffer[5] != 0x0)
                {
                    throw new ModuleLibrary.OpFaidedException((Reader_ErrCode)((recvbuffer[4] << 8) | recvbuffer[5]));
                }

                return recvbuffer;
            }
            else
            {
                throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.MSG_CRC_ERROR);
            }
        }
        /// <summary>
        /// Frames a command as 0xFF, payload length high and low, the code, the payload, then
        /// calcCRC's two bytes; it writes the frame and returns getResp's buffer. Example:
        /// Soft_Version with no payload is FF 00 00 01 followed by the CRC. Only cmd_retry_error
        /// resends the same frame, and after retrycnt of them FatalInternalException is thrown, so
        /// retrycnt 1 gives up on the first. With retrycnt 0 or less the counter never matches and
        /// resends continue. Other OpFaidedException codes are rethrown, and other exception types
        /// are not caught.
        /// </summary>
        private byte[] SendAndRecvBtMsg(BtMsgCode code, byte[] data, int retrycnt)
        {
            int nre = 0;
            while (true)
            {
                try
                {
                    List<byte> data2s = new List<byte>();

                    data2s.Add(0xFF);
                    data2s.Add((byte)((data.Length >> 8) & 0xFF));
                    data2s.Add((byte)(data.Length & 0xFF));
                    data2s.Add((byte)code);

                    data2s.AddRange(data);

                    byte[] tocrc = calcCRC(data2s.ToArray());

                    data2s.AddRange(tocrc);

                    byte[] tosend = data2s.ToArray();

                    bstream.Write(tosend, 0, tosend.Length);

                    string revs = "send date:";
                    for (int i = 0; i < tosend.Length; i++)
                    {
                        revs += tosend[i].ToString("X2");
                        revs += " ";
                    }

                    System.Diagnostics.Debug.WriteLine(revs);

                    return getResp();
                }


                catch (ModuleLibrary.OpFaidedException e)
                {
                    if (e.ErrCode == (int)Reader_ErrCode.cmd_retry_error)
                    {
                        nre += 1;
                        if (nre == retrycnt) throw new ModuleLibrary.FatalInternalException(Reader_ErrCode.bt_cmd_relay_err);
                    }
                    else throw e;
                }
            } 

        }
        /// <summary>
        /// The same framing with a fixed limit of three. Both cmd_retry_error and cmd_cannot_trans
        /// cause a resend, and the third such failure ends in FatalInternalException. All other
        /// callers in this class use this overload; only cmdBootLoaderVersion uses the counted one.
        /// </summary>
        private byte[] SendAndRecvBtMsg(BtMsgCode code, byte[] data)
        {
            int nre = 0;
            while (true)
            {
                try
                {
                    List<byte> data2s = new List<byte>();

                    data2s.Add(0xFF);
                    data2s.Add((byte)((data.Length >> 8) & 0xFF));
                    data2s.Add((byte)(data.Length & 0xFF));
                    data2s.Add((byte)code);

                    data2s.AddRange(data);

                    byte[] tocrc = calcCRC(data2s.ToArray());

                    data2s.AddRange(tocrc);

                    byte[] tosend = data2s.ToArray();

                    bstream.Write(tosend, 0, tosend.Length);

                    string revs = "send date:";
                    for (int i = 0; i < tosend.Length; i++)
                    {
                        revs += tosend[i].ToString("X2");
                        revs += " ";
                    }

                    System.Diagnostics.Debug.WriteLine(revs);

                    return getResp();
                }


                catch (ModuleLibrary.OpFaidedException e)
                {
                    if (e.ErrCode == (int)Reader_ErrCode.cmd_retry_error || e.ErrCode == (int)Reader_ErrCode.cmd_cannot_trans)
                    {
                        nre += 1;
                        if (nre == 3) throw new ModuleLibrary.FatalInternalException(Reader_ErrCode.bt_cmd_relay_err);
                    }
                    else throw e;
                }
            }

        }
        #endregion


        /// <summary>
        /// The power commands carry no payload and their reply is discarded, so only errors raised
        /// by the exchange reach the caller. FirmwareLoad sends off, then on, with pauses, before
        /// talking to the module.
        /// </summary>
        public void cmdModulePowerOff()
        {
            List<byte> data2s = new List<byte>();

            byte[] recvbuffer = SendAndRecvBtMsg(BtMsgCode.Module_PowerOff, data2s.ToArray());
        }

        public void cmdModulePowerOn()
        {
            List<byte> data2s = new List<byte>();

            byte[] recvbuffer = SendAndRecvBtMsg(BtMsgCode.Module_PowerOn, data2s.ToArray());
        }

        public string cmdGetSoftVersion_fw()
        {

            byte[] vercmd = { (byte)'V', (byte)'E', (byte)'R' };
            byte[] version_fw = new byte[4];

            bstream.Write(vercmd, 0, vercmd.Length);

            ModuleLibrary.ByteStream.ReadAll(bstream, version_fw, 0, 4);

            string softversion = "";

            softversion += version_fw[0].ToString();
            softversion += ".";

            softversion += version_fw[1].ToString();
            softversion += ".";

            softversion += version_fw[2].ToString();
            softversion += ".";

            softversion += version_fw[3].ToString();

            return softversion;

        }

        /// <summary>
        /// Formats the first four payload bytes of the Soft_Version reply, buffer indices 6–9, as
        /// dotted decimal.
        /// </summary>
        public string cmdGetSoftVersion()
        {

            List<byte> data2s = new List<byte>();

            byte[] recvbuffer = SendAndRecvBtMsg(BtMsgCode.Soft_Version, data2s.ToArray());

            string softversion = "";

            softversion += recvbuffer[6].ToString();
            softversion += ".";

            softversion += recvbuffer[7].ToString();
            softversion += ".";

            softversion += recvbuffer[8].ToString();
            softversion += ".";

            softversion += recvbuffer[9].ToString();

            return softversion;

        }

        /// <summary>
        /// Like cmdGetSoftVersion, but with the BootLoader_Version code and the counted retry
        /// overload with a limit of 1, so a single retry request from the device ends in
        /// FatalInternalException.
        /// </summary>
        public string cmdBootLoaderVersion()
        {
            List<byte> data2s = new List<byte>();

            byte[] recvbuffer = SendAndRecvBtMsg(BtMsgCode.BootLoader_Version,data2s.ToArray(),1);


            string softversion = "";

            softversion += recvbuffer[6].ToString();
            softversion += ".";

            softversion += recvbuffer[7].ToString();
            softversion += ".";

            softversion += recvbuffer[8].ToString();
            softversion += ".";

            softversion += recvbuffer[9].ToString();

            return softversion;
        }

        /// <summary>
        /// Sends the five parameter fields, each as a big-endian 32-bit value, 20 bytes in all and
        /// without a checksum. packBtParams builds the little-endian form with a checksum for the
        /// page-addressed path.
        /// </summary>
        public void cmdHc32fWriteBtParams(uint updateflag, uint fwaddr, uint fwlen, uint fwcrc, uint fwver) 
        {
            List<byte> data2s = new List<byte>();

            data2s.Add((byte)((updateflag >> 24) & 0xff));
            data2s.Add((byte)((updateflag >> 16) & 0xff));
            data2s.Add((byte)((updateflag >> 8) & 0xff));
            data2s.Add((byte)(updateflag & 0xff));

            data2s.Add((byte)((fwaddr >> 24) & 0xff));
            data2s.Add((byte)((fwaddr >> 16) & 0xff));
            data2s.Add((byte)((fwaddr >> 8) & 0xff));
            data2s.Add((byte)(fwaddr & 0xff));

            data2s.Add((byte)((fwlen >> 24) & 0xff));
            data2s.Add((byte)((fwlen >> 16) & 0xff));
            data2s.Add((byte)((fwlen >> 8) & 0xff));
            data2s.Add((byte)(fwlen & 0xff));

            data2s.Add((byte)((fwcrc >> 24) & 0xff));
            data2s.Add((byte)((fwcrc >> 16) & 0xff));
            data2s.Add((byte)((fwcrc >> 8) & 0xff));
            data2s.Add((byte)(fwcrc & 0xff));

            data2s.Add((byte)((fwver >> 24) & 0xff));
            data2s.Add((byte)((fwver >> 16) & 0xff));
            data2s.Add((byte)((fwver >> 8) & 0xff));
            data2s.Add((byte)(fwver & 0xff));

            byte[] recvbuffer = SendAndRecvBtMsg(BtMsgCode.HC32F46X_WRITE_BTPARAMS, data2s.ToArray());
        }
        /// <summary>
        /// The payload is address, length and CRC, each big-endian 32-bit; FirmwareLoad passes the
        /// CRC read from the file after the image.
        /// </summary>
        public void cmdHc32fVerifyFirmware(uint fwaddr, uint fwlen, uint fwcrc) 
        {
            List<byte> data2s = new List<byte>();

            data2s.Add((byte)((fwaddr >> 24) & 0xff));
            data2s.Add((byte)((fwaddr >> 16) & 0xff));
            data2s.Add((byte)((fwaddr >> 8) & 0xff));
            data2s.Add((byte)(fwaddr & 0xff));

            data2s.Add((byte)((fwlen >> 24) & 0xff));
            data2s.Add((byte)((fwlen >> 16) & 0xff));
            data2s.Add((byte)((fwlen >> 8) & 0xff));
            data2s.Add((byte)(fwlen & 0xff));

            data2s.Add((byte)((fwcrc >> 24) & 0xff));
            data2s.Add((byte)((fwcrc >> 16) & 0xff));
            data2s.Add((byte)((fwcrc >> 8) & 0xff));
            data2s.Add((byte)(fwcrc & 0xff));

            byte[] recvbuffer = SendAndRecvBtMsg(BtMsgCode.HC32F46X_VERIFY_FIRMWARE, data2s.ToArray());
        }

        /// <summary>
        /// Commits the page assembled by earlier cmdHc32fSendDataInPage calls; FirmwareLoad calls
        /// it once per 8 KiB page, after that page's 256-byte pieces.
        /// </summary>
        public void cmdHc32fWritePage(ushort pagenum)
        {
            List<byte> data2s = new List<byte>();

            data2s.Add((byte)((pagenum >> 8) & 0xff));
            data2s.Add((byte)((pagenum)&0xff));

            byte[] recvbuffer = SendAndRecvBtMsg(BtMsgCode.HC32F46X_WRITE_PAGE, data2s.ToArray());
        }

        /// <summary>
        /// Stages data within a page at a byte offset, both sent big-endian. FirmwareLoad uses
        /// offsets 0, 256, … up to 7936 and commits the page with cmdHc32fWritePage afterwards.
        /// </summary>
        public void cmdHc32fSendDataInPage(ushort pagenum, ushort offset, byte[] wdata) 
        {
            List<byte> data2s = new List<byte>();

            data2s.Add((byte)((pagenum >> 8) & 0xff));
            data2s.Add((byte)((pagenum) & 0xff));
            data2s.Add((byte)((offset >> 8) & 0xff));
            data2s.Add((byte)((offset) & 0xff));
            data2s.AddRange(wdata);

            byte[] recvbuffer = SendAndRecvBtMsg(BtMsgCode.HC32F46X_SEND_DATA_INPAGE, data2s.ToArray());
        }

        /// <summary>
        /// The payload is the page number and word address, both big-endian, then the data.
        /// FirmwareLoad always passes word address 0, with 256 image bytes, a shorter tail, or the
        /// 24-byte parameter block.
        /// </summary>
        public void cmdWriteFlash(ushort pagenum,ushort wordaddr, byte[] wdata) 
        {
            List<byte> data2s = new List<byte>();

            data2s.Add((byte)((pagenum >> 8)& 0xff));
            data2s.Add((byte)((pagenum) & 0xff));
            data2s.Add((byte)((wordaddr >> 8) & 0xff));
            data2s.Add((byte)((wordaddr) & 0xff));
            data2s.AddRange(wdata);

            byte[] recvbuffer = SendAndRecvBtMsg(BtMsgCode.Write_FlashPage, data2s.ToArray());
        }

        /// <summary>
        /// These checks carry no payload; a failed check reaches the caller as an OpFaidedException
        /// carrying the device's status.
        /// </summary>
        public void cmdVerifyFw() 
        {
            List<byte> data2s = new List<byte>();

            byte[] recvbuffer = SendAndRecvBtMsg(BtMsgCode.Verify_Firmware, data2s.ToArray());
        }
        public void cmdVerifyBtParams()
        {
            List<byte> data2s = new List<byte>();

            byte[] recvbuffer = SendAndRecvBtMsg(BtMsgCode.Verify_BtParams, data2s.ToArray());
        }
        /// <summary>
        /// The second FirmwareLoad overload sends this only after the update flag in the parameter
        /// block has been cleared.
        /// </summary>
        public void cmdBootFirmware()
        {
            List<byte> data2s = new List<byte>();

            byte[] recvbuffer = SendAndRecvBtMsg(BtMsgCode.Boot_Firmware, data2s.ToArray());
        }

        /// <summary>
        /// Sets the relay port: the port id, then the baud as big-endian 32-bit. Example: 115200 is
        /// 0x0001C200, sent as 01 00 01 C2 00 for port 1.
        /// </summary>
        public void cmdSetRelayConf(byte comid, uint baud) 
        {
            List<byte> data2s = new List<byte>();

            data2s.Add(comid);
            data2s.Add((byte)((baud>>24)&0xff));
            data2s.Add((byte)((baud >> 16) & 0xff));
            data2s.Add((byte)((baud >> 8) & 0xff));
            data2s.Add((byte)((baud) & 0xff));


            byte[] recvbuffer = SendAndRecvBtMsg(BtMsgCode.Set_Relay_Com, data2s.ToArray());
        }

        /// <summary>
        /// Relays a module message built by m5eCommands.buildM5eMessage from command byte 0x03.
        /// Every relay payload here starts with timeout and delay as big-endian 16-bit values, 2000
        /// and 50 giving 07 D0 00 32, followed by the module message. The full bootloader reply is
        /// returned, so the module's answer begins at index 6.
        /// </summary>
        public byte[] cmdRelayM5eDetect()
        {
            List<byte> data2s = new List<byte>();
            data2s.Add(0x3);
            byte[] reslt = m5eCommands.buildM5eMessage(data2s.ToArray());
            List<byte> data2s2 = new List<byte>();


            UInt16 timeout = 2000;
            UInt16 cmddelay = 50;

            data2s2.Add((byte)((timeout >> 8) & 0xff));
            data2s2.Add((byte)((timeout) & 0xff));
            data2s2.Add((byte)((cmddelay >> 8) & 0xff));
            data2s2.Add((byte)((cmddelay) & 0xff));
            data2s2.AddRange(reslt);

            byte[] recvbuffer = SendAndRecvBtMsg(BtMsgCode.Relay_Cmd, data2s2.ToArray());


            // Indices 1–2 are the reply's payload length; zero means the module sent nothing back,
            // reported as bt_can_not_find_module.
            if (recvbuffer[1] == 0x00 && recvbuffer[2] == 0x00) 
            {
                throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.bt_can_not_find_module);
            }


            return recvbuffer;
        }

        /// <summary>
        /// Relays module command 0x06 with the baud as big-endian 32-bit. FirmwareLoad uses it to
        /// move a module found at 9600 up to 115200.
        /// </summary>
        public void cmdRelaySetBaud(uint baud) 
        {
             
            List<byte> data2s = new List<byte>();
            data2s.Add(0x06);
            data2s.Add((byte)((baud >>24)&0xff));
            data2s.Add((byte)((baud >> 16) & 0xff));
            data2s.Add((byte)((baud >> 8) & 0xff));
            data2s.Add((byte)((baud) & 0xff));
            byte[] reslt = m5eCommands.buildM5eMessage(data2s.ToArray());
            List<byte> data2s2 = new List<byte>();

            UInt16 timeout = 2000;
            UInt16 cmddelay = 50;

            data2s2.Add((byte)((timeout >> 8) & 0xff));
            data2s2.Add((byte)((timeout) & 0xff));
            data2s2.Add((byte)((cmddelay >> 8) & 0xff));
            data2s2.Add((byte)((cmddelay) & 0xff));
            data2s2.AddRange(reslt);

            byte[] recvbuffer = SendAndRecvBtMsg(BtMsgCode.Relay_Cmd, data2s2.ToArray());

            if (recvbuffer[1] == 0x00 && recvbuffer[2] == 0x00)
            {
                throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.bt_can_not_find_module);
            }
        }

        /// <summary>
        /// The module message is a fixed byte sequence sent as is, not built through
        /// buildM5eMessage, and it gets a longer timeout of 4000.
        /// </summary>
        public void cmdRelayBootBootloader() 
        {
            byte[] reslt = { 0xFF,0x00, 0x09, 0x1D,0x06};

            List<byte> data2s2 = new List<byte>();

            UInt16 timeout = 4000;
            UInt16 cmddelay = 50;

            data2s2.Add((byte)((timeout >> 8) & 0xff));
            data2s2.Add((byte)((timeout) & 0xff));
            data2s2.Add((byte)((cmddelay >> 8) & 0xff));
            data2s2.Add((byte)((cmddelay) & 0xff));
            data2s2.AddRange(reslt);

            byte[] recvbuffer = SendAndRecvBtMsg(BtMsgCode.Relay_Cmd, data2s2.ToArray());

            if (recvbuffer[1] == 0x00 && recvbuffer[2] == 0x00)
            {
                throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.bt_can_not_find_module);
            }
        }

        /// <summary>
        /// Relays erase command 0x07 with the password encoded by ByteConv.EncodeU32 and the
        /// sector, using timeout 4500, then blocks for 3 seconds. Unlike the other relay commands
        /// here, an empty relayed reply is not turned into bt_can_not_find_module.
        /// </summary>
        public void cmdRelayM5eEraseFlash(byte sector,uint password) 
        {
            List<byte> data2s = new List<byte>();
            data2s.Add(0x07);
            data2s.AddRange(ByteConv.EncodeU32(password));
            data2s.Add(sector);
            byte[] reslt = m5eCommands.buildM5eMessage(data2s.ToArray());
            List<byte> data2s2 = new List<byte>();

            UInt16 timeout = 4500;
            UInt16 cmddelay = 50;

            data2s2.Add((byte)((timeout >> 8) & 0xff));
            data2s2.Add((byte)((timeout) & 0xff));
            data2s2.Add((byte)((cmddelay >> 8) & 0xff));
            data2s2.Add((byte)((cmddelay) & 0xff));
            data2s2.AddRange(reslt);

            byte[] recvbuffer = SendAndRecvBtMsg(BtMsgCode.Relay_Cmd, data2s2.ToArray());

            Thread.Sleep(3000);
        }
        /// <summary>
        /// Relays write command 0x0D with password, address, sector and data. FirmwareLoad sends
        /// 240-byte chunks with an address that grows by each chunk's length.
        /// </summary>
        public void cmdRelayM5eWriteFlashSector(byte sector,uint address,byte[] data,uint password) 
        {
            List<byte> data2s = new List<byte>();
            data2s.Add(0x0D);
            data2s.AddRange(ByteConv.EncodeU32(password));
            data2s.AddRange(ByteConv.EncodeU32(address));
            data2s.Add(sector);
            data2s.AddRange(data);
            byte[] reslt = m5eCommands.buildM5eMessage(data2s.ToArray());
            List<byte> data2s2 = new List<byte>();

            UInt16 timeout = 2000;
            UInt16 cmddelay = 50;

            data2s2.Add((byte)((timeout >> 8) & 0xff));
            data2s2.Add((byte)((timeout) & 0xff));
            data2s2.Add((byte)((cmddelay >> 8) & 0xff));
            data2s2.Add((byte)((cmddelay) & 0xff));
            data2s2.AddRange(reslt);

            byte[] recvbuffer = SendAndRecvBtMsg(BtMsgCode.Relay_Cmd, data2s2.ToArray());

            if (recvbuffer[1] == 0x00 && recvbuffer[2] == 0x00)
            {
                throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.bt_can_not_find_module);
            }
        }

        /// <summary>
        /// On serial links it first probes with VER and a 400 read timeout. A first version byte
        /// below 0x1E (30) stops the update with err_Not_Support_Op, while any other exception from
        /// the probe is swallowed and the update goes on; for example 29 throws and 30 continues.
        /// It then sends the eight ASCII bytes INITUPFV and reads nothing back. The 400 read
        /// timeout stays set on the stream.
        /// </summary>
        public void cmdInitUpdateFw() 
        {
            if (bstream.SourType == StreamType.bySerial) 
            {
                byte[] vercmd = { (byte)'V', (byte)'E', (byte)'R' };
                byte[] version_fw = new byte[4];

                bstream.Write(vercmd, 0, vercmd.Length);
                bstream.readTimeout = 400;
                try
                {
                    ModuleLibrary.ByteStream.ReadAll(bstream, version_fw, 0, 4);
                    if (version_fw[0] < 0x1e) throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
                }
                catch (Exception e) when (!(e is OpFaidedException o && o.errcode == Reader_ErrCode.err_Not_Support_Op)) { }
            } 

            byte[] tosend = new byte[8];

            tosend[0] = (byte)'I';
            tosend[1] = (byte)'N';
            tosend[2] = (byte)'I';
            tosend[3] = (byte)'T';
            tosend[4] = (byte)'U';
            tosend[5] = (byte)'P';
            tosend[6] = (byte)'F';
            tosend[7] = (byte)'V';

            bstream.Write(tosend, 0, tosend.Length);
        }

        /// <summary>
        /// Builds the 24-byte parameter block for cmdWriteFlash: five fields little-endian, then a
        /// checksum equal to their sum plus 123, wrapping at 2^32 in an unchecked context. Example:
        /// 1, 0x100000, 0x2000, 0 and 0x100000 sum with 123 to 0x20207C, stored as 7C 20 20 00.
        /// FirmwareLoad passes the entry address as the last field.
        /// </summary>
        public byte[] packBtParams(uint updateflag, uint fwaddr, uint fwlen, uint fwcrc, uint fwvir) 
        {
            byte[] re = new byte[24];

            re[0] = (byte)(updateflag & 0xff);
            re[1] = (byte)((updateflag >> 8) & 0xff);
            re[2] = (byte)((updateflag >> 16) & 0xff);
            re[3] = (byte)((updateflag >> 24) & 0xff);

            re[4] = (byte)(fwaddr & 0xff);
            re[5] = (byte)((fwaddr >> 8) & 0xff);
            re[6] = (byte)((fwaddr >> 16) & 0xff);
            re[7] = (byte)((fwaddr >> 24) & 0xff);

            re[8] = (byte)(fwlen & 0xff);
            re[9] = (byte)((fwlen >> 8) & 0xff);
            re[10] = (byte)((fwlen >> 16) & 0xff);
            re[11] = (byte)((fwlen >> 24) & 0xff);

            re[12] = (byte)(fwcrc & 0xff);
            re[13] = (byte)((fwcrc >> 8) & 0xff);
            re[14] = (byte)((fwcrc >> 16) & 0xff);
            re[15] = (byte)((fwcrc >> 24) & 0xff);

            re[16] = (byte)(fwvir & 0xff);
            re[17] = (byte)((fwvir >> 8) & 0xff);
            re[18] = (byte)((fwvir >> 16) & 0xff);
            re[19] = (byte)((fwvir >> 24) & 0xff);

            uint checksum = updateflag + fwaddr + fwlen + fwcrc + fwvir + 123;

            re[20] = (byte)(checksum & 0xff);
            re[21] = (byte)((checksum >> 8) & 0xff);
            re[22] = (byte)((checksum >> 16) & 0xff);
            re[23] = (byte)((checksum >> 24) & 0xff);

            return re;
        }


        /// <summary>
        /// Reuses the Soft_Version request. When the reply payload is longer than 4 bytes, the four
        /// bytes after the first four, buffer indices 10–13, are returned; otherwise null. A
        /// GetCmdBytes_False_OutofParamRange error also yields null, and other errors are rethrown.
        /// FirmwareLoad reads byte 1 of the result to choose the parameter page and the flashing
        /// path.
        /// </summary>
        public byte[] GetBootloaderVer() 
        {
            List<byte> data2s = new List<byte>();

            try
            {
                byte[] re = SendAndRecvBtMsg(BtMsgCode.Soft_Version, data2s.ToArray());

                int len = (re[1] << 8) | re[2];

                if (len <= 4) return null;

                byte[] reval = new byte[4];

                Array.Copy(re, 10, reval, 0, 4);

                return reval;
            }
            catch (OpFaidedException e) 
            {
                if (e.ErrCode == (int)(Reader_ErrCode.GetCmdBytes_False_OutofParamRange)) return null;
                else throw e;
            }
        }

        /// <summary>
        /// Uses the same request and length test as GetBootloaderVer, answering only whether the
        /// extra bytes are present.
        /// </summary>
        public bool HasBootloaderVer() 
        {
            List<byte> data2s = new List<byte>();

            try
            {
                byte[] re = SendAndRecvBtMsg(BtMsgCode.Soft_Version, data2s.ToArray());

                int len = (re[1] << 8) | re[2];

                if (len <= 4) return false;

                return true;
            }
            catch (OpFaidedException e)
            {
                if (e.ErrCode == (int)(Reader_ErrCode.GetCmdBytes_False_OutofParamRange)) return false;
                else throw e;
            }
        }

        /// <summary>
        /// Full update for files starting with 0xFE or 0xFD. It puts the device in update mode and
        /// flashes the main image by one of two bootloader paths, then verifies it. Unless the run
        /// mode marks a package, it then power-cycles the module, identifies it through the relay
        /// and writes the file's second image to it by one of two module paths. The parameter block
        /// is written with update flag 1 before flashing and with flag 0 at the end. Progress is
        /// file bytes consumed over file length.
        /// </summary>
        public void FirmwareLoad(string filename, Reader.FirmwareUpdate uiupdate,int baudrate, ReaderType upfwtype)
        {
            // Opens the link, sets 115200 and sends the update request. The device then gets 1.5
            // s, the link is closed for 6 s and reopened, and the timeouts set below replace the
            // 400 read timeout left by cmdInitUpdateFw.
            bstream.Open();

            bstream.PhySpeed = 115200;

            cmdInitUpdateFw();

            Thread.Sleep(1500);

            bstream.Close();

            Thread.Sleep(6000);

            bstream.Open();

            bstream.PhySpeed = 115200;
            bstream.writeTimeout = 2000;
            bstream.readTimeout = 6000;

            int fileposition = 0;

            FileInfo info = new FileInfo(filename);
            // The total file size is the denominator of every progress report; fileposition counts
            // bytes consumed, starting with the format byte.
            int filelength = (int)info.Length;

            using StreamReader file = new StreamReader(filename);
            // All reads go through this BinaryReader on the StreamReader's base stream; the using
            // declaration disposes the StreamReader when the method leaves, including on
            // exceptions.
            BinaryReader binFile = new BinaryReader(file.BaseStream);

            byte runmode = 0;
            // Header layout: format byte 0xFE or 0xFD, four fixed marker bytes, a run mode from 1
            // to 4, then three 32-bit values read by ByteIO.ReadU32. Run modes 2 and 4 set
            // ispackage, which ends the method after the main image.
            byte fileformat = binFile.ReadByte();


            fileposition += 1;

            bool ispackage = false;
            
            if (fileformat == 0xFE || fileformat == 0xFD)
            {
                byte[] headflags = binFile.ReadBytes(4);
                if (!(headflags[0] == 0x19 && headflags[1] == 0x78 && headflags[2] == 0x01) || !(headflags[3] == 0x26))
                    throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.Firmware_file_format_err);

                runmode = binFile.ReadByte();

                if (runmode < 0x01 || runmode > 0x04)
                    throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.Firmware_file_format_err);

                if (runmode == 2 || runmode == 4) ispackage = true;

                fileposition += 5;
            }
            else throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.Firmware_file_format_err);


                uint fwiMemLen = ByteIO.ReadU32(binFile);
                uint fwiMemEntry = ByteIO.ReadU32(binFile);
                uint fwiFlashAddr = ByteIO.ReadU32(binFile);
                fileposition += 12;

            // Page-path addressing uses 256-byte pages counted from the 1 MiB mark. Example:
            // address 0x108000 and length 10880 give first page 128 and 42 full pages. The 128
            // leftover bytes make lastsector (0x8000 + 10880) / 256 = 170 and firstwords 128. When
            // the length is a multiple of 256, lastsector stays 0 and no tail is written.
            uint fwiFlashSector = (fwiFlashAddr - (uint)(1024 * 1024)) / 256;
            uint fwiReadSector = fwiMemLen / 256;

            uint lastsector = 0;
            uint firstwords = 0;

            if (fwiMemLen % 256 != 0)
            {
                lastsector = (fwiFlashAddr - (uint)(1024 * 1024) + fwiMemLen) / 256;

                firstwords = (fwiFlashAddr - (uint)(1024 * 1024) + fwiMemLen) % 256;  
            }

            //获取当前READ的 BOOTLOADER 版本

            UInt16 readcurpage = 0;

            bool ishc32bd = false;

            // Bootloader detection decides the path. No extra version bytes selects page 100 and
            // rejects 0xFE files with run mode 3 or 4. A version whose byte 1 is the character '1'
            // selects page 1023 and rejects 0xFE files with run mode 1 or 2. Any other version
            // selects the 8 KiB-page path (ishc32bd), which also rejects 0xFE run modes 1 and 2
            // and does not use readcurpage. Files starting with 0xFD pass all three checks.
            byte[] bootloaderver = GetBootloaderVer();

            if (bootloaderver != null)
            {
                if (bootloaderver[1] == (byte)'1')
                {
                    readcurpage = BTPARAMSPAGESTART_V2;

                    if (fileformat == 0xFE && (runmode == 0x1 || runmode == 0x2))
                    {
                        Debug.WriteLine("bt_need_oldver_err");
                        throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.bt_need_oldver_err);
                    }
                }
                else
                {
                    if (fileformat == 0xFE && (runmode == 0x1 || runmode == 0x2))
                    {
                        Debug.WriteLine("firmware file format err");
                        throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.Firmware_file_format_err);
                    }

                    ishc32bd = true;
                }

            }
            else
            {
                readcurpage = BTPARAMSPAGESTART;

                if (fileformat == 0xFE && (runmode == 0x3 || runmode == 0x4))
                {
                    Debug.WriteLine("bt_need_newver_err");
                    throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.bt_need_newver_err);
                }
            }

            // On the page path, the parameter block goes in with update flag 1 and CRC 0 before
            // any image page is written, and is verified at once.
            if (ishc32bd == false)
            {
                cmdWriteFlash(readcurpage, 0, packBtParams(1, fwiFlashAddr, fwiMemLen, 0, fwiMemEntry));
                cmdVerifyBtParams();
            }

            // On this path, 8 KiB pages are counted from address 0, and each is sent as 32 pieces
            // of 256 bytes, then committed. Example: address 0x10000 and length 20000 give pages 8
            // and 9 in full. The remaining 3616 bytes go to page 10 as 14 pieces of 256 plus a
            // last piece of 32 at offset 3584, then page 10 is committed.
            if (ishc32bd)
            {
                fwiReadSector = fwiMemLen / (8 * 1024);

                fwiFlashSector = fwiFlashAddr / (8 * 1024);

                // j is declared outside the loop because, after the loop ends, it indexes the
                // partial page.
                int j = 0;

                for (j = 0; j < fwiReadSector; j++)
                {
                    for (int k = 0; k < 32; k++)
                    {
                        // BinaryReader.ReadBytes returns a shorter array at end of file, and that
                        // array is sent as is.
                        byte[] content = binFile.ReadBytes(256);
                        cmdHc32fSendDataInPage((UInt16)(fwiFlashSector + j), (UInt16)(256 * k), content);
                        fileposition += 256;
                        if (uiupdate != null)
                        {
                            uiupdate((float)fileposition / (float)filelength);
                        }
                    }

                    cmdHc32fWritePage((UInt16)(fwiFlashSector + j));
                }

                // firstwords is reused here as the byte count of the partial 8 KiB page.
                firstwords = fwiMemLen % (8 * 1024);

                if (firstwords != 0)
                {
                    int lastwords = (int)(firstwords % 256);

                    int k = 0;
                    for (k = 0; k < firstwords / 256; k++)
                    {
                        byte[] content = binFile.ReadBytes(256);
                        cmdHc32fSendDataInPage((UInt16)(fwiFlashSector + j), (UInt16)(256 * k), content);
                        fileposition += 256;
                        if (uiupdate != null)
                        {
                            uiupdate((float)fileposition / (float)filelength);
                        }
                    }

                    if (lastwords != 0)
                    {
                        byte[] content = binFile.ReadBytes(lastwords);

                        cmdHc32fSendDataInPage((UInt16)(fwiFlashSector + j), (UInt16)(256 * k), content);

                        fileposition += lastwords;
                    }

                    cmdHc32fWritePage((UInt16)(fwiFlashSector + j));
                }
            }
            else
            {
                // Writes one 256-byte cmdWriteFlash per page at word address 0, then the tail, if
                // any, to lastsector.
                for (int i = 0; i < fwiReadSector; i++)
                {
                    byte[] content = binFile.ReadBytes(256);
                    fileposition += 256;

                    cmdWriteFlash((UInt16)(fwiFlashSector + i), 0, content);

                    if (uiupdate != null)
                    {
                        uiupdate((float)fileposition / (float)filelength);
                    }


                }

                if (lastsector != 0)
                {
                    byte[] content = binFile.ReadBytes((int)firstwords);
                    fileposition += (int)firstwords;
                    cmdWriteFlash((UInt16)(lastsector), 0, content);

                }
            }

            // The 32-bit CRC of the main image follows the image in the file and is passed to the
            // device for verification.
            uint crcinbin = ByteIO.ReadU32(binFile);

            fileposition += 4;

            // On the 8 KiB path the device verifies address, length and CRC in one command. A
            // package file ends here once update flag 0 is written; the stream is left open on
            // this return.
            if (ishc32bd)
            {
                cmdHc32fVerifyFirmware(fwiFlashAddr, fwiMemLen, crcinbin);

                if (ispackage)
                {
                    cmdHc32fWriteBtParams(0, fwiFlashAddr, fwiMemLen, crcinbin, fwiMemEntry);

                    binFile.Close();
                    file.Close();

                    if (uiupdate != null)
                    {
                        uiupdate((float)filelength / (float)filelength);
                    }

                    return;
                }
            }
            else 
            {
                // On the page path the parameter block is rewritten with the real CRC, still with
                // flag 1, and both it and the image are verified. A package then gets flag 0, and
                // the stream is closed before returning.
                cmdWriteFlash(readcurpage, 0, packBtParams(1, fwiFlashAddr, fwiMemLen, crcinbin, fwiMemEntry));
                cmdVerifyBtParams();

                cmdVerifyFw();

                if (ispackage)
                {

                    cmdWriteFlash(readcurpage, 0, packBtParams(0, fwiFlashAddr, fwiMemLen, crcinbin, fwiMemEntry));
                    cmdVerifyBtParams();

                    binFile.Close();
                    file.Close();

                    if (uiupdate != null)
                    {
                        uiupdate((float)filelength / (float)filelength);
                    }

                    bstream.Close();

                    return;
                }
            }

            // Non-package files carry a second image for the attached module. The bootloader
            // switches the module off, waits 2.5 s, switches it on, waits 3 s, then sets relay
            // port 1 to 115200. If detecting the module or starting its bootloader throws
            // anything, the same steps are retried at 9600 and the module is then moved to 115200;
            // failures in that fallback propagate.
            cmdModulePowerOff();
            Thread.Sleep(2500);

            cmdModulePowerOn();
            Thread.Sleep(3000); 
              
            cmdSetRelayConf(1, 115200);

            try
            {
                cmdRelayM5eDetect();
                cmdRelayBootBootloader();
            }
            catch
            {
                cmdSetRelayConf(1, 9600);
                cmdRelayM5eDetect();
                cmdRelayBootBootloader();
                cmdRelaySetBaud(115200);
                cmdSetRelayConf(1, 115200);
            }


            Thread.Sleep(200);

            bool updateflag = false;
            byte verfwtype = 0;
            ReaderType upfwtype_new = ReaderType.PR_ONEANT;


            // umod is the whole bootloader reply, so index 15 is byte 9 of the module's own
            // answer. Its value picks the firmware type the file must match. For 0xA0–0xA6 and
            // decimal 49–52 it also sets updateflag and the module family that chooses the write
            // address below. Values not listed leave verfwtype 0 and updateflag false.
            byte[] umod = cmdRelayM5eDetect();

            switch (umod[15])
            {
                case 0x00:
                case 0x02:
                case 0x01:
                    verfwtype = (byte)Reader.Asy_DataMsg.FirmUpdateAck.UP_FW_SR;
                    break;
                case 0x18:
                case 0x19:
                    verfwtype = (byte)Reader.Asy_DataMsg.FirmUpdateAck.UP_FW_OEMR;
                    break;
                case 0x20:
                    verfwtype = (byte)Reader.Asy_DataMsg.FirmUpdateAck.UP_FW_OEM_IJOE_ZYW;
                    break;
                case 0xA0:
                    verfwtype = (byte)Reader.Asy_DataMsg.FirmUpdateAck.UP_FW_ESP109_A2007;
                    upfwtype_new = ReaderType.UpFw_SLR1100;
                    updateflag = true;
                    break;
                case 0xA2:
                    upfwtype_new = ReaderType.UpFw_SLR3000;
                    verfwtype = (byte)Reader.Asy_DataMsg.FirmUpdateAck.UP_FW_ESP109_A2007;
                    updateflag = true;
                    break;
                case 0xA1:
                    verfwtype = (byte)Reader.Asy_DataMsg.FirmUpdateAck.UP_FW_ESP109_A2007;
                    upfwtype_new = ReaderType.UpFw_SLR1100;
                    updateflag = true;
                    break;
                case 0xA3:
                    verfwtype = (byte)Reader.Asy_DataMsg.FirmUpdateAck.UP_FW_ESP109_A2007;
                    upfwtype_new = ReaderType.UpFw_SLR5100;
                    updateflag = true;
                    break;
                case 0xA4:
                    verfwtype = (byte)Reader.Asy_DataMsg.FirmUpdateAck.UP_FW_ESP109_A2007;
                    upfwtype_new = ReaderType.UpFw_SLR5200;
                    updateflag = true;
                    break;
                case 0xA5:
                    verfwtype = (byte)Reader.Asy_DataMsg.FirmUpdateAck.UP_FW_ESP109_A2007;
                    upfwtype_new = ReaderType.UpFw_SLR3100;
                    updateflag = true;
                    break;
                case 0xA6:
                    verfwtype = (byte)Reader.Asy_DataMsg.FirmUpdateAck.UP_FW_ESP109_A2007;
                    upfwtype_new = ReaderType.UpFw_SLR5300;
                    updateflag = true;
                    break;
                case 49:
                case 50:
                case 51:
                case 52:
                    verfwtype = (byte)Reader.Asy_DataMsg.FirmUpdateAck.UP_FW_EC20;
                    upfwtype_new = ReaderType.UpFw_E710;
                    updateflag = true;
                    break;

            }

            Thread.Sleep(100);

            // The byte after the main image's CRC names the module firmware type. It must be one
            // of the listed values, and then either 0xEE, accepted for any module, or equal to the
            // type found above.
            byte fileupfwtype = binFile.ReadByte();


            fileposition += 1;

            if (!(fileupfwtype == 0xEE || fileupfwtype == (byte)Reader.Asy_DataMsg.FirmUpdateAck.UP_FW_SR ||
                fileupfwtype == (byte)Reader.Asy_DataMsg.FirmUpdateAck.UP_FW_OEMR ||
                fileupfwtype == (byte)Reader.Asy_DataMsg.FirmUpdateAck.UP_FW_OEM_IJOE_ZYW ||
                fileupfwtype == (byte)Reader.Asy_DataMsg.FirmUpdateAck.UP_FW_ESP109_A2007 ||
                fileupfwtype == 0xF5 ||
                fileupfwtype == (byte)Reader.Asy_DataMsg.FirmUpdateAck.UP_FW_EC20))
                throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.Firmware_file_format_err);

            if (!(fileupfwtype == 0xEE || fileupfwtype == verfwtype))
                throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.Firmware_file_format_err);


            // fwiFlashSector is reused: from here it holds the next 32-bit value, which the
            // updateflag path treats as the module image's byte count.
            fwiFlashSector = ByteIO.ReadU32(binFile);

            fileposition += 4;

            if (updateflag)
            {
                // Module path for the families that set updateflag: ReadyWriteFlash, 128-byte
                // WriteFlash blocks, a CheckFlash over the whole image, then CarrytoProgram, each
                // relayed through ReplayData. If ReadyWriteFlash throws ModuleException, the
                // stream is reopened and the command sent once more, and a non-zero Status then
                // ends the update with WFLASH_ERROR.
                M5eReader.R2000Command.R2000DataCmdReturn dataret = new M5eReader.R2000Command.R2000DataCmdReturn(); 

                // Remembers where the module image starts so it can be reread in full for
                // CheckFlash.
                int restore = (int)binFile.BaseStream.Position;

                try
                {
                    ReplayData(dataret, M5eReader.R2000Command.R2000CmdCode.ReadyWriteFlash, null);
                    Thread.Sleep(500);
                }
                catch (ModuleException)
                {
                    bstream.Close();
                    bstream.Open();
                    ReplayData(dataret, M5eReader.R2000Command.R2000CmdCode.ReadyWriteFlash, null);
                    if ((uint)dataret.Status != 0x00000000)
                    {
                        throw new HardwareAlertException(Reader_ErrCode.WFLASH_ERROR);
                    }
                }

                int remaining = (int)fwiFlashSector;
                // Write and check addresses start at a per-family base; families not matched below
                // keep 0x0010A000. writeloc advances with each block while checkoffset stays at
                // the base.
                UInt32 writeloc = 0x0010A000;
                UInt32 checkoffset = writeloc;


                if (upfwtype_new == ReaderType.UpFw_SLR1100)
                {
                    writeloc = 0x00104000;
                    checkoffset = writeloc;
                }
                else if (upfwtype_new == ReaderType.UpFw_SLR3000 ||
                    upfwtype_new == ReaderType.UpFw_SLR3100 ||
                    upfwtype_new == ReaderType.UpFw_SLR5100 ||
                    upfwtype_new == ReaderType.UpFw_SLR5200 ||
                    upfwtype_new == ReaderType.UpFw_SLR5300)
                {
                    writeloc = 0x08003000;
                    checkoffset = writeloc;
                }
                else if (upfwtype_new == ReaderType.UpFw_E710) 
                {
                    writeloc = 0x08008000;
                    checkoffset = writeloc;
                }
                else if (upfwtype_new == ReaderType.UpFw_SFM2100) 
                {
                    writeloc = 0xb1000000;
                    checkoffset = writeloc;
                }

                int count = 0;
                // Blocks are 128 bytes, and the final one is flagged with issend 0xFF. Example:
                // 300 bytes go as 128 (0), 128 (0) and 44 (0xFF). 256 bytes go as 128 (0) and 128
                // (0xFF), because a remaining count of exactly 128 marks the last block. A short
                // final block must be a multiple of 4 bytes.
                while (remaining > 0)
                {
                    byte[] buff = null;
                    int wlen;
                    byte issend;

                    if (remaining >= 128)
                    {
                        issend = 0;
                        buff = binFile.ReadBytes(128);

                        wlen = 128;

                        if (remaining == 128)
                            issend = 0xff;

                        fileposition += 128;

                        count++;
                    }
                    else
                    {
                        buff = binFile.ReadBytes(remaining);

                        if (buff.Length % 4 != 0)
                            throw new Exception("升级文件长度错误");




                        wlen = remaining;

                        issend = 0xff;

                        fileposition += remaining;

                        count++;
                    }

                    if (buff == null)
                        throw new Exception("读升级文件失败，或升级文件错误");


                    M5eReader.R2000Command.R2000WriteFlashSendData sda = new M5eReader.R2000Command.R2000WriteFlashSendData(issend, writeloc, buff);

                    ReplayData(dataret, M5eReader.R2000Command.R2000CmdCode.WriteFlash, sda.To_CmdData());

                    remaining -= wlen;
                    writeloc += (uint)wlen;

                    if (uiupdate != null)
                    {
                        uiupdate((float)fileposition / (float)filelength);
                    }
                }

                // A fresh reader on the file is moved to the saved offset and the whole module
                // image is read into memory; a short read is tried once more before the method
                // gives up.
                binFile = new BinaryReader(new StreamReader(filename).BaseStream);
                byte[] writeFileArray = new byte[fwiFlashSector];
                binFile.BaseStream.Position = restore;

                int readByte = binFile.Read(writeFileArray, 0, (int)fwiFlashSector);

                if (readByte != fwiFlashSector)
                {
                    readByte = binFile.Read(writeFileArray, 0, (int)fwiFlashSector);
                    if (readByte != fwiFlashSector)
                        throw new Exception("读升级文件失败");
                }

                // The check command carries the start address and the full image bytes.
                M5eReader.R2000Command.R2000CheckFlashSendData cda = new M5eReader.R2000Command.R2000CheckFlashSendData(checkoffset, writeFileArray);

                ReplayData(dataret, M5eReader.R2000Command.R2000CmdCode.CheckFlash, cda.To_CmdData());


                int crepcnt = 0;
                int reval = 0;
                // Makes up to five CarrytoProgram attempts; success is any relayed reply with
                // positive length. OpFaidedException and TimeoutException lead to a 300 ms pause
                // and a cleared receive buffer, and exceptions of other types propagate. After
                // five tries without a reply, bt_write_flash_err is thrown.
                while (crepcnt < 5)
                {
                    crepcnt += 1;

                    try
                    {
                        reval = ReplayData(dataret, M5eReader.R2000Command.R2000CmdCode.CarrytoProgram, null);
                        if (reval > 0) { break; }
                    }
                    catch (ModuleLibrary.OpFaidedException) 
                    {
                        Thread.Sleep(300);
                        bstream.ClearRecvBuffer();
                    }
                    catch (TimeoutException) 
                    {
                        Thread.Sleep(300);
                        bstream.ClearRecvBuffer();
                    }
                }

                if (reval <= 0)
                {
                    throw new ModuleLibrary.OpFaidedException(Reader_ErrCode.bt_write_flash_err);
                }
            }
            else 
            {
                // Path for the other module types: the image begins with two fixed 32-bit marker
                // words, then a major version that must be 2, then the byte count upasize.
                uint hwVersion = ByteIO.ReadU32(binFile);
                uint magic = ByteIO.ReadU32(binFile);

                fileposition += 8;

                if (!(hwVersion == 0x544D2D53 && magic == 0x5061696B))
                    throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);

                uint majorVersion = ByteIO.ReadU32(binFile);

                uint upasize = ByteIO.ReadU32(binFile);

                fileposition += 8;

                if (!(majorVersion == 2))
                    throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);

                System.Diagnostics.Debug.WriteLine("before cmdRelayM5eEraseFlash");
                // Sector 2 is erased first, then written from address 0 in 240-byte chunks; the
                // erase and write commands each carry their own fixed password value.
                cmdRelayM5eEraseFlash(2, 144019745);
                System.Diagnostics.Debug.WriteLine("after cmdRelayM5eEraseFlash");

                uint taddress = 0;
                
                // Each chunk's actual length is subtracted from upasize and added to the address.
                // Running out of file before upasize reaches zero gives an empty read and
                // FAULT_MSG_INVALID_PARAMETER_VALUE.
                while (upasize != 0) 
                {
                    byte[] downbuffer = binFile.ReadBytes(240);

                    fileposition += 240;

                    if (downbuffer.Length == 0) 
                    {
                        throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
                    }

                    cmdRelayM5eWriteFlashSector(2, taddress, downbuffer, 35996688);

                    if (uiupdate != null)
                    {
                        uiupdate((float)fileposition / (float)filelength);
                    }

                    taddress += (uint)downbuffer.Length;
                    upasize -= (uint)downbuffer.Length;
                }
            }

            // Last step for non-package files: the parameter block is rewritten with update flag
            // 0, through the 8 KiB-path command or as a page followed by verification.
            if (ishc32bd) cmdHc32fWriteBtParams(0, fwiFlashAddr, fwiMemLen, crcinbin, fwiMemEntry);
            else
            {
                cmdWriteFlash(readcurpage, 0, packBtParams(0, fwiFlashAddr, fwiMemLen, crcinbin, fwiMemEntry));
                cmdVerifyBtParams();
            }

            binFile.Close();
            file.Close();
        }

        /// <summary>
        /// Update for files starting with 0xFF: main image only, on the page-addressed bootloader.
        /// It does not open the stream before sending the update request; afterwards the link is
        /// closed for 4 s and reopened with a 10 s read timeout. Page layout, parameter writes and
        /// verification match the page path of the other overload. Progress uses the instance's
        /// updatefilesize over allfilesize.
        /// </summary>
        public void FirmwareLoad(string filename, Reader.FirmwareUpdate uiupdate, bool IsUpdateFlag, int allfilesize) 
        {
            UInt16 readcurpage = 0;
            cmdInitUpdateFw();

            Thread.Sleep(1500);

            bstream.Close();
            Thread.Sleep(4000);
            bstream.Open();

            bstream.writeTimeout = 2000;
            bstream.readTimeout = 10000;

            // Page 1023 when the Soft_Version reply carries more than four payload bytes,
            // otherwise page 100; the 8 KiB-page path is not taken by this overload.
            if (HasBootloaderVer()) readcurpage = BTPARAMSPAGESTART_V2;
            else readcurpage = BTPARAMSPAGESTART;

            using StreamReader file = new StreamReader(filename);
            BinaryReader binFile = new BinaryReader(file.BaseStream);

            byte upfwfileformat = binFile.ReadByte();
            // The header is the 0xFF format byte followed by the same three 32-bit values as the
            // other overload, with no marker bytes or run mode.
            if (upfwfileformat != 0xff) throw new OpFaidedException(Reader_ErrCode.Firmware_file_format_err);

            uint fwiMemLen = ByteIO.ReadU32(binFile);

            uint fwiMemEntry = ByteIO.ReadU32(binFile);

            uint fwiFlashAddr = ByteIO.ReadU32(binFile);

            // Uses the same 256-byte page arithmetic from the 1 MiB mark as the other overload.
            uint fwiFlashSector = (fwiFlashAddr - (uint)(1024 * 1024)) / 256;

            uint fwiReadSector = fwiMemLen / 256;

            uint lastsector = 0;

            uint firstwords = 0;

            if (fwiMemLen % 256 != 0)
            {
                lastsector = (fwiFlashAddr - (uint)(1024 * 1024) + fwiMemLen) / 256;

                firstwords = (fwiFlashAddr - (uint)(1024 * 1024) + fwiMemLen) % 256;
            }

            //更新参数


            cmdWriteFlash(readcurpage, 0, packBtParams(1, fwiFlashAddr, fwiMemLen, 0, fwiMemEntry));
            cmdVerifyBtParams();

            for (int i = 0; i < fwiReadSector; i++)
            {
                byte[] content = binFile.ReadBytes(256);

                updatefilesize += 256;

                cmdWriteFlash((UInt16)(fwiFlashSector + i), 0, content);

                if (uiupdate != null)
                {
                    uiupdate((float)updatefilesize / (float)allfilesize);
                }
            }

            if (lastsector != 0)
            {
                byte[] content = binFile.ReadBytes((int)firstwords);

                updatefilesize += (int)firstwords;

                cmdWriteFlash((UInt16)(lastsector), 0, content);
            }

            if (uiupdate != null)
            {
                uiupdate((float)updatefilesize / (float)allfilesize);
            }

            uint crcinbin = ByteIO.ReadU32(binFile);
            // After the image, the parameter block gets the CRC from the file, still with flag 1,
            // and then parameters and image are verified.
            cmdWriteFlash(readcurpage, 0, packBtParams(1, fwiFlashAddr, fwiMemLen, crcinbin, fwiMemEntry));
            cmdVerifyBtParams();
            cmdVerifyFw();

            // Only when IsUpdateFlag is set is the flag cleared and, after 2 s, the firmware
            // booted; otherwise the block keeps flag 1.
            if (IsUpdateFlag)
            {
                cmdWriteFlash(readcurpage, 0, packBtParams(0, fwiFlashAddr, fwiMemLen, crcinbin, fwiMemEntry));
                cmdVerifyBtParams();
                Thread.Sleep(2000);
                cmdBootFirmware();
            }

            binFile.Close();
        }

        /// <summary>
        /// Relays one command built by M5eReader.R2000Command.Get_Build_ToOp_Cmds, using the data
        /// overload only when data is non-null, with timeout 3000 and delay 50 in front,
        /// big-endian. The bootloader reply's length at indices 1–2 is the module answer's length.
        /// A positive length is copied from index 6, passed to getError, whose ModuleException
        /// propagates, and then given to rdcr.GetData. The length is returned, so 0 means the
        /// module answered nothing and this method leaves rdcr untouched.
        /// </summary>
        public int ReplayData(M5eReader.R2000Command.R2000DataCmdReturn rdcr, M5eReader.R2000Command.R2000CmdCode code, byte[] data)
        {
            byte[] cmdd = null;

            if (data == null)
                cmdd = M5eReader.R2000Command.Get_Build_ToOp_Cmds(code);
            else
                cmdd = M5eReader.R2000Command.Get_Build_ToOp_Cmds(code, data);

            List<byte> data2s = new List<byte>();
            UInt16 timeout = 3000;
            UInt16 cmddelay = 50;

            data2s.Add((byte)((timeout >> 8) & 0xff));
            data2s.Add((byte)((timeout) & 0xff));
            data2s.Add((byte)((cmddelay >> 8) & 0xff));
            data2s.Add((byte)((cmddelay) & 0xff));
            data2s.AddRange(cmdd);

            byte[] recvbuffer = SendAndRecvBtMsg(BtMsgCode.Relay_Cmd, data2s.ToArray());

            int relen = (recvbuffer[1] << 8) | recvbuffer[2];

            if (relen > 0)
            {
                byte[] relayresp = new byte[relen];

                Array.Copy(recvbuffer, 6, relayresp, 0, relen);

                try
                {
                    new M5eReader.R2000Command().getError(relayresp);
                }
                catch (ModuleLibrary.ModuleException e)
                {
                    throw e;
                }

                rdcr.GetData(relayresp);
            }

            return relen;
        }
    }
}
