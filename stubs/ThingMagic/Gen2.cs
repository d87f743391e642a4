/*
 * Stand-in for the reader-module library: the Gen2 and ISO18000-6B protocol types (settings
 * enums, password, Q, select filter, embedded read operations, lock actions) that M6eReader uses.
 * Enum values are the numbers the module and the LanmeBex enums use, so M6eReader's casts between
 * the two keep their meaning.
 * 替代读写器模块库：Gen2 / ISO18000-6B 协议类型。
 */
using System;

namespace ThingMagic
{
    public class Gen2
    {
        /// <summary>
        /// 存储区,与 LanmeBex.Gen2.MemBank 同值
        /// </summary>
        public enum Bank
        {
            RESERVED = 0,
            EPC = 1,
            TID = 2,
            USER = 3
        }

        public enum Session
        {
            S0 = 0,
            S1 = 1,
            S2 = 2,
            S3 = 3
        }

        /// <summary>
        /// 与 LanmeBex.Gen2.Target 同序
        /// </summary>
        public enum Target
        {
            A = 0,
            B = 1,
            AB = 2,
            BA = 3
        }

        /// <summary>
        /// 即模块的 M 值
        /// </summary>
        public enum TagEncoding
        {
            FM0 = 0,
            M2 = 1,
            M4 = 2,
            M8 = 3
        }

        /// <summary>
        /// 与 LanmeBex.Gen2.Tari 同值
        /// </summary>
        public enum Tari
        {
            TARI_25US = 0,
            TARI_12_5US = 1,
            TARI_6_25US = 2
        }

        /// <summary>
        /// 与 LanmeBex.Gen2.WriteMode 同值
        /// </summary>
        public enum WriteMode
        {
            WORD_ONLY = 0,
            BLOCK_ONLY = 1,
            BLOCK_FALLBACK = 2
        }

        public enum TrExt
        {
            NOPILOTTONE = 0,
            PILOTTONE = 1
        }

        public enum DivideRatio
        {
            DR8 = 0,
            DR64_3 = 1
        }

        /// <summary>
        /// 访问/灭活密码
        /// </summary>
        public class Password : TagAuthentication
        {
            internal UInt32 _value;

            public Password(UInt32 password)
            {
                _value = password;
            }
        }

        public abstract class Q
        {
        }

        /// <summary>
        /// 动态 Q
        /// </summary>
        public class DynamicQ : Q
        {
        }

        /// <summary>
        /// 固定 Q
        /// </summary>
        public class StaticQ : Q
        {
            public byte InitialQ;

            public StaticQ(byte initQ)
            {
                InitialQ = initQ;
            }
        }

        /// <summary>
        /// Gen2 Select 过滤器: 存储区 bank 中从 bitPointer 起 bitLength 位与 mask 比较
        /// </summary>
        public class Select : TagFilter
        {
            public bool Invert;
            public Bank Bank;
            public UInt32 BitPointer;
            public UInt16 BitLength;
            public byte[] Mask;

            public Select(bool invert, Bank bank, UInt32 bitPointer, UInt16 bitLength, byte[] mask)
            {
                Invert = invert;
                Bank = bank;
                BitPointer = bitPointer;
                BitLength = bitLength;
                Mask = mask == null ? new byte[0] : (byte[])mask.Clone();
            }

            /// <summary>
            /// TagFilter 要求的成员; 本库从不调用
            /// </summary>
            public bool Matches(TagData t) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// 盘存时嵌入读取: bank 中从 wordAddress 起 len 个字
        /// </summary>
        public class ReadData : TagOp
        {
            public Bank Bank;
            public UInt32 WordAddress;
            public byte Len;

            public ReadData(Bank bank, UInt32 wordAddress, byte length)
            {
                Bank = bank;
                WordAddress = wordAddress;
                Len = length;
            }
        }

        /// <summary>
        /// 盘存时嵌入的安全读(按 LanmeBex.EmdSecureReadData 的字段)
        /// </summary>
        public class EmdSecureReadDataTM : TagOp
        {
            public int TagType;
            public int PwdType;
            public int ApIndexStartBitsInEpc;
            public int ApIndexBitsNumInEpc;
            public int Bank;
            public int Address;
            public int BlkCnt;
            public UInt32 AccessPassword;

            public EmdSecureReadDataTM(int tagtype, int pwdtype, int apIndexStartBitsInEpc, int apIndexBitsNumInEpc,
                int bank, int address, int blkcnt, UInt32 accesspassword)
            {
                TagType = tagtype;
                PwdType = pwdtype;
                ApIndexStartBitsInEpc = apIndexStartBitsInEpc;
                ApIndexBitsNumInEpc = apIndexBitsNumInEpc;
                Bank = bank;
                Address = address;
                BlkCnt = blkcnt;
                AccessPassword = accesspassword;
            }
        }

        /// <summary>
        /// Gen2 锁: 掩码与动作位(位定义同 LanmeBex.Gen2.Gen2LockBit)
        /// </summary>
        public class LockAction : TagLockAction
        {
            public UInt16 Mask;
            public UInt16 Action;

            public LockAction(UInt16 mask, UInt16 action)
            {
                Mask = mask;
                Action = action;
            }
        }
    }

    public class Iso180006b
    {
        /// <summary>
        /// ISO18000-6B 标签(UID),也作为只选中该标签的过滤器
        /// </summary>
        public class TagData : ThingMagic.TagData, TagFilter
        {
            public TagData(byte[] uid)
                : base(uid, TagProtocol.ISO180006B)
            {
            }

            /// <summary>
            /// TagFilter 要求的成员; 本库从不调用
            /// </summary>
            public bool Matches(ThingMagic.TagData t) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// 锁定 address 处的字节
        /// </summary>
        public class LockAction : TagLockAction
        {
            public byte Address;

            public LockAction(byte address)
            {
                Address = address;
            }
        }
    }
}
