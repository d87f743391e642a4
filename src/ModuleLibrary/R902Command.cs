/*
 * Builds, sends and parses the serial frames of a tag reader module, and converts between its byte
 * layouts and the LanmeBex library types. Each request frame is the header byte 0xAA, a payload
 * length, an opcode, the payload and a two-byte CRC. The nested payload classes produce the
 * payload bytes through To_CmdData, and Build_ToOp_Cmds frames them, adds the CRC and passes the
 * frame to SendAndRecvSlMsg. getResp reads the reply into the shared CmdBuf, finds the header
 * again, checks the opcode and CRC, and getError turns a nonzero status byte into an exception.
 * Init must create the byte stream and Open must connect it before any command is sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using LanmeBex;
using LanmeBex.Gen2;
using System.Diagnostics;
using System.IO;
namespace ModuleLibrary
{
    /// <summary>
    /// Holds one byte stream per reader, plus the receive buffer and timeout state that every
    /// command exchange uses. The nested types only format or parse payloads and do not touch the
    /// stream.
    /// </summary>
    class r902Command
    {
        /// <summary>
        /// Receive buffer reused by every getResp call. A reply is assembled here before it is
        /// copied out, so two exchanges running at once on one instance would write over each
        /// other's bytes. Its 1000 bytes bound the largest reply that can be read.
        /// </summary>
        byte[] CmdBuf = new byte[1000];
        /// <summary>
        /// Read timeout in milliseconds. It is copied onto the stream at the start of each getResp,
        /// and Build_ToOp_Cmds lowers it temporarily while it recovers a module.
        /// </summary>
        int curReadTimeout = 4000;
        /// <summary>
        /// First byte of every request frame, and the byte getResp searches for to find where a
        /// reply starts.
        /// </summary>
        const byte HeaderCode = 0xAA;
        int port = 8080;

        /// <summary>
        /// Created by Init according to the device URL. Open, Close, the command paths and the
        /// address calls all dereference it, so Init must run before any of them.
        /// </summary>
        ByteStream bstream;
        string mac;
        /// <summary>
        /// False for serial links and true for network links; Init sets it.
        /// </summary>
        bool netset;
        LanmeBex.ReaderType type_;

        public ByteStream BsTream
        {
            get
            {
                return bstream;
            }
        }

        
        public bool NetSet
        {
            get { return netset; }
        }

        public string Mac
        {
            get { return mac; }
        }
        #region 命令类

        #region "bassType"
        /// <summary>
        /// Opcode byte placed at index 2 of each request. The reply must carry the same byte at
        /// that position, or getResp throws opcode_err.
        /// </summary>
        public enum R902CmdCodeE:int
        {
            WriteFlash=0x01,
            ReadFlash=0x02,
            CheckFlash=0x03,
            ReadyWriteFlash=0x04,
            ClosePwdElarger=0x06,
            OpenPwdElarger=0x07,
            Reset09=0x09,
            RFPwdSet=0x0F,
            FrequencySelect=0x10,
            CustomFrequencySelect=0x11,
            SetSession=0x13,
            SetAnt=0x14,
            GetAntSetVal= 0x15,
            GetConnetedAnt= 0x16,
            SingleTagInventry=0x21,
            MuliteTagInventry=0x22,
            WriteEPC=0x23,
            WriteTagMem=0x24,
            LockTag=0x25,
            KillTag=0x26,
            ReadTagMem=0x28,
            FetchTag=0x29,
            EmdTagInventry=0x2D,
            FetchEmdTag=0x2E,
            ModuleReset=0x0E,
            GetModulePwdElarger=0x40,
            GetRFPower=0x41,
            GetCurrentFrequency=0x42,
            GetCurrentSession=0x43,
            GetVersion=0x44,
            CarrytoProgram=0x45,
            SetIO=0x50,
            GetIOStatus=0x51,
            EncryptRead=0x56,
            EncryptWrite=0x55
        }

        public class R902Status
        {
            public const StatusE OK = StatusE.OK;
        }

        /// <summary>
        /// Values of the status byte at index 3 of a reply. getError maps them to exceptions for
        /// every opcode except ReadFlash and WriteFlash, whose codes overlap these: 1 means
        /// NO_TAG_FOUND here but COMMAND_ERROR for a flash write.
        /// </summary>
        public  enum  StatusE:int
        {
            OK = 0x00,
            NO_TAG_FOUND = 0x01,		    // No tag or No tag to be operated.
            OPTION_ERROR = 0x02,
            HIGH_RETURN = 0xFF,		        // Command cann't be executed, some thing is wrong with Reader' hardware		
            TAG_UNSPPORTED_OR_POWER_LOW = 0x20, // Tag not supported or powe low
            OVER_MEMORY_OR_PC_ERROR = 0x21,	   // Over tag memory or PC not writable
            TAG_LOCKED = 0x22,		            // some fields of tag have been password protected or locked.
            OPFAILED = 0x30,		            // Read/Write/Lock/Kill operation has failed	
            ONLY_WRITED_PC = 0x31,	    // Only tag EPC has been wrote successfully, but other operation failed.	
            PASSWORD_ERROR_OR_TAG_NO_RESPONE = 0x50,     // Password is Error or Tag no response 
            ANTSETPROPLEM = 0xFE
        }

        /// <summary>
        /// Region byte sent by R902Region.To_CmdData. With Custom, R902Region.Frequencys returns
        /// the table parsed from the module instead of a built-in one.
        /// </summary>
        public enum RegionE : int
        {
            ALL = 0x00,             //CN & NA & EU
            NA = 0x01, 		        // North America		902 - 928 MHz
            Europe = 0x02,			//Europe		865 - 868 MHz
            Korea = 0x03,			//Korea		910 - 914 MHz
            China = 0x04, 			//China		920 - 926 MHz
            Custom = 0x05		    // user defined frequency table		
        }

        /// <summary>
        /// Sits in the low bits of the option byte of inventory and tag-operation payloads.
        /// NoFilterBank means R902Filter appends no filter bytes.
        /// </summary>
        public enum FilterBankE:int
        {
            NoFilterBank= 0x00,
            TagIDFilterBank = 0x01,
            TIDFilterBank = 0x02,
            USERFilterBank = 0x03,
            EPCFilterBank = 0x04
        }

        /// <summary>
        /// ORed into the option byte. Single sets bit 0x10 on top of the filter bank, so Single
        /// with EPCFilterBank gives 0x14.
        /// </summary>
        public enum InventoryWay:int //单标签盘点和多标签盘点的区分
        {
            Single=0x10,
            Mulit=0x00
        }

        /// <summary>
        /// BlockWrite sets the top bit of the option byte, so a block write with TIDFilterBank
        /// gives 0x82.
        /// </summary>
        public enum WriteWayE:int
        {
            WordWrite = 0x00,
            BlockWrite=0x80
        }

        /// <summary>
        /// Bits of the 16-bit metadata flag. R902MetadataFlag adds 2, 1, 1 and 4 bytes per reported
        /// tag for read count, RSSI, antenna and frequency respectively.
        /// </summary>
        public enum MetadataFlagE:int
        {
            MetadataFlag_TagReadCount=0x0001,
	        MetadataFlag_RSSI=0x0002,
	        MetadataFlag_AntenaID=0x0004,
	        MetadataFlag_Frequency=0x0008
        }

        public enum SaveDiskWayE : int
        {
            LessTags=0,
            MoreTags=1
        }
        #endregion



        #region"cmd1"

        //  1
        //读flash扇区
        public enum RFLASH_StatusE : int
        {
            ADDRESS_ERROR = 0x2,			    // 读flash扇区
            READLENGTH_ERROR = 0x03, 		    // 读取字节数据过大
        }

        //2
        public enum WFLASH_StatusE:int
        {
            COMMAND_ERROR = 0x01,		    // 禁止写底层代码区(flash底层1-3块扇区)
            ADDRESS_ERROR = 0x02,		    // 写入地址数据过量
            WFLASH_ERROR = 0x03,		    // 该扇区被锁定无法写入





        }

        #endregion
        #region"cmd2"
        #endregion
        #endregion
        #region 参数类

        #region 天线
        /// <summary>
        /// Set of enabled antennas numbered 1 to 16, converted to and from the module's two-byte
        /// bitmap. The second byte carries antennas 1-8 and the first byte antennas 9-16, with bit
        /// 0 standing for the lowest number in each group.
        /// </summary>
        public class R902AntsUse
        {
            int[] ants;
            public int[] Ants
            {
                get { return ants; }
            }
            public R902AntsUse(int[] useants)
            {
                ants=useants;
            }
            /// <summary>
            /// Decodes the bitmap, listing the antennas from the second byte first. For example,
            /// {0x01, 0x05} yields antennas 1 and 3 from 0x05, then antenna 9 from 0x01. Only the
            /// first two bytes are read.
            /// </summary>
            public R902AntsUse(byte[] antbyte)
            {
                List<int> listant = new List<int>();
                byte a0=antbyte[1];
                for (int i = 0; i < 8; i++)
                {
                    if ((a0 & 0x01) == 0x01)
                    {
                        listant.Add(i + 1);
                    }
                    a0 >>= 1;
                }
                a0=antbyte[0];
                for (int i = 0; i < 8; i++)
                {
                    if ((a0 & 0x01) == 0x01)
                    {
                        listant.Add(i + 9);
                    }
                    a0 >>= 1;
                }
                ants = listant.ToArray();
            }

            /// <summary>
            /// Inverse of the byte constructor: {1, 3, 9} gives {0x01, 0x05}. A duplicate just sets
            /// the same bit again. The first number above 16 ends the loop, so any entries after it
            /// are dropped.
            /// </summary>
            public byte[] To_CmdData()
            {
                byte[] data=new byte[2];
                for (int i = 0; i < ants.Length; i++)
                {
                    if (ants[i] <= 8)
                        data[1] = (byte)(data[1] | (1 << (ants[i] - 1)));
                    else if (ants[i] > 8 && ants[i] <= 16)
                        data[0] = (byte)(data[0] | (1 << (ants[i] - 9)));
                    else
                        break; 
                }
                return data;
            }
        }
        #endregion
        #region 发射功率
        /// <summary>
        /// Transmit power is held internally in hundreds. The int constructor divides by 100 and
        /// Power multiplies back, so 3050 becomes 30 and reads back as 3000.
        /// </summary>
        public class R902Power
        {
            int power;
            public int Power
            {
                get { return power*100; }
            }
            public R902Power(int pow)
            {
                power = pow / 100;
            }

            /// <summary>
            /// Takes the raw byte the module reports, which is already in hundreds.
            /// </summary>
            public R902Power(byte cmd)
            {
                power=cmd;
            }
            /// <summary>
            /// A single byte, so stored values above 255 lose their high bits.
            /// </summary>
            public byte[] To_CmdData()
            {
                byte[] data=new byte[1];
                data[0] = (byte)power;
                return data;
            }
        }
        #endregion
        #region 频段
        /// <summary>
        /// Frequency region with a built-in channel table for each named region. Custom, and any
        /// value outside the enum, fall back to the table parsed by the byte-array constructor.
        /// </summary>
        public class R902Region
        {
            #region 各个国家区域的频率表
            uint[] Korea_Frequencys = new uint[]{
            910700,
            910850,
            911000,
            911150,
            911300,
            911450,
            911600,
            911750,
            911900,
            912050,
            912200,
            912350,
            912500,
            912650,
            912800,
            912950,
            913100,
            913250
            };

            uint[] EU_Frequencys = new uint[]{
            865700,
			866300,
			866900,
			867500,
            };

            uint[] NA_Frequencys = new uint[]{
            902750,
            903250,
            903750,
            904250,
            904750,
            905250,
            905750,
            906250,
            906750,
            907250,
            907750,
            908250,
            908750,
            909250,
            909750,
            910250,
            910750,
            911250,
            911750,
            912250,
            912750,
            913250,
            913750,
            914250,
            914750,
            915250,
            915750,
            916250,
            916750,
            917250,
            917750,
            918250,
            918750,
            919250,
			919750,
			920250,
			920750,
			921250,
			921750,
			922250,
			922750,
			923250,
			923750,
			924250,
			924750,
			925250,
			925750,
			926250,
			926750,
			927250,
            };

            uint[] China_Frequencys = new uint[]{
            920625,
			920875,
			921125,
			921375,
			921625,
			921875,
			922125,
			922375,
			922625,
			922875,
			923125,
			923375,
			923625,
			923875,
			924125,
			924375,
            };

            uint[] ALL_Frequencys = new uint[]{
            865700, 866300, 866900, 867500,
            902750, 903250, 903750, 904250, 904750, 905250, 905750, 906250, 906750, 907250, 907750, 908250, 908750, 909250, 909750,
            910250, 910700, 910750, 910850, 911000, 911150, 911250, 911300, 911450, 911600, 911750, 911900, 912050, 912200, 912250, 912350, 912500, 912650,912750,
			912800, 912950, 913100, 913250,
			913750,
			914250, 914750, 915250, 915750, 916250, 916750, 917250, 917750, 918250, 918750,
			919250, 919750, 920250, 920750, 920875, 921125, 921250, 921375, 921625, 921750, 921875, 922125, 922250, 922375, 922625, 922750, 922875,
			923125, 923250, 923375, 923625, 923750, 923875, 924125, 924250, 924375,
            924750, 925250, 925750, 926250, 926750, 927250
            };
            #endregion

            RegionE region;
            RegionE lastregion;
            /// <summary>
            /// Filled only by the byte-array constructor. Otherwise it stays null, and Frequencys
            /// then returns null for Custom.
            /// </summary>
            uint[] frequencys;
            public RegionE Region
            {
                get { return region; }
            }

            public uint[] Frequencys
            {
                get
                {
                    switch (region)
                    {
                        case RegionE.China:
                            return China_Frequencys;
                        case RegionE.Europe:
                            return EU_Frequencys;
                        case RegionE.Korea:
                            return Korea_Frequencys;
                        case RegionE.NA:
                            return NA_Frequencys;
                        case RegionE.ALL:
                            return ALL_Frequencys;
                        default:
                            return this.frequencys;
                    }
                }
            }
            /// <summary>
            /// Maps the library region to RegionE. The three EU variants all become Europe, UNSPEC
            /// becomes Custom, and any other value throws Invalid_parameter.
            /// </summary>
            public R902Region(LanmeBex.Region rg)
            {
                switch (rg)
                {
                    case LanmeBex.Region.PRC:
                        region=RegionE.China;
                        break;
                    case LanmeBex.Region.EU:
                    case LanmeBex.Region.EU2:
                    case LanmeBex.Region.EU3:
                        region = RegionE.Europe;
                        break;
                    case LanmeBex.Region.KR:
                        region = RegionE.Korea;
                        break;
                    case LanmeBex.Region.NA:
                        region = RegionE.NA;
                        break;
                    case LanmeBex.Region.OPEN:
                        region = RegionE.ALL;
                        break;
                    case LanmeBex.Region.UNSPEC:
                        region = RegionE.Custom;
                        break;
                    default:
                        throw (new OpFaidedException(Reader_ErrCode.Invalid_parameter)); 
                }
            }

            /// <summary>
            /// Casts the module byte without a range check. A value outside RegionE is kept as is,
            /// and Frequencys then takes its default branch.
            /// </summary>
            public R902Region(byte rg)
            {
                region = (RegionE)rg;
            }

            /// <summary>
            /// Parses the region reply. Byte 0 is the region, byte 1 the channel count, then each
            /// channel is one big-endian 16-bit word in units of 50. For example, 0x47 0xEF is
            /// 18415 and gives 920750. A count of zero leaves frequencys null.
            /// </summary>
            public R902Region(byte[] data)
            {
                region=(RegionE)data[0];
                if (data[1] > 0)
                {
                    this.frequencys = new uint[data[1]];
                    for (int i = 0; i < frequencys.Length; i++)
                    {
                        byte[] frebyte = new byte[2];
                        Array.Copy(data, i * 2 + 2, frebyte,0, 2);
                        // Reversal turns the big-endian wire order into the order BitConverter
                        // reads on little-endian hosts.
                        Array.Reverse(frebyte);
                        this.frequencys[i]=BitConverter.ToUInt16(frebyte, 0)*50u;
                    }
                }

            }

            /// <summary>
            /// Not every value survives a round trip. ALL and Custom both map to OPEN, so a region
            /// built from UNSPEC comes back as OPEN, and every EU variant comes back as EU.
            /// </summary>
            public LanmeBex.Region To_LanmeBex_Type()
            {
                LanmeBex.Region mtr;
                switch (region)
                {
                    case RegionE.NA:
                        mtr = LanmeBex.Region.NA;
                       break;
                    case RegionE.Europe:
                        mtr = LanmeBex.Region.EU;
                       break;
                    case RegionE.Korea:
                        mtr = LanmeBex.Region.KR;
                       break;
                    case RegionE.China:
                        mtr = LanmeBex.Region.PRC;
                       break;
                    default:
                       mtr = LanmeBex.Region.OPEN;
                       break;
                }
                return mtr;
            }
            public byte[] To_CmdData()
            {
                byte[] data = new byte[1];
                data[0] =(byte) region;
                return  data;
            }
        }
        #region 自定义频率
        /// <summary>
        /// Custom channel list sent as a count byte followed by each frequency as a big-endian
        /// 32-bit value.
        /// </summary>
        public class R902Frequency
        {
            uint[] frequency;
            public R902Frequency(uint[] fre)
            {
                this.frequency = fre;
            }
            private void Sort(ref uint[] array)
            {
                uint a = 0;
                for (int i = 0; i < array.Length; i++)
                {
                    for (int j = 0; j < array.Length; j++)
                    {
                        if (array[i] < array[j])
                        {
                            a = array[i];
                            array[i] = array[j];
                            array[j] = a;
                        }
                    }
                }
            }

            /// <summary>
            /// A list longer than 255 entries wraps in the count byte. Example: {920750} gives 01
            /// 00 0E 0C AE.
            /// </summary>
            public byte[] To_CmdData()
            {
                
                byte[] data=new byte[1+frequency.Length*4];
                data[0] = (byte)frequency.Length;
                for (int i = 0; i < frequency.Length;i++ )
                {
                    data[i*4+1] = (byte)((frequency[i] & 0xFF000000)>>24);
                    data[i*4+2] = (byte)((frequency[i] & 0x00FF0000)>>16);
                    data[i*4+3] = (byte)((frequency[i] & 0x0000FF00)>>8);
                    data[i*4+4] = (byte)(frequency[i] & 0x000000FF);
                }
                return data;
            }
        }
        #endregion 
        #endregion

        #region 盘点相关
        #region 发送包
        /// <summary>
        /// Payload of an inventory request, in this order: 2-byte timeout, option byte, 2-byte
        /// antenna flag, then the optional metadata flag, filter and embedded command.
        /// </summary>
        public class R902InventorySendData
        {
            R902Filter r902filter;
            int timeout;
            int option;
            ushort antflag;
            R902MetadataFlag r902metaflag;
            R902Emddata r902emdb;
            /// <summary>
            /// Option is the filter bank alone, and antflag stays 0.
            /// </summary>
            public R902InventorySendData(int ptimeout, R902Filter rfilter, R902MetadataFlag rmf)
            {
                timeout = ptimeout;
                if (rfilter == null)
                {
                    option = 0;
                }
                else
                    option = (int)rfilter.FBank;
                r902filter = rfilter;
                r902metaflag = rmf;
            }

            /// <summary>
            /// Option combines the inventory way with the filter bank. antflag comes from the
            /// caller, truncated to 16 bits.
            /// </summary>
            public R902InventorySendData(int ptimeout, R902Filter rfilter, R902MetadataFlag rmf, int pantflag, InventoryWay singleop)
            {
                timeout = ptimeout;
                option = (int)singleop;

                if (rfilter == null)
                {
                    option |= 0;
                }
                else
                    option |= (int)rfilter.FBank;
                r902filter = rfilter;
                antflag = (ushort)pantflag;
                r902metaflag = rmf;
            }
            /// <summary>
            /// Used for inventory with an embedded read. The metadata flag is always left out, so
            /// the embedded block follows the filter directly. antflag stays 0.
            /// </summary>
            public R902InventorySendData(int ptimeout, R902Emddata remdb, R902Filter rfilter)
            {
                timeout = ptimeout;
                r902filter = rfilter;
                if (rfilter == null)
                {
                    option = 0;
                }
                else
                    option = (int)rfilter.FBank;
                if (remdb != null)
                    r902emdb = remdb;
                r902metaflag = null;
            }

            /// <summary>
            /// Bare timeout request: option and antenna flag are 0 and nothing is appended.
            /// </summary>
            public R902InventorySendData(int ptimeout)
            {
                timeout = ptimeout;
                r902filter = null;
                r902metaflag = null;
                option = 0;
            }


            /// <summary>
            /// Example: timeout 1000 with no filter and no metadata gives 03 E8 00 00 00. Only the
            /// low 16 bits of the timeout are sent.
            /// </summary>
            public byte[] To_CmdData()
            {
                List<byte> template = new List<byte>();

                byte[] timeS = new byte[2];
                timeS[0] = (byte)((timeout&0xFF00)>>8);
                timeS[1] = (byte)(timeout & 0x00FF);
                template.AddRange(timeS);
                template.Add((byte)option);
                template.Add((byte)(antflag >> 8));
                template.Add((byte)antflag);
                if (r902metaflag != null)
                {
                    template.AddRange(r902metaflag.To_CmdData());
                }
                if (r902filter != null)
                {
                    template.AddRange(r902filter.To_CmdData());
                }
                if (r902emdb != null)
                {
                    template.AddRange(r902emdb.To_CmdData());
                }
                return template.ToArray();
            }
        }

        /// <summary>
        /// Payload for fetching buffered tags: the 2-byte metadata flag followed by one zero byte.
        /// </summary>
        public class R902FetTags
        {
            int option;
            R902MetadataFlag r902metaflag;

            public R902FetTags(int metaflag)
            {
                r902metaflag = new R902MetadataFlag(metaflag);
            }
            public byte[] To_CmdData()
            {
                List<byte> datasource=new List<byte>();
                datasource.AddRange(r902metaflag.To_CmdData());
                datasource.Add(0);
                return datasource.ToArray();
            }
        }

        /// <summary>
        /// Decodes a 16-bit metadata flag into the per-tag fields the module will append, and the
        /// total number of bytes they take.
        /// </summary>
        public class R902MetadataFlag
        {

            int metadataflag;
            bool tagreadcount;
            bool rssi;
            bool antenaid;
            bool frequency;
            int metadatalength;
            public int MetaDataLenth { get { return metadatalength; } }
            public bool TagReadDataCount
            {
                get { return tagreadcount; }
            }

            public bool Rssi
            {
                get { return rssi; }
            }

            public bool AntennaID
            {
                get { return antenaid; }
            }
            public bool Frequency
            {
                get { return frequency; }
            }
            /// <summary>
            /// Tests masks 0x08, 0x04, 0x02 and 0x01 in turn, adding 4, 1, 1 and 2 bytes for
            /// frequency, antenna, RSSI and read count. Example: 0x0007 turns on read count, RSSI
            /// and antenna, for a length of 4. Bits above 0x08 are ignored.
            /// </summary>
            void Sign_MetaH()
            {
                int flag = 0x08;
                metadatalength = 0;
                for (int i = 0; i < 4; i++)
                {
                    int METADATA_FLAG = flag >> i;
                    int masksign = (metadataflag & METADATA_FLAG);
                    switch (i)
                    {
                        case 0:
                            if (masksign > 0)
                            {
                                this.frequency = true;
                                this.metadatalength += 4;
                            }
                            else
                                this.frequency = false;
                            break;
                        case 1:
                            if (masksign > 0)
                            {
                                this.antenaid = true;
                                this.metadatalength += 1;
                            }
                            else
                                this.antenaid = false;
                            break;
                        case 2:
                            if (masksign > 0)
                            {
                                this.rssi = true;
                                this.metadatalength += 1;
                            }
                            else
                                this.rssi = false;
                            break;
                        case 3:
                            if (masksign > 0)
                            {
                                this.tagreadcount = true;
                                this.metadatalength += 2;
                            }
                            else
                                this.tagreadcount = false;
                            break;
                    }
                }
            }
            public R902MetadataFlag(int mflag)
            {
                metadataflag = mflag;
                Sign_MetaH();
            }
            /// <summary>
            /// Array.Reverse works in place, so the caller's two bytes come back swapped. Together
            /// with BitConverter, this reads the flag as big-endian on little-endian hosts.
            /// </summary>
            public R902MetadataFlag(byte[] mflagbyte)
            {
                Array.Reverse(mflagbyte);
                metadataflag = BitConverter.ToUInt16(mflagbyte, 0);
                Sign_MetaH();
                
            }

            /// <summary>
            /// Written big-endian, high byte first: 0x0007 becomes 00 07.
            /// </summary>
            public byte[] To_CmdData()
            {
                byte[] data=new byte[2];
                data[1] = (byte)(metadataflag & 0x00FF);
                data[0] = (byte)((metadataflag & 0xFF00)>>8);
                return data;
            }
        }
        /// <summary>
        /// Embedded read-memory command appended to an inventory request, so that each tag found
        /// also returns a slice of one memory bank.
        /// </summary>
        public class R902Emddata
        {
            MemBank bank;
            uint startaddr;
            int lenth;
            byte[] data;
            R902PassWord r902password;
            /// <summary>
            /// The byte count is halved into a word count, so 8 bytes become 4 words and an odd
            /// count drops its last byte. The password must be non-null before To_CmdData runs,
            /// because it is copied there.
            /// </summary>
            public R902Emddata(EmbededCmdData mtembd, R902PassWord pasd)
            {
                bank = mtembd.Bank;
                lenth = mtembd.ByteCnt / 2;
                startaddr = mtembd.StartAddr;
                r902password = pasd;
            }

            public EmbededCmdData To_LanmeBex_Type()
            {
                return new EmbededCmdData(bank, startaddr, (byte)lenth);
            }

            /// <summary>
            /// These fixed values describe one embedded command with option 0 and an 11-byte body:
            /// opcode, 4 password bytes, bank, 4 address bytes and length.
            /// </summary>
            R902OpSendData.OpType r902op=R902OpSendData.OpType.ReadBank;
            int EmbCommandCnt = 1;
            int EmbOption = 0;
            int EmbCommandDataLen = 11;
            /// <summary>
            /// Produces 14 bytes: the three header bytes, then opcode ReadTagMem, the password, the
            /// bank, the big-endian start address and the word count in one byte.
            /// </summary>
            public byte[] To_CmdData()
            {
                byte[] sd=new byte[3+EmbCommandDataLen];
                sd[0]=(byte)EmbCommandCnt;
                sd[1]=(byte)EmbOption;
                sd[2]=(byte)EmbCommandDataLen;

                if (r902op == R902OpSendData.OpType.ReadBank)
                    sd[3]=(byte)R902CmdCodeE.ReadTagMem;
                Array.Copy(r902password.PassWord, 0,sd, 4, 4);
                sd[8]=(byte)bank;
                sd[9]=(byte)((startaddr&0xFF000000)>>24);
                sd[10]=(byte)((startaddr&0x00FF0000)>>16);
                sd[11]=(byte)((startaddr&0x0000FF00)>>8);
                sd[12]=(byte)(startaddr & 0x000000FF);
                sd[13]=(byte)lenth;
                return sd;
            }




        }

        /// <summary>
        /// Selection filter appended after the other payload fields. It carries a memory bank, a
        /// start address, a bit length and the bytes to match.
        /// </summary>
        public class R902Filter
        {
            FilterBankE fbank;
            int startaddr;
            byte[] selectdata;
            int selectdatalength;

            /// <summary>
            /// Shortcut for matching a tag ID. It uses start address 0x20 and maps back to the EPC
            /// bank in To_LanmeBex_Type.
            /// </summary>
            public R902Filter(byte[] tagid,int bitlength)
            {
                fbank = FilterBankE.TagIDFilterBank;
                startaddr = 0x0020;
                selectdata = tagid;
                selectdatalength = bitlength;
            }

            public R902Filter(FilterBankE pbank, int bitstraddr, byte[] pfilterdata,int bitlength)
            {
                fbank = pbank;
                startaddr = bitstraddr;
                selectdata = pfilterdata;
                selectdatalength = bitlength;
            }

            /// <summary>
            /// A null library filter becomes NoFilterBank. Inverted filters and the RESERVED bank
            /// throw Invalid_func_param. A bank value outside the listed cases leaves fbank at its
            /// default, NoFilterBank, while the address, length and data are still copied.
            /// </summary>
            public R902Filter(Gen2TagFilter g2filter)
            {
                if (g2filter == null)
                    fbank = FilterBankE.NoFilterBank;
                else
                {
                    if (g2filter.IsInvert)
                        throw (new OpFaidedException(Reader_ErrCode.Invalid_func_param));
                    switch ((MemBank)g2filter.FilterBank)
                    {
                        case MemBank.EPC:
                            fbank = FilterBankE.EPCFilterBank;
                            break;
                        case MemBank.RESERVED:
                            throw (new OpFaidedException(Reader_ErrCode.Invalid_func_param));
                        case MemBank.TID:
                            fbank = FilterBankE.TIDFilterBank;
                            break;
                        case MemBank.USER:
                            fbank = FilterBankE.USERFilterBank;
                            break;
                    }
                    startaddr = g2filter.FilterAddress;
                    selectdatalength = g2filter.FilterLength;
                    selectdata = g2filter.FilterData;
                }
            }

            /// <summary>
            /// Returns null for NoFilterBank, so callers must read null as no filter. The invert
            /// flag passed to Gen2TagFilter is always false.
            /// </summary>
            public Gen2TagFilter To_LanmeBex_Type()
            {
                MemBank mb = MemBank.RESERVED;
                switch (fbank)
                {
                    case FilterBankE.EPCFilterBank:
                     mb=MemBank.EPC;
                        break;
                    case FilterBankE.TIDFilterBank:
                     mb=MemBank.TID;
                        break;
                    case FilterBankE.USERFilterBank:
                     mb=MemBank.USER;
                        break;
                    case FilterBankE.NoFilterBank:
                        return null;
                    case FilterBankE.TagIDFilterBank:
                        mb = MemBank.EPC;
                        break;
                }
                return
                    new Gen2TagFilter(  selectdatalength
                                     , selectdata
                                     , mb
                                     , startaddr
                                     , false);
            }

            public FilterBankE FBank
            {
                get { return fbank; }
            }
            /// <summary>
            /// Layout: 4-byte big-endian start address, one byte of bit length, then ceil(bits/8)
            /// data bytes, with at least one. Example: 96 bits at address 0x20 gives 00 00 00 20 60
            /// followed by 12 bytes. selectdata must hold that many bytes or the copy throws. Bit
            /// lengths over 255 wrap in the length byte.
            /// </summary>
            public byte[] To_CmdData()
            {
                if (fbank == FilterBankE.NoFilterBank)
                    return new byte[0];
                else
                {
                    int datalength = (selectdatalength % 8) == 0 ? (selectdatalength / 8) : (selectdatalength / 8) + 1;
                    if (datalength == 0)
                        datalength++;
                    byte[] data = new byte[5 + datalength];
                    data[0] = (byte)((startaddr & 0xFF000000) >> 24);
                    data[1] = (byte)((startaddr & 0x00FF0000) >> 16);
                    data[2] = (byte)((startaddr & 0x0000FF00) >> 8);
                    data[3] = (byte)(startaddr & 0x000000FF);
                    data[4] = (byte)(selectdatalength);
                    for (int i = 0; i < datalength; i++)
                    {
                        data[i+5] = selectdata[i];
                    }
                    return data;
                }

            }
        }
        #endregion



        #region 返回包
        /// <summary>
        /// Raw metadata fields as they arrive for each tag. The byte arrays stay null unless the
        /// matching flag bit is set.
        /// </summary>
        public struct R902TagMeta
        {
            public byte[] frequencybyte;
            public byte[] tagreadcountbyte;
            public byte rssi;
            public byte antennaid;
        }
        //tag data
        public class R902Taginfo
        {
            byte[] tagcrcbyte;
            byte[] pcbyte;

            int tagidlength;//内容长度，不包括PC,EPC.
            byte[] tagidbyte;

            byte[] emdbbyte;

            R902TagMeta r902tm;
            int frequcency;
            int tagreadcount;

            /// <summary>
            /// PC and CRC are read in host byte order straight from the received bytes, without the
            /// reversal applied to the metadata fields.
            /// </summary>
            public short PC { get { return BitConverter.ToInt16(pcbyte,0); } }
            public short CRC { get { return BitConverter.ToInt16(tagcrcbyte,0); } }
            public int Frequency { get { return frequcency; } }
            public int AntennaId { get { return r902tm.antennaid; } }
            public int Rssi { get { return r902tm.rssi; } }
            public int EPCLength { get { return tagidlength; } }
            public byte[] EPC { get { return tagidbyte; } }
            public int TagReadCount
            {
                get {
                    return tagreadcount;
                }
            }
            public byte[] EmData
            {
                get { return emdbbyte; }
            }
            /// <summary>
            /// Splits the tag bytes into a 2-byte PC, the EPC and a trailing 2-byte CRC, so 16
            /// bytes give a 12-byte EPC. With fewer than 4 bytes the EPC length is negative and the
            /// allocation throws.
            /// </summary>
            public R902Taginfo(byte[] epc,int pepclength)
            {
                tagidlength = pepclength-4;//四代表PC和TAGERROR

                pcbyte = new byte[2];
                Array.Copy(epc, 0, pcbyte, 0, 2);//PCBYTE
                tagidbyte = new byte[tagidlength];
                Array.Copy(epc, 2, tagidbyte, 0, tagidlength);//TAGID
                tagcrcbyte = new byte[2];
                Array.Copy(epc, tagidlength + 2, tagcrcbyte, 0, 2);//TAGCRC
            }
            /// <summary>
            /// Splits the tag bytes the same way, then reads the metadata in a fixed order: read
            /// count (2 bytes, big-endian), RSSI (1), antenna (1), frequency (4, big-endian).
            /// metabyteindex advances only for fields whose flag is set.
            /// </summary>
            public R902Taginfo(byte[] epc, int pepclength,byte[] metadata,R902MetadataFlag metasign,  bool bl,int logicant,bool emb,byte[] dataemb)
            {
                tagidlength = pepclength - 4;//四代表PC和TAGERROR
                
                pcbyte = new byte[2];
                Array.Copy(epc, 0, pcbyte, 0, 2);//PCBYTE
                tagidbyte = new byte[tagidlength];
                Array.Copy(epc, 2, tagidbyte, 0, tagidlength);//TAGID
                tagcrcbyte = new byte[2];
                Array.Copy(epc, tagidlength + 2, tagcrcbyte, 0, 2);//TAGCRC
                int metabyteindex = 0;
                if (metasign.TagReadDataCount)
                {
                  r902tm.tagreadcountbyte  = new byte[2];
                    Array.Copy(metadata, metabyteindex, r902tm.tagreadcountbyte, 0, 2);
                    Array.Reverse(r902tm.tagreadcountbyte);
                    tagreadcount = BitConverter.ToUInt16( r902tm.tagreadcountbyte, 0);
                    metabyteindex += 2;
                }
                    if (metasign.Rssi)
                    {
                       r902tm.rssi = metadata[metabyteindex];
                       metabyteindex += 1;
                    }
                    if (metasign.AntennaID)
                    {
                        // When bl is set, the logical antenna passed in replaces the reported one.
                        // The byte is still skipped so that later fields stay aligned.
                        if (bl)
                            r902tm.antennaid =(byte) logicant;
                        else
                           r902tm.antennaid = metadata[metabyteindex];
                        metabyteindex += 1;
                    }
                    if (metasign.Frequency)
                    {
                        r902tm.frequencybyte = new byte[4];
                        Array.Copy(metadata, metabyteindex, r902tm.frequencybyte, 0, 4);

                        Array.Reverse(r902tm.frequencybyte);
                        this.frequcency = BitConverter.ToInt32(r902tm.frequencybyte, 0);
                        metabyteindex += 4;
                    }
                    // Copies the embedded bank data into a new array rather than keeping the
                    // caller's.
                    if (emb)
                    {
                        emdbbyte = new byte[dataemb.Length];
                        Array.Copy(dataemb, 0, emdbbyte, 0, dataemb.Length);
                    }
            }
        }

        /// <summary>
        /// General-purpose IO word. For writing it holds an output mask and output values; for
        /// reading, the 16 input bits.
        /// </summary>
        public class R902GPIO
        {
            ushort psetflg =0;
            ushort gpos = 0;
            ushort gpis = 0;
            public ushort GPIs
            {
                get { return gpis; }
            }
            /// <summary>
            /// Position i tests bit i-1 for i from 1 to 15, and position 0 also tests bit 0; for
            /// example, 3 tests 0x0004. Values outside 0-15 throw.
            /// </summary>
            public bool this[int i]
            {
                get
                {
                    if (i < 0 || i > 15)
                        throw (new Exception("下标超出范围"));
                    int setflgh = 0x1;
                    for (int j = 1; j < i; j++)
                        setflgh <<= 1;
                    return (gpis & setflgh) == 0 ? false : true;
                }
            }

            /// <summary>
            /// Changes a single output: the mask has only bit position-1 set, and the value either
            /// repeats that bit or is 0. Example: position 3 with true gives mask 0x0004 and value
            /// 0x0004.
            /// </summary>
            public R902GPIO(int position, bool value)
            {
                psetflg = 0x1;
                for (int i = 1; i < position; i++)
                {
                    psetflg <<= 1;
                }

                if (value)
                    gpos = psetflg;
                else
                    gpos = 0;
            }

            /// <summary>
            /// Sets all 16 outputs at once, with mask 0xFFFF and values taken from the low 16 bits.
            /// </summary>
            public R902GPIO(int values)
            {
                gpos =(ushort) values;
                psetflg = 0xFFFF;
            }

            /// <summary>
            /// Reads the input word big-endian, reversing the caller's array in place.
            /// </summary>
            public R902GPIO(byte[] data)
            {
                Array.Reverse(data);
                gpis =BitConverter.ToUInt16(data,0);
            }

            /// <summary>
            /// Writes the mask, then the values, each high byte first, so position 3 with true
            /// gives 00 04 00 04.
            /// </summary>
            public byte[] To_CmdData()
            {
                byte[] data=new byte[4];
                data[0] = (byte)((psetflg & 0xFF00) >> 8);
                data[1] = (byte)(psetflg & 0x00FF);
                data[2] = (byte)((gpos & 0xFF00) >> 8);
                data[3] = (byte)(gpos & 0x00FF);

                return data;
            }
        }

        /// <summary>
        /// Generic view of a reply frame: header, length, opcode, status, length data bytes and two
        /// CRC bytes.
        /// </summary>
        public class R902DataCmdReturn
        {
            int headercode;
            int datalength;
            int status;
            int command;
            byte[] cmdcrc;
            byte[] data;
            byte sdata;
            bool onebyte = false;
            public StatusE Status{get {return (StatusE)status;}}
            public int DataLength { get { return datalength; } }
            public byte SData { get { return sdata; } }
            public byte[] Data { get { return data; } }

            /// <summary>
            /// Status is -1 until GetData runs, so Status holds a value outside StatusE until then.
            /// </summary>
            public R902DataCmdReturn()
            {
                status = -1;
            }
            /// <summary>
            /// A length of 1 also fills SData, and a length of 0 leaves Data null. The frame must
            /// hold 4 + length + 2 bytes or the copy throws. The CRC bytes are only stored here;
            /// getResp has already compared them.
            /// </summary>
            public void GetData(byte[] cmddata)
            {
                this.cmdcrc = new byte[2];
                headercode = cmddata[0];
                datalength = cmddata[1];
                command = cmddata[2];
                status = cmddata[3];
                if (datalength ==1)
                        {
                            sdata=cmddata[4];
                            data=new byte[1];
                            data[0]=sdata;
                            onebyte = true;
                        }
                    else  if (datalength > 1)
                        {
                            data = new byte[datalength];
                            Array.Copy(cmddata, 4, data, 0, datalength);
                            onebyte = false;
                        }
                        else
                        {
                            sdata = 0;
                            data = null;
                        }
                    cmdcrc[0]=cmddata[cmddata.Length-2];
                    cmdcrc[1]=cmddata[cmddata.Length-1];
            }
        }

        /// <summary>
        /// Inventory reply summary: the option byte, the antenna flag read in host order, and the
        /// tag count from byte 3, so at most 255.
        /// </summary>
        public class R902InventoryRevData
        {
            byte option;
            ushort antflag;
            int tagcnt;
            public int TagCount { get { return tagcnt; } }
            public R902InventoryRevData(byte[] data)
            {
                option = data[0];
                byte[] antfl = new byte[2];
                Array.Copy(data, 1, antfl, 0, 2);

                antflag = (ushort)(BitConverter.ToInt16(antfl, 0));
                tagcnt = data[3];
            }
        }

        /// <summary>
        /// Write-operation reply. It keeps the option byte and the antenna flag, read in host order
        /// from bytes 1 and 2.
        /// </summary>
        public class R902WriteOpRevData
        {
            byte option;
            ushort antflag;
            R902MetadataFlag r902mf;
            R902TagMeta r902tm;
            int frequcency;
            byte[] metadata;
            public R902WriteOpRevData(byte[] data)
            {
                option = data[0];
                byte[] antfl = new byte[2];
                Array.Copy(data, 1, antfl, 0, 2);

                antflag = (ushort)(BitConverter.ToInt16(antfl, 0));
                if ((option & 0x10) == 1)
                {
                    byte[] metadataflag=new byte[2];
                    Array.Copy(data, 3, metadataflag,0, 2);
                    r902mf=new R902MetadataFlag(metadataflag);
                    metadata=new byte[r902mf.MetaDataLenth];
                    int metabyteindex = 0;
                    if (r902mf.Frequency)
                    {
                        Array.Copy(metadata, metabyteindex, this.r902tm.frequencybyte, 0, 4);
                        this.frequcency = BitConverter.ToInt32(r902tm.frequencybyte, 0);
                        metabyteindex += 4;
                    }
                    if (r902mf.Rssi)
                    {
                        r902tm.rssi = metadata[metabyteindex];
                        metabyteindex += 1;
                    }
                    if (r902mf.AntennaID)
                    {
                        r902tm.antennaid = metadata[metabyteindex];
                        metabyteindex += 1;
                    }
                    if (r902mf.TagReadDataCount)
                    {
                        Array.Copy(metadata, metabyteindex, r902tm.frequencybyte, 0, 4);
                        this.frequcency = BitConverter.ToInt32(r902tm.frequencybyte, 0);
                        metabyteindex += 4;
                    }
                }
            }
        }

        /// <summary>
        /// Splits an outgoing encrypted payload into frames of at most 248 data bytes, each
        /// preceded by a 2-byte marker. On the receiving side it reassembles incoming frames into
        /// one buffer.
        /// </summary>
        public class R902EncryptionData
        {
            /// <summary>
            /// Marker values, written high byte first: a lone frame, then the first, a middle and
            /// the last frame of a sequence.
            /// </summary>
            public static ushort OneFrame = 0x00FF;
            public static ushort StartFrame = 0x0000;
            public static ushort MidFrame = 0x0F0F;
            public static ushort EndFrame = 0xFFFF;
            List<byte[]> listFrame = new List<byte[]>();
            private bool isreved = false;

            public bool IsRevd
            {
                get { return isreved; }
            }
            public R902EncryptionData()
            {
            }
            public R902EncryptionData(byte[] data)
            {
                // Payloads of 248 bytes or fewer travel as a single frame marked OneFrame.
                if (data.Length <= 248)
                {
                    byte[] flg = new byte[2];
                    flg[0] = (byte)((OneFrame & 0xFF00) >> 8);
                    flg[1] = (byte)(OneFrame & 0x00FF);
                    List<byte> lp = new List<byte>();
                    lp.AddRange(flg);
                    lp.AddRange(data);
                    listFrame.Add(lp.ToArray());
                }
                else
                {
                    // The frame count rounds up. 600 bytes give 3 frames: Start with 248, Mid with
                    // 248 and End with 104. 496 bytes give 2 frames, Start and End, with no Mid.
                    int len=data.Length % 248 == 0 ? data.Length / 248 : data.Length / 248 + 1;//数据总域
    
                    for (int i = 0; i < len; i++)
                    {
                        byte[] flg = new byte[2];
                        if (i == 0)
                        {
                            flg[0] = (byte)((StartFrame & 0xFF00) >> 8);
                            flg[1] = (byte)(StartFrame & 0x00FF);
                        }
                        else if (i > 0 && i < len - 1)
                        {
                            flg[0] = (byte)((MidFrame & 0xFF00) >> 8);
                            flg[1] = (byte)(MidFrame & 0x00FF);
                        }
                        else if (i == len - 1)
                        {
                            flg[0] = (byte)((EndFrame & 0xFF00) >> 8);
                            flg[1] = (byte)(EndFrame & 0x00FF);
                        }
                        List<byte> lp = new List<byte>();
                        lp.AddRange(flg);
                        byte[] pl;
                        if (data.Length - i * 248 >= 248)
                        {
                            pl = new byte[248];
                            Array.Copy(data, i * 248, pl, 0, 248);
                        }
                        else
                        {
                            pl = new byte[data.Length - i * 248];
                            Array.Copy(data, i * 248, pl, 0, pl.Length);
                        }
                        lp.AddRange(pl);
                        listFrame.Add(lp.ToArray());
                    }
                }
            }
            /// <summary>
            /// Receive side: drops the 2-byte marker and appends the rest to the single accumulated
            /// frame. Once a OneFrame or EndFrame marker arrives, IsRevd turns true and later calls
            /// are ignored. Frames must therefore arrive in order, and each must hold at least 2
            /// bytes.
            /// </summary>
            public void AddByteData(byte[] data)
            {
                if (isreved == false)
                {
                    byte[] dt = new byte[data.Length - 2];
                    Array.Copy(data, 2, dt, 0, dt.Length);
                    List<byte> lsn = new List<byte>();
                    if (listFrame.Count > 0)
                        lsn.AddRange(listFrame[0]);
                    lsn.AddRange(dt);
                    listFrame.Clear();
                    listFrame.Add(lsn.ToArray());
                    if (ByteConv.ToU16(data, 0) == OneFrame || ByteConv.ToU16(data, 0) == EndFrame)
                        isreved = true;
                }
            }

            /// <summary>
            /// Returns the accumulated buffer without removing it, or null if the list is empty.
            /// </summary>
            public byte[] From_ByteData()
            {
                if (listFrame.Count > 0)
                    return listFrame[0];
                else return null;
            }

            /// <summary>
            /// Hands out the outgoing frames in order, removing each one, and returns null once all
            /// have been taken.
            /// </summary>
            public byte[] To_CmdData()
            {
                if (listFrame.Count > 0)
                {
                    byte[] a = listFrame[0];
                    listFrame.RemoveAt(0);
                    return a;
                }
                else return null;
            }
        }



        /// <summary>
        /// Single-tag inventory reply: the option byte and a big-endian antenna flag, then a
        /// metadata flag and its fields when option bit 0x10 is set, and finally the tag bytes.
        /// </summary>
        public class R902SingleTagInvenInfo
        {
            R902Taginfo stag;
            /// <summary>
            /// A flag of 0 means no metadata fields; it stays in use when option bit 0x10 is clear.
            /// </summary>
            R902MetadataFlag r902mf = new R902MetadataFlag(0);
            byte option;
            ushort antflag;
            public R902SingleTagInvenInfo(byte[] data,bool bl,int lant)
            {
                option = data[0];
                int poffset=1;
                byte[] antfl = new byte[2];
                Array.Copy(data, poffset, antfl, 0, 2);
                Array.Reverse(antfl);
                this.antflag = (ushort)(BitConverter.ToInt16(antfl, 0));
                poffset += 2;
                // Tracks the same position as poffset: 3 without metadata, or 5 plus the metadata
                // length with it. Everything after that position is the tag.
                int offsetpoint = 3;
                byte[] metadata=null;
                    if ((option & 0x10)>0)
                    {
                        byte[] metaflgbyte=new byte[2];
                        Array.Copy(data,poffset,metaflgbyte,0,2);
                        poffset +=2;
                        r902mf = new R902MetadataFlag(metaflgbyte);
                        metadata=new byte[r902mf.MetaDataLenth];
                        Array.Copy(data,poffset,metadata,0,metadata.Length);
                        
                        offsetpoint +=  metadata.Length+2;
                        poffset+=metadata.Length;
                    }

                    byte[] tagbyte = new byte[data.Length-offsetpoint];
                    Array.Copy(data, poffset, tagbyte, 0, tagbyte.Length);
                    stag = new R902Taginfo(tagbyte, tagbyte.Length,metadata,r902mf,bl,lant,false,null);
            }

            /// <summary>
            /// The base time is the host clock at conversion, not a time reported by the module.
            /// </summary>
            public TagReadData ToTagReadData()
            {
                if (stag != null)
                {
                    TagReadData tg= new TagReadData();
                    tg = new TagReadData();
                    tg.pvtAntenna = stag.AntennaId;
                    tg.pvtBaseTime = DateTime.Now;
                    tg.pvtCRC = (ushort)stag.CRC;
                    tg.pvtFrequency = stag.Frequency;
                    tg.pvtReadCount = stag.TagReadCount;
                    tg.pvtTagData = new TagData(stag.EPC);
                    return tg;
                }
                else
                    return null;   
            }

        }

        /// <summary>
        /// Multi-tag reply: a 2-byte metadata flag, then a byte that is nonzero when more packets
        /// follow, a tag count, and that many tag records.
        /// </summary>
        public class R902TagsInvenInfo
        {
            R902Taginfo[] stag;
            bool sendlast;
            R902MetadataFlag r902mf;
            bool isemdb;

            public int Count
            {
                get { return stag.Length; }
            }

            public bool SendLast
            {
                get { return sendlast; }
            }

            /// <summary>
            /// Each record holds the metadata fields, a 2-byte big-endian tag length, the tag bytes
            /// and, when emdb is set, a length byte plus that many embedded data bytes. Example:
            /// flag 0x0003 with tag length 16 and no emdb makes each record 3 + 2 + 16 = 21 bytes.
            /// Any parsing exception is rethrown as a plain Exception carrying the same message.
            /// </summary>
            public R902TagsInvenInfo(byte[] data, bool bl, int lant,bool emdb)
            {
                try
                {
                    isemdb = emdb;
                    byte[] metaflgbyte = new byte[2];
                    Array.Copy(data, 0, metaflgbyte, 0, 2);
                    r902mf = new R902MetadataFlag(metaflgbyte);
                    if (data[2] == 0)
                    {
                        sendlast = false;
                    }
                    else
                        sendlast = true;
                    stag = new R902Taginfo[data[3]];
                    if (stag.Length != 0)
                    {
                        int taginintag = 0;
                        int onepackageindex = 4;
                        while (taginintag < stag.Length)
                        {
                            byte[] metadata = new byte[r902mf.MetaDataLenth];

                            Array.Copy(data, onepackageindex, metadata, 0, metadata.Length);
                            onepackageindex += metadata.Length;
                            byte[] taglen = new byte[2];
                            Array.Copy(data, onepackageindex, taglen, 0, 2);
                            onepackageindex += 2;
                            Array.Reverse(taglen);
                            byte[] tagbyte = new byte[BitConverter.ToUInt16(taglen, 0)];
                            Array.Copy(data, onepackageindex, tagbyte, 0, tagbyte.Length);
                            onepackageindex = onepackageindex + tagbyte.Length;
                            byte[] emdbbyte = null;
                            if (emdb)
                            {
                                emdbbyte = new byte[data[onepackageindex]];
                                Array.Copy(data, onepackageindex+1, emdbbyte, 0, emdbbyte.Length);
                                onepackageindex += data[onepackageindex] + 1;
                            }
                            stag[taginintag] = new R902Taginfo(tagbyte, tagbyte.Length, metadata, r902mf, bl, lant,isemdb,emdbbyte);
                            taginintag++;
                        }
                    }
                }
                catch (Exception e)
                {
                    throw (new Exception(e.Message));
                }
            }

            /// <summary>
            /// Returns null when the packet carried no tags. Otherwise RSSI goes to pvtLqi and the
            /// embedded bank data to BankData.
            /// </summary>
            public TagReadData[] ToTagReadData()
            {
                if (stag.Length != 0)
                {
                    TagReadData[] tg = new TagReadData[stag.Length];
                    for (int i = 0; i < stag.Length; i++)
                    {
                        tg[i] = new TagReadData();
                        tg[i].pvtAntenna = stag[i].AntennaId;
                        tg[i].pvtBaseTime = DateTime.Now;
                        tg[i].pvtCRC = (ushort)stag[i].CRC;
                        tg[i].pvtFrequency = stag[i].Frequency;
                        tg[i].pvtReadCount = stag[i].TagReadCount;
                        tg[i].pvtTagData = new Gen2TagData(stag[i].EPC);
                        tg[i].pvtLqi = stag[i].Rssi;
                        tg[i].pvtReadOffset = 0;
                        tg[i].BankData = stag[i].EmData;
                    }
                    return tg;
                }
                else
                    return null;
            }
        }

        #endregion
        #endregion

        /// <summary>
        /// Read-memory reply: a 2-byte buffer state whose first byte 0xFF marks the last packet,
        /// the option byte and a big-endian antenna flag. Optional metadata follows when option bit
        /// 0x10 is set, then the read data.
        /// </summary>
        public class R902ReadMemOpRevData
        {
            R902MetadataFlag r902mf;
            byte[] bufstate;
            bool sendend;
            int option;
            ushort antflag;
            R902TagMeta r902tm;
            byte[] metadata;
            byte[] readata;
            int frequency;
            public bool SendEnd { get { return sendend; } }
            public byte[] ReadData { get { return readata; } }

            /// <summary>
            /// Packs the bytes into big-endian words. An odd count pads the last word with a zero
            /// low byte, so 12 34 56 gives 0x1234 and 0x5600.
            /// </summary>
            public ushort[] To_UReadData()
            {
                int count = (this.readata.Length % 2 == 0) ? (this.readata.Length / 2) : (this.readata.Length / 2 + 1);
                UInt16[] ureads = new UInt16[count];

                for (int i = 0; i < this.readata.Length; i += 2)
                {
                    ureads[i / 2] = this.readata[i];
                    ureads[i / 2] <<= 8;
                    if (i < this.readata.Length - 1)
                        ureads[i / 2] = (UInt16)(ureads[i / 2] | this.readata[i + 1]);
                }

                return ureads;
            }

            /// <summary>
            /// The read data starts at byte 5 without metadata, or at 7 plus the metadata length
            /// with it. offset is reused for the walk through the metadata and reset afterwards.
            /// Exceptions are rethrown as a plain Exception carrying the same message.
            /// </summary>
            public R902ReadMemOpRevData(byte[] data)
            {
                try
                {
                    int offset = 0;
                    bufstate = new byte[2];
                    Array.Copy(data, 0, bufstate, 0, 2);
                    if (bufstate[0] == 0xFF)
                        sendend = true;
                    else
                        sendend = false;
                    option = data[2];
                    byte[] antflag = new byte[2];
                    Array.Copy(data, 3, antflag, 0, 2);
                    Array.Reverse(antflag);
                    this.antflag = (ushort)(BitConverter.ToInt16(antflag, 0));
                    offset = 5;
                    if ((option & 0x10) > 0)
                    {
                        byte[] metaflgbyte = new byte[2];
                        Array.Copy(data, offset, metaflgbyte, 0, 2);
                        offset += 2;
                        r902mf = new R902MetadataFlag(metaflgbyte);
                        metadata = new byte[r902mf.MetaDataLenth];
                        Array.Copy(data, offset, metadata, 0, metadata.Length);
                        offset = 0;
                        if (r902mf.TagReadDataCount)
                        {
                            r902tm.tagreadcountbyte = new byte[2];
                            Array.Copy(metadata, offset, r902tm.tagreadcountbyte, 0, 2);
                            Array.Reverse(r902tm.tagreadcountbyte);
                            this.frequency = BitConverter.ToUInt16(r902tm.tagreadcountbyte, 0);
                            offset += 2;
                        }
                        if (r902mf.Rssi)
                        {
                            r902tm.rssi = metadata[offset];
                            offset += 1;
                        }
                        if (r902mf.AntennaID)
                        {

                            r902tm.antennaid = metadata[offset];
                            offset += 1;
                        }
                        if (r902mf.Frequency)
                        {
                            r902tm.frequencybyte = new byte[4];
                            Array.Copy(metadata, offset, r902tm.frequencybyte, 0, 4);

                            Array.Reverse(r902tm.frequencybyte);
                            this.frequency = BitConverter.ToInt32(r902tm.frequencybyte, 0);
                            offset += 4;
                        }
                        // Moves back to just past the metadata flag; the metadata length is added
                        // below.
                        offset = 5 + 2;
                    }
                    if (metadata != null)
                        offset += metadata.Length;
                    readata = new byte[data.Length - offset];
                    Array.Copy(data, offset, readata, 0, data.Length - offset);
                }
                catch (Exception e)

                {
                    throw (new Exception(e.Message));
                }
            }
        }

        #region 工具
        /// <summary>
        /// Access password as four big-endian bytes: 0x12345678 becomes 12 34 56 78.
        /// </summary>
        public class R902PassWord
        {
            byte[] password;
            uint upwd;
            public byte[] PassWord
            {
                get
                {
                    return password;
                }
            }
            public R902PassWord(uint pwd)
            {
                upwd = pwd;
                password = new byte[4];
                password[0] = (byte)((pwd & 0xFF000000) >> 24);
                password[1] = (byte)((pwd & 0x00FF0000) >> 16);
                password[2] = (byte)((pwd & 0x0000FF00) >> 8);
                password[3] = (byte)(pwd & 0x000000FF);

            }
        }
        #region 读取模块flash内存

        /// <summary>
        /// Flash read request: a 32-bit address, then a one-byte length truncated from the int
        /// given.
        /// </summary>
        public class R902ReadFlashSendData
        {
            int paddress;
            byte plength;
            public R902ReadFlashSendData(int address, int length)
            {
                paddress = address;
                plength =(byte)length;
            }

            public byte[] To_CmdData()
            {
                List<byte> template = new List<byte>();
                byte[] addrES = new byte[4];
                // GetBytes followed by Reverse gives the address high byte first on little-endian
                // hosts.
                addrES = BitConverter.GetBytes(paddress);
                Array.Reverse(addrES);
                template.AddRange(addrES);
                template.Add(plength);
                return template.ToArray();
            }
        }

        #endregion

        #region 校验模块flash内存
        /// <summary>
        /// Flash check request: address, length in 4-byte words, and four check bytes. Each check
        /// byte is the sum modulo 256 of every fourth data byte, so {1,2,3,4,5,6,7,8} gives length
        /// 2 and checks 6, 8, 10, 12. Bytes beyond a multiple of 4 still enter the sums but not the
        /// length.
        /// </summary>
        public class R902CheckFlashSendData
        {
            int paddress;
            int plength;
            int data1 = 0;
            int data2 = 0;
            int data3 = 0;
            int data4 = 0;
            byte[] crc;
            public R902CheckFlashSendData(int address, byte[] data)
            {
                plength = data.Length / 4;
                paddress = address;
                for (int i = 0; i < data.Length; i++)
                {
                    if (i % 4 == 0)
                        data1 += data[i];
                    else if (i % 4 == 1)
                        data2 += data[i];
                    else if (i % 4 == 2)
                        data3 += data[i];
                    else if (i % 4 == 3)
                        data4 += data[i];

                }
                crc = new byte[4];
                crc[0] = (byte)(data1 & 0xFF);
                crc[1] = (byte)(data2 & 0xFF);
                crc[2] = (byte)(data3 & 0xFF);
                crc[3] = (byte)(data4 & 0xFF);
            }
            /// <summary>
            /// Address and length are each 4 bytes, high byte first, followed by the check bytes:
            /// 12 bytes in all.
            /// </summary>
            public byte[] To_CmdData()
            {
                List<byte> template = new List<byte>();
                byte[] addrES = new byte[4];
                addrES = BitConverter.GetBytes(paddress);
                Array.Reverse(addrES);
                template.AddRange(addrES);
                byte[] lenES = new byte[4];
                lenES = BitConverter.GetBytes(plength);
                Array.Reverse(lenES);
                template.AddRange(lenES);
                template.AddRange(crc);
                return template.ToArray();
            }
        }

        #endregion

        #region 写入模块flash内存
        /// <summary>
        /// Flash write request: the flag byte, a 4-byte address high byte first, the length in
        /// 4-byte words as one byte, then the raw data.
        /// </summary>
        public class R902WriteFlashSendData
        {
            byte writeflag;//1写当前模块flash,0写普通模块flash
            int writeaddress;
            int writelength;
            byte[] data;
            public R902WriteFlashSendData(int wflag, int address, byte[] flashdata)
            {
                writeaddress = address;
                writeflag =(byte)wflag;
                // The length counts 4-byte words, so a data length not divisible by 4 rounds down
                // here while every byte is still sent.
                writelength = flashdata.Length / 4;
                data = flashdata;
            }

            public byte[] To_CmdData()
            {
                List<byte> sfd = new List<byte>();
                sfd.Add(writeflag);
                byte[] addrE = new byte[4];
                addrE = BitConverter.GetBytes(writeaddress);
                Array.Reverse(addrE);
                sfd.AddRange(addrE);
                sfd.Add((byte)(writelength));
                sfd.AddRange(data);
                return sfd.ToArray();
            }
        }


        #endregion
        #endregion
        #region op指令
        #region
        /// <summary>
        /// Payload for tag operations: read, write EPC, write bank, lock and kill. Each constructor
        /// fills only the fields its operation needs, and To_CmdData chooses the layout from ot.
        /// </summary>
        public class R902OpSendData
        {
            public enum OpType
            {
                WriteEPC,
                WrtieBank,
                ReadBank,
                LockBank,
                KillTag
            };
            OpType ot;
            R902Filter r902filter;
            int timeout;
            int option;
            ushort antflag;
            R902MetadataFlag r902metaflag;
            byte[] password;
            int datalength;
            byte[] data;
            MemBank bank;
            int startblk;
            int blkcnt;
            ushort mask;
            ushort action;

            /// <summary>
            /// Read constructor; option is the filter bank alone.
            /// </summary>
            public R902OpSendData(int readtimeout, MemBank readbank, int readstartblck, int readblkcnt, R902Filter readrfilter, R902MetadataFlag readrmf, byte[] readpassword)
            {
                ot = OpType.ReadBank;
                bank = readbank;
                timeout = readtimeout;
                startblk = readstartblck;
                blkcnt = readblkcnt;
                if (readrfilter == null)
                {
                    option = (int)FilterBankE.NoFilterBank;
                }
                else
                    option = (int)readrfilter.FBank;
                r902filter = readrfilter;
                r902metaflag = readrmf;
                password = readpassword;
            }

            //写EPC
            public R902OpSendData(int initimeout, byte[] epcdata,R902Filter initrfilter, R902MetadataFlag initrmf, byte[] initpassword,WriteWayE wwe)
            {
                ot = OpType.WriteEPC;
                timeout = initimeout;
                startblk =2; 
                blkcnt = epcdata.Length;
                if (initrfilter == null)
                {
                    option = (int)FilterBankE.NoFilterBank;
                }
                else
                    option = (int)initrfilter.FBank;
                // The write way is ORed onto the filter bank, so an EPC filter with BlockWrite
                // gives 0x84.
                option = (byte)( option | (int)wwe );
                r902filter = initrfilter;
                r902metaflag = initrmf;
                password = initpassword;
                data = epcdata;
            }
            //写BANK
            public R902OpSendData(int writetimeout, MemBank writebank,int writestartblck, byte[] wdata, R902Filter writerfilter, R902MetadataFlag writermf, byte[] writepassword,WriteWayE wwe)
            {
                ot = OpType.WrtieBank;
                timeout = writetimeout;
                startblk = writestartblck;
                bank = writebank;
                if (writerfilter == null)
                {
                    option = (int)FilterBankE.NoFilterBank;
                }
                else
                    option = (int)writerfilter.FBank;
                option = (byte)(option | (int)wwe);
                r902filter = writerfilter;
                r902metaflag = writermf;
                password = writepassword;
                data = wdata;
                datalength = wdata.Length;
            }

            public R902OpSendData(int locktimeout,R902Filter lockrfilter, byte[] lockpassword, ushort lockmask,  ushort lockaction)
            {
                ot = OpType.LockBank;
                timeout = locktimeout;
                if (lockrfilter == null)
                {
                    option = (int)FilterBankE.NoFilterBank;
                }
                else
                    option = (int)lockrfilter.FBank;
                r902filter = lockrfilter;
                password = lockpassword;
                mask = lockmask;
                action = lockaction;
            }

            public R902OpSendData(int killtimeout, R902Filter killrfilter, byte[] killpassword)
            {
                ot = OpType.KillTag;
                timeout = killtimeout;
                if (killrfilter == null)
                {
                    option = (int)FilterBankE.NoFilterBank;
                }
                else
                    option = (int)killrfilter.FBank;
                r902filter = killrfilter;
                password = killpassword;
            }

            /// <summary>
            /// Common head: 2-byte big-endian timeout, the option byte, and two zero bytes in the
            /// position where R902InventorySendData sends its antenna flag. The password array must
            /// be non-null, since List.AddRange throws on null.
            /// </summary>
            public byte[] To_CmdData()
            {
                List<byte> dataS = new List<byte>();
                byte[] timeS = new byte[2];
                timeS[0] = (byte)((timeout & 0xFF00) >> 8);
                timeS[1] = (byte)(timeout & 0x00FF);
                dataS.AddRange(timeS);
                dataS.Add((byte)option);
                dataS.Add((byte)(0));
                dataS.Add((byte)(0));
                switch (ot)
                {
                    // Kill: password, one zero byte, then the filter.
                    case OpType.KillTag:
                        dataS.AddRange(password);
                        dataS.Add((byte)(0));
                        if (r902filter != null)
                        {
                            dataS.AddRange(r902filter.To_CmdData());
                        }
                        break;
                    // Lock: password, then mask and action each high byte first, then the filter.
                    case OpType.LockBank:
                        dataS.AddRange(password);
                        byte[] mask1 = new byte[2];
                        mask1[0] = (byte)((mask & 0xFF00) >> 8);
                        mask1[1] = (byte)(mask & 0x00FF);
                        dataS.AddRange(mask1);
                        byte[] act = new byte[2];
                        act[0] = (byte)((action & 0xFF00) >> 8);
                        act[1] = (byte)(action & 0x00FF);
                        dataS.AddRange(act);
                        if (r902filter != null)
                        {
                            dataS.AddRange(r902filter.To_CmdData());
                        }
                        break;
                    // Read: optional metadata flag, bank, 4-byte start block, one-byte block
                    // count, password, then the filter.
                    case OpType.ReadBank:
                        if (r902metaflag != null)
                        {
                            dataS.AddRange(r902metaflag.To_CmdData());
                        }
                        dataS.Add((byte)bank);
                        byte[] blk = new byte[4];
                        blk[0] = (byte)((startblk&0xFF000000)>>24);
                        blk[1] = (byte)((startblk & 0x00FF0000) >> 16);
                        blk[2] = (byte)((startblk & 0x0000FF00) >> 8);
                        blk[3] = (byte)(startblk & 0x000000FF);
                        dataS.AddRange(blk);
                        dataS.Add((byte)(blkcnt));
                        dataS.AddRange(password);
                        if (r902filter != null)
                        {
                            dataS.AddRange(r902filter.To_CmdData());
                        }
                        break;
                    // Write EPC: optional metadata flag, word count (data length halved), data,
                    // password, then the filter. No bank or address is sent.
                    case OpType.WriteEPC:
                        if (r902metaflag != null)
                        {
                            dataS.AddRange(r902metaflag.To_CmdData());
                        }
                        dataS.Add((byte)(data.Length / 2));
                        dataS.AddRange(data);
                        dataS.AddRange(password);
                        if (r902filter != null)
                        {
                            dataS.AddRange(r902filter.To_CmdData());
                        }
                        break;
                    // Write bank: like write EPC, but with the bank and a 4-byte start block
                    // between the data and the password.
                    case OpType.WrtieBank:
                        if (r902metaflag != null)
                        {
                            dataS.AddRange(r902metaflag.To_CmdData());
                        }
                        dataS.Add((byte)(data.Length / 2));
                        dataS.AddRange(data);
                        dataS.Add((byte)(bank));
                        byte[] stblk = new byte[4];
                        stblk[0] = (byte)((startblk & 0xFF000000) >> 24);
                        stblk[1] = (byte)((startblk & 0x00FF0000) >> 16);
                        stblk[2] = (byte)((startblk & 0x0000FF00) >> 8);
                        stblk[3] = (byte)(startblk & 0x000000FF);
                        dataS.AddRange(stblk);
                        dataS.AddRange(password);
                        if (r902filter != null)
                        {
                            dataS.AddRange(r902filter.To_CmdData());
                        }
                        break;
                }
                return dataS.ToArray();
            }
        }
        #endregion
        #endregion
        #endregion

        #region 构造函数及基类虚函数
        #region 初始化和常规通用函数


        /// <summary>
        /// Only stores the value; the stream picks it up at the start of the next getResp.
        /// </summary>
        public void SetReadTimeout(int tm)
        {
            curReadTimeout = tm;
        }
        public int GetReadTimeout()
        {
            return curReadTimeout;
        }
        public void CleaerBuffer()
        {
            bstream.ClearRecvBuffer();
        }
        /// <summary>
        /// Chooses the stream type. A URL starting with com (in any case) or $ gets a serial
        /// stream. Any other URL gets a network stream: the ARM7 variant for MT200 and MT100_A7,
        /// the plain one otherwise, each with a 5000 ms read timeout. Must run before Open, which
        /// uses the stream created here.
        /// </summary>
        internal virtual void Init(string devurl, ReaderType type)
        {

            if (devurl.ToString().ToLower().StartsWith("com") || devurl.StartsWith("$"))
            {
                bstream = new SerialByteStream();
                netset = false;
            }
            else
            {
                if (type == ReaderType.MT200)
                {
                    bstream = new ARM7SerialOverTcpByteStream();
                    bstream.readTimeout = 5000;
                }
                else
                {
                    if (type == ReaderType.MT100_A7)
                    {
                        bstream = new ARM7SerialOverTcpByteStream();
                        bstream.readTimeout = 5000;
                    }
                    else
                    {
                        bstream = new SerialOverTcpByteStream();
                        bstream.readTimeout = 5000;
                    }
                }
                netset = true;
            }
            type_ = type;

        }

        /// <summary>
        /// Timeouts and line speed are set after the stream opens; the 4500 ms read timeout
        /// replaces the 5000 ms set in Init.
        /// </summary>
        public virtual void Open(string source)
        {
            bstream.SourUrl = source;
            bstream.Open();
            bstream.writeTimeout = 4500;
            bstream.readTimeout = 4500;
            bstream.PhySpeed = 115200;
        }

        public void Close()
        {
            bstream.Close();
        }
        #endregion

        #region CRC生成和校验
        /// <summary>
        /// CRC of a request frame. It is seeded with 0xFFFF, covers byte 1 through the last payload
        /// byte, skips the header and the two CRC slots at the end, and is returned high byte
        /// first. For a 5-byte frame only the length and opcode bytes are covered.
        /// </summary>
        public static byte[] calcCRC(byte[] command)
        {
            ushort crc = calcCRC8(0xFFFF, command[1]);
            crc = calcCRC8(crc, command[2]);

            byte[] crcb = new byte[2];
            for (int i = 0; i < command.Length - 5; i++)
            {
                crc = calcCRC8(crc, command[3 + i]);
            }
            crcb = BitConverter.GetBytes(crc);
            Array.Reverse(crcb);
            return crcb;
        }
        /// <summary>
        /// Same CRC for a reply whose CRC bytes have already been removed, so it covers byte 1
        /// through the last byte. The input must have at least 3 bytes.
        /// </summary>
        public static byte[] calcReturnCRC(byte[] command)
        {
            ushort crc = calcCRC8(0xFFFF, command[1]);
            crc = calcCRC8(crc, command[2]);

            byte[] crcb = new byte[2];
            for (int i = 0; i < command.Length - 3; i++)
            {
                crc = calcCRC8(crc, command[3 + i]);
            }
            crcb = BitConverter.GetBytes(crc);
            Array.Reverse(crcb);
            return crcb;
        }
        /// <summary>
        /// Shifts one byte into a 16-bit CRC register, most significant bit first. For each bit,
        /// the register's old top bit is saved, the register shifts left, the data bit enters at
        /// bit 0, and 0x1021 is XORed in when the saved bit was 1.
        /// </summary>
        public static ushort calcCRC8(ushort beginner, byte ch)
        {

            byte[] adata;
            byte bcf;
            byte apolynom = 0;
            apolynom = 0x80;
            byte mask = 0;
            bool[] ch_bit = new bool[16];
            for (int i = 0; i < 8; i++)
            {

                adata = BitConverter.GetBytes(beginner);

                // The byte swap plus the reversal of bit order within each byte moves register bit
                // 15 to index 0, so b.Get(0) below is the top bit.
                Array.Reverse(adata);
                BitArray b = new BitArray(adata);
                for (int j = 0; j < b.Count; j++)
                {
                    ch_bit[j] = b[j];

                }
                Array.Reverse(ch_bit, 0, 8);
                Array.Reverse(ch_bit, 8, 8);
                for (int j = 0; j < b.Count; j++)
                {
                    b[j] = ch_bit[j];

                }
                bcf = BitConverter.GetBytes(b.Get(0))[0];
                beginner <<= 1;
                mask = (byte)(ch & apolynom);

                if (mask != 0)
                {

                    beginner += 1;
                    
                }

                if (bcf != 0)
                    beginner ^= 0x1021;
                apolynom >>= 1;
            }
            return beginner;
        }
        #endregion

        #region 命令构造和命令发送
        /// <summary>
        /// Sends a command without payload: the frame is the header, length 0, the opcode and the
        /// CRC. On need_reset_module_err it makes up to two recovery attempts and then rethrows the
        /// original exception.
        /// </summary>
        public byte[] Build_ToOp_Cmds(R902CmdCodeE Rcc)
        {
            byte[] data = new byte[5];
            data[0] = HeaderCode;
            data[1] = 0x00;
            data[2] = (byte)Rcc;
            byte[] crc = calcCRC(data);
            data[data.Length - 2] = crc[0];
            data[data.Length - 1] = crc[1];
            byte[] resp = null;
            try
            {
                resp = SendAndRecvSlMsg(data);
            }
            catch (OpFaidedException exp)
            {
                if (exp.errcode == Reader_ErrCode.need_reset_module_err)
                {
                    int tmtimes = GetReadTimeout();
                    int times = 0;
                    // Recovery runs with the stored timeout set to 1500 ms, and every exit path
                    // restores the caller's value.
                    SetReadTimeout(1500); 
                    while (times < 2)
                    {
                        times++;
                        try
                        {
                            // A fixed five-byte frame is written straight to the stream, outside
                            // SendAndRecvSlMsg, and its 7-byte answer is read directly.
                            byte[] resetcmd = new byte[5] { 0xAA, 0x00, 0x45, 0x1D, 0x4A };

                            bstream.Write(resetcmd, 0, resetcmd.Length);
                            byte[] rst = new byte[7];
                            bstream.Read(rst, 0, 7);

                            SetReadTimeout(tmtimes);
                            // A zero in byte 4 rethrows the original exception; the catch below
                            // sees its need_reset_module_err code, clears the buffer and starts
                            // the next attempt. Any other value becomes LAST_CMD_COMUNICATION,
                            // which the catch passes to the caller.
                            if (rst[4] == 0x00)
                            {
                                throw (exp);
                            }
                            else
                            {
                                SetReadTimeout(tmtimes); 
                                throw (new OpFaidedException(Reader_ErrCode.LAST_CMD_COMUNICATION));
                            }
                            
                        }
                        catch (OpFaidedException rs)
                        {
                            CleaerBuffer();
                            if (rs.errcode == Reader_ErrCode.need_reset_module_err)
                            {
                                continue;
                            } 
                            SetReadTimeout(tmtimes); 
                            throw (rs);
                        }
                        catch (TimeoutException red)
                        {
                            // A timeout only clears the buffer before the next attempt. After two
                            // attempts the original exception is thrown.
                            CleaerBuffer();
                        }
                    }
                    SetReadTimeout(tmtimes);

                }
                throw (exp);
            }

            return resp;
        }

        /// <summary>
        /// Same as the payload-free overload, but the data follows the opcode and its length goes
        /// in byte 1, so payloads over 255 bytes wrap in that byte. Example: opcode SetAnt with
        /// {0x00, 0x05} gives AA 02 14 00 05 followed by two CRC bytes.
        /// </summary>
        public byte[] Build_ToOp_Cmds(R902CmdCodeE Rcc, byte[] data)
        {
            byte[] cmdbuffer = new byte[5 + data.Length];
            cmdbuffer[0] = HeaderCode;
            cmdbuffer[1] = (byte)(data.Length);
            cmdbuffer[2] = (byte)Rcc;
            for (int i = 0; i < data.Length; i++)
            {
                cmdbuffer[i + 3] = data[i];
            }
            byte[] crc = calcCRC(cmdbuffer);
            cmdbuffer[cmdbuffer.Length - 2] = crc[0];
            cmdbuffer[cmdbuffer.Length - 1] = crc[1];
            byte[] resp = null;

            try
            {
                resp = SendAndRecvSlMsg(cmdbuffer);
            }
            catch (OpFaidedException exp)
            {
                if (exp.errcode == Reader_ErrCode.need_reset_module_err)
                {
                    int tmtimes = GetReadTimeout();
                    int times = 0;
                    SetReadTimeout(1500); 
                    while (times < 2)
                    {
                        times++;
                        try
                        {
                            byte[] resetcmd = new byte[5] { 0xAA, 0x00, 0x45, 0x1D, 0x4A };

                            bstream.Write(resetcmd, 0, resetcmd.Length);
                            byte[] rst = new byte[7];
                            bstream.Read(rst, 0, 7);

                            SetReadTimeout(tmtimes);
                            if (rst[4] == 0x00)
                            {
                                throw (exp);
                            }
                            else
                            {
                                SetReadTimeout(tmtimes);
                                throw (new OpFaidedException(Reader_ErrCode.LAST_CMD_COMUNICATION));
                            }
                        }
                        catch (OpFaidedException rs)
                        {
                            CleaerBuffer();
                            if (rs.errcode == Reader_ErrCode.need_reset_module_err)
                            {
                                continue;
                            }
                           
                            SetReadTimeout(tmtimes);
                            throw (rs);
                        }
                        catch (TimeoutException red)
                        {
                            CleaerBuffer();
                        }
                    }
                    SetReadTimeout(tmtimes);

                }

                throw (exp);
            }

            return resp;
        }

        /// <summary>
        /// Logs the frame, writes it and waits for the reply. If the reply's header is not found,
        /// it waits 1500 ms, clears the buffer and sends the frame once more. Any other failure, or
        /// a second header failure, goes to the caller.
        /// </summary>
        private byte[] SendAndRecvSlMsg(byte[] data)
        {

            Debug.Write("Send:");
            string strdebug = "";
            for (int i = 0; i < data.Length; i++)
                strdebug += " " + data[i].ToString("X2");
            Debug.WriteLine(strdebug);
            bstream.Write(data, 0, data.Length);
            int conctrl = 0;
            
            try
            {
                return getResp(data[2]);
            }
            catch (OpFaidedException exp)
            {
                if (exp.ErrCode == (int)Reader_ErrCode.interal_Msg_Format_err && conctrl == 0)
                {
                    conctrl++;
                    Thread.Sleep(1500);
                    bstream.ClearRecvBuffer();
                    bstream.Write(data, 0, data.Length);
                    return getResp(data[2]);
                }
                else
                    throw (exp);
            }


        }

        /// <summary>
        /// Reads four bytes, looks for the header among the first three, checks the opcode and
        /// reads the rest. It then copies 6 + length bytes starting at the header and checks the
        /// CRC and status. Every format, opcode or CRC failure waits 1500 ms and clears the receive
        /// buffer before throwing, so leftover bytes are dropped before the next reply.
        /// </summary>
        private byte[] getResp(byte opcode)
        {
            int offset=0;
            

            bstream.readTimeout = curReadTimeout;
             //随时读写，速度按最快的来，所以超时怎么处理?解决方式为组成完整数据
            ByteStream.ReadAll(bstream, CmdBuf, offset, 4);
            int realdataoffset = 0;

            // If no header is found, realdataoffset stays 0 and the check below throws
            // interal_Msg_Format_err.
            for (int i = 0; i < 3; i++)
            {
                if (CmdBuf[i] == HeaderCode)
                {
                    realdataoffset = i;
                    break;

                }

            }

            if (CmdBuf[realdataoffset] != HeaderCode)
            {
                Thread.Sleep(1500);
                bstream.ClearRecvBuffer();
                throw new OpFaidedException(Reader_ErrCode.interal_Msg_Format_err);
            }
            if (CmdBuf[2 + realdataoffset] != opcode)
            {
                Thread.Sleep(1500);
                bstream.ClearRecvBuffer();
                throw new OpFaidedException(Reader_ErrCode.opcode_err);
            }
            offset += 4;
            // The remaining count is the length plus 2 CRC bytes plus any bytes skipped before the
            // header. For ReadFlash, the length byte is multiplied by 4 first.
            if (CmdBuf[2 + realdataoffset] == (byte)R902CmdCodeE.ReadFlash)
                ByteStream.ReadAll(bstream, CmdBuf, offset, CmdBuf[1+realdataoffset]*4+2+realdataoffset);
            else
                 ByteStream.ReadAll(bstream, CmdBuf, offset, CmdBuf[1+realdataoffset]+2+realdataoffset);
            byte[] result = new byte[6 + CmdBuf[1+realdataoffset]];
            Array.Copy(CmdBuf, realdataoffset, result, 0, result.Length);

            string strdebug = "";
            Debug.Write("Revd:");
            for (int i = 0; i < result.Length; i++)
                strdebug += " " + result[i].ToString("X2");
            Debug.WriteLine(strdebug);
            byte[] crccmp = new byte[2];
            byte[] filtrCRC = new byte[result.Length - 2];
            Array.Copy(result, 0, filtrCRC, 0, filtrCRC.Length);
            crccmp = calcReturnCRC(filtrCRC);
            if (ByteConv.ToU16(result, (result.Length - 2)) != ByteConv.ToU16(crccmp, 0))
            {

                Thread.Sleep(1500);
                bstream.ClearRecvBuffer();
                throw new OpFaidedException(Reader_ErrCode.MSG_CRC_ERROR);
            }
            // Runs only after the CRC matched, so a status exception always comes from a frame
            // whose CRC checked out.
            getError(result);
            return result;
        }

        /// <summary>
        /// Same checks as getResp, but only one byte is read from the stream before the header
        /// search. The header, opcode and remaining reply bytes are taken from whatever CmdBuf
        /// already holds.
        /// </summary>
        private byte[] getResp_2(byte opcode)
        {
            int offset = 0;

            bstream.readTimeout = curReadTimeout;

            ByteStream.ReadAll(bstream, CmdBuf, offset, 1);
            int realdataoffset = 0;

            for (int i = 0; i < 3; i++)
            {
                if (CmdBuf[i] == HeaderCode)
                {
                    realdataoffset = i;
                    break;

                }

            }

            if (CmdBuf[realdataoffset] != HeaderCode)
            {
                Thread.Sleep(1500);
                bstream.ClearRecvBuffer();
                throw new OpFaidedException(Reader_ErrCode.interal_Msg_Format_err);
            }
            if (CmdBuf[2 + realdataoffset] != opcode)
            {
                Thread.Sleep(1500);
                bstream.ClearRecvBuffer();
                throw new OpFaidedException(Reader_ErrCode.opcode_err);
            }
            byte[] result = new byte[6 + CmdBuf[1 + realdataoffset]];
            Array.Copy(CmdBuf, realdataoffset, result, 0, result.Length);

            string strdebug = "";
            Debug.Write("Revd:");
            for (int i = 0; i < result.Length; i++)
                strdebug += " " + result[i].ToString("X2");
            Debug.WriteLine(strdebug);
            byte[] crccmp = new byte[2];
            byte[] filtrCRC = new byte[result.Length - 2];
            Array.Copy(result, 0, filtrCRC, 0, filtrCRC.Length);
            crccmp = calcReturnCRC(filtrCRC);
            if (ByteConv.ToU16(result, (result.Length - 2)) != ByteConv.ToU16(crccmp, 0))
            {

                Thread.Sleep(1500);
                bstream.ClearRecvBuffer();
                throw new OpFaidedException(Reader_ErrCode.MSG_CRC_ERROR);
            }
            getError(result);
            return result;
        }


        #endregion

        #region 设置IP参数和MAC
        /// <summary>
        /// Asks the stream for the current IP, mask and gateway. The MAC it also returns is not
        /// passed on.
        /// </summary>
        public ReaderIPInfo getDevAddress()
        {
            string addr = null;
            string mask =null;
            string gateway=null;
            byte[] mac = null;
            bstream.GetUrlAddr(ref addr, ref mask, ref gateway, ref mac);
            return (ReaderIPInfo.Create(addr, mask, gateway));
        }

        /// <summary>
        /// Builds a MAC from the fixed bytes 0xFE 0xFF and the 32-bit count of seconds since a
        /// fixed reference moment, high byte first. Its hex form is stored in Mac and the MAC is
        /// written along with the IP settings. Example: 0x01020304 seconds gives the last four
        /// bytes 01 02 03 04.
        /// </summary>
        public void setDevAddress(ReaderIPInfo ipinfo)
        {
            DateTime t = new DateTime(2000, 1, 1);
            TimeSpan ts = DateTime.Now - t;
            uint tt = (uint)(ts.Ticks / 10000000L);
            
            byte[] maclist = new byte[6];
            maclist[0] = 0xFE;
            maclist[1] = 0xFF;
            maclist[2] = (byte)((tt >> 24) & 0xFF);
            maclist[3] = (byte)((tt >> 16) & 0xFF);
            maclist[4] = (byte)((tt >> 8) & 0xFF);
            maclist[5] = (byte)((tt) & 0xFF);
            string hex = ByteFormat.ToHex(maclist);
            mac = hex;
            string dns = ipinfo.GATEWAY + "-" + mac + "-" + port.ToString();
            bstream.SetUrlAddr(ipinfo.IP, ipinfo.SUBNET, ipinfo.GATEWAY, maclist);
        }
        #endregion

        #region 检查错误
        /// <summary>
        /// Returns for status 0 and throws for any other value. ReadFlash and WriteFlash statuses
        /// have their own meanings, and unknown values become OPFAILED_BUTUNDINE.
        /// </summary>
        private void getError(byte[] data)
        {
            byte status = data[3];
            int hascommandfollow = data[1];
            int opcode = data[2];
            if (status == 0)
                return;
            if (opcode == (int)R902CmdCodeE.ReadFlash)
            {
                switch ((RFLASH_StatusE)status)
                {
                    case RFLASH_StatusE.ADDRESS_ERROR:
                        throw new OpFaidedException(Reader_ErrCode.ADDRESS_ERROR);
                    case RFLASH_StatusE.READLENGTH_ERROR:
                        throw new OpFaidedException(Reader_ErrCode.READLENGTH_ERROR);

                    default:
                        throw new OpFaidedException(Reader_ErrCode.OPFAILED_BUTUNDINE);
                }
            }
            else if (opcode == (int)R902CmdCodeE.WriteFlash)
            {
                switch ((WFLASH_StatusE)status)
                {
                    case WFLASH_StatusE.ADDRESS_ERROR:
                        throw new OpFaidedException(Reader_ErrCode.ADDRESS_ERROR);
                    case WFLASH_StatusE.COMMAND_ERROR:
                        throw new OpFaidedException(Reader_ErrCode.COMMAND_ERROR);
                    case WFLASH_StatusE.WFLASH_ERROR:
                        throw new HardwareAlertException(Reader_ErrCode.WFLASH_ERROR);
                    default:
                        throw new OpFaidedException(Reader_ErrCode.OPFAILED_BUTUNDINE);
                }
            }
            else
            {
                switch ((StatusE)status)
                {
                    // Hardware faults raise HardwareAlertException instead of OpFaidedException,
                    // as do ANTSETPROPLEM and WFLASH_ERROR.
                    case StatusE.HIGH_RETURN:
                        throw new HardwareAlertException(Reader_ErrCode.HIGH_RETURN);
                    case StatusE.NO_TAG_FOUND:
                        
                        // A nonzero length byte means the reply carried data, so the whole frame
                        // is attached as dash-separated hex such as AA-01-...; the other tag
                        // errors below follow the same rule.
                        if (hascommandfollow == 0)
                            throw new OpFaidedException(Reader_ErrCode.FAULT_NO_TAGS_FOUND);
                        else
                        {
                            string str = BitConverter.ToString(data);
                            throw new OpFaidedException(Reader_ErrCode.FAULT_NO_TAGS_FOUND,str);
                        }
                    case StatusE.OPFAILED:
                        if (hascommandfollow == 0)
                            throw new OpFaidedException(Reader_ErrCode.OPFAILED);
                        else
                        {
                            string str=BitConverter.ToString(data);
                            throw new OpFaidedException(Reader_ErrCode.OPFAILED, str);
                        }
                    case StatusE.ONLY_WRITED_PC:
                        if (hascommandfollow == 0)
                            throw new OpFaidedException(Reader_ErrCode.ONLY_WRITE_PC);
                        else
                        {
                            string str = BitConverter.ToString(data);
                            throw new OpFaidedException(Reader_ErrCode.ONLY_WRITE_PC,str);
                        }
                    case StatusE.OPTION_ERROR:
                        if (hascommandfollow == 0)
                            throw new OpFaidedException(Reader_ErrCode.OPTION_ERROR);
                        else
                        {
                            string str=BitConverter.ToString(data);
                            throw new OpFaidedException(Reader_ErrCode.OPTION_ERROR,str);
                        }
                    case StatusE.OVER_MEMORY_OR_PC_ERROR:
                        if (hascommandfollow == 0)
                            throw new OpFaidedException(Reader_ErrCode.OVER_MEMORY_OR_PC_ERROR);
                        else
                        { 
                            string str=BitConverter.ToString(data);
                            throw new OpFaidedException(Reader_ErrCode.OVER_MEMORY_OR_PC_ERROR,str);
                        }
                    case StatusE.PASSWORD_ERROR_OR_TAG_NO_RESPONE:
                        if (hascommandfollow == 0)
                            throw new OpFaidedException(Reader_ErrCode.PASSWORD_ERROR_OR_TAG_NO_RESPONE);
                        else
                        {
                            string str=BitConverter.ToString(data);
                            throw new OpFaidedException(Reader_ErrCode.PASSWORD_ERROR_OR_TAG_NO_RESPONE,str);
                        }
                    case StatusE.TAG_LOCKED:
                        if (hascommandfollow == 0)
                            throw new OpFaidedException(Reader_ErrCode.TAG_LOCKED);
                        else
                        {
                            string str = BitConverter.ToString(data);
                            throw new OpFaidedException(Reader_ErrCode.TAG_LOCKED,str);
                        }
                    case StatusE.TAG_UNSPPORTED_OR_POWER_LOW:
                        if (hascommandfollow == 0)
                            throw new OpFaidedException(Reader_ErrCode.TAG_UNSPPORTED_OR_POWER_LOW);
                        else
                        {
                            string str = BitConverter.ToString(data);
                            throw new OpFaidedException(Reader_ErrCode.TAG_UNSPPORTED_OR_POWER_LOW,str);
                        }
                    case StatusE.ANTSETPROPLEM:
                        throw new HardwareAlertException(Reader_ErrCode.NO_ANTENNAS);
                
                    default:
                        if (hascommandfollow == 0)
                            throw new OpFaidedException(Reader_ErrCode.OPFAILED_BUTUNDINE);
                        else
                        {
                            string str = BitConverter.ToString(data);
                            throw new OpFaidedException(Reader_ErrCode.OPFAILED_BUTUNDINE, str);
                        }
                    
                }
                    
            }
        }
        #endregion 
        #endregion
    }
}
