/*
 * Stand-in for the reader-module library: SerialReader, the reader that talks to the
 * module over a ModuleLibrary.ByteStream (_serialPort) in FF-len-opcode-data-CRC frames. The
 * stream and every command that ModuleLibrary.m5eCommands already offers go through an
 * ARM7m5eCommands instance (Init picks the stream by address exactly as it does for
 * ARM7M5eReader: "com..." serial, "usb..." HID, else TCP). Commands m5eCommands lacks are built
 * here and sent through m5eCommands.EncryptData, which frames an opcode-first payload, checks the
 * reply (CRC, opcode, status word) and returns the reply data:
 *   6B pp 10 / 9B pp 10 blf(2)              BLF (kHz) of protocol pp (05 Gen2, 03 ISO18000-6B)
 *   6B 05 11 / 9B 05 11 tari(1)             Gen2 Tari (0 25us, 1 12.5us, 2 6.25us)
 *   9A 01 0A 00|01                          reader configuration key 0x0A: transmit power save
 *   9E 01 key...                            protocol license key (the bytes of LicenseMaxPower)
 *   97 code                                 region codes m5eCommands.setRegion has no case for (KR2, UNSPEC)
 *   24 tm(2) 01 addr(4) bank pwd(4) bits uid data     ISO18000-6B byte write: m5eCommands.writeTagData's
 *                                                     layout with the UID select, odd lengths allowed
 *   25 tm(2) opt pwd(4) mask(2) action(2) [mask]      Gen2 lock: m5eCommands.LockTag's layout from the
 *                                                     raw mask/action bits
 *   25 tm(2) 01 addr bits uid                         ISO18000-6B byte lock
 *   2D tm(2) 05 40 00 01 args                         Alien Higgs3 LoadImage, in the layout of the
 *                                                     Alien chip commands of m5eCommands
 * NXP EAS commands go to m5eCommands' NXP (G2X) forms whatever the chip type, and the EAS alarm,
 * which every EAS tag answers unselected, without the filter, as M5eReader sends them.
 * Module errors (ModuleLibrary.ModuleException) come out as M5eStatusException(code), a reset
 * request as ReaderModuleDown, link errors as ReaderCommException.
 * 替代读写器模块库：串口(模块帧)读写器。
 */
using System;
using System.Collections.Generic;
using ModuleLibrary;

namespace ThingMagic
{
    public class SerialReader : Reader
    {
        /// <summary>
        /// 模块功耗模式,值即模块的模式字节
        /// </summary>
        public enum PowerMode
        {
            FULL = 0,
            MINSAVE = 1,
            MEDSAVE = 2,
            MAXSAVE = 3,
            SLEEP = 4,
            INVALID = 255
        }

        /// <summary>
        /// 盘存指令(0x22)的搜索标志
        /// </summary>
        [Flags]
        public enum AntennaSelection
        {
            CONFIGURED_LIST = 0x0003,               // 轮询 0x91 02 设置的天线列表
            LARGE_TAG_POPULATION_SUPPORT = 0x0010   // 应答中的标签数为 4 字节
        }

        [Flags]
        public enum ReaderStatisticsFlag
        {
            RF_ON_TIME = 1,
            NOISE_FLOOR = 2,
            NOISE_FLOOR_TX_ON = 8
        }

        /// <summary>
        /// 标签元数据(0x29 取标签时总是请求全部)
        /// </summary>
        [Flags]
        public enum TagMetadataFlag
        {
            ALL = 0x00BF
        }

        public class ReaderStatistics
        {
            public int numPorts;
            public UInt32[] rfOnTime;
            public byte[] noiseFloor;
            public byte[] noiseFloorTxOn;
        }

        public class QTPayload
        {
            public bool QTSR;   // 近场
            public bool QTMEM;  // 公共存储区
        }

        private const byte PROTO_GEN2 = (byte)ModuleLibrary.TagProtocol.GEN2;
        private const byte PROTO_ISO = (byte)ModuleLibrary.TagProtocol.ISO18000_6B;
        private const byte PARAM_BLF = 0x10;
        private const byte PARAM_TARI = 0x11;
        private const byte CONF_POWERSAVE = 0x0A;
        private const byte OP_LICENSE_KEY = 0x9E;
        private const byte CHIP_ALIEN = 0x05;

        private ARM7m5eCommands cmds = new ARM7m5eCommands();
        internal ByteStream _serialPort;
        private string path_;

        private int commandTimeout = 1000;
        private Gen2.Password accessPassword = new Gen2.Password(0);
        private Gen2.WriteMode writeMode = Gen2.WriteMode.WORD_ONLY;
        private int tagopAntenna = 1;
        private TagProtocol tagopProtocol = TagProtocol.GEN2;
        private ReadPlan readPlan = new SimpleReadPlan(new int[0], TagProtocol.GEN2, null, null, 1000);
        private int baudRate = 115200;
        private LanmeBex.PotlPowerConf potlPowerConf = null;
        private TagProtocol curProtocol = TagProtocol.NONE;    // 最近设置到模块的协议
        private string curAnts = null;                          // 最近设置到模块的天线

