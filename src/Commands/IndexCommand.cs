/*
 * Base for index-addressed commands with no closing handshake: unlike handshake commands,
 * finishing a received command sets no acknowledge bit.
 */
using Garretor.Comms.Accessors;
using Garretor.Comms.Communicators.Addresses;
using Garretor.Comms.Communicators.Commands;
using System.Threading.Tasks;

namespace Garretor.Comms.Communicators.Commands {

    public abstract class IndexCommand<TAddress, TInput> : CommandBase<TAddress, IndexAddressPacket<TAddress>, CommandReceivedEventAgs<TAddress, TInput>, TInput> {

        protected IndexCommand(IndexAddressPacket<TAddress> address, TimingSetting timingSetting) : base(address, timingSetting) { }

        /// <summary>
        /// Returns an already-completed task, so nothing follows the receipt.
        /// </summary>
        internal override async Task EndOfReceivedAsync(CommandReceivedEventAgs<TAddress, TInput> e) {
            await Task.CompletedTask;
        }
    }
}
