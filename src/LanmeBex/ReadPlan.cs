/*
 * Describes what a tag read should cover and how a background read is configured. A ReadPlan
 * carries a weight that defaults to 100. SimpleReadPlan adds a protocol and an antenna list, and
 * MultiReadPlan groups plans and sums their weights once, when it is built. BackReadOption
 * collects read timing and two sets of boolean flags, which its nested types pack into 16-bit
 * masks for code inside the assembly. GPIState and GPITrigger only hold GPI pin states and trigger
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeBex
{
    /// <summary>
    /// Base class for all read plans. Clients should use the derived classes.
    /// </summary>
    public class ReadPlan
    {
        protected const int DEFAULT_WEIGHT = 100;

        /// <summary>
        /// This field is internal; MultiReadPlan adds these values up in its constructor.
        /// </summary>
        internal int Weight;
        protected ReadPlan()
            : this(DEFAULT_WEIGHT)
        {
        }
        protected ReadPlan(int weight)
        {
            this.Weight = weight;
        }
    }
    public class SimpleReadPlan : ReadPlan
    {
        /// <summary>
        /// The array is cloned both when stored and when read, so neither the caller's original nor
        /// a returned copy can change the plan's antennas.
        /// </summary>
        private int[] _antennas;
        private TagProtocol _protocol;

        public int[] Antennas
        {
            get { return (int[])_antennas.Clone(); }
        }
        public TagProtocol Protocol
        {
            get { return _protocol; }
        }
        /// <summary>
        /// The protocol defaults to GEN2, and the weight defaults to 100 through the protected base
        /// constructor.
        /// </summary>
        public SimpleReadPlan(int[] antennas)
            : this(TagProtocol.GEN2, antennas)
        {
        }

        public SimpleReadPlan(TagProtocol protocol, int[] antennas)
        {
            _protocol = protocol;
            // Cloning a null array throws NullReferenceException, so an antenna array is required;
            // an empty array is accepted.
            _antennas = (int[])antennas.Clone();
        }

        public SimpleReadPlan(TagProtocol protocol, int[] antennas, int weight)
            : base(weight)
        {
            _protocol = protocol;
            _antennas = (int[])antennas.Clone();
        }
    }
    public class MultiReadPlan : ReadPlan
    {
        internal ReadPlan[] Plans;

        /// <summary>
        /// This field is public and writable but computed only in the constructor. Replacing
        /// entries in Plans, or assigning the field later, leaves it out of step with the plans.
        /// For example, plans weighted 100 and 50 give 150.
        /// </summary>
        public int TotalWeight = 0;

        /// <summary>
        /// Constructs a multi plan object
        /// </summary>
        /// <param name="plans"> The list of plans</param>
        public MultiReadPlan(ReadPlan[] plans)
        {
            // The array is kept by reference. A null argument throws at plans.Length, and a null
            // element throws when its Weight is read.
            this.Plans = plans;
            for (int i = 0; i < plans.Length; i++)
                TotalWeight += plans[i].Weight;
        }

        public ReadPlan[] RPlans
        {
            get { return Plans; }
        }

        public override string ToString()
        {
            List<string> parts = new List<string>();
            foreach (ReadPlan plan in Plans)
            {
                // Each element supplies its own ToString. A plan type that does not override it,
                // such as SimpleReadPlan, appears as its type name, for example
                // "MultiReadPlan:[LanmeBex.SimpleReadPlan, LanmeBex.SimpleReadPlan]".
                parts.Add(plan.ToString());
            }
            return string.Format("MultiReadPlan:[{0}]", string.Join(", ", parts.ToArray()));
        }
    }
    #region
    /// <summary>
    /// . Represents the options used to turn on a TagListenerThread for asynchronous tag data acquisition from the 
    /// UHF module. 
    /// <example>
    /// <para>
    /// <code>
    /// BackReadOption option = new BackReadOption();
    /// option.ReadDuration = 0x1E;
    /// option.ReadInterval = 0x00;
    /// option.FRTMetadata.IsReadCnt = true;
    /// option.FRTMetadata.IsRSSI = true;
    /// option.FRTMetadata.IsAntennaID = true;
    /// option.FRTMetadata.IsFrequency = true;
    /// option.FRTMetadata.IsTimestamp = true;
    /// option.FRTMetadata.IsRFU = true;
    /// option.FRTMetadata.IsEmdData = true;
    /// option.FRTModuStatus.IsAntState = true;
    /// option.FRTModuStatus.IsAntVSWR = true;
    /// option.FRTModuStatus.IsModuleTemperature = true;
    ///READER_ERR ret = module.StartRead(option);
    /// </code>
    /// </para>
    /// </example>
    /// </summary>
    public class BackReadOption
    {
        #region ' Field/Property '
        private UInt16 ReadDuration_; // 快速读取总时长 x>=50
        public UInt16 ReadDuration // 快速读取总时长 x>=50
        {
            get { return this.ReadDuration_; }
            set
            {
                // Values below 50 are raised to 50, so the example's 0x1E (30) is stored as 50;
                // until the setter runs, the backing field keeps its default of 0.
                if (value < 50) this.ReadDuration_ = 50; else this.ReadDuration_ = value;
            }
        }

        /// <summary>
        ///本次扫描间隔时间
        /// </summary>
		public UInt32 ReadInterval { get; set; }

        /// <summary>
        ///快速读取工作/休眠比：x=（工作时间/扫描间隔时间）* 100 
        /// </summary>
        public byte FastReadDutyRation { get; set; } // 快速读取工作/休眠比：x=（工作时间/扫描间隔时间）* 100
        /// <summary>
        ///是否打开快速读取的标签附加数据模式（如果不启用，设置下面的标志无效；  
        ///如果启标签附加数据模式，下面的数据有时标记有效，有时对某硬件版本标记无效） 
        /// </summary>
        public bool IsFastRead { get; set; } // 是否打开快速读取的标签附加数据模式（如果不启用，设置下面的标志无效；如果启标签附加数据模式，下面的数据有时标记有效，有时对某硬件版本标记无效）
        public FastReadTagMetaData FRTMetadata{ get; set; } // 读取Tag同时返回的数据标记结构，其是否有效，参考类介绍
        public FastReadTagModuStatus FRTModuStatus { get; set; } // 快速读取状态，其是否有效，参考类介绍
        public Byte cmd { get; set; }
        #endregion

        #region ' Nested type '
        public class FastReadTagMetaData
        {
            public bool IsReadCnt { get; set; }
            public bool IsRSSI { get; set; }
            public bool IsAntennaID { get; set; }
            public bool IsFrequency { get; set; }
            public bool IsTimestamp { get; set; }
            public bool IsRFU { get; set; }
            public bool IsEmdData { get; set; }
            #region " Method "

            /// <summary>
            ///使用bit0表示是否允许读取次数模式返回，1－允许，0－不允许
            ///使用bit1表示是否允许RSSI返回
            ///使用bit2表示是否允许天线ID返回
            ///使用bit3表示是否允许操作频率返回
            ///使用bit4表示是否允许产生读取时间戳
            ///使用bit5表示保留
            ///使用bit6表示保留
            ///使用bit7表示是否允许读取EMD结构的数据
            ///使用bit8～bit15表示保留
            /// </summary>
            /// <returns></returns>
            internal UInt16 ToFlags()
            {
                // Each true property sets one bit, and bit 6 is never set. For example, IsRSSI and
                // IsEmdData give 0x02 | 0x80 = 0x0082, while the constructor's defaults alone give
                // 0x0004.
                UInt16 flags = 0;
                if (this.IsReadCnt) flags |= (UInt16)(0x01 << 0);
                if (this.IsRSSI) flags |= (UInt16)(0x01 << 1);
                if (this.IsAntennaID) flags |= (UInt16)(0x01 << 2);
                if (this.IsFrequency) flags |= (UInt16)(0x01 << 3);
                if (this.IsTimestamp) flags |= (UInt16)(0x01 << 4);
                if (this.IsRFU) flags |= (UInt16)(0x01 << 5);
                if (this.IsEmdData) flags |= (UInt16)(0x01 << 7);
                return flags;
            }
            #endregion
        }
        public class FastReadTagModuStatus
        {
            #region " Field/Property "
            public bool IsAntState { get; set; }
            public bool IsAntVSWR { get; set; }
            public bool IsModuleTemperature { get; set; }
            #endregion

            #region " Method "
            internal UInt16 ToFlags()
            {
                // Only the low three bits can be set, so the result ranges from 0 to 0x0007; it is
                // 0 on a new instance, where all three properties are false.
                UInt16 flags = 0;
                if (this.IsAntState) flags |= (UInt16)(0x1 << 0);
                if (this.IsAntVSWR) flags |= (UInt16)(0x1 << 1);
                if (this.IsModuleTemperature) flags |= (UInt16)(0x1 << 2);
                return flags;
            }
            #endregion
        }
        #endregion
        /// <summary>
        /// The constructor creates this list empty, so it is not null on a new instance unless
        /// reassigned.
        /// </summary>
        public List<Int32> antQorTime;
        #region ' Construction '
        /// <summary>
        /// . Constructs a env containing the default options.
        /// </summary>
        public BackReadOption()
        {
            // ReadDuration and ReadInterval are not set here, so a new option has a duration of 0
            // until assigned; among the metadata flags, only antenna ID starts enabled.
            this.IsFastRead = false;
            this.FRTMetadata = new FastReadTagMetaData();
            this.FRTMetadata.IsAntennaID = true;
            this.FRTMetadata.IsEmdData = false;
            this.FRTMetadata.IsFrequency = false;
            this.FRTMetadata.IsReadCnt = false;
            this.FRTMetadata.IsRFU = false;
            this.FRTMetadata.IsRSSI = false;
            this.FRTMetadata.IsTimestamp = false;

            this.FastReadDutyRation = 0;

            this.FRTModuStatus = new FastReadTagModuStatus();
            antQorTime = new List<Int32>();
            this.cmd = 0;
        }

        #endregion
    }
    #endregion
    #region GPI struct
    public class GPIState
    {
        #region " Public Methods "
        public GPIState(int gid, bool gstate)
        {
            this.GpiId = gid;
            this.State = gstate;
        }
        /// <summary>
        /// This constructor leaves GpiId at 0 and State false, and only code in the assembly can
        /// call it.
        /// </summary>
        internal GPIState()
        {
        }
        #endregion

        #region " Public Properties "

        #region GPIO Id
        public int GpiId { get; set; }
        #endregion

        #region  GPIO State
        public bool State { get; set; }

        #endregion
        #endregion

    }


    public class GPITrigger
    {
        public GPIState[] Trigger1State {get; set;}
        public GPIState[] Trigger2State { get; set; }
        public GPITriggerType TriggerType { get; set; }
        public int ReadTimeout { get; set; }
        /// <summary>
        /// The constructor sets nothing, so both state arrays start null, and TriggerType and
        /// ReadTimeout hold their type defaults.
        /// </summary>
        public GPITrigger()
        {
        }
    }
    #endregion
}