        internal SerialReader(string path)
        {
            path_ = path.ToLower();
            cmds.m5eunitype.module = LanmeBex.Reader.Module_Type.MODOULE_M6E;
            cmds.m5eunitype.board = LanmeBex.Reader.MaindBoard_Type.MAINBOARD_ARM7;
            cmds.Init(path_, LanmeBex.ReaderType.M6_A7_FOURANTS);
            _serialPort = cmds.m5e;
        }

        /// <summary>
        /// 收发帧的调试输出
        /// </summary>
        internal LanmeBex.Reader.SerialCommOutput serialcommprinter
        {
            get { return cmds.serialcommprinter; }
            set { cmds.serialcommprinter = value; }
        }

        /// <summary>
        /// 快速读模式标志(仅保存,M6eReader 读写它)
        /// </summary>
        public bool IsFastReadMode { get; set; }

        #region 异常转换与自组帧
        private static ReaderException Map(Exception e)
        {
            ModuleException me = e as ModuleException;
            if (me == null)
                return new ReaderCommException(e.Message);
            if (me.errcode == Reader_ErrCode.need_reset_module_err)
                return new ReaderModuleDown(me.ToString());
            if (me.errcode == Reader_ErrCode.err_IO_com)
                return new ReaderCommException(me.ToString());
            return new M5eStatusException((UInt16)me.errcode);
        }

        private T Run<T>(Func<T> f)
        {
            try
            {
                return f();
            }
            catch (ModuleException e) { throw Map(e); }
            catch (System.IO.IOException e) { throw Map(e); }
            catch (TimeoutException e) { throw Map(e); }
            catch (System.Net.Sockets.SocketException e) { throw Map(e); }
        }

        private void Run(Action a)
        {
            Run<int>(() => { a(); return 0; });
        }

        /// <summary>
        /// 发送 m5eCommands 没有的指令(data 以操作码开头),多等 wait 毫秒,返回应答数据区
        /// </summary>
        private byte[] Send(byte[] data, int wait)
        {
            int old = cmds.TransportTimeout;
            cmds.TransportTimeout = old + wait;
            try
            {
                return cmds.EncryptData(data);
            }
            finally
            {
                cmds.TransportTimeout = old;
            }
        }

        private static byte[] Concat(params byte[][] parts)
        {
            List<byte> all = new List<byte>();
            foreach (byte[] p in parts)
                all.AddRange(p);
            return all.ToArray();
        }
        #endregion

        #region 过滤器/协议/天线
        private static LanmeBex.TagFilter ToFilter(TagFilter f)
        {
            if (f == null)
                return null;
            Gen2.Select s = f as Gen2.Select;
            if (s == null)
                throw new FeatureNotSupportedException("filter is not a Gen2 select");
            return new LanmeBex.Gen2.Gen2TagFilter(s.BitLength, s.Mask, (LanmeBex.Gen2.MemBank)s.Bank, (int)s.BitPointer, s.Invert);
        }

        private static byte[] Uid(TagFilter f)
        {
            Iso180006b.TagData t = f as Iso180006b.TagData;
            if (t == null)
                throw new FeatureNotSupportedException("ISO18000-6B operation needs the tag UID as filter");
            return t._epc;
        }

        private void SetProtocol(TagProtocol p)
        {
            if (p == curProtocol)
                return;
            ModuleLibrary.TagProtocol wire;
            switch (p)
            {
                case TagProtocol.GEN2: wire = ModuleLibrary.TagProtocol.GEN2; break;
                case TagProtocol.ISO180006B: wire = ModuleLibrary.TagProtocol.ISO18000_6B; break;
                case TagProtocol.ISO180006B_UCODE: wire = ModuleLibrary.TagProtocol.UCODE; break;
                default: throw new FeatureNotSupportedException("protocol " + p);
            }
            cmds.setProtocol(wire);
            curProtocol = p;
            ApplyPotlPower();
        }

        /// <summary>
        /// 按当前协议的系数缩放 PotlPowerConf 的各天线默认功率
        /// </summary>
        private void ApplyPotlPower()
        {
            if (potlPowerConf == null || potlPowerConf.DefPwrs == null || curProtocol == TagProtocol.NONE)
                return;
            float k = curProtocol == TagProtocol.GEN2 ? potlPowerConf.pwrgen2 : potlPowerConf.pwr180006b;
            LanmeBex.AntPower[] pw = new LanmeBex.AntPower[potlPowerConf.DefPwrs.Length];
            for (int i = 0; i < pw.Length; i++)
            {
                LanmeBex.AntPower d = potlPowerConf.DefPwrs[i];
                pw[i] = new LanmeBex.AntPower(d.AntId, (UInt16)(d.ReadPower * k), (UInt16)(d.WritePower * k));
            }
            cmds.setAntennaPort(pw);
        }

