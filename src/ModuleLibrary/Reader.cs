/*
 * Internal numeric codes for the ModuleLibrary reader layer: search flag bits for a scan, region
 * codes, tag protocol codes and link type codes as the module side numbers them, and one large
 * table of error codes. None of these types holds logic, so each member's meaning lies wholly in
 * its integer value, and changing a value changes what that number stands for. Most error members
 * carry an EnumDetail attribute with a Chinese and an English message; members without it have no
 * text attached. SearchFlags is marked [Flags], yet AUTO_LOGANTS (3) equals BOTHMONO_START1 |
 * BOTHMONO_START2, so HasFlag(BOTHMONO_START1) is true for AUTO_LOGANTS as well.
 */
using System;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;

namespace ModuleLibrary
{
    /// <summary>
    /// 读写器扫描过程中搜索标签的标记位
    /// </summary>
    [Flags]
    internal enum SearchFlags
    {
        /// <summary>
        /// 单天线读写器
        /// </summary>
        SINGLE_ANTENNA = 0,
        /// <summary>
        /// BOTHMONO第一个天线为发射天线
        /// </summary>
        BOTHMONO_START1 = 1,
        /// <summary>
        /// BOTHMONO第二个天线为发射天线
        /// </summary>
        BOTHMONO_START2 = 2,//BOTHMONO第二个天线为发射天线
        /// <summary>
        /// 读写器把选择的记录天线号都记录下来，都显示出来
        /// </summary>
        AUTO_LOGANTS = 3,
        /// <summary>
        /// Gen2 Embed操作
        /// </summary>
        EMBEDDED_COMMAND = 4,
        /// <summary>
        /// u8代用打开
        /// </summary>
        NXP_U8_INVMODE = 0x2000

    }//end of SearchFlags
   /// <summary>
   /// Region codes in this namespace follow their own numbering, which differs from the public
   /// LanmeBex.Region for most regions: here NA is 0x01 and OPEN is 0xFF, while the public enum
   /// gives NA 8 and OPEN 11. A plain cast between the two types keeps the number, not the name;
   /// for example public EU2 (3) cast to this type becomes KR (0x03). Only EU (2), PRC2 (10),
   /// CE_HIGH, HK and TAIWAN through AUSTRALIA (12 to 20) have equal values in both enums.
   /// </summary>
   internal enum Region
    {
        /// <summary>
        /// 0x01 is NA here, while in the public Region the same number is CN, a region this enum
        /// has no member for.
        /// </summary>
        NA = 0x01,
        EU = 0x02,
        KR = 0x03,
        IN = 0x04,
        JP = 0x05,
        /// <summary>
        /// JP2 and JP3 are declared here but hold 31 and 32, above CE_LOW_HIGH (30), so declaration
        /// order is not numeric order in this enum.
        /// </summary>
        JP2 = 31,
        JP3 = 32,
        PRC = 0x06,
        EU2 = 0x07,
        EU3 = 0x08,
        /// <summary>
        /// No member takes 0x09, 0x0B or 0x15; casting one of those numbers gives an unnamed value
        /// for which Enum.IsDefined returns false and ToString returns only the digits.
        /// </summary>
        PRC2 = 0x0A,
        /// <summary>
        /// From CE_HIGH (12) through AUSTRALIA (20) each value matches the public Region number for
        /// the same region.
        /// </summary>
        CE_HIGH = 0x0C,
        HK = 0x0D,
        /// <summary>
        /// Decimal 14 continues straight on from HK (0x0D); hex and decimal notation are mixed in
        /// this enum, so compare values by number, not by how they are written.
        /// </summary>
        TAIWAN = 14,
        MALAYSIA = 15,
        SOUTH_AFRICA = 16,
        BRAZIL = 17,
        THAILAND = 18,
        SINGAPORE = 19,
        /// <summary>
        /// 0x14 is 20, the number right after SINGAPORE (19), written in hex again.
        /// </summary>
        AUSTRALIA = 0x14,
        /// <summary>
        /// 0x16 is 22, so 0x15 is skipped, and from here on each region's value is one higher than
        /// in the public Region, where URUGUAY is 21; the same offset of one holds up to JP3 (32
        /// here, 31 there).
        /// </summary>
        URUGUAY = 0x16,
        VIETNAM = 0x17,
        ISRAEL = 0x18,
        PHILIPPINES = 0x19,
        /// <summary>
        /// 26 is 0x1A, continuing the run from PHILIPPINES (0x19) in decimal.
        /// </summary>
        INDONESIA = 26,
        NEW_ZEALAND = 27,
        /// <summary>
        /// 0x1C is 28, directly after NEW_ZEALAND (27).
        /// </summary>
        PERU = 0x1C,
        RUSSIA = 0x1D,
        /// <summary>
        /// 30 is the highest value declared in sequence; only JP2, JP3 and OPEN sit above it.
        /// </summary>
        CE_LOW_HIGH = 30,

