using System;
using System.Collections.Generic;

namespace Garretor.Comms.Communicators
{
    /// <summary>
    /// 握手步骤变化;IsSender 为 true 时来自操作方,false 时来自响应方
    /// </summary>
    public class HandshakeStatusChangedEventArgs<TAddress> : EventArgs
    {
        public bool IsSender { get; }
        public HandshakeStep Step { get; }
        public TAddress EventBit { get; }
        /// <summary>
        /// Holds default when the scan loop reports GetEventAckOff, because no EventBit is known
        /// there.
        /// </summary>
        public TAddress EventAck { get; }
        public bool EventBitValue { get; }
        public bool EventAckValue { get; }
        /// <summary>
        /// May be a deferred Select over the caller's arrays, evaluated only when a handler
        /// enumerates it.
        /// </summary>
        public IEnumerable<TAddress> DataInputsAddress { get; }
        public IEnumerable<TAddress> DataReturnsAddress { get; }
        public IEnumerable<object> Inputs { get; }
        /// <summary>
        /// Null on a failed SetEventBitOff report and when the caller passes none.
        /// </summary>
        public IEnumerable<object> Returns { get; }

        public HandshakeStatusChangedEventArgs(bool isSender, HandshakeStep step, TAddress eventBit, TAddress eventAck, bool eventBitValue, bool eventAckValue,
            IEnumerable<TAddress> dataInputsAddress, IEnumerable<TAddress> dataReturnsAddress, IEnumerable<object> inputs, IEnumerable<object> returns)
        {
            IsSender = isSender;
            Step = step;
            EventBit = eventBit;
            EventAck = eventAck;
            EventBitValue = eventBitValue;
            EventAckValue = eventAckValue;
            DataInputsAddress = dataInputsAddress;
            DataReturnsAddress = dataReturnsAddress;
            Inputs = inputs;
            Returns = returns;
        }
    }
}
