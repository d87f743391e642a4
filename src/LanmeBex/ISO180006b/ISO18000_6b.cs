namespace LanmeBex.ISO180006b
{
    /// <summary>
    /// ISO18000-6B Delimite
    /// </summary>
    public enum ISO180006B_Delimiter
    {
        /// <summary>
        /// 10us
        /// </summary>
        ISO180006B_Delimiter1 = 1,
        /// <summary>
        /// 40us
        /// </summary>
        ISO180006B_Delimiter4 = 4
    }

    /// <summary>
    /// ISO18000-6B调试深度模式
    /// </summary>
    public enum ISO180006B_ModulationDepth
    {
        /// <summary>
        /// 99%    高
        /// </summary>
        ISO180006B_ModulationDepth99percent,
        /// <summary>
        /// 11%    低
        /// </summary>
        ISO180006B_ModulationDepth11percent
    }

    /// <summary>
    /// ISO180006B 标签的存储区域
    /// </summary>
    public enum MemBank
    {
        /// <summary>
        /// ISO180006B 标签语句区
        /// </summary>
        ISO180006BMEM = 4
    }
    /// <summary>
    /// IS06180006B 过滤模式
    /// </summary>
    public enum SelectOp
    {
        /// <summary>
        /// IS06180006B_TagFilter特征码判断逻辑= 
        /// </summary>
        EQUALS = 0,
        /// <summary>
        /// IS06180006B_TagFilter特征码判断逻辑!= 
        /// </summary>
        NOTEQUALS,
        /// <summary>
        /// IS06180006B_TagFilter特征码判断逻辑＜
        /// </summary>
        LESSTHAN,
        /// <summary>
        /// IS06180006B_TagFilter特征码判断逻辑＞
        /// </summary>
        GREATERTHAN
    }
}