        /// <summary>
        /// 0xFF (255) lies far above every other region code; the public Region gives OPEN the
        /// value 11 instead.
        /// </summary>
        OPEN = 0xFF
    }


    /// <summary>
    /// 协议标签类型
    /// </summary>
    internal enum TagProtocol
    {
        /// <summary>
        /// Invalid TagProtocol
        /// </summary>
        NONE = 0x00,

        /// <summary>
        ///  EPC0编码
        /// </summary>
        EPC0_MATRICS = 0x01,

        /// <summary>
        /// EPC1编码
        /// </summary>
        EPC1 = 0x02,

        /// <summary>
        /// ISO18000-6B
        /// </summary>
        ISO18000_6B = 0x03,

        /// <summary>
        /// EPC0编码
        /// </summary>
        EPC0_IMPINJ = 0x04,

        /// <summary>
        /// Gen2 Protocol
        /// </summary>
        GEN2 = 0x05,

        /// <summary>
        /// UCODE
        /// </summary>
        UCODE = 0x06
    };//end of TagProtocol

    /// <summary>
    /// 与读写器的流格式类型
    /// </summary>
    internal enum StreamType
    {
        /// <summary>
        /// The link type numbers start at 0 for the serial link.
        /// </summary>
        bySerial = 0,
        byTcp = 1,
        /// <summary>
        /// Value 2 is byUsb here, while the ThingMagic StreamType of the same name gives 2 to
        /// byPci, so the two enums agree only on 0 and 1.
        /// </summary>
        byUsb = 2
    };//end of StreamType

        /// <summary>
        /// Error codes grouped by range of value: 0x01xx command and parameter faults, 0x02xx image
        /// CRC and address faults, 0x04xx tag and protocol faults, 0x05xx frequency, antenna,
        /// temperature and return loss faults, 0x06xx tag ID buffer faults, 0x7F00 an unknown
        /// firmware fault, the 0x80xx Neport block, 0x90xx communication, parameter, firmware
        /// upgrade and state errors, and last a block of one-byte codes below 0x100. C# lets two
        /// members share a value, and where they do, a number cannot tell them apart, so a new code
        /// keeps its meaning only on a value not yet used.
        /// </summary>
        internal enum Reader_ErrCode
        {
            /// <summary>
            /// err(0x0000)指令执行成功
            /// </summary>
            [EnumDetail(Ch = "指令执行成功", En = "Command succeeded")]
            RESPONSE_OK = 0x0000,

            /// <summary>
            /// err(0x0100)发送指令长度不正确
            /// </summary>
            [EnumDetail(Ch = "发送指令长度不正确", En = "Send instruction length is incorrect")]
            FAULT_MSG_WRONG_NUMBER_OF_DATA = 0x0100,

            /// <summary>
            /// err(0x0101)无效指令，没有启动固件应用程序
            /// </summary>
            [EnumDetail(Ch = "无效指令，没有启动固件应用程序", En = "Invalid instruction, does not start firmware application")]
            FAULT_INVALID_OPCODE = 0x0101,

            /// <summary>
            /// err(0x0102)指令不完整
            /// </summary>
            [EnumDetail(Ch = "指令不完整", En = "Instruction incomplete")]
            FAULT_UNIMPLEMENTED_OPCODE = 0x0102,
            /// <summary>
            /// err(0x0103)功率过高
            /// </summary>
            [EnumDetail(Ch = "功率过高", En = "Too much power")]
            FAULT_MSG_POWER_TOO_HIGH = 0x0103,

