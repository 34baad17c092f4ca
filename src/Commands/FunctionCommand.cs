/*
 * Defines handshake commands that answer a request by writing a result back. On completion each
 * variant replies through the internal communicator and records the reply's Result as DataLength.
 * It then waits TimingSetting.TimeSpanSync, runs the base completion and reports the handshake
 * step SetEventAckOn. The first variant exchanges DynamicData in both directions over the input
 * and return addresses. The second has no input and only writes to the return address.
 */
using Garretor.Comms.Accessors;
using Garretor.Comms.Communicators;
using Garretor.Comms.Communicators.Addresses;
using Garretor.Comms.Contracts;
using Microsoft.Extensions.Logging;
using System;
using System.Buffers;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Garretor.Comms.Communicators.Commands
{
    public abstract class FunctionCommand<TAddress> : HandshakeCommand<TAddress,
        FunctionAddressPacket<TAddress>,
        CommandReceivedEventAgs<TAddress, DynamicData, DynamicData>,
        DynamicData>

    {
        public int DataLength { get; private set; }
        public DynamicData InputData { get; set; }
        public DynamicData OutputData { get; set; }

        public FunctionCommand(FunctionAddressPacket<TAddress> address,
            DynamicData inputData,
            DynamicData outputData,
            TimingSetting timingSetting,
            ILogger<FunctionCommand<TAddress>> logger)
            : base(address, timingSetting, logger)
        {
            InputData = inputData;
            OutputData = outputData;
        }
        /// <summary>
        /// The communicator in the event args must implement IInternalCommunicator, or the casts
        /// throw InvalidCastException.
        /// </summary>
        internal override async Task EndOfReceivedAsync(CommandReceivedEventAgs<TAddress, DynamicData, DynamicData> e)
        {


            // Replies with the request's input and e.Result, which InitEventAgs seeded with
            // OutputData.
            var replyResult = ((IInternalCommunicator<TAddress>)e.Communicator).Reply<DynamicData, DynamicData>(Address.EventBit, Address.EventAck,
                Address.DataInput, Address.DataReturn,
                e.Input, e.Result);
            DataLength = replyResult.Result;

            System.Diagnostics.Debug.WriteLine($"{DateTime.Now}:Begin delay:{TimingSetting.TimeSpanSync}");
            // The sync delay runs before the base completion, so the base step starts no earlier
            // than TimeSpanSync after the reply.
            await Task.Delay(TimingSetting.TimeSpanSync);

            // After the base completion, the status report passes single-element arrays that pair
            // DataInput with e.Input and DataReturn with e.Result.
            await base.EndOfReceivedAsync(e);

            ((IInternalCommunicator<TAddress>)e.Communicator).OnHandshakeStatusChanged(false, HandshakeStep.SetEventAckOn,
                Address.EventBit,
                Address.EventAck,
                true, true, new TAddress[] { Address.DataInput }, new TAddress[] { Address.DataReturn }, new object[] { e.Input }, new object[] { e.Result });


        }

        /// <summary>
        /// Result is set after the base initialisation, so e.Result starts out as OutputData.
        /// </summary>
        protected override void InitEventAgs(ICommunicator<TAddress> communicator, object input, CommandReceivedEventAgs<TAddress, DynamicData, DynamicData> e)
        {
            base.InitEventAgs(communicator, input, e);
            e.Result = OutputData;
        }



    }

    public abstract class FunctionCommand<TAddress, TResult> : HandshakeCommand<TAddress,
        FunctionWithoutInputAddressPacket<TAddress>,
        CommandReceivedEventAgs<TAddress, Empty, TResult>,
        Empty>

    {
        public int DataLength { get; private set; }
        public FunctionCommand(FunctionWithoutInputAddressPacket<TAddress> address, TimingSetting timingSetting, ILogger<FunctionCommand<TAddress, TResult>> logger) : base(address, timingSetting, logger)
        {
        }
        internal override async Task EndOfReceivedAsync(CommandReceivedEventAgs<TAddress, Empty, TResult> e)
        {

            // There is no input side here: DataInput is default(TAddress) and the input value is
            // null.
            var replyResult = ((IInternalCommunicator<TAddress>)e.Communicator).Reply<Empty, TResult>(Address.EventBit, Address.EventAck,
                default, Address.DataReturn, null, e.Result);
            DataLength = replyResult.Result;

            System.Diagnostics.Debug.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss:fff}:Begin delay:{TimingSetting.TimeSpanSync}");
            await Task.Delay(TimingSetting.TimeSpanSync);

            // The status report that follows passes null for the input address and value arrays,
            // so only the return side is filled.
            await base.EndOfReceivedAsync(e);

            ((IInternalCommunicator<TAddress>)e.Communicator).OnHandshakeStatusChanged(false, HandshakeStep.SetEventAckOn,
                Address.EventBit,
                Address.EventAck,
                true, true, null, new TAddress[] { Address.DataReturn }, null, new object[] { e.Result });


        }
    }


}
