/*
 * Declares the communicator operations that commands reach by casting their event's Communicator:
 * setting EventAck with a timeout, replying with input and result, and reporting handshake
 * progress.
 */
using Garretor.Comms.Accessors;
using System.Collections.Generic;

namespace Garretor.Comms.Communicators {

    public interface IInternalCommunicator<TAddress> {
        ExecuteResult EventAckOn(TAddress eventAck, int timeout);
        ExecuteResult<int> Reply<TInput, TResult>(TAddress eventBit, TAddress eventAck, TAddress dataInput, TAddress dataReturn, TInput input, TResult result);

        /// <summary>
        /// The optional parameters default to false or null, so callers pass only the bits and data
        /// that apply to the reported step.
        /// </summary>
        void OnHandshakeStatusChanged(bool isSender, HandshakeStep step, TAddress eventBitAddress, TAddress eventAckAddress,
            bool eventBitValue = false,
            bool eventAckValue = false,
            IEnumerable<TAddress> dataInputsAddress = null,
            IEnumerable<TAddress> dataReturnsAddress = null,
            IEnumerable<object> inputs = null,
            IEnumerable<object> returns = null);
    }
}
