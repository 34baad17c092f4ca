/*
 * Abstract command that holds two caller-set values of its address type parameter.
 */
#nullable enable

namespace Garretor.Comms.Communicators.Commands
{
    public abstract class IndexCommand<TAddress> : CommandBase<TAddress>
    {
        public TAddress Index { get; set; }
            
        public TAddress DataInput { get; set; }
    }
}
