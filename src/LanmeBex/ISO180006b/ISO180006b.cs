using System;
using ModuleLibrary;

namespace LanmeBex.ISO180006b
{
    /// <summary>
    /// The filter to select specific tag data.
    /// It is a indispensable part of the ISO180006B operations.
    /// </summary>
    public class ISO180006bTagFilter : TagFilter
    {
        SelectOp fop;
        byte faddress;
        byte fmask;
        byte[] fdata;
        bool finvert;

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="op">the operator for comparing</param>
        /// <param name="address">the addresss of start bit</param>
        /// <param name="mask">the alignment of data</param>
        /// <param name="data">the reference of comparison</param>
        /// <param name="invert">Reserved</param>
        public ISO180006bTagFilter(SelectOp op, byte address, byte mask,
            byte[] data, bool invert)
        {
            fop = op;
            faddress = address;
            fmask = mask;
            fdata = (byte[])data.Clone();
            finvert = invert;
        }

        /// <summary>
        /// Reserved
        /// </summary>
        public int FilterBank
        {
            get
            {
                return 4;
            }
        }

        public int FilterAddress
        {
            get { return faddress; }
        }

        public int FilterLength
        {
            get
            {
                return 64;
            }
        }

        public byte[] FilterData
        {
            get { return fdata; }
        }

        /// <summary>
        /// Reserved
        /// </summary>
        public bool IsInvert
        {
            get { return finvert; }
        }
    }

    /// <summary>
    /// The lock actions of ISO180006b tag
    /// </summary>
    public class ISO180006bLockAction : TagLockAction
    {
        internal int startaddr_;
        internal int blkcnt_;

        /// <summary>
        /// a block of address to lock
        /// </summary>
        /// <param name="startaddr">the start address of memory</param>
        public ISO180006bLockAction(int startaddr)
        {
            startaddr_ = startaddr; 
            blkcnt_ = 1;
        }

        /// <summary>
        /// more than a block to lock.
        /// </summary>
        /// <param name="startaddr">the start address of memory</param>
        /// <param name="blkcnt">the block numbers</param>
        public ISO180006bLockAction(int startaddr,int blkcnt)
        {
            startaddr_ = startaddr;
            blkcnt_ = blkcnt;
        }
    }

    public class ISO180006bTagData : TagData,TagFilter
    {
        /// <summary>
        /// The UID of ISO18000-6B tag
        /// </summary>
        /// <param name="uidBytes">byte-format of UID</param>
        public ISO180006bTagData(byte[] uidBytes)
            : base(uidBytes)
        {
        }

        public override TagProtocol Protocol
        {
            get
            {
                return TagProtocol.ISO180006B;
            }
        }

        public int FilterBank
        {
            get { return 4; }
        }

        public int FilterAddress
        {
            get { return 0; }
        }

        public int FilterLength
        {
            get { return 64; }
        }

        public byte[] FilterData
        {
            get { return EPCBytes; }
        }

        public bool IsInvert
        {
            get { return false; }
        }


    }
}
namespace LanmeBex.Ipx
{
    /// <summary>
    /// to support the IPX-64 tag
    /// </summary>
    public class IPX64TagData : TagData
    {
        public override TagProtocol Protocol
        {
            get
            {
                return TagProtocol.IPX64;
            }
        }

        public IPX64TagData(byte[] epcBytes)
            : base(epcBytes)
        { }

    }

    public class IPX256TagData : TagData
    {
        public override TagProtocol Protocol
        {
            get
            {
                return TagProtocol.IPX256;
            }
        }

