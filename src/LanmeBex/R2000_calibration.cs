using System;
using System;
using System.Collections.Generic;
using ThingMagic;
using System.IO.Ports;
using System.Linq;
using System.Text;


using LanmeBex.Gen2;

using ModuleLibrary;

#if !WindowsCE && !_WIN32_WCE
using System.Timers;
#endif
#if SILABS_STATIC_LIBRARY
using SiLabs.SECapiSharp;
#endif

namespace LanmeBex
{
    public class R2000_calibration
    {
        public enum R2000cmd
        {
            ///1、 OEM参数格式化
            OEMformat = 0xAA2A,
            ///2、OEM参数使用
            OEMwrite = 0xAA02,
            ///3、OEM参数读取
            OEMread = 0xAA03,
            ///4、OEM模块测试
            ENGTEST = 0xAA04,
            ///5、OEM增益校正
            GROSSGAINSCAL = 0xAA1B,
            ///6、OEM失调电压补偿-接入天线
            DCOFFSETCAL = 0xAA24,
            ///8、OEM设置测试频点
            SetTestFre = 0xAA27,
            ///9、消除温度漂移补偿Bias-接入天线
            PABIASCAL = 0xAA2C,
            ///10、MAC参数
            writeMAC = 0xAA2E,
            ///3、MAC参数读取
            readMAC = 0xAA2F,
            ///5、MAC模块行为
            carrier = 0xAA31,
            ///10、MAC错误码
            macerrno = 0xAA30,
            ///11、回波损耗测试-接入天线
            ReturnLossTest = 0xAA4A,
            ////12、寄存器操作
            Regop = 0xAA4B,////接入天线
            ////13、补偿支出A中得S2
            S2TA = 0xAA4D,
            ////标签 温度读取
            Tagtemperture = 0xAA50,
            ////标签 LED控制
            Tagled = 0xAA51,
            LBT = 0xAA53,
            ChipUpdate = 0xAA54,
        }

        private const byte HeaderC = 0xFF;

        private const byte AA = 0xAA;

        private const byte Subendcode = 0xbb;

        private byte[] cmdname = null;

        public R2000_calibration()
        { 
            cmdname = new byte[0x0a] { 0x4d, 0x6f, 0x64, 0x75, 0x6c, 0x65, 0x74, 0x65, 0x63, 0x68 };
        }


        /// <summary>
        /// 计算CRC校验  载波调试使用
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public static byte[] calcCRC(byte[] command)
        {
            ushort CRC = calcCRC8(0xFFFF, command[1]);
            CRC = calcCRC8(CRC, command[2]);
            byte[] bytesP = new byte[2];
            for (int i = 0; i < command.Length - 5; i++)
            {
                CRC = calcCRC8(CRC, command[3 + i]);
            }
            bytesP = BitConverter.GetBytes(CRC); ;
            Array.Reverse(bytesP);
            return bytesP;
        }

        /// <summary>
        /// 计算CRC校验  载波调试使用
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public static byte[] calcReturnCRC(byte[] command)
        {
            ushort CRC = calcCRC8(0xFFFF, command[1]);
            CRC = calcCRC8(CRC, command[2]);
            byte[] bytesP = new byte[2];
            for (int i = 0; i < command.Length - 3; i++)
            {
                CRC = calcCRC8(CRC, command[3 + i]);
            }
            bytesP = BitConverter.GetBytes(CRC); ;
            Array.Reverse(bytesP);
            return bytesP;
        }

        ////CRC
        public static ushort calcCRC8(ushort beginner, byte ch)
        {
            byte[] crcbytes = null;

            byte re = (byte)0x80;
            byte temp = 0x00;
            bool[] reversedbits = new bool[16];
            for (int i = 0; i < 8; i++)
            {
                crcbytes = System.BitConverter.GetBytes(beginner);
                System.Array.Reverse(crcbytes);
                System.Collections.BitArray bs = new System.Collections.BitArray(crcbytes);
                for (int j = 0; j < bs.Count; j++)
                {
                    reversedbits[j] = bs[j];
                }

                Array.Reverse(reversedbits, 0, 8);
                Array.Reverse(reversedbits, 8, 8);

                for (int p = 0; p < bs.Count; p++)
                {
                    bs[p] = reversedbits[p];
                }

                byte tempB = System.BitConverter.GetBytes(bs.Get(0))[0];
                beginner = (ushort)(beginner << 1);
                temp = (byte)(ch & re);
                if (temp != 0)
                {
                    beginner += 1;
                }
                if (tempB != 0)
                {
                    beginner ^= 0x1021;
                }
                re = (byte)(re >> 1);
            }
            return beginner;
        }

