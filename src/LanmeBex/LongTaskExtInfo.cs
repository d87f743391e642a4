/*
 * Holds the settings of a long-running reader task in one mutable object. These include
 * per-jam-level read times and power arrays, GPI trigger and GPO drive bitmaps, the antenna list
 * and inventory timing, real-time and offline upload endpoints, the start action, connection and
 * upload modes, an antenna-judge block and an array of per-protocol entries. Every property passes
 * straight to its backing field with no validation, so keeping related fields consistent, such as
 * a flag and the object it enables, is left to the caller. Arrays and nested objects are held by
 * reference, so later edits the caller makes to them show through here.
 */
using System;

namespace LanmeBex
{
    public class LongTaskExtInfo
    {
        //Traffic jam level 0 settings
        private bool IsChanPowerWhenJamLevel0_;
        /// <summary>
        /// Each jam level has its own flag, read time and two power arrays; levels 0 and 1 are
        /// independent copies of the same four settings, and none is derived from another.
        /// </summary>
        public bool IsChanPowerWhenJamLevel0
        {
            get { return IsChanPowerWhenJamLevel0_; }
            set { IsChanPowerWhenJamLevel0_ = value; }
        }
        private ushort TrafficJamLevel0ReadTime_;
        public ushort TrafficJamLevel0ReadTime
        {
            get { return TrafficJamLevel0ReadTime_; }
            set { TrafficJamLevel0ReadTime_ = value; }
        }
        /// <summary>
        /// Keeps the caller's array itself; its length is not checked against any antenna count,
        /// and it stays null until set.
        /// </summary>
        private ushort[] TrafficJamLevel0Gen2Pwr_;
        public ushort[] TrafficJamLevel0Gen2Pwr
        {
            get { return TrafficJamLevel0Gen2Pwr_; }
            set { TrafficJamLevel0Gen2Pwr_ = value; }
        }
        private ushort[] TrafficJamLevel06BPwr_;
        public ushort[] TrafficJamLevel06BPwr
        {
            get { return TrafficJamLevel06BPwr_; }
            set { TrafficJamLevel06BPwr_ = value; }
        }

        //Traffic jam level 1 settings
        private bool IsChanPowerWhenJamLevel1_;
        public bool IsChanPowerWhenJamLevel1
        {
            get { return IsChanPowerWhenJamLevel1_; }
            set { IsChanPowerWhenJamLevel1_ = value; }
        }
        private ushort TrafficJamLevel1ReadTime_;
        public ushort TrafficJamLevel1ReadTime
        {
            get { return TrafficJamLevel1ReadTime_; }
            set { TrafficJamLevel1ReadTime_ = value; }
        }
        private ushort[] TrafficJamLevel1Gen2Pwr_;
        public ushort[] TrafficJamLevel1Gen2Pwr
        {
            get { return TrafficJamLevel1Gen2Pwr_; }
            set { TrafficJamLevel1Gen2Pwr_ = value; }
        }
        private ushort[] TrafficJamLevel16BPwr_;
        public ushort[] TrafficJamLevel16BPwr
        {
            get { return TrafficJamLevel16BPwr_; }
            set { TrafficJamLevel16BPwr_ = value; }
        }

        //GPI settings
        private bool IsTriggerByGpi_;
        /// <summary>
        /// The trigger flag and the two GPI bitmaps are stored independently; setting a bitmap does
        /// not turn the flag on.
        /// </summary>
        public bool IsTriggerByGpi
        {
            get { return IsTriggerByGpi_; }
            set { IsTriggerByGpi_ = value; }
        }
        /// <summary>
        /// Each bitmap is a single byte, so only eight bits are available, and no bit is checked
        /// here.
        /// </summary>
        private byte OpGpiBitMap_;
        public byte OpGpiBitMap
        {
            get { return OpGpiBitMap_; }
            set { OpGpiBitMap_ = value; }
        }
        private byte StopGpiBitMap_;
        public byte StopGpiBitMap
        {
            get { return StopGpiBitMap_; }
            set { StopGpiBitMap_ = value; }
        }

        //GPO settings
        private bool IsDriveGpo_;
        /// <summary>
        /// Same pattern as the GPI block: IsDriveGpo does not gate the bitmaps or the duration,
        /// which are simply carried alongside it.
        /// </summary>
        public bool IsDriveGpo
        {
            get { return IsDriveGpo_; }
            set { IsDriveGpo_ = value; }
        }
        private byte DefaultGpoBitMap_;
        public byte DefaultGpoBitMap
        {
            get { return DefaultGpoBitMap_; }
            set { DefaultGpoBitMap_ = value; }
        }
        private byte SuccesGpoBitMap_;
        public byte SuccesGpoBitMap
        {
            get { return SuccesGpoBitMap_; }
            set { SuccesGpoBitMap_ = value; }
        }
        /// <summary>
        /// Being a byte, the duration is limited to 0 through 255 in whatever unit the receiver
        /// applies.
        /// </summary>
        private byte SucGpoBitMapDur_;
        public byte SucGpoBitMapDur
        {
            get { return SucGpoBitMapDur_; }
            set { SucGpoBitMapDur_ = value; }
        }