        private void SetTagopAntenna()
        {
            string key = "T" + tagopAntenna;
            if (key == curAnts)
                return;
            cmds.setAntennaPort(tagopAntenna, tagopAntenna);
            curAnts = key;
        }

        /// <summary>
        /// 把读计划的协议和天线设置到模块,天线为空时用检测到的天线
        /// </summary>
        public AntennaSelection PrepForSearch(SimpleReadPlan plan)
        {
            return Run(() =>
            {
                SetProtocol(plan.Protocol);
                int[] ants = plan.Antennas.Length != 0 ? plan.Antennas : cmds.GetConnectedLogAnts();
                string key = "L" + string.Join(",", ants);
                if (key != curAnts)
                {
                    byte[] pairs = new byte[ants.Length * 2];
                    for (int i = 0; i < ants.Length; i++)
                        pairs[2 * i] = pairs[2 * i + 1] = (byte)ants[i];
                    cmds.setAntennaPort(pairs);
                    curAnts = key;
                }
                return AntennaSelection.CONFIGURED_LIST;
            });
        }

        /// <summary>
        /// 把标签操作的协议和天线设置到模块
        /// </summary>
        public void PrepForTagop()
        {
            Run(() =>
            {
                SetProtocol(tagopProtocol);
                SetTagopAntenna();
            });
        }
        #endregion

        #region 连接
        public override void Connect()
        {
            Run(() => cmds.Open(path_));
        }

        public override void Dispose()
        {
            Run(() => cmds.Close());
        }
        #endregion

        #region 参数
        public override object ParamGet(string key)
        {
            return Run(() => Get(key));
        }

        public override void ParamSet(string key, object value)
        {
            Run(() => Set(key, value));
        }

        private object Get(string key)
        {
            switch (key)
            {
                case "/reader/gen2/accessPassword": return accessPassword;
                case "/reader/commandTimeout": return commandTimeout;
                case "/reader/transportTimeout": return cmds.TransportTimeout;
                case "/reader/antenna/connectedPortList": return cmds.GetConnectedLogAnts();
                case "/reader/antenna/checkPort": return cmds.getReaderConfiguration(0x04) != 0;
                case "/reader/gen2/session": return (LanmeBex.Gen2.Session)cmds.getGen2Session();
                case "/reader/gen2/target": return cmds.getGen2Target();
                case "/reader/gen2/q":
                    int q = cmds.getGen2QValue();
                    if (q == -1)
                        return new Gen2.DynamicQ();
                    return new Gen2.StaticQ((byte)q);
                case "/reader/gen2/tagEncoding": return (Gen2.TagEncoding)cmds.getGen2Mvalue();
                case "/reader/gen2/BLF": return (int)LanmeBex.ByteConv.ToU16(Send(new byte[] { 0x6B, PROTO_GEN2, PARAM_BLF }, 0), 2);
                case "/reader/gen2/tari": return (Gen2.Tari)Send(new byte[] { 0x6B, PROTO_GEN2, PARAM_TARI }, 0)[2];
                case "/reader/gen2/writeMode": return (LanmeBex.Gen2.WriteMode)(int)writeMode;
                case "/reader/iso180006b/BLF": return (int)LanmeBex.ByteConv.ToU16(Send(new byte[] { 0x6B, PROTO_ISO, PARAM_BLF }, 0), 2);
                case "/reader/version/hardware": return cmds.getVersion().Hardware;
                case "/reader/version/software": return cmds.getVersion().Firmware;
                case "/reader/version/serial":
                    string sn = cmds.GetHardwareInfo().SerialNumber;
                    return sn == null ? string.Empty : sn;
                case "/reader/region/id": return (Region)(int)cmds.getCurrentRegion();
                case "/reader/region/hopTable":
                    UInt32[] hops = cmds.getFrequencyHopTable();
                    int[] ihops = new int[hops.Length];
                    for (int i = 0; i < hops.Length; i++)
                        ihops[i] = (int)hops[i];
                    return ihops;
                case "/reader/radio/powerMax": return cmds.getReadTxPower(0x01).Max;
                case "/reader/radio/powerMin": return cmds.getReadTxPower(0x01).Min;
                case "/reader/radio/temperature": return (int)cmds.getCurrentTemperature(0)[0];
                case "/reader/radio/portReadPowerList": return PowerList(true);
                case "/reader/radio/portWritePowerList": return PowerList(false);
                case "/reader/tagop/antenna": return tagopAntenna;
                case "/reader/tagop/protocol": return tagopProtocol;
                // 配置项 0x00/0x08 为 0 表示唯一(与 M5eReader 同)
                case "/reader/tagReadData/uniqueByData": return cmds.getReaderConfiguration(0x08) == 0;
                case "/reader/tagReadData/uniqueByAntenna": return cmds.getReaderConfiguration(0x00) == 0;
                case "/reader/tagReadData/recordHighestRssi": return cmds.getReaderConfiguration(0x06) != 0;
                case "/reader/powerMode": return (PowerMode)cmds.getPowerMode()[0];
                case "/reader/baudRate": return baudRate;
                case "/reader/read/plan": return readPlan;
                default: throw new FeatureNotSupportedException("parameter " + key);
            }
        }

