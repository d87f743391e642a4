namespace ThingMagic
{
    /// <summary>
    /// 协议枚举类型
    /// </summary>
    public enum TagProtocol
    {
        /// <summary>
        /// 无效协议
        /// </summary>
        NONE = 0x00,
        /// <summary>
        /// Gen2协议标准
        /// </summary>
        GEN2 = 0x01,
        /// <summary>
        /// ISO18000-6B标准
        /// </summary>
        ISO180006B = 0x02,
        /// <summary>
        ///  UCODE协议标准
        /// </summary>
        ISO180006B_UCODE = 0x03,
        /// <summary>
        ///  IPX64专用协议
        /// </summary>
        IPX64 = 0x04,
        /// <summary>
        ///  IPX256专用协议
        /// </summary>
        IPX256 = 0x05,
        /// <summary>
        /// GB/T29768协议
        /// </summary>
        GB = 0x07
    };//end of TagProtocol

    /// <summary>
    ///  与读写器的流格式类型
    /// </summary>
    internal enum StreamType
    {
        /// <summary>
        /// 与读写器通讯的链路层采用串口RS232
        /// </summary>
        bySerial = 0,
        /// <summary>
        /// 与读写器通讯的链路层采用网口TCP/IP4
        /// </summary>
        byTcp = 1,
        /// <summary>
        /// 为保留项
        /// </summary>
        byPci = 2
    };
}
