/*
 * Adds send-and-acknowledge operations to the communicator. Each one writes input values, runs an
 * event-bit and acknowledge handshake, may read a return address, and then switches the event bit
 * back off. Every overload either runs this sequence itself or reshapes its arguments into arrays
 * and forwards them to one that does. After the handshake, each running body optionally logs at
 * trace level, clears the event bit and raises OnHandshakeStatusChanged with step SetEventBitOff.
 * The return-value variants also read through GetData and raise ReadReturn after a successful
 * read. Each group has a Force form that calls ReportHandshakeWithEventBitResultForceAsync and
 * WriteBoolForce where the plain form calls ReportHandshakeWithEventBitResultAsync and WriteBool.
 */
using Garretor.Comms.Accessors;
using Garretor.Comms.Communicators.Addresses;
using Garretor.Comms.Heartbeats;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace Garretor.Comms.Communicators
{
    /// <summary>
    /// 默认通讯器,执行会通过写入EventBit发送通知(与 <see cref="DefaultNoInteractionCommunicator{TAddress, TEle, TConfig}"/> 配合使用)
    /// </summary>
    /// <typeparam name="TAddress"></typeparam>
    /// <typeparam name="TEle"></typeparam>
    /// <typeparam name="TConfig"></typeparam>
    public partial class DefaultCommunicator<TAddress, TEle, TConfig>
        : DefaultNoInteractionCommunicator<TAddress, TEle, TConfig>,
        ICommunicator<TAddress, TEle, TConfig>,
        ICommunicator<TAddress>,
        IInternalCommunicator<TAddress>
        where TAddress : struct
        where TEle : Enum
        where TConfig : CommunicatorConfig<TAddress>, new()
    {
        #region 发送数据接收数据(无返回值,非强制)

        /// <summary>
        /// 写入数据并等待EventAck的EventBit被关闭
        /// </summary>
        /// <param name="addressPacket"></param>
        /// <param name="inputs"></param>
        /// <param name="timingSetting"></param>
        /// <returns></returns>
        /// <exception cref="DeviceCommunicationException"></exception>
        public async Task<ExecuteResult<bool>> SendDataNoEventBitOffAsync(ActionAddressPacketMultiple<TAddress> addressPacket, IEnumerable<object> inputs, TimingSetting timingSetting)
        {
            // Runs the whole handshake for the packet with its event bit, acknowledge address and
            // data input addresses. The return-address argument is null because this overload
            // reads nothing back. inputs is copied to an array here, but the original sequence is
            // passed again to the status event below, so a lazy sequence is enumerated twice.
            var result = await ReportHandshakeWithEventBitResultAsync(addressPacket.EventBit, addressPacket.EventAck, addressPacket.DataInputs, null, inputs.ToArray(), timingSetting);
            // Trace logging needs the feature enabled and this acknowledge address listed, so an
            // empty address list logs nothing here. The single-input overload below treats an
            // empty list as every address instead. The message text and the ToJson serialization
            // are built after this config check but before the logger applies its own level
            // filter.
            if (Config.ScanEventAcksLog.Enable &&
                Config.ScanEventAcksLog.Addresses.Contains(addressPacket.EventAck.Value))
            {
                _logger.LogTrace(string.Format("拿到通知结果,Address:{0},result:{1}", addressPacket.EventAck!, result.ToJson()));
            }
            // The event bit is written false whatever code the handshake returned, so a failed
            // handshake still ends with the bit cleared. If the awaited call throws, execution
            // never reaches this write.
            Accessor.SignalAccessor.WriteBool(addressPacket.EventBit.Value, false);
            // Reports the SetEventBitOff step with the handshake's bool result, the raw values of
            // the input addresses and the inputs. Both return arguments are null because this
            // overload has no return address.
            OnHandshakeStatusChanged(true, HandshakeStep.SetEventBitOff, addressPacket.EventBit, addressPacket.EventAck,
                false, result.Result, addressPacket.DataInputs.Select(a => a.Value), null, inputs, null);
            if (Config.ScanEventAcksLog.Enable &&
                Config.ScanEventAcksLog.Addresses.Contains(addressPacket.EventAck.Value))
            {
                _logger.LogTrace(string.Format("内部任务完成,Address:{0},result:{1}", addressPacket.EventAck!, result.ToJson()));
            }
            // The handshake result is returned as it came back; clearing the bit does not change
            // its code.
            return result;
        }

        ///<inheritdoc cref="SendDataNoEventBitOffAsync(ActionAddressPacketMultiple{TAddress}, IEnumerable{object}, TimingSetting)"/>
        public async Task<ExecuteResult<bool>> SendDataNoEventBitOffAsync<TInput>(ActionAddressPacket<TAddress> addressPacket, TInput input, TimingSetting timingSetting)
        {
            // Wraps the single address and value into one-element arrays for the shared handshake.
            // The null-forgiving operators only silence compiler warnings, so a null DataInput or
            // input still becomes an array element holding null.
            var result = await ReportHandshakeWithEventBitResultAsync(addressPacket.EventBit, addressPacket.EventAck, [addressPacket.DataInput!], null, [input!], timingSetting);
            // Unlike the multiple-input overload, an empty address list here logs every
            // acknowledge address, while a non-empty list limits logging to the addresses listed.
            if (Config.ScanEventAcksLog.Enable && (Config.ScanEventAcksLog.Addresses.Length == 0 || Config.ScanEventAcksLog.Addresses.Contains(addressPacket.EventAck.Value)))
            {
                _logger.LogTrace(string.Format("拿到通知结果,Address:{0},result:{1}", addressPacket.EventAck!, result.ToJson()));
            }
            // Cleared after the handshake regardless of its outcome, the same as in the
            // multiple-input overload.
            Accessor.SignalAccessor.WriteBool(addressPacket.EventBit.Value, false);
            // New one-element arrays are built from the same packet and input, so the event
            // receives the values the handshake received.
            OnHandshakeStatusChanged(true, HandshakeStep.SetEventBitOff, addressPacket.EventBit, addressPacket.EventAck,
                false, result.Result, [addressPacket.DataInput!], null, [input!], null);
            if (Config.ScanEventAcksLog.Enable && (Config.ScanEventAcksLog.Addresses.Length == 0 || Config.ScanEventAcksLog.Addresses.Contains(addressPacket.EventAck.Value)))
            {
                _logger.LogTrace(string.Format("内部任务完成,Address:{0},result:{1}", addressPacket.EventAck!, result.ToJson()));
            }
            return result;
        }
        #endregion

        #region 发送数据接收数据(无返回值,强制)

        /// <summary>
        /// 写入数据并等待EventAck的EventBit被关闭,如果已开启手动任务,则强制保留写入,并写入对应地址的寄存器和线圈中,否则进入队列等待写入
        /// </summary>
        /// <param name="addressPacket"></param>
        /// <param name="inputs"></param>
        /// <param name="timingSetting"></param>
        /// <returns></returns>
        /// <exception cref="DeviceCommunicationException"></exception>
        public async Task<ExecuteResult<bool>> SendDataNoEventBitOffForceAsync(ActionAddressPacketMultiple<TAddress> addressPacket, IEnumerable<object> inputs, TimingSetting timingSetting)
        {
            // Follows the same sequence as the non-forced multiple-input overload, but the
            // handshake goes through its Force variant.
            var result = await ReportHandshakeWithEventBitResultForceAsync(addressPacket.EventBit, addressPacket.EventAck, addressPacket.DataInputs, null, inputs.ToArray(), timingSetting);
            if (Config.ScanEventAcksLog.Enable &&
                Config.ScanEventAcksLog.Addresses.Contains(addressPacket.EventAck.Value))
            {
                _logger.LogTrace(string.Format("拿到通知结果,Address:{0},result:{1}", addressPacket.EventAck!, result.ToJson()));
            }
            // Uses WriteBoolForce rather than WriteBool, so the final bit write takes the same
            // forced path as the handshake.
            Accessor.SignalAccessor.WriteBoolForce(addressPacket.EventBit.Value, false);
            OnHandshakeStatusChanged(true, HandshakeStep.SetEventBitOff, addressPacket.EventBit, addressPacket.EventAck,
                false, result.Result, addressPacket.DataInputs.Select(a => a.Value), null, inputs, null);
            if (Config.ScanEventAcksLog.Enable &&
                Config.ScanEventAcksLog.Addresses.Contains(addressPacket.EventAck.Value))
            {
                _logger.LogTrace(string.Format("内部任务完成,Address:{0},result:{1}", addressPacket.EventAck!, result.ToJson()));
            }
            return result;
        }

        ///<inheritdoc cref="SendDataNoEventBitOffForceAsync(ActionAddressPacketMultiple{TAddress}, IEnumerable{object}, TimingSetting)"/>
        public async Task<ExecuteResult<bool>> SendDataNoEventBitOffForceAsync<TInput>(ActionAddressPacket<TAddress> addressPacket, TInput input, TimingSetting timingSetting)
        {
            // The one-element arrays are built once and shared by the handshake and the status
            // event, so both see the same instances.
            Address<TAddress>[] addressesInput = [addressPacket.DataInput!];
            object[] inputs = [input!];
            var result = await ReportHandshakeWithEventBitResultForceAsync(addressPacket.EventBit, addressPacket.EventAck, addressesInput, null, inputs, timingSetting);
            // This forced single-input overload logs only for listed addresses, so an empty list
            // logs nothing, unlike the non-forced single-input overload.
            if (Config.ScanEventAcksLog.Enable && Config.ScanEventAcksLog.Addresses.Contains(addressPacket.EventAck.Value))
            {
                _logger.LogTrace(string.Format("拿到通知结果,Address:{0},result:{1}", addressPacket.EventAck!, result.ToJson()));
            }
            // Cleared with the forced write whatever the handshake returned.
            Accessor.SignalAccessor.WriteBoolForce(addressPacket.EventBit.Value, false);
            OnHandshakeStatusChanged(true, HandshakeStep.SetEventBitOff, addressPacket.EventBit, addressPacket.EventAck,
                false, result.Result, addressesInput.Select(a => a.Value), null, inputs, null);
            if (Config.ScanEventAcksLog.Enable && Config.ScanEventAcksLog.Addresses.Contains(addressPacket.EventAck.Value))
            {
                _logger.LogTrace(string.Format("内部任务完成,Address:{0},result:{1}", addressPacket.EventAck!, result.ToJson()));
            }
            return result;
        }
        #endregion

        #region 发送数据接收数据(带返回值,非强制)

        /// <summary>
        /// 写入数据并等待EventAck的EventBit被关闭,然后读取返回地址的数据
        /// </summary>
        /// <typeparam name="TInput"></typeparam>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="eventBit"></param>
        /// <param name="eventAck"></param>
        /// <param name="addressesInput"></param>
        /// <param name="inputs"></param>
        /// <param name="addressReturn"></param>
        /// <param name="timingSetting"></param>
        /// <returns></returns>
        /// <exception cref="DeviceCommunicationException"></exception>
        public async Task<ExecuteResult<TResult>> SendDataNoEventBitOffAsync<TInput, TResult>(Address<TAddress> eventBit, Address<TAddress> eventAck, Address<TAddress>[] addressesInput, object[] inputs, Address<TAddress> addressReturn, TimingSetting timingSetting)
        {
            // Runs the handshake with a null return-address argument. The return value is read
            // separately afterwards through GetData, and only when the handshake reports success.
            var sendResult = await ReportHandshakeWithEventBitResultAsync(eventBit, eventAck, addressesInput, null, inputs, timingSetting);
            if (Config.ScanEventAcksLog.Enable && (Config.ScanEventAcksLog.Addresses.Length == 0 || Config.ScanEventAcksLog.Addresses.Contains(eventAck.Value)))
            {
                _logger.LogTrace(string.Format("拿到通知结果,Address:{0},result:{1}", eventAck!, sendResult.ToJson()));
            }
            ExecuteResult<TResult> innerResult;
            // Only a Success code leads to the read; any other code skips reading entirely.
            if (sendResult.Code == ExecuteCode.Success)
            {
                innerResult = GetData<TResult>(addressReturn);
                // ReadReturn is reported only when the read itself succeeds. A failed read is
                // still returned to the caller with its own code, just without this event.
                if (innerResult.Code == ExecuteCode.Success)
                {
                    OnHandshakeStatusChanged(true, HandshakeStep.ReadReturn, eventBit, eventAck,
                        false, sendResult.Result, addressesInput.Select(a => a.Value), [addressReturn], inputs, [innerResult.Result]);
                }
            }
            else
            {
                // The handshake's code is carried into the typed result with default(TResult), for
                // example null for a reference type or 0 for int, so callers must check Code
                // rather than Result.
                innerResult = new ExecuteResult<TResult>(sendResult.Code, default);
            }
            // The bit is cleared only after the return address has been read, so the read happens
            // while the event bit is still set. This write runs on both the success and the
            // failure path.
            Accessor.SignalAccessor.WriteBool(eventBit.Value, false);
            // The read value is attached whenever the handshake succeeded, even if the read
            // failed, in which case it is whatever Result the failed read carried. When the
            // handshake failed, null is passed.
            OnHandshakeStatusChanged(true, HandshakeStep.SetEventBitOff, eventBit, eventAck,
                 false, sendResult.Result, addressesInput.Select(a => a.Value), [addressReturn], inputs, sendResult.Code == ExecuteCode.Success ? [innerResult.Result] : null);
            if (Config.ScanEventAcksLog.Enable && (Config.ScanEventAcksLog.Addresses.Length == 0 || Config.ScanEventAcksLog.Addresses.Contains(eventAck.Value)))
            {
                // Logs innerResult rather than sendResult, so the message shows the read outcome
                // or the propagated handshake code.
                _logger.LogTrace(string.Format("内部任务完成,Address:{0},result:{1}", eventAck!, innerResult.ToJson()));
            }
            return innerResult;
        }

        /// <summary>
        /// 写入数据并等待EventAck的EventBit被关闭,然后读取返回地址的数据
        /// </summary>
        /// <typeparam name="TInput"></typeparam>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="eventBit"></param>
        /// <param name="eventAck"></param>
        /// <param name="addressesInput"></param>
        /// <param name="inputs"></param>
        /// <param name="addressReturn"></param>
        /// <param name="timingSetting"></param>
        /// <returns></returns>
        /// <exception cref="DeviceCommunicationException"></exception>
        public async Task<ExecuteResult<TResult>> SendDataNoEventBitOffAsync<TInput, TResult>(Address<TAddress> eventBit, Address<TAddress> eventAck, IEnumerable<Address<TAddress>> addressesInput, IEnumerable<object> inputs, Address<TAddress> addressReturn, TimingSetting timingSetting)
        {
            // Materializes both sequences once into arrays, which the core overload uses for the
            // handshake and for its repeated Select calls.
            return await SendDataNoEventBitOffAsync<TInput, TResult>(eventBit, eventAck, addressesInput.ToArray(), inputs.ToArray(), addressReturn, timingSetting);
        }

        ///<inheritdoc cref="SendDataNoEventBitOffAsync{TInput, TResult}(Address{TAddress}, Address{TAddress}, Address{TAddress}, Address{TAddress}, object, TimingSetting)"/>
        public async Task<ExecuteResult<TResult>> SendDataNoEventBitOffAsync<TInput, TResult>(Address<TAddress> eventBit, Address<TAddress> eventAck, Address<TAddress>[] addressesInput, Address<TAddress> addressReturn, TInput input, TimingSetting timingSetting)
        {
            // Wraps the single input into a one-element array. addressesInput is forwarded as
            // given, so its length is not compared with the single input here.
            return await SendDataNoEventBitOffAsync<TInput, TResult>(eventBit, eventAck, addressesInput, [input!], addressReturn, timingSetting);
        }

        /// <summary>
        /// 写入数据并等待EventAck的EventBit被关闭,然后读取返回地址的数据
        /// </summary>
        /// <typeparam name="TInput"></typeparam>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="addressPacket"></param>
        /// <param name="inputs"></param>
        /// <param name="timingSetting"></param>
        /// <returns></returns>
        /// <exception cref="DeviceCommunicationException"></exception>
        public async Task<ExecuteResult<TResult>> SendDataNoEventBitOffAsync<TInput, TResult>(ActionReturnAddressPacketMultiple<TAddress> addressPacket, IEnumerable<object> inputs, TimingSetting timingSetting)
        {
            // Maps the packet onto the core overload: DataInputs become the input addresses and
            // DataOutput becomes the address read back after the handshake.
            return await SendDataNoEventBitOffAsync<TInput, TResult>(addressPacket.EventBit, addressPacket.EventAck, addressPacket.DataInputs, inputs.ToArray(), addressPacket.DataOutput, timingSetting);
        }

        /// <summary>
        /// 写入数据并等待EventAck的EventBit被关闭,然后读取返回地址的数据
        /// </summary>
        /// <typeparam name="TInput"></typeparam>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="addressPacket"></param>
        /// <param name="inputs"></param>
        /// <param name="timingSetting"></param>
        /// <returns></returns>
        /// <exception cref="DeviceCommunicationException"></exception>
        public async Task<ExecuteResult<TResult>> SendDataNoEventBitOffAsync<TInput, TResult>(ActionReturnAddressPacket<TAddress> addressPacket, TInput input, TimingSetting timingSetting)
        {
            // Goes through the private single-address overload below, which turns a missing
            // DataInput into empty arrays instead of an array element holding null.
            return await SendDataNoEventBitOffAsync<TInput, TResult>(addressPacket.EventBit, addressPacket.EventAck, addressPacket.DataInput, addressPacket.DataOutput, input!, timingSetting);
        }

        ///<inheritdoc cref="SendDataNoEventBitOffAsync{TInput, TResult}(Address{TAddress}, Address{TAddress}, IEnumerable{Address{TAddress}}, IEnumerable{object}, Address{TAddress}, TimingSetting)"/>
        private async Task<ExecuteResult<TResult>> SendDataNoEventBitOffAsync<TInput, TResult>(Address<TAddress> eventBit, Address<TAddress> eventAck, Address<TAddress>? addressesInput, Address<TAddress> addressReturn, TInput input, TimingSetting timingSetting)
        {
            // An absent input address (null or without a value) sends no input: both arrays are
            // empty.
            bool hasInput = addressesInput?.HasValue == true;
            // The empty arrays still go through the full handshake, read-back and bit clearing. A
            // packet without an input address therefore still triggers the handshake and reads the
            // return address, with no input addresses or values passed.
            return await SendDataNoEventBitOffAsync<TInput, TResult>(eventBit, eventAck, hasInput ? [addressesInput!] : [], hasInput ? [input!] : [], addressReturn, timingSetting);
        }
        #endregion

        #region 发送数据接收数据(带返回值,强制)

        /// <summary>
        /// 写入数据并等待EventAck的EventBit被关闭,如果已开启手动任务,则强制保留写入,并写入对应地址的寄存器和线圈中,否则进入队列等待写入
        /// </summary>
        /// <typeparam name="TInput"></typeparam>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="eventBit"></param>
        /// <param name="eventAck"></param>
        /// <param name="addressesInput"></param>
        /// <param name="inputs"></param>
        /// <param name="addressReturn"></param>
        /// <param name="timingSetting"></param>
        /// <returns></returns>
        /// <exception cref="DeviceCommunicationException"></exception>
        public async Task<ExecuteResult<TResult>> SendDataNoEventBitOffForceAsync<TInput, TResult>(Address<TAddress> eventBit, Address<TAddress> eventAck, Address<TAddress>[] addressesInput, object[] inputs, Address<TAddress> addressReturn, TimingSetting timingSetting)
        {
            // This is the forced version of the core return overload. The handshake uses the Force
            // variant and the bit is cleared with WriteBoolForce, while the read-back through
            // GetData is the same as in the non-forced path.
            var sendResult = await ReportHandshakeWithEventBitResultForceAsync(eventBit, eventAck, addressesInput, null, inputs, timingSetting);
            if (Config.ScanEventAcksLog.Enable && (Config.ScanEventAcksLog.Addresses.Length == 0 || Config.ScanEventAcksLog.Addresses.Contains(eventAck.Value)))
            {
                _logger.LogTrace(string.Format("拿到通知结果,Address:{0},result:{1}", eventAck!, sendResult.ToJson()));
            }
            ExecuteResult<TResult> innerResult;
            // As in the non-forced path, the return address is read only on a Success code.
            if (sendResult.Code == ExecuteCode.Success)
            {
                innerResult = GetData<TResult>(addressReturn);
                if (innerResult.Code == ExecuteCode.Success)
                {
                    OnHandshakeStatusChanged(true, HandshakeStep.ReadReturn, eventBit, eventAck,
                        false, sendResult.Result, addressesInput.Select(a => a.Value), [addressReturn], inputs, [innerResult.Result]);
                }
            }
            else
            {
                // A non-success handshake code is propagated with default(TResult) as the value.
                innerResult = new ExecuteResult<TResult>(sendResult.Code, default);
            }
            // Cleared with the forced write after any read, on both the success and the failure
            // path.
            Accessor.SignalAccessor.WriteBoolForce(eventBit.Value, false);
            // Attaches the read value only when the handshake succeeded, even if the read failed;
            // otherwise null is passed.
            OnHandshakeStatusChanged(true, HandshakeStep.SetEventBitOff, eventBit, eventAck,
                false, sendResult.Result, addressesInput.Select(a => a.Value), [addressReturn], inputs, sendResult.Code == ExecuteCode.Success ? [innerResult.Result] : null);
            if (Config.ScanEventAcksLog.Enable && (Config.ScanEventAcksLog.Addresses.Length == 0 || Config.ScanEventAcksLog.Addresses.Contains(eventAck.Value)))
            {
                _logger.LogTrace(string.Format("内部任务完成,Address:{0},result:{1}", eventAck!, innerResult.ToJson()));
            }
            return innerResult;
        }

        /// <summary>
        /// 写入数据并等待EventAck的EventBit被关闭,如果已开启手动任务,则强制保留写入,并写入对应地址的寄存器和线圈中,否则进入队列等待写入
        /// </summary>
        /// <typeparam name="TInput"></typeparam>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="eventBit"></param>
        /// <param name="eventAck"></param>
        /// <param name="addressesInput"></param>
        /// <param name="inputs"></param>
        /// <param name="addressReturn"></param>
        /// <param name="timingSetting"></param>
        /// <returns></returns>
        /// <exception cref="DeviceCommunicationException"></exception>
        public async Task<ExecuteResult<TResult>> SendDataNoEventBitOffForceAsync<TInput, TResult>(Address<TAddress> eventBit, Address<TAddress> eventAck, IEnumerable<Address<TAddress>> addressesInput, IEnumerable<object> inputs, Address<TAddress> addressReturn, TimingSetting timingSetting)
        {
            // Materializes both sequences into arrays once before entering the forced core
            // overload.
            return await SendDataNoEventBitOffForceAsync<TInput, TResult>(eventBit, eventAck, addressesInput.ToArray(), inputs.ToArray(), addressReturn, timingSetting);
        }

        ///<inheritdoc cref="SendDataNoEventBitOffForceAsync{TInput, TResult}(Address{TAddress}, Address{TAddress}, IEnumerable{Address{TAddress}}, IEnumerable{object}, Address{TAddress}, TimingSetting)"/>
        public async Task<ExecuteResult<TResult>> SendDataNoEventBitOffForceAsync<TInput, TResult>(Address<TAddress> eventBit, Address<TAddress> eventAck, Address<TAddress>[] addressesInput, Address<TAddress> addressReturn, TInput input, TimingSetting timingSetting)
        {
            // Wraps the single input into a one-element array and forwards the address array
            // unchanged to the forced core overload.
            return await SendDataNoEventBitOffForceAsync<TInput, TResult>(eventBit, eventAck, addressesInput, [input!], addressReturn, timingSetting);
        }

        /// <summary>
        /// 写入数据并等待EventAck的EventBit被关闭,如果已开启手动任务,则强制保留写入,并写入对应地址的寄存器和线圈中,否则进入队列等待写入
        /// </summary>
        /// <typeparam name="TInput"></typeparam>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="addressPacket"></param>
        /// <param name="inputs"></param>
        /// <param name="timingSetting"></param>
        /// <returns></returns>
        /// <exception cref="DeviceCommunicationException"></exception>
        public async Task<ExecuteResult<TResult>> SendDataNoEventBitOffForceAsync<TInput, TResult>(ActionReturnAddressPacketMultiple<TAddress> addressPacket, IEnumerable<object> inputs, TimingSetting timingSetting)
        {
            // Uses DataInputs as the input addresses and DataOutput as the return address for the
            // forced path.
            return await SendDataNoEventBitOffForceAsync<TInput, TResult>(addressPacket.EventBit, addressPacket.EventAck, addressPacket.DataInputs, inputs.ToArray(), addressPacket.DataOutput, timingSetting);
        }

        /// <summary>
        /// 写入数据并等待EventAck的EventBit被关闭,如果已开启手动任务,则强制保留写入,并写入对应地址的寄存器和线圈中,否则进入队列等待写入
        /// </summary>
        /// <typeparam name="TInput"></typeparam>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="addressPacket"></param>
        /// <param name="inputs"></param>
        /// <param name="timingSetting"></param>
        /// <returns></returns>
        /// <exception cref="DeviceCommunicationException"></exception>
        public async Task<ExecuteResult<TResult>> SendDataNoEventBitOffForceAsync<TInput, TResult>(ActionReturnAddressPacket<TAddress> addressPacket, TInput input, TimingSetting timingSetting)
        {
            // Goes through the private forced single-address overload below, so a missing
            // DataInput becomes empty arrays.
            return await SendDataNoEventBitOffForceAsync<TInput, TResult>(addressPacket.EventBit, addressPacket.EventAck, addressPacket.DataInput, addressPacket.DataOutput, input!, timingSetting);
        }
        ///<inheritdoc cref="SendDataNoEventBitOffForceAsync{TInput, TResult}(Address{TAddress}, Address{TAddress}, IEnumerable{Address{TAddress}}, IEnumerable{object}, Address{TAddress}, TimingSetting)"/>
        private async Task<ExecuteResult<TResult>> SendDataNoEventBitOffForceAsync<TInput, TResult>(Address<TAddress> eventBit, Address<TAddress> eventAck, Address<TAddress> addressesInput, Address<TAddress> addressReturn, TInput input, TimingSetting timingSetting)
        {
            // A single address and input become one-element arrays, so they go through the same
            // forced path as multiple inputs; an absent input address sends no input.
            bool hasInput = addressesInput?.HasValue == true;
            // hasInput is true only when addressesInput is non-null and has a value, so it goes
            // into the array without the null-forgiving operator the non-forced overload uses.
            return await SendDataNoEventBitOffForceAsync<TInput, TResult>(eventBit, eventAck, hasInput ? [addressesInput] : [], hasInput ? [input!] : [], addressReturn, timingSetting);
        }
        #endregion
    }
}