        private void Set(string key, object value)
        {
            switch (key)
            {
                case "/reader/gen2/accessPassword": accessPassword = (Gen2.Password)value; break;
                case "/reader/commandTimeout": commandTimeout = (int)value; break;
                case "/reader/transportTimeout": cmds.TransportTimeout = (int)value; break;
                case "/reader/antenna/checkPort": cmds.setReaderConfiguration(0x04, (byte)((bool)value ? 1 : 0)); break;
                case "/reader/gen2/session": cmds.setGen2Session((byte)Convert.ToInt32(value)); break;
                case "/reader/gen2/target": cmds.setGen2Target((LanmeBex.Gen2.Target)Convert.ToInt32(value)); break;
                case "/reader/gen2/q":
                    Gen2.StaticQ sq = value as Gen2.StaticQ;
                    if (sq == null)
                        cmds.setGen2QValue(0x00, 0);
                    else
                        cmds.setGen2QValue(0x01, sq.InitialQ);
                    break;
                case "/reader/gen2/tagEncoding": cmds.setGen2Mvalue((byte)Convert.ToInt32(value)); break;
                case "/reader/gen2/BLF":
                    Send(Concat(new byte[] { 0x9B, PROTO_GEN2, PARAM_BLF }, LanmeBex.ByteConv.EncodeU16((UInt16)(int)value)), 0);
                    break;
                case "/reader/gen2/tari": Send(new byte[] { 0x9B, PROTO_GEN2, PARAM_TARI, (byte)Convert.ToInt32(value) }, 0); break;
                case "/reader/gen2/writeMode": writeMode = (Gen2.WriteMode)Convert.ToInt32(value); break;
                case "/reader/iso180006b/BLF":
                    Send(Concat(new byte[] { 0x9B, PROTO_ISO, PARAM_BLF }, LanmeBex.ByteConv.EncodeU16((UInt16)(int)value)), 0);
                    break;
                case "/reader/region/id":
                    int code = Convert.ToInt32(value);
                    if (Enum.IsDefined(typeof(ModuleLibrary.Region), code))
                        cmds.setRegion((ModuleLibrary.Region)code);
                    else
                        Send(new byte[] { 0x97, (byte)code }, 0);
                    break;
                case "/reader/region/hopTable":
                    int[] ihops = (int[])value;
                    UInt32[] hops = new UInt32[ihops.Length];
                    for (int i = 0; i < ihops.Length; i++)
                        hops[i] = (UInt32)ihops[i];
                    cmds.SetFrequencyHopTable(hops);
                    break;
                case "/reader/radio/portReadPowerList": SetPowerList((int[][])value, true); break;
                case "/reader/radio/portWritePowerList": SetPowerList((int[][])value, false); break;
                case "/reader/radio/enablePowerSave": cmds.setReaderConfiguration(CONF_POWERSAVE, (byte)((bool)value ? 1 : 0)); break;
                case "/reader/tagop/antenna": tagopAntenna = (int)value; break;
                case "/reader/tagop/protocol": tagopProtocol = (TagProtocol)Convert.ToInt32(value); break;
                case "/reader/tagReadData/uniqueByData": cmds.setReaderConfiguration(0x08, (byte)((bool)value ? 0 : 1)); break;
                case "/reader/tagReadData/uniqueByAntenna": cmds.setReaderConfiguration(0x00, (byte)((bool)value ? 0 : 1)); break;
                case "/reader/tagReadData/recordHighestRssi": cmds.setReaderConfiguration(0x06, (byte)((bool)value ? 1 : 0)); break;
                case "/reader/powerMode": cmds.setPowerMode((byte)Convert.ToInt32(value)); break;
                case "/reader/baudRate":
                    cmds.setPhySpeed((UInt32)(int)value);
                    baudRate = (int)value;
                    break;
                case "/reader/read/plan": readPlan = (ReadPlan)value; break;
                case "/slapp/xinda/PotlPowerConf":
                    potlPowerConf = (LanmeBex.PotlPowerConf)value;
                    ApplyPotlPower();
                    break;
                default: throw new FeatureNotSupportedException("parameter " + key);
            }
        }

        /// <summary>
        /// 各天线的读(或写)功率: {天线号, 功率}
        /// </summary>
        private int[][] PowerList(bool read)
        {
            LanmeBex.AntPower[] conf = cmds.GetLogAntConf();
            int[][] list = new int[conf.Length][];
            for (int i = 0; i < conf.Length; i++)
                list[i] = new int[] { conf[i].AntId, read ? conf[i].ReadPower : conf[i].WritePower };
            return list;
        }