        public IPX256TagData(byte[] epcBytes)
            : base(epcBytes)
        { }

    }
}
namespace LanmeBex.Gen2
{
    /// <summary>
    /// The filter to select GEN2 tags.
    /// It is a indispensable part of the GEN2 tagop.
    /// </summary>
    public class Gen2TagFilter : TagFilter
    {
        private byte[] filterdata_;
        private MemBank filterbank_;
        private int filteraddr_;
        private bool isInvert_;
        private int filterlen_;
        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="filterdata">contain the data in byte</param>
        /// <param name="filterbank">specify inside which Mem Bank</param>
        /// <param name="filteraddr">the start address of the memory</param>
        /// <param name="isInvert">true to affirm, false to negative</param>
        public Gen2TagFilter(byte[] filterdata, MemBank filterbank, int filteraddr, bool isInvert)
        {
            filterdata_ = (byte[])filterdata.Clone();
            filterbank_ = filterbank;
            filteraddr_ = filteraddr;
            isInvert_ = isInvert;
            filterlen_ = -1;//表示Length为数据byte数据长度
        }

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="filterlen">specify the data length in bit</param>
        /// <param name="filterdata">contain the data in byte</param>
        /// <param name="filterbank">specify inside which Mem Bank</param>
        /// <param name="filteraddr">the start address of the memory</param>
        /// <param name="isInvert">true to affirm, false to negative</param>
        public Gen2TagFilter(int filterlen, byte[] filterdata, MemBank filterbank, int filteraddr, bool isInvert)
        {
            filterdata_ = (byte[])filterdata.Clone();
            filterbank_ = filterbank;
            filteraddr_ = filteraddr;
            isInvert_ = isInvert;
            filterlen_ = filterlen;
        }

        public int FilterBank
        {
            get { return (int)filterbank_; }
        }

        public int FilterAddress
        {
            get { return filteraddr_; }
        }

        public int FilterLength
        {
            get
            {
                if (filterlen_ == -1)
                    return filterdata_.Length * 8;
                else
                    return filterlen_;
            }
        }

        public byte[] FilterData
        {
            get { return filterdata_; }
        }

        public bool IsInvert
        {
            get { return isInvert_; }
        }
    }

    /// <summary>
    /// a subClass of TagData for GEN2
    /// </summary>
    class Gen2TagData : TagData,TagFilter
    {
        internal int pvtPC;

        public Gen2TagData(byte[] epc,int pcbits)
        {
            pvtPC = pcbits;
            EPC = (byte[])epc.Clone();
        }

        public Gen2TagData(byte[] epcBytes)
            : base(epcBytes)
        { }

        public override TagProtocol Protocol
        {
            get
            {
                return TagProtocol.GEN2;
            }
        }

        #region TagFilter 成员

        public int FilterBank
        {
            get { return (int)MemBank.EPC; }
        }

        public int FilterAddress
        {
            get { return 32; }
        }

        public int FilterLength
        {
            get { return EPCBytes.Length * 8; }
        }

        public byte[] FilterData
        {
            get { return EPCBytes; }
        }

        public bool IsInvert
        {
            get { return false; }
        }

        #endregion
    }

    /// <summary>
    /// The lock-actions of the GEN2 tags
    /// </summary>
    public class Gen2LockAction:TagLockAction
    {
        private ushort _action;
        private ushort _mask;
        internal Gen2LockAct[] acts_ = null;
        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="acts">a array of access-actions</param>
        public Gen2LockAction(Gen2LockAct[] acts)
        {
            _action = _mask = 0;
            foreach (Gen2LockAct act in acts)
            {
                if (act == Gen2LockAct.ACCESS_PERMALOCK)
                    ApplyLockAct(Gen2LockAct.ACCESS_LOCK);
                else if (act == Gen2LockAct.EPC_PERMALOCK)
                    ApplyLockAct(Gen2LockAct.EPC_LOCK);
                else if (act == Gen2LockAct.KILL_PERMALOCK)
                    ApplyLockAct(Gen2LockAct.KILL_LOCK);
                else if (act == Gen2LockAct.TID_PERMALOCK)
                    ApplyLockAct(Gen2LockAct.TID_LOCK);
                else if (act == Gen2LockAct.USER_PERMALOCK)
                    ApplyLockAct(Gen2LockAct.USER_LOCK);

                ApplyLockAct(act);
            }

            acts_ = acts;
        }

