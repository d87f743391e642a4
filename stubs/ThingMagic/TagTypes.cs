/*
 * Stand-in for the reader-module library: tag data, tag reads, read plans, the bases of tag
 * operations / lock actions / authentication, and GPIO pins, with the members M6eReader uses.
 * 替代读写器模块库：标签数据、读取结果、读计划、GPIO。
 */
using System;
using System.Collections.Generic;

namespace ThingMagic
{
    /// <summary>
    /// 标签 EPC(或 ISO18000-6B 的 UID)及其协议
    /// </summary>
    public class TagData
    {
        internal byte[] _epc;
        internal TagProtocol _protocol = TagProtocol.GEN2;

        public TagData(byte[] epc)
        {
            _epc = (byte[])epc.Clone();
        }

        internal TagData(byte[] epc, TagProtocol protocol)
            : this(epc)
        {
            _protocol = protocol;
        }

        public byte[] EpcBytes
        {
            get { return (byte[])_epc.Clone(); }
        }

        public virtual TagProtocol Protocol
        {
            get { return _protocol; }
        }
    }

    /// <summary>
    /// 一次盘存读到的标签及其元数据
    /// </summary>
    public class TagReadData
    {
        internal TagData _tagData;
        internal int _antenna;
        internal int _rssi;
        internal int _readCount;
        internal int _frequency;
        internal int _phase;
        internal byte[] _data = new byte[0];

        public byte[] Epc { get { return _tagData.EpcBytes; } }
        public int Antenna { get { return _antenna; } }
        public int Rssi { get { return _rssi; } }
        public int ReadCount { get { return _readCount; } }
        public int Frequency { get { return _frequency; } }
        public int Phase { get { return _phase; } }
        /// <summary>
        /// 嵌入命令读到的数据,无则为空数组
        /// </summary>
        public byte[] Data { get { return _data; } }
    }

    /// <summary>
    /// 读计划基类
    /// </summary>
    public abstract class ReadPlan
    {
        internal int _weight;

        public int Weight
        {
            get { return _weight; }
        }
    }

    /// <summary>
    /// 单一协议、一组天线的读计划
    /// </summary>
    public class SimpleReadPlan : ReadPlan
    {
        private int[] _antennas;
        private TagProtocol _protocol;
        private TagFilter _filter;
        private TagOp _op;

        public SimpleReadPlan(ICollection<int> antennaList, TagProtocol protocol, TagFilter filter, TagOp op, int weight)
        {
            _antennas = antennaList == null ? new int[0] : new List<int>(antennaList).ToArray();
            _protocol = protocol;
            _filter = filter;
            _op = op;
            _weight = weight;
        }

        public int[] Antennas { get { return _antennas; } }
        public TagProtocol Protocol { get { return _protocol; } }
        public TagFilter Filter { get { return _filter; } }
        public TagOp Op { get { return _op; } }
    }

    /// <summary>
    /// 多个读计划按权重分配读取时间
    /// </summary>
    public class MultiReadPlan : ReadPlan
    {
        private ReadPlan[] _plans;

        public MultiReadPlan(ICollection<ReadPlan> plans)
        {
            _plans = new List<ReadPlan>(plans).ToArray();
        }

        public ReadPlan[] Plans { get { return _plans; } }
    }

    /// <summary>
    /// 标签操作(盘存时嵌入执行)基类
    /// </summary>
    public abstract class TagOp
    {
    }

    /// <summary>
    /// 锁操作基类
    /// </summary>
    public abstract class TagLockAction
    {
    }

    /// <summary>
    /// 认证信息(密码)基类
    /// </summary>
    public abstract class TagAuthentication
    {
    }

    /// <summary>
    /// GPIO 引脚及电平
    /// </summary>
    public class GpioPin
    {
        private int _id;
        private bool _high;

        public GpioPin(int id, bool high)
        {
            _id = id;
            _high = high;
        }

        public int Id { get { return _id; } }
        public bool High { get { return _high; } }
    }
}
