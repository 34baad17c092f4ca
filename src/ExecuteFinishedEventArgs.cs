/*
 * Holds two small types. Empty has no members and serves as the input type of commands that take
 * no input. The event args report an execution's address and its ExecuteCode.
 */
using Garretor.Comms.Accessors;
using Microsoft.Extensions.Logging;
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Garretor.Comms.Communicators
{
    public class Empty
    {
    }

    /// <summary>
    /// 句柄序列执行完成后的返回 
    /// </summary>
    /// <typeparam name="TAddress"></typeparam>
    public class ExecuteFinishedEventArgs<TAddress>
    {

        public TAddress Address { get; set; }
        public ExecuteCode Code { get; set; }



        public ExecuteFinishedEventArgs(TAddress address, ExecuteCode code)
        {
            Address = address;
            Code = code;

        }
    }
}