            /// <summary>
            /// err(0x0104)无效的频率
            /// </summary>
            [EnumDetail(Ch = "无效的频率", En = "Invalid frequency")]
            FAULT_MSG_INVALID_FREQ_RECEIVED = 0x0104,

            /// <summary>
            /// err(0x0105)无效参数
            /// </summary>
            [EnumDetail(Ch = "无效参数", En = "Invalid parameters")]
            FAULT_MSG_INVALID_PARAMETER_VALUE = 0x0105,

            /// <summary>
            /// err(0x0106)功率太低
            /// </summary>
            [EnumDetail(Ch = "功率太低", En = "Too low power")]
            FAULT_MSG_POWER_TOO_LOW = 0x0106,

            /// <summary>
            /// err(0x0109)未完成的功能
            /// </summary>
            [EnumDetail(Ch = "未完成的功能", En = "Incomplete functionality")]
            FAULT_UNIMPLEMENTED_FEATURE = 0x0109,

            /// <summary>
            /// Err(0x010a)无效波特率
            /// </summary>
            [EnumDetail(Ch = "无效波特率", En = "Invalid baud rate")]
            FAULT_INVALID_BAUD_RATE = 0x010a,


            /// <summary>
            /// err(0x0200)无效的crc
            /// </summary>
            [EnumDetail(Ch = "无效的crc", En = "Invalid crc")]
            FAULT_BL_INVALID_IMAGE_CRC = 0x0200,

            /// <summary>
            /// Err(0x201)无效的应用和地址
            /// </summary>
            [EnumDetail(Ch = "无效的应用和地址", En = "Invalid application and address")]
            FAULT_BL_INVALID_APP_END_ADDR = 0x0201,

            /// <summary>
            /// Err(0x400)没发现标签
            /// </summary>
            [EnumDetail(Ch = "没发现标签", En = "No tag found")]
            FAULT_NO_TAGS_FOUND = 0x0400,

            /// <summary>
            /// Err(0x401)无定义协议
            /// </summary>
            [EnumDetail(Ch = "无定义协议", En = "Undefined protocol")]
            FAULT_NO_PROTOCOL_DEFINED = 0x401,

            /// <summary>
            /// Err(0x402)无效协议
            /// </summary>
            [EnumDetail(Ch = "无效协议", En = "Invalid protocol")]
            FAULT_INVALID_PROTOCOL_SPECIFIED = 0x0402,

            /// <summary>
            /// Err(0x403)写锁密码失败
            /// </summary>
            [EnumDetail(Ch = "写锁密码失败", En = "Write lock password failed")]
            FAULT_WRITE_PASSED_LOCK_FAILED = 0x0403,

            /// <summary>
            /// Err(0x404)没有读取到数据
            /// </summary>
            [EnumDetail(Ch = "没有读取到数据", En = "No data was read")]
            FAULT_PROTOCOL_NO_DATA_READ = 0x0404,

            /// <summary>
            /// Err(0x0405)未启动，指定区域
            /// </summary>
            [EnumDetail(Ch = "未启动，指定区域", En = "Not started, specified region")]
            FAULT_AFE_NOT_ON = 0x0405,

            /// <summary>
            /// Err(0x0406)写失败
            /// </summary>
            [EnumDetail(Ch = "写失败", En = "Write failure")]
            FAULT_PROTOCOL_WRITE_FAILED = 0x0406,

            /// <summary>
            /// Err(0x0407)未完成该协议
            /// </summary>
            [EnumDetail(Ch = "未完成该协议", En = "The protocol is not complete")]
            FAULT_NOT_IMPLEMENTED_FOR_THIS_PROTOCOL = 0x0407,

            /// <summary>
            /// Err(0x0408)写数据无效
            /// </summary>
            [EnumDetail(Ch = "写数据无效", En = "Invalid write data")]
            FAULT_PROTOCOL_INVALID_WRITE_DATA = 0x0408,

            /// <summary>
            /// Err(0x0409)无效地址
            /// </summary>
            [EnumDetail(Ch = "无效地址", En = "invalid address")]
            FAULT_PROTOCOL_INVALID_ADDRESS = 0x0409,

            /// <summary>
            /// Err(0x040a)普通标签错误
            /// </summary>
            [EnumDetail(Ch = "普通标签错误", En = "Common label errors")]
            FAULT_GENERAL_TAG_ERROR = 0x040a,

