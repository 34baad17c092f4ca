/*
 * Declares the untyped surface that each command exposes to a communicator, plus the event args
 * handed to command handlers. Communicator and Input can only be filled through the internal Init,
 * and the three-parameter args add a settable Result.
 */
using Garretor.Comms.Accessors;
using Garretor.Comms.Communicators;
using System;
using System.Threading.Tasks;

namespace Garretor.Comms.Communicators.Commands
{
    public abstract class CommandBase<TAddress>
    {
        /// <summary>
        /// Commands start enabled.
        /// </summary>
        public virtual bool IsEnable { get; set; } = true;
        internal abstract Type TInputType { get; }
        protected internal abstract TimingSetting TimingSetting { get; set; }
        /// <summary>
        /// The input is passed as object, and TInputType states the type it is expected to have.
        /// </summary>
        internal abstract Task HandleReceivedCommandAsync(ICommunicator<TAddress> communicator, object input);
    }

    public abstract class CommandReceivedEventAgsBase<TAddress, TInput> : EventArgs
    {
        public ICommunicator<TAddress> Communicator { get; private set; }
        public TInput Input { get; private set; }

        internal void Init(ICommunicator<TAddress> communicator, TInput input)
        {
            Communicator = communicator;
            Input = input;
        }
    }

    public class CommandReceivedEventAgs<TAddress, TInput> : CommandReceivedEventAgsBase<TAddress, TInput>
    {

    }

    public class CommandReceivedEventAgs<TAddress, TInput, TResult> : CommandReceivedEventAgsBase<TAddress, TInput>
    {
        public TResult Result { get; set; }
    }

}
