namespace LanmeBex
{
    /// <summary>
    /// 射频协议
    /// </summary>
    public enum TagProtocol
    {
        /// <summary>
        /// 无效协议
        /// </summary>
        NONE = 0x00,
        /// <summary>
        /// 射频诊断工具
        /// </summary>
        DIAGNOSTIC = 0x01,
        /// <summary>
        /// EPC0标准
        /// </summary>
        EPC0 = 0x02,
        /// <summary>
        /// EPC1协议标准
        /// </summary>
        EPC1 = 0x03,
        /// <summary>
        /// ISO18000-6B&ISO18000-6C一代协议标准
        /// </summary>
        GEN2 = 0x04,
        /// <summary>
        /// ISO18000-6B标准
        /// </summary>
        ISO180006B = 0x05,
        /// <summary>
        /// ISO18000-6B已经API封装成Gen2协议标准
        /// </summary>
        ISO180006B_UCODE = 0x06,
        /// <summary>
        /// 专用协议1
        /// </summary>
        IPX64 = 0x07,
        /// <summary>
        /// 专用协议2
        /// </summary>
        IPX256 = 0x08
    }
}