        public byte[] GetSendCmd(byte cmd, byte[] data)
        {
            List<byte> lb = new List<byte>();
            lb.Add(HeaderC);
            if (data != null)
                lb.Add((byte)data.Length);
            else
                lb.Add(0);
            lb.Add(cmd);
            if (data != null)
                lb.AddRange(data);
            lb.Add(0);
            lb.Add(0);//CRC16预留位置
            byte[] crc16 = calcCRC(lb.ToArray());//CRC
            lb[lb.Count - 1] = crc16[1];
            lb[lb.Count - 2] = crc16[0];
            return lb.ToArray();
        }

        /// <summary>
        /// 生成添加了CRC的命令
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public byte[] GetSendCmd(R2000cmd cmdot, byte[] data)
        {
            List<byte> lb = new List<byte>();
            lb.Add(HeaderC);
            if (data != null)
                lb.Add((byte)(data.Length + 14));
            else
                lb.Add(14);
            lb.Add(AA);
            lb.AddRange(cmdname);
            byte[] cmdtype = ByteConv.EncodeU16((ushort)cmdot);
            lb.AddRange(cmdtype);
            if (data != null)
                lb.AddRange(data);
            int checksumold = cmdtype[0] + cmdtype[1];
            if (data != null)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    checksumold += data[i];
                }
            }
            lb.Add((byte)(checksumold & 0xFF));//CheckSum
            lb.Add(Subendcode);//End
            lb.Add(0);//CRC16预留位置
            lb.Add(0);
            byte[] crc16 = calcCRC(lb.ToArray());//CRC
            lb[lb.Count - 1] = crc16[1];
            lb[lb.Count - 2] = crc16[0];
            return lb.ToArray();
        }

        public byte[] GetRevdData(byte[] allcmd, ref ushort status)
        {
            status = (ushort)((allcmd[3] << 8) | (allcmd[4]));
            if (status != 0)
                return null;
            byte[] result = new byte[allcmd[1] - 12];
            for (int i = 17; i < result.Length + 17; i++)
            {
                result[i - 17] = allcmd[i];
            }
            return result;
        }

        #region command
        public class Tagtemperture_DATA
        {
            private int timeall;
            private int timeselwait;
            private int timereadwait;
            private TagFilter target;
            private Gen2.MemBank memBank;
            private int wordAddress;
            private int wordCount;
            private uint accessPassword;
            private ushort metaflag;//mulitiread need;
            private int taglen;
            private byte[] tagpc;
            private byte[] tagepc;
            private byte[] tagcrc;
            private byte[] temperdata;


            ///读周期计数， 表示该标签被读取的资生周期的计数
            private int pvtReadCount;
            ///收信信号质量，0~255表示该标签被读取时候接收到的信号的质量，质量越佳，数值越大
            private int pvtLqi;
            ///标签被读到的频点
            private int pvtFrequency;
            ///收到的相位角度值 = pvtPhase * 360 / 4096
            private int pvtPhase;
            ///标签被读取到的天线编号
            private int pvtAntenna;
            ///所有读到的EPC标签数据BANK
            private byte[] BankData;
            ///时间戳，自动上电开始计数的值，单位ms
            private int pvtTsmp;
            ///当前射频工作协议
            private int pvtPro;

            /// <summary>
            /// 读周期计数， 表示该标签被读取的资生周期的计数
            /// </summary>
            public int ReadCount { get { return pvtReadCount; } }
            /// <summary>
            /// 收信信号质量，0~255表示该标签被读取时候接收到的信号的质量，质量越佳，数值越大
            /// </summary>
            public int Lqi { get { return pvtLqi; } }
            /// <summary>
            /// 标签被读到的频点
            /// </summary>
            public int Frequency { get { return pvtFrequency; } }
            /// <summary>
            /// 收到的相位角度值 = pvtPhase * 360 / 4096
            /// </summary>
            public int Phase { get { return pvtPhase; } }
            /// <summary>
            /// 标签被读取到的天线编号
            /// </summary>
            public int Antenna { get { return pvtAntenna; } }
            /// <summary>
            /// 时间戳，自动上电开始计数的值，单位ms
            /// </summary>
            public int Timestamp { get { return pvtTsmp; } }
            /// <summary>
            /// 当前射频工作协议
            /// </summary>
            public int Protocol { get { return pvtPro; } }
            /// <summary>
            /// 数据
            /// </summary>
            public byte[] Data { get { return temperdata; } }
            /// <summary>
            /// 标签EPC
            /// </summary>
            public byte[] TagEpc { get { return tagepc; } }

            private byte[] Truncate(byte[] inBytes, int byteCount)
            {
                if (byteCount > inBytes.Length)
                {
                    throw new System.ArgumentOutOfRangeException("byteCount can't be greater than inBytes.Length");
                }
                if (byteCount == inBytes.Length)
                {
                    return inBytes;
                }
                else
                {
                    byte[] buf = new byte[byteCount];
                    System.Array.Copy(inBytes, buf, byteCount);
                    return buf;
                }
            }
            //接数据还原为标签
            public Tagtemperture_DATA(byte[] revddata, int wc, Reader.Module_Type module)
            {
                wordCount = wc;
                temperdata = new byte[wordCount * 2];
                int p = 0;
                byte ltv = revddata[p++];
                ushort lt = 0;
                if ((ltv & 0x10) != 0)
                {
                    lt = (ushort)(revddata[p++] << 8);
                    //读取标志字段低8位 (16bits)
                    lt |= (ushort)revddata[p++];
                    // RESPONSE PARAMETERS
                    //  set to 1 to denote that the ReadCount parameter is present at the end of the Response PDU
                    if ((lt & 0x01) != 0) pvtReadCount = revddata[p++];
                    //  set to 1 to denote that the Lqi parameter is present at the end of the Response PDU
                    if ((lt & 0x02) != 0) pvtLqi = (sbyte)revddata[p++];
                    //  set to 1 to denote that the RadioTagResponse contributed in a Multiread
                    if ((lt & 0x04) != 0)
                    {
                        pvtAntenna = (revddata[p++] & 0x0F);
                        if (pvtAntenna == 0)
                            pvtAntenna = 0x10;// 25- 32 Antenna
                    }
                    //  set to 1 to denote that the FrequencyKHz parameter is present at the end of the RadioTagResponse
                    if ((lt & 0x08) != 0)
                    {
                        pvtFrequency = revddata[p++] << 16;
                        pvtFrequency |= revddata[p++] << 8;
                        pvtFrequency |= (int)revddata[p++];
                    }
                    //  set to 1 to denote that the TimeStampMS parameter is present at the end of the Response PDU
                    if ((lt & 0x10) != 0)
                    {
                        pvtTsmp = revddata[p++] << 24;
                        pvtTsmp |= revddata[p++] << 16;
                        pvtTsmp |= revddata[p++] << 8;
                        pvtTsmp |= (int)revddata[p++];
                    }
                    //  set to 1 to denote that the Phase parameter is present at the end of the RadioTagResponse
                    if ((lt & 0x20) != 0)
                    {
                        if (module == Reader.Module_Type.MODOULE_SIM7100
                            || module == Reader.Module_Type.MODOULE_SIM7200
                            || module == Reader.Module_Type.MODOULE_SIM7300
                            || module == Reader.Module_Type.MODOULE_SIM7400
                            || module == Reader.Module_Type.MODOULE_SIM7500
                            || module == Reader.Module_Type.MODOULE_SIM7600
                            || module == Reader.Module_Type.MODOULE_SIM3100
                            || module == Reader.Module_Type.MODOULE_SIM3200
                            || module == Reader.Module_Type.MODOULE_SIM3300
                            || module == Reader.Module_Type.MODOULE_SIM3400
                            || module == Reader.Module_Type.MODOULE_SIM3500
                            || module == Reader.Module_Type.MODOULE_SIM3600
                            || module == Reader.Module_Type.MODOULE_SIM5100
                            || module == Reader.Module_Type.MODOULE_SIM5200
                            || module == Reader.Module_Type.MODOULE_SIM5300
                            || module == Reader.Module_Type.MODOULE_SIM5400
                            || module == Reader.Module_Type.MODOULE_SIM5500
                            || module == Reader.Module_Type.MODOULE_SIM5600)
                        {
                            pvtPhase = ((revddata[p] & 0x0F) << 8) | revddata[p + 1];
                        }
                        else
                        {
                            pvtPhase = (int)(revddata[p + 1]);
                        }

                        p += 2;
                    }

                    //  set to 1 to denote that the Protocol parameter is present at the end of the RadioTagResponse
                    if ((lt & 0x40) != 0) pvtPro = revddata[p++];
                    //  set to 1 to denote that Data parameter is present at the end of the RadioTagResponse
                    if ((lt & 0x80) != 0)
                    {
                        Int32 bankLen = ((int)revddata[p] << 8 | (int)revddata[p + 1]) / 8;
                        p += 2;
                        if (0 != bankLen)
                        {
                            BankData = new byte[bankLen];
                            System.Array.Copy(revddata, p, BankData, 0, bankLen);
                        }
                        p += bankLen;
                    }
                }

                int tmpr = p;
                p = tmpr;
                for (; p < temperdata.Length + tmpr; p++)
                {
                    temperdata[p - tmpr] = revddata[p];
                }
                taglen = revddata[p++];
                tagpc = new byte[2];
                tagpc[0] = revddata[p++];
                tagpc[1] = revddata[p++];
                tagepc = new byte[taglen - 4];
                for (int i = p; i < tagepc.Length + p; i++)
                    tagepc[i - p] = revddata[i];
                p += tagepc.Length;
                tagcrc = new byte[2];
                tagcrc[0] = revddata[p++];
                tagcrc[1] = revddata[p++];
            }
            //发送数据上报
            public Tagtemperture_DATA(int timeall, int timeselwait, int timereadwait, TagFilter target, MemBank memBank, int wordAddress, int wordCount, uint accessPassword, ushort metaflag)
            {
                this.timeall = timeall;
                this.timeselwait = timeselwait;
                this.timereadwait = timereadwait;
                this.target = target;
                this.memBank = memBank;
                this.wordAddress = wordAddress;
                this.wordCount = wordCount;
                this.accessPassword = accessPassword;
                this.metaflag = metaflag;
            }
            public byte[] ToByteData()
            {
                byte flags = 0x00;
                if (metaflag != 0)
                    flags = 0x10;
                byte[] taget = null;
                if (target != null)
                {
                    switch ((MemBank)target.FilterBank)
                    {
                        case MemBank.TID:
                            flags |= 0x02;
                            break;
                        case MemBank.USER:
                            flags |= 0x03;
                            break;
                        case MemBank.EPC:
                            flags |= 0x04;
                            break;
                        default:
                            throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
                    }
                    if (target.IsInvert)
                    {
                        flags |= 0x08;
                    }
                    if (target.FilterLength > 0xff)
                    {
                        flags |= 0x20;
                    }
                    List<byte> selbytes = new List<byte>();
                    //add Eposts 
                    selbytes.AddRange(ByteConv.EncodeU32((UInt32)target.FilterAddress));
                    if (target.FilterLength > 0xff)
                    {
                        selbytes.Add((byte)((target.FilterLength & 0xff00) >> 8));
                        selbytes.Add((byte)(target.FilterLength & 0xff));
                    }
                    else
                        selbytes.Add((byte)target.FilterLength);
                    if (0 < target.FilterLength)
                    {
                        selbytes.AddRange(Truncate(target.FilterData, ByteConv.BytesPerBits(target.FilterLength)));
                    }
                    taget = selbytes.ToArray();
                }
                List<byte> llg = new List<byte>();

                llg.AddRange(ByteConv.EncodeU16((ushort)timeall));//TimeOut + 2
                llg.AddRange(ByteConv.EncodeU16((ushort)timeselwait));//TimeSelWait + 2
                llg.AddRange(ByteConv.EncodeU16((ushort)timereadwait));//TimeReadWait+ 2

                if (target != null)
                    llg.Add(flags);//Flags + 1
                else
                {
                    if (this.accessPassword == 0)
                    {
                        llg.Add((byte)(flags | 0x00));
                    }
                    else
                        llg.Add((byte)(flags | 0x05));
                }

                if (metaflag != 0)
                    llg.AddRange(ByteConv.EncodeU16(metaflag));
                //add allPost 
                llg.Add((byte)memBank);// + 1 bit 
                llg.AddRange(ByteConv.EncodeU32((UInt32)wordAddress));// + 4bits
                llg.Add((byte)wordCount);// + 1bit
                if (target != null)
                {
                    llg.AddRange(ByteConv.EncodeU32(accessPassword));//+ 4bits
                    llg.AddRange(taget);//~27 optionBit
                }
                else
                {
                    if (accessPassword != 0)
                        llg.AddRange(ByteConv.EncodeU32(accessPassword));//+ 4bits
                }

                return llg.ToArray();
            }
        }
        public class TagLED_DATA
        {
            private int timeout;
            private bool iscltime;
            private bool m_IsMultiSelectors;
            private TagFilter target;
            private uint accessPassword;
            private ushort metaflag;
            private byte[] tagpc;
            private byte[] tagepc;
            private byte[] tagcrc;
            ///读周期计数， 表示该标签被读取的资生周期的计数
            private int pvtReadCount;
            ///收信信号质量，0~255表示该标签被读取时候接收到的信号的质量，质量越佳，数值越大
            private int pvtLqi;
            ///标签被读到的频点
            private int pvtFrequency;
            ///收到的相位角度值 = pvtPhase * 360 / 4096
            private int pvtPhase;
            ///标签被读取到的天线编号
            private int pvtAntenna;
            ///所有读到的EPC标签数据BANK
            private byte[] BankData;
            ///时间戳，自动上电开始计数的值，单位ms
            private int pvtTsmp;
            ///当前射频工作协议
            private int pvtPro;

            /// <summary>
            /// 读周期计数， 表示该标签被读取的资生周期的计数
            /// </summary>
            public int ReadCount { get { return pvtReadCount; } }
            /// <summary>
            /// 收信信号质量，0~255表示该标签被读取时候接收到的信号的质量，质量越佳，数值越大
            /// </summary>
            public int Lqi { get { return pvtLqi; } }
            /// <summary>
            /// 标签被读到的频点
            /// </summary>
            public int Frequency { get { return pvtFrequency; } }
            /// <summary>
            /// 收到的相位角度值 = pvtPhase * 360 / 4096
            /// </summary>
            public int Phase { get { return pvtPhase; } }
            /// <summary>
            /// 标签被读取到的天线编号
            /// </summary>
            public int Antenna { get { return pvtAntenna; } }
            /// <summary>
            /// 时间戳，自动上电开始计数的值，单位ms
            /// </summary>
            public int Timestamp { get { return pvtTsmp; } }
            /// <summary>
            /// 当前射频工作协议
            /// </summary>
            public int Protocol { get { return pvtPro; } }
            /// <summary>
            /// 数据
            /// </summary>
            public byte[] Data { get { return BankData; } }
            /// <summary>
            /// 标签EPC
            /// </summary>
            public byte[] TagEpc { get { return tagepc; } }

            private byte[] Truncate(byte[] inBytes, int byteCount)
            {
                if (byteCount > inBytes.Length)
                {
                    throw new System.ArgumentOutOfRangeException("byteCount can't be greater than inBytes.Length");
                }
                if (byteCount == inBytes.Length)
                {
                    return inBytes;
                }
                else
                {
                    byte[] buf = new byte[byteCount];
                    System.Array.Copy(inBytes, buf, byteCount);
                    return buf;
                }
            }
            //接数据还原为标签
            public TagLED_DATA(byte[] revddata, Reader.Module_Type module)
            {
                if (revddata != null && revddata.Length != 0)
                {
                    int p = 0;
                    byte ltv = revddata[p++];
                    ushort lt = 0;
                    if ((ltv & 0x10) != 0)
                    {
                        lt = (ushort)(revddata[p++] << 8);
                        //读取标志字段低8位 (16bits)
                        lt |= (ushort)revddata[p++];
                        // RESPONSE PARAMETERS
                        //  set to 1 to denote that the ReadCount parameter is present at the end of the Response PDU
                        if ((lt & 0x01) != 0) pvtReadCount = revddata[p++];
                        //  set to 1 to denote that the Lqi parameter is present at the end of the Response PDU
                        if ((lt & 0x02) != 0) pvtLqi = (sbyte)revddata[p++];
                        //  set to 1 to denote that the RadioTagResponse contributed in a Multiread
                        if ((lt & 0x04) != 0)
                        {
                            pvtAntenna = (revddata[p++] & 0x0F);
                            if (pvtAntenna == 0)
                                pvtAntenna = 0x10;// 25- 32 Antenna
                        }
                        //  set to 1 to denote that the FrequencyKHz parameter is present at the end of the RadioTagResponse
                        if ((lt & 0x08) != 0)
                        {
                            pvtFrequency = revddata[p++] << 16;
                            pvtFrequency |= revddata[p++] << 8;
                            pvtFrequency |= (int)revddata[p++];
                        }
                        //  set to 1 to denote that the TimeStampMS parameter is present at the end of the Response PDU
                        if ((lt & 0x10) != 0)
                        {
                            pvtTsmp = revddata[p++] << 24;
                            pvtTsmp |= revddata[p++] << 16;
                            pvtTsmp |= revddata[p++] << 8;
                            pvtTsmp |= (int)revddata[p++];
                        }
                        //  set to 1 to denote that the Phase parameter is present at the end of the RadioTagResponse
                        if ((lt & 0x20) != 0)
                        {
                            if (module == Reader.Module_Type.MODOULE_SIM7100
                                || module == Reader.Module_Type.MODOULE_SIM7200
                                || module == Reader.Module_Type.MODOULE_SIM7300
                                || module == Reader.Module_Type.MODOULE_SIM7400
                                || module == Reader.Module_Type.MODOULE_SIM7500
                                || module == Reader.Module_Type.MODOULE_SIM7600
                                || module == Reader.Module_Type.MODOULE_SIM3100
                                || module == Reader.Module_Type.MODOULE_SIM3200
                                || module == Reader.Module_Type.MODOULE_SIM3300
                                || module == Reader.Module_Type.MODOULE_SIM3400
                                || module == Reader.Module_Type.MODOULE_SIM3500
                                || module == Reader.Module_Type.MODOULE_SIM3600
                                || module == Reader.Module_Type.MODOULE_SIM5100
                                || module == Reader.Module_Type.MODOULE_SIM5200
                                || module == Reader.Module_Type.MODOULE_SIM5300
                                || module == Reader.Module_Type.MODOULE_SIM5400
                                || module == Reader.Module_Type.MODOULE_SIM5500
                                || module == Reader.Module_Type.MODOULE_SIM5600)
                            {
                                pvtPhase = ((revddata[p] & 0x0F) << 8) | revddata[p + 1];
                            }
                            else
                                pvtPhase = (int)(revddata[p + 1]);

                            p += 2;
                        }

                        //  set to 1 to denote that the Protocol parameter is present at the end of the RadioTagResponse
                        if ((lt & 0x40) != 0) pvtPro = revddata[p++];
                        //  set to 1 to denote that Data parameter is present at the end of the RadioTagResponse
                        if ((lt & 0x80) != 0)
                        {
                            Int32 bankLen = ((int)revddata[p] << 8 | (int)revddata[p + 1]) / 8;
                            p += 2;
                            if (0 != bankLen)
                            {
                                BankData = new byte[bankLen];
                                System.Array.Copy(revddata, p, BankData, 0, bankLen);
                            }
                            p += bankLen;
                        }
                    }

                    tagpc = new byte[2];
                    //从属性读取PC数据
                    tagpc[0] = revddata[p++];
                    tagpc[1] = revddata[p++];
                    //从属性读取EPC数据，在读取GPC数据前必须先把Pc的数据进行保存(反正数据被移动)
                    tagepc = new byte[revddata.Length - p - 2];
                    for (int i = p; i < tagepc.Length + p; i++)
                        tagepc[i - p] = revddata[i];
                    //从属性读取CRC数据
                    tagcrc = new byte[2];
                    p += tagepc.Length;
                    tagcrc[0] = revddata[p++];
                    tagcrc[1] = revddata[p++];
                }
            }
            //发送数据上报
            public TagLED_DATA(int timeout, TagFilter target, uint accessPassword, ushort metaflag, bool ismulselect)
            {
                this.timeout = timeout;
                this.target = target;
                this.accessPassword = accessPassword;
                this.iscltime = ((metaflag & 0x8000) != 0) ? true : false;
                this.metaflag = (ushort)(metaflag & 0x7FFF);
                this.m_IsMultiSelectors = ismulselect;
            }
            public byte[] ToByteData()
            {
                byte flags = 0x00;
                if (metaflag != 0)
                    flags = 0x10;
                if (iscltime)
                    flags |= 0x80;
                byte[] taget = null;
                if (target != null)
                {
                    switch ((MemBank)target.FilterBank)
                    {
                        case MemBank.TID:
                            flags |= 0x02;
                            break;
                        case MemBank.USER:
                            flags |= 0x03;
                            break;
                        case MemBank.EPC:
                            flags |= 0x04;
                            break;
                        default:
                            throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
                    }
                    if (target.IsInvert)
                    {
                        flags |= 0x08;
                    }
                    if (target.FilterLength > 0xff)
                    {
                        flags |= 0x20;
                    }
                    List<byte> selbytes = new List<byte>();
                    //add Eposts 
                    selbytes.AddRange(ByteConv.EncodeU32((UInt32)target.FilterAddress));
                    if (target.FilterLength > 0xff)
                    {
                        selbytes.Add((byte)((target.FilterLength & 0xff00) >> 8));
                        selbytes.Add((byte)(target.FilterLength & 0xff));
                    }
                    else
                        selbytes.Add((byte)target.FilterLength);
                    if (0 < target.FilterLength)
                    {
                        selbytes.AddRange(Truncate(target.FilterData, ByteConv.BytesPerBits(target.FilterLength)));
                    }
                    taget = selbytes.ToArray();
                }
                List<byte> llg = new List<byte>();
                if (m_IsMultiSelectors) timeout |= 0xFF;
                llg.AddRange(ByteConv.EncodeU16((ushort)this.timeout));//TimeOut + 2
                if (m_IsMultiSelectors) flags |= 0x07;
                if (target != null)
                    llg.Add(flags);//Flags + 1
                else
                {
                    llg.Add((byte)(flags | 0x00));//Flags
                }

                if (metaflag != 0)
                    llg.AddRange(ByteConv.EncodeU16(metaflag));
                if (target != null)
                {
                    llg.AddRange(taget);//~27 optionBit SELECTOR
                }

                return llg.ToArray();
            }
        }

        /// <summary>
        /// OEM处理文件(BLANCE PA EIRP  SPECTRUM)
        /// </summary>
        public class OEM_DATA
        {
            public struct Adpair
            {
                public UInt16 addr;
                public int val;
            }

            private List<Adpair> La;
            private List<UInt16> Lad;
            public Adpair[] GetAddr()
            {
                if (La != null)
                    return La.ToArray();
                else
                    return new Adpair[0];;

            }
            public OEM_DATA(UInt16 addr, int datav)
            {
                La = new List<Adpair>();
                Adpair pa;
                pa.addr = addr;
                pa.val = datav;
                La.Add(pa);
            }
            public OEM_DATA(UInt16 addr)
            {
                Lad = new List<UInt16>();
                Lad.Add(addr);
            }
            //接收数据
            public OEM_DATA(byte[] data)
            {
                int restnum = data.Length / 6;
                La = new List<Adpair>();
                int temploation = 0;
                for (int i = 0; i < restnum; i++)
                {
                    byte[] datall = new byte[2];
                    byte[] datapp = new byte[4];
                    Array.Copy(data, temploation, datall, 0, 2);
                    temploation += 2;
                    Array.Reverse(datall);
                    Array.Copy(data, temploation, datapp, 0, 4);
                    temploation += 4;
                    Array.Reverse(datapp);
                    Adpair pa;
                    pa.addr = BitConverter.ToUInt16(datall, 0);
                    pa.val = BitConverter.ToInt32(datapp, 0);
                    La.Add(pa);
                }
            }

            public void AddTo(UInt16 addr, int datav)
            {
                if (La != null)
                {
                    Adpair pa;
                    pa.addr = addr;
                    pa.val = datav;
                    La.Add(pa);
                }
                else if (Lad != null)
                {
                    Lad.Add(addr);
                }
            }

            public byte[] ToByteData()
            {
                List<byte> lb = new List<byte>();
                if (La != null)
                {
                    for (int i = 0; i < La.Count; i++)
                    {
                        lb.AddRange(ByteConv.EncodeU16(La[i].addr));
                        lb.AddRange(ByteConv.EncodeU32((UInt32)La[i].val));
                    }
                }
                if (Lad != null)
                {
                    for (int i = 0; i < Lad.Count; i++)
                    {
                        lb.AddRange(ByteConv.EncodeU16(Lad[i]));
                    }
                }
                return lb.ToArray();
            }
        }

        /// <summary>
        /// MAC处理文件(--coarse-----)
        /// </summary>
        public class MAC_DATA : OEM_DATA
        {
            public MAC_DATA(UInt16 addr, int datav) : base(addr, datav)
            {

            }
            public MAC_DATA(UInt16 addr) : base(addr)
            {

            }
            //接收数据
            public MAC_DATA(byte[] data) : base(data)
            {

            }
        }

        /// <summary>
        /// 设置频点处理
        /// </summary>
        public class TestFre_DATA
        {
            private int reserved;
            private int freq;
            public TestFre_DATA(int res, int fre)
            {
                reserved = res;
                freq = fre;
            }
            public byte[] ToByteData()
            {
                List<byte> lb = new List<byte>();
                lb.AddRange(ByteConv.EncodeU32((UInt32)reserved));
                lb.AddRange(ByteConv.EncodeU32((UInt32)freq));
                return lb.ToArray();
            }
        }

        /// <summary>
        /// 回波损耗的处理
        /// </summary>
        public class VSWRReturnloss_DATA
        {
            private List<int> lifre;
            private List<int> ants;
            private ThingMagic.Reader.Region regb;
            private List<byte> lires;
            private List<sbyte> llbt;
            private int power;

            #region 获取数值
            public List<int> LiFre
            {
                get { return lifre; }
            }
            public List<byte> Lires
            {
                get { return lires; }
            }
            public List<sbyte> Llbt
            {
                get { return llbt; }
            }
            public List<int> Ants
            {
                get { return ants; }
            }
            public ThingMagic.Reader.Region Regb
            {
                get
                {
                    return regb;
                }
            }
            public int Power
            {
                get
                {
                    return power;
                }
            }

            #endregion
            //发送数据
            public VSWRReturnloss_DATA(int pow, int[] lifreary, int[] antsary, ThingMagic.Reader.Region reg)
            {
                lifre = new List<int>();
                ants = new List<int>();
                llbt = new List<sbyte>();
                lifre.AddRange(lifreary);
                ants.AddRange(antsary);
                power = pow;
                regb = reg;
            }
            //接收数据还原为回波结果
            public VSWRReturnloss_DATA(byte[] bytedata)
            {
                lifre = new List<int>();
                ants = new List<int>();
                lires = new List<byte>();
                llbt = new List<sbyte>();
                power = ((bytedata[0] << 8) | (bytedata[1]));
                regb = (ThingMagic.Reader.Region)(bytedata[3]);
                for (int i = 5; i < bytedata.Length; i += 4)
                {
                    lifre.Add((bytedata[i] << 16) | (bytedata[i + 1] << 8) | bytedata[i + 2]);
                    lires.Add(bytedata[i + 3]);
                    llbt.Add((sbyte)bytedata[i + 3]);
                }
            }
            //发送数据
            public byte[] ToByteData()
            {
                List<byte> lb = new List<byte>();
                lb.Add((byte)((power & 0xff00) >> 8));
                lb.Add((byte)(power & 0xff));
                lb.Add((byte)ants[0]);
                lb.Add((byte)(regb));
                if (lifre.Count > 0)
                {
                    lb.Add((byte)lifre.Count);
                    for (int i = 0; i < lifre.Count; i++)
                    {
                        lb.Add((byte)((lifre[i] & 0xff0000) >> 16));
                        lb.Add((byte)((lifre[i] & 0x00ff00) >> 8));
                        lb.Add((byte)(lifre[i] & 0x0000ff));
                    }
                }
                else
                {
                    lb.Add((byte)0);
                }
                return lb.ToArray();
            }
        }

        /// <summary>
        /// 增益校正的处理
        /// </summary>
        public class Pabiascal_DATA
        {
            private int paa2;
            private int paa1;
            private int paa0;
            public Pabiascal_DATA(int a2, int a1, int a0)
            {
                paa2 = a2;
                paa1 = a1;
                paa0 = a0;
            }
            public byte[] ToByteData()
            {
                List<byte> lb = new List<byte>();
                lb.AddRange(ByteConv.EncodeU32((UInt32)paa2));
                lb.AddRange(ByteConv.EncodeU32((UInt32)paa1));
                lb.AddRange(ByteConv.EncodeU32((UInt32)paa0));
                return lb.ToArray();
            }
        }

        public class GrossGains_DATA
        {
            private List<int> Lad;
            public List<int> LAD
            {
                get { return Lad; }
            }
            public GrossGains_DATA(int addr)
            {
                Lad = new List<int>();
                Lad.Add(addr);
            }
            //接收数据
            public GrossGains_DATA(byte[] data)
            {
                Lad = new List<int>();
                int temploation = 0;
                while (temploation < data.Length)
                {
                    int result = (int)ByteConv.ToU32(data, ++temploation);
                    Lad.Add(result);
                    temploation += 4;
                }
            }

            public void AddTo(int datav)
            {
                if (Lad != null)
                {
                    Lad.Add(datav);
                }
            }

            public byte[] ToByteData()
            {
                List<byte> lb = new List<byte>();
                if (Lad != null)
                {
                    for (int i = 0; i < Lad.Count; i++)
                    {
                        lb.Add((byte)(i));
                        lb.AddRange(ByteConv.EncodeU32((UInt32)Lad[i]));
                    }
                }
                return lb.ToArray();
            }
        }

        /// <summary>
        /// OEM模块测试
        /// </summary>
        public class ENGTest_DATA
        {
            public enum SubCmd
            {
                ReadAD = 0x0B,
                SetTestAntPow = 0x0C,
                SendControl = 0x16,
                En_low_power_gpio = 170,
            }
            private byte subcmd;
            private int arg0;
            private int arg1;
            public ENGTest_DATA(byte scmd, int a0, int a1)
            {
                subcmd = scmd;
                arg0 = a0;
                arg1 = a1;
            }
            public byte[] ToByteData()
            {
                List<byte> lb = new List<byte>();
                lb.Add(subcmd);
                lb.AddRange(ByteConv.EncodeU32((UInt32)arg0));
                lb.AddRange(ByteConv.EncodeU32((UInt32)arg1));
                return lb.ToArray();
            }
        }

        public class FilterS2inA_DATA
        {
            private UInt16 antbit;
            private UInt32 fre_v;
            private UInt16 power_v;
            public FilterS2inA_DATA(int[] ants, uint fre, int power)
            {
                antbit = 0;
                for (int i = 0; i < ants.Length; i++)
                {
                    antbit |= (ushort)(1 << (ants[i] - 1));
                }
                fre_v = fre;
                power_v = (UInt16)power;
            }
            public byte[] ToByteData()
            {
                List<byte> lb = new List<byte>();
                lb.AddRange(ByteConv.EncodeU16(antbit));
                lb.AddRange(ByteConv.EncodeU32(fre_v));
                lb.AddRange(ByteConv.EncodeU16(power_v));
                return lb.ToArray();
            }
        }

        /// <summary>
        /// 进行OEM或MAC数据的发送
        /// </summary>
        public class UploadDatas
        {
            private byte[] updata;
            private int p;
            private int pack;
            private int sign;
            public UploadDatas(byte[] data, int spit)
            {
                updata = data;
                pack = spit;
                p = 0;
                sign = 0;
            }
            public void Reset()
            {
                p = 0;
                sign = 0;
            }
            public int Pos
            {
                get
                {
                    return p;
                }
            }
            public bool isSend
            {
                get
                {
                    if (sign != 0xFF)
                        return true;
                    else
                        return false;
                }
            }
            public byte[] ToByteData()
            {
                List<byte> lb = new List<byte>();
                if (updata.Length - p >= pack)
                {
                    if (p > 0)
                        lb.Add(0x01);
                    else
                        lb.Add(0x00);
                    byte[] data = new byte[pack];
                    Array.Copy(updata, p, data, 0, pack);
                    p += pack;

                    lb.AddRange(data);
                }
                else if (updata.Length - p < pack && updata.Length != p )
                {
                    lb.Add(0x01);
                    sign = 0x01;
                    byte[] data = new byte[updata.Length - p];
                    Array.Copy(updata, p, data, 0, updata.Length - p);
                    p = updata.Length;
                    lb.AddRange(data);
          
                }
                else
                {
                    lb.Add(0xFF);
                    sign = 0xFF;
                }
                return lb.ToArray();
            }
        }
        #endregion
    }
}