        internal ushort Action { get { return _action; } }
        internal ushort Mask { get { return _mask; } }
        void ApplyLockAct(Gen2LockAct act)
        {
            switch (act)
            {
                case Gen2LockAct.USER_LOCK:
                    Touch(Gen2LockBit.USER, true);
                    break;
                case Gen2LockAct.USER_UNLOCK:
                    Touch(Gen2LockBit.USER, false);
                    break;
                case Gen2LockAct.USER_PERMALOCK:
                    Touch(Gen2LockBit.USER_PERM, true);
                    break;
                case Gen2LockAct.TID_LOCK:
                    Touch(Gen2LockBit.TID, true);
                    break;
                case Gen2LockAct.TID_UNLOCK:
                    Touch(Gen2LockBit.TID, false);
                    break;
                case Gen2LockAct.TID_PERMALOCK:
                    Touch(Gen2LockBit.TID_PERM, true);
                    break;
                case Gen2LockAct.EPC_LOCK:
                    Touch(Gen2LockBit.EPC, true);
                    break;
                case Gen2LockAct.EPC_UNLOCK:
                    Touch(Gen2LockBit.EPC, false);
                    break;
                case Gen2LockAct.EPC_PERMALOCK:
                    Touch(Gen2LockBit.EPC_PERM, true);
                    break;
                case Gen2LockAct.ACCESS_LOCK:
                    Touch(Gen2LockBit.ACCESS, true);
                    break;
                case Gen2LockAct.ACCESS_UNLOCK:
                    Touch(Gen2LockBit.ACCESS, false);
                    break;
                case Gen2LockAct.ACCESS_PERMALOCK:
                    Touch(Gen2LockBit.ACCESS_PERM, true);
                    break;
                case Gen2LockAct.KILL_LOCK:
                    Touch(Gen2LockBit.KILL, true);
                    break;
                case Gen2LockAct.KILL_UNLOCK:
                    Touch(Gen2LockBit.KILL, false);
                    break;
                case Gen2LockAct.KILL_PERMALOCK:
                    Touch(Gen2LockBit.KILL_PERM, true);
                    break;
                default:
                    throw new OpFaidedException(Reader_ErrCode.FAULT_MSG_INVALID_PARAMETER_VALUE);
            }
        }

        void Touch(Gen2LockBit bit, bool set)
        {
            if (set)
            {
                _action |= (ushort)bit;
            }
            else
            {
                _action &= (ushort)~bit;
            }
            _mask |= (ushort)bit;
        }
    }
}
namespace LanmeBex.CustomCmd
{
    /// <summary>
    /// NXP EAS开关设置的参数类
    /// </summary>
    public class NXP_ChangeEASPara : CustomPara
    {
        private bool IsSet_;
        private byte[] Password_;
        private TagChipType ChipType_;
        /// <summary>
        /// NXP EAS开关设置参数类构造函数
        /// </summary>
        /// <param name="pwd">EAS开关设置的访问密码</param>
        /// <param name="isset">EAS开关设置允许操作</param>
        /// <param name="chip">具体标签的类型为Higgs3 Set EAS</param>
        public NXP_ChangeEASPara(byte[] pwd, bool isset, TagChipType chip)
        {
            Password_ = pwd;
            IsSet_ = isset;
            ChipType_ = chip;
        }
        /// <summary>
        /// NXP EAS开关设置的参数类构造函数，芯片类型默认为NXP_G2X
        /// </summary>
        /// <param name="pwd">EAS开关设置的访问密码</param>
        /// <param name="isset">EAS开关设置允许操作</param>
        public NXP_ChangeEASPara(byte[] pwd, bool isset)
        {
            Password_ = pwd;
            IsSet_ = isset;
            ChipType_ = TagChipType.TagChipType_NXP_G2X;
        }
        /// <summary>
        /// 芯片类型
        /// </summary>
        internal TagChipType ChipType
        {
            get { return ChipType_; }
        }
        internal bool IsSet
        {
            get { return IsSet_; }
        }
        internal byte[] Password
        {
            get { return Password_; }
        }
    }
    /// <summary>
    /// NXP EAS报警命令的参数类
    /// </summary>
    public class NXP_EASAlarmPara : CustomPara
    {
        private TagChipType ChipType_;
        private byte DR_;
        private byte MC_;
        private byte TrExt_;
        /// <summary>
        /// NXP EAS报警命令的参数类构造函数
        /// </summary>
        /// <param name="dr">EAS命令参数DR</param>
        /// <param name="mc">EAS命令参数MC</param>
        /// <param name="tre">EAS命令参数TRE</param>
        /// <param name="chip">具体标签的类型为Higgs3 EAS ALARM</param>
        public NXP_EASAlarmPara(byte dr, byte mc, byte tre, TagChipType chip)
        {
            DR_ = dr;
            MC_ = mc;
            TrExt_ = tre;
            ChipType_ = chip;
        }
        /// <summary>
        /// NXP EAS报警命令的参数类构造函数，芯片类型默认为NXP_G2X
        /// </summary>
        /// <param name="dr">EAS命令参数DR</param>
        /// <param name="mc">EAS命令参数MC</param>
        /// <param name="tre">EAS命令参数TRE</param>
        public NXP_EASAlarmPara(byte dr, byte mc, byte tre)
        {
            DR_ = dr;
            MC_ = mc;
            TrExt_ = tre;
            ChipType_ = TagChipType.TagChipType_NXP_G2X;
        }
        /// <summary>
        /// 芯片类型
        /// </summary>
        internal TagChipType ChipType
        {
            get { return ChipType_; }
        }
        /// <summary>
        /// EAS命令参数DR
        /// </summary>
        internal byte DR
        {
            get { return DR_; }
        }
        /// <summary>
        /// EAS命令参数MC
        /// </summary>
        internal byte MC
        {
            get { return MC_; }
        }

