/*
 * Frames host commands for the reader module, sends them over the ByteStream link and turns the
 * reply into data or exceptions. Every public operation builds a payload whose first byte is an
 * opcode and passes it to SendM5eCommand. That method wraps the payload with a 0xFF header, a
 * length byte and a CRC, writes it, then reads and checks the reply frame. A nonzero status in the
 * reply goes through getError and becomes an exception, so callers only ever see good frames.
 * Helper methods encode tag filters as option and mask bytes and decode version, antenna, region,
 * statistics and tag-record replies. The shared state is the stream and its read timeout, plus the
 * mode flags that change the inventory commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LanmeBex;
using LanmeBex.Gen2;
using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Threading;

namespace ModuleLibrary
{
    /// <summary>
    /// Base for concrete reader classes, which supply Init and Open. All command methods share the
    /// one m5e stream, and SendM5eCommand opens that stream itself if it is closed. Calls must not
    /// overlap, because each one writes a frame and then reads the next reply off the same stream.
    /// </summary>
    abstract class m5eCommands
    {
        #region 组成员列表

        /// <summary>
        /// Reader object held for subclasses. This part of the class never reads it.
        /// </summary>
        protected LanmeBex.M5eReader rd_ = null;
        /// <summary>
        /// Detected hardware details. setRegion and ParseTagReadData check m5eunitype.module to
        /// pick region codes and the phase layout, so it must be filled in before those calls.
        /// </summary>
        internal LanmeBex.Reader.HardwareDetails m5eunitype;
        internal bool isSearching = false;
        /// <summary>
        /// Base transport timeout in milliseconds. SendM5eCommand uses it as the write timeout and
        /// adds each command's own wait to it for the read timeout.
        /// </summary>
        internal int TransportTimeout = 3500;
        /// <summary>
        /// Optional hook. When it is set, SendM5eCommand passes it a timestamped hex dump of every
        /// frame sent and received.
        /// </summary>
        internal LanmeBex.Reader.SerialCommOutput serialcommprinter = null;
        public void m5ectoLog(string logmess)
            {

            }

        /// <summary>
        /// Set by setDevUrl. Nothing shown here reads it.
        /// </summary>
        private string universalComPort = "COM1";
        /// <summary>
        /// Updated by setPhySpeed after the module accepts a new rate.
        /// </summary>
        private uint universalBaudRate = 9600;

        /// <summary>
        /// Byte positions in a reply frame: 0 is the 0xFF header, 1 the payload length, 2 the
        /// echoed opcode, 3–4 the status word, and the payload starts at 5.
        /// </summary>
        internal const int LENGTH_RESPONSE_OFFSET = 1;
        internal const int OPCODE_RESPONSE_OFFSET = 2;
        internal const int STATUS_RESPONSE_OFFSET = 3;
        internal const int ARGS_RESPONSE_OFFSET = 5;

        internal const int TAG_RECORD_LENGTH = 18;
        internal const int MAX_TAGS_PER_MESSAGE = 13;

        internal abstract  void Init(string devurl,LanmeBex.ReaderType type);

        // Command Message
        internal byte[] SaveConfig = null;

        /// <summary>
        /// Start value and polynomial for CalcCRC_C. The other CRC helpers use the same two values
        /// as literals.
        /// </summary>
        internal static ushort MSG_CRC_INIT = 0xFFFF;
        internal static ushort MSG_CCITT_CRC_POLY = 0x1021;

        /// <summary>
        /// When true, AsyncStartReading and AsyncStopReading send their alternate subcommands, and
        /// the start command also carries ex10params.ex10_type.
        /// </summary>
        internal bool m_IsExFastmode = false;
        internal ByteStream m5e;

        /// <summary>
        /// Read-only access to the link that subclasses open and every command uses.
        /// </summary>
        internal ByteStream M5e
        {
            get { return  m5e; }
        }

        /// <summary>
        /// Mode flags that inventory commands fold into the bytes they send. m_IsFastId also
        /// changes how ParseTagReadData pulls out the EPC. A nonzero m_NxpU8 adds the matching
        /// search flag.
        /// </summary>
        internal bool m_IsTagFocus;
        internal bool m_IsFastId;
        internal Ex10FastModeParams ex10params;
        internal int m_NxpU8;
        #endregion
        #region devurl
        /// <summary>
        /// Only records the device string in universalComPort. It does not open or reconfigure the
        /// link.
        /// </summary>
        public void setDevUrl(string devurl)
        {
            universalComPort =devurl;
        }
        public abstract void Open(string source);
        /// <summary>
        /// Asks the stream for its network settings through ref parameters and packs them, with the
        /// MAC address, into a ReaderIPInfo.
        /// </summary>
        public ReaderIPInfo getDevAddress()
        {
            string ipaddr = null;
            string netmask = null;
            string gateway = null;
            byte[] macaddr =null;
            this.m5e.GetUrlAddr(ref ipaddr, ref netmask,ref gateway,ref macaddr);
            ReaderIPInfo ri =ReaderIPInfo.Create(ipaddr, netmask, gateway);
            ri.MACADDR = macaddr;
            return ri;
        }

        /// <summary>
        /// Passes the IP, subnet, gateway and MAC from ipinfo straight to the stream.
        /// </summary>
        public void setDevAddress(ReaderIPInfo ipinfo)
        {
            this.m5e.SetUrlAddr(ipinfo.IP, ipinfo.SUBNET, ipinfo.GATEWAY, ipinfo.MACADDR);
        }

        /// <summary>
        /// Opcode 0x06 with the new rate as four bytes. The stream's PhySpeed is changed only after
        /// SendM5eCommand has read the reply, so the module's acknowledgement is read at the old
        /// rate. If the command throws, the host rate stays as it was.
        /// </summary>
        public void setPhySpeed(uint bps)
        {
            byte[] data = new byte[5];
            data[0] = (byte)0x6;
            ByteConv.FromU32(data, 1, bps);

            byte[] response = SendM5eCommand(data);
            universalBaudRate = bps;
            this.m5e.PhySpeed = (int)bps;
        }

#endregion

        /// <summary>
        /// Closes the stream and clears IsM5eOpen. A later command reopens the stream, because
        /// SendM5eCommand calls Open whenever IsOpen is false.
        /// </summary>
        public void Close()
        {
            this.m5e.Close();
            this.IsM5eOpen = false;
        }
        private int debug = 0;
        /// <summary>
        /// Only stores the value in the private debug field.
        /// </summary>
        public void debugMode(int onOff)
        {
            debug = onOff;
        }

        #region GEN2/ISOBufferCommand

        // Build singulation fields
        protected internal SingulationBytes MakeEmptySingulationBytes()
        {
            // Filter with option 0 and no mask bytes. KillTag uses it when no filter is given, so
            // the kill frame still has an option byte but no mask.
            SingulationBytes bytes = new SingulationBytes();
            bytes.Option = 0x00;
            bytes.Mask = new byte[] { };
            return bytes;
        }
        protected internal SingulationBytes MakeSingulationBytes()
        {
            // Option 0x04 with five zero bytes. This is the same output as
            // MakeSingulationBytes(EPC, 0, 0, data): an EPC-bank select at address 0 with a zero
            // bit count. It gives readers that only take a password a filter frame that matches
            // any tag.
            SingulationBytes bytes = new SingulationBytes();
            bytes.Option = 0x04;
            bytes.Mask = new byte[5] { 0, 0, 0, 0, 0 };
            return bytes;
        }

        /// <summary>
        /// Option 0x01 with a mask of one bit-count byte followed by the EPC. A 12-byte EPC gives
        /// 96 (0x60), then the 12 bytes. The count fits in one byte.
        /// </summary>
        protected internal SingulationBytes MakeSingulationBytes(byte[] epc)
        {
            SingulationBytes bytes = new SingulationBytes();
            bytes.Option = 0x01; // EPC Singulation Mode

            List<byte> msk = new List<byte>();
            byte bitcnt = (byte)(epc.Length * 8);
            msk.Add(bitcnt);
            msk.AddRange(epc);
            bytes.Mask = msk.ToArray();

            return bytes;
        }

        /// <summary>
        /// A null filter gives null, and the command builders treat null as "no singulation".
        /// Otherwise the filter's bank, address, bit length, data and invert flag go to the full
        /// overload.
        /// </summary>
        protected internal SingulationBytes MakeSingulationBytes(TagFilter tf)
        {
            if (tf == null)
            {
                return null;
            }
            return MakeSingulationBytes((LanmeBex.Gen2.MemBank)tf.FilterBank, (uint)tf.FilterAddress, tf.FilterLength, tf.FilterData, tf.IsInvert);
        }

        /// <summary>
        /// Same as the full overload, without inversion.
        /// </summary>
        protected internal SingulationBytes MakeSingulationBytes(LanmeBex.Gen2.MemBank bank, uint address, int bitCount, byte[] data)
        {
            return MakeSingulationBytes(bank, address, bitCount, data, false);
        }

        /// <summary>
        /// Option = bank code from BankToSelectOption, plus 0x08 to invert and 0x20 when the bit
        /// count needs two bytes. Mask = 4-byte address, then a 1- or 2-byte bit count, then only
        /// as many data bytes as the count needs (from BytesPerBits). For example, EPC bank, 16
        /// bits, 3 data bytes: option 0x04, and the mask ends with length 0x10 and the first two
        /// data bytes.
        /// </summary>
        protected internal SingulationBytes MakeSingulationBytes(LanmeBex.Gen2.MemBank bank, uint address, int bitCount, byte[] data, bool invert)
        {
            SingulationBytes bytes = new SingulationBytes();
            byte option = BankToSelectOption(bank);
            if (invert)
            {
                option |= 0x8;
            }
            // A count over 255 does not fit in one byte. The 0x20 flag tells the module to read
            // the two-byte big-endian count appended below, for example 300 → 0x01 0x2C.
            if (bitCount > 255)
            {
                option |= 0x20;
            }
            bytes.Option = option;

            List<byte> msk = new List<byte>();
            msk.AddRange(ByteConv.EncodeU32(address));
            if (bitCount > 255)
            {
                msk.Add((byte)((bitCount & 0xFF00) >> 8));
                msk.Add((byte)(bitCount & 0xFF));
            }
            else
                msk.Add((byte)bitCount);
            // With a zero bit count no data bytes are sent, so data can be anything, even shorter
            // than needed.
            if (0 < bitCount)
            {
                msk.AddRange(Truncate(data, ByteConv.BytesPerBits(bitCount)));
            }
            bytes.Mask = msk.ToArray();

            return bytes;
        }

        /// <summary>
        /// Only TID, USER and EPC can be used for a select. Any other bank, such as RESERVED,
        /// throws FAULT_MSG_INVALID_PARAMETER_VALUE before any bytes are sent.
        /// </summary>
        protected byte BankToSelectOption(LanmeBex.Gen2.MemBank bank)
        {
            switch (bank)
            {
                case MemBank.TID:
                    return 0x02;
                case MemBank.USER:
                    return 0x03;
                case MemBank.EPC:
                    return 0x04;
                default:
                    throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
            }
        }

        /// <summary>
        /// Returns the first byteCount bytes. It returns the same array when the length already
        /// matches, and throws when data is shorter than the bit count needs.
        /// </summary>
        private byte[] Truncate(byte[] inBytes, int byteCount)
        {
            if (byteCount > inBytes.Length)
            {
                throw new ArgumentOutOfRangeException("byteCount can't be greater than inBytes.Length");
            }
            if (byteCount == inBytes.Length)
            {
                return inBytes;
            }
            byte[] outBytes = new byte[byteCount];
            Array.Copy(inBytes, outBytes, byteCount);
            return outBytes;
        }
        #endregion

        #region 基本指令收发
        /// <summary>
        /// List form of the simple command, with the default 350 ms extra wait.
        /// </summary>
        private byte[] SendM5eCommand(List<byte> list)
        {
            return SendM5eCommand(list.ToArray(), SIMPLE_CMD_FIX_TIMEOUT);
        }
        /// <summary>
        /// Central send-and-receive routine. It frames data, writes it, then reads the reply in
        /// three steps (header, length, rest) so it knows how many bytes to wait for. It then
        /// checks the CRC and the echoed opcode and turns the status word into an exception. exetm
        /// is added to TransportTimeout for the read timeout; for example, 350 gives 3850 ms. The
        /// return value is the whole reply frame, header and CRC included.
        /// </summary>
        private byte[] SendM5eCommand(byte[] data,int exetm)
        {
            byte respOpCode = 0;
            byte[] activeresp = null;
            // Opens the stream on first use. The read timeout is reset on every call, so a timeout
            // someone set earlier on the stream does not hold once this runs.
            if (!this.m5e.IsOpen)
            {
                this.m5e.Open();
                this.m5e.writeTimeout = this.TransportTimeout;
                this.m5e.readTimeout = this.TransportTimeout+exetm;
            }
            else
             this.m5e.readTimeout = this.TransportTimeout + exetm; 

            // buildM5eMessage adds four bytes around the payload (header, length, 2 CRC). That is
            // why data.Length + 4 bytes are written and dumped. The module echoes the opcode,
            // data[0], at frame offset 2.
            byte[] commandBytes = buildM5eMessage(data);
            respOpCode = commandBytes[OPCODE_RESPONSE_OFFSET];

            // write this.m5e command
            this.m5e.Write(commandBytes, 0, data.Length + 4);
            if (serialcommprinter != null)
            {
                // Both logging hooks get the same timestamped hex dump of the outgoing frame, with
                // millisecond precision.
                string nret = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "--host to reader:";
                for (int x = 0; x < data.Length + 4; x++)
                {
                    nret += commandBytes[x].ToString("X2");
                    nret += " ";
                }
                nret += "\n";
                serialcommprinter(nret);
            }
            if (Reader.ProtocolPrinter != null)
            {
                string nret = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "--host to reader:";
                for (int x = 0; x < data.Length + 4; x++)
                {
                    nret += commandBytes[x].ToString("X2");
                    nret += " ";
                }
                nret += "\n";
               Reader.ProtocolPrinter(nret);
            }


            string nmessage = "";
            Debug.WriteLine("host to reader");
            for (int i = 0; i < data.Length + 4; i++)
            {
                nmessage += commandBytes[i].ToString("X2");
                nmessage += " ";
            }

            Debug.WriteLine(nmessage);

             byte[] Bufferhard = new byte[262];
            int pp = 0;
            try
            {
                // First reads just the header byte. A timeout here means no reply at all: the link
                // is flushed, probed with testModlive, and err_IO_By_Accident is thrown.
                pp += ByteStream.ReadAll(this.m5e, Bufferhard, pp, 1);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("ex header sssssssssssssss1111");
                for (int i = pp; i < pp + 1; i++)
                {
                    Debug.Write(Bufferhard[i].ToString("X2"));
                }
                FlushDummyData2Mod();
                testModlive();
                throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident,"module wait cmd");
            }

            // Any first byte other than 0xFF means the stream is out of step. Up to 254 more bytes
            // are drained for the debug log, then after a 1.5 s pause the module is flushed and
            // the call fails.
            if (M5eConstants.MSG_HEADER != Bufferhard[0])
            {
                Debug.WriteLine("MSG_CRC_ERROR in 0xff:"+Bufferhard[0].ToString("X2"));
                // 处理残留数据
                try
                {
                    int readed = ByteStream.ReadAll(this.m5e, Bufferhard, pp, 254);
                    string leftoverHex = "";
                    for (int i = pp; i < readed + pp; i++)
                    {
                        leftoverHex += Bufferhard[i].ToString("X2");
                    }
                    Debug.WriteLine(leftoverHex);
                }
                catch
                {
                    Debug.WriteLine(" no data rest ");
                }
                Thread.Sleep(1500);
                FlushDummyData2Mod();
                throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident, "0xff not found");
            }
            try
            {
                // The second byte is the payload length, and it sets how much more to read.
                pp += ByteStream.ReadAll(this.m5e, Bufferhard, pp, 1);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("ex1 length sssssssssssssss77777");
                for (int i = pp; i < 1 + pp; i++)
                {
                    Debug.Write(Bufferhard[i].ToString("X2"));
                }
                FlushDummyData2Mod();
                throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident, "no data read one step");
            }
            Byte buflen = Bufferhard[LENGTH_RESPONSE_OFFSET];
            // Total frame size is the payload plus seven fixed bytes: header, length, opcode, two
            // status and two CRC. A 4-byte payload gives an 11-byte frame.
            int totalModeResponseLength = buflen + 1 + 1 + 1 + 2 + 2;
            try
            {
                // Two bytes are already in the buffer, so only the remaining total − 2 are read,
                // which puts the whole frame at Bufferhard[0..total−1].
                pp += ByteStream.ReadAll(this.m5e, Bufferhard, pp, totalModeResponseLength - 2);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("ex2 rest sssssssssssssss66666");
                for (int i = pp; i < totalModeResponseLength - 2 + pp; i++)
                {
                    Debug.Write(Bufferhard[i].ToString("X2"));
                }
                FlushDummyData2Mod();
                throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident, "no data read two step");
            }

            byte[] returnCRCvalue = new byte[2];
            byte[] getBufferValue = new byte[totalModeResponseLength - 2];
            // calcReturnCRC covers the length, the opcode and length+2 bytes from offset 3 (status
            // plus payload). The result is compared with the two bytes that end the frame.
            Array.Copy(Bufferhard, 0, getBufferValue, 0, totalModeResponseLength - 2);
            returnCRCvalue = calcReturnCRC(getBufferValue);

            if (ByteConv.ToU16(Bufferhard, totalModeResponseLength - 2) != ByteConv.ToU16(returnCRCvalue, 0))
            {
                Debug.WriteLine("MSG_CRC_ERROR in returnCRC");
                Thread.Sleep(1500);
                FlushDummyData2Mod();
                throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident, "crc error");
            }

            // The reply must echo the opcode that was sent. A mismatch means this is a reply to
            // some other command, so the stream is flushed before throwing.
            if (Bufferhard[OPCODE_RESPONSE_OFFSET] != respOpCode)
            {
                Debug.WriteLine("sssssssssssssss55555:rev " + Bufferhard[OPCODE_RESPONSE_OFFSET].ToString("X2") + " not send" + respOpCode.ToString("X2"));
                //响应命令不匹配地情况下 清除该命令的数据
                FlushDummyData2Mod();
                throw new OpFaidedException(Reader_ErrCode.err_IO_By_Accident, "opcode failed");
            }

            if (serialcommprinter != null)
            {
                // Reply dumps use Bufferhard[LENGTH_RESPONSE_OFFSET] + 7, the same frame size as
                // totalModeResponseLength.
                string nret = System.DateTime.Now.ToString() + "--reader to host:";
                for (int x = 0; x < Bufferhard[LENGTH_RESPONSE_OFFSET] + 7; x++)
                {
                    nret += Bufferhard[x].ToString("X2");
                    nret += " ";
                }
                nret += "\n";
                serialcommprinter(nret);
            }
            if (Reader.ProtocolPrinter != null)
            {
                string nret = System.DateTime.Now.ToString() + "--reader to host:";
                for (int x = 0; x < Bufferhard[LENGTH_RESPONSE_OFFSET] + 7; x++)
                {
                    nret += Bufferhard[x].ToString("X2");
                    nret += " ";
                }
                nret += "\n";
                Reader.ProtocolPrinter(nret);
            }


            string replyHex = "";
            Debug.WriteLine("reader to host");
            for (int i = 0; i < Bufferhard[LENGTH_RESPONSE_OFFSET] + 7; i++)
            {
                replyHex += Bufferhard[i].ToString("X2");
                replyHex += " ";
            }

            Debug.WriteLine(replyHex);
            // Check that module returned Ok
            // The status word at offsets 3–4 goes to getError, which returns only for RESPONSE_OK
            // and throws for every other value.
            this.getError(ByteConv.ToU16(Bufferhard, STATUS_RESPONSE_OFFSET));

            // Copy 'this.m5e message response' into a byte array & return
            activeresp = new byte[totalModeResponseLength];
            Array.Copy(Bufferhard, activeresp, totalModeResponseLength);

            return activeresp;
        }
        /// <summary>
        /// Default entry for short configuration commands, with a 350 ms extra wait.
        /// </summary>
        private byte[] SendM5eCommand(byte[] data)
        {
            return SendM5eCommand(data,SIMPLE_CMD_FIX_TIMEOUT);
        }
        /// <summary>
        /// Opcode 0x09 with a 3000 ms extra wait.
        /// </summary>
        public void startBootloader()
        {
            byte[] dataBootLoader = new byte[1];

            dataBootLoader[0] = (byte)0x9;
            byte[] response = SendM5eCommand(dataBootLoader, CMD_BOOTLOADER_TIMEOUT);
        }

        /// <summary>
        /// Same request as getVersion but returns the raw reply frame without parsing it.
        /// </summary>
        public byte[] getVersion_2()
        {
            byte[] data = new byte[] { (byte)0x03 };

            return SendM5eCommand(data);
        }
        /// <summary>
        /// Opcode 0x04 with a 2000 ms extra wait.
        /// </summary>
        public void bootFirmware()
        {

            byte[] data = new byte[1];

            data[0] = (byte)0x4;
            byte[] response = SendM5eCommand(data, CMD_BOOTFIRMWARE_TIMEOUT);
        }
        /// <summary>
        /// Opcode 0x03. The payload is parsed as four 4-byte version fields followed by a 32-bit
        /// protocol mask.
        /// </summary>
        public VersionInfo getVersion()
        {
            byte[] data = new byte[] { (byte)0x03 };
            return ParseVersionResponse(getDataFromM5eResponse(SendM5eCommand(data)));
        }
        /// <summary>
        /// Layout: bytes 0–3 bootloader, 4–7 hardware, 8–11 firmware date, 12–15 firmware version,
        /// 16–19 protocol bitmask. The model name comes from the first hardware byte, rsp[4], and
        /// any value not in the switch gives "Unknown".
        /// </summary>
        protected VersionInfo ParseVersionResponse(byte[] rsp)
        {
            VersionInfo info = new VersionInfo();
            info.Bootloader = FourByteVersionToString(rsp, 0);
            info.Hardware = FourByteVersionToString(rsp, 4);
            switch (rsp[4])
            {
                case 0x00:
                    info.Model = "M5e";
                    break;
                case 0x01:
                    info.Model = "M5e Compact";
                    break;
                case 0x02:
                    info.Model = "M5e EU";
                    break;
                case 0x03:
                    info.Model = "M4e";
                    break;
                case 0xa0:
                    info.Model = "slr1100";
                    break;
                case 0xa1:
                    info.Model = "slr1200";
                    break;
                case 0xa2:
                    info.Model = "slr3000";
                    break;
                case 0xa3:
                    info.Model = "slr5100";
                    break;
                case 0xa4:
                    info.Model = "slr5200";
                    break;
                case 0xa5:
                    info.Model = "slr3100";
                    break;
                case 0xa6:
                    info.Model = "slr5300";
                    break;
                case 0xa7:
                    info.Model = "slr3200";
                    break;
                default:
                    info.Model = "Unknown";
                    break;
            }

            info.FirmwareDate = FourByteDateToString(rsp, 8);
            info.Firmware = FourByteVersionToString(rsp, 12);

            // Bit i set means protocol id i + 1 is supported. For example, mask 0x00000005 gives
            // ids 1 and 3.
            UInt32 protoBitMask = ByteConv.ToU32(rsp, 16);
            ArrayList supportProtocols = new ArrayList();
            for (int i = 0; i < 32; i++)
            {
                if ((protoBitMask & (1 << i)) != 0)
                {
                    int protoId = i + 1;
                    supportProtocols.Add(protoId);
                }
            }
            info.SupportedProtocols = (TagProtocol[])supportProtocols.ToArray(typeof(int));

            return info;
        }

        /// <summary>
        /// Joins the hex of the first two bytes, then the other two, with slashes: bytes 12 34 56
        /// 78 give "1234/56/78".
        /// </summary>
        private string FourByteDateToString(byte[] data, int offset)
        {
            string[] fourStr = FourByteVersionToFourStrings(data, offset);
            return string.Join("/", new string[] { string.Join("", new string[] { fourStr[0], fourStr[1] }), fourStr[2], fourStr[3] });
        }

        /// <summary>
        /// Each byte becomes two uppercase hex digits; the values are not turned into decimal.
        /// </summary>
        private string[] FourByteVersionToFourStrings(byte[] data, int offset)
        {
            string[] strs = new string[4];
            for (int i = 0; i < 4; i++)
            {
                strs[i] = data[offset + i].ToString("X2");
            }
            return strs;
        }

        /// <summary>
        /// Dotted hex, so bytes 01 02 0A 00 give "01.02.0A.00".
        /// </summary>
        private string FourByteVersionToString(byte[] data, int offset)
        {
            return string.Join(".", FourByteVersionToFourStrings(data, offset));
        }

        /// <summary>
        /// Opcode 0x91, option 0: one transmit and one receive port, each cast to a byte.
        /// </summary>
        public void setAntennaPort(int Tx, int Rx)
        {
            byte[] data = new byte[4];
            data[0] = (byte)0x91;
            data[1] = (byte)0x0;
            data[2] = (byte)Tx;
            data[3] = (byte)Rx;
            SendM5eCommand(data);
        }

        /// <summary>
        /// Opcode 0x91, option 2: the caller's bytes are sent as they are, after the option byte.
        /// </summary>
        public void setAntennaPort(byte[] ants)
        {
            List<byte> data = new List<byte>();
              data.Add((byte)0x91);
              data.Add((byte)0x2);
            data.AddRange(ants);
            SendM5eCommand(data.ToArray());
        }

        /// <summary>
        /// Opcode 0x91, option 4: one 7-byte record per antenna (id, read power, write power, then
        /// a fixed 500). Two antennas give a 16-byte payload.
        /// </summary>
        public void setAntennaPort(AntPower[] ants)
        {
            byte[] data = new byte[2 + 7 * ants.Length];
            data[0] = (byte)0x91;
            data[1] = (byte)0x4;
            for (int i = 0; i < ants.Length; ++i)
            {
                data[2 + i * 7] = ants[i].AntId;
                ByteConv.FromU16(data, 3 + i * 7, ants[i].ReadPower);
                ByteConv.FromU16(data, 5 + i * 7, ants[i].WritePower);
                ByteConv.FromU16(data, 7 + i * 7, (ushort)500);
            }
            SendM5eCommand(data);
        }

        /// <summary>
        /// Opcode 0x93 followed by the protocol enum value as two bytes.
        /// </summary>
        public void setProtocol(TagProtocol proto)
        {

            var data = new List<byte>();

            data.Add((byte)0x93); // opCode for setProtocol
            data.AddRange(ByteConv.EncodeU16((ushort)proto));

            SendM5eCommand(data);

        }

        /// <summary>
        /// Opcode 0x92 with a 2-byte power value; setWriteTxPower uses 0x94 in the same layout.
        /// </summary>
        public void setReadTxPower(ushort power)
        {
            byte[] data = new byte[3];
            data[0] = (byte)0x92;
            ByteConv.FromU16(data, 1, power);
            byte[] response = SendM5eCommand(data);
        }
        public void setWriteTxPower(ushort power)
        {
            byte[] data = new byte[3];
            data[0] = (byte)0x94;
            ByteConv.FromU16(data, 1, power);
            byte[] response = SendM5eCommand(data);
        }

        /// <summary>
        /// Opcode 0x97 followed by a one-byte region code. Regions with no case leave the code at 0
        /// and still send it.
        /// </summary>
        public void setRegion(Region region)
        {
            byte[] data = new byte[2];
            data[0] = (byte)0x97;    // Opcode for setRegion
            byte Cstreg = 0;

            switch (region)
            {
                case Region.NA:
                    Cstreg = 0x01;
                    break;
                case Region.EU:
                    Cstreg = 0x02;
                    break;
                case Region.KR:
                    // The condition is true when the module is one of the listed SIM types or is
                    // SIM5600. Those modules get 0x09 for KR, and all others get 0x03. ParseRegion
                    // maps both codes back to KR.
                    if(!(this.m5eunitype.module!=Reader.Module_Type.MODOULE_SIM7100
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7200
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7300
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7400
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7500
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7600
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3100
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3200
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3300
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3400
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3500
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3600
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5100
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5200
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5300
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5400
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5500)
                        || this.m5eunitype.module == Reader.Module_Type.MODOULE_SIM5600)

                        
                        Cstreg = 0x09;
                    else
                        Cstreg = 0x03;
                    break;
                case Region.IN:
                    Cstreg = 0x4;
                    break;
                // Same module test as KR: listed modules and SIM5600 send 0x0b for JP, and the
                // rest send 0x05. ParseRegion reads both back as JP.
                case Region.JP:
                    if (!(this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7100
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7200
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7300
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7400
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7500
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7600
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3100
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3200
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3300
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3400
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3500
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3600
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5100
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5200
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5300
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5400
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5500)
                        || this.m5eunitype.module == Reader.Module_Type.MODOULE_SIM5600)
                        Cstreg = 0x0b;
                    else
                        Cstreg = 0x05;
                    break;
                case Region.JP2:
                    Cstreg = 0x1f;
                    break;
                case Region.JP3:
                    Cstreg = 0x20;
                    break;
                case Region.PRC:
                    Cstreg = 0x6;
                    break;
                case Region.EU2:
                    Cstreg = 0x7;
                    break;
                case Region.EU3:
                    Cstreg = 0x8;
                    break;
                case Region.OPEN:
                    Cstreg = 0xFF;
                    break;
                case Region.PRC2:
                    Cstreg = 0xa;
                    break;
                case Region.CE_HIGH:
                    Cstreg = 0xc;
                    break;
                case Region.HK:
                    Cstreg = 0xd;
                    break;
                case Region.TAIWAN:
                    Cstreg = 0xe;
                    break;
                case Region.MALAYSIA:
                    Cstreg = 0xf;
                    break;
                case Region.SOUTH_AFRICA:
                    Cstreg = 0x10;
                    break;
                case Region.BRAZIL:
                    Cstreg = 0x11;
                    break;
                case Region.THAILAND:
                    Cstreg = 0x12;
                    break;
                case Region.SINGAPORE:
                    Cstreg = 0x13;
                    break;
                case Region.AUSTRALIA:
                    Cstreg = 0x14;
                    break;
                case Region.URUGUAY:
                    Cstreg = 0x16;
                    break;
                case Region.VIETNAM:
                    Cstreg = 0x17;
                    break;
                case Region.ISRAEL:
                    Cstreg = 0x18;
                    break;
                case Region.PHILIPPINES:
                    Cstreg = 0x19;
                    break;
                case Region.INDONESIA:
                    Cstreg = 0x1a;
                    break;
                case Region.NEW_ZEALAND:
                    Cstreg = 0x1b;
                    break;
                case Region.PERU:
                    Cstreg = 0x1c;
                    break;
                case Region.RUSSIA:
                    Cstreg = 0x1d;
                    break;
                case Region.CE_LOW_HIGH:
                    Cstreg = 0x1e;
                    break;
            }

            data[1] = Cstreg;
            byte[] response = SendM5eCommand(data);
        }

        /// <summary>
        /// Same region codes and module tests as the one-argument overload, plus a third byte
        /// holding the low 8 bits of hopmode. getHopFreMode reads that byte back.
        /// </summary>
        public void setRegion(Region region,int hopmode)
        {
            byte[] data = new byte[3];
            data[0] = (byte)0x97;    // Opcode for setRegion
            byte Cstreg = 0;
            switch (region)
            {
                case Region.NA:
                    Cstreg = 0x01;
                    break;
                case Region.EU:
                    Cstreg = 0x02;
                    break;
                case Region.KR:
                    if (!(this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7100
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7200
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7300
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7400
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7500
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7600
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3100
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3200
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3300
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3400
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3500
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3600
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5100
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5200
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5300
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5400
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5500)
                        || this.m5eunitype.module == Reader.Module_Type.MODOULE_SIM5600)


                        Cstreg = 0x09;
                    else
                        Cstreg = 0x03;
                    break;
                case Region.IN:
                    Cstreg = 0x4;
                    break;
                case Region.JP:
                    if (!(this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7100
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7200
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7300
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7400
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7500
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM7600
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3100
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3200
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3300
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3400
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3500
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM3600
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5100
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5200
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5300
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5400
                        && this.m5eunitype.module != Reader.Module_Type.MODOULE_SIM5500)
                        || this.m5eunitype.module == Reader.Module_Type.MODOULE_SIM5600)
                        Cstreg = 0x0b;
                    else
                        Cstreg = 0x05;
                    break;
                case Region.JP2:
                    Cstreg = 0x1f;
                    break;
                case Region.JP3:
                    Cstreg = 0x20;
                    break;
                case Region.PRC:
                    Cstreg = 0x6;
                    break;
                case Region.EU2:
                    Cstreg = 0x7;
                    break;
                case Region.EU3:
                    Cstreg = 0x8;
                    break;
                case Region.OPEN:
                    Cstreg = 0xFF;
                    break;
                case Region.PRC2:
                    Cstreg = 0xa;
                    break;
                case Region.CE_HIGH:
                    Cstreg = 0xc;
                    break;
                case Region.HK:
                    Cstreg = 0xd;
                    break;
                case Region.TAIWAN:
                    Cstreg = 0xe;
                    break;
                case Region.MALAYSIA:
                    Cstreg = 0xf;
                    break;
                case Region.SOUTH_AFRICA:
                    Cstreg = 0x10;
                    break;
                case Region.BRAZIL:
                    Cstreg = 0x11;
                    break;
                case Region.THAILAND:
                    Cstreg = 0x12;
                    break;
                case Region.SINGAPORE:
                    Cstreg = 0x13;
                    break;
                case Region.AUSTRALIA:
                    Cstreg = 0x14;
                    break;
                case Region.URUGUAY:
                    Cstreg = 0x16;
                    break;
                case Region.VIETNAM:
                    Cstreg = 0x17;
                    break;
                case Region.ISRAEL:
                    Cstreg = 0x18;
                    break;
                case Region.PHILIPPINES:
                    Cstreg = 0x19;
                    break;
                case Region.INDONESIA:
                    Cstreg = 0x1a;
                    break;
                case Region.NEW_ZEALAND:
                    Cstreg = 0x1b;
                    break;
                case Region.PERU:
                    Cstreg = 0x1c;
                    break;
                case Region.RUSSIA:
                    Cstreg = 0x1d;
                    break;
                case Region.CE_LOW_HIGH:
                    Cstreg = 0x1e;
                    break;
            }
            data[1] = Cstreg;
            data[2] = (byte)(hopmode & 0xff);
            byte[] response = SendM5eCommand(data);
        }


        /// <summary>
        /// Opcode 0x95 with up to 62 four-byte frequencies. That limit keeps the payload at 249
        /// bytes or less, so the length byte (payload − 1, here 248) fits. A 63rd entry throws
        /// Invalid_func_param before anything is sent.
        /// </summary>
        public void SetFrequencyHopTable(uint[] fres)
        {
            if (fres.Length > 62)
                throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
            byte[] data = new byte[1 + fres.Length * 4];
            data[0] = (byte)0x95;
            for (int i = 0; i < fres.Length; i++)
                ByteConv.FromU32(data, 1 + i * 4, fres[i]);

              SendM5eCommand(data);
        }

        /// <summary>
        /// Opcode 0x99 with one mode byte. setPowerMode uses 0x98 in the same way.
        /// </summary>
        public void setUserMode(byte usermode)
        {
            byte[] data = new byte[2];
            data[0] = (byte)0x99;
            data[1] = usermode;

            byte[] response = SendM5eCommand(data);
        }

        public void setPowerMode(byte powermode)
        {
            byte[] data = new byte[2];
            data[0] = (byte)0x98;
            data[1] = powermode;

            byte[] response = SendM5eCommand(data);
        }

        /// <summary>
        /// Opcode 0x07: 4-byte password, then the sector number, with a 4500 ms extra wait for the
        /// erase.
        /// </summary>
        public void EraseFlash(byte sector,uint password)
        {
            byte[] data = new byte[6];
            data[0] = (byte)0x07;
            ByteConv.FromU32(data, 1, password);
            data[5] = sector;

            SendM5eCommand(data.ToArray(), CMD_ERASEFLASH_TIMEOUT);
        }

        /// <summary>
        /// Opcode 0x0D: password, address, sector, then the data bytes as given, with a 2000 ms
        /// extra wait.
        /// </summary>
        public void WriteFlashSector(byte sector, uint address, byte[] data,uint password)
        {
            var cmd = new List<byte>();
            cmd.Add((byte)0x0D);
            cmd.AddRange(ByteConv.EncodeU32(password));
            cmd.AddRange(ByteConv.EncodeU32(address));
            cmd.Add(sector);
            cmd.AddRange(data);

              SendM5eCommand(cmd.ToArray(), CMD_WRITEFLASHSECTOR_TIMEOUT);
        }

        /// <summary>
        /// Opcode 0x02: address, sector and length. The payload is copied out from frame offset 5,
        /// using the length byte at offset 1.
        /// </summary>
        public byte[] ReadFlashSector(byte sector, uint address,byte readlen)
        {
            var cmd = new List<byte>();
            cmd.Add((byte)0x02);
            cmd.AddRange(ByteConv.EncodeU32(address));
            cmd.Add(sector);
            cmd.Add(readlen);
            byte[] response = SendM5eCommand(cmd.ToArray(), CMD_WRITEFLASHSECTOR_TIMEOUT);
            byte[] sectorData = new byte[response[LENGTH_RESPONSE_OFFSET]];
            Array.Copy(response, ARGS_RESPONSE_OFFSET, sectorData, 0, response[LENGTH_RESPONSE_OFFSET]);
            return sectorData;
        }


        /// <summary>
        /// Sends the inventory opcode with the tag timeout, and waits that long on top of the
        /// transport timeout. Any OpFaidedException, including "no tag", gives the single byte 0x00
        /// instead of an exception.
        /// </summary>
        public byte[] readTagIdSingle(ushort timeout)
        {
            byte[] err = new byte[1] { (byte)0x00 };
            byte[] data = new byte[3];
            data[0] = ReaderConfig.CmdCode_readTagIdSingle;
            ByteConv.FromU16(data, 1, timeout);
            try
            {
                return getDataFromM5eResponse(SendM5eCommand(data,timeout));
            }
            catch (OpFaidedException)
            {
                return err;
            }
        }

        /// <summary>
        /// Sums len bytes from offset and keeps the low 8 bits. For example, 0x80 + 0x90 = 0x110
        /// gives 0x10.
        /// </summary>
        internal byte AsyncGetSubcrc(List<byte> data, int offset, int len)
        {
            int subcrc = 0;
            for (int i = 0; i < len; i++)
                subcrc += data[i + offset];

            return (byte)(subcrc&0xFF);
        }

        /// <summary>
        /// Extended commands all share one frame: 0xAA, the fixed ASCII marker, 0xAA, a subcommand
        /// byte, arguments, a one-byte checksum and a 0xBB trailer. Here, subcommand 0x4F is
        /// followed by 1, the antenna, the count and 4-byte frequencies.
        /// </summary>
        internal void SetAntHopFreTab(int ant, int[] fres)
        {
            var data = new List<byte>();
            data.Add((byte)0xAA);
            data.AddRange(Encoding.ASCII.GetBytes("Lanmebex"));
            data.Add((byte)0xAA);
            data.Add((byte)0x4F);
            data.Add((byte)1);
            data.Add((byte)ant);
            data.Add((byte)fres.Length);

            foreach (uint fre in fres)
            {
                data.AddRange(ByteConv.EncodeU32(fre));
            }
            // The checksum starts at index 11, so it covers only the arguments. The
            // 0xAA/marker/0xAA prefix (indexes 0–9) and the subcommand byte at 10 are left out.
            data.Add(AsyncGetSubcrc(data, 11, data.Count - 11));
            data.Add((byte)0xBB);
            SendM5eCommand(data.ToArray(), SIMPLE_CMD_FIX_TIMEOUT);
        }


        /// <summary>
        /// Builds the extended start-inventory frame. After the subcommand come a 16-bit timing
        /// field, the option byte and the 16-bit search flags. Then, in order, come an optional
        /// extra block, an optional password and mask, and an optional embedded read. The module
        /// answers with opcode 0xAA like any other command, and tag records are not collected here.
        /// </summary>
        internal void AsyncStartReading(SearchFlags searchflag, int option, m5eCommands.SingulationBytes singulation, uint accessPassword, EmbededCmdData[] edata, bool IsMultiFilters, BackReadOption bro)
        {
            var data = new List<byte>();
            data.Add((byte)0xAA);
            data.AddRange(Encoding.ASCII.GetBytes("Lanmebex"));
            data.Add((byte)0xAA);
            if (m_IsExFastmode)
            {
                // In the alternate mode the subcommand is followed by the ex10 type and 19 zero
                // bytes, so every later field moves 20 bytes further into the frame.
                data.Add(ReaderConfig.SubCmdCode_AsyncStartReading_EFMode);
                data.Add((byte)ex10params.ex10_type);
                for (int i = 0; i < 19; i++)
                    data.Add(0x00);
            }
            else
            {
                 data.Add(ReaderConfig.SubCmdCode_AsyncStartReading);
            }
             // add len
            ushort tm = (ushort)((option>>8)&0xffff);
            // The timing field is bits 8–23 of option, sent high byte first. With bro, its
            // metadata flags are ORed into the same 16 bits.
            if (bro != null)
            {
                tm = (ushort)((((option >> 8) & 0xffff)) | (bro.FRTMetadata.ToFlags()));
            }
            data.Add((byte)((tm >> 8) & 0xff));
            data.Add((byte)(tm & 0xff));

            // The low byte of option goes into the high byte of the search flags. With bro, that
            // byte becomes FastReadDutyRation with bit 0x80 set instead. For example, option
            // 0x000A05 gives timing 0x000A and flag high byte 0x05.
            SearchFlags sft = (SearchFlags)((int)searchflag | (((option & 0xff) << 8)));
            if (bro != null)
            {
                sft = (SearchFlags)((int)searchflag | ((bro.FastReadDutyRation | 0x80) << 8));
            }


            bool IsSingulationFilter = false;
            if (singulation != null)                              // singulation filter
                IsSingulationFilter = true;


            // Option byte priority: the singulation's own option, then 0x07 for multiple filters,
            // then 0x05 when there is a password, otherwise 0x00. The choice must match which
            // password and mask bytes are appended further down.
            byte OptFlag = 0;
            if (IsSingulationFilter)
            {
                OptFlag = singulation.Option;
            }
            else
            {
                if (IsMultiFilters)
                    OptFlag = 0x07;
                else
                {
                    if (accessPassword != 0)
                        OptFlag = 0x05;
                    else
                        OptFlag = 0x00;
                }
            }
            // Bit 0x10 in the option byte tells the module that the extra block follows the search
            // flags. It is set only when bro.cmd is nonzero.
            if (bro != null && bro.cmd != 0)
            {
                OptFlag |= 0x10;
            }
            int optIndex = data.Count;
            data.Add(OptFlag);
            // Embedded reads and the U8 mode are set as search-flag bits before the flags are
            // encoded.
            if (edata != null)
              sft |= SearchFlags.EMBEDDED_COMMAND;

            if (m_NxpU8 != 0)
                sft |= SearchFlags.NXP_U8_INVMODE;
            data.AddRange(ByteConv.EncodeU16((ushort)sft));


            if (bro != null && bro.cmd != 0)
            {
                // Extra block: 0xCC 0x33, the command byte, two zero bytes and the 16-bit status
                // flags. For cmd 2, each antQorTime entry then adds two bytes; for cmd 3, one
                // byte.
                data.Add((byte)0xcc);
                data.Add((byte)0x33);
                data.Add(bro.cmd);
                ushort zuzhi = bro.FRTModuStatus.ToFlags();
                data.Add(0);
                data.Add(0);
                data.Add((byte)((zuzhi>>8)&0xff));
                data.Add((byte)(zuzhi&0xff));
                
                if (bro.cmd == 2 || bro.cmd == 3)
                {
                    for (int i = 0; i < bro.antQorTime.Count; i++)
                    {
                        if (bro.cmd == 2)
                        {
                            data.Add((byte)(bro.antQorTime[i] >> 8 & 0xff));
                            data.Add((byte)(bro.antQorTime[i] & 0xff));
                        }
                        else
                        {
                            data.Add((byte)(bro.antQorTime[i]));
                        }
                    }
                }
            }

            // FastID goes into the option byte and TagFocus into the low search-flag byte, which
            // come before the extra block.
            if (m_IsFastId)
            {
                data[optIndex] |= 0x80;
            }
            if (m_IsTagFocus)
            {
                data[optIndex + 2] |= 0x10;
            }


            // Password and mask follow the same rules as the option byte: a filter sends the
            // password and mask, multiple filters always send the password, and the plain case
            // sends it only when it is nonzero.
            if (IsSingulationFilter)                              // singulation filter
            {
                data.AddRange(ByteConv.EncodeU32(accessPassword));
                data.AddRange(singulation.Mask);
            }
            else
            {
                if(IsMultiFilters)
                    data.AddRange(ByteConv.EncodeU32(accessPassword));
                else
                {
                    if (accessPassword != 0)
                        data.AddRange(ByteConv.EncodeU32(accessPassword));
                }
            }

            // Embedded read: count, then length 3 + 6·n, then a nested read command with a zero
            // timeout and config byte, then 6 bytes per item (bank, 4-byte address, word count).
            // Two items give length 15, and bytescnt 8 becomes 4 words.
            if (edata != null && edata.Length != 0)
            {
                data.Add((byte)edata.Length);                           // EmbededDataCnt

                data.Add((byte)(3 + 6 * edata.Length));                    // EmbededCommandLength

                data.Add(ReaderConfig.CmdCode_readTagData);                        // command for embeded tag read

                data.AddRange(ByteConv.EncodeU16(0));

                data.Add((byte)0x00);                       // ConfigBits: RFU, bit7=1 不可用

                /* Embeded Data */

                for (int i = 0; i < edata.Length; i++)
                {
                    data.Add((byte)edata[i].bank);      // MemoryBank

                    data.AddRange(ByteConv.EncodeU32(edata[i].startaddr));  // StartingWordAddress

                    data.Add((byte)(edata[i].bytescnt / 2));      // ByteCount
                }

            }

            // The checksum is taken last, so it covers every argument byte added above.
            data.Add(AsyncGetSubcrc(data, 11, data.Count - 11));              // SubCrc
            data.Add((byte)0xBB);

            SendM5eCommand(data.ToArray(),SIMPLE_CMD_FIX_TIMEOUT);
        }



        /// <summary>
        /// Subcommand 0x4A: power, antenna, low byte of the region value, then each frequency as
        /// three big-endian bytes. The wait is 30 s because the module steps through every
        /// frequency. The reply holds 4-byte entries from frame offset 22, each a 3-byte frequency
        /// key followed by a one-byte reading.
        /// </summary>
        internal Dictionary<int, int> GetAntPortsVSWR(int antid,ushort pwr, int[] fres,Region rg)
        {
            var data = new List<byte>();
            data.Add((byte)0xAA);
            data.AddRange(Encoding.ASCII.GetBytes("Lanmebex"));
            data.Add((byte)0xAA);
            data.Add((byte)0x4A);
            data.Add((byte)((pwr >> 8) & 0xff));
            data.Add((byte)(pwr & 0xff));
            data.Add((byte)(antid & 0xff));
            data.Add((byte)((int)rg & 0xff));
            data.Add((byte)(fres.Length & 0xff));
            foreach (int fre in fres)
            {
                data.Add((byte)((fre >> 16) & 0xff));
                data.Add((byte)((fre >> 8) & 0xff));
                data.Add((byte)(fre & 0xff));
            }

            data.Add(AsyncGetSubcrc(data, 11, data.Count - 11));              // SubCrc
            data.Add((byte)0xBB);

            byte[] response = SendM5eCommand(data.ToArray(), 30000);
            Dictionary<int, int> vswrs = new Dictionary<int, int>();

            int ante = 17;
            // Entries are counted from the frame size less the seven framing bytes and a 17-byte
            // lead-in. For example, a 32-byte frame gives (32 − 24) / 4 = 2 entries.
            int entryCount = (response.Length - 7 - ante) / 4;
            for (int i = 0; i < entryCount; i++)
            {
                // ante moves by 3 after the key and by 1 after the value, so each pass moves 4
                // bytes. Repeated keys make Dictionary.Add throw.
                int key = response[ante+5] << 16|response[ante+5 + 1] << 8|response[ante+5 + 2];
                ante += 3;
                vswrs.Add(key, response[5 + (ante++)] );
            }
            return vswrs;
        }



        /// <summary>
        /// Sends the stop subcommand (0x59 in the alternate mode, otherwise 0x49) straight to the
        /// stream without reading a reply. Tag frames may still be arriving at that point, so
        /// SendM5eCommand's strict reply checks would not suit it.
        /// </summary>
        internal void AsyncStopReading(bool isrecv)
        {
            List<byte> data = new List<byte>();
            data.Add((byte)0xAA);
            data.AddRange(Encoding.ASCII.GetBytes("Lanmebex"));
            data.Add((byte)0xAA);
            if (m_IsExFastmode)
                data.Add((byte)0x59);
            else
                data.Add((byte)0x49);
            data.Add(AsyncGetSubcrc(data, 11, data.Count - 11));
            data.Add((byte)0xBB);


            byte[] response = buildM5eMessage(data.ToArray());

            // write this.m5e command
            m5e.Write(response, 0, data.Count + 4);
            string sendHex = "host to reader :"+isrecv.ToString()+" ";
            for (int i = 0; i < response.Length; i++)
            {
                sendHex += response[i].ToString("X2");
                sendHex += " ";
            }

            Debug.WriteLine(sendHex);

            // When asked, waits 1.5 s for the module to finish, then reads and discards up to 255
            // leftover bytes. Read errors are ignored.
            if (isrecv)
            {
                Thread.Sleep(1500);
                try
                {
                    byte[] bu = new byte[255];
                    m5e.Atom_Read(bu, 0, 255);
                }
                catch
                {
                }
            }
        }


        /// <summary>
        /// Synchronous inventory. Layout: opcode, option byte, 16-bit search flags, 16-bit timeout,
        /// optional password and mask, optional embedded read. It returns how many tags were found,
        /// and tag records are fetched afterwards through getTagIDs. "No tags found" gives 0
        /// instead of an exception.
        /// </summary>
        internal int readTagIdMultiple(SearchFlags flags, ushort timeout, uint accessPassword, m5eCommands.SingulationBytes singulation,
                EmbededCmdData[] edata, EmdSecureReadData esrd)
        {

            var data = new List<byte>();
            data.Add(ReaderConfig.CmdCode_readTagIdMultiple);
            bool IsSingulationFilter = false;
            if (singulation != null)                              // singulation filter
            {
                IsSingulationFilter = true;
            }
            // Same option rules as the asynchronous start, minus the multi-filter case. Bit 0x40
            // is added when the secure read asks for password lookup.
            byte OptFlag = 0;
            if (IsSingulationFilter)
            {
                OptFlag = singulation.Option;
            }
            else
            {
                if (accessPassword != 0)
                    OptFlag = 0x05;
                else
                    OptFlag = 0x00;
            }
            if (esrd != null)
            {
                if (esrd.PwdType == EmdSecureReadData.ESRD_AccessPasswordType.ESRD_Lookup_AccessPassword)
                    OptFlag |= 0x40;
            }
            data.Add(OptFlag);



            // Both embedded-data forms set the EMBEDDED_COMMAND search flag. Only one of them is
            // encoded, and edata wins when both are given.
            if (edata != null || esrd != null)
                flags |= SearchFlags.EMBEDDED_COMMAND;

            if(m_NxpU8 != 0)
                flags |= SearchFlags.NXP_U8_INVMODE;

            data.AddRange(ByteConv.EncodeU16((ushort)flags));
            // At this point the list is opcode, option, flag high, flag low. So Count−3 is the
            // option byte and Count−1 is the low flag byte, and the mode bits land in those.
            if (m_IsFastId)
            {
                data[data.Count - 3] |= 0x80;
            }
            if (m_IsTagFocus)
            {
                data[data.Count - 1] |= 0x10;
            }

             data.AddRange(ByteConv.EncodeU16(timeout));



            if (IsSingulationFilter)                              // singulation filter
            {
                data.AddRange(ByteConv.EncodeU32(accessPassword));
                data.AddRange(singulation.Mask);
            }
            else
            {
                if (accessPassword != 0)
                    data.AddRange(ByteConv.EncodeU32(accessPassword));
            }

            if (edata != null)
            {

                data.Add((byte)edata.Length);                           // EmbededDataCnt

                data.Add((byte)(3 + 6 * edata.Length));                    // EmbededCommandLength

                data.Add(ReaderConfig.CmdCode_readTagData);                        // command for embeded tag read

                data.AddRange(ByteConv.EncodeU16(0));

                data.Add((byte)0x00);                       // ConfigBits: RFU, bit7=1 不可用

                /* Embeded Data */

                for (int i = 0; i < edata.Length; i++)
                {
                    data.Add((byte)edata[i].bank);      // MemoryBank

                    data.AddRange(ByteConv.EncodeU32(edata[i].startaddr));  // StartingWordAddress

                    data.Add((byte)(edata[i].bytescnt / 2));      // ByteCount
                }

            }
            else if (esrd != null)
            {
                // Secure-read form: one item with a fixed length of 9, carrying tag type, bank,
                // 4-byte address and block count in place of the plain item layout.
                data.Add(1);                     // EmbededDataCnt

                data.Add((byte)9);               // EmbededCommandLength

                data.Add(ReaderConfig.CmdCode_readTagData);            // command for embeded tag read

                data.AddRange(ByteConv.EncodeU16(0));

                data.Add((byte)esrd.TagType);  // tag type

                data.Add((byte)esrd.Bank);     // MemoryBank

                data.AddRange(ByteConv.EncodeU32((uint)esrd.Address));  // StartingWordAddress

                data.Add((byte)esrd.BlkCnt);        // ByteCount
            }
            

            
            // The finally block puts back the timeout that was in force before. SendM5eCommand
            // sets its own read timeout from TransportTimeout plus timeout.
            int oldsertimeout = m5e.readTimeout;
            m5e.readTimeout = timeout+1000;
            try
            {
                byte[] ret = SendM5eCommand(data.ToArray(), timeout);
                byte[] bff = getDataFromM5eResponse(ret);

                // An empty payload counts as zero tags.
                if (bff.Length == 0)
                {
                    return 0;
                }
                // Payload bytes 1–2 echo the flags. When tag focus is on, or bit 0x10 is clear,
                // the count is the single byte at 3. Otherwise it is a 32-bit big-endian count at
                // bytes 3–6.
                Byte flagsHigh = bff[1];
                Byte flagsLow = bff[2];
                UInt16 echoedFlags = (ushort)((flagsHigh << 8) | flagsLow);

                if (m_IsTagFocus) return bff[3];
                if ((echoedFlags & 0x10) == 0x10)
                    return (bff[3] << 24) | (bff[4] << 16) | (bff[5] << 8) | bff[6];
                else
                    return bff[3];
            }
            catch (OpFaidedException em)
            {
                // Only "no tags found" becomes 0; every other module error is thrown again.
                if (em.errcode == Reader_ErrCode.FAULT_NO_TAGS_FOUND)
                    return 0;
                throw em;
            }
            finally
            {
                m5e.readTimeout = oldsertimeout;
            }
        }



        internal int readTagIdMultiple(SearchFlags flags, ushort timeout, uint accessPassword, TagFilter filt, EmbededCmdData[] edata,EmdSecureReadData esrd)
        {
            return readTagIdMultiple(flags, timeout, accessPassword, MakeSingulationBytes(filt), edata, esrd);
        }

        #endregion

        #region READ

        /// <summary>
        /// Fills a fixed 9-byte template in place: timeout at 1–2, bank at 3, address at 4–7, word
        /// count at 8. The full payload is returned, with its leading bytes still in place.
        /// </summary>
        public byte[] readTagData(ushort timeout, byte memBank, uint address,  byte wordcount)
        {

            byte[] data = new byte[] { ReaderConfig.CmdCode_readTagData, 3, 0xe8, 1, 0, 0, 0, 2,1 };
            int dataIndex = 1;
            dataIndex = dataIndex + ByteConv.FromU16(data, dataIndex, timeout);
            data[dataIndex++] = memBank;
            dataIndex = dataIndex + ByteConv.FromU32(data, dataIndex, address);
            data[dataIndex++] = wordcount;
            
            byte[] response = SendM5eCommand(data,(int)timeout);
            return getDataFromM5eResponse(response);
        }

        /// <summary>
        /// EPC singulation (option 0x01) plus the access password.
        /// </summary>
        public byte[] readTagData(ushort timeout, byte memBank, uint address, byte wordcount, uint accessPassword, byte[] epc)
        {
            return readTagData(timeout, memBank, address, wordcount, accessPassword, MakeSingulationBytes(epc));
        }

        /// <summary>
        /// Layout: opcode, timeout, option, bank, address, word count, then the password and mask
        /// when a filter is given, or just the password when it is nonzero. The first payload byte
        /// is dropped, so only the data read is returned.
        /// </summary>
        protected byte[] readTagData(ushort timeout, byte memBank, uint address, byte wordcount, uint accessPassword, SingulationBytes singulation)
        {
            using (new TempSerTimeout(m5e, timeout + 1000))
            {
                var data = new List<byte>();
                data.Add(ReaderConfig.CmdCode_readTagData);

                data.AddRange(ByteConv.EncodeU16(timeout));

                if (singulation != null) data.Add(singulation.Option); else
                {
                    if (accessPassword == 0)
                        data.Add(0x00);
                    else
                        data.Add(0x05);
                }
                data.Add(memBank);
                data.AddRange(ByteConv.EncodeU32(address));
                data.Add(wordcount);

                if (singulation != null)
                {

                    data.AddRange(ByteConv.EncodeU32(accessPassword));
                    data.AddRange(singulation.Mask);
                }
                else
                {
                    if (accessPassword != 0)
                        data.AddRange(ByteConv.EncodeU32(accessPassword));
                }
                byte[] rsp = getDataFromM5eResponse(SendM5eCommand(data.ToArray(), (int)timeout));

                byte[] tmp = new byte[rsp.Length - 1];
                Array.Copy(rsp, 1, tmp, 0, tmp.Length);
                return tmp;
            }
        }



        public byte[] readTagData(ushort timeout, byte memBank, uint address, byte wordcount, uint accessPassword, TagFilter filt)
        {
            return readTagData(timeout, memBank, address, wordcount, accessPassword, MakeSingulationBytes(filt));
        }
        /// <summary>
        /// Passes the all-zero EPC-bank select from MakeSingulationBytes(), so the password is
        /// always sent even when it is zero.
        /// </summary>
        public byte[] readTagData(ushort timeout, byte memBank, uint address, byte wordcount, uint accessPassword)
        {
            return readTagData(timeout, memBank, address, wordcount, accessPassword, MakeSingulationBytes());
        }
        public byte[] readTagData(ushort timeout, byte memBank, uint address, byte wordcount, uint accessPassword,
                                             LanmeBex.Gen2.MemBank singBank, uint singAddr, byte singBitCount, byte[] singData)
        {
            return readTagData(timeout, memBank, address, wordcount, accessPassword, MakeSingulationBytes(singBank, singAddr, (int)singBitCount, singData));


        }

        #endregion

        #region EPC
        /// <summary>
        /// Opcode 0x23: timeout, two zero bytes, then the new EPC.
        /// </summary>
        public void writeTagEPC(ushort timeout, byte[] EPC)
        {
            byte[] data = new byte[5 + EPC.Length];
            data[0] = (byte)0x23;
            ByteConv.FromU16(data, 1, timeout);
            data[3] = 0;   // trexcal & linefrqterm
            data[4] = 0;
            Array.Copy(EPC, 0, data, 5, EPC.Length);

            byte[] response = SendM5eCommand(data, (int)timeout);
        }

        /// <summary>
        /// With a filter: option, password, mask, EPC. With no filter and no password, two zero
        /// bytes fill those places. With only a password: 0x05 and the password.
        /// </summary>
        public void writeTagEPC(ushort timeout, byte[] EPC, uint acspwd, TagFilter flt)
        {
            var data = new List<byte>();
            data.Add((byte)0x23);
            data.AddRange(ByteConv.EncodeU16(timeout));
            if (flt != null)
            {
                SingulationBytes sing = MakeSingulationBytes(flt);
                data.Add(sing.Option);
                data.AddRange(ByteConv.EncodeU32(acspwd));
                data.AddRange(sing.Mask);
            }
            else
            {
                if (acspwd == 0)
                {
                    data.Add((byte)0x00);
                    data.Add((byte)0x00);
                }
                else
                {
                    data.Add((byte)0x05);
                    data.AddRange(ByteConv.EncodeU32(acspwd));
                }
            }
            data.AddRange(EPC);
            SendM5eCommand(data.ToArray(), (int)timeout);
        }
        #endregion

        #region WRITE
        /// <summary>
        /// Tag data is written in whole 16-bit words, so an odd byte count is refused before
        /// sending. The address comes before the bank here, the reverse of readTagData.
        /// </summary>
        protected void writeTagData(ushort timeout, byte memBank, uint address, byte[] data, uint accessPassword, SingulationBytes singulation)
        {
            using (new TempSerTimeout(m5e, timeout + 1000))
            {
                if (IsOdd(data.Length))
                {
                    throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
                }
                List<byte> tmp = new List<byte>();

                tmp.Add((byte)0x24);                        // Opcode: Tag Write

                tmp.AddRange(ByteConv.EncodeU16(timeout));

                if (singulation != null)  // singulation filter
                {
                    tmp.Add(singulation.Option);
                }
                else
                {
                    if (accessPassword == 0)
                        tmp.Add((byte)0x00);
                    else
                        tmp.Add((byte)0x05);
                }

                tmp.AddRange(ByteConv.EncodeU32(address));
                tmp.Add(memBank);                        // Data Memory Bank

                if (singulation != null)  // singulation filter
                {

                    tmp.AddRange(ByteConv.EncodeU32(accessPassword));
                    tmp.AddRange(singulation.Mask);
                }
                else
                {
                    if (accessPassword != 0)
                        tmp.AddRange(ByteConv.EncodeU32(accessPassword));
                }

                tmp.AddRange(data);
                byte[] rsp = getDataFromM5eResponse(SendM5eCommand(tmp.ToArray(), (int)timeout));
            }
        }

        private bool IsOdd(int val)
        {
            return 1 == (val & 1);
        }



        /// <summary>
        /// A null filter sends no mask, and then the password only if it is nonzero.
        /// </summary>
        public void writeTagData(ushort timeout, byte memBank, uint address, byte[] data, uint accessPassword, TagFilter filt)
        {
            writeTagData(timeout, memBank, address, data, accessPassword, MakeSingulationBytes(filt));
        }
        /// <summary>
        /// Writes with no filter and no password. Note the address and bank come in the reverse
        /// order of the other overload.
        /// </summary>
        public void writeTagData(ushort timeout, uint addr, byte memBank, byte[] writeData)
        {
            writeTagData(timeout, memBank, addr, writeData, 0, (SingulationBytes)null);
        }
        #endregion

        #region BUFFER

        /// <summary>
        /// Opcode 0x2A, with no arguments.
        /// </summary>
        public void clearTagIdBuffer()
        {
            byte[] data = new byte[1];
            data[0] = (byte)0x2A;

            byte[] response = SendM5eCommand(data);
        }

        public List<TagReadData> getTagIDs(int tagcnt, bool isEmbed)
        {
            return getTagIDsMultiple(tagcnt, isEmbed);
        }
        /// <summary>
        /// Same as the other overload, then stamps every record with baseTime.
        /// </summary>
        public List<TagReadData> getTagIDs(DateTime baseTime, int tagcnt, bool isEmbed)
        {
            List<TagReadData> tags = getTagIDs(tagcnt, isEmbed);
            foreach (var tag in tags)
            {
                tag.pvtBaseTime = baseTime;
            }
            return tags;
        }
        /// <summary>
        /// Opcode 0x29 with the fixed metadata flags 0x00BF, so every record has read count, RSSI,
        /// antenna, frequency, timestamp, phase and embedded data. Frame offset 8 is the record
        /// count, and the records start at 9. Each parse moves readOffset to the next record.
        /// </summary>
        public void getTagIDBatch(List<TagReadData> taglist,bool islast,bool isEmbeded)
        {
            byte[] data = new byte[]{0x29,0,21,0};
            ushort USER_BASE_META_FLAG_FINAL = 0;
            USER_BASE_META_FLAG_FINAL = TAG_METADATA_ALL_v1_1;

            ByteConv.FromU16(data, 1, USER_BASE_META_FLAG_FINAL);
            byte[] response = SendM5eCommand(data);
            int maxTagsInBuffer = response[8];
            int readOffset = 9;
            for (int tag = 0; tag < maxTagsInBuffer; tag++)
            {
                taglist.Add(ParseTagReadData(response, ref readOffset, USER_BASE_META_FLAG_FINAL));
            }
        }

        /// <summary>
        /// Reads one tag record at readOffset and leaves readOffset at the next one. Fields appear
        /// in flag-bit order, and each is present only if its bit is set in metadataFlags. The EPC
        /// block always comes last.
        /// </summary>
        private TagReadData ParseTagReadData(byte[] response, ref int readOffset, ushort metadataFlags)
        {
            TagReadData tmpTag = new TagReadData();

            // Flags are refused only if they have bits outside both the v1.0 set (0x3F) and the
            // v1.1 set (0xBF).
            if ((metadataFlags & ~TAG_METADATA_ALL_v1_0) != 0 && (metadataFlags & ~TAG_METADATA_ALL_v1_1) != 0)
                throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);

            // read count

            if ((metadataFlags & TAG_METADATA_READCOUNT) != 0)
                tmpTag.pvtReadCount = response[readOffset++];

            // rssi
            if ((metadataFlags & TAG_METADATA_RSSI) != 0)
                tmpTag.pvtLqi = (SByte)response[readOffset++];

            // antennaid
            if ((metadataFlags & TAG_METADATA_ANTENNAID) != 0)
            {
                // The antenna is the low nibble, and 0 means antenna 16.
                tmpTag.pvtAntenna = response[readOffset++] & 0xF;
                if (tmpTag.pvtAntenna == 0)
                    tmpTag.pvtAntenna = 16;
            }

            // frequency

            if ((metadataFlags & TAG_METADATA_FREQUENCY) != 0)
            {
                // Frequency is three big-endian bytes and the timestamp four.
                tmpTag.pvtFrequency = response[readOffset++] << 16;
                tmpTag.pvtFrequency |= response[readOffset++] << 8;
                tmpTag.pvtFrequency |= response[readOffset++];
            }

            // timestamp

            if ((metadataFlags & TAG_METADATA_TIMESTAMP) != 0)
            {
                tmpTag.pvtReadOffset = response[readOffset++] << 24;
                tmpTag.pvtReadOffset |= response[readOffset++] << 16;
                tmpTag.pvtReadOffset |= response[readOffset++] << 8;
                tmpTag.pvtReadOffset |= response[readOffset++];
            }

            //phase

            if ((metadataFlags & TAG_METADATA_PHASE) != 0)
            {
                // Same module test as setRegion. Listed modules send a 12-bit phase (low nibble of
                // the first byte, then the second byte); others use only the second byte. Both
                // layouts take two bytes.
                if (!(m5eunitype.module != Reader.Module_Type.MODOULE_SIM7100
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM7200
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM7300
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM7400
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM7500
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM7600
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM3100
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM3200
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM3300
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM3400
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM3500
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM3600
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM5100
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM5200
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM5300
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM5400
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM5500)
                    || m5eunitype.module == Reader.Module_Type.MODOULE_SIM5600)
                {
                    tmpTag.pvtPhase = ((response[readOffset] & 0xF) << 8) | response[readOffset + 1];
                }
                else
                {
                    tmpTag.pvtPhase = response[readOffset + 1];
                }
                readOffset += 2;
            }

            // tag data

            if ((metadataFlags & TAG_EMBEDED_DATA) != 0)
            {
                /* embed data size in bits */
                int embedDataSizeInBits = (response[readOffset] << 8 | response[readOffset + 1]);
                // The embedded-data length is in bits, so 64 gives 8 bytes. A zero length leaves
                // BankData unset, and the offset still skips past the length field.
                int embedDataSizeInBytes = embedDataSizeInBits / 8;
                readOffset += 2;
                if (embedDataSizeInBytes != 0)
                {

                    tmpTag.BankData = new byte[embedDataSizeInBytes];
                    Array.Copy(response, readOffset, tmpTag.BankData, 0, embedDataSizeInBytes);
                }
                readOffset += embedDataSizeInBytes;
            }

            /* pc+epc+crc data */
            int pclen = ByteConv.ToU16(response, readOffset) / 8; // pc+epc+crc  size in bytes 
            // The following length is also in bits and covers PC, EPC and CRC. 128 bits gives 16
            // bytes, a 12-byte EPC, and endOffset 16 bytes past the PC.
            readOffset += 2;
            int endOffset = readOffset + pclen, epclen = pclen - 4; // epc size in bytes
            byte[] epcbuf = new byte[epclen];
            bool fastok = false;

            // In FastID mode, SpecTags may fill epcbuf and change epclen itself. If it reports
            // failure, the EPC is copied plainly from after the PC.
            if (m_IsFastId)
            {
                fastok = SpecTags.ParseFastIdEPC(response, readOffset, ref epcbuf, ref epclen);
            }
            tmpTag.pvtPC = ByteConv.ToU16(response, readOffset);
            readOffset += 2;
            if (!fastok)
                Array.Copy(response, readOffset, epcbuf, 0, epclen);
            readOffset += epclen;

            // For listed modules, the CRC field also carries 12 more phase bits, which are placed
            // at bits 16–27 of the phase.
            tmpTag.pvtCRC = ByteConv.ToU16(response, readOffset);

            if ((metadataFlags & TAG_METADATA_PHASE) != 0)
            {
                if (!(m5eunitype.module != Reader.Module_Type.MODOULE_SIM7100
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM7200
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM7300
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM7400
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM7500
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM7600
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM3100
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM3200
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM3300
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM3400
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM3500
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM3600
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM5100
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM5200
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM5300
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM5400
                    && m5eunitype.module != Reader.Module_Type.MODOULE_SIM5500)
                    || m5eunitype.module == Reader.Module_Type.MODOULE_SIM5600)
                {
                    tmpTag.pvtPhase |= ((tmpTag.pvtCRC & 0xFFF) << 16);
                }
            }

            tmpTag.pvtTagData = new LanmeBex.Gen2.Gen2TagData(epcbuf);

            // Moving to endOffset, taken from the length field, means the next record starts right
            // after this one's CRC whatever epclen turned into.
            readOffset = endOffset;

            return tmpTag;
        }

        /// <summary>
        /// Pulls batches until at least tagCount records are collected. A batch can push the list
        /// past tagCount.
        /// </summary>
        public List<TagReadData> getTagIDsMultiple(int tagCount, bool isEmbed)
        {
            List<TagReadData> returnTagIDsList = new List<TagReadData>();

            while (tagCount > returnTagIDsList.Count)
            {
                getTagIDBatch(returnTagIDsList, false, isEmbed);
            }
            return returnTagIDsList;
        }

        /// <summary>
        /// Opcode 0x29 with no arguments. Returns the 16-bit value at frame offset 7 minus the one
        /// at offset 5.
        /// </summary>
        public int getTagsRemaining()
        {
            byte[] data = new byte[] { 0x29 };
            byte[] response = SendM5eCommand(data);

            UInt16 numReadsStoredLSB = ByteConv.ToU16(response, 5);
            UInt16 lastReadCount = ByteConv.ToU16(response, 7);
            return lastReadCount - numReadsStoredLSB;
        }
        #endregion

        #region LOCK KILL
        /// <summary>
        /// Opcode 0x26: timeout, option, kill password, a zero byte, then the mask. sing must not
        /// be null; the public overload supplies an empty one.
        /// </summary>
        protected internal void KillTag(ushort timeout, uint password, SingulationBytes sing)
        {
            List<byte> data = new List<byte>();
            // Set base buffer len
            data.Add(0x26);
            data.AddRange(ByteConv.EncodeU16(timeout));
            data.Add(sing.Option);
            data.AddRange(ByteConv.EncodeU32(password));
            data.Add(0x00);
            data.AddRange(sing.Mask);

            byte[] response = SendM5eCommand(data.ToArray(), (int)timeout);
        }
        public void KillTag(ushort timeout, uint password, TagFilter filt)
        {
            SingulationBytes sing = filt == null ? MakeEmptySingulationBytes() : MakeSingulationBytes(filt);
            KillTag(timeout, password, sing);
        }


        /// <summary>
        /// A null target gives null singulation, which sends option 0 and no mask.
        /// </summary>
        public void LockTag(ushort timeout, uint accessPassword, Gen2LockAction action, TagFilter target)
        {
            LockTag(timeout, accessPassword, action, MakeSingulationBytes(target));
        }
        /// <summary>
        /// Opcode 0x25: timeout, option, access password, 16-bit mask, 16-bit action, then the
        /// filter mask if any.
        /// </summary>
        protected internal void LockTag(ushort timeout, uint accessPassword, Gen2LockAction action, SingulationBytes sing)
        {
            List<byte> data = new List<byte>();

            // Set base buffer len
            data.Add(0x25);
            data.AddRange(ByteConv.EncodeU16(timeout));
            data.Add(sing == null ? (byte)0x00 : sing.Option);
            data.AddRange(ByteConv.EncodeU32(accessPassword));
            data.AddRange(ByteConv.EncodeU16(action.Mask));
            data.AddRange(ByteConv.EncodeU16(action.Action));

            if (sing != null)
            {
                data.AddRange(sing.Mask);
            }

            byte[] response = SendM5eCommand(data.ToArray(), (int)timeout);
        }

        /// <summary>
        /// Opcode 0x2E with option bit 0x40 and subcommand 0x01. When mask is given, it must hold 2
        /// bytes per block and is written. When mask is null, the lock bits are read and returned:
        /// blkrange·2 bytes taken from just before the CRC. For example, blkrange 3 reads 6 bytes
        /// ending 2 bytes from the end of the frame.
        /// </summary>
        public byte[] BlockPermaLock(TagFilter target, int startblk, int blkrange, byte[] mask, uint pwd, ushort tm)
        {
            if (mask != null)
            {
                if (mask.Length != blkrange * 2)
                    throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
            }
            var data = new List<byte>();
            data.Add((byte)0x2E);
            data.AddRange(ByteConv.EncodeU16(tm));
            data.Add((byte)0x00);
            SingulationBytes sing = null;
            if (target != null)
            {
                sing = MakeSingulationBytes(target);
                data.Add((byte)(sing.Option | 0x40));
            }
            else
            {
                // Without a filter the option is 0x40, or 0x45 when there is a password. The
                // password is sent whenever there is a password or a filter.
                if (pwd == 0)
                    data.Add(0x40);
                else
                    data.Add(0x45);
            }
            data.Add((byte)0x01);
            if (pwd != 0 || target != null)
                data.AddRange(ByteConv.EncodeU32(pwd));
            if (target != null)
                data.AddRange(sing.Mask);
            data.Add((byte)0x00);
            if (mask == null)
                data.Add(0x00);
            else
                data.Add(0x01);
            // Bank 3, then the 4-byte start block and the block count.
            data.Add((byte)0x03);
            data.AddRange(ByteConv.EncodeU32((uint)startblk));
            data.Add((byte)blkrange);
            if (mask != null)
                data.AddRange(mask);

            byte[] ret = null;
            byte[] response = SendM5eCommand(data.ToArray(), tm);
            if (mask == null)
            {
                ret = new byte[blkrange * 2];
                Array.Copy(response, response.Length - 2 - blkrange * 2, ret, 0, blkrange * 2);
            }
            return ret;
        }

        /// <summary>
        /// Same 0x2E header as BlockPermaLock but subcommand 0. It then takes the 4-byte word
        /// address, the bank and the word count.
        /// </summary>
        public void BlockErase_(TagFilter target, int bank, int wordaddr, int wordcnt, uint pwd, ushort tm)
        {
            byte chipType = 0;
            byte subCmd = 0;
            var data = new List<byte>();
            data.Add((byte)0x2E);
            data.AddRange(ByteConv.EncodeU16(tm));
            data.Add(chipType);
            SingulationBytes sing = null;
            if (target != null)
            {
                sing = MakeSingulationBytes(target);
                data.Add((byte)(sing.Option | 0x40));
            }
            else
            {
                if (pwd == 0)
                    data.Add(0x40);
                else
                    data.Add(0x45);
            }
            data.Add(subCmd);
            if (pwd != 0 || target != null)
                data.AddRange(ByteConv.EncodeU32(pwd));
            if (target != null)
                data.AddRange(sing.Mask);
            data.AddRange(ByteConv.EncodeU32((uint)wordaddr));
            data.Add((byte)bank);
            data.Add((byte)wordcnt);
            byte[] response = SendM5eCommand(data.ToArray(), tm);
        }

        /// <summary>
        /// Opcode 0x2D with sub-bytes 0x00 0xC7. Each ushort is sent high byte first, so 0x1234
        /// becomes 12 34. The count byte holds words, not bytes.
        /// </summary>
        public void BlockWrite(TagFilter target, LanmeBex.Gen2.MemBank bank, int address, ushort[] data, uint pwd, ushort tm)
        {
            var cmd = new List<byte>();
            cmd.Add((byte)0x2D);
            cmd.AddRange(ByteConv.EncodeU16(tm));
            cmd.Add((byte)0x00);
            SingulationBytes sing = null;
            if (target != null)
            {
                sing = MakeSingulationBytes(target);
                cmd.Add((byte)(sing.Option | 0x40));
            }
            else
            {
                if (pwd == 0)
                    cmd.Add(0x40);
                else
                    cmd.Add(0x45);
            }
            cmd.Add((byte)0x00);
            cmd.Add((byte)0xC7);
            if (pwd != 0 || target != null)
                cmd.AddRange(ByteConv.EncodeU32(pwd));
            if (target != null)
                cmd.AddRange(sing.Mask);
            cmd.Add((byte)0x00);
            cmd.Add((byte)bank);
            cmd.AddRange(ByteConv.EncodeU32((uint)address));
            cmd.Add((byte)data.Length);
            byte[] words = new byte[data.Length * 2];
            for (int i = 0; i < data.Length; i++)
            {
                words[2 * i] = (byte)((data[i] >> 8) & 0xff);
                words[2 * i + 1] = (byte)(data[i] & 0xff);
            }
            cmd.AddRange(words);
            SendM5eCommand(cmd.ToArray(), tm);
        }

        #endregion

        #region ||||||||||||||||||||||||||||||||-IMPINJ- 客户提供未验证-|||||||||||||||||||||||||||||||||||||
        // IMPINJ_M4_QtCmd
        //------------------------------------------------------------
        public ushort IMPINJ_M4_QtCmd(ushort tm, byte[] pwd, byte bcont,ushort payload,TagFilter filter)
        {
            // Opcode 0x2D with chip byte 8. pwd is taken as a 4-byte password. Without a filter,
            // an all-zero password is left out and the option becomes 0x40. With a filter, the
            // password is always sent. The result is the two bytes just before the last two
            // payload bytes.
            var data = new List<byte>();
            bool UsePwd = true;
            //Operation

            data.Add((byte)0x2D);
            data.AddRange(ByteConv.EncodeU16(tm));
            data.Add(8);                   // impinj

            SingulationBytes sing = null;
            if (filter != null)
            {
                sing = MakeSingulationBytes(filter);
                data.Add((byte)(sing.Option | 0x40));
            }
            else
            {
                if (pwd[0] == 0 && pwd[1] == 0 && pwd[2] == 0 && pwd[3] == 0)
                {
                    data.Add(0x40);
                    UsePwd = false;
                }
                else
                    data.Add(0x45);
            }
           
            data.Add(0);
            data.Add(0);
            if (UsePwd)
                data.AddRange(pwd);
            if (filter != null)
                data.AddRange(sing.Mask);
            data.Add(bcont);
            data.AddRange(ByteConv.EncodeU16(payload));
            byte[] response = SendM5eCommand(data.ToArray(), tm);

            byte[] result = new byte[2];
            Array.Copy(response, response.Length - 4, result, 0, 2);
            return (ushort)((result[0] << 8) + result[1]);
        }
        #endregion

        #region||||||||||||||||||||||||||||||||-ALIEN- 客户提供未验证-|||||||||||||||||||||||||||||||||||||
        // Higgs 3 Block Lock    Higgs 3 Lock value
        //------------------------------------------------------------
        public ushort ALIEN_Higgs3_BlockPermaLock(ushort tm,ushort bitmap, byte[] pwd, byte type)
        {
            // Fixed layout. The two bytes after the opcode sit where the other 0x2E commands put
            // their timeout, while tm only sets how long the host waits. When type is 1 a 16-bit
            // bitmap is appended. When type is 0, frame bytes 7–8 are returned; otherwise 0.
            var data = new List<byte>();
            //Operation

            data.Add((byte)0x2E);
            data.Add((byte)0x01);
            data.Add((byte)0xF4);
            data.Add(0);
            data.Add((byte)0x45);
            data.Add(0x01);
            data.AddRange(pwd);
            data.Add(0);
            data.Add(type);
            data.Add(3);
            data.Add(0);
            data.Add(0);
            data.Add(0);
            data.Add(0);
            data.Add((byte)0x01);
            if (type == 1)
                data.AddRange(ByteConv.EncodeU16(bitmap));
            byte[] response = SendM5eCommand(data.ToArray(), tm);
            if (type == 0)
                return (ushort)((response[7] << 8) + response[8]);
            else
                return 0;
        }
        
        /// <summary>
        /// Opcode 0x2D, chip byte 0x05, then 0x09, the password and the bitmap byte.
        /// </summary>
        public void ALIEN_Higgs3_BlockReadLock(ushort tm,byte bitmap, byte[] pwd)
        {
            var data = new List<byte>();
            //Operation

            data.Add((byte)0x2D);
            data.AddRange(ByteConv.EncodeU16(tm));
            data.Add((byte)0x05);
            data.Add((byte)0x09);
            data.AddRange(pwd);
            data.Add(bitmap);
            SendM5eCommand(data.ToArray(),tm);
            return ;
        }

        /// <summary>
        /// Filtered form: chip byte, option (filter option | 0x40, or 0x40), 0x00, 0x09. The mask
        /// comes before the password here, unlike the lock and write commands above.
        /// </summary>
        public void ALIEN_Higgs3_BlockReadLock(ushort tm, byte bitmap, byte[] pwd,TagFilter filter)
        {
            var data = new List<byte>();
            //Operation

            data.Add((byte)0x2D);
            data.AddRange(ByteConv.EncodeU16(tm));
            data.Add((byte)0x05);
            SingulationBytes singulation =null;
            if (filter != null)
            {
                singulation = MakeSingulationBytes(filter);
                data.Add((byte)(singulation.Option | 0x40));
            }
            else
                data.Add( 0x40);

            data.Add((byte)0x00);
            data.Add((byte)0x09);
            if (filter != null)
                data.AddRange(singulation.Mask);
            data.AddRange(pwd);
            data.Add(bitmap);


            SendM5eCommand(data.ToArray(), tm);
            return;
        }
        #endregion

        #region ||||||||||||||||||||||||||||||||-NXP- 客户提供未验证-|||||||||||||||||||||||||||||||||||||
 
        // NXPEASAlarm
        //------------------------------------------------------------
        public byte[] NXPEASAlarm(ushort tm , byte dr, byte mc, byte trex)
        {
            // Opcode 0x2D, chip byte 0x02, subcommand 0x04, then the three rate bytes. The 8 bytes
            // just before the CRC are returned; from a 20-byte frame that is bytes 10–17.
            var data = new List<byte>();
            //Operation

            data.Add((byte)0x2D);
            data.AddRange(ByteConv.EncodeU16(tm));
            data.Add((byte)0x02);
            data.Add((byte)0x04);
            data.Add(dr);
            data.Add(mc);
            data.Add(trex);
            byte[] response = SendM5eCommand(data.ToArray(), tm);
            byte[] ret = new byte[8];
            Array.Copy(response, response.Length - 10, ret, 0, 8);
            return ret;
        }

        /// <summary>
        /// Same as the alarm command above with an explicit 0x40 option and a 0x00 byte before the
        /// subcommand.
        /// </summary>
        public byte[] NXPEASAlarmEx(ushort tm, byte dr, byte mc, byte trex)
        {
            var data = new List<byte>();
            //Operation

            data.Add((byte)0x2D);
            data.AddRange(ByteConv.EncodeU16(tm));
            data.Add((byte)0x02);
            data.Add((byte)0x40);
            data.Add((byte)0x00);
            data.Add((byte)0x04);
            data.Add(dr);
            data.Add(mc);
            data.Add(trex);
            byte[] response = SendM5eCommand(data.ToArray(), tm);
            byte[] ret = new byte[8];
            Array.Copy(response, response.Length - 10, ret, 0, 8);
            return ret;
        }

        /// <summary>
        /// Subcommand 0x4C: 16-bit select flags, filter count, then one record per filter. Each
        /// record is a length byte (record size + 1), bank, 4-byte address, bit-length byte and all
        /// of FilterData. Four data bytes give a 10-byte record with length byte 11.
        /// </summary>
        public void SetMultiFiters(List<Gen2TagFilter> multifilters, ushort selflag)
        {
            var data = new List<byte>();
            data.Add((byte)0xAA);
            data.AddRange(Encoding.ASCII.GetBytes("Lanmebex"));
            data.Add((byte)0xAA);
            data.Add((byte)0x4C);
            data.AddRange(ByteConv.EncodeU16(selflag));
            data.Add((byte)multifilters.Count);
            foreach (Gen2TagFilter fl in multifilters)
            {
                List<byte> onedata= new List<byte>();
                onedata.Add((byte)fl.FilterBank);
                onedata.AddRange(ByteConv.EncodeU32((uint)fl.FilterAddress));
                onedata.Add((byte)fl.FilterLength);
               int CntData = (fl.FilterLength % 8) == 0 ? (fl.FilterLength / 8) : (fl.FilterLength / 8 + 1);
               onedata.AddRange(fl.FilterData);
               List<byte> oned = new List<byte>();
               oned.Add((byte)(onedata.Count+1));
               oned.AddRange(onedata);
               data.AddRange(oned);
            }
            data.Add(AsyncGetSubcrc(data, 11, data.Count - 11));              // SubCrc
            data.Add((byte)0xBB);
              SendM5eCommand(data.ToArray(),SIMPLE_CMD_FIX_TIMEOUT);
            return;
        }

        /// <summary>
        /// Subcommand 0x03 with the password, then 0x01 to set or 0x02 to clear.
        /// </summary>
        public void NXPChangeEAS(ushort tm, bool isset, byte[] pwd )
        {
            var data = new List<byte>();
            //Operation

            data.Add((byte)0x2D);
            data.AddRange(ByteConv.EncodeU16(tm));
            data.Add((byte)0x02);
            data.Add((byte)0x03);
            data.AddRange(pwd);
            if (isset)
                data.Add(0x01);
            else
                data.Add(0x02);
            SendM5eCommand(data.ToArray(), tm);
            return;
        }

        /// <summary>
        /// Filtered form. As with the filtered block read lock, the mask comes before the password.
        /// </summary>
        public void NXPChangeEAS(ushort tm, bool isset, byte[] pwd,TagFilter filter)
        {
            var data = new List<byte>();
            //Operation

            data.Add((byte)0x2D);
            data.AddRange(ByteConv.EncodeU16(tm));
            data.Add((byte)0x02);
            SingulationBytes singulation = null;
            if (filter != null)
            {
                singulation = MakeSingulationBytes(filter);
                data.Add((byte)(singulation.Option | 0x40));
            }
            else
                data.Add(0x40);

            data.Add((byte)0x00);
            data.Add((byte)0x03);
            if (filter != null)
                data.AddRange(singulation.Mask);
            data.AddRange(pwd);
            if (isset)
                data.Add(0x01);
            else
                data.Add(0x02);
            SendM5eCommand(data.ToArray(), tm);
            return;
        }

        
        // NXPSetReadProtect NXPResetReadProtect
        //------------------------------------------------------------
        public void NXPSetReadProtect(ushort tm, byte[] pwd)
        {
            var data = new List<byte>();
            //Operation

            data.Add((byte)0x2D);
            data.AddRange(ByteConv.EncodeU16(tm));
            data.Add((byte)0x02);
            data.Add((byte)0x01);
            data.AddRange(pwd);
            SendM5eCommand(data.ToArray(), tm);
            return;
        }

        public void NXPSetReadProtect(ushort tm, byte[] pwd,TagFilter filter)
        {
            var data = new List<byte>();
            //Operation

            data.Add((byte)0x2D);
            data.AddRange(ByteConv.EncodeU16(tm));
            data.Add((byte)0x02);
            SingulationBytes singulation = null;
            if (filter != null)
            {
                singulation = MakeSingulationBytes(filter);
                data.Add((byte)(singulation.Option | 0x40));
            }
            else
                data.Add(0x40);

            data.Add((byte)0x00);
            data.Add((byte)0x01);
            if (filter != null)
                data.AddRange(singulation.Mask);
            data.AddRange(pwd);

            SendM5eCommand(data.ToArray(), tm);
            return;
        }

        public void NXPResetReadProtect(ushort tm, byte[] pwd)
        {
            var data = new List<byte>();
            //Operation

            data.Add((byte)0x2D);
            data.AddRange(ByteConv.EncodeU16(tm));
            data.Add((byte)0x02);
            data.Add((byte)0x02);
            data.AddRange(pwd);
            SendM5eCommand(data.ToArray(), tm);
            return;
        }

        public void NXPResetReadProtect(ushort tm, byte[] pwd,TagFilter filter)
        {
            var data = new List<byte>();
            //Operation

            data.Add((byte)0x2D);
            data.AddRange(ByteConv.EncodeU16(tm));
            data.Add((byte)0x02);
            SingulationBytes singulation = null;
            if (filter != null)
            {
                singulation = MakeSingulationBytes(filter);
                data.Add((byte)(singulation.Option | 0x40));
            }
            else
                data.Add(0x40);

            data.Add((byte)0x00);
            data.Add((byte)0x02);
            if (filter != null)
                data.AddRange(singulation.Mask);
            data.AddRange(pwd);

            SendM5eCommand(data.ToArray(), tm);
            return;
        }
        #endregion

        #region SETTINGS


        /// <summary>
        /// Opcode 0x96 with the pin number and the level.
        /// </summary>
        public void setUserGPIO(byte GPIOnumber, byte GPIOvalue)
        {
            byte[] data = new byte[3];
            data[0] = (byte)0x96;
            data[1] = GPIOnumber;
            data[2] = GPIOvalue;
            byte[] response = SendM5eCommand(data);
        }

        /// <summary>
        /// Opcode 0x10 00 00. Any failure, including a module error, gives an empty HardwareInfo
        /// instead of an exception.
        /// </summary>
        public HardwareInfo GetHardwareInfo()
        {
            byte[] gethardwareversion = { (byte)0x10, (byte)0x00, (byte)0x00 };
            try
            {
                byte[] response = getDataFromM5eResponse(SendM5eCommand(gethardwareversion));
                return ParseHardwareInfo(response);
            }
            catch (Exception ex)
            {
                return new HardwareInfo();
            }
        }
        /// <summary>
        /// The payload from offset 2 is a list of type/length/value entries. 0x10, 0x20 and 0x40
        /// fill the part number, revision and serial as ASCII. Other types are skipped using their
        /// length.
        /// </summary>
        protected HardwareInfo ParseHardwareInfo(byte[] rsp)
        {
            HardwareInfo hwInfo = new HardwareInfo();
            int off = 2;
            while (off < rsp.Length)
            {
                byte optionName = rsp[off++];
                int optionLen = rsp[off++];
                switch (optionName)
                {
                    case 0x10:
                        hwInfo.PartNumber = ByteConv.ToAscii(rsp, off, optionLen);
                        break;
                    case 0x20:
                        hwInfo.AgileAssemblyRevision = ByteConv.ToAscii(rsp, off, optionLen);
                        break;
                    case 0x40:
                        hwInfo.SerialNumber = ByteConv.ToAscii(rsp, off, optionLen);
                        break;
                }
                off += optionLen;
            }
            return hwInfo;
        }

        /// <summary>
        /// Opcode 0x61 01. Frame bytes 5 and 6 are the transmit and receive ports. After them come
        /// payload length − 2 bytes, each 1 when that port is terminated.
        /// </summary>
        internal AntennaConfiguration GetAntennaConfiguration()
        {
            byte[] data = new byte[] { 0x61, 0x01 };
            byte[] response = SendM5eCommand(data);
            AntennaConfiguration ants = new AntennaConfiguration();
            int offset = ARGS_RESPONSE_OFFSET;
            ants.pvtTxAntenna = response[offset++];
            ants.pvtRxAntenna = response[offset++];
            int cnt = response[LENGTH_RESPONSE_OFFSET] - 2;
            ants.pvtPortTerminated = new bool[cnt];
            for (int x = 0; x < cnt; x++)
            {
                ants.pvtPortTerminated[x] = (1 == response[offset++]);
            }

            return ants;
        }

        /// <summary>
        /// Opcode 0x61 05. From frame offset 6 come pairs of (antenna id, flag), and ids with flag
        /// 1 are kept. The pair count leaves out the 7 framing bytes and the byte at 5.
        /// </summary>
        public int[] GetConnectedLogAnts()
        {
            List<int> ants = new List<int>();
            
            byte[] opcodes = new byte[] { 0x61, 0x05 };
            byte[] response = SendM5eCommand(opcodes);
            for(int i=0;i<(response.Length-8)/2;i++)
            {
                if (response[6+i*2+1] ==1)
                    ants.Add(response[6+i*2]);

            }
            return ants.ToArray();
        }

        /// <summary>
        /// Opcode 0x61 03. From frame offset 6 come 5-byte records: id, then read and write power
        /// as big-endian 16-bit values.
        /// </summary>
        public AntPower[] GetLogAntConf()
        {
            byte[] opcodes = new byte[] { 0x61, 0x03 };
            byte[] response = SendM5eCommand(opcodes);
            List<AntPower> ret = new List<AntPower>();
            for (int i = 0; i < (response.Length - 8) / 5; i++)
            {
                AntPower antPower= new AntPower();
                antPower.AntId = response[6 + i * 5];
                antPower.ReadPower = (ushort)(response[6 + i * 5 + 1]<<8|response[6 + i * 5 + 2]);
                antPower.WritePower = (ushort)(response[6 + i * 5 + 3] << 8| response[6 + i * 5 + 4]);
                ret.Add(antPower);
            }
            return ret.ToArray();
        }

        
        /// <summary>
        /// Same request and parsing as GetConnectedLogAnts.
        /// </summary>
        public int[] GetConnectLogAnts()
        {
            byte[] opcodes = new byte[] { 0x61, 0x05 };
            byte[] response = SendM5eCommand(opcodes);
            List<int> ret = new List<int>();
            for (int i = 0; i < (response.Length - 6-2)/2; i++)
            {
                if(response[6 + i * 2+1] == 1)
                    ret.Add(response[6 + i * 2]);
            }
            return ret.ToArray();
        }

        public TxPowerInfo getReadTxPower()
        {
            return getReadTxPower((byte)0x01);
        }

        /// <summary>
        /// Opcode 0x62 with the option. Option 0x01 asks for current, max and min.
        /// </summary>
        public TxPowerInfo getReadTxPower(byte option)
        {
            byte[] rsp = SendM5eCommand(new byte[] { 0x62, option });
            byte[] data = getDataFromM5eResponse(rsp);
            return ParseTxPowerInfo(data);
        }
        /// <summary>
        /// The first payload byte echoes the option. 0x00 carries only the current value, and 0x01
        /// carries current, max and min as 16-bit values. Any other value is a format error.
        /// </summary>
        protected TxPowerInfo ParseTxPowerInfo(byte[] rsp)
        {
            TxPowerInfo info = new TxPowerInfo();
            byte option = rsp[0];
            switch (option)
            {
                case 0x00:
                    info.Cur = ByteConv.ToU16(rsp, 1);
                    break;
                case 0x01:
                    info.Cur = ByteConv.ToU16(rsp, 1);
                    info.Max = ByteConv.ToU16(rsp, 3);
                    info.Min = ByteConv.ToU16(rsp, 5);
                    break;
                default:
                    throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);
            }
            return info;
        }


        /// <summary>
        /// Opcode 0x63. Returns the raw payload.
        /// </summary>
        public byte[] getCurrentTagProtocol()
        {
            byte[] err = new byte[1] { (byte)0x00 };
            byte[] data = new byte[1];
            data[0] = (byte)0x63;
            return getDataFromM5eResponse(SendM5eCommand(data));
        }

        public TxPowerInfo getWriteTxPower()
        {
            return getWriteTxPower((byte)0x01);
        }

        /// <summary>
        /// Opcode 0x64, in the same layout as the read-power query.
        /// </summary>
        public TxPowerInfo getWriteTxPower(byte option)
        {
            return ParseTxPowerInfo(getDataFromM5eResponse(SendM5eCommand(new byte[] { 0x64, option })));
        }


        /// <summary>
        /// Opcode 0x65. Each 4 payload bytes give one big-endian frequency, and trailing bytes
        /// short of 4 are dropped.
        /// </summary>
        public UInt32[] getFrequencyHopTable()
        {
            byte[] err = new byte[1] { (byte)0x00 };
            byte[] data = new byte[1];
            data[0] = (byte)0x65;
            byte[] payload = getDataFromM5eResponse(SendM5eCommand(data));
            List<UInt32> frequencies = new List<uint>();
            UInt32 tmp = 0;
            for (int i = 0; i < (payload.Length / 4); i++)
            {
                tmp = ((UInt32)(payload[i * 4]) << 24) | ((UInt32)(payload[i * 4 + 1]) << 16) | ((UInt32)(payload[i * 4 + 2]) << 8) | payload[i * 4 + 3];
                frequencies.Add(tmp);
            }
            return frequencies.ToArray();
        }
        /// <summary>
        /// Opcode 0x66. Returns the raw payload.
        /// </summary>
        public Byte[] getUserGPIOInputs()
        {
            byte[] err = new byte[1] { (byte)0x00 };
            byte[] data = new byte[1];
            data[0] = (byte)0x66;

            return getDataFromM5eResponse(SendM5eCommand(data));
        }

        /// <summary>
        /// Opcode 0x67. The first payload byte is the region code.
        /// </summary>
        public Region getCurrentRegion()
        {
            return ParseRegion(getDataFromM5eResponse(SendM5eCommand(new byte[] { 0x67 }))[0]);
        }

        /// <summary>
        /// The same reply as getCurrentRegion. The second byte is the hop mode, and 0 is returned
        /// when only the region byte is present.
        /// </summary>
        public int getHopFreMode()
        {
            byte[] resp = getDataFromM5eResponse(SendM5eCommand(new byte[] { 0x67 }));
            if (resp.Length == 1) return 0;
            return resp[1];
        }

        /// <summary>
        /// Turns a region code from the module into a Region. The module-dependent codes 0x09 and
        /// 0x0B map back to KR and JP. Unknown codes, including 0x15, throw MSG_FORMAT_ERROR.
        /// </summary>
        private Region ParseRegion(byte b)
        {
            switch (b)
            {
                case 0x01:
                    return Region.NA;
                case 0x02:
                    return Region.EU;
                case 0x03:
                    return Region.KR;
                case 0x04:
                    return Region.IN;
                case 0x05:
                    return Region.JP;
                case 0x06:
                    return Region.PRC;
                case 0x07:
                    return Region.EU2;
                case 0x08:
                    return Region.EU3;
                case 0xFF:
                    return Region.OPEN;
                case 0x0A:
                    return Region.PRC2;
                case 0x09:
                    return Region.KR;
                case 0x0B:
                    return Region.JP;
                case 0x0C:
                    return Region.CE_HIGH;
                case 0x0D:
                    return Region.HK;
                case 0x0E:
                    return Region.TAIWAN;
                case 0x0F:
                    return Region.MALAYSIA;
                case 0x10:
                    return Region.SOUTH_AFRICA;
                case 0x11:
                    return Region.BRAZIL;
                case 0x12:
                    return Region.THAILAND;
                case 0x13:
                    return Region.SINGAPORE;
                case 0x14:
                    return Region.AUSTRALIA;
                case 0x16:
                    return Region.URUGUAY;
                case 0x17:
                    return Region.VIETNAM;
                case 0x18:
                    return Region.ISRAEL;
                case 0x19:
                    return Region.PHILIPPINES;
                case 0x1a:
                    return Region.INDONESIA;
                case 0x1b:
                    return Region.NEW_ZEALAND;
                case 0x1c:
                    return Region.PERU;
                case 0x1d:
                    return Region.RUSSIA;
                case 0x1e:
                    return Region.CE_LOW_HIGH;
                case 0x1f:
                    return Region.JP2;
                case 0x20:
                    return Region.JP3;
                default:
                    throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);
            }
        }
        /// <summary>
        /// Throws on the first unknown code, so either every region comes back or none do.
        /// </summary>
        private Region[] ParseRegions(byte[] bs)
        {
            Region[] regions = new Region[bs.Length];
            for (int i = 0; i < bs.Length; i++)
            {
                regions[i] = ParseRegion(bs[i]);
            }
            return regions;
        }

        public byte[] getUserMode()
        {
            byte[] err = new byte[1] { (byte)0x00 };
            byte[] data = new byte[1];
            data[0] = (byte)0x69;

            return getDataFromM5eResponse(SendM5eCommand(data));
        }

        public byte[] getPowerMode()
        {
            byte[] err = new byte[1] { (byte)0x00 };
            byte[] data = new byte[1];
            data[0] = (byte)0x68;
            return getDataFromM5eResponse(SendM5eCommand(data));
        }


        // Gen2 Session Set/Get
        public Byte getGen2Session()
        {
            return getDataFromM5eResponse(SendM5eCommand(new byte[] { 0x6b, 0x05, 0x00 }))[2];
        }

        public byte[] getAvailableProtocols()
        {
            byte[] err = new byte[1] { (byte)0x00 };
            byte[] data = new byte[1];
            data[0] = (byte)0x70;
            return getDataFromM5eResponse(SendM5eCommand(data));
        }

        public Region[] getAvailableRegions()
        {
            return ParseRegions(getDataFromM5eResponse(SendM5eCommand(new byte[] { 0x71 })));
        }

        /// <summary>
        /// Opcode 0x72. A second byte is added only when vaule is nonzero.
        /// </summary>
        public byte[] getCurrentTemperature(byte vaule)
        {
            byte[] data = new byte[vaule != 0 ? 2 : 1];
            data[0] = (byte)0x72;
            if (vaule != 0)
                data[1] = vaule;
            return getDataFromM5eResponse(SendM5eCommand(data));
        }

        public byte[] getReaderDetails()
        {
            byte[] data = new byte[3];
            data[0] = (byte)0x10;
            data[1] = 0x00;
            data[2] = 0x00;
            return getDataFromM5eResponse(SendM5eCommand(data));

        }

        /// <summary>
        /// Opcode 0x9A with a 16-bit option. The key/value overload uses the same opcode with 1,
        /// key, val.
        /// </summary>
        public void setReaderConfiguration(UInt16 option)
        {
            byte[] data = new byte[3];
            data[0] = (byte)0x9A;
            ByteConv.FromU16(data, 1, option);
            byte[] response = SendM5eCommand(data);
        }

        /// <summary>
        /// Opcode 0x6A 01 key. The value is at frame offset 7, payload byte 2.
        /// </summary>
        public byte getReaderConfiguration(byte key)
        {
            byte[] data = new byte[3] { 0x6A, 0x01, key };
            byte[] response = SendM5eCommand(data);
            return response[7];
        }


        /// <summary>
        /// Opcode 0x65 02. The value is 4 big-endian bytes at frame offsets 6–9. setRfHopAntTime
        /// writes the same shape with 0x95 02.
        /// </summary>
        public int getRfHopAntTime()
        {
            byte[] data = new byte[2] { 0x65, 2};
            byte[] response = SendM5eCommand(data);
            return (response[6] << 24) | (response[7] << 16) | (response[8] << 8) | response[9];
        }

        public void setRfHopAntTime(int tm)
        {
            byte[] data = new byte[6] { 0x95, 2,
                 (byte)((tm>>24)&0xff),(byte)((tm>>16)&0xff),
                 (byte)((tm>>8)&0xff),(byte)(tm&0xff)};
            SendM5eCommand(data);
        }

        public void setReaderConfiguration(byte key, byte val)
        {
            byte[] data = new byte[4] { 0x9A, 1, key, val };
            SendM5eCommand(data);
        }

        /// <summary>
        /// Gen2 settings use opcode 0x9B (set) and 0x6B (get) with 0x05, then a parameter byte:
        /// 0x00 session, 0x01 target, 0x02 M value, 0x12 Q.
        /// </summary>
        public void setGen2Session(byte value)
        {
            SendM5eCommand(new byte[] { 0x9b, 0x05, 0x00, value });
        }
        public void setGen2Mvalue(byte value)
        {
            SendM5eCommand(new byte[] { 0x9b, 0x05, 0x02, value });
        }

        /// <summary>
        /// The M value comes back at frame offset 7.
        /// </summary>
        public int getGen2Mvalue()
        {
            byte[] resp = SendM5eCommand(new byte[] { 0x6b, 0x05, 0x02 });
            return resp[7];
        }


        /// <summary>
        /// Frame byte 7 is the mode. When it is 0, the result is −1; otherwise the Q value at byte
        /// 8 is returned.
        /// </summary>
        public int getGen2QValue()
        {
            byte[] resp = SendM5eCommand(new byte[] { 0x6b, 0x05, 0x12});
            if (resp[7] == 0)
                return -1;
            else
                return resp[8];
        }

        /// <summary>
        /// Opcode 0x6C 00 with the requested statistics bits. The payload from offset 2 holds
        /// blocks of flag byte, length byte and data. The RF on-time length is in bytes, four per
        /// port. The noise-floor lengths are per-port byte counts.
        /// </summary>
        public ReaderStatistics CmdGetReaderStatistics(ReaderStatisticsFlag statsFlag)
        {
            List<byte> data = new List<byte>();
            data.Add(0x6C);         // Opcode: sub commands

            data.Add(0x00);

            data.Add((byte)statsFlag);                          // Sub Opcode: Read Operation statistics

            byte[] response = this.getDataFromM5eResponse(SendM5eCommand(data));

            ReaderStatistics stats = new ReaderStatistics();

            int olen = 2;
            int numPorts = 0;
            List<UInt32> onTime = new List<UInt32>();
            List<byte> noiseFloor = new List<byte>();
            List<byte> noiseFloorTxOn = new List<byte>();
            while (olen < response.Length - 2)
            {
                // The first matching bit picks how the block is read. A payload that asks for
                // several statistics gives one block per bit, and each fills its own array.
                if ((response[olen] & (int)ReaderStatisticsFlag.RF_ON_TIME) != 0)
                {
                    olen++;
                    numPorts = response[olen++] / 4;
                    for (int idx = 0; idx < numPorts; idx++)
                    {
                        onTime.Add(ByteConv.ToU32(response, olen));
                        olen = olen + 4;
                    }
                    stats.rfOnTime = onTime.ToArray();
                    stats.numPorts = numPorts;
                }
                else if ((response[olen] & (int)ReaderStatisticsFlag.NOISE_FLOOR) != 0)
                {
                    olen++;
                    numPorts = response[olen++];
                    for (int idx = 0; idx < numPorts; idx++)
                    {
                        noiseFloor.Add(response[olen++]);
                    }
                    stats.noiseFloor = noiseFloor.ToArray();
                    stats.numPorts = numPorts;
                }
                else if ((response[olen] & (int)ReaderStatisticsFlag.NOISE_FLOOR_TX_ON) != 0)
                {
                    olen++;
                    numPorts = response[olen++];
                    for (int idx = 0; idx < numPorts; idx++)
                    {
                        noiseFloorTxOn.Add(response[olen++]);
                    }
                    stats.noiseFloorTxOn = noiseFloorTxOn.ToArray();
                    stats.numPorts = numPorts;
                }
            }
            return stats;
        }

        /// <summary>
        /// Frame byte 7 is 1 for a single target, where byte 8 picks A or B. Otherwise byte 8 picks
        /// AB or BA.
        /// </summary>
        public LanmeBex.Gen2.Target getGen2Target()
        {
            byte[] data = new byte[] { 0x6B, 0x05, 0x01 };
            byte[] response = SendM5eCommand(data);

            if (response[7] == 0x01) // Mod5 has one target
            {
                if (response[8] == 0x00)
                    return LanmeBex.Gen2.Target.A;
                else
                    return LanmeBex.Gen2.Target.B;
            }
            else
            {
                if (response[8] == 0x00)
                    return LanmeBex.Gen2.Target.AB;
                else
                    return LanmeBex.Gen2.Target.BA;
            }
        }

        /// <summary>
        /// The reverse of getGen2Target: single-target values send 1 plus 0 or 1, and dual values
        /// send 0 plus 0 or 1.
        /// </summary>
        public void setGen2Target(LanmeBex.Gen2.Target tt)
        {
            byte[] data = new byte[5];
            data[0] = 0x9B;
            data[1] = 0x05;
            data[2] = 0x01; // subcommand

            if (tt == LanmeBex.Gen2.Target.A || tt == LanmeBex.Gen2.Target.B)
            {
                data[3] = 0x01;
                if (tt == LanmeBex.Gen2.Target.A)
                    data[4] = 0; // Target A
                else
                    data[4] = 1; // Target B
            }
            else
            {
                data[3] = 0x00;
                if (tt == LanmeBex.Gen2.Target.AB)
                    data[4] = 0x00; // Target AB
                else
                    data[4] = 0x01; //Target BA
            }

            SendM5eCommand(data);
        }


        /// <summary>
        /// Option 0x00 sends no value byte. Any other option sends 0x01 followed by the value.
        /// </summary>
        public void setGen2QValue(byte option, byte value)
        {
            byte[] data = null;
            if (option == 0x00)
            {
                data = new byte[4];
                data[0] = 0x9B;
                data[1] = 0x05;
                data[2] = 0x12;
                data[3] = 0x00;
            }
            else
            {
                data = new byte[5];
                data[0] = 0x9B;
                data[1] = 0x05;
                data[2] = 0x12;
                data[3] = 0x01;
                data[4] = value;
            }
            SendM5eCommand(data);
        }




        /// <summary>
        /// Opcode 0xC1 with a 4-byte frequency.
        /// </summary>
        public void setOperatingFrequency(UInt32 frequency)
        {
            byte[] data = new byte[5];
            data[0] = (byte)0xC1;
            ByteConv.FromU32(data, 1, frequency);

            byte[] response = SendM5eCommand(data);
        }

        /// <summary>
        /// Opcode 0xC3 with mode 1. turnCWOff sends mode 0 and turnPRBSOn sends mode 2 with a
        /// timeout.
        /// </summary>
        public void transmitCWSignal()
        {
            byte[] data = new byte[2];
            data[0] = (byte)0xC3;
            data[1] = (byte)0x01;

            byte[] response = SendM5eCommand(data);
        }


        /// <summary>
        /// Three extended commands in order. Subcommand 0x04 sets the antenna and power, then 0x27
        /// sets the frequency, then 0x31 switches the carrier. The first two are sent only when
        /// onoff is 1, so turning it off sends only the switch. Any failure stops the sequence at
        /// that step.
        /// </summary>
        public void slr_transmitCWSignal(int onoff,int phyant,int pwr,int frequency)
        {
            List<byte> data = new List<byte>();
            if (onoff == 1)
            {
                data.Add((byte)0xAA);
                data.AddRange(Encoding.ASCII.GetBytes("Lanmebex"));
                data.Add((byte)0xAA);
                data.Add((byte)0x04);
                data.Add((byte)0x0c);
                data.AddRange(ByteConv.EncodeU32((uint)phyant));
                data.AddRange(ByteConv.EncodeU32((uint)pwr));
                data.Add(AsyncGetSubcrc(data, 11, data.Count - 11));              // SubCrc
                data.Add((byte)0xBB);
                SendM5eCommand(data.ToArray(),SIMPLE_CMD_FIX_TIMEOUT);


                data.Clear();
                data.Add((byte)0xAA);
                data.AddRange(Encoding.ASCII.GetBytes("Lanmebex"));
                data.Add((byte)0xAA);
                data.Add((byte)0x27);
                data.AddRange(ByteConv.EncodeU32(0));
                data.AddRange(ByteConv.EncodeU32((uint)frequency));
                data.Add(AsyncGetSubcrc(data, 11, data.Count - 11));              // SubCrc
                data.Add((byte)0xBB);
                SendM5eCommand(data.ToArray(), SIMPLE_CMD_FIX_TIMEOUT);

                data.Clear();
            }

            data.Add((byte)0xAA);
            data.AddRange(Encoding.ASCII.GetBytes("Lanmebex"));
            data.Add((byte)0xAA);
            data.Add((byte)0x31);
            data.Add((byte)onoff);
            data.Add(AsyncGetSubcrc(data, 11, data.Count - 11));              // SubCrc
            data.Add((byte)0xBB);
            SendM5eCommand(data.ToArray(), SIMPLE_CMD_FIX_TIMEOUT);

            return;
        }

        public void turnCWOff()
        {
            byte[] data = new byte[2];
            data[0] = (byte)0xC3;
            data[1] = (byte)0x00;

            byte[] response = SendM5eCommand(data);

        }

        /// <summary>
        /// The host also waits the given timeout on top of the transport timeout.
        /// </summary>
        public void turnPRBSOn(UInt16 timeout)
        {
            byte[] data = new byte[4];
            data[0] = (byte)0xC3;
            data[1] = (byte)0x02;
            ByteConv.FromU16(data, 2, timeout);

            byte[] response = SendM5eCommand(data, (int)timeout);


        }

        /// <summary>
        /// data must already start with an opcode. It is framed as is, and the reply payload is
        /// returned.
        /// </summary>
        public byte[] EncryptData(byte[] data)
        {
            return getDataFromM5eResponse(SendM5eCommand(data));
        }
        #endregion

        #region 辅助函数

        /// <summary>
        /// Frame: 0xFF, payload length less the opcode, the payload, then the 2-byte CRC from
        /// calcCRC. A one-byte payload {0x03} gives FF 00 03 followed by the CRC.
        /// </summary>
        internal static byte[] buildM5eMessage(byte[] data)
        {
            byte[] commandBytes = new byte[2 + data.Length + 2];
            commandBytes[0] = M5eConstants.MSG_HEADER;
            commandBytes[LENGTH_RESPONSE_OFFSET] = (byte)(data.Length - 1);
            Array.Copy(data, 0, commandBytes, 2, data.Length);

            // now calc crc
            byte[] crc = new byte[2];
            crc = calcCRC(commandBytes);
            Array.Copy(crc, 0, commandBytes, (data.Length + 2), 2);
            return commandBytes;
        }

        /// <summary>
        /// Copies the payload: as many bytes as the length byte at offset 1, starting after header,
        /// length, opcode and the two status bytes.
        /// </summary>
        private byte[] getDataFromM5eResponse(byte[] response)
        {
            byte[] data = new byte[(int)response[LENGTH_RESPONSE_OFFSET]];
            Array.Copy(response, ARGS_RESPONSE_OFFSET, data, 0, (int)response[LENGTH_RESPONSE_OFFSET]);
            return data;
        }

        /// <summary>
        /// CCITT-style CRC with start 0xFFFF over the length byte, the opcode and the length bytes
        /// from offset 3. The header byte is left out. BitConverter gives host byte order, and
        /// reversing it puts the high byte first on a little-endian host.
        /// </summary>
        internal static byte[] calcCRC(byte[] command)
        {
            ushort crc;

            crc = calcCRC8(0xFFFF, command[LENGTH_RESPONSE_OFFSET]);
            crc = calcCRC8(crc, command[OPCODE_RESPONSE_OFFSET]);
            byte[] returnCRC = new byte[2];

            if (command[LENGTH_RESPONSE_OFFSET] != 0)
            {
                for (int i = 0; i < command[LENGTH_RESPONSE_OFFSET]; i++)
                {
                    crc = calcCRC8(crc, command[3 + i]);
                }
            }

            returnCRC = BitConverter.GetBytes(crc);
            Array.Reverse(returnCRC);
            return returnCRC;  //returning 2-byte CRC
        }

        /// <summary>
        /// Like calcCRC but reads length + 2 bytes from offset 3, so it covers the status word as
        /// well as the payload.
        /// </summary>
        internal static byte[] calcReturnCRC(byte[] command)
        {
            ushort crc;

            crc = calcCRC8(0xFFFF, command[LENGTH_RESPONSE_OFFSET]);

            crc = calcCRC8(crc, command[OPCODE_RESPONSE_OFFSET]);

            byte[] returnCRC = new byte[2];

            for (int i = 0; i < command[LENGTH_RESPONSE_OFFSET]+2; i++)
            {
                crc = calcCRC8(crc, command[3 + i]);
            }

            returnCRC = BitConverter.GetBytes(crc);
            Array.Reverse(returnCRC);
            return returnCRC;  //returning 2-byte CRC
        }

        /// <summary>
        /// Bit-at-a-time CRC step. Shift left, bring in the next data bit with the most significant
        /// bit first, and XOR with poly when the bit shifted out was 1.
        /// </summary>
        internal static void CRC_calcCrc8_C(ref ushort crcReg, ushort poly, ushort u8Data)
        {
            ushort ii, xorFlag;
            ushort bitMask = 0x80;

            for (ii = 0; ii < 8; ii++, bitMask >>= 1)
            {
                /* Update CRC */
                xorFlag = (ushort)(crcReg & 0x8000);
                crcReg <<= 1;

                /* Append next bit */
                crcReg |= (ushort)(((u8Data & bitMask) == bitMask) ? 1 : 0);

                /* Perform modulo-2 division, a bit at a time */
                if (xorFlag != 0)
                {
                    crcReg ^= poly;
                }
            }
        }

        /// <summary>
        /// Runs the step over bytes 1 to msglen − 1, leaving out the 0xFF header. The two result
        /// bytes are stored high byte first.
        /// </summary>
        internal static byte[] CalcCRC_C(byte[] msgbuf, int msglen)
        {
            ushort crc = MSG_CRC_INIT;
            ushort ii;
            for (ii = 1; ii < msglen; ii++)
                CRC_calcCrc8_C(ref crc, MSG_CCITT_CRC_POLY, msgbuf[ii]);
            byte[] crcval = new byte[2];
            crcval[0] = (byte)((crc & 0xFF00) >> 8);
            crcval[1] = (byte)(crc & 0x00ff);
            return crcval;
        }

        /// <summary>
        /// Only when the stream is open: writes a 255-byte block starting 0xFF 0xFA and then zeros,
        /// then clears the receive buffer. After that, the next reply read starts with no leftover
        /// bytes.
        /// </summary>
        internal void FlushDummyData2Mod()
        {
            System.Diagnostics.Debug.WriteLine("sssssssssssssss22222");
            if (m5e.IsOpen)
            {
                byte[] data = new byte[255];
                data[0] = 0xFF;
                data[1] = 0xfa; 
                data[2] = 0;
                for (int x = 3; x < 255; x++)
                    data[x] = 0;

                m5e.Write(data, 0, 255);
                m5e.ClearRecvBuffer();
                System.Diagnostics.Debug.WriteLine("sssssssssssssss33333");
            }
        }

        /// <summary>
        /// Writes a fixed five-byte frame with opcode 0x03, the opcode getVersion uses, and reads
        /// its reply. First comes a 5-byte header, then the payload length from reply[1] plus 2 CRC
        /// bytes. A read timeout here throws from inside SendM5eCommand's error path.
        /// </summary>
        internal void testModlive()
        {
            byte[] reply = new byte[50];
            byte[] versionRequest = new byte[5] {0xff,00,03,0x1d,0x0c};
             System.Diagnostics.Debug.WriteLine("sssssssssssssss44444");
            m5e.Write(versionRequest, 0, versionRequest.Length);
            this.m5e.readTimeout = SIMPLE_CMD_FIX_TIMEOUT+ this.TransportTimeout;
            ByteStream.ReadAll(this.m5e, reply, 0, 5);
            ByteStream.ReadAll(this.m5e, reply, 5, reply[1] + 2);
        }

        /// <summary>
        /// Same CRC step as CRC_calcCrc8_C, fixed to polynomial 0x1021. It takes the top bit of
        /// beginner through a byte reversal and BitArray. Data bits go in from 0x80 down to 0x01,
        /// and one call takes one whole byte.
        /// </summary>
        internal static ushort calcCRC8(UInt16 beginner, byte ch)
        {
            byte[] crcBytes;
           
            byte IsFirtBitOfBeginnerOne;
            byte dataBit = 0;
            byte dataBitMask = 0;
            dataBitMask =0x80;
            bool[] tmpbuffer = new bool[16];
            for (int i = 0; i < 8; i++)
            {
                // BitArray numbers bits from the least significant bit of its first byte. Putting
                // the bytes high-first and then reversing each group of 8 leaves index 0 as bit 15
                // of beginner.
                crcBytes = BitConverter.GetBytes(beginner);
                Array.Reverse(crcBytes);
                System.Collections.BitArray crcBits = new System.Collections.BitArray(crcBytes);
                for (int x = 0; x < crcBits.Count; x++)
                {
                    tmpbuffer[x] = crcBits[x];
                }
                Array.Reverse(tmpbuffer, 0, 8);
                Array.Reverse(tmpbuffer, 8, 8);
                for (int x = 0; x < crcBits.Count; x++)
                {
                    crcBits[x] = tmpbuffer[x];
                }

                IsFirtBitOfBeginnerOne = BitConverter.GetBytes(crcBits.Get(0))[0];
                beginner <<= 1;
                // dataBitMask picks the data bit for this round, starting at 0x80. When the bit is set, a 1
                // is added into the low bit after the shift.
                dataBit = (byte)(ch & dataBitMask);
                if (dataBit !=0)
                    beginner++;
                // The XOR depends on the bit that was shifted out, which is why it was taken
                // before the shift.
                if (IsFirtBitOfBeginnerOne != 0)
                    beginner ^= 0x1021;
                dataBitMask >>= 1;
            }
 
            return beginner;
        }

        /// <summary>
        /// Turns a reply status into an exception. RESPONSE_OK returns. Listed parameter, protocol
        /// and tag faults throw OpFaidedException. Antenna, frequency, transmitter and temperature
        /// faults throw HardwareAlertException. Any other code throws ModuleException with the raw
        /// code.
        /// </summary>
        private void getError(UInt16 error)
        {
            switch ((Reader_ErrCode)error)
            {
                case  Reader_ErrCode.RESPONSE_OK:
                    return;

                // Parameter Error from Reader perspective
                case Reader_ErrCode.FAULT_MSG_WRONG_NUMBER_OF_DATA:
                case Reader_ErrCode.FAULT_INVALID_OPCODE:
                case Reader_ErrCode.FAULT_UNIMPLEMENTED_OPCODE:
                case Reader_ErrCode.FAULT_MSG_INVALID_FREQ_RECEIVED:
                case Reader_ErrCode.FAULT_UNIMPLEMENTED_FEATURE:
                case Reader_ErrCode.FAULT_INVALID_BAUD_RATE:
                case Reader_ErrCode.FAULT_BL_INVALID_IMAGE_CRC:
                case Reader_ErrCode.FAULT_BL_INVALID_APP_END_ADDR:
                case Reader_ErrCode.FAULT_NO_PROTOCOL_DEFINED:
                case Reader_ErrCode.FAULT_INVALID_PROTOCOL_SPECIFIED:
                case Reader_ErrCode.FAULT_NOT_IMPLEMENTED_FOR_THIS_PROTOCOL:
                case Reader_ErrCode.FAULT_PROTOCOL_INVALID_WRITE_DATA:
                case Reader_ErrCode.FAULT_TAG_ID_BUFFER_NOT_ENOUGH_TAGS_AVAILABLE:
                case Reader_ErrCode.FAULT_TAG_ID_BUFFER_FULL:
                case Reader_ErrCode.FAULT_TAG_ID_BUFFER_REPEATED_TAG_ID:
                case Reader_ErrCode.FAULT_TAG_ID_BUFFER_NUM_TAG_TOO_LARGE:
                    throw new OpFaidedException((Reader_ErrCode)error);

                // Parameter Error from Module/Host/User perspective
                // to throw exceptions;
                case Reader_ErrCode.FAULT_MSG_POWER_TOO_HIGH:
                case Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE:
                case Reader_ErrCode.FAULT_MSG_POWER_TOO_LOW:
                case Reader_ErrCode.FAULT_NO_TAGS_FOUND:
                case Reader_ErrCode.FAULT_WRITE_PASSED_LOCK_FAILED:
                case Reader_ErrCode.FAULT_PROTOCOL_NO_DATA_READ:
                case Reader_ErrCode.FAULT_AFE_NOT_ON:
                case Reader_ErrCode.FAULT_PROTOCOL_WRITE_FAILED:
                case Reader_ErrCode.FAULT_PROTOCOL_INVALID_ADDRESS:
                case Reader_ErrCode.FAULT_GENERAL_TAG_ERROR:
                case Reader_ErrCode.FAULT_DATA_TOO_LARGE:
                case Reader_ErrCode.FAULT_PROTOCOL_INVALID_KILL_PASSWORD:
                case Reader_ErrCode.FAULT_PROTOCOL_KILL_FAILED:
                case Reader_ErrCode.FAULT_PROTOCOL_BIT_DECODING_FAILED:
                case Reader_ErrCode.FAULT_PROTOCOL_INVALID_EPC:
                case Reader_ErrCode.FAULT_PROTOCOL_INVALID_NUM_DATA:
                case Reader_ErrCode.FAULT_GEN2_PROTOCOL_OTHER_ERROR:
                case Reader_ErrCode.FAULT_GEN2_PROTOCOL_MEMORY_OVERRUN_BAD_PC:
                case Reader_ErrCode.FAULT_GEN2_PROTOCOL_MEMORY_LOCKED:
                case Reader_ErrCode.FAULT_GEN2_PROTOCOL_INSUFFICIENT_POWER:
                case Reader_ErrCode.FAULT_GEN2_PROTOCOL_NON_SPECIFIC_ERROR:
                case Reader_ErrCode.FAULT_GEN2_PROTOCOL_UNKNOWN_ERROR:
                case Reader_ErrCode.FAULT_SYSTEM_UNKNOWN_ERROR:
                    throw new OpFaidedException((Reader_ErrCode)error);

                // Hardware (Reader) error codes
                case Reader_ErrCode.FAULT_AHAL_INVALID_FREQ:
                case Reader_ErrCode.FAULT_AHAL_CHANNEL_OCCUPIED:
                case Reader_ErrCode.FAULT_AHAL_TRANSMITTER_ON:
                case Reader_ErrCode.FAULT_ANTENNA_NOT_CONNECTED:
                case Reader_ErrCode.FAULT_TEMPERATURE_EXCEED_LIMITS:
                    throw new HardwareAlertException((Reader_ErrCode)error);
                // Special hack as per MercuryApi.c on Return Loss
                case Reader_ErrCode.FAULT_HIGH_RETURN_LOSS:
                    throw new OpFaidedException((Reader_ErrCode)error);

                default:
                    throw new ModuleException("模块未知异常", (Reader_ErrCode)error);

            }
        }
        #endregion
        #region MyRegion
        /// <summary>
        /// Set to false by Close. Subclasses manage it on open.
        /// </summary>
        protected bool IsM5eOpen = false;

        /// <summary>
        /// Extra milliseconds added to TransportTimeout while waiting for each kind of reply.
        /// </summary>
        private const int SIMPLE_CMD_FIX_TIMEOUT = 350;
        private const int CMD_BOOTLOADER_TIMEOUT = 3000;        // 进入bootloader
        private const int CMD_BOOTFIRMWARE_TIMEOUT = 2000;      // 引导firwmare
        private const int CMD_ERASEFLASH_TIMEOUT = 4500;        // 擦除flash
        private const int CMD_WRITEFLASHSECTOR_TIMEOUT = 2000;  // 写flashsector

        /// <summary>
        /// Metadata bits that choose which fields each tag record holds. ParseTagReadData reads
        /// them in this bit order.
        /// </summary>
        internal const ushort TAG_METADATA_NONE = 0x0000;
        internal const UInt16 TAG_METADATA_READCOUNT = 0x0001;
        internal const UInt16 TAG_METADATA_RSSI = 0x0002;
        internal const ushort TAG_METADATA_ANTENNAID = 0x0004;
        internal const UInt16 TAG_METADATA_FREQUENCY = 0x0008;
        internal const ushort TAG_METADATA_TIMESTAMP = 0x0010;
        internal const UInt16 TAG_METADATA_PHASE = 0x0020;
        //1.0
        internal const ushort TAG_METADATA_PROTOCOL = 0x0040;
        internal const ushort TAG_EMBEDED_DATA = 0x0080;
        /// <summary>
        /// The v1.0 set is bits 0–5. The v1.1 set adds embedded data (0x80) but not protocol
        /// (0x40).
        /// </summary>
        internal const ushort TAG_METADATA_ALL_v1_0 = 0x003f;
        //1.1
        internal const ushort TAG_METADATA_ALL_v1_1 = 0x00BF;
        #endregion

        /// <summary>
        /// Swaps the stream's read timeout for the length of a using block and puts the old value
        /// back on Dispose.
        /// </summary>
        internal class TempSerTimeout : IDisposable
        {
            private ByteStream SerPort;
            private int OldTimeout;

            public TempSerTimeout(ByteStream port, int timeout)
            {
                SerPort = port;
                OldTimeout = SerPort.readTimeout;
                SerPort.readTimeout = timeout;
            }

            void IDisposable.Dispose()
            {
                SerPort.readTimeout = OldTimeout;
            }
        }

        /// <summary>
        /// Filter encoding shared by the tag commands. Option goes into the option byte and Mask is
        /// appended after the password.
        /// </summary>
        protected internal class SingulationBytes
        {
            public byte Option;
            public byte[] Mask;
        }

        internal class AsyncgetTagIDBatchArgs
        {
            /// <summary>
            /// Holder for a tag list being collected in batches.
            /// </summary>
            public List<TagReadData> taglist = null;
        }

        /// <summary>
        /// Bit values tested one at a time in CmdGetReaderStatistics. They can be ORed into one
        /// request.
        /// </summary>
        public enum ReaderStatisticsFlag : int
        {
            RF_ON_TIME = 1,
            NOISE_FLOOR = 2,
            NOISE_FLOOR_TX_ON = 8,
        }
    }
}