        #region Ext_info_0x0A
        /// <summary>
        /// Null by default, meaning no antenna list has been given; the array is kept by reference,
        /// and IsRevertAnts does not alter it within this class.
        /// </summary>
        private int[] OpAnts_ = null;
        public int[] OpAnts
        {
            get { return OpAnts_; }
            set { OpAnts_ = value; }
        }
        private int InvDur_ = 0;
        public int InvDur
        {
            get { return InvDur_; }
            set { InvDur_ = value; }
        }
        /// <summary>
        /// Zero by default and kept as an unsigned 32-bit number with no formatting.
        /// </summary>
        private uint AccessPassword_ = 0;
        public uint AccessPassword
        {
            get { return AccessPassword_; }
            set { AccessPassword_ = value; }
        }

        /// <summary>
        /// Kept as raw text; unlike ReaderIPInfo, this class neither parses nor checks the address.
        /// </summary>
        private string RealTimeUploadIp_ = null;
        public string RealTimeUploadIp
        {
            get { return RealTimeUploadIp_; }
            set { RealTimeUploadIp_ = value; }
        }
        /// <summary>
        /// An int defaulting to 0 with no range check, so values outside 0 to 65535 are accepted as
        /// they are.
        /// </summary>
        private int RealTimeUploadPort_ = 0;
        public int RealTimeUploadPort
        {
            get { return RealTimeUploadPort_; }
            set { RealTimeUploadPort_ = value; }
        }
        private string OfflineUploadIp_ = null;
        public string OfflineUploadIp
        {
            get { return OfflineUploadIp_; }
            set { OfflineUploadIp_ = value; }
        }
        private int OfflineUploadPort_ = 0;
        public int OfflineUploadPort
        {
            get { return OfflineUploadPort_; }
            set { OfflineUploadPort_ = value; }
        }
        #endregion

        /// <summary>
        /// These two enums share names and values with those nested in LongTaskInfo but are
        /// distinct types, so moving a value between the classes needs a cast through the
        /// underlying integer.
        /// </summary>
        public enum LongTaskAction
        {
            LTA_Start_None = 0x00, LTA_Start_PowerOn = 0x01, LTA_Start_Instant = 0x02
        }
        public enum StopLongTaskAction
        {
            SLA_Stop_None = 0x00, SLA_Stop_LongTask = 0x01, SLA_Stop_LongTask_And_Modify_Conf = 0x02
        }
        private LongTaskAction Action_ = LongTaskAction.LTA_Start_None;
        public LongTaskAction Action
        {
            get { return Action_; }
            set { Action_ = value; }
        }

        /// <summary>
        /// Defaults to 0x64, which is 100; no unit is applied in this class.
        /// </summary>
        private int InvInterval_ = 0x64;
        public int InvInterval
        {
            get { return InvInterval_; }
            set { InvInterval_ = value; }
        }
        /// <summary>
        /// Defaults to 500000 and accepts any int, including zero or negative values.
        /// </summary>
        private int MaxOfflineTagBufferCnt_ = 500000;
        public int MaxOfflineTagBufferCnt
        {
            get { return MaxOfflineTagBufferCnt_; }
            set { MaxOfflineTagBufferCnt_ = value; }
        }
        /// <summary>
        /// The None member is 0 and is also the field's default, so an untouched object reports
        /// that no mode was chosen.
        /// </summary>
        public enum TcpConnectionMode
        {
            TcpConnectionMode_None = 0x00,
            TcpConnectionMode_ShortCnn = 0x01,
            TcpConnectionMode_LongCnn = 0x02,
        }
        private TcpConnectionMode TcpCnnMode_ = TcpConnectionMode.TcpConnectionMode_None;
        public TcpConnectionMode TcpCnnMode
        {
            get { return TcpCnnMode_; }
            set { TcpCnnMode_ = value; }
        }

        public enum UploadDataMode
        {
            UploadDataMode_None = 0x00,
            UploadDataMode_OneTag = 0x01,
            UploadDataMode_Batch = 0x02,
        }
        private UploadDataMode UploadTagMode_ = UploadDataMode.UploadDataMode_None;
        public UploadDataMode UploadTagMode
        {
            get { return UploadTagMode_; }
            set { UploadTagMode_ = value; }
        }