        internal byte TrExt
        {
            get { return TrExt_; }
        }

    }




    /// <summary>
    /// 自定义命令参数类基类
    /// </summary>
    public abstract class CustomPara
    {
        protected CustomPara()
        {
        }
    }

    /// <summary>
    /// 自定义命令结果类基类
    /// </summary>
    public abstract class CustomResult
    {
        protected CustomResult()
        {
        }
    }

    /// <summary>
    /// 自定义命令类，仅用于调用支持的自定义命令的特定芯片类型
    /// </summary>
    public class CommonCustomPara : CustomPara
    {
        public byte[] Para
        {
            get;
            set;
        }
    }

    /// <summary>
    /// 自定义命令返回类，仅用于调用支持的自定义命令的特定芯片类型
    /// </summary>
    public class CommonCustomResult : CustomResult
    {
        public byte[] Result
        {
            get;
            set;
        }
    }
    /// <summary>
    /// IMPINJ Monza 4 QT自定义命令返回类
    /// </summary>
    public class IMPINJ_M4_QtResult : CustomResult
    {
        IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type rangetype_;
        IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type memtype_;
        /// <summary>
        /// IMPINJ M4QT自定义命令返回构造，用于IMPINJ_M4_QtPara QT.SR QT.SU模式下的返回结果
        /// </summary>
        /// <param name="memtype">具体标签所标记的存储类型</param>
        /// <param name="rangetype">具体标签所标记的距离类型</param>
        internal IMPINJ_M4_QtResult(IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type memtype, IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type rangetype)
        {
            rangetype_ = rangetype;
            memtype_ = memtype; 
        }
        /// <summary>
        /// 调用QT.SR QT.SU命令，读取得到具体标签当前被设置的距离模式
        /// 对于R2000而言，仅QT.SR QT.SU的返回结果中记录了此值，其他返回中为非法
        /// 对于XC2911系列，任何QT操作的返回均记录了此值
        /// </summary>
        public IMPINJ_M4_QtPara.IMPINJ_Qt_Range_Type RangeType
        {
            get { return rangetype_; }
        }
        /// <summary>
        /// 调用QT.SR QT.SU命令，读取得到具体标签当前被设置的存储类型
        /// 对于R2000而言，仅QT.SR QT.SU的返回结果中记录了此值，其他返回中为非法
        /// 对于XC2911系列，任何QT操作的返回均记录了此值
        /// </summary>
        public IMPINJ_M4_QtPara.IMPINJ_Qt_Mem_Type MemType
        {
            get { return memtype_; }
        }
    
    }
    /// <summary>
    /// IMPINJ QT custom命令参数类，构造类型为CUSTOMTYPE.MONZA
    /// </summary>
    public class IMPINJ_M4_QtPara : CustomPara
    {
        /// <summary>
        /// IMPINJ QT自定义命令读写参数
        /// </summary>
        internal enum IMPINJ_Qt_Cmd_Type
        {
            IMPINJ_Qt_Cmd_Invalid = -1,
            IMPINJ_Qt_Cmd_Read = 0,
            IMPINJ_Qt_Cmd_Write = 1
        };
        /// <summary>
        /// IMPINJ QT自定义命令存储类型
        /// </summary>
        public enum IMPINJ_Qt_Mem_Type
        {
            IMPINJ_Qt_Mem_Invalid = -1,
            IMPINJ_Qt_Mem_Private = 0,
            IMPINJ_Qt_Mem_Public = 1
        };
        /// <summary>
        /// IMPINJ QT自定义命令时长类型
        /// </summary>
        public enum IMPINJ_Qt_Persist_Type
        {
            IMPINJ_Qt_Persist_Invalid = -1,
            IMPINJ_Qt_Persist_Temp = 0,
            IMPINJ_Qt_Persist_Perm = 1
        };
        /// <summary>
        /// IMPINJ QT自定义命令距离类型
        /// </summary>
        public enum IMPINJ_Qt_Range_Type
        {
            IMPINJ_Qt_Range_Invalid = -1,
            IMPINJ_Qt_Range_FarField = 0,
            IMPINJ_Qt_Range_NearField = 1
        };