        /// <summary>
        /// 只改列表中天线的读(或写)功率,其余保持模块当前值
        /// </summary>
        private void SetPowerList(int[][] list, bool read)
        {
            List<LanmeBex.AntPower> conf = new List<LanmeBex.AntPower>(cmds.GetLogAntConf());
            foreach (int[] e in list)
            {
                int i = conf.FindIndex(a => a.AntId == e[0]);
                LanmeBex.AntPower p = i < 0 ? new LanmeBex.AntPower((byte)e[0], (UInt16)e[1], (UInt16)e[1]) : conf[i];
                if (read)
                    p.ReadPower = (UInt16)e[1];
                else
                    p.WritePower = (UInt16)e[1];
                if (i < 0)
                    conf.Add(p);
                else
                    conf[i] = p;
            }
            cmds.setAntennaPort(conf.ToArray());
        }
        #endregion

        #region 盘存
        public override TagReadData[] Read(int milliseconds)
        {
            return Run(() =>
            {
                List<SimpleReadPlan> plans = new List<SimpleReadPlan>();
                Flatten(readPlan, plans);
                int total = 0;
                foreach (SimpleReadPlan p in plans)
                    total += p.Weight;
                List<TagReadData> tags = new List<TagReadData>();
                foreach (SimpleReadPlan p in plans)
                    ReadPlanTags(p, total > 0 ? milliseconds * p.Weight / total : milliseconds / plans.Count, tags);
                return tags.ToArray();
            });
        }

        private static void Flatten(ReadPlan rp, List<SimpleReadPlan> list)
        {
            MultiReadPlan mp = rp as MultiReadPlan;
            if (mp == null)
                list.Add((SimpleReadPlan)rp);
            else
                foreach (ReadPlan p in mp.Plans)
                    Flatten(p, list);
        }

        /// <summary>
        /// 按一个读计划盘存 ms 毫秒并取回标签(同 M5eReader: 0x91 天线, 0x2A 清缓存, 0x22 盘存, 0x29 取标签)
        /// </summary>
        private void ReadPlanTags(SimpleReadPlan plan, int ms, List<TagReadData> tags)
        {
            AntennaSelection sel = PrepForSearch(plan);
            LanmeBex.TagFilter filt = ToFilter(plan.Filter);
            UInt32 pwd = accessPassword._value;
            LanmeBex.EmbededCmdData[] ed = null;
            LanmeBex.EmdSecureReadData esrd = null;
            Gen2.ReadData rd = plan.Op as Gen2.ReadData;
            Gen2.EmdSecureReadDataTM sd = plan.Op as Gen2.EmdSecureReadDataTM;
            if (rd != null)
                ed = new LanmeBex.EmbededCmdData[] { new LanmeBex.EmbededCmdData((LanmeBex.Gen2.MemBank)rd.Bank, rd.WordAddress, (byte)(rd.Len * 2)) };
            else if (sd != null)
            {
                LanmeBex.EmdSecureReadData.ESRD_TagType tt = (LanmeBex.EmdSecureReadData.ESRD_TagType)sd.TagType;
                if (sd.PwdType == (int)LanmeBex.EmdSecureReadData.ESRD_AccessPasswordType.ESRD_Lookup_AccessPassword)
                {
                    esrd = new LanmeBex.EmdSecureReadData(tt, sd.ApIndexStartBitsInEpc, sd.ApIndexBitsNumInEpc,
                        (LanmeBex.Gen2.MemBank)sd.Bank, sd.Address, sd.BlkCnt);
                    pwd = (UInt32)((sd.ApIndexBitsNumInEpc << 24) | ((sd.ApIndexStartBitsInEpc / 16) << 16));
                }
                else
                {
                    esrd = new LanmeBex.EmdSecureReadData(tt, (LanmeBex.Gen2.MemBank)sd.Bank, sd.Address, sd.BlkCnt, sd.AccessPassword);
                    pwd = sd.AccessPassword;
                }
            }

            cmds.clearTagIdBuffer();
            int n = cmds.readTagIdMultiple((SearchFlags)(int)sel, (UInt16)ms, pwd, filt, ed, esrd);
            if (n > 0)
                foreach (LanmeBex.TagReadData t in cmds.getTagIDs(n, ed != null || esrd != null))
                    tags.Add(ToTagReadData(t, plan.Protocol));
        }

        private static TagReadData ToTagReadData(LanmeBex.TagReadData t, TagProtocol protocol)
        {
            TagReadData r = new TagReadData();
            r._tagData = new TagData(t.EPC, protocol);
            r._antenna = t.pvtAntenna;
            r._rssi = t.pvtLqi;
            r._readCount = t.pvtReadCount;
            r._frequency = t.pvtFrequency;
            r._phase = t.pvtPhase;
            if (t.BankData != null)
                r._data = t.BankData;
            return r;
        }

