namespace Garretor.Comms.Communicators
{
    /// <summary>
    /// 时序设置(毫秒)
    /// </summary>
    public class TimingSetting
    {
        /// <summary>
        /// 写入数据后到置位 EventBit 前的同步等待
        /// </summary>
        public int TimeSpanSync { get; set; } = 10;
        /// <summary>
        /// 同一 EventBit 的任务排队等待的最长时间
        /// </summary>
        public int TimeSpanCD { get; set; } = 5000;
        /// <summary>
        /// 等待 EventAck 置位的超时(T1)
        /// </summary>
        public int TimoutEventAckOn { get; set; } = 1000;
        /// <summary>
        /// EventAck 置位后等待其复位的超时
        /// </summary>
        public int TimoutEventBitOff { get; set; } = 1000;
    }
}
