/*
 * Triggers handshake events on a remote side and reads results back through forced handshakes.
 * Each report method may first check that the remote side is online. It then queues the work in a
 * limited-concurrency collection chosen by the event bit and awaits the inner task. It may log a
 * trace, and it passes the result through OnExecuteFinished. The single-input variants run the
 * event-bit handshake, then write the event bit false and raise a status change. The
 * multiple-input variant hands the whole exchange to SendDataNoEventBitOffAsync, and the function
 * overloads at the end unpack address packets into forced result-returning handshakes.
 */
using Garretor.Comms.Accessors;
using Garretor.Comms.Communicators.Addresses;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Garretor.Comms.Communicators;

public partial class DefaultCommunicator<TAddress, TEle, TConfig>
{
#region Handshake
    /// <summary>
    /// 交互：入栈触发事件（有输入/无返回）
    /// </summary>
    public async Task<ExecuteResult> ReportHandshakeAsync<TInput>(ActionAddressPacket<TAddress> addressPacket,
         TInput input, TimingSetting timingSetting = null)
    {
        // The online check runs only when the config does not tell handshake reports to ignore
        // remote status; a failed check turns its code into the result, and nothing is queued.
        if (!Config.IgnoreRemoteStatus.EnableHandshakeReport)
        {
            if (!CheckRemoteOnline(out var code))
                return OnExecuteFinished(new ExecuteResult(code), addressPacket.EventBit);
        }
        try
        {
            // An input address is used only when the packet has one and the input is non-null.
            // With DataInput set but a null input, both arrays are empty, so addresses and values
            // stay paired at length 0 or 1.
            Address<TAddress>[] addressesInput = addressPacket.DataInput.HasValue && input is not null ? new Address<TAddress>[] { addressPacket.DataInput.Value } : [];
            // A null input is passed on as empty arrays rather than an array holding null, so no
            // value is written for it.
            object[] inputs = (input is null) ? [] : new object[] { input };
            // Calls are grouped by event bit, so different event bits get separate collections.
            var taskCollection = GetLimitedConcurrencyTaskCollectionByAddress(addressPacket.EventBit);
            // When no timing is given, the configured default is used for every timeout and for
            // the time a call may wait in the queue.
            timingSetting = timingSetting ?? Config.TimingSetting;
            // AddTask queues the call in the collection for this event bit and returns the inner
            // task, which is awaited separately below; two calls on the same event bit therefore
            // wait for each other, at most TimeSpanCD.
            var task = await taskCollection
                .AddTask(async () =>
                {
                    // Null is passed for the return addresses because this report reads nothing
                    // back.
                    var execResult = await ReportHandshakeWithEventBitResultAsync(addressPacket.EventBit, addressPacket.EventAck, addressesInput, null, inputs, timingSetting)
                        .ConfigureAwait(false);
                    // The event bit is reset to false once the handshake returns, whatever its
                    // Result; an exception from the handshake skips this write.
                    await Accessor.SignalAccessor.WriteBoolAsync(addressPacket.EventBit, false);
                    // Status listeners hear of the SetEventBitOff step with the handshake's Result
                    // and the input address values; the nulls stand where return addresses and
                    // values would go.
                    OnHandshakeStatusChanged(true, HandshakeStep.SetEventBitOff, addressPacket.EventBit, addressPacket.EventAck,
                        false, execResult.Result, addressesInput.Select(a => a.Value), null, inputs, null);

                    return execResult;

                }, cancellationToken: default, timeOut: timingSetting.TimeSpanCD).ConfigureAwait(false);

            // This second await yields the ExecuteResult returned by the lambda.
            var result = await task;

            // The trace is written only when scan logging is on and this EventAck is one of the
            // configured addresses.
            if (Config.ScanEventAcksLog.Enable && Config.ScanEventAcksLog.Addresses.Contains(addressPacket.EventAck.Value))
                _logger.LogTrace($"返回内部任务结果,Address:{addressPacket.EventAck},result:{result.ToJson()}");

            // The early offline result and the queued result both pass through OnExecuteFinished
            // with the event bit.
            return OnExecuteFinished(result, addressPacket.EventBit);
        }
        catch (Exception ex)
        {
            // Errors from queueing or from the handshake are logged and rethrown, so the caller
            // gets an exception instead of an ExecuteResult.
            _logger.LogError(ex, nameof(ReportHandshakeAsync));
            throw ex;
        }
    }
    /// <summary>
    /// 交互：入栈触发事件（有输入无返回/强制恢复）
    /// </summary>
    public async Task<ExecuteResult> ReportHandshakeForceAsync<TInput>(ActionAddressPacket<TAddress> addressPacket,
         TInput input, TimingSetting timingSetting = null)
    {
        if (!Config.IgnoreRemoteStatus.EnableHandshakeReport)
        {
            // Same online gate as the unforced variant; a failure returns before anything is
            // queued.
            if (!CheckRemoteOnline(out var code))
                return OnExecuteFinished(new ExecuteResult(code), addressPacket.EventBit);
        }
        try
        {
            Address<TAddress>[] addressesInput = addressPacket.DataInput.HasValue && input is not null ? new Address<TAddress>[] { addressPacket.DataInput.Value } : [];
            object[] inputs = (input is null) ? [] : new object[] { input };
            var taskCollection = GetLimitedConcurrencyTaskCollectionByAddress(addressPacket.EventBit);
            timingSetting = timingSetting ?? Config.TimingSetting;
            var task = await taskCollection
                .AddTask(async () =>
                {
                    // The forced writes are the only difference from ReportHandshakeAsync; both
                    // methods share the same queue for the event bit.
                    var execResult = await ReportHandshakeWithEventBitResultForceAsync(addressPacket.EventBit, addressPacket.EventAck, addressesInput, null, inputs, timingSetting)//强制
                        .ConfigureAwait(false);
                    // The reset of the event bit is also forced, matching the forced handshake
                    // above.
                    await Accessor.SignalAccessor.WriteBoolForceAsync(addressPacket.EventBit, false);
                    // Listeners receive the same SetEventBitOff notice as in the unforced variant.
                    OnHandshakeStatusChanged(true, HandshakeStep.SetEventBitOff, addressPacket.EventBit, addressPacket.EventAck,
                        false, execResult.Result, addressesInput.Select(a => a.Value), null, inputs, null);

                    return execResult;

                }, cancellationToken: default, timeOut: timingSetting.TimeSpanCD).ConfigureAwait(false);

            var result = await task;

            if (Config.ScanEventAcksLog.Enable && Config.ScanEventAcksLog.Addresses.Contains(addressPacket.EventAck.Value))
                _logger.LogTrace($"返回内部任务结果,Address:{addressPacket.EventAck},result:{result.ToJson()}");

            return OnExecuteFinished(result, addressPacket.EventBit);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(ReportHandshakeForceAsync));
            throw ex;
        }
    }
    /// <summary>
    /// 交互：入栈触发事件（多输入/无返回）
    /// </summary>
    public async Task<ExecuteResult> ReportHandshakeAsync(ActionAddressPacketMultiple<TAddress> addressPacket,
        IEnumerable<object> inputs, TimingSetting timingSetting = null)
    {
        // Same online gate, keyed on the multiple-input packet's event bit.
        if (!Config.IgnoreRemoteStatus.EnableHandshakeReport)
        {
            if (!CheckRemoteOnline(out var code))
                return OnExecuteFinished(new ExecuteResult(code), addressPacket.EventBit);
        }
        try
        {
            // The queue is keyed by the same event bit as the single-input overloads, so these
            // calls share that queue with them.
            var taskCollection = GetLimitedConcurrencyTaskCollectionByAddress(addressPacket.EventBit);
            timingSetting = timingSetting ?? Config.TimingSetting;
            var task = await taskCollection
                .AddTask(async () =>
                {
                    // The whole exchange is delegated. This method writes no event bit and raises
                    // no status change itself, unlike the single-input overloads.
                    return await SendDataNoEventBitOffAsync(addressPacket, inputs, timingSetting)
                        .ConfigureAwait(false);

                }, cancellationToken: default, timeOut: timingSetting.TimeSpanCD).ConfigureAwait(false);

            var result = await task;

            // The trace condition matches the single-input overloads and uses this packet's
            // EventAck.
            if (Config.ScanEventAcksLog.Enable && Config.ScanEventAcksLog.Addresses.Contains(addressPacket.EventAck.Value))
                _logger.LogTrace($"返回内部任务结果,Address:{addressPacket.EventAck},result:{result.ToJson()}");

            return OnExecuteFinished(result, addressPacket.EventBit);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(ReportHandshakeForceAsync));
            throw ex;
        }
    }