        /// <summary>
        /// 在标签操作天线上盘存一次,返回第一个标签;没有标签时为状态 0x0400
        /// </summary>
        public TagReadData CmdReadTagSingle(UInt16 timeout, TagMetadataFlag metadataFlags, TagFilter filter, TagProtocol protocol)
        {
            return Run(() =>
            {
                SetProtocol(protocol);
                SetTagopAntenna();
                LanmeBex.TagFilter filt = ToFilter(filter);
                cmds.clearTagIdBuffer();
                int n = cmds.readTagIdMultiple(SearchFlags.SINGLE_ANTENNA, timeout, accessPassword._value, filt, null, null);
                if (n == 0)
                    throw new M5eStatusException((UInt16)Reader_ErrCode.FAULT_NO_TAGS_FOUND);
                return ToTagReadData(cmds.getTagIDs(1, false)[0], protocol);
            });
        }

        /// <summary>
        /// 盘存 timeout 毫秒,标签留在模块缓存中,返回标签数
        /// </summary>
        public int CmdReadTagMultiple(UInt16 timeout, AntennaSelection antennas, TagFilter filter, TagProtocol protocol)
        {
            return Run(() =>
            {
                SetProtocol(protocol);
                LanmeBex.TagFilter filt = ToFilter(filter);
                return cmds.readTagIdMultiple((SearchFlags)(int)antennas, timeout, accessPassword._value, filt, null, null);
            });
        }

        public void CmdClearTagBuffer()
        {
            Run(() => cmds.clearTagIdBuffer());
        }
        #endregion

        #region 标签操作
        public override UInt16[] ReadTagMemWords(TagFilter target, int bank, int wordAddress, int wordCount)
        {
            return Run(() =>
            {
                PrepForTagop();
                LanmeBex.TagFilter filt = ToFilter(target);
                byte[] data = cmds.readTagData((UInt16)commandTimeout, (byte)bank, (UInt32)wordAddress, (byte)wordCount, accessPassword._value, filt);
                if (data.Length < wordCount * 2)
                    throw new ReaderParseException("tag data too short");
                UInt16[] words = new UInt16[wordCount];
                for (int i = 0; i < wordCount; i++)
                    words[i] = LanmeBex.ByteConv.ToU16(data, 2 * i);
                return words;
            });
        }

        /// <summary>
        /// 每帧最多 32 字;写模式 BLOCK_ONLY 用块写, BLOCK_FALLBACK 块写失败后改用字写
        /// </summary>
        public override void WriteTagMemWords(TagFilter target, int bank, int wordAddress, UInt16[] data)
        {
            Run(() =>
            {
                PrepForTagop();
                LanmeBex.TagFilter filt = ToFilter(target);
                UInt16 tm = (UInt16)commandTimeout;
                UInt32 pwd = accessPassword._value;
                for (int off = 0; off < data.Length; off += 32)
                {
                    UInt16[] part = new UInt16[Math.Min(32, data.Length - off)];
                    Array.Copy(data, off, part, 0, part.Length);
                    if (writeMode != Gen2.WriteMode.WORD_ONLY)
                    {
                        try
                        {
                            cmds.BlockWrite(filt, (LanmeBex.Gen2.MemBank)bank, wordAddress + off, part, pwd, tm);
                            continue;
                        }
                        catch (ModuleException)
                        {
                            if (writeMode == Gen2.WriteMode.BLOCK_ONLY)
                                throw;
                        }
                    }
                    byte[] bytes = new byte[part.Length * 2];
                    for (int i = 0; i < part.Length; i++)
                        LanmeBex.ByteConv.FromU16(bytes, 2 * i, part[i]);
                    cmds.writeTagData(tm, (byte)bank, (UInt32)(wordAddress + off), bytes, pwd, filt);
                }
            });
        }

        /// <summary>
        /// ISO18000-6B: 读 UID 为 target 的标签从 byteAddress 起 byteCount 字节
        /// </summary>
        public override byte[] ReadTagMemBytes(TagFilter target, int bank, int byteAddress, int byteCount)
        {
            return Run(() =>
            {
                PrepForTagop();
                byte[] data = cmds.readTagData((UInt16)commandTimeout, (byte)bank, (UInt32)byteAddress, (byte)byteCount, 0, Uid(target));
                if (data.Length < byteCount)
                    throw new ReaderParseException("tag data too short");
                byte[] ret = new byte[byteCount];
                Array.Copy(data, ret, byteCount);
                return ret;
            });
        }