            /// <summary>
            /// Err(0x040b)数据的长度值超限
            /// </summary>
            [EnumDetail(Ch = "数据的长度值超限", En = "The length value of the data is out of limit")]
            FAULT_DATA_TOO_LARGE = 0x040b,

            /// <summary>
            /// Err(0x040c)无效销毁密码
            /// </summary>
            [EnumDetail(Ch = "无效销毁密码", En = "Invalid password destruction")]
            FAULT_PROTOCOL_INVALID_KILL_PASSWORD = 0x040c,

            /// <summary>
            /// Err(0x040e)销毁失败
            /// </summary>
            [EnumDetail(Ch = "销毁失败", En = "Destruction failure")]
            FAULT_PROTOCOL_KILL_FAILED = 0x040e,

            /// <summary>
            /// Err(0x040f)BIT 编码错误
            /// </summary>
            [EnumDetail(Ch = "BIT 编码错误", En = "BIT encoding error")]
            FAULT_PROTOCOL_BIT_DECODING_FAILED = 0x040f,

            /// <summary>
            /// 0x0410 and 0x0411 have neither summary nor EnumDetail, so no Chinese or English
            /// message is attached to them; they take the numbers right after
            /// FAULT_PROTOCOL_BIT_DECODING_FAILED (0x040f).
            /// </summary>
            FAULT_PROTOCOL_INVALID_EPC = 0x0410,

            FAULT_PROTOCOL_INVALID_NUM_DATA = 0x0411,

            /// <summary>
            /// Err(0x0420)其他错误
            /// </summary>
            [EnumDetail(Ch = "其他错误", En = "Other errors")]
            FAULT_GEN2_PROTOCOL_OTHER_ERROR = 0x0420,

            /// <summary>
            /// Err(0x0423)超出标签范围
            /// </summary>
            [EnumDetail(Ch = "超出标签范围", En = "Out of tag range")]
            FAULT_GEN2_PROTOCOL_MEMORY_OVERRUN_BAD_PC = 0x0423,

            /// <summary>
            /// Err(0x0424)标签已经锁定
            /// </summary>
            [EnumDetail(Ch = "标签已经锁定", En = "The tag is locked")]
            FAULT_GEN2_PROTOCOL_MEMORY_LOCKED = 0x0424,

            /// <summary>
            /// Err(0x042b)标签供电不足
            /// </summary>
            [EnumDetail(Ch = "标签供电不足", En = "Insufficient power supply of tag")]
            FAULT_GEN2_PROTOCOL_INSUFFICIENT_POWER = 0x042b,

            /// <summary>
            /// Err(0x042F)Gen2协议未定义错误
            /// </summary>
            [EnumDetail(Ch = "Gen2协议未定义错误", En = "Gen2 protocol undefined error")]
            FAULT_GEN2_PROTOCOL_NON_SPECIFIC_ERROR = 0x042F,

            /// <summary>
            /// err(0x0430)Gen2 协议未知错误
            /// </summary>
            [EnumDetail(Ch = "Gen2 协议未知错误", En = "Gen2 Protocol unknown error")]
            FAULT_GEN2_PROTOCOL_UNKNOWN_ERROR = 0x0430,

            /// <summary>
            /// Err(0x0500)AHAL无效的频点值
            /// </summary>
            [EnumDetail(Ch = "AHAL无效的频点值", En = "The frequency value of the invalid AHAL")]
            FAULT_AHAL_INVALID_FREQ = 0x0500,

            /// <summary>
            /// Err(0x0501)AHAL 通道占用
            /// </summary>
            [EnumDetail(Ch = "AHAL 通道占用", En = "AHAL channel occupancy")]
            FAULT_AHAL_CHANNEL_OCCUPIED = 0x0501,

            /// <summary>
            /// Err(0x0502)AHAL, 发射器已打开
            /// </summary>
            [EnumDetail(Ch = "AHAL, 发射器已打开", En = "AHAL, the transmitter is on")]
            FAULT_AHAL_TRANSMITTER_ON = 0x0502,

            /// <summary>
            /// Err(0x0503)天线未连接
            /// </summary>
            [EnumDetail(Ch = "天线未连接", En = "Antenna not connected")]
            FAULT_ANTENNA_NOT_CONNECTED = 0x0503,

