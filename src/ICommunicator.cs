/*
 * Declares the full communicator as a hosted, disposable service that exposes its accessor,
 * layered over the bare ICommunicator<TAddress> that command handlers see.
 */
using Garretor.Comms.Accessors;
using Microsoft.Extensions.Hosting;

namespace Garretor.Comms.Communicators {

    public interface ICommunicator<TAddress, TEle, TConfig> : ICommunicator<TAddress>, IHostedService, System.IDisposable {

        IAccessor<TAddress, TEle, TConfig> Accessor { get; }
    }
}

namespace Garretor.Comms.Communicators {

    /// <summary>
    /// Communicator as command handlers see it.
    /// </summary>
    public interface ICommunicator<TAddress> {
    }
}
