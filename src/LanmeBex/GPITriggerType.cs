namespace LanmeBex
{
    /// <summary>
    /// GPI触发方式
    /// </summary>
    public enum GPITriggerType
    {  // GPITriggerType enum
      
        /// <summary>
        /// 不触发
        /// </summary>
        GPITrigger_None = 0,                                //  No trigger
        /// <summary>
        /// GPI1触发启动 GPI2触发停止
        /// </summary>
        GPITrigger_Tri1Start_Tri2Stop = 1,                  // GPI1 start; GPI2 stop
        /// <summary>
        /// GPI1触发启动 超时停止
        /// </summary>
        GPITrigger_Tri1Start_TimeoutStop = 2,               // GPI1 start; Timeout stop
        /// <summary>
        ///  GPI1 GPI2 触发启动 超时停止
        /// </summary>
        GPITrigger_Tri1OrTri2Start_TimeoutStop = 3,         // GPI1 or GPI2 start; Timeout stop

    };//End of GPITriggerType enum
   
   
}
