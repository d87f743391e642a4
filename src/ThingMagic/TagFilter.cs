namespace ThingMagic
{
    /// <summary>
    /// 过滤器接口
    /// </summary>
    public interface TagFilter
    {
        /* TagFilter interface Definition */
        /// <summary>
        /// 判断标签数据是否符合过滤条件
        /// </summary>
        bool Matches(TagData t);
    }//end of TagFilter

}
