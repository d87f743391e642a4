/*
 * Reads and writes a reader module's stored settings (antenna ports and power, region, frequency
 * table, baud rate, Gen2 protocol options, reader options, upload settings and the auto-run flag)
 * by sending framed requests over the reader's byte stream and decoding the replies. Each public
 * Get_ or Set_ method builds a payload that starts with Subcmd_get or Subcmd_set.
 * Build_ToSubOp_Cmds wraps it in a sub-frame (fixed prefix, AA 40, subcommand code, additive
 * checksum, BB), and Build_ToOp_Cmds wraps that in an outer frame of FF, a length byte, AA and a
 * CRC-16. SendandRev__ writes the frame and getResp2 reads the reply, checking header, opcode, CRC
 * and status; callers then pass it to DataCmdReturn.GetData, and get methods decode its Data with
 * GetValue by subcommand code. All traffic shares the stream and reader stored by the constructor,
 * the module type changes antenna port numbering and power parsing, and set methods return false
 * on a non-zero Status where get methods throw OpFaidedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Collections;
using System.Threading;
using LanmeBex;
using LanmeBex.Gen2;
using DataCmdReturn = LanmeBex.IntegratedReader.DataCmdReturn;


namespace ModuleLibrary
{
    /// <summary>
    /// Each public call is one blocking request/reply exchange on the stored stream, and this class
    /// takes no lock, so callers sharing the stream must keep exchanges from overlapping.
    /// </summary>
    class ModuleSaveParams:IDisposable
    {
        /// <summary>
        /// Byte stream obtained from the reader in the constructor; the write in SendandRev__ and
        /// every read and buffer clear in getResp2 go through it.
        /// </summary>
        internal ByteStream bs;
        /// <summary>
        /// Module model given to the constructor; it decides the SLR1100 antenna port remapping in
        /// the set methods and the SIM-series layout in GetValue's short antenna power reply.
        /// </summary>
        private Reader.Module_Type module;
        private ReaderType logictype;
        /// <summary>
        /// Used here for Serialcommprinter, which receives the hex trace of each frame sent and
        /// each reply received.
        /// </summary>
        M5eReader mreader = null;

        /// <summary>
        /// First byte of every outer frame, and the byte getResp2 requires at the start of a reply.
        /// </summary>
        const byte HeaderCode = 0xFF;
        /// <summary>
        /// Closing byte of each sub-frame, placed after the additive checksum.
        /// </summary>
        const byte Subendcode = 0xBB;
        const byte Cmd_A = 0xAA;
        const UInt16 Cmd_B = 0xAA40;
        /// <summary>
        /// First payload byte of read requests; write requests start with Subcmd_set instead.
        /// </summary>
        const byte Subcmd_get = 0x00;
        const byte Subcmd_set = 0x01;
        /// <summary>
        /// Value sent by Set_AutoApp(true) and compared by GetValue for RUNTOAPP; any other
        /// four-byte value reads back as false.
        /// </summary>
        const uint defval = 0xA5A55A5A;

        /// <summary>
        /// Subcommand codes placed right after AA 40 in a sub-frame; GetValue switches on this
        /// code, read from index 12 of the reply data.
        /// </summary>
        public enum SubCmdCodeE
        {
            RUNTOAPP = 0x04,//执行升级固件
            BAUDRATE = 0x06,//获取波特率
            ANTNPOWER = 0x91,//天线端口及功率
            FRENQENCY = 0x95,//频率表
            REGION = 0x97,
            READERCONFIG = 0x9A,//读写器配置参数
            PROTOCOL = 0x9B,//模块内置协议配置
            RESET = 0xAA,//恢复默认值
            READYUPDATE = 0xAB,//准备升级
            UPLOAD = 0xB0,
        }

        /// <summary>
        /// Parameter selectors for PROTOCOL requests, sent after the 0x05 byte by both
        /// Set_ProtocolConfig and Get_ProtocolConfig.
        /// </summary>
        public enum Param_Protocol
        {
            Gen2_Session = 0x00,
            Gen2_Target = 0x01,
            Gen2_M = 0x02,
            Gen2_Q = 0x12,
        }
        /// <summary>
        /// Parameter selectors for READERCONFIG requests, sent after the 0x01 byte; the value
        /// itself travels as a single byte.
        /// </summary>
        public enum Param_ReaderConf
        {
            Antenna_Identifier = 0x00,
            Transmit_Mode = 0x01,
            Maximum_EPC_Length = 0x02,
            GPIO_Antenna_Switch = 0x03,
            Check_Antenna_Connection = 0x04,
            Record_highest_RSSI = 0x06,
            TagData_Identifier = 0x08,

        }

        /// <summary>
        /// Stores the stream obtained once from the reader here; all later traffic of this object
        /// uses that stored reference.
        /// </summary>
        public ModuleSaveParams(M5eReader reader, Reader.Module_Type rmt, ReaderType rt)
        {
            mreader = reader;
            bs = reader.Getbytestream__();
            module = rmt;
            logictype = rt;
        }

        /// <summary>
        /// Checks only the given mt against the fixed list of SLR and SIM models; it does not
        /// consult the module field, and any type not listed returns false.
        /// </summary>
        public bool issupport(Reader.Module_Type mt)
        {
            if (mt == Reader.Module_Type.MODOULE_SLR1100 ||
                mt == Reader.Module_Type.MODOULE_SLR1200 ||
                mt == Reader.Module_Type.MODOULE_SFM2100 ||
                mt == Reader.Module_Type.MODOULE_SLR5100 ||
                mt == Reader.Module_Type.MODOULE_SLR5200 ||
                mt == Reader.Module_Type.MODOULE_SLR5300 ||
                mt == Reader.Module_Type.MODOULE_SLR5800 ||
                mt == Reader.Module_Type.MODOULE_SLR5900 ||
                mt == Reader.Module_Type.MODOULE_SLR6000 ||
                mt == Reader.Module_Type.MODOULE_SLR6100 ||
                mt == Reader.Module_Type.MODOULE_SIM7100 ||
                mt == Reader.Module_Type.MODOULE_SIM7200 ||
                mt == Reader.Module_Type.MODOULE_SIM7300 ||
                mt == Reader.Module_Type.MODOULE_SIM7400 ||
                mt == Reader.Module_Type.MODOULE_SIM7500 ||
                mt == Reader.Module_Type.MODOULE_SIM7600 ||
                mt == Reader.Module_Type.MODOULE_SIM3100 ||
                mt == Reader.Module_Type.MODOULE_SIM3200 ||
                mt == Reader.Module_Type.MODOULE_SIM3300 ||
                mt == Reader.Module_Type.MODOULE_SIM3400 ||
                mt == Reader.Module_Type.MODOULE_SIM3500 ||
                mt == Reader.Module_Type.MODOULE_SIM3600 ||
                mt == Reader.Module_Type.MODOULE_SIM5100 ||
                mt == Reader.Module_Type.MODOULE_SIM5200 ||
                mt == Reader.Module_Type.MODOULE_SIM5300 ||
                mt == Reader.Module_Type.MODOULE_SIM5400 ||
                mt == Reader.Module_Type.MODOULE_SIM5500 ||
                mt == Reader.Module_Type.MODOULE_SIM5600)
                return true;
            return false;
        }

        /// <summary>
        /// Fixed ten-byte prefix placed in front of every sub-frame; GetSubcrc does not cover it.
        /// </summary>
        private byte[] getMTbytes()
        {
            return new byte[] {0x4d, 0x6f, 0x64, 0x75, 0x6c, 0x65, 0x74, 0x65, 0x63, 0x68 };
        }
        /// <summary>
        /// Additive checksum: the low eight bits of the sum of all bytes. For AA 40 06 00 the sum
        /// is 0xAA + 0x40 + 0x06 = 0xF0, so the checksum is 0xF0.
        /// </summary>
        private byte GetSubcrc(byte[] data)
        {
            int crc = 0;
            for (int i = 0; i < data.Length; i++)
                crc += data[i];
            return (byte)(crc & 0xFF);
        }

        /// <summary>
        /// Feeds the eight bits of ch, most significant first, into the 16-bit register beginner
        /// and returns the new register. For each bit the register's top bit is captured, the
        /// register shifts left with the message bit entering at the bottom, and 0x1021 is XORed in
        /// when the captured bit was 1.
        /// </summary>
        internal static ushort calcCRC8(ushort beginner, byte ch)
        {
            Byte[] crcBytes;
            Byte bit;
            Byte c0 = 0; ;
            c0 = 0x80;
            Byte c1 = 0x00;

            bool[] DCRC = new bool[16];

            // One pass per bit of ch; c0 starts at 0x80 and moves down to 0x01, so bits are fed
            // from high to low.
            for (int i0 = 0; i0 < 8; i0++)
            {
                // GetBytes uses host byte order; on a little-endian host the reverse leaves the
                // high byte first.
                crcBytes = BitConverter.GetBytes(beginner);
                
                Array.Reverse(crcBytes);
                // BitArray numbers bits from the least significant bit of the first byte, so index
                // 0 is at first the lowest bit of the register's high byte.
                BitArray bitArray = new BitArray(crcBytes); 

                for (int i = 0; i < bitArray.Count; i++)
                {
                    DCRC[i] = bitArray[i];
                }
                // Reversing each eight-bit half moves the top bit of the high byte to index 0, so
                // Get(0) below yields bit 15 of the register before the shift.
                Array.Reverse(DCRC, 0, 8);
                Array.Reverse(DCRC, 8, 8);
                for (int j = 0; j < bitArray.Count; j++)
                {
                    bitArray[j] = DCRC[j];
                }
                // GetBytes of a bool gives a single byte, 1 for true and 0 for false.
                bit = BitConverter.GetBytes(bitArray.Get(0))[0];

                // The shift drops bit 15, which is why it was captured into bit first; assigning
                // back to ushort keeps only the low 16 bits.
                beginner <<= 1;
                c1 = (Byte)(ch & c0);
                // The message bit enters as the new lowest bit. Example: ch = 0x80 sets c1 only on
                // the first pass.
                if (c1 != 0)
                {
                    beginner++;
                }
                // Polynomial 0x1021 is applied only when the bit shifted out was 1.
                if (bit != 0)
                {
                    beginner ^= 0x1021;
                }
                c0 >>= 1;
            }
            return beginner;
        }
        /// <summary>
        /// CRC-16 starting from 0xFFFF over the length byte command[1], the byte command[2] and the
        /// command[1] bytes after them. The two trailing CRC slots are outside that range, so their
        /// content at call time does not matter.
        /// </summary>
        internal static Byte[] calcCRC(Byte[] command)
        {
            UInt16 wCrc = 0XFFFF;
            wCrc = calcCRC8(wCrc, command[1]);
            wCrc = calcCRC8(wCrc, command[2]);
            Byte[] data = new Byte[2];
            // With a length of zero only the two bytes after FF are covered, as in the five-byte
            // frame of Build_ToOp_Cmds(SubCmdCodeE).
            if (command[1] != 0)
            {
                for (int i = 0; i < command[1]; i++)
                {
                    wCrc = calcCRC8(wCrc, command[3 + i]);
                }
            }

            // On a little-endian host the reverse returns the CRC high byte first, the order in
            // which the frame builders store it in the last two bytes.
            data = BitConverter.GetBytes(wCrc);
            Array.Reverse(data); //调整高低位
            return data;
        }

        /// <summary>
        /// Builds a sub-frame with no payload: prefix, AA, 40, code, checksum, BB. The checksum is
        /// taken on cmds before it is joined to the prefix list, so it covers AA, 40 and the code
        /// only.
        /// </summary>
        private byte[] Build_ToSubOp_Cmds(SubCmdCodeE udc)
        {
            List<byte> cmds = new List<byte>();
            List<byte> rcmds = new List<byte>();            

            rcmds.AddRange(getMTbytes());   
            cmds.Add(Cmd_A);
            cmds.Add(0x40);
            cmds.Add((Byte)udc);
            cmds.Add(GetSubcrc(cmds.ToArray()));
            cmds.Add(Subendcode);
            rcmds.AddRange(cmds);
            return rcmds.ToArray();

        }

        /// <summary>
        /// Same layout as the overload above with data inserted after the code, so the checksum
        /// covers the data too. Every public Get_ and Set_ method uses this overload, with
        /// Subcmd_get, Subcmd_set or 0x01 as the first data byte.
        /// </summary>
        private byte[] Build_ToSubOp_Cmds(SubCmdCodeE udc, byte[] data)
        {
            List<byte> cmds = new List<byte>();
            List<byte> rcmds = new List<byte>();            

            rcmds.AddRange(getMTbytes());   
            cmds.Add(Cmd_A);
            cmds.Add(0x40);
            cmds.Add((Byte)udc);

            cmds.AddRange(data);

            cmds.Add(GetSubcrc(cmds.ToArray()));
            cmds.Add(Subendcode);
            rcmds.AddRange(cmds);
            return rcmds.ToArray();
        }
        /// <summary>
        /// Wraps a sub-frame into the outer frame FF, length, AA, data, CRC high, CRC low, five
        /// bytes longer than data. The length byte is data.Length cast to byte, so calcCRC covers
        /// the whole payload only when data holds at most 255 bytes.
        /// </summary>
        public Byte[] Build_ToOp_Cmds(Byte[] data)
        {
            Byte[] Cmd = new Byte[5 + data.Length];
            Cmd[0] = HeaderCode;
            Cmd[1] = (Byte)data.Length;
            // 0xAA sits in the opcode slot, and SendandRev__ passes this byte to getResp2 as the
            // opcode the reply must echo.
            Cmd[2] = 0xAA;
            for (int i = 0; i < data.Length; i++)
            {
                Cmd[i + 3] = data[i];
            }
            // Computed while the last two bytes are still zero; calcCRC reads only up to index 2 +
            // length, so they do not affect the result.
            Byte[] crc = calcCRC(Cmd);
            Cmd[Cmd.Length - 2] = crc[0];
            Cmd[Cmd.Length - 1] = crc[1];
            return Cmd;
        }

        /// <summary>
        /// Builds a bare five-byte frame FF 00 code CRC CRC with the subcommand code in the opcode
        /// slot; sent through SendandRev__, the reply must carry that code as its opcode.
        /// </summary>
        public Byte[] Build_ToOp_Cmds(SubCmdCodeE Rcc)
        {
            Byte[] Cmd = new Byte[5];
            Cmd[0] = HeaderCode;
            Cmd[1] = 0x00;
            Cmd[2] = (Byte)Rcc;
            Byte[] data = calcCRC(Cmd);
            Cmd[Cmd.Length - 2] = data[0];
            Cmd[Cmd.Length - 1] = data[1];
            return Cmd;
        }

        /// <summary>
        /// Logs the frame in hex to the console and the reader's printer, writes it, waits time
        /// milliseconds and reads the reply. Each caller in this class passes 0, so reading starts
        /// at once and relies on getResp2's read retries.
        /// </summary>
        internal byte[] SendandRev__(byte[] data, int time)
        {
            // Timestamp with milliseconds; the trace is built before the write, so it shows the
            // frame even when Write throws.
            string info = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "--host to reader:";
            for (int i = 0; i < data.Length; i++)
                info += " " + data[i].ToString("X2");
            Console.WriteLine(info);
            info += "\n";
            mreader.Serialcommprinter(info);

            bs.Write(data, 0, data.Length);
            System.Threading.Thread.Sleep(time);
            // data[2] is the opcode slot of the outer frame; getResp2 throws unless the reply
            // carries the same byte there.
            return getResp2(data[2]);
        }

        /*
         * 发送数据，接收返回数据
         */
        protected byte[] getResp2(byte opcode)
        {
            // Reads one reply frame into a 1000-byte buffer: FF, length, opcode, two status bytes,
            // length data bytes and two CRC bytes, at most 7 + 255 bytes. Throws OpFaidedException
            // for a bad header, wrong opcode or CRC mismatch, and a plain Exception for non-zero
            // status; on success returns exactly 7 + length bytes.
            byte[] msg = new Byte[1000];
            int offset = 0, size = 5, total = 0;
            /* First get the header so we can determine packet length */
            int tryCount = 0;
            // Up to six Read calls to gather the five header bytes; a short read does not throw
            // here, it only writes a debug line and parsing goes on with what arrived.
            do
            {
                total += bs.Read(msg, offset + total, size - total);
            } while ((++tryCount < 6) && (total < size));
            if (total < size)
            {
                System.Diagnostics.Debug.WriteLine("get1 not enough");
            }
            // Finds the first HeaderCode within the first three bytes. The check below demands
            // msg[0] be HeaderCode, so whenever parsing continues this loop has stopped at i = 0
            // and leghead is 0.
            int leghead = 0;
            for (int i = 0; i < 3; i++)
            {
                if (msg[i] == HeaderCode)
                {
                    leghead = i;
                    break;
                }
            }
            //判断头
            if (msg[offset] != HeaderCode)
            {
                //清空端口数据             
                Thread.Sleep(1500);
                // After the 1.5 second wait the receive buffer is cleared so leftover bytes of
                // this bad reply are not read as the start of the next reply.
                bs.ClearRecvBuffer(); 
                throw new OpFaidedException(Reader_ErrCode.interal_Msg_Format_err);
            }
            //判断操作码
            if (msg[2 + leghead] != opcode)
            {
                ////清空端口数据             
                Thread.Sleep(1500);
                // Same wait and flush for a reply whose opcode does not match the request.
                bs.ClearRecvBuffer(); 
                throw new OpFaidedException(Reader_ErrCode.opcode_err);
            }
            // The rest of the frame goes into the buffer right after the five header bytes.
            offset += 5;

            /* Then get the rest of the packet */
            tryCount = 0;
            total = 0;
            // Reads length + 2 bytes (data and CRC) in up to 200 attempts with a 5 ms pause each,
            // at least one second of pauses in all. For a length of 9 it needs 11 more bytes.
            do
            {
                total += bs.Read(msg, offset + total, msg[1 + leghead] + 2 - total);
                Thread.Sleep(5);
            } while ((++tryCount < 200) && (total < msg[1+leghead] + 2));
            if (total < msg[1 + leghead] + 2)
            {
                System.Diagnostics.Debug.WriteLine("get2 not enough");
            }
            //重新拼出完整的
            byte[] reply = new byte[7 + msg[1 + leghead]];
            // Copies header, data and CRC into an exact-size reply; a length byte of 9 gives a
            // 16-byte reply.
            Array.Copy(msg, leghead, reply, 0, reply.Length);

            string info = DateTime.Now.ToString() + "--reader to host:";
            for (int i = 0; i < reply.Length; i++)
                info += " " + reply[i].ToString("X2"); 
            Console.WriteLine(info);
            info += "\n";
            mreader.Serialcommprinter(info);

            //判断CRC
            byte[] crc = new byte[2];

            // CRC input is every byte except the last two; the received CRC is compared as a
            // 16-bit value with the one calcReturnCRC computes.
            byte[] crcInput = new byte[reply.Length - 2];
            Array.Copy(reply, 0, crcInput, 0, crcInput.Length);
            crc = r902Command.calcReturnCRC(crcInput);

            if (ByteConv.ToU16(reply, reply.Length - 2) != ByteConv.ToU16(crc, 0))
            {
                ////清空端口数据             
                Thread.Sleep(1500);
                // Same buffer flush as for a bad header before the CRC error is thrown.
                bs.ClearRecvBuffer();
                throw new OpFaidedException(Reader_ErrCode.MSG_CRC_ERROR);
            }
            // Both status bytes are non-negative, so their sum is zero only when both are zero.
            // Example: status 04 00 throws with message error:0400. No flush is done here because
            // the whole frame was already read.
            if (reply[3] + reply[4] != 0x00)//判断状态
            {
                throw new Exception("error:" + reply[3].ToString("X2") + reply[4].ToString("X2"));
            }
            return reply;
        }

        /// <summary>
        /// Decodes a reply's data by the subcommand code at index 12, with values from index 14. In
        /// a frame from Build_ToSubOp_Cmds those are the positions after the ten-byte prefix and AA
        /// 40: code at 12, get/set byte at 13. A 0x5A at index 14, the byte the set methods send
        /// for defaults, is returned as a marker for several codes. Returns null for RESET,
        /// READYUPDATE, unlisted codes and unmatched layouts.
        /// </summary>
        protected object GetValue(byte[] data)
        {
            SubCmdCodeE code = (SubCmdCodeE)data[12];
            int iRe = 14;
            LanmeBex.Region rg;
            switch (code)
            {
                // Layout is chosen by n, the byte count from index 14 to the end: a leading 0x5A
                // gives {0x5A, 0, 0}; n from 24 to 59 gives 17 values, 60 to 99 gives 36, 116 and
                // up gives 68; any other n takes the short single-entry path.
                case SubCmdCodeE.ANTNPOWER:
                    {
                        UInt16[] val;
                        if (data[iRe] == 0x5A)
                        {
                            val = new UInt16[3];
                            val[0] = 0x5A;
                            val[1] = 0;
                            val[2] = 0;
                        }
                        else
                        {
                            // One leading byte, then seven-byte entries of a port byte and three
                            // two-byte values high first, the order in which Set_Ant_Power_Time
                            // writes read power, write power and time. Four entries need 1 + 28 =
                            // 29 bytes and fill all 17 slots.
                            if (data.Length - iRe >= 24 && data.Length - iRe < 60)
                            {
                                #region 8dbm，数据长度为28
                                val = new UInt16[17];
                                val[0] = data[iRe++];
                                int count = 1;
                                do
                                {
                                    val[count++] = data[iRe++];
                                    val[count++] = (UInt16)((data[iRe] << 8) | (data[iRe + 1]));
                                    val[count++] = (UInt16)((data[iRe+2] << 8) | (data[iRe + 3]));
                                    val[count++] = (UInt16)((data[iRe+4] << 8) | (data[iRe + 5]));
                                    iRe += 6;
                                    // Right after the third entry, the three values of the second
                                    // entry (slots 6 to 8) and of the third (slots 10 to 12) are
                                    // exchanged while their port bytes in slots 5 and 9 stay; this
                                    // runs regardless of module.
                                    if (count == 13)
                                    {
                                        UInt16 tmp = val[6];
                                        val[6] = val[10];
                                        val[10] = tmp;
                                        tmp = val[7];
                                        val[7] = val[11];
                                        val[11] = tmp;
                                        tmp = val[8];
                                        val[8] = val[12];
                                        val[12] = tmp;
                                    }
                                } while (iRe < data.Length); 
                                #endregion
                            }
                            else if (data.Length - iRe >= 60 && data.Length - iRe < 100)
                            {
                                #region 16dbm，数据长度为58
                                // Four leading bytes, then seven-byte entries stored as port plus
                                // three values; eight entries give 4 + 8 × 4 = 36 slots from 4 +
                                // 56 = 60 bytes.
                                val = new UInt16[36];
                                int count = 0;
                                val[count++] = data[iRe++];
                                val[count++] = data[iRe++];
                                val[count++] = data[iRe++];
                                val[count++] = data[iRe++];
                                do
                                {
                                    val[count++] = data[iRe++];
                                    val[count++] = (UInt16)((data[iRe] << 8) | (data[iRe + 1]));
                                    val[count++] = (UInt16)((data[iRe + 2] << 8) | (data[iRe + 3]));
                                    val[count++] = (UInt16)((data[iRe + 4] << 8) | (data[iRe + 5]));
                                    iRe += 6;
                                } while (iRe < data.Length);


                                #endregion
                            }
                            else if (data.Length - iRe >= 116)
                            {
                                #region 16dbm，数据长度为116
                                // Same layout with sixteen entries: 4 + 16 × 4 = 68 slots from 4 +
                                // 112 = 116 bytes.
                                val = new UInt16[68];
                                int count = 0;
                                val[count++] = data[iRe++];
                                val[count++] = data[iRe++];
                                val[count++] = data[iRe++];
                                val[count++] = data[iRe++];
                                do
                                {
                                    val[count++] = data[iRe++];
                                    val[count++] = (UInt16)((data[iRe] << 8) | (data[iRe + 1]));
                                    val[count++] = (UInt16)((data[iRe + 2] << 8) | (data[iRe + 3]));
                                    val[count++] = (UInt16)((data[iRe + 4] << 8) | (data[iRe + 5]));
                                    iRe += 6;  
                                } while (iRe < data.Length);
                                #endregion
                            }
                            else
                            {
                                #region 22dbm，数据长度24

                                // Short single-entry layout. For SIM models the four bytes at 14
                                // to 17 are skipped and later decoded into val[4] and val[5] as
                                // two values high first; other models skip three bytes. Then
                                // val[0] is the port byte and val[1] to val[3] the three values,
                                // so for SIM the port is at 18 and the values at 19 to 24.
                                bool b_AntB = false;
                                int iPos = 0;                                
                                if (module == Reader.Module_Type.MODOULE_SIM7100 ||
                                    module == Reader.Module_Type.MODOULE_SIM7200 ||
                                    module == Reader.Module_Type.MODOULE_SIM7300 ||
                                    module == Reader.Module_Type.MODOULE_SIM7400 ||
                                    module == Reader.Module_Type.MODOULE_SIM7500 ||
                                    module == Reader.Module_Type.MODOULE_SIM7600 ||
                                    module == Reader.Module_Type.MODOULE_SIM3100 ||
                                    module == Reader.Module_Type.MODOULE_SIM3200 ||
                                    module == Reader.Module_Type.MODOULE_SIM3300 ||
                                    module == Reader.Module_Type.MODOULE_SIM3400 ||
                                    module == Reader.Module_Type.MODOULE_SIM3500 ||
                                    module == Reader.Module_Type.MODOULE_SIM3600 ||
                                    module == Reader.Module_Type.MODOULE_SIM5100 ||
                                    module == Reader.Module_Type.MODOULE_SIM5200 ||
                                    module == Reader.Module_Type.MODOULE_SIM5300 ||
                                    module == Reader.Module_Type.MODOULE_SIM5400 ||
                                    module == Reader.Module_Type.MODOULE_SIM5500 ||
                                    module == Reader.Module_Type.MODOULE_SIM5600)
                                {
                                    val = new UInt16[6];
                                    iPos = iRe;
                                    iRe += 4;
                                    b_AntB = true;
                                }
                                else
                                {
                                    val = new UInt16[4];
                                    iRe += 3;

                                }                                
                                val[0] = data[iRe++];
                                val[1] = (UInt16)((data[iRe] << 8) | (data[iRe + 1]));
                                val[2] = (UInt16)((data[iRe + 2] << 8) | (data[iRe + 3]));
                                val[3] = (UInt16)((data[iRe + 4] << 8) | (data[iRe + 5]));
                                if (b_AntB)
                                {
                                    val[4] = (UInt16)((data[iPos] << 8) | (data[iPos + 1]));
                                    val[5] = (UInt16)((data[iPos+2] << 8) | (data[iPos+3]));
                                }
                                #endregion
                            }
                        }

                        return val;
                    }
                // 0x5A returns the int 0x5A; 0x01 returns the four following bytes as one
                // big-endian int; any other first byte makes the reply a list of big-endian 32-bit
                // values starting at index 14 itself, so that byte is the high byte of the first
                // value.
                case SubCmdCodeE.FRENQENCY:
                    {
                        if (data[iRe] == 0x5A)
                            return 0x5A;
                        if (data[iRe] == 0x01)//自动
                        {
                            return data[iRe + 1] << 24 | data[iRe + 2] << 16 | data[iRe + 3] << 8 | data[iRe + 4];
                        }
                        else
                        {
                            List<UInt32> val = new List<uint>();
                            for (int i = iRe; i < data.Length; i = i + 4)
                            {
                                val.Add(((UInt32)(data[i])) << 24 | ((UInt32)data[i + 1]) << 16 | ((UInt32)data[i + 2] << 8) | (data[i + 3]));
                            }
                            return val.ToArray();
                        }
                    }
                // Four bytes from index 14, high byte first; 00 01 C2 00 gives 115200.
                case SubCmdCodeE.BAUDRATE:
                    return data[iRe] << 24 | data[iRe + 1] << 16 | data[iRe + 2] << 8 | data[iRe + 3];
                // After 0x05, index 15 selects the parameter and the bytes from index 16 hold its
                // value in the layout Set_ProtocolConfig writes.
                case SubCmdCodeE.PROTOCOL:
                    {
                        if (data[iRe] == 0x5A)
                        {
                            return 0x5A;
                        }
                        if (data[iRe] == 0x05)
                            switch ((Param_Protocol)data[iRe + 1])
                            {
                                case Param_Protocol.Gen2_Session:
                                    return (Session)data[iRe + 2];
                                // Two bytes decide the target: 00 00 is AB, 00 then non-zero is
                                // BA, non-zero then 00 is A, otherwise B. Set_ProtocolConfig
                                // writes 00 00 for val 2, 00 01 for other values above 1, and 01
                                // followed by val for 0 and 1.
                                case Param_Protocol.Gen2_Target:
                                    if (data[iRe + 2] == 0x00)
                                    {
                                        if (data[iRe + 3] == 0x00)
                                            return Target.AB;
                                        return Target.BA;
                                    }
                                    else
                                    {
                                        if (data[iRe + 3] == 0x00)
                                            return Target.A;
                                        return Target.B;
                                    }
                                case Param_Protocol.Gen2_M:
                                    return (int)data[iRe + 2];
                                // A first byte of 00 means dynamic Q and returns -1; otherwise the
                                // next byte is the fixed Q value.
                                case Param_Protocol.Gen2_Q:
                                    if (data[iRe + 2] == 0x00)//开启动态
                                    {                                        
                                        return -1;
                                    }
                                    return (int)data[iRe + 3];
                            }                        
                        // Reached when index 14 holds neither 0x5A nor 0x05, or the selector is
                        // not one of the four; the method then returns null.
                        break;
                    }
                // After 0x01 the selector at index 15 is skipped and the one-byte value at index
                // 16 is returned; any other leading byte falls through to null.
                case SubCmdCodeE.READERCONFIG:
                    {
                        if (data[iRe] == 0x5A)
                        {
                            return 0x5A;
                        }
                        if (data[iRe] == 0x01)
                            return (int)data[iRe + 2];
                    }
                    break;
                case SubCmdCodeE.READYUPDATE:                    
                    break;
                // Inverse of Set_Region's code table with two extras: 0x5A, sent for defaults,
                // reads as NA, and any unlisted code, including the 0xFF Set_Region sends for
                // unlisted regions, reads as OPEN.
                case SubCmdCodeE.REGION:
                    rg = LanmeBex.Region.OPEN;
                    if (data[iRe] == 0x01)
                        rg = (LanmeBex.Region.NA);
                    else if (data[iRe] == 0x06)
                        rg = (LanmeBex.Region.PRC);
                    else if (data[iRe] == 0x08)
                        rg = LanmeBex.Region.EU3;
                    else if (data[iRe] == 0x0a)
                        rg = (LanmeBex.Region.PRC2);
                    else if (data[iRe] == 0x5a)
                        rg = (LanmeBex.Region.NA);
                    else if (data[iRe] == 0x03)
                        rg = (LanmeBex.Region.KR);
                    else if (data[iRe] == 0x05)
                        rg = (LanmeBex.Region.JP);
                    else if (data[iRe] == 0x04)
                        rg = (LanmeBex.Region.IN);
                    else
                        rg = (LanmeBex.Region.OPEN);
                    return rg;
                case SubCmdCodeE.RESET:
                    break;
                // True only when the four bytes from index 14 equal defval, the value
                // Set_AutoApp(true) sends.
                case SubCmdCodeE.RUNTOAPP:
                    {
                        UInt32 app = (UInt32)((data[iRe] << 24) | (data[iRe + 1] << 16) | (data[iRe + 2] << 8) | (data[iRe + 3]));
                        if (app == defval)
                            return true;
                        return false;
                    }                    
                // Copies exactly nine bytes, the packed form Get_UploadConfig splits into six
                // numbers.
                case SubCmdCodeE.UPLOAD:
                    {
                        byte[] val = new byte[9];
                        for (int i = 0; i < 9; i++)
                            val[i] = data[iRe + i];
                        return val;
                    }
                default:
                    break;
            }
            return null;
        }
        /*
         * 串口控制，保存各参数
        */

        public bool Set_AutoApp(bool val)
        {
            // Payload is Subcmd_set followed by defval for true or zero for false as four bytes,
            // high first on a little-endian host. A non-zero DataCmdReturn status gives false;
            // header, opcode, CRC and reply status errors from getResp2 arrive as exceptions
            // instead.
            List<byte> data = new List<byte>();
            data.Add(Subcmd_set);
            UInt32 val32 = val?defval:0x00;
            byte[] datalen = BitConverter.GetBytes(val32);
            Array.Reverse(datalen);////高低位转换
            data.AddRange(datalen);
            byte[] cmds = Build_ToSubOp_Cmds(SubCmdCodeE.RUNTOAPP, data.ToArray());
            byte[] cmd = Build_ToOp_Cmds(cmds);            
            DataCmdReturn re = new DataCmdReturn();
            re.GetData(SendandRev__(cmd, 0));
            if (re.Status != 0) return false;
            else
                return true;
        }

        /// <summary>
        /// Sends Subcmd_get alone; the bool cast relies on GetValue's RUNTOAPP branch.
        /// </summary>
        public bool Get_AutoApp()
        {
            byte[] data = { Subcmd_get };
            byte[] cmds = Build_ToSubOp_Cmds(SubCmdCodeE.RUNTOAPP, data);
            byte[] cmd = Build_ToOp_Cmds(cmds);            
            DataCmdReturn re = new DataCmdReturn();
            re.GetData(SendandRev__(cmd, 0));
            if (re.Status != 0) throw new OpFaidedException(Reader_ErrCode.OPFAILED);
            return (bool)(GetValue(re.Data));
        }

        /// <summary>
        /// Sends the rate as four bytes high first, so 115200 goes out as 00 01 C2 00. This class
        /// does not change the stream's own rate afterwards.
        /// </summary>
        public bool Set_Baudrate(int val)
        {
            List<byte> data = new List<byte>();
            data.Add(Subcmd_set);
            byte[] datalen = BitConverter.GetBytes(val);
            Array.Reverse(datalen);////高低位转换
            data.AddRange(datalen);
            byte[] cmds = this.Build_ToSubOp_Cmds(SubCmdCodeE.BAUDRATE, data.ToArray());
            byte[] cmd = this.Build_ToOp_Cmds(cmds);

            DataCmdReturn re = new DataCmdReturn();
            re.GetData(this.SendandRev__(cmd, 0));
            if (re.Status != 0) return false;
            return true;
        }

        /// <summary>
        /// Returns the four-byte big-endian rate decoded by GetValue's BAUDRATE case.
        /// </summary>
        public int Get_Baudrate()
        {
            byte[] data = { Subcmd_get };
            byte[] cmds = this.Build_ToSubOp_Cmds(SubCmdCodeE.BAUDRATE, data);
            byte[] cmd = this.Build_ToOp_Cmds(cmds);

            DataCmdReturn re = new DataCmdReturn();
            re.GetData(this.SendandRev__(cmd, 0));
            if (re.Status != 0) throw new OpFaidedException(Reader_ErrCode.OPFAILED);
            return (int)(GetValue(re.Data));
        }

        /// <summary>
        /// Payload: Subcmd_set, a length byte, 0x91, 0x04, then one seven-byte entry per element of
        /// rpower (port, read power, write power, time, each value two bytes high first). wpower
        /// and time are indexed by the same counter, so they need at least as many elements as
        /// rpower. With isdef only 0x5A follows Subcmd_set.
        /// </summary>
        public bool Set_Ant_Power_Time(UInt16[] rpower, UInt16[] wpower, UInt16[] time, bool isdef)
        {
           List<byte> data = new List<byte>();
           data.Add(Subcmd_set);
                 if (isdef)
                    data.Add(0x5A);//恢复默认值，后面不需要其他数据
                else
                {
                    // Placeholder for the length byte, overwritten once all entries are added.
                    data.Add(0x00);
                    data.Add(0x91);
                    data.Add(0x04);

                    // i is the zero-based position in rpower. The port is i + 1, except on SLR1100
                    // where position 1 goes to port 3 and position 2 to port 2, so positions 0 to
                    // 3 become ports 1, 3, 2, 4.
                    int i = 0;
                    foreach (UInt16 p in rpower)
                    {
                        //模块中1100天线1为ANT2 ,天线2为ANT3，下位机兼容这个事实，上层统一按顺序给数据，下位机自动转换为正确的
                        if (i == 1 && module == Reader.Module_Type.MODOULE_SLR1100)
                            data.Add((Byte)(i + 2));
                        else if (i == 2 && module == Reader.Module_Type.MODOULE_SLR1100)
                            data.Add((Byte)(i));
                        else
                            data.Add((Byte)(i + 1));
                        byte[] rpowerlen = BitConverter.GetBytes(p);
                        Array.Reverse(rpowerlen);////高低位转换
                        data.AddRange(rpowerlen);
                        byte[] wpowerlen = BitConverter.GetBytes(wpower[i]);
                        Array.Reverse(wpowerlen);////高低位转换
                        data.AddRange(wpowerlen);
                        byte[] timelen = BitConverter.GetBytes(time[i]);
                        Array.Reverse(timelen);////高低位转换
                        data.AddRange(timelen);
                        i++;
                    }//foreach
                    // Length counts every byte after 0x91, the 0x04 and all entries: data.Count
                    // minus Subcmd_set, the length byte and 0x91. Four antennas give 4 + 28 = 32
                    // bytes, so the length is 29. The byte cast stays exact up to 36 entries (1 +
                    // 252 = 253).
                    data[1] = (byte)(data.Count - 3);
                }//else
            byte[] cmds = Build_ToSubOp_Cmds(SubCmdCodeE.ANTNPOWER, data.ToArray());
            byte[] cmd = Build_ToOp_Cmds(cmds);

            DataCmdReturn re = new DataCmdReturn();
            re.GetData(SendandRev__(cmd, 0));
            if (re.Status != 0) return false;
            return true;
        }
        /// <summary>
        /// The array's length and meaning follow GetValue's ANTNPOWER case; a 0x5A reply comes back
        /// as {0x5A, 0, 0}.
        /// </summary>
        public UInt16[] Get_Ant_Power_Time()
        {
            byte[] data = { Subcmd_get };
            byte[] cmds = Build_ToSubOp_Cmds(SubCmdCodeE.ANTNPOWER, data);
            byte[] cmd = Build_ToOp_Cmds(cmds);
            
            DataCmdReturn re = new DataCmdReturn();
            re.GetData(SendandRev__(cmd, 0));
            if (re.Status != 0) throw new OpFaidedException(Reader_ErrCode.OPFAILED);
            return (UInt16[])(GetValue(re.Data));
        }

        /// <summary>
        /// Same header as the power setter but with 0x02, then each port as two identical bytes; on
        /// SLR1100 ports 2 and 3 are exchanged, so ant {1, 2} sends 01 01 03 03 there. The length
        /// byte is data.Count − 3, which for two ports is 1 + 4 = 5.
        /// </summary>
        public bool Set_Ant_Port(int[] ant, bool isdef)
        {
            List<byte> data = new List<byte>();
            data.Add(Subcmd_set);
            if (isdef)
                data.Add(0x5A);//恢复默认值，后面不需要其他数据
            else
            {
                data.Add(0x00);
                data.Add(0x91);
                data.Add(0x02);

                foreach (int p in ant)
                {
                    if (p == 2 && module == Reader.Module_Type.MODOULE_SLR1100)
                    {
                        data.Add(0x03);
                        data.Add(0x03);
                    }
                    else if (p == 3 && module == Reader.Module_Type.MODOULE_SLR1100)
                    {
                        data.Add(0x02);
                        data.Add(0x02);
                    }
                    else
                    {
                        data.Add((Byte)p);
                        data.Add((Byte)p);
                    }
                }
                data[1] = (byte)(data.Count - 3);
            }//else

            byte[] cmds = Build_ToSubOp_Cmds(SubCmdCodeE.ANTNPOWER, data.ToArray());
            byte[] cmd = Build_ToOp_Cmds(cmds);

            DataCmdReturn re = new DataCmdReturn();
            re.GetData(SendandRev__(cmd, 0));
            if (re.Status != 0) return false;
            return true;
        }

        /// <summary>
        /// Returns a LanmeBex.Region boxed as object, decoded by GetValue's REGION case.
        /// </summary>
        public object Get_Region()
        {
            byte[] data = { Subcmd_get };
            byte[] cmds = this.Build_ToSubOp_Cmds(SubCmdCodeE.REGION, data);
            byte[] cmd = this.Build_ToOp_Cmds(cmds);

            DataCmdReturn re = new DataCmdReturn();
            re.GetData(this.SendandRev__(cmd, 0));
            if (re.Status != 0)
                throw new OpFaidedException(Reader_ErrCode.OPFAILED);
            return GetValue(re.Data);
        }
        

        /// <summary>
        /// Sends a one-byte region code after Subcmd_set, or 0x5A for defaults; regions outside the
        /// table go out as 0xFF.
        /// </summary>
        public bool Set_Region(LanmeBex.Region reg, bool isdef)
        {
            List<byte> data = new List<byte>();
            data.Add(Subcmd_set);
            if (isdef)
            {
                data.Add(0x5A);
            }
            else
            {
                if (reg == LanmeBex.Region.NA)
                    data.Add(0x01 );
                else if (reg == LanmeBex.Region.PRC)
                    data.Add(0x06);
                else if (reg == LanmeBex.Region.EU3)
                    data.Add(0x08);
                else if (reg == LanmeBex.Region.PRC2)
                    data.Add(0x0a);
                else if (reg == LanmeBex.Region.JP)
                    data.Add(0x05);
                else if (reg == LanmeBex.Region.KR)
                    data.Add(0x03);
                else if (reg == LanmeBex.Region.IN)
                    data.Add(0x04);
                else
                    data.Add(0xff);

            }
            byte[] cmds = this.Build_ToSubOp_Cmds(SubCmdCodeE.REGION, data.ToArray());
            byte[] cmd = this.Build_ToOp_Cmds(cmds);

            DataCmdReturn re = new DataCmdReturn();
            re.GetData(this.SendandRev__(cmd, 0));
            if (re.Status != 0)
                return false;
            return true;
        }

        /// <summary>
        /// Manual frequency table: a length byte of rs.Length × 4, 0x95, then each value as four
        /// bytes high first; two values send 08 95 and eight value bytes. The length is a byte
        /// cast, exact for up to 63 values (252 bytes).
        /// </summary>
        public bool Set_Frenqency(int[] val, bool isdef)
        {
            List<byte> data = new List<byte>();
            data.Add(Subcmd_set);
            if (isdef)//恢复默认值，后面不需要其他数据
                data.Add(0x5A);
            else
            {
                int[] rs = val;
                data.Add((byte)(rs.Length * 4));//手动模式
                data.Add(0x95);
                foreach (int p in rs)
                {
                    byte[] ain = BitConverter.GetBytes(p);
                    Array.Reverse(ain);////高低位转换
                    data.AddRange(ain);
                }
            }
            byte[] cmds = this.Build_ToSubOp_Cmds(SubCmdCodeE.FRENQENCY, data.ToArray());
            byte[] cmd = this.Build_ToOp_Cmds(cmds);

            DataCmdReturn re = new DataCmdReturn();
            re.GetData(this.SendandRev__(cmd, 0));            
            if (re.Status != 0)
                return false;
            return true;
        }

        /// <summary>
        /// An int result from GetValue, either 0x5A or the automatic-mode value, is returned as an
        /// empty array; otherwise the list of values is returned.
        /// </summary>
        public uint[] Get_Frenqency()
        {
            byte[] data = { Subcmd_get };
            byte[] cmds = this.Build_ToSubOp_Cmds(SubCmdCodeE.FRENQENCY, data);
            byte[] cmd = this.Build_ToOp_Cmds(cmds);

            DataCmdReturn re = new DataCmdReturn();
            re.GetData(this.SendandRev__(cmd, 0));
            if (re.Status != 0) throw new OpFaidedException(Reader_ErrCode.OPFAILED);
            object val = GetValue(re.Data);
            if (val is int)
            {

                return new uint[0];///自动模式，暂不支持
            }
            else
                return (uint[])val;
            
        }
        /// <summary>
        /// Automatic mode: fixed 05, 0x95, the 0x01 marker, then val as four bytes high first.
        /// </summary>
        public bool Set_Frenqency_time(int val, bool isdef)
        {
            List<byte> data = new List<byte>();
            data.Add(Subcmd_set);
            if (isdef)//恢复默认值，后面不需要其他数据
                data.Add(0x5A);
            else
            {
                data.Add(0x05);//长度
                data.Add(0x95);
                data.Add(0x01);//提交自动计算
                byte[] ain = BitConverter.GetBytes(val);
                Array.Reverse(ain);////高低位转换
                data.AddRange(ain);
            }
            byte[] cmds = this.Build_ToSubOp_Cmds(SubCmdCodeE.FRENQENCY, data.ToArray());
            byte[] cmd = this.Build_ToOp_Cmds(cmds);

            DataCmdReturn re = new DataCmdReturn();
            re.GetData(this.SendandRev__(cmd, 0));
            if (re.Status != 0)
                return false;
            return true;
        }

        /// <summary>
        /// Adds 0x01 after Subcmd_get to ask for the automatic-mode value; a GetValue result of
        /// 0x5A becomes -1.
        /// </summary>
        public int Get_Frenqency_time()
        {
            byte[] data = { Subcmd_get, (byte)0x01 };
            byte[] cmds = this.Build_ToSubOp_Cmds(SubCmdCodeE.FRENQENCY, data);
            byte[] cmd = this.Build_ToOp_Cmds(cmds);

            DataCmdReturn re = new DataCmdReturn();
            re.GetData(this.SendandRev__(cmd, 0));
            if (re.Status != 0) throw new OpFaidedException(Reader_ErrCode.OPFAILED);
            int val = (Int32)(GetValue(re.Data));
            if (val == 0x5A)
                return -1;///不支持自动计算时间
            return val;
        }
        /// <summary>
        /// Sends 0x01, the selector and the low byte of val, so a val of 300 (0x12C) goes out as
        /// 0x2C.
        /// </summary>
        public bool Set_ReaderConfig(Param_ReaderConf rcf, int val, bool isdef)
        {
            List<byte> data = new List<byte>();
            data.Add(Subcmd_set);

            if (isdef)//如果是默认
                data.Add(0x5A);
            else
            {
                data.Add(0x01);
                data.Add((byte)rcf);
                data.Add((byte)val);
            }
            byte[] cmds = this.Build_ToSubOp_Cmds(SubCmdCodeE.READERCONFIG, data.ToArray());
            byte[] cmd = this.Build_ToOp_Cmds(cmds);

            DataCmdReturn re = new DataCmdReturn();
            re.GetData(this.SendandRev__(cmd, 0));
            if (re.Status != 0)
                return false;
            return true;
        }
        /// <summary>
        /// Request carries 0x01 and the selector; the result is either 0x5A or the one-byte value
        /// GetValue takes from index 16.
        /// </summary>
        public int Get_ReaderConfig(Param_ReaderConf rcf)
        {
            byte[] data = { Subcmd_get, (byte)0x01, (byte)rcf };
            byte[] cmds = this.Build_ToSubOp_Cmds(SubCmdCodeE.READERCONFIG, data);
            byte[] cmd = this.Build_ToOp_Cmds(cmds);

            DataCmdReturn re = new DataCmdReturn();
            re.GetData(this.SendandRev__(cmd, 0));
            if (re.Status != 0) throw new OpFaidedException(Reader_ErrCode.OPFAILED);
            int ret = (int)(GetValue(re.Data));
            if(ret == 0x5A)
                return 0x5A;
            return ret;
        }

        /// <summary>
        /// Sends 0x05, the selector, then a value whose form depends on the selector; a selector
        /// outside the four cases sends no value bytes.
        /// </summary>
        public bool Set_ProtocolConfig(Param_Protocol rcf, int val, bool isdef)
        {
            List<byte> data = new List<byte>();
            data.Add(Subcmd_set);
            if(isdef)
                  data.Add(0x5A);
            else
            {
                data.Add(0x05);
                data.Add((byte)rcf);
                switch (rcf)
                {
                    case Param_Protocol.Gen2_Session:
                    case Param_Protocol.Gen2_M:
                        data.Add((byte)val);
                        break;
                    // -1 asks for dynamic Q and sends 00; any other val sends 01 and the low byte
                    // of val.
                    case Param_Protocol.Gen2_Q:
                        if (val == -1)//开启动态
                            data.Add(0x00);
                        else
                        {
                            data.Add(0x01);
                            data.Add((byte)val);
                        }
                        break;
                    // 0 and 1 go out as 01 then val, 2 as 00 00, any other val as 00 01; GetValue
                    // reads these back as A, B, AB and BA.
                    case Param_Protocol.Gen2_Target:
                        if (val == 0 || val == 1)
                        {
                            data.Add(0x01);
                            data.Add((byte)val);
                        }
                        else
                        {
                            data.Add(0x00);
                            if (val == 2)
                                data.Add(0x00);
                            else
                                data.Add(0x01);
                        }
                        break;
                }
            }

            byte[] cmds = this.Build_ToSubOp_Cmds(SubCmdCodeE.PROTOCOL, data.ToArray());
            byte[] cmd = this.Build_ToOp_Cmds(cmds);

            DataCmdReturn re = new DataCmdReturn();
            re.GetData(this.SendandRev__(cmd, 0));
            if (re.Status != 0)
                return false;
            return true;
        }
        /// <summary>
        /// Sends 0x05 and the selector; the result is GetValue's PROTOCOL value cast to int, with
        /// 0x5A passed through for defaults.
        /// </summary>
        public object Get_ProtocolConfig(Param_Protocol rcf)
        {
            byte[] data = { Subcmd_get, (byte)0x05, (byte)rcf };
            byte[] cmds = this.Build_ToSubOp_Cmds(SubCmdCodeE.PROTOCOL, data);
            byte[] cmd = this.Build_ToOp_Cmds(cmds);

            DataCmdReturn re = new DataCmdReturn();
            re.GetData(this.SendandRev__(cmd, 0));
            if (re.Status != 0) throw new OpFaidedException(Reader_ErrCode.OPFAILED);
            int val = (int)(GetValue(re.Data));
            if (val == 0x5A)
                return 0x5A;
            return val;
        }

        /// <summary>
        /// Splits the nine bytes into six ints: one two-byte value high first, three single bytes,
        /// then two more two-byte values. Example: 01 F4 02 03 04 00 0A 00 14 gives {500, 2, 3, 4,
        /// 10, 20}.
        /// </summary>
        public object Get_UploadConfig()
        {
            byte[] data = { Subcmd_get};
            byte[] cmds = this.Build_ToSubOp_Cmds(SubCmdCodeE.UPLOAD, data);
            byte[] cmd = this.Build_ToOp_Cmds(cmds);

            DataCmdReturn re = new DataCmdReturn();
            re.GetData(this.SendandRev__(cmd, 0));
            if (re.Status != 0)
                throw new OpFaidedException(Reader_ErrCode.OPFAILED);
            byte[] upval = (byte[])GetValue(re.Data);
            int[] retdata = new int[6];
            int orgup = 0;
            retdata[orgup++] = ((upval[0] << 8) |(upval[1]));
            retdata[orgup++] = upval[2];
            retdata[orgup++] = upval[3];
            retdata[orgup++] = upval[4];
            retdata[orgup++] = ((upval[5] << 8) | (upval[6]));
            retdata[orgup++] = ((upval[7] << 8) | (upval[8]));
           
            return retdata;
        }
        /// <summary>
        /// Inverse of Get_UploadConfig, so ival needs at least six entries. ival[0], ival[4] and
        /// ival[5] go out as their low 16 bits high first and the others as their low byte, nine
        /// bytes after Subcmd_set; 500 becomes 01 F4.
        /// </summary>
        public bool Set_UploadConfig(int[] ival)
        {
            List<byte> data = new List<byte>();
            data.Add(Subcmd_set);
            int i = 0;
            byte tmpval = (byte)(((ival[i] & 0xFF00) >> 8));
            data.Add(tmpval);
            tmpval = (byte)(ival[i] & 0xFF);
            data.Add(tmpval);
            i = i + 1;
            tmpval = (byte)ival[i];
            data.Add(tmpval);
            i = i + 1;
            tmpval = (byte)ival[i];
            data.Add(tmpval);
            i = i + 1;
            tmpval = (byte)ival[i];
            data.Add(tmpval);
            i = i + 1;
            tmpval = (byte)(((ival[i] & 0xFF00) >> 8));
            data.Add(tmpval);
            tmpval = (byte)(ival[i] & 0xFF);
            data.Add(tmpval);
            i = i + 1;
            tmpval = (byte)(((ival[i] & 0xFF00) >> 8));
            data.Add(tmpval);
            tmpval = (byte)(ival[i] & 0xFF);
            data.Add(tmpval);
            i = i + 1;
            
            byte[] cmds = this.Build_ToSubOp_Cmds(SubCmdCodeE.UPLOAD, data.ToArray());
            byte[] cmd = this.Build_ToOp_Cmds(cmds);

            DataCmdReturn re = new DataCmdReturn();
            re.GetData(this.SendandRev__(cmd, 0));
            if (re.Status != 0)
                return false;
            return true;
        }

        /// <summary>
        /// Sends RESET with the single byte 0x01 and reports whether DataCmdReturn's status is
        /// zero.
        /// </summary>
        public bool Set_default()
        {
            byte[] data = { (byte)0x01 };
            byte[] cmds = Build_ToSubOp_Cmds(SubCmdCodeE.RESET, data);
            byte[] cmd = Build_ToOp_Cmds(cmds);

            DataCmdReturn re = new DataCmdReturn();
            re.GetData(SendandRev__(cmd, 0));
            if (re.Status != 0) return false;
            return true;
        }


        /// <summary>
        /// Same exchange for READYUPDATE; the reply value is not decoded.
        /// </summary>
        public bool ReadyToUpdate()
        {
            byte[] data = { (byte)0x01 };
            byte[] cmds = Build_ToSubOp_Cmds(SubCmdCodeE.READYUPDATE, data);
            byte[] cmd = Build_ToOp_Cmds(cmds);

            DataCmdReturn re = new DataCmdReturn();
            re.GetData(SendandRev__(cmd, 0));
            if (re.Status != 0) return false;
            return true;
        }
        

        /// <summary>
        /// Finalizer routes to Dispose.
        /// </summary>
        ~ModuleSaveParams()
        {
            Dispose();
        }
        /// <summary>
        /// Calls only CloseLog and leaves bs open; finalization is not suppressed, so CloseLog runs
        /// again when the object is collected.
        /// </summary>
        public void Dispose()
        {
            CloseLog();
        }
        public void CloseLog()
        {
            
        }
    }
}
