/*
 * Base for commands answered by a handshake. When a received command ends, it asks the
 * communicator to set EventAck on, passing the EventBit-off timeout. It also gives a way to report
 * that EventBit did not go off in time, for subclasses and outside listeners.
 */
using Garretor.Comms.Communicators.Addresses;
using Garretor.Comms.Communicators.Commands;
using Microsoft.Extensions.Logging;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace Garretor.Comms.Communicators.Commands {

    public abstract class HandshakeCommand<TAddress, TAddressPacket, TCommandReceivedEventAgs, TInput> : CommandBase<TAddress, TAddressPacket, TCommandReceivedEventAgs, TInput>
        where TAddressPacket : HandshakeAddressPacketBase<TAddress>
        where TCommandReceivedEventAgs : CommandReceivedEventAgsBase<TAddress, TInput>, new( ) {

        private readonly ILogger _logger;

        public HandshakeCommand(TAddressPacket address, TimingSetting timingSetting, ILogger<HandshakeCommand<TAddress, TAddressPacket, TCommandReceivedEventAgs, TInput>> logger) : base(address, timingSetting) {
            // A logger is required because SetEventBitOffTimout always writes a warning through
            // it.
            System.Check.NotNull(logger, nameof(logger));
            _logger = logger;
        }

        internal override async Task EndOfReceivedAsync(TCommandReceivedEventAgs e) {
            ((IInternalCommunicator<TAddress>)e.Communicator).EventAckOn(Address.EventAck, TimingSetting.TimoutEventBitOff);
            await Task.CompletedTask;
        }

        public event EventHandler EventBitOffTimout;

        /// <summary>
        /// Logs a warning with the address serialized to JSON, runs the subclass hook first, then
        /// raises EventBitOffTimout for outside subscribers.
        /// </summary>
        internal void SetEventBitOffTimout() {
            _logger.LogWarning($"EventBit off 超时,地址:{this.Address.ToJson(null)}");
            this.OnEventBitOffTimout();
            EventBitOffTimout?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnEventBitOffTimout() { }
    }
}