#endregion
}

public partial class DefaultCommunicator<TAddress, TEle, TConfig>
{
#region Functions
    //------------------------
    //单项Function
    //------------------------
    /// <summary>
    /// 交互：读取远程数据（无输入/强制恢复/关闭生命状态检查）
    /// </summary>
    public async Task<ExecuteResult<TResult>> ReportHandshakeWithResultForceAsync<TResult>(
        FunctionWithoutInputAddressPacket<TAddress> addressPacket,
        TimingSetting timingSetting = null)
    {
        // Without an input, TInput is fixed to object, and both the input address and the input
        // value are null.
        return await ReportHandshakeWithResultForceAsync<object, TResult>(
            addressPacket.EventBit, addressPacket.EventAck
            , null, addressPacket.DataReturn, null,
            timingSetting);
    }
    /// <summary>
    /// 交互：读取远程数据（有输入/强制恢复/关闭生命状态检查）
    /// </summary>
    public async Task<ExecuteResult<TResult>> ReportHandshakeWithResultForceAsync<TInput, TResult>(
        FunctionAddressPacket<TAddress> addressPacket, TInput input,
        TimingSetting timingSetting = null)
    {
        // The packet is unpacked into event bit, acknowledge, input and return addresses before
        // the shared forced overload is called.
        return await ReportHandshakeWithResultForceAsync<TInput, TResult>(
            addressPacket.EventBit, addressPacket.EventAck
            , addressPacket.DataInput, addressPacket.DataReturn, input,
            timingSetting);
    }
    //------------------------
    //多项Function
    //------------------------
    /// <summary>
    /// 交互：多返回值（无输入/强制恢复/关闭生命状态检查）
    /// </summary>
    public async Task<ExecuteResult<object[]>> ReportHandshakeWithResultMultipleForceAsync(
        FunctionWithoutInputAddressPacketMultiple<TAddress> addressPacket, IEnumerable<Type> returnTypes,
        TimingSetting timingSetting = null)
    {
        // returnTypes is turned into an array once here. Without an input, the input address and
        // values are null, and DataReturns supplies one address per result.
        return await ReportHandshakeWithResultMultipleForceAsync(
            addressPacket.EventBit, addressPacket.EventAck
            , null, addressPacket.DataReturns, null,
            returnTypes.ToArray(), timingSetting);
    }
#endregion
}
