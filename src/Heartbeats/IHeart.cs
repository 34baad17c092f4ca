using System.Threading;
using System.Threading.Tasks;

namespace Garretor.Comms.Heartbeats
{
    /// <summary>
    /// 心跳:远端是否在线. Handed in by the caller; needed only when HeartbeatConfig.Enable.
    /// </summary>
    public interface IHeart
    {
        bool RemoteIsOnline { get; }
        Task StartAsync(CancellationToken cancellationToken);
        Task StopAsync(CancellationToken cancellationToken);
    }
}