            /// <summary>
            ///Err(0x0504)温度过高
            /// </summary>
            [EnumDetail(Ch = "温度过高", En = "overtemperature")]
            FAULT_TEMPERATURE_EXCEED_LIMITS = 0x0504,

            /// <summary>
            /// Err(0x0505)回波过高
            /// </summary>
            [EnumDetail(Ch = "回波过高", En = "High echo height")]
            FAULT_HIGH_RETURN_LOSS = 0x0505,

            /// <summary>
            /// Err(0x0600)有效标签不足
            /// </summary>
            [EnumDetail(Ch = "有效标签不足", En = "Insufficient valid tags")]
            FAULT_TAG_ID_BUFFER_NOT_ENOUGH_TAGS_AVAILABLE = 0x0600,

            /// <summary>
            /// Err(0x0601)缓冲已满
            /// </summary>
            [EnumDetail(Ch = "缓冲已满", En = "Buffer full")]
            FAULT_TAG_ID_BUFFER_FULL = 0x0601,

            /// <summary>
            /// Err(0x0602)重复的标签id
            /// </summary>
            [EnumDetail(Ch = "重复的标签id", En = "Duplicate tag id")]
            FAULT_TAG_ID_BUFFER_REPEATED_TAG_ID = 0x0602,

            /// <summary>
            /// Err(0x0603)标签序号过大
            /// </summary>
            [EnumDetail(Ch = "标签序号过大", En = "Tag sequence number is too large")]
            FAULT_TAG_ID_BUFFER_NUM_TAG_TOO_LARGE = 0x0603,

            /// <summary>
            /// Err(0x7F00)模块固件系统未知错误
            /// </summary>
            [EnumDetail(Ch = "模块固件系统未知错误", En = "Module firmware system unknown error")]
            FAULT_SYSTEM_UNKNOWN_ERROR = 0x7F00,

            /// <summary>
            /// err_Open_Neport fixes the base of a seven-member block; each following member is
            /// this base plus an offset, so changing the base moves all of them, e.g. err_Get_Baud
            /// = 0x8000 + 0x0006 = 0x8006. No member of the block carries EnumDetail text.
            /// </summary>
            err_Open_Neport = 0x8000,
            /// <summary>
            /// 0x8000 + 0x0001 gives 0x8001, the first offset from the base.
            /// </summary>
            err_Log_In = err_Open_Neport + 0x0001,
            err_Set_Baud = err_Open_Neport + 0x0002,
            err_Set_Ip = err_Open_Neport + 0x0003,
            err_Log_Out = err_Open_Neport + 0x0004,
            err_Close_Neport = err_Open_Neport + 0x0005,
            /// <summary>
            /// 0x8006 is the last member of the block; no member uses 0x8007 through 0x8FFF.
            /// </summary>
            err_Get_Baud = err_Open_Neport + 0x0006,

            /// <summary>
            /// Err(0x9000)crc校验错误,通信丢包或者数据异常
            /// </summary>
            [EnumDetail(Ch = "crc 校验错误,通信丢包或者数据异常", En = "crc error, communication packet loss or data anomaly")]
            MSG_CRC_ERROR = 0x9000,

            /// <summary>
            /// Err(0x9001)格式错误
            /// </summary>
            [EnumDetail(Ch = "格式错误", En = "formal error")]
            MSG_FORMAT_ERROR = 0x9001,

            /// <summary>
            /// Err(0x9002)没有接天线
            /// </summary>
            [EnumDetail(Ch = "没有接天线", En = "No receiving antenna")]
            NO_ANTENNAS = 0x9002,

            /// <summary>
            /// Err(0x9003)未指定盘点协议
            /// </summary>
            [EnumDetail(Ch = "未指定盘点协议", En = "An inventory protocol is not specified")]
            NO_PROTOCOL_specified = 0x9003,

            /// <summary>
            /// Err(0x9004)无效读写器参数
            /// </summary>
            [EnumDetail(Ch = "无效读写器参数", En = "Invalid reader parameter")]
            INVALID_READER_PARAMETER = 0x9004,

            /// <summary>
            /// Err(0x9005)无效协议参数
            /// </summary>
            [EnumDetail(Ch = "无效协议参数", En = "Invalid protocol parameters")]
            Invalid_protocol_param = 0x9005,

