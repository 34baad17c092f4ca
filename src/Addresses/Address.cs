/*
 * Wraps an address value with a flag telling whether the address takes part in a handshake.
 * Implicit conversions let a raw value stand where an Address is expected, and back again.
 * Equality and hashing include the flag, so these addresses work as dictionary keys and compare by
 * value.
 */
using System;
using System.Collections.Generic;

namespace Garretor.Comms.Communicators.Addresses
{
    /// <summary>
    /// 通讯地址;没有值时表示该地址不参与(如无应答、无输入)
    /// </summary>
    public class Address<T>
    {
        public T Value { get; }
        public bool HasValue { get; }

        /// <summary>
        /// HasValue stays false and Value stays default(T).
        /// </summary>
        public Address()
        {
        }

        public Address(T value)
        {
            Value = value;
            HasValue = true;
        }

        public static implicit operator Address<T>(T value) => new Address<T>(value);

        /// <summary>
        /// A no-value address converts to default(T) rather than throwing.
        /// </summary>
        public static implicit operator T(Address<T> address) => address.Value;

        /// <summary>
        /// A no-value address never equals one that holds default(T), because HasValue is compared
        /// too.
        /// </summary>
        public override bool Equals(object obj) =>
            obj is Address<T> other && HasValue == other.HasValue && EqualityComparer<T>.Default.Equals(Value, other.Value);

        /// <summary>
        /// Every no-value address hashes to 0.
        /// </summary>
        public override int GetHashCode() => HasValue ? EqualityComparer<T>.Default.GetHashCode(Value) : 0;

        public override string ToString() => HasValue ? Value.ToString() : "(none)";
    }
}