        internal IMPINJ_Qt_Cmd_Type cmdtype_;
        internal IMPINJ_Qt_Persist_Type persisttype_;
        internal IMPINJ_Qt_Range_Type rangetype_;
        internal IMPINJ_Qt_Mem_Type memtype_;
        internal byte[] pwd_;

        /// <summary>
        /// IMPINJ QT参数类构造，使用缺省情况下的QT.SR模式
        /// </summary>
        /// <param name="acspwd">具体标签访问时候需要先提供相应的的Password</param>
        public IMPINJ_M4_QtPara(byte[] acspwd)
            : this(acspwd,IMPINJ_Qt_Persist_Type.IMPINJ_Qt_Persist_Temp, IMPINJ_Qt_Range_Type.IMPINJ_Qt_Range_FarField, IMPINJ_Qt_Mem_Type.IMPINJ_Qt_Mem_Public)
        {
            cmdtype_ = IMPINJ_Qt_Cmd_Type.IMPINJ_Qt_Cmd_Read;
        }
        /// <summary>
        /// IMPINJ QT参数类构造
        /// 注意:不同存储时长类型中,暂时设定标签工作对象为USER Memory
        /// </summary>
        /// <param name="acspwd">具体标签访问时候需要先提供相应的的Password</param>
        /// <param name="persisttype">具体标签所标记的时长类型</param>  
        /// <param name="rangetype">具体标签所标记的距离类型</param>
        /// <param name="memtype">具体标签所标记的存储类型</param>
        public IMPINJ_M4_QtPara(byte[] acspwd, IMPINJ_Qt_Persist_Type persisttype,IMPINJ_Qt_Range_Type rangetype, IMPINJ_Qt_Mem_Type memtype)
        {
            cmdtype_ = IMPINJ_Qt_Cmd_Type.IMPINJ_Qt_Cmd_Write;
            persisttype_ = persisttype;
            rangetype_ = rangetype;
            memtype_ = memtype;
            pwd_ = acspwd;
        }
    }
    /// <summary>
    /// NXP EAS报警命令的返回参数类 
    /// </summary>
    public class NXP_EASAlarmResult : CustomResult
    {
        private byte[] EASAlarmData_;

        internal NXP_EASAlarmResult(byte[] ret)
        {
            EASAlarmData_ = ret;
        }
        /// <summary>
        /// EAS无源电路射频环境协调响应
        /// </summary>
        public byte[] EASAlarmData
        {
            get { return EASAlarmData_; }
        }
    }

