/*
 * Public codes a caller uses to describe a reader: ReaderType numbers the reader and module
 * models, Region numbers the working frequency regions, and PARAMLS names each reader parameter
 * that can be set or queried. Region runs without gaps from UNSPEC (0) to JP3 (31), unlike the
 * internal ModuleLibrary region codes, which give most regions other numbers. PARAMLS members
 * after Gen2Session take their values from declaration order, so RegionE is 15 and AccessPassword
 * 51; inserting a member in the middle renumbers every later one, and only ALL (100) and NONE
 * (101) are fixed.
 */
namespace LanmeBex
{
    /// <summary>
    /// 所有的读写器类型枚举编码
    /// </summary>
    public enum ReaderType
    {
        /// <summary>
        /// 一工二天线
        /// </summary>
        MT_TWOANTS = 0x00,
        /// <summary>
        /// 一工四天线
        /// </summary>
        MT_FOURANTS = 0x01,
        /// <summary>
        /// 一工三天线
        /// </summary>
        MT_THREEANTS = 0x02,
        /// <summary>
        /// 一工一天线
        /// </summary>
        MT_ONEANT = 0x03,
        /// <summary>
        /// 泡泡一工一天线
        /// </summary>
        PR_ONEANT = 0x04,
        /// <summary>
        /// 一工四天线A7模块
        /// </summary>
        MT_A7_FOURANTS = 0x05,
        /// <summary>
        /// 一工二天线A7模块
        /// </summary>
        MT_A7_TWOANTS = 0x06,
        /// <summary>
        /// 一工四天线新板
        /// </summary>
        SL_FOURANTS = 0x07,
        /// <summary>
        /// 一工四天线A7模块M6
        /// </summary>
        M6_A7_FOURANTS = 0x08,
        /// <summary>
        /// 一工四天线A7模块M5.6
        /// </summary>
        M56_A7_FOURANTS = 0x09,

        /// <summary>
        /// 一工2天线模组产品
        /// </summary>
        MT100 = 0x0A,
        /// <summary>
        /// 一工2天线M5e
        /// </summary>
        MT100_A7 = 0x0B,
        /// <summary>
        /// 一工2模组产品
        /// </summary>
        MT200 = 0x0C,

        /// <summary>
        /// 一工二天线（新一代M5e）
        /// </summary>
        MT100_A7_TWOANTS = 13,   

        /// <summary>
        /// 一工四天线（新一代M5e）
        /// </summary>
        MT100_A7_FOURANTS = 14,      
        /// <summary>
        /// 一拖十六（M5e）
        /// </summary>
        MT_A7_16ANTS = 15,            
        /// <summary>
        /// 用于模组自定义一半模组开发者更改该值，如想指定模组类型请反馈给我们
        /// </summary>
        A7_CUSTOM = 0x28,

        /// <summary>
        /// 用于判断读写器是否支持注册串口号请反馈给我们
        /// </summary>
        INTEGRATEDREADER_SERIAL = 0x29,

        /// <summary>
        /// The UpFw_ members take consecutive values 0x32 to 0x3F, leaving 0x2A to 0x31 unused
        /// after INTEGRATEDREADER_SERIAL (0x29).
        /// </summary>
        UpFw_SLR1100 = 0x32,
        UpFw_SLR3000 = 0x33,
        UpFw_SLR5100 = 0x34,
        UpFw_SLR5200 = 0x35,
        UpFw_SLR3100 = 0x36,
        UpFw_SLR3200 = 0x37,
        UpFw_SLR1200 = 0x38,
        UpFw_SLR5900 = 0x39,
        UpFw_SLR5800 = 0x3A,
        UpFw_SLR6000 = 0x3B,
        UpFw_SLR6100 = 0x3C,
        /// <summary>
        /// UpFw_SLR5300 (0x3D) is declared last of the SLR members, and its value follows
        /// declaration order, not the model number in its name.
        /// </summary>
        UpFw_SLR5300 = 0x3D,

        UpFw_E710 = 0x3E,

        /// <summary>
        /// 0x3F is the highest value in ReaderType.
        /// </summary>
        UpFw_SFM2100 =0x3F

    }