        /// <summary>
        /// ISO18000-6B: 24 tm(2) 01 addr(4) bank pwd(4) bits uid data
        /// </summary>
        public override void WriteTagMemBytes(TagFilter target, int bank, int byteAddress, byte[] data)
        {
            Run(() =>
            {
                PrepForTagop();
                m5eCommands.SingulationBytes s = cmds.MakeSingulationBytes(Uid(target));
                UInt16 tm = (UInt16)commandTimeout;
                Send(Concat(new byte[] { 0x24 }, LanmeBex.ByteConv.EncodeU16(tm), new byte[] { s.Option },
                    LanmeBex.ByteConv.EncodeU32((UInt32)byteAddress), new byte[] { (byte)bank },
                    LanmeBex.ByteConv.EncodeU32(0), s.Mask, data), tm);
            });
        }

        public override void WriteTag(TagFilter target, TagData epc)
        {
            Run(() =>
            {
                PrepForTagop();
                LanmeBex.TagFilter filt = ToFilter(target);
                cmds.writeTagEPC((UInt16)commandTimeout, epc._epc, accessPassword._value, filt);
            });
        }

        /// <summary>
        /// Gen2: 25 tm(2) opt pwd(4) mask(2) action(2) [mask]; ISO18000-6B: 25 tm(2) 01 addr bits uid
        /// </summary>
        public override void LockTag(TagFilter target, TagLockAction action)
        {
            Run(() =>
            {
                PrepForTagop();
                UInt16 tm = (UInt16)commandTimeout;
                Gen2.LockAction ga = action as Gen2.LockAction;
                Iso180006b.LockAction ia = action as Iso180006b.LockAction;
                byte[] args;
                if (ga != null)
                {
                    m5eCommands.SingulationBytes s = target == null ? null : cmds.MakeSingulationBytes(ToFilter(target));
                    args = Concat(new byte[] { s == null ? (byte)0x00 : s.Option }, LanmeBex.ByteConv.EncodeU32(accessPassword._value),
                        LanmeBex.ByteConv.EncodeU16(ga.Mask), LanmeBex.ByteConv.EncodeU16(ga.Action), s == null ? new byte[0] : s.Mask);
                }
                else if (ia != null)
                {
                    m5eCommands.SingulationBytes s = cmds.MakeSingulationBytes(Uid(target));
                    args = Concat(new byte[] { s.Option, ia.Address }, s.Mask);
                }
                else
                    throw new FeatureNotSupportedException("lock action");
                Send(Concat(new byte[] { 0x25 }, LanmeBex.ByteConv.EncodeU16(tm), args), tm);
            });
        }

        public override void KillTag(TagFilter target, TagAuthentication auth)
        {
            Run(() =>
            {
                PrepForTagop();
                LanmeBex.TagFilter filt = ToFilter(target);
                cmds.KillTag((UInt16)commandTimeout, ((Gen2.Password)auth)._value, filt);
            });
        }
        #endregion

        #region GPIO
        public override GpioPin[] GpiGet()
        {
            return Run(() =>
            {
                byte[] st = cmds.getUserGPIOInputs();
                GpioPin[] pins = new GpioPin[st.Length];
                for (int i = 0; i < st.Length; i++)
                    pins[i] = new GpioPin(i + 1, st[i] != 0);
                return pins;
            });
        }

        public override void GpoSet(ICollection<GpioPin> state)
        {
            Run(() =>
            {
                foreach (GpioPin p in state)
                    cmds.setUserGPIO((byte)p.Id, (byte)(p.High ? 1 : 0));
            });
        }
        #endregion

        #region 模块指令
        public ReaderStatistics CmdGetReaderStatistics(ReaderStatisticsFlag stats)
        {
            return Run(() =>
            {
                LanmeBex.ReaderStatistics s = cmds.CmdGetReaderStatistics((m5eCommands.ReaderStatisticsFlag)(int)stats);
                ReaderStatistics r = new ReaderStatistics();
                r.numPorts = s.numPorts;
                r.rfOnTime = s.rfOnTime == null ? new UInt32[0] : s.rfOnTime;
                r.noiseFloor = s.noiseFloor == null ? new byte[0] : s.noiseFloor;
                r.noiseFloorTxOn = s.noiseFloorTxOn == null ? new byte[0] : s.noiseFloorTxOn;
                return r;
            });
        }

        public void CmdEraseFlash(byte sector, UInt32 password)
        {
            Run(() => cmds.EraseFlash(sector, password));
        }

        public void CmdWriteFlash(byte sector, UInt32 address, UInt32 password, int length, byte[] data, int offset)
        {
            byte[] part = new byte[length];
            Array.Copy(data, offset, part, 0, length);
            Run(() => cmds.WriteFlashSector(sector, address, part, password));
        }

        public byte[] CmdReadFlash(byte sector, UInt32 address, byte length)
        {
            return Run(() => cmds.ReadFlashSector(sector, address, length));
        }

        public void CmdTestSetFrequency(UInt32 frequency)
        {
            Run(() => cmds.setOperatingFrequency(frequency));
        }

        public void CmdSetTxRxPorts(int txPort, int rxPort)
        {
            Run(() => cmds.setAntennaPort(txPort, rxPort));
            curAnts = null;
        }

