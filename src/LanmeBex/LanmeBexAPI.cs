/*
 * Keeps the results of tag reads. TagData holds its own copy of an EPC and hands it out as fresh
 * copies or as hex text. TagReadData wraps one TagData together with the antenna, read count,
 * signal strength, frequency, phase, timing and embedded bank data, all set by code in the same
 * assembly. TRDPool merges incoming reads into a dictionary guarded by a mutex, and tagGetAll
 * drains it. Set the pool's IsUni flags before inserting, because each key is built at insert time
 * from the flags as they stand then.
 */
using System;
using System.Collections.Generic;
using ModuleLibrary;
using LanmeBex;

namespace LanmeBex
{
    /// <summary>
    /// The parent class for tag data.
    /// </summary>
    public class TagData
    {
        /// <summary>
        /// Used for JNI
        /// </summary>
        internal byte[] EPC;

        /// <summary>
        /// The EPC bytes of a tag.
        /// It is a copy of the byte array EPC.
        /// </summary>
        public byte[] EPCBytes
        {
            get
            {
                // Every get returns a new clone, so callers cannot change the stored EPC. When EPC
                // is null, as after the parameterless constructor or a null array, the Clone call
                // throws NullReferenceException.
                return (byte[])EPC.Clone();
            }
        }

        /// <summary>
        /// The EPC in string of a tag.
        /// </summary>
        public string EPCString
        {
            get
            {
                // Goes through EPCBytes, so it throws in the same null case and formats a fresh
                // copy on each call.
                return ByteFormat.ToHex(EPCBytes);
            }
        }

        /// <summary>
        /// The protocol of this tag.
        /// </summary>
        public virtual TagProtocol Protocol
        {
            get
            {
                return TagProtocol.NONE;
            }
        }

        internal TagData()
        {
            EPC = null;
        }

        /// <summary>
        /// The constructor for String-EPC-type tag,
        /// such as ISO18000-6B and IPX-264. 
        /// </summary>
        /// <param name="epc">hex-formatted string</param>
        public TagData(string epc)
            : this(ByteFormat.FromHex(epc))
        { }

        /// <summary>
        /// The constructor for byte-EPC-type tag,
        /// such as GEN2, IPX-64.
        /// </summary>
        /// <param name="epc">the byte-format EPC</param>
        public TagData(byte[] epc)
        {
            // A null array is stored as null instead of being cloned, so this constructor itself
            // never throws on null.
            if (epc == null)
                EPC = epc;
            else
                EPC = (byte[])epc.Clone();
        }

        /// <summary>
        /// Return EPC.
        /// </summary>
        /// <returns>the brief information</returns>
        public override string ToString()
        {
            return
                "" +
                "EPC:" + EPCString;
        }
    }

    public class TagReadData
    {
        internal TagData pvtTagData;
        internal int pvtAntenna = 0;
        internal byte[] BankData = null;
        internal int pvtReadCount;
        internal int pvtLqi;
        internal int pvtFrequency;
        internal int pvtPhase;
        internal DateTime pvtBaseTime;
        internal int pvtReadOffset;
        internal byte[] pvtRes = null;
        internal ushort pvtCRC;
        internal ushort pvtPC;

        public int ReadOffset
        {
            get { return pvtReadOffset; }

        }

        public int Antenna
        {
            get
            {
                return pvtAntenna;
            }
            set { pvtAntenna = value; }
        }

        public byte[] EPC
        {
            get { return pvtTagData.EPCBytes; }
        }

        public int Frequency
        {
            get { return pvtFrequency; }
        }

        public ushort PC
        {
            get
            {
                return pvtPC;
            }
        }

        public ushort CRC
        {
            get
            {
                return pvtCRC;
            }
        }

        public byte[] EbdData
        {
            get { return BankData; }
        }


        public string EPCString
        {
            get { return pvtTagData.EPCString; }
        }

        public int Rssi
        { get { return pvtLqi; } }

        public int Phase
        { get { return pvtPhase; } }

        public string EMDDataString
        {
            get { if (EbdData == null) return string.Empty; else return ByteFormat.ToHex(EbdData); }
        }

        public int ReadCount
        {
            get { return pvtReadCount; }
        }

        public TagData Tag
        {
            get { return pvtTagData; }
        }

        public DateTime Time
        {
            // Computed on each call from the base time plus the offset in milliseconds; for
            // example, a base of 10:00:00.000 with an offset of 250 gives 10:00:00.250.
            get { return pvtBaseTime.AddMilliseconds(pvtReadOffset); }
        }

        internal TagReadData()
        {

        }

        internal TagReadData(TagData data, int antenna)
        {
            pvtTagData = data;
            pvtAntenna = antenna;
        }

        /// <summary>
        /// The new TagData clones epc, so later changes to the caller's array do not reach this
        /// read.
        /// </summary>
        internal TagReadData(byte[] epc, int antenna)
            : this(new TagData(epc), antenna)
        { }