    /// <summary>
    /// NXP 芯片设置读保护参数类
    /// </summary>
    public class NXP_SetReadProtectPara : CustomPara
    {
        private byte[] AccessPwd_;

        /// <summary>
        /// NXP 芯片设置读保护参数类构造函数
        /// </summary>
        /// <param name="pwd">设置读保护开启behave的存取密码</param>
        public NXP_SetReadProtectPara(byte[] pwd)
        {
            AccessPwd_ = pwd;
        }

        internal byte[] AccessPwd
        {
            get { return AccessPwd_; }
        }
    }

    /// <summary>
    /// NXP 芯片重置读保护参数类
    /// </summary>
    public class NXP_ResetReadProtectPara : CustomPara
    {
        private byte[] AccessPwd_;

        /// <summary>
        /// NXP 芯片重置读保护参数类构造函数
        /// </summary>
        /// <param name="pwd">重置读保护开启behave的存取密码</param>
        public NXP_ResetReadProtectPara(byte[] pwd)
        {
            AccessPwd_ = pwd;
        }

        internal byte[] AccessPwd
        {
            get { return AccessPwd_; }
        }
    }

    /// <summary>
    /// ALIEN Higgs3 BlockPermaLock 自定义命令结果数据 
    /// </summary>
    public class ALIEN_Higgs3_BlockPermaLockResult : CustomResult
    {
        private ushort BlkBitMap_;

        public ALIEN_Higgs3_BlockPermaLockResult(ushort bitmask)
        {
            BlkBitMap_ = bitmask;
        }

        /// <summary>
        /// EPC区保护区域选择位图
        /// </summary>
        public ushort BlkBitMap
        {
            get { return BlkBitMap_; }
        }
    }
    /// <summary>
    /// ALIEN Higgs3 BlockPermaLock 自定义命令参数类
    /// </summary>
    public class ALIEN_Higgs3_BlockPermaLockPara : CustomPara
    {
        public enum Cmd_Type
        {
            BPL_Read = 0,
            BPL_Lock = 1,
        }
        private Cmd_Type tpye_;
        private ushort BlkBitMap_;
        private byte[] AccessPwd_;
        /// <summary>
        /// ALIEN Higgs3 BlockPermaLock参数类构造函数
        /// </summary>
        /// <param name="blkbitmap">EPC区保护区域选择位图</param>
        /// <param name="pwd">BlockPermaLock执行的存取密码</param>
        /// <param name="type">BlockPermaLock执行的具体操作类型</param>
        public ALIEN_Higgs3_BlockPermaLockPara(ushort blkbitmap, byte[] pwd, Cmd_Type type)
        {
            BlkBitMap_ = blkbitmap;
            AccessPwd_ = pwd;
            tpye_ = type;
        }

        internal byte Type
        {
            get { return (byte)tpye_; }
        }
        internal ushort BlkBitMap
        {
            get { return BlkBitMap_; }
        }

        internal byte[] AccessPwd
        {
            get { return AccessPwd_; }
        }
    }

    /// <summary>
    /// ALIEN Higgs3 BlockReadLock 自定义命令参数类
    /// </summary>
    public class ALIEN_Higgs3_BlockReadLockPara : CustomPara
    {
        private byte BlkBitMap_;
        private byte[] AccessPwd_;

        /// <summary>
        /// ALIEN Higgs3 BlockReadLock参数类构造函数
        /// </summary>
        /// <param name="blkbitmap">Tid区保护区域选择位图</param>
        /// <param name="pwd">BlockReadLock执行的存取密码</param>
        public ALIEN_Higgs3_BlockReadLockPara(byte blkbitmap, byte[] pwd)
        {
            BlkBitMap_ = blkbitmap;
            AccessPwd_ = pwd;
        }

        internal byte BlkBitMap
        {
            get { return BlkBitMap_; }
        }

        internal byte[] AccessPwd
        {
            get { return AccessPwd_; }
        }
    }
}