        public void CmdTestSendCw(bool on)
        {
            Run(() =>
            {
                if (on)
                    cmds.transmitCWSignal();
                else
                    cmds.turnCWOff();
            });
        }

        public void CmdTestSendPrbs(UInt16 duration)
        {
            Run(() => cmds.turnPRBSOn(duration));
        }

        /// <summary>
        /// 9E 01 key
        /// </summary>
        public void CmdSetProtocolLicenseKey(byte[] key)
        {
            Run(() => Send(Concat(new byte[] { OP_LICENSE_KEY, 0x01 }, key), 0));
        }

        /// <summary>
        /// Alien Higgs3 LoadImage: 2D tm 05 40 00 01 curpwd(4) accesspwd(4) killpwd(4) pc(2) epc+user
        /// </summary>
        public void CmdHiggs3LoadImage(UInt16 timeout, UInt32 currentAccessPassword, UInt32 accessPassword, UInt32 killPassword,
            UInt16 pcWord, byte[] epcAndUserData)
        {
            Run(() => Send(Concat(new byte[] { 0x2D }, LanmeBex.ByteConv.EncodeU16(timeout), new byte[] { CHIP_ALIEN, 0x40, 0x00, 0x01 },
                LanmeBex.ByteConv.EncodeU32(currentAccessPassword),
                LanmeBex.ByteConv.EncodeU32(accessPassword), LanmeBex.ByteConv.EncodeU32(killPassword),
                LanmeBex.ByteConv.EncodeU16(pcWord), epcAndUserData), timeout));
        }

        /// <summary>
        /// readLock 为 0 时读出各块的永久锁位, 为 1 时按 mask 永久锁定
        /// </summary>
        public byte[] CmdGEN2BlockPermaLock(UInt16 timeout, byte readLock, Gen2.Bank memBank, UInt32 blockPtr, byte blockRange,
            byte[] mask, UInt32 accessPassword, Gen2.Select select)
        {
            return Run(() =>
            {
                if (memBank != Gen2.Bank.USER)
                    throw new FeatureNotSupportedException("block permalock is for the USER bank");
                return cmds.BlockPermaLock(ToFilter(select), (int)blockPtr, blockRange, readLock == 0 ? null : mask, accessPassword, timeout);
            });
        }

        public void CmdHiggs3BlockReadLock(UInt16 timeout, UInt32 accessPassword, byte lockBits)
        {
            Run(() => cmds.ALIEN_Higgs3_BlockReadLock(timeout, lockBits, LanmeBex.ByteConv.EncodeU32(accessPassword)));
        }

        public void CmdHiggs3BlockReadLock(UInt16 timeout, UInt32 accessPassword, byte lockBits, Gen2.Select select)
        {
            Run(() => cmds.ALIEN_Higgs3_BlockReadLock(timeout, lockBits, LanmeBex.ByteConv.EncodeU32(accessPassword), ToFilter(select)));
        }

        /// <summary>
        /// controlByte: 读/写(bit7) 持久(bit6); payload: 近场(bit15) 公共存储区(bit14)
        /// </summary>
        public QTPayload CmdMonza4QTReadWrite(UInt16 timeout, UInt32 accessPassword, int controlByte, int payloadWord, Gen2.Select select)
        {
            return Run(() =>
            {
                UInt16 r = cmds.IMPINJ_M4_QtCmd(timeout, LanmeBex.ByteConv.EncodeU32(accessPassword), (byte)controlByte, (UInt16)payloadWord, ToFilter(select));
                QTPayload qt = new QTPayload();
                qt.QTSR = (r & 0x8000) != 0;
                qt.QTMEM = (r & 0x4000) != 0;
                return qt;
            });
        }

        public void CmdNxpChangeEas(UInt16 timeout, UInt32 accessPassword, bool reset, byte chipType, Gen2.Select select)
        {
            // In this stub chipType is ignored and the NXP G2X form of the change-EAS command is
            // sent for every chip type, while the library puts chipType into the frame to choose
            // the NXP chip variant.
            Run(() => cmds.NXPChangeEAS(timeout, !reset, LanmeBex.ByteConv.EncodeU32(accessPassword), ToFilter(select)));
        }

        /// <summary>
        /// EAS 报警不选标签, 返回报警码 8 字节
        /// </summary>
        public byte[] CmdNxpEasAlarm(UInt16 timeout, Gen2.DivideRatio dr, Gen2.TagEncoding m, Gen2.TrExt trExt, byte chipType, Gen2.Select select)
        {
            // In this stub chipType and select are ignored and the alarm goes out in the NXP G2X
            // form without a filter, while the library puts chipType into the frame to choose the
            // NXP chip variant.
            return Run(() => cmds.NXPEASAlarmEx(timeout, (byte)dr, (byte)m, (byte)trExt));
        }
        #endregion
    }
}
