/*
 * Gen2 tag options for the API: write mode, session, inventory target, Tari, lock bits, lock
 * actions and memory banks. Most members take their values from declaration position, so order is
 * part of their meaning: MemBank runs RESERVED 0, EPC 1, TID 2, USER 3, the bank numbers of the
 * Gen2 standard, and Tari runs 25, 12.5 and 6.25 us as 0, 1 and 2. Gen2LockBit is a [Flags] set in
 * which each memory area owns two adjacent bits, the _PERM bit below the plain one, from USER
 * (0x0001, 0x0002) up to KILL (0x0100, 0x0200); for example EPC | EPC_PERM = 0x0030. Gen2LockAct
 * lists three actions per area in the same USER, TID, EPC, ACCESS, KILL order, so its value
 * divided by 3 gives the area's position, 0 to 4.
 */
using System;

namespace LanmeBex.Gen2
{
    /// <summary>
    /// GEN2写操作标签的模式  重要
    /// </summary>
    public enum WriteMode                                              /*Gen2.cs*/
    {
        /// <summary>
        /// 必须带有锁标签的写操作算子写入
        /// </summary>
        WORD_ONLY,
        /// <summary>
        /// 模块自动根据写数据的情况调用批量写入或单词写入的标签算子
        /// </summary>
        BLOCK_ONLY,
        /// <summary>
        /// 采用两种模式回滚式写入
        /// </summary>
        BLOCK_FALLBACK
    }

    /// <summary>
    /// Gen2标签的Session
    /// </summary>
    public enum Session     //set Tag Inventory                     /*Gen2.cs*/
    {
        /// <summary>
        /// Values 0 to 3 stand for the Gen2 sessions S0 to S3; the later members count up from this
        /// explicit 0.
        /// </summary>
        Session0 = 0,
        Session1,
        Session2,
        Session3
    };

    /// <summary>
    /// Gen2标签的工作模式
    /// </summary>
    public enum Target
    {
        /// <summary>
        /// Target members are plain values 0 to 3, not flags: AB (2) and BA (3) are separate
        /// choices, and A | B evaluates to 1, which is B.
        /// </summary>
        A = 0,  // Gen2 v1.2 compatibility
        B,
        AB,
        /// <summary>
        /// BA (3) is the highest Target value; any larger number cast to Target has no name.
        /// </summary>
        BA
    }

    /// <summary>
    /// GEN2标签的工作频率
    /// </summary>
    public enum Tari
    {
        /// <summary>
        /// 25US
        /// </summary>
        Tari_25US,
        /// <summary>
        /// 12.5US
        /// </summary>
        Tari_12_5US,
        /// <summary>
        /// 6.25US
        /// </summary>
        Tari_6_25US
    }


    /// <summary>
    /// GEN2 UM2 sector Lock/Unlock目标值
    /// </summary>
    [Flags]
    internal enum Gen2LockBit
    {
        /// <summary>
        /// 无效值
        /// </summary>
        NONE = 0x0000,
        /// <summary>
        /// 7	USER_PERM Disable writing to user memory, set this bit to "1" to pin the bit as "0"
        /// </summary>
        USER_PERM = 0x0001,
        /// <summary>
        /// 7	USER Disable writing to user memory, set this bit to "1" to pin the bit as "0"
        /// </summary>
        USER = 0x0002,

        /// <summary>
        /// 9	TID_PERM Disable writing to TID memory, set this bit to "1" to pin the bit as "0"
        /// </summary>
        TID_PERM = 0x0004,
        /// <summary>
        /// 9	TID Disable writing to TID memory, set this bit to "1" to pin the bit as "0"
        /// </summary>
        TID = 0x0008,

        /// <summary>
        /// 11	EPC_PERM Disable writing to EPC memory, set this bit to "1" to pin the bit as "0"
        /// </summary>
        EPC_PERM = 0x0010,
        /// <summary>
        /// 11	EPC Disable writing to EPC memory, set this bit to "1" to pin the bit as "0"
        /// </summary>
        EPC = 0x0020,

        /// <summary>
        /// 13	ACCESS_PERM Disable writing to Access or Kill password locations, set this bit to "1" to pin the bit as "0"
        /// </summary>
        ACCESS_PERM = 0x0040,
        /// <summary>
        /// 13	ACCES Disable writing to Access or Kill password locations, set this bit to "1" to pin the bit as "0"
        /// </summary>
        ACCESS = 0x0080,

        /// <summary>
        /// 15	KILL_PERM Disable writing to Kill password location, set this bit to "1" to pin the bit as "0"
        /// </summary>
        KILL_PERM = 0x0100,
        /// <summary>
        /// 15	KILL Disable writing to Kill password location, set this bit to "1" to pin the bit as "0"
        /// </summary>
        KILL = 0x0200
    }

    //Gen2 UM2 sector Lock Actions
    /// <summary>
    /// Gen2标签的加锁区域及锁状态选择
    /// </summary>
    public enum Gen2LockAct      //GEN2 lock member
    {
        /// <summary>
        /// 用户自由读写
        /// </summary>
        USER_LOCK,
        /// <summary>
        /// 用户开锁
        /// </summary>
        USER_UNLOCK,
        /// <summary>
        /// 用户永久上锁
        /// </summary>
        USER_PERMALOCK,
        /// <summary>
        /// TID自由读写
        /// </summary>
        TID_LOCK,
        /// <summary>
        /// TID开锁
        /// </summary>
        TID_UNLOCK,
        /// <summary>
        /// TID永久上锁
        /// </summary>
        TID_PERMALOCK,
        /// <summary>
        /// EPC自由读写
        /// </summary>
        EPC_LOCK,
        /// <summary>
        /// EPC开锁
        /// </summary>
        EPC_UNLOCK,
        /// <summary>
        /// EPC永久上锁
        /// </summary>
        EPC_PERMALOCK,
        /// <summary>
        /// 标签间的协议通信密码RESERVED区自由读写
        /// </summary>
        ACCESS_LOCK,
        /// <summary>
        /// 标签间的协议通信密码RESERVED区开锁
        /// </summary>
        ACCESS_UNLOCK,
        /// <summary>
        /// 标签间的协议通信密码RESERVED区永久上锁
        /// </summary>
        ACCESS_PERMALOCK,
        /// <summary>
        /// 标签间的协议通信销毁密码RESERVED区自由读写
        /// </summary>
        KILL_LOCK,
        /// <summary>
        /// 标签间的协议通信销毁密码RESERVED区开锁
        /// </summary>
        KILL_UNLOCK,
        /// <summary>
        /// 标签间的协议通信销毁密码RESERVED区永久上锁
        /// </summary>
        KILL_PERMALOCK
    }

    /// <summary>
    /// GEN2标签存储区参数
    /// </summary>
    public enum MemBank
    {
        /// <summary>
        /// 保留区
        /// </summary>
        RESERVED = 0,
        RFU = RESERVED,
        /// <summary>
        /// EPC存储区
        /// </summary>
        EPC,
        /// <summary>
        /// TID存储区
        /// </summary>
        TID,
        /// <summary>
        /// 用户存储区
        /// </summary>
        USER
    }

}
