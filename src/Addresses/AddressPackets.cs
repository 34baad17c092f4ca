/*
 * Holds one address packet per handshake kind. A base class holds EventBit and EventAck, and each
 * subclass adds input and return addresses, either singly or as arrays. Every property starts as a
 * no-value Address or an empty array, so an address that is never set reads as not taking part
 * instead of null.
 */
using System;

namespace Garretor.Comms.Communicators.Addresses
{
    /// <summary>
    /// 握手地址:EventBit 触发,EventAck 应答
    /// </summary>
    public abstract class HandshakeAddressPacketBase<T>
    {
        /// <summary>
        /// The communicator keys registered commands and its one-at-a-time handshake queues by this
        /// address.
        /// </summary>
        public Address<T> EventBit { get; set; } = new Address<T>();
        /// <summary>
        /// Left without a value, the sender does not wait for an acknowledge:
        /// WaitForEventAckOnAsync succeeds at once.
        /// </summary>
        public Address<T> EventAck { get; set; } = new Address<T>();
    }

    /// <summary>
    /// 有输入无返回
    /// </summary>
    public class ActionAddressPacket<T> : HandshakeAddressPacketBase<T>
    {
        public Address<T> DataInput { get; set; } = new Address<T>();
        public Address<T>[] AddressesInput { get; set; } = [];
    }

    /// <summary>
    /// 多输入无返回
    /// </summary>
    public class ActionAddressPacketMultiple<T> : HandshakeAddressPacketBase<T>
    {
        public Address<T>[] DataInputs { get; set; } = [];
    }

    /// <summary>
    /// 有输入,握手后读取 DataOutput
    /// </summary>
    public class ActionReturnAddressPacket<T> : HandshakeAddressPacketBase<T>
    {
        public Address<T> DataInput { get; set; } = new Address<T>();
        public Address<T> DataOutput { get; set; } = new Address<T>();
    }

    /// <summary>
    /// 多输入,握手后读取 DataOutput
    /// </summary>
    public class ActionReturnAddressPacketMultiple<T> : HandshakeAddressPacketBase<T>
    {
        public Address<T>[] DataInputs { get; set; } = [];
        public Address<T> DataOutput { get; set; } = new Address<T>();
    }

    /// <summary>
    /// 有输入有返回
    /// </summary>
    public class FunctionAddressPacket<T> : HandshakeAddressPacketBase<T>
    {
        public Address<T> DataInput { get; set; } = new Address<T>();
        /// <summary>
        /// In the layout handshake this address is read only when the caller's output is a
        /// DynamicData; otherwise it is ignored.
        /// </summary>
        public Address<T> DataReturn { get; set; } = new Address<T>();
    }

    /// <summary>
    /// 多输入多返回
    /// </summary>
    public class FunctionAddressPacketMultiple<T> : HandshakeAddressPacketBase<T>
    {
        public Address<T>[] DataInputs { get; set; } = [];
        /// <summary>
        /// ReadReturns reads these by index, pairing each entry with the type at the same index.
        /// </summary>
        public Address<T>[] DataReturns { get; set; } = [];
    }

    /// <summary>
    /// 无输入有返回
    /// </summary>
    public class FunctionWithoutInputAddressPacket<T> : HandshakeAddressPacketBase<T>
    {
        public Address<T> DataReturn { get; set; } = new Address<T>();
    }

    /// <summary>
    /// 无输入多返回,DataReturnTypes 给出每个返回值的类型
    /// </summary>
    public class FunctionWithoutInputAddressPacketMultiple<T> : HandshakeAddressPacketBase<T>
    {
        public Address<T>[] DataReturns { get; set; } = [];
        /// <summary>
        /// The length of this array, not of DataReturns, sets how many values ReadReturns reads.
        /// For example, types [short, int] read DataReturns[0] as a short and DataReturns[1] as an
        /// int.
        /// </summary>
        public Type[] DataReturnTypes { get; set; } = [];
    }

    /// <summary>
    /// 索引模式:输入随索引变化送出,没有 EventBit
    /// </summary>
    public class IndexAddressPacket<T>
    {
        public Address<T> Index { get; set; } = new Address<T>();
        public Address<T> DataInput { get; set; } = new Address<T>();
    }
}