            /// <summary>
            /// Err(0x9006)无效函数参数
            /// </summary>
            [EnumDetail(Ch = "无效函数参数", En = "Invalid function arguments")]
            Invalid_func_param = 0x9006,

            /// <summary>
            /// Err(0x9007)未发现标签
            /// </summary>
            [EnumDetail(Ch = "未发现标签", En = "Tags not found")]
            No_Tag_Find = 0x9007,

            /// <summary>
            /// Err(0x9008)无效ip地址
            /// </summary>
            [EnumDetail(Ch = "无效ip地址", En = "Invalid ip address")]
            err_Invalid_Ip_Addr = 0x9008,

            /// <summary>
            /// Err(0x9009)设置网络配置错误
            /// </summary>
            [EnumDetail(Ch = "设置网络配置错误", En = "Setting network configuration error")]
            err_Set_net_ReaderConf = 0x9009,

            /// <summary>
            /// Err(0x900a)获取IP失败
            /// </summary>
            [EnumDetail(Ch = "获取IP失败", En = "Failed to get IP address")]
            err_Get_Ip = 0x900a,

            /// <summary>
            /// Err(0x900b)通信端口问题
            /// </summary>
            [EnumDetail(Ch = "通信端口问题", En = "Communication port issues")]
            err_IO_com = 0x900b,

            /// <summary>
            /// Err(0x900c)偶然丢包问题
            /// </summary>
            [EnumDetail(Ch = "偶然丢包问题", En = "Occasional packet loss problem")]
            err_IO_By_Accident = 0x900c,

            /// <summary>
            /// Err(0x900d)重启过多，通信电源问题
            /// </summary>
            [EnumDetail(Ch = "重启过多，通信电源问题", En = "Too many restarts, communication power problems")]
            err_Too_Many_Restart = 0x900d,
       
            /// <summary>
            /// Err(0x900e)参数键值错误
            /// </summary>
            [EnumDetail(Ch = "参数键值错误", En = "Parameter key error")]
            INVALID_READER_PARAMKEY = 0x900e,
            /// <summary>
            /// err_no_tag_find (0x900f) is a separate member from No_Tag_Find (0x9007), whose name
            /// differs only in letter case; this one has no EnumDetail text, and No_Tag_Find does.
            /// </summary>
            err_no_tag_find = 0x900f,

            /// <summary>
            /// Err(0x9010)固件文件格式错误
            /// </summary>
            [EnumDetail(Ch = "固件文件格式错误", En = "Firmware file format error")]
            Firmware_file_format_err = 0x9010,

            /// <summary>
            /// Err(0x9011)写flash失败
            /// </summary>
            [EnumDetail(Ch = "写flash失败", En = "Failure to write flash")]
            bt_write_flash_err = 0x9011,

            /// <summary>
            /// Err(0x9012)检查flash错误
            /// </summary>
            [EnumDetail(Ch = "检查flash错误", En = "Checking flash errors")]
            bt_verify_flash_err = 0x9012,

            /// <summary>
            /// Err(0x9013)初始化升级固件错误
            /// </summary>
            [EnumDetail(Ch = "初始化升级固件错误", En = "Error initializing upgrade firmware")]
            bt_init_update_fw_err = 0x9013,

            /// <summary>
            /// Err(0x9014)指令转发错误
            /// </summary>
            [EnumDetail(Ch = "指令转发错误", En = "Instruction forwarding error")]
            bt_cmd_relay_err = 0x9014,

            /// <summary>
            /// Err(0x9015)检查参数错误
            /// </summary>
            [EnumDetail(Ch = "检查参数错误", En = "Checking for parameter errors")]
            bt_verify_params_err = 0x9015,

            /// <summary>
            /// Err(0x9016)没找到模块
            /// </summary>
            [EnumDetail(Ch = "没找到模块", En = "Module not found")]
            bt_can_not_find_module = 0x9016,

            /// <summary>
            /// Err(0x9017)不支持操作
            /// </summary>
            [EnumDetail(Ch = "不支持操作", En = "No operation supported")]
            err_Not_Support_Op = 0x9017,

            /// <summary>
            /// Err(0x9018)操作超时
            /// </summary>
            [EnumDetail(Ch = "操作超时", En = "Operation timed out")]
            err_Op_TimeOut = 0x9018,