        // New rf judge algorithm settings
        private bool EnableAntJudgeAlgorithm_ = false;
        /// <summary>
        /// This flag and AntJudgeAlgConf are set separately: turning the flag on does not create
        /// the configuration, which stays null until assigned.
        /// </summary>
        public bool EnableAntJudgeAlgorithm
        {
            get { return EnableAntJudgeAlgorithm_; }
            set { EnableAntJudgeAlgorithm_ = value; }
        }
        private AntJudgeConf AntJudgeAlgConf_ = null;
        public AntJudgeConf AntJudgeAlgConf
        {
            get { return AntJudgeAlgConf_; }
            set { AntJudgeAlgConf_ = value; }
        }
        /// <summary>
        /// All four settings start at zero or None; the cycle and the two after-leave timings are
        /// plain ints with no range check, and AntJudgeAlg does not decide here which of them
        /// applies.
        /// </summary>
        public class AntJudgeConf
        {
            public enum AntJudgeAlgorithm
            {
                AntJudgeAlgorithm_None = 0x00,
                AntJudgeAlgorithm_EachDuration = 0x01,
                AntJudgeAlgorithm_AfterTagLeave = 0x02
            }
            private AntJudgeAlgorithm AntJudgeAlg_ = AntJudgeAlgorithm.AntJudgeAlgorithm_None;
            public AntJudgeAlgorithm AntJudgeAlg
            {
                get { return AntJudgeAlg_; }
                set { AntJudgeAlg_ = value; }
            }
            private int AntJudgeCycle_ = 0;
            public int AntJudgeCycle
            {
                get { return AntJudgeCycle_; }
                set { AntJudgeCycle_ = value; }
            }
            private int TimeDurAftTagLeaveJudge_ = 0;
            public int TimeDurAftTagLeaveJudge
            {
                get { return TimeDurAftTagLeaveJudge_; }
                set { TimeDurAftTagLeaveJudge_ = value; }
            }
            private int TimeoutAftTagLeaveJudge_ = 0;
            public int TimeoutAftTagLeaveJudge
            {
                get { return TimeoutAftTagLeaveJudge_; }
                set { TimeoutAftTagLeaveJudge_ = value; }
            }
        }

        // Ack tag by serial number
        private bool IsAckBySerialNum_ = false;
        public bool IsAckBySerialNum
        {
            get { return IsAckBySerialNum_; }
            set { IsAckBySerialNum_ = value; }
        }
        // Catcha gen2protocol to inventory
        public class LT_PotlConf
        {
            /// <summary>
            /// These enums are stored as bytes in brmode and optype, and the properties cast both
            /// ways, so any byte, not only a named member, reads back as an enum value.
            /// </summary>
            public enum BankReadMode
            {
                BankReadMode_None = 0x00,
                BankReadMode_Default = 0x01,
                BankReadMode_SecureEmd_FixPwd = 0x02,
                BankReadMode_SecureEmd_LookupPwd = 0x03,
                BankReadMode_Psam = 0x04,
            }
            public enum LTTAGOPEXTType
            {
                LTTAGOPEXTType_None = 0x00,
                LTTAGOPEXTType_Inventory = 0x01,
                LTTAGOPEXTType_InventoryAndReadBank = 0x02,
            }
            /// <summary>
            /// Weight starts at 30 and power at 0; potl is set from the literal 0, which converts
            /// to the TagProtocol value 0.
            /// </summary>
            internal byte weight = (byte)30;
            internal ushort power = (ushort)0;
            internal TagProtocol potl = 0;

            /// <summary>
            /// Block count, start address and bank are raw numbers with no range checks, all
            /// defaulting to zero.
            /// </summary>
            internal byte blkcnt = 0;
            internal ushort address = 0;
            internal byte bank = 0;
            internal byte brmode = 0;

            internal byte optype = 0;

            public TagProtocol Potl
            {
                get { return potl; }
                set { potl = value; }
            }
            public byte Weight
            {
                get { return weight; }
                set { weight = value; }
            }
            public ushort Power
            {
                get { return power; }
                set { power = value; }
            }
            public byte Blkcnt
            {
                get { return blkcnt; }
                set { blkcnt = value; }
            }
            public ushort Address
            {
                get { return address; }
                set { address = value; }
            }
            public byte Bank
            {
                get { return bank; }
                set { bank = value; }
            }
            /// <summary>
            /// The cast to byte is lossless for the five named members, whose values run 0 to 4.
            /// </summary>
            public BankReadMode Brmode
            {
                get { return (BankReadMode)brmode; }
                set { brmode = (byte)value; }
            }
            public LTTAGOPEXTType Optype
            {
                get { return (LTTAGOPEXTType)optype; }
                set { optype = (byte)value; }
            }
        }

        /// <summary>
        /// Null by default; each entry is a mutable LT_PotlConf held by reference, so editing an
        /// element after assignment changes what this object holds.
        /// </summary>
        private LT_PotlConf[] PotlConf_ = null;
        public LT_PotlConf[] PotlConf
        {
            get { return PotlConf_; }
            set { PotlConf_ = value; }
        }

        /// <summary>
        /// The backing field is a byte while the property is an int: the setter keeps only the low
        /// eight bits, so 300 is stored as 44 and -1 as 255, and the getter widens the byte back.
        /// </summary>
        private byte MaxEpcLen_;
        public int MaxEpcLen
        {
            get { return MaxEpcLen_; }
            set { MaxEpcLen_ = (byte)value; }
        }
        #region Ext_info_0x0B

        // If set true,the command will revert the OpAnts.
        private bool IsRevertAnts_ = false;
        /// <summary>
        /// Only a flag; this class does not reorder OpAnts itself.
        /// </summary>
        public bool IsRevertAnts
        {
            get { return IsRevertAnts_; }
            set { IsRevertAnts_ = value; }
        }
        #endregion
    }
}