    /// <summary>
    /// 读写器工作频段
    /// </summary>
    public enum Region
    {
        /// <summary>
        /// 未指定频段
        /// </summary>
        UNSPEC = 0,
        /// <summary>
        /// CN (1) has no counterpart in the internal ModuleLibrary Region, where 0x01 means NA.
        /// </summary>
        CN = 1,
        EU = 2,
        EU2 = 3,
        EU3 = 4,
        IN = 5,
        KR = 6,
        JP = 7,
        /// <summary>
        /// NA is 8 here but 0x01 in the internal region codes, so a numeric cast between the two
        /// enums gives the wrong region.
        /// </summary>
        NA = 8,
        PRC = 9,
        /// <summary>
        /// PRC2 (10) is one of the few regions whose value is the same here and in the internal
        /// codes.
        /// </summary>
        PRC2 = 10,
        /// <summary>
        /// 开放频段
        /// </summary>
        OPEN = 11,
        /// <summary>
        /// From CE_HIGH to AUSTRALIA (12 to 20) the numbers equal the internal codes; OPEN sits at
        /// 11 here, between PRC2 and CE_HIGH, but is 0xFF internally.
        /// </summary>
        CE_HIGH = 12,
        HK = 13,
        TAIWAN = 14,
        MALAYSIA = 15,
        SOUTH_AFRICA = 16,
        BRAZIL = 17,
        THAILAND = 18,
        SINGAPORE = 19,
        AUSTRALIA = 20,
        /// <summary>
        /// From URUGUAY on, each value is one lower than the internal code for the same region,
        /// e.g. URUGUAY is 21 here and 0x16 (22) there.
        /// </summary>
        URUGUAY = 21,
        VIETNAM = 22,
        ISRAEL = 23,
        PHILIPPINES = 24,
        INDONESIA = 25,
        NEW_ZEALAND = 26,
        PERU = 27,
        RUSSIA = 28,
        CE_LOW_HIGH = 29,
        /// <summary>
        /// JP2 and JP3 come last here at 30 and 31, one below their internal codes 31 and 32.
        /// </summary>
        JP2 = 30,
        JP3 = 31
    }

    /// <summary>
    /// 读写器盘点协议参数
    /// </summary>
    public enum PARAMLS
    {
        /// <summary>
        /// GEN2参数中的session参数设置和查询
        /// </summary>
        Gen2Session = 0,

        /// <summary>
        /// GEN2参数中的Qvalue参数设置和查询
        /// </summary>
        Gen2Qvalue,

        /// <summary>
        /// GEN2参数中的TagEncoding参数设置和查询
        /// </summary>
        gen2tagEncoding,

        /// <summary>
        /// 读写器工作的最长EPC长度
        /// </summary>
        MaxEPCLength,

        /// <summary>
        /// 设置每个天线发射功率
        /// </summary>
        AntPowerConf,

        /// <summary>
        /// 查询读写器支持的天线最大发射功率
        /// </summary>
        RF_MAXPOWER_n,

        /// <summary>
        /// 查询读写器支持的天线最小发射功率
        /// </summary>
        RF_MINPOWER_n,

        /// <summary>
        /// 读写器盘点天线
        /// </summary>
        Singulation,

        /// <summary>
        /// 盘点指令里的附加数据
        /// </summary>
        EmbededCmdOfInventory,

        /// <summary>
        /// 标签Link Profile
        /// </summary>
        TAG_INVPOTL_n,

        /// <summary>
        /// 读写器连接的天线
        /// </summary>
        READER_CONN_ANTS_n,

        /// <summary>
        /// 读写器状态端口
        /// </summary>
        READER_AVAILABLE_ANTPORTS_n,

        /// <summary>
        /// 可恢复的工作天线
        /// </summary>
        CheckAntConnection,

        /// <summary>
        /// 读写器固件版本
        /// </summary>
        READER_VERSION_n,

        /// <summary>
        /// 读写器IP
        /// </summary>
        READER_IP_n,

        /// <summary>
        /// 读写器工作频段
        /// </summary>
        RegionE,

        /// <summary>
        /// 二代协议为UC扩展的频率列表
        /// </summary>
        FrequencyHopTable,

        /// <summary>
        /// 读写器向标签传输数据的速率
        /// </summary>
        gen2BLF,

