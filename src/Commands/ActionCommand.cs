/*
 * Defines handshake commands for action addresses, whose received-event args carry an input but no
 * result. The one-parameter form fixes the input type to DynamicData and keeps an input value. The
 * two-parameter form leaves the input type open and stores nothing itself.
 */
using Garretor.Comms.Accessors;
using Garretor.Comms.Communicators.Addresses;
using Garretor.Comms.Contracts;
using Microsoft.Extensions.Logging;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Garretor.Comms.Communicators.Commands
{
    public abstract class ActionCommand<TAddress> : HandshakeCommand<TAddress,
        ActionAddressPacket<TAddress>,
        CommandReceivedEventAgs<TAddress, DynamicData>,
        DynamicData>
    {
        /// <summary>
        /// Set from the constructor and can be replaced afterwards.
        /// </summary>
        public DynamicData InputData { get; set; }

        protected ActionCommand(ActionAddressPacket<TAddress> address,
            DynamicData input,
            TimingSetting timingSetting,
            ILogger<ActionCommand<TAddress, DynamicData>> logger)
            : base(address, timingSetting, logger)
        {
            InputData = input;
        }

    }

    public abstract class ActionCommand<TAddress, TInput> : HandshakeCommand<
        TAddress,
        ActionAddressPacket<TAddress>,
        CommandReceivedEventAgs<TAddress, TInput>,
        TInput>
    {
        /// <summary>
        /// Only forwards the address, timing and logger to the base handshake command.
        /// </summary>
        protected ActionCommand(ActionAddressPacket<TAddress> address,
            TimingSetting timingSetting,
            ILogger<ActionCommand<TAddress, TInput>> logger)
            : base(address, timingSetting, logger)
        {
        }


    }

}
