using System;
using System.Threading.Tasks;

namespace Garretor.Comms.Communicators.Commands
{
    /// <summary>
    /// Command on an address packet: builds the event args, raises <see cref="CommandReceived"/>
    /// (handlers read Input and set Result), then runs the end step of the command kind.
    /// </summary>
    public abstract class CommandBase<TAddress, TAddressPacket, TEventArgs, TInput> : CommandBase<TAddress>
        where TEventArgs : CommandReceivedEventAgsBase<TAddress, TInput>, new()
    {
        public TAddressPacket Address { get; }

        internal override Type TInputType => typeof(TInput);

        protected internal override TimingSetting TimingSetting { get; set; }

        /// <summary>
        /// 收到命令
        /// </summary>
        public event EventHandler<TEventArgs> CommandReceived;

        protected CommandBase(TAddressPacket address, TimingSetting timingSetting)
        {
            Address = address;
            TimingSetting = timingSetting;
        }

        internal override async Task HandleReceivedCommandAsync(ICommunicator<TAddress> communicator, object input)
        {
            var e = new TEventArgs();
            InitEventAgs(communicator, input, e);
            CommandReceived?.Invoke(this, e);
            await EndOfReceivedAsync(e);
        }

        /// <summary>
        /// An input that is not a TInput (none, or not decoded) reaches the handlers as default.
        /// </summary>
        protected virtual void InitEventAgs(ICommunicator<TAddress> communicator, object input, TEventArgs e)
        {
            e.Init(communicator, input is TInput value ? value : default);
        }

        internal abstract Task EndOfReceivedAsync(TEventArgs e);
    }
}
