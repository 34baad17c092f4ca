/*
 * Holds the settings the communicator reads. They cover default handshake timing, the online-check
 * switches, heartbeat use, clearing of input after an acknowledge, and EventAck tracing.
 */
namespace Garretor.Comms.Communicators
{
    /// <summary>
    /// 通讯器配置
    /// </summary>
    public class CommunicatorConfig<TAddress>
    {
        /// <summary>
        /// Used whenever a registered command or a handshake call supplies no timing of its own.
        /// </summary>
        public TimingSetting TimingSetting { get; set; } = new TimingSetting();
        public ScanEventAcksLogConfig<TAddress> ScanEventAcksLog { get; set; } = new ScanEventAcksLogConfig<TAddress>();
        /// <summary>
        /// With EnableHandshakeReport set, QueueAsync skips the online check and always runs the
        /// handshake.
        /// </summary>
        public IgnoreRemoteStatusConfig IgnoreRemoteStatus { get; set; } = new IgnoreRemoteStatusConfig();
        public HeartbeatConfig HeartbeatConfig { get; set; } = new HeartbeatConfig();
        /// <summary>
        /// 收到应答后清除输入数据
        /// </summary>
        public bool AutoClearDataInput { get; set; }
        /// <summary>
        /// 监视 EventAck 在 TimoutEventBitOff 内复位
        /// </summary>
        public bool ScanNotCommandBitOffTimeout { get; set; }
    }

    /// <summary>
    /// 握手跟踪日志;Addresses 为空时多数调用跟踪所有 EventAck
    /// </summary>
    public class ScanEventAcksLogConfig<TAddress>
    {
        public bool Enable { get; set; }
        public TAddress[] Addresses { get; set; } = [];
    }

    public class IgnoreRemoteStatusConfig
    {
        /// <summary>
        /// 握手报告时忽略远端在线状态
        /// </summary>
        public bool EnableHandshakeReport { get; set; }
    }

    public class HeartbeatConfig
    {
        /// <summary>
        /// When false, the remote counts as online at all times. When true, the communicator's
        /// constructor requires a heart.
        /// </summary>
        public bool Enable { get; set; }
    }
}
