/*
 * Implements the sending side of a bit handshake. Input values are written to data addresses, an
 * event bit is driven low and then high, and the method waits for an acknowledge bit to come on
 * within a configured timeout. The inputs are then optionally cleared, and the ack address is
 * handed from the on-monitoring set to the off-monitoring set. Both entry points share
 * `_monitoringEventAcks` and `_monitoringEventAcksOff` with the rest of the communicator. The two
 * packet overloads unpack an address packet and forward it to other overloads of this class.
 */
using Garretor.Comms.Accessors;
using Garretor.Comms.Communicators.Addresses;
using Garretor.Comms.Contracts;
using Garretor.Comms.Heartbeats;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Garretor.Comms.Communicators
{
    public partial class DefaultCommunicator<TAddress, TEle, TConfig>
    {
        #region 原子操作封装（供 IInternalCommunicator 及 AutoReport 链使用）

        /// <summary>
        /// Returns (Success, true) when the ack comes on in time and (ErrorHandshakeT1Timeout,
        /// false) when it does not. A failed input write or bit write returns that failure's code
        /// instead. `dataReturns` is accepted here but not read by this body.
        /// </summary>
        public virtual async Task<ExecuteResult<bool>> ReportHandshakeWithEventBitResultAsync(
            Address<TAddress> eventBit,
            Address<TAddress> eventAck,
            Address<TAddress>[]? dataInputs,
            Address<TAddress>[]? dataReturns,
            object[]? inputs,
            TimingSetting? timingSetting)
        {
            // A null timing argument falls back to the communicator's configured timing for every
            // delay and timeout below.
            timingSetting ??= Config.TimingSetting;

            ExecuteResult signalResult;
            ExecuteResult<int>? writeResult = null;
            // Holds the index each `SetData` call returns, in input order, so the matching `Reset`
            // calls further down can clear the same slots.
            var returnIndexes = new List<int>();

            try
            {
                // 写入输入数据
                if (!dataInputs.IsNullOrEmpty())
                {
                    // Precondition: `inputs` needs an element for every data address, and each
                    // element must be non-null, because its runtime type is passed to `SetData`.
                    // Otherwise the resulting exception reaches the catch block, is logged and
                    // rethrown.
                    for (int i = 0; i < dataInputs!.Length; i++)
                    {
                        // Example: addresses [a0, a1] with inputs [5, "A"] call `SetData(a0, 5,
                        // typeof(int))`, then `SetData(a1, "A", typeof(string))`. The first
                        // failure returns at once, so later addresses stay unwritten.
                        writeResult = SetData(dataInputs[i], inputs![i]!, inputs[i]!.GetType());
                        if (writeResult.Code != ExecuteCode.Success) return new ExecuteResult<bool>(writeResult.Code, false);
                        returnIndexes.Add(writeResult.Result);
                    }
                    OnHandshakeStatusChanged(isSender: true, HandshakeStep.WriteInput, eventBit.Value, eventAck.Value,
                        false, false, dataInputs!.Select(a => a.Value), null, inputs, null);
                    // After the inputs are written, the bit is forced low and the code waits
                    // `TimeSpanSync`. The rising edge that follows therefore comes only after the
                    // data has been written.
                    await Accessor.SignalAccessor.WriteBoolAsync(eventBit, false);
                    await PreciseDelay.DelayAsync(timingSetting.TimeSpanSync);
                }
                else
                {

                    // With no inputs the bit is still reset to false before being set, so a bit
                    // left high by an earlier cycle still yields a fresh edge; only the next
                    // write's result is checked.
                    Accessor.SignalAccessor.WriteBool(eventBit, false);
                }
                // The rising edge is what the peer reacts to. Its result is checked only after the
                // ack wait has been started and the SetEventBitOn status raised.
                signalResult = Accessor.SignalAccessor.WriteBool(eventBit, true);

                // 执行设备处理
                AddEventLog(eventAck, $"{DateTime.Now:HH:mm:ss.fff} EventBit({eventBit.ToString().Replace("\r\n", " ")}) true");

                // 等待通知
                var resultTask = WaitForEventAckOnAsync(eventAck, timingSetting.TimoutEventAckOn);
                // A null dataInputs is reported as no input addresses.
                OnHandshakeStatusChanged(isSender: true, HandshakeStep.SetEventBitOn, eventBit.Value, eventAck.Value,
                        true, false, dataInputs?.Select(a => a.Value), null, inputs, null);

                // Returning here happens before the ack is registered for monitoring, so the catch
                // block's cleanup is not needed on this path.
                if (signalResult.Code != ExecuteCode.Success) return new ExecuteResult<bool>(signalResult);
                // Registration fails if the ack address is already present, for example from
                // another handshake on the same ack. The failure is only logged and the handshake
                // still waits for the ack.
                if (!_monitoringEventAcks.TryAdd(eventAck, false))
                {
                    _logger.LogError($"SendDataNoEventBitOffAsync _monitoringEventAcks.TryAdd 失败！Address:{eventAck.ToString().Replace("\r\n", " ")}");
                }

                //扫描并且监视
                var sync = await resultTask;

                // Tracing is on for every ack address when the configured address list is empty,
                // and only for the listed addresses otherwise.
                if (Config.ScanEventAcksLog.Enable && (Config.ScanEventAcksLog.Addresses.Length == 0 || Config.ScanEventAcksLog.Addresses.Contains(eventAck.Value)))
                {
                    _logger.LogTrace($"获取响应通知结果,Address:{eventAck.ToString().Replace("\r\n", " ")},replyResult:{sync}");
                }
                // `Item1` tells whether the ack came on before `TimoutEventAckOn` ran out. On
                // timeout, `Item2` is appended to the saved event log as detail.
                if (sync.Item1)
                {
                    RemoveEventLog(eventAck);
                }
                else
                {
                    SaveEventLog(eventAck, $"{DateTime.Now:HH:mm:ss.fff} T1超时。{sync.Item2}");
                }
                OnHandshakeStatusChanged(isSender: true, sync.Item1 ? HandshakeStep.ReplyResultOk : HandshakeStep.ReplyResultFailed, eventBit.Value, eventAck.Value, true, sync.Item1, dataInputs?.Select(a => a.Value), null, inputs, null);
                // Clearing runs only when the config asks for it and inputs were written. The
                // ClearInput status below is raised in either case.
                if (Config.AutoClearDataInput && !dataInputs.IsNullOrEmpty())
                {
                    for (int i = 0; i < dataInputs!.Length; i++)
                    {
                        // Each input slot is reset using the index `SetData` returned for it, so
                        // `returnIndexes` and `dataInputs` stay aligned position by position.
                        Accessor.DataAccessor.Reset(dataInputs[i], returnIndexes![i], default, true);
                    }
                }
                OnHandshakeStatusChanged(isSender: true, HandshakeStep.ClearInput, eventBit.Value, eventAck.Value, true, sync.Item1, dataInputs?.Select(a => a.Value), null, inputs, null);

                if (Config.ScanEventAcksLog.Enable && (Config.ScanEventAcksLog.Addresses.Length == 0 || Config.ScanEventAcksLog.Addresses.Contains(eventAck.Value)))
                {
                    _logger.LogTrace($"返回响应通知结果,Address:{eventAck.ToString().Replace("\r\n", " ")}");
                }
                // If the ack was already removed elsewhere, removal fails, and the hand-off to
                // off-monitoring is skipped for this handshake.
                if (!_monitoringEventAcks.TryRemove(eventAck, out _))
                {
                    _logger.LogError($"SendDataNoEventBitOffAsync _monitoringEventAcks.TryRemove 失败！Address:{eventAck.ToString().Replace("\r\n", " ")}");
                }
                else
                {
                    // Only acks that succeeded move on to off-monitoring; a timed-out handshake
                    // leaves no entry behind.
                    if (Config.ScanNotCommandBitOffTimeout)
                    {
                        if (sync.Item1 == true)
                        {
                            // Stores the current time together with `TimoutEventBitOff`, so the
                            // elapsed time can later be measured against that limit for this ack.
                            if (!_monitoringEventAcksOff.TryAdd(eventAck, (DateTime.Now, timingSetting.TimoutEventBitOff)))
                            {
                                _logger.LogError($"SendDataNoEventBitOffAsync _monitoringEventAcksOff.TryAdd 失败！Address:{eventAck.ToString().Replace("\r\n", " ")}");
                            }
                        }
                    }
                }
                // The success flag is returned both as the code and as the boolean result, so
                // callers may check either one.
                return new ExecuteResult<bool>(sync.Item1 ? ExecuteCode.Success : ExecuteCode.ErrorHandshakeT1Timeout, sync.Item1);
            }
            catch (Exception ex)
            {
                // Any exception, including one from a null input or from the ack wait, unregisters
                // the ack so later handshakes can add it again. The exception is then rethrown
                // unchanged.
                _logger.LogError(ex, nameof(SendDataNoEventBitOffAsync));

                _monitoringEventAcks.TryRemove(eventAck, out _);

                throw;
            }
        }
        /// <summary>
        /// Follows the same steps, results and monitoring as the method above. The difference is
        /// that every event-bit write goes through the accessor's force variants.
        /// </summary>
        public virtual async Task<ExecuteResult<bool>> ReportHandshakeWithEventBitResultForceAsync(
            Address<TAddress> eventBit,
            Address<TAddress> eventAck,
            Address<TAddress>[]? dataInputs,
            Address<TAddress>[]? dataReturns,
            object[]? inputs,
            TimingSetting? timingSetting)
        {
            timingSetting ??= Config.TimingSetting;

            ExecuteResult signalResult;
            ExecuteResult<int>? writeResult = null;
            var returnIndexes = new List<int>();

            try
            {
                // 写入输入数据
                if (!dataInputs.IsNullOrEmpty())
                {
                    for (int i = 0; i < dataInputs!.Length; i++)
                    {
                        writeResult = SetData(dataInputs[i], inputs![i]!, inputs[i]!.GetType());
                        if (writeResult.Code != ExecuteCode.Success) return new ExecuteResult<bool>(writeResult.Code, false);
                        returnIndexes.Add(writeResult.Result);
                    }
                    OnHandshakeStatusChanged(isSender: true, HandshakeStep.WriteInput, eventBit.Value, eventAck.Value,
                        false, false, dataInputs!.Select(a => a.Value), null, inputs, null);
                    // The low-then-high order and the `TimeSpanSync` pause match the non-force
                    // version; only the write call differs.
                    await Accessor.SignalAccessor.WriteBoolForceAsync(eventBit, false);
                    await PreciseDelay.DelayAsync(timingSetting.TimeSpanSync);
                }
                else
                {

                    // With no inputs the bit is still forced low first, then forced high on the
                    // next line, which is the write whose result is checked.
                    Accessor.SignalAccessor.WriteBoolForce(eventBit, false);
                }
                signalResult = Accessor.SignalAccessor.WriteBoolForce(eventBit, true);

                // 执行设备处理
                AddEventLog(eventAck, $"{DateTime.Now:HH:mm:ss.fff} EventBit({eventBit.ToString().Replace("\r\n", " ")}) true");

                // 等待通知
                var resultTask = WaitForEventAckOnAsync(eventAck, timingSetting.TimoutEventAckOn);
                OnHandshakeStatusChanged(isSender: true, HandshakeStep.SetEventBitOn, eventBit.Value, eventAck.Value,
                        true, false, dataInputs?.Select(a => a.Value), null, inputs, null);
                // A failed forced rising edge returns here, before the ack is registered in
                // `_monitoringEventAcks`.
                if (signalResult.Code != ExecuteCode.Success) return new ExecuteResult<bool>(signalResult);
                if (!_monitoringEventAcks.TryAdd(eventAck, false))
                {
                    _logger.LogError($"SendDataNoEventBitOffForceAsync _monitoringEventAcks.TryAdd 失败！Address:{eventAck.ToString().Replace("\r\n", " ")}");
                }
                //扫描并且监视
                var sync = await resultTask;

                if (Config.ScanEventAcksLog.Enable && (Config.ScanEventAcksLog.Addresses.Length == 0 || Config.ScanEventAcksLog.Addresses.Contains(eventAck.Value)))
                {
                    _logger.LogTrace($"获取响应通知结果,Address:{eventAck.ToString().Replace("\r\n", " ")},replyResult:{sync}");
                }
                if (sync.Item1)
                {
                    RemoveEventLog(eventAck);
                }
                else
                {
                    SaveEventLog(eventAck, $"{DateTime.Now:HH:mm:ss.fff} T1超时。{sync.Item2}");
                }
                OnHandshakeStatusChanged(isSender: true, sync.Item1 ? HandshakeStep.ReplyResultOk : HandshakeStep.ReplyResultFailed, eventBit.Value, eventAck.Value, true, sync.Item1, dataInputs?.Select(a => a.Value), null, inputs, null);
                if (Config.AutoClearDataInput && !dataInputs.IsNullOrEmpty())
                {
                    for (int i = 0; i < dataInputs!.Length; i++)
                    {
                        Accessor.DataAccessor.Reset(dataInputs[i], returnIndexes![i], default, true);
                    }
                }
                OnHandshakeStatusChanged(isSender: true, HandshakeStep.ClearInput, eventBit.Value, eventAck.Value, true, sync.Item1, dataInputs?.Select(a => a.Value), null, inputs, null);

                if (Config.ScanEventAcksLog.Enable && (Config.ScanEventAcksLog.Addresses.Length == 0 || Config.ScanEventAcksLog.Addresses.Contains(eventAck.Value)))
                {
                    _logger.LogTrace($"返回响应通知结果,Address:{eventAck.ToString().Replace("\r\n", " ")}");
                }

                // As above, the ack moves to off-monitoring only if this removal succeeds, the
                // config option is set and the ack came on in time.
                if (!_monitoringEventAcks.TryRemove(eventAck, out _))
                {
                    _logger.LogError($"SendDataNoEventBitOffForceAsync _monitoringEventAcks.TryRemove 失败！Address:{eventAck.ToString().Replace("\r\n", " ")}");
                }
                else
                {
                    if (Config.ScanNotCommandBitOffTimeout)
                    {
                        if (sync.Item1 == true)
                        {
                            // Records the time the ack was seen together with the allowed off
                            // timeout from the resolved timing setting.
                            if (!_monitoringEventAcksOff.TryAdd(eventAck, (DateTime.Now, timingSetting.TimoutEventBitOff)))
                            {
                                _logger.LogError($"SendDataNoEventBitOffForceAsync _monitoringEventAcksOff.TryAdd 失败！Address:{eventAck.ToString().Replace("\r\n", " ")}");
                            }
                        }
                    }
                }

                // Maps the ack result to Success or ErrorHandshakeT1Timeout, exactly as the
                // non-force version does.
                return new ExecuteResult<bool>(sync.Item1 ? ExecuteCode.Success : ExecuteCode.ErrorHandshakeT1Timeout, sync.Item1);
            }
            catch (Exception ex)
            {
                // Logs the exception, unregisters the ack and rethrows, so a failure never leaves
                // a stale entry in `_monitoringEventAcks`.
                _logger.LogError(ex, nameof(SendDataNoEventBitOffForceAsync));

                _monitoringEventAcks.TryRemove(eventAck, out _);

                throw;
            }
        }

        /// <summary>
        /// Unpacks the multi-address packet and turns both sequences into arrays before forwarding.
        /// Each enumerable is enumerated once here, not inside the handshake.
        /// </summary>
        public virtual async Task<ExecuteResult<object[]>> ReportHandshakeWithResultMultipleForceAsync(FunctionAddressPacketMultiple<TAddress> addressPacket, IEnumerable<object> inputs, IEnumerable<Type> returnTypes, TimingSetting? timingSetting)
        {
            return await ReportHandshakeWithResultMultipleForceAsync(
                addressPacket.EventBit,
                addressPacket.EventAck,
                addressPacket.DataInputs,
                addressPacket.DataReturns,
                inputs.ToArray(),
                returnTypes.ToArray(),
                timingSetting);
        }
        /// <summary>
        /// Forwards the packet's single input and return address with the dynamic input and output
        /// values. Timing defaults to null, which is left for the target overload to resolve.
        /// </summary>
        public virtual async Task<ExecuteResult<DynamicData>> ReportHandshakeWithResultForceAsync(FunctionAddressPacket<TAddress> addressPacket, DynamicData? input, DynamicData? output, TimingSetting? timingSetting = null)
        {
            return await ReportHandshakeWithResultForceAsync(
                addressPacket.EventBit,
                addressPacket.EventAck,
                addressPacket.DataInput,
                addressPacket.DataReturn,
                input,
                output,
                timingSetting);
        }
        #endregion

    }
}