        public override string ToString()
        {
            return
                "" +
                "EPC:" + this.pvtTagData.EPCString + " " +
                "ant:" + Antenna + " " +
                "count:" + this.ReadCount + " " +
                "time:" + this.Time.ToString("yyyy-MM-dd'T'HH:mm:ss.fffK");
        }

        public string EMDDataToString(EmbededCmdData[] datas)
        {

            // EMDDataString is empty when BankData is null, so a read without embedded data yields
            // an empty string.
            if (datas == null || datas.Length == 0 || this.EMDDataString == "")
                return "";
            string str = "";
            int offset = 0;
            for (int i = 0; i < datas.Length; i++)
            {
                if (i != 0) str += '-';
                // Each byte is two hex characters, so both the slice length and the offset step
                // are ByteCnt*2. For example, ByteCnt values of 2 and 4 over the hex
                // "AABBCCDDEEFF" take "AABB", move the offset to 4, then take "CCDDEEFF", with a
                // '-' between the parts. If the ByteCnt values add up to more than the data holds,
                // Substring throws ArgumentOutOfRangeException.
                str += string.Format("{0}:{1}", datas[i].Bank, EMDDataString.Substring(offset, datas[i].ByteCnt * 2));
                offset += datas[i].ByteCnt * 2;
            }
            return str;
        }
    }

    /// <summary>
    /// 扩展情报结构，携带从模块驱动读取到的扩展数据
    /// </summary>
    public class ModuleReadData
    {
        internal int _antx;
        internal int _fre;
        internal int _antConect;
        internal int _antRl;
        internal int _moduTemp;
        internal string _time;

        /// <summary>
        /// 当前天线
        /// </summary>
        public int Antx
        {
            get { return _antx; }
        }
        /// <summary>
        /// 当前频率
        /// </summary>
        public int Fre
        {
            get { return _fre; }
        }
        /// <summary>
        /// 天线连接标志
        /// </summary>
        public int AntConect
        {
            get { return _antConect; }
        }
        /// <summary>
        /// 天线反射功率
        /// </summary>
        public int AntRl
        {
            get { return _antRl; }
        }
        /// <summary>
        /// 模块温度
        /// </summary>
        public int ModuTemp
        {
            get { return _moduTemp; }
        }
        /// <summary>
        /// 时间
        /// </summary>
        public string Time
        {
            get { return _time; }
        }
        public ModuleReadData()
        {

        }

    }


    public class TRDPool
    {
        System.Threading.Mutex m_Mutex = new System.Threading.Mutex();
        Dictionary<string, TagReadData> m_DicTRD = new Dictionary<string, TagReadData>();

        public void tagClear()
        {
            m_Mutex.WaitOne();
            m_DicTRD.Clear();
            m_Mutex.ReleaseMutex();
        }

        public void tagInsert(TagReadData tag)
        {
            // The key is the EPC hex, followed by the embedded hex and then the antenna number
            // when those flags are on. For example, EPC "E200" on antenna 1 with only IsUniByAnt
            // set gives the key "E2001".
            string strKey = tag.EPCString;
            if (IsUniByEmdData)
                strKey += tag.EMDDataString;
            if (IsUniByAnt)
                strKey += tag.Antenna.ToString();
            m_Mutex.WaitOne();
            if (m_DicTRD.ContainsKey(strKey))
            {
                // The stored object is updated in place. Read counts add up (3 and 2 give 5).
                // Antenna, bank data, frequency and offset take the newest values. Phase, PC, CRC
                // and base time keep the values from the first read.
                TagReadData trd = m_DicTRD[strKey];
                trd.pvtAntenna = tag.pvtAntenna;
                trd.pvtReadCount = trd.pvtReadCount + tag.pvtReadCount;
                trd.BankData = tag.BankData;
                trd.pvtFrequency = tag.pvtFrequency;
                trd.pvtReadOffset = tag.pvtReadOffset;
                if (IsRecHighestRssi)
                {
                    // Under IsRecHighestRssi only a stronger Rssi replaces the stored one;
                    // otherwise the newest value always wins.
                    if (tag.pvtLqi > trd.pvtLqi)
                        trd.pvtLqi = tag.pvtLqi;
                }
                else
                    trd.pvtLqi = tag.pvtLqi;
            }
            else
                m_DicTRD.Add(strKey, tag);
            m_Mutex.ReleaseMutex();
        }

        public TagReadData[] tagGetAll()
        {
            m_Mutex.WaitOne();

            // Copies the values out and clears the dictionary under one lock, so each merged read
            // is returned by only one drain.
            TagReadData[] tags = new TagReadData[m_DicTRD.Values.Count];
            m_DicTRD.Values.CopyTo(tags, 0);

            m_DicTRD.Clear();
            m_Mutex.ReleaseMutex();

            return tags;
        }

        public bool IsRecHighestRssi
        {
            get;
            set;
        }
        public bool IsUniByAnt
        {
            get;
            set;
        }
        public bool IsUniByEmdData
        {
            get;
            set;
        }
    }

}