            /// <summary>
            /// Err(0x9019)内部格式错误
            /// </summary>
            [EnumDetail(Ch = "内部格式错误", En = "Internal format error")]
            interal_Msg_Format_err = 0x9019,

            /// <summary>
            /// Err(0x901a)内部crc错误
            /// </summary>
            [EnumDetail(Ch = "内部crc错误", En = "Internal crc error")]
            interal_Msg_Crc_err = 0x901a,

            /// <summary>
            /// Err(0x901b)模块错误
            /// </summary>
            [EnumDetail(Ch = "模块错误", En = "Module errors")]
            rfid_module_fault = 0x901b,

            /// <summary>
            /// Err(0x901c)模块正在初始化
            /// </summary>
            [EnumDetail(Ch = "模块正在初始化", En = "The module is initializing")]
            rfid_module_initing = 0x901c,

            /// <summary>
            /// Err(0x901d)模块语法错误
            /// </summary>
            [EnumDetail(Ch = "模块语法错误", En = "Module syntax error")]
            m6e_module_parse_err = 0x901d,

            /// <summary>
            /// Err(0x901e)操作失败或设置固件波特率失败
            /// </summary>
            [EnumDetail(Ch = "操作失败或设置固件波特率失败", En = "Failed to operate or set firmware baud rate")]
            opcode_err = 0x901e,

            /// <summary>
            /// TM_mod_BackTo_Bootloader_TooMany shares 0x901f with sl_firmware_format_err below,
            /// just as opcode_err and fw_set_baudrate_err share 0x901e. A received 0x901f cannot
            /// tell the two apart, Enum.ToString and Enum.GetName may return either name, and a
            /// switch statement cannot have case labels for both, because duplicate case values do
            /// not compile.
            /// </summary>
            TM_mod_BackTo_Bootloader_TooMany = 0x901f,

            /// <summary>
            /// Err(0x901e)操作失败或设置固件波特率失败
            /// </summary>
            [EnumDetail(Ch = "操作失败或设置固件波特率失败", En = "Failed to operate or set firmware baud rate")]
            fw_set_baudrate_err = 0x901e,

            /// <summary>
            /// Err(0x901f)固件格式错误
            /// </summary>
            [EnumDetail(Ch = "固件格式错误", En = "Firmware format error")]
            sl_firmware_format_err = 0x901f,

            /// <summary>
            /// Err(0x9020)需要重启模块
            /// </summary>
            [EnumDetail(Ch = "需要重启模块", En = "Need to restart modules")]
            need_reset_module_err = 0x9020,

            /// <summary>
            /// Err(0x9021)硬件io报警
            /// </summary>
            [EnumDetail(Ch = "硬件io报警", En = "Hardware io alarm")]
            hardware_io_alert_err = 0x9021,

            /// <summary>
            /// Err(0x9022)模块复位错误，通信问题或模块硬件问题
            /// </summary>
            [EnumDetail(Ch = "模块复位错误，通信问题或模块硬件问题", En = "Module reset error, communication problem or module hardware problem")]
            reset_module_err = 0x9022,

            /// <summary>
            /// Err(0x9023)未知读写器
            /// </summary>
            [EnumDetail(Ch = "未知读写器", En = "Unknown reader")]
            err_unknown_rdr_type = 0x9023,

            /// <summary>
            /// Err(0x9024)读写器正忙
            /// </summary>
            [EnumDetail(Ch = "读写器正忙", En = "The reader is busy")]
            err_reader_busy = 0x9024,
            /// <summary>
            /// 0x9025 and 0x9026 carry neither summary nor EnumDetail, so no message text is
            /// attached to them, unlike their neighbours 0x9024 and 0x9028.
            /// </summary>
            bt_need_oldver_err = 0x9025,

            bt_need_newver_err = 0x9026,

            /// <summary>
            /// Err(0x9027)连接固件出错
            /// </summary>
            bt_can_not_reader = 0x9027,

            /// <summary>
            /// Err(0x9028)异步操作正在运行
            /// </summary>
            [EnumDetail(Ch = "异步操作正在运行", En = "An asynchronous operation is running")]
            async_op_running = 0x9028,

