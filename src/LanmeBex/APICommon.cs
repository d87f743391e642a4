/*
 * Holds process-wide reader settings as public static mutable fields, plus three small holders
 * that carry parameters into reader calls. Each holder takes its values through a constructor and
 * exposes them through get-only properties. The fields of PotlPowerConf and EmbededCmdData are
 * internal, so code in the same assembly can still change them, while those of EmdSecureReadData
 * are private. EmdSecureReadData takes its password mode from which constructor is called rather
 * than from an argument.
 */
using System;
using System.Runtime.InteropServices;

namespace LanmeBex
{
    public class ReaderConfig
    {
        /// <summary>
        /// These switches are static and not readonly, so any code in the process can flip them,
        /// and every reader that reads them sees the same value; all start as false.
        /// </summary>
        public static bool PDA_FZYH_POWER = false;
        public static bool PDA_FZYH_BARCODE_COM2 = false;
        public static bool PDA_FZYH_BLUETOOTH_COM3 = false;
        public static bool Is_No_DetectArm7 = false; // 无需检测Arm7芯片是否存在
        #region " The Command Code In UHF Module "

        /// <summary>
        /// These command bytes are mutable statics rather than constants, so a value assigned at
        /// run time replaces the byte for every later use in the process.
        /// </summary>
        public static byte CmdCode_readTagIdSingle = 0x21;
        public static byte CmdCode_readTagIdMultiple = 0x22;
        public static byte CmdCode_readTagData = 0x28;
        public static byte SubCmdCode_AsyncStartReading = 0x48;
        public static byte SubCmdCode_AsyncStartReading_EFMode = 0x58;
        #endregion
    }

    #region " UHF CMD EPT All Class "
    public class EmdSecureReadData
    {
        /// <summary>
        /// Calling this constructor fixes the password mode to the fixed type; the two EPC index
        /// fields keep their default of 0.
        /// </summary>
        public EmdSecureReadData(ESRD_TagType tagtype__, LanmeBex.Gen2.MemBank bank__,
        int address__,
        int blkcnt__,
        UInt32 accesspwd__)
        {
            this.tagtype_ = tagtype__;
            this.pwdtype_ = ESRD_AccessPasswordType.ESRD_Fix_AccessPassword;
            this.bank_ = bank__;
            this.address_ = address__;
            this.blkcnt_ = blkcnt__;
            this.accesspwd_ = accesspwd__;
        }
        /// <summary>
        /// Calling this constructor sets the lookup password mode and takes two EPC bit parameters
        /// instead of a password, so AccessPassword keeps its default of 0.
        /// </summary>
        public EmdSecureReadData(ESRD_TagType tagtype__,
            int ApIndexStartBitsInEpc__,
            int ApIndexBitsNumInEpc__,
            LanmeBex.Gen2.MemBank bank__,
            int address__,
            int blkcnt__)
        {
            this.tagtype_ = tagtype__;
            this.pwdtype_ = ESRD_AccessPasswordType.ESRD_Lookup_AccessPassword;
            this.ApIndexStartBitsInEpc_ = ApIndexStartBitsInEpc__;
            this.ApIndexBitsNumInEpc_ = ApIndexBitsNumInEpc__;
            this.bank_ = bank__;
            this.address_ = address__;
            this.blkcnt_ = blkcnt__;
        }
        public ESRD_TagType TagType
        {
            get { return this.tagtype_; }
        }
        public ESRD_AccessPasswordType PwdType
        {
            get { return this.pwdtype_; }
        }
        public int ApIndexStartBitsInEpc
        {
            get { return this.ApIndexStartBitsInEpc_; }
        }
        public int ApIndexBitsNumInEpc
        {
            get { return this.ApIndexBitsNumInEpc_; }
        }
        public LanmeBex.Gen2.MemBank Bank
        {
            get { return this.bank_; }
        }
        public int Address
        {
            get { return this.address_; }
        }
        public int BlkCnt
        {
            get { return this.blkcnt_; }
        }
        public UInt32 AccessPassword
        {
            get { return this.accesspwd_; }
        }
        EmdSecureReadData.ESRD_TagType tagtype_;
        EmdSecureReadData.ESRD_AccessPasswordType pwdtype_;
        int ApIndexStartBitsInEpc_;
        int ApIndexBitsNumInEpc_;
        LanmeBex.Gen2.MemBank bank_;
        int address_;
        int blkcnt_;
        UInt32 accesspwd_;
        #region " Secure Read Data "
        /// <summary>
        /// The explicit values 0, 2 and 4 leave gaps, so casting an arbitrary integer to this enum
        /// can yield a value with no named member.
        /// </summary>
        public enum ESRD_TagType
        {
            ESRD_TagType_None = 0,       ///< 未指定Tag型号
            ESRD_Alien_Higgs3 = 2,       ///< Alien Higgs-3类Tag
            ESRD_Impinj_M4 = 4,          ///< Impinj M4类Tag
        };
        public enum ESRD_AccessPasswordType
        {
            ESRD_AccessPasswordType_None = 0,      ///< 未指定访问密码
            ESRD_Fix_AccessPassword = 1,            ///< 固定访问密码
            ESRD_Lookup_AccessPassword = 2,         ///< 查类访问密码
        };

        #endregion

    }
    public class PotlPowerConf
    {
        /// <summary>
        /// The array argument is stored by reference, not copied, so later changes the caller makes
        /// to its elements show through DefaultPwrs. The parameter order puts the 180006B power
        /// before the two Ipx powers, which differs from the order of the assignments below.
        /// </summary>
        public PotlPowerConf(AntPower[] DefPwrs_,
        float pwrgen2_, float pwr180006b_,
            float pwripx256_, float pwripx64_)
        {
            this.DefPwrs = DefPwrs_;
            this.pwrgen2 = pwrgen2_;
            this.pwripx256 = pwripx256_;
            this.pwripx64 = pwripx64_;
            this.pwr180006b = pwr180006b_;
        }

        /// <summary>
        /// Being internal, these fields can be rewritten by code in the same assembly even though
        /// the public properties are read-only.
        /// </summary>
        internal AntPower[] DefPwrs;
        public AntPower[] DefaultPwrs
        {
            get { return this.DefPwrs; }
        }
        internal float pwrgen2;
        public float PwrGen2
        {
            get { return this.pwrgen2; }
        }
        internal float pwr180006b;
        public float Pwr180006B
        {
            get { return this.pwr180006b; }
        }
        internal float pwripx256;
        public float PwrIpx256
        {
            get { return this.pwripx256; }
        }
        internal float pwripx64;
        public float PwrIpx64
        {
            get { return this.pwripx64; }
        }
    }
    public class EmbededCmdData
    {
        internal LanmeBex.Gen2.MemBank bank;
        internal UInt32 startaddr;
        /// <summary>
        /// As a byte, the count ranges from 0 to 255; a larger int needs an explicit cast, which in
        /// an unchecked context truncates it, so 300 becomes 44.
        /// </summary>
        internal byte bytescnt;

        public EmbededCmdData(
            LanmeBex.Gen2.MemBank bank_,
            UInt32 addr,
            byte datacnt
            )
        {
            this.bank = bank_;
            this.startaddr = addr;
            this.bytescnt = datacnt;
        }

        public LanmeBex.Gen2.MemBank Bank
        {
            get { return this.bank; }
        }
        public UInt32 StartAddr
        {
            get { return this.startaddr; }
        }
        public byte ByteCnt
        {
            get { return this.bytescnt; }
        }
    }
    #endregion
}
