namespace LanmeBex
{
    /// <summary>
    /// 数据过滤器接口
    /// </summary>
    public interface TagFilter
    {
        /* ISO18000-6B TagFilter interface Definition */
        /// <summary>
        /// 要过滤的标签数据存储数据的Bank区域
        /// </summary>
        int FilterBank { get; }

        /// <summary>
        /// 起始Byte地址
        /// </summary>
        int FilterAddress { get; }

        /// <summary>
        /// 数据截取的长度
        /// </summary>
        int FilterLength { get; }


        /// <summary>
        /// 用于比较的数据流
        /// </summary>
        byte[] FilterData { get; }

        /// <summary>
        /// 是否搜索到不包含关键字的标签
        /// </summary>
        bool IsInvert { get; }
    }
}
