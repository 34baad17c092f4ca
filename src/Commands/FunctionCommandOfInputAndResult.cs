/*
 * Finishes the responder side of a function-style handshake once a command has been received. It
 * passes the input and the result to the communicator's Reply and stores the integer that Reply
 * returns. It then waits the sync interval and lets the base class set EventAck on, then reports
 * that step.
 */
using Garretor.Comms.Accessors;
using Garretor.Comms.Communicators.Addresses;
using Garretor.Comms.Communicators.Commands;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Garretor.Comms.Communicators.Commands {

    public abstract class FunctionCommand<TAddress, TInput, TResult> : HandshakeCommand<TAddress, FunctionAddressPacket<TAddress>, CommandReceivedEventAgs<TAddress, TInput, TResult>, TInput> {

        public int DataLength { get; private set; }

        public FunctionCommand(FunctionAddressPacket<TAddress> address, TimingSetting timingSetting, ILogger<FunctionCommand<TAddress, TInput, TResult>> logger) : base(address, timingSetting, logger) {
        }

        internal override async Task EndOfReceivedAsync(CommandReceivedEventAgs<TAddress, TInput, TResult> e) {

            var executeResult = ((IInternalCommunicator<TAddress>)e.Communicator).Reply<TInput, TResult>(this.Address.EventBit, this.Address.EventAck, this.Address.DataInput, this.Address.DataReturn, e.Input, e.Result);
            // DataLength holds the Result of Reply's ExecuteResult, and its setter is private to
            // this class.
            this.DataLength = executeResult.Result;

            System.Diagnostics.Debug.WriteLine($"{DateTime.Now}:Begin delay:{TimingSetting.TimeSpanSync}");
            // The delay runs before base.EndOfReceivedAsync, so EventAck is raised only after
            // TimeSpanSync has passed since the reply was written.
            await Task.Delay(TimingSetting.TimeSpanSync);
            // The status event below fires only after the base call returns, reporting
            // SetEventAckOn with both bits true and the single input and result pair.
            await base.EndOfReceivedAsync(e);

            ((IInternalCommunicator<TAddress>)e.Communicator).OnHandshakeStatusChanged(false, HandshakeStep.SetEventAckOn,
                  Address.EventBit,
                  Address.EventAck,
                  eventBitValue: true,
                  eventAckValue: true,
                  dataInputsAddress: new[] { (TAddress)Address.DataInput },
                  dataReturnsAddress: new[] { (TAddress)Address.DataReturn },
                  inputs: new object[] { e.Input },
                  returns: new object[] { e.Result });
        }
    }
}
