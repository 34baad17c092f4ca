using Garretor.Comms.Accessors;
using Garretor.Timer;
using Microsoft.Extensions.Hosting;

namespace Garretor.Comms.Communicators {

    /// <summary>
    /// Hosted, disposable communicator that also exposes its typed accessor.
    /// </summary>
    public interface ICommunicator<TAddress, TWAreaEle, TConfig> : ICommunicator<TAddress>, IHostedService, System.IDisposable {

        IAccessor<TAddress, TWAreaEle, TConfig> Accessor { get; }
    }
}
