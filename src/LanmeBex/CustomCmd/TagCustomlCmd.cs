/*
 * Names the vendor-specific tag commands and the tag chip types they are for; neither enum holds
 * logic. CustomCmdType has no explicit values, so each member's number is its position, from
 * NXP_SetReadProtect (0) to YiLian_Led (13), and reordering or inserting members changes those
 * numbers.
 */
namespace LanmeBex.CustomCmd
{
    /// <summary>
    /// 标签自定义指令的名称
    /// </summary>
    public enum CustomCmdType
    {

        /// <summary>
        /// NXP G2X 标签ReadProtect
        /// </summary>
        NXP_SetReadProtect,            
        /// <summary>
        /// NXP G2X 标签Reset Read Protect
        /// </summary>
        NXP_ResetReadProtect,          
        /// <summary>
        /// NXP G2X 标签Change EAS
        /// </summary>
        NXP_ChangeEAS,                 
        /// <summary>
        /// NXP G2X 标签EAS Alarm
        /// </summary>
        NXP_EASAlarm,                  
        /// <summary>
        /// NXP G2X 标签Calibrate
        /// </summary>
        NXP_Calibrate,                 
        /// <summary>
        /// Alien_Higgs2标签PartialLoadImage
        /// </summary>
        ALIEN_Higgs2_PartialLoadImage, 
        /// <summary>
        /// Alien_Higgs2标签FullLoadImage
        /// </summary>
        ALIEN_Higgs2_FullLoadImage,    
        /// <summary>
        /// Alien_Higgs3标签FastLoadIimage
        /// </summary>
        ALIEN_Higgs3_FastLoadImage,    
        /// <summary>
        /// Alien_Higgs3标签LoadImage
        /// </summary>
        ALIEN_Higgs3_LoadImage,        
        /// <summary>
        /// Alien_Higgs3标签BlockReadLock
        /// </summary>
        ALIEN_Higgs3_BlockReadLock,    
        /// <summary>
        /// Alien_Higgs3标签BlockPermaLock
        /// </summary>
        ALIEN_Higgs3_BlockPermaLock,  
          
        /// <summary>
        /// Impinj标签M4Qt指令
        /// </summary>
        IMPINJ_M4_Qt,                  
        /// <summary>
        /// 易联的温度标签
        /// </summary>
        YiLian_Temperature,            
        /// <summary>
        /// 易联标签的LED
        /// </summary>
        YiLian_Led,

    }

    /// <summary>
    /// 自定义指令支持的标签芯片类型
    /// </summary>
    public enum TagChipType
    {
        /// <summary>
        /// TagChipType values are explicit and not contiguous: 0, 1 and 2 here, then 5 and 7 for
        /// the members marked deprecated, with no member for 3, 4 or 6.
        /// </summary>
        TagChipType_None = 0,
        TagChipType_ALIEN_Higgs2 = 1,
        TagChipType_NXP_G2X = 2,
        /// <summary>
        /// 已废弃
        /// </summary>
        TagChipType_ALIEN_Higgs3 = 5,
        /// <summary>
        /// 已废弃
        /// </summary>
        TagChipType_NXP_G2i = 7,
    }

}