            /// <summary>
            /// Err(0x9029)无效操作
            /// </summary>
            [EnumDetail(Ch = "无效操作", En = "Invalid operation")]
            async_invalid_op = 0x9029,

            /// <summary>
            /// Err(0x902a)缺少参数
            /// </summary>
            [EnumDetail(Ch = "缺少参数", En = "missing parameter")]
            Missing_Parameter = 0x902a,

            /// <summary>
            /// Err(0x902b)TCP连接失败，请检查网络
            /// </summary>
            [EnumDetail(Ch = "TCP连接失败，请检查网络", En = "TCP connection failed, please check the network")]
            Tcp_Connent_Failed = 0x902b,

            /// <summary>
            /// Err(0x902c)指令需重发
            /// </summary>
            [EnumDetail(Ch = "指令需重发", En = "command must be sent again")]
            cmd_retry_error = 0x902c,

            /// <summary>
            /// Err(0x902d)指令无法转发
            /// </summary>
            [EnumDetail(Ch = "指令无法转发", En = "command cannot be relayed")]
            cmd_cannot_trans = 0x902d,

            /// <summary>
            /// Err(0x902e)指令不支持或参数超出范围
            /// </summary>
            [EnumDetail(Ch = "指令不支持或参数超出范围", En = "command not supported or parameter out of range")]
            GetCmdBytes_False_OutofParamRange = 0x902e,

            /// <summary>
            /// Err(0x902f)R902模块过热
            /// </summary>
            [EnumDetail(Ch = "R902模块过热", En = "R902 module overheated")]
            R902_HEAT = 0x902f,

            /// <summary>
            /// From here the values drop to one byte (0x09 to 0x67), a block separate from the
            /// codes of 0x0100 and up above, so a number below 0x100 can only match one of these
            /// members; none of them has EnumDetail text.
            /// </summary>
            Failure_to_read_the_tag_memory = 0x09,
            /// <summary>
            /// 0x10 is hex sixteen, so in numeric order Failure_to_write_data comes after
            /// Invalid_parameter (0x0E), not right after 0x09.
            /// </summary>
            Failure_to_write_data = 0x10,
            /// <summary>
            /// 0x0B, 0x0D and 0x0E fall between 0x09 and 0x10 even though they are declared after
            /// 0x10.
            /// </summary>
            Read_TypeC_Tag_ID_Multiple_in_Operation = 0x0B,
            Not_in_mode_Read_TypeC_Tag_ID_Multiple = 0x0D,
            /// <summary>
            /// Invalid_parameter (0x0E) is a distinct code from FAULT_MSG_INVALID_PARAMETER_VALUE
            /// (0x0105) and Invalid_func_param (0x9006); a check for one does not match the others.
            /// </summary>
            Invalid_parameter = 0x0E,
            Failure_to_kill_a_tag = 0x12,
            Failure_to_lock_a_tag = 0x13,
            Failure_to_read_a_tag = 0x15,
            Not_supported_command = 0x17,
            /// <summary>
            /// OK (0x50) is the only member whose name denotes success; the run from 0x50 upward
            /// skips 0x5A through 0x5F and 0x66.
            /// </summary>
            OK = 0x50,
            OPTION_ERROR = 0x52,
            HIGH_RETURN = 0x53,
            TAG_UNSPPORTED_OR_POWER_LOW = 0x54,
            OVER_MEMORY_OR_PC_ERROR = 0x55,
            TAG_LOCKED = 0x56,
            OPFAILED = 0x57,
            PASSWORD_ERROR_OR_TAG_NO_RESPONE = 0x58,
            LAST_CMD_COMUNICATION = 0x59,
            /// <summary>
            /// 0x60 follows 0x59 in hex, so there is a gap of six unused numbers between
            /// LAST_CMD_COMUNICATION and ONLY_WRITE_PC.
            /// </summary>
            ONLY_WRITE_PC = 0x60,
            OPFAILED_BUTUNDINE = 0x61,
            ADDRESS_ERROR = 0x62,
            READLENGTH_ERROR = 0x63,
            COMMAND_ERROR = 0x64,
            WFLASH_ERROR = 0x65,
            /// <summary>
            /// 0x67 is the highest one-byte code; 0x66 has no member.
            /// </summary>
            DATA_UNCOMPLETE = 0x67
        }
}