        /// <summary>
        ///  gen2写标签模式
        /// </summary>
        Gen2WriteMode,

        /// <summary>
        /// Gen2标签Target工作模式
        /// </summary>
        Gen2Target,

        /// <summary>
        /// 不同天线是否盘点到有相同EPC的标签
        /// </summary>
        IsTagDataUniqueByAnt,

        /// <summary>
        /// EPC加上附加的数据是否相同
        /// </summary>
        IsTagDataUniqueByEmddata,

        /// <summary>
        /// 是否保存相同RSSI最高的标签数据
        /// </summary>
        IsTagdataRecordHighestRssi,

        /// <summary>
        /// 读写器射频板的温度
        /// </summary>
        RF_TEMPERATURE_n,

        /// <summary>
        /// 天线在同一工作频率上的驻留时间
        /// </summary>
        RF_HOPTIME_n,

        /// <summary>
        /// 是否工作在LBT模式下
        /// </summary>
        RF_LBT_ENABLE_n,

        /// <summary>
        /// 读写器支持的工作频段
        /// </summary>
        RF_SUPPORTEDREGIONS_n,

        /// <summary>
        /// 读写器支持的射频协议
        /// </summary>
        POTL_SUPPORTEDPROTOCOLS_n,

        /// <summary>
        /// ISO18000-6B标签模式
        /// </summary>
        Iso180006bBLF,

        /// <summary>
        /// Gen2读写器向标签传输数据中0、1码之间的延时参数
        /// </summary>
        Gen2Tari,

        /// <summary>
        /// 读写器通讯超时时间
        /// </summary>
        TransportTimeout,

        /// <summary>
        /// Gen2标签操作密码
        /// </summary>
        EmdSecureDataOfInventory,

        /// <summary>
        /// 是否启动功率节约器
        /// </summary>
        IsTransmitPowerSave,

        /// <summary>
        /// 设置读卡模式
        /// </summary>
        PowerMode,

        /// <summary>
        /// 指令快速读卡模式
        /// </summary>
        IsFastReadMode,

        /// <summary>
        /// ISO18000-6B 0和1码交替区深度和电平宽度
        /// </summary>
        POTL_ISO180006B_MODULATION_DEPTH_n,

        /// <summary>
        /// ISO18000_6B 芯片模块为 M6E_I 的时候,
        /// 读写器发送命令像标签发送相邻0、1码之间的延迟时间
        /// </summary>
        POTL_ISO180006B_DELIMITER_n,

        /// <summary>
        /// 天线驻波比
        /// </summary>
        RF_ANTPORTS_VSWR_n ,

        /// <summary>
        /// GEN2读写操作时限
        /// </summary>
        OpTimeout,

        /// <summary>
        /// 固件波特率
        /// </summary>
        FwBaudRate,

        /// <summary>
        /// 巡检所有封装接口类型
        /// </summary>
        ReadPlanE,

        /// <summary>
        ///  设置工作频点，暂时保留
        /// </summary>
        setOperatingFrequency,

        /// <summary>
        ///  设置工作区域的工作天线 ，暂时保留
        /// </summary>
        setRegulatoryOpAnt,

        /// <summary>
        /// TransmitCWSignal,暂时保留
        /// </summary>
        transmitCWSignal,

        /// <summary>
        /// TurnPRBSOn,暂时保留
        /// </summary>
        turnPRBSOn,

        /// <summary>
        /// Tag算子工作的天线ID集合
        /// </summary>
        TagopAntenna,

        /// <summary>
        /// Tag算子工作的射频模块协议
        /// </summary>
        TagopProtocol,

        /// <summary>
        /// 射频模块工作的功率
        /// </summary>
        PotlPowerConfE,

        /// <summary>
        /// 最优设置--性能优先
        /// </summary>
        BestSensitivity,

        /// <summary>
        /// 最优设置--速度优先
        /// </summary>
        BestReadSpeed,

        /// <summary>
        /// 通用串口波特率
        /// </summary>
        baudRate,

        /// <summary>
        ///  标签密码
        /// </summary>
        AccessPassword,
    
        /// <summary>
        /// 查询固件能支持的所有属性
        /// </summary>
        ALL = 100,

        /// <summary>
        /// 预留
        /// </summary>
        NONE = 101
    }

}
