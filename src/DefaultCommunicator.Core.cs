/*
 * Runs a background scan loop that polls EventAck bits, queues outgoing handshakes per EventBit,
 * and keeps received commands registered by EventBit. An outgoing call passes through QueueAsync.
 * QueueAsync checks whether the remote is online, fills in default timing, and runs the handshake
 * on a queue that allows one handshake at a time per EventBit. After the send step, the call reads
 * the returns, resets EventBit, raises HandshakeStatusChanged and finally raises ExecuteFinished.
 * The scan loop and the handshakes share concurrent dictionaries keyed by Address. ScanEventAcks
 * sets the flags that WaitForEventAckOnAsync polls, so an acknowledge wait can only succeed while
 * ScanThreadStart's loop runs.
 */
using Garretor.Comms.Accessors;
using Garretor.Comms.Communicators.Addresses;
using Garretor.Comms.Communicators.Commands;
using Garretor.Comms.Contracts;
using Garretor.Comms.Heartbeats;
using Garretor.Comms.Serializations;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Garretor.Comms.Communicators
{
    /// <summary>
    /// 构造、扫描、命令注册、事件与核心握手
    /// </summary>
    public partial class DefaultCommunicator<TAddress, TEle, TConfig>
    {
        /// <summary>
        /// 扫描周期(毫秒)
        /// </summary>
        private const int ScanInterval = 2;
        private readonly object _syncStatusChanged = new object();
        /// <summary>
        /// Holds one queue per EventBit, created on first use.
        /// </summary>
        private readonly ConcurrentDictionary<Address<TAddress>, LimitedConcurrencyTaskCollection> _limitedConcurrencyTaskCollections = new ConcurrentDictionary<Address<TAddress>, LimitedConcurrencyTaskCollection>();
        /// <summary>
        /// Maps each EventAck to whether the scan has seen it on. Only keys already present are
        /// polled, and the scan only ever moves an entry from false to true.
        /// </summary>
        private readonly ConcurrentDictionary<Address<TAddress>, bool> _monitoringEventAcks = new ConcurrentDictionary<Address<TAddress>, bool>();
        private bool _starting = false;
        private bool _stopping = false;
        /// <summary>
        /// Maps each EventAck raised by EventAckOn to the time it was set and its off time-out in
        /// milliseconds, for ScanEventAcksOff.
        /// </summary>
        private readonly ConcurrentDictionary<Address<TAddress>, (DateTime, int)> _monitoringEventAcksOff = new ConcurrentDictionary<Address<TAddress>, (DateTime, int)>();
        /// <summary>
        /// Maps each EventBit to its registered command. Because TryAdd is used, the first command
        /// registered on an EventBit is the one kept.
        /// </summary>
        private readonly ConcurrentDictionary<Address<TAddress>, CommandBase<TAddress>> _commands = new ConcurrentDictionary<Address<TAddress>, CommandBase<TAddress>>();
        /// <summary>
        /// Maps each EventAck to the registered command's callback for an off time-out.
        /// </summary>
        private readonly ConcurrentDictionary<Address<TAddress>, Action> _eventBitOffTimeouts = new ConcurrentDictionary<Address<TAddress>, Action>();
        /// <summary>
        /// Collects log lines per EventAck during a handshake. They are written out only by
        /// SaveEventLog, on failure.
        /// </summary>
        private readonly ConcurrentDictionary<Address<TAddress>, List<string>> _eventLogs = new ConcurrentDictionary<Address<TAddress>, List<string>>();

        /// <summary>
        /// 扫描线程退出时触发,异常退出时带出异常
        /// </summary>
        private event Action<Exception> _scanExited;

        /// <summary>
        /// 执行完成
        /// </summary>
        public event EventHandler<ExecuteFinishedEventArgs<TAddress>> ExecuteFinished;

        /// <summary>
        /// 握手步骤变化
        /// </summary>
        public event EventHandler<HandshakeStatusChangedEventArgs<TAddress>> HandshakeStatusChanged;

        /// <summary>
        /// 远程是否在线
        /// </summary>
        private bool RemoteIsOnline => !Config.HeartbeatConfig.Enable ? true : Heart.RemoteIsOnline;

        public DefaultCommunicator(TConfig config,
            IAccessor<TAddress, TEle, TConfig> accessor,
            SerializationFactory<TEle> serializationFactory,
            ILogger<DefaultCommunicator<TAddress, TEle, TConfig>> logger,
            IHeart heart = null) : base(config, accessor, serializationFactory, logger, heart)
        {
            // With the heartbeat disabled, heart may be null, because RemoteIsOnline never
            // consults it.
            if (config.HeartbeatConfig.Enable)
            {
                Check.NotNull(heart, nameof(heart));
            }
        }

        /// <summary>
        /// 检查远端 是通迅
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        private bool CheckRemoteOnline(out ExecuteCode code)
        {
            // An offline remote is classified by the accessor state: CommOffline if the accessor
            // opened, AccessorClosed if it did not.
            if (!RemoteIsOnline)
            {
                if (Accessor.OpendSucceed)
                {
                    code = ExecuteCode.CommOffline;
                    return false;
                }
                else
                {
                    code = ExecuteCode.AccessorClosed;
                    return false;
                }
            }
            code = ExecuteCode.Success;
            return true;
        }
        /// <summary>
        /// 获取写入通迅地址
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        private LimitedConcurrencyTaskCollection GetLimitedConcurrencyTaskCollectionByAddress(Address<TAddress> address)
        {
            // Under a race the factory may run more than once, but ConcurrentDictionary stores
            // only one queue per address.
            return _limitedConcurrencyTaskCollections.GetOrAdd(address, (x) =>
            {
                // Concurrency of 1 per address; each call gives its own queue time-out.
                return new LimitedConcurrencyTaskCollection(1);
            });
        }

        /// <summary>
        /// A null address gives a no-value Address, which later means no acknowledge wait.
        /// </summary>
        private static Address<TAddress> ToAddress(TAddress? address) => address.HasValue ? new Address<TAddress>(address.Value) : new Address<TAddress>();

        #region 命令
        /// <summary>
        /// 注册握手命令,按 EventBit 登记;没有时序设置的命令使用配置的时序
        /// </summary>
        public void RegisterCommand<TAddressPacket, TEventArgs, TInput>(HandshakeCommand<TAddress, TAddressPacket, TEventArgs, TInput> command)
            where TAddressPacket : HandshakeAddressPacketBase<TAddress>
            where TEventArgs : CommandReceivedEventAgsBase<TAddress, TInput>, new()
        {
            // A command keeps its own timing; the config timing is only filled into a command that
            // has none.
            if (command.TimingSetting == null)
            {
                command.TimingSetting = Config.TimingSetting;
            }
            // A second command on the same EventBit is not stored. Its callback is still added on
            // the next line, but only if its EventAck is new.
            _commands.TryAdd(command.Address.EventBit, command);
            _eventBitOffTimeouts.TryAdd(command.Address.EventAck, command.SetEventBitOffTimout);
        }

        /// <summary>
        /// 获取命令
        /// </summary>
        /// <exception cref="Exception">该地址没有注册命令</exception>
        public CommandBase<TAddress> GetCommand(TAddress address)
        {
            // The raw address converts implicitly to a valued Address, so it matches keys
            // registered with a value.
            if (_commands.TryGetValue(address, out var command))
            {
                return command;
            }
            throw new Exception($"尚未注册地址为:{address}的命令");
        }
        #endregion

        #region 扫描
        private void ScanThreadStart()
        {
            // IsRun is set before the task starts so that the loop's first check passes.
            IsRun = true;
            _ = Task.Run(async () =>
            {
                Exception exception = null;
                try
                {
                    // Each pass polls acknowledges going on, then acknowledges going off, then
                    // waits ScanInterval (2 ms). An exception ends the loop and is handed to
                    // _scanExited; a normal exit hands over null.
                    while (IsRun)
                    {
                        ScanEventAcks();
                        ScanEventAcksOff();
                        await Task.Delay(ScanInterval);
                    }
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
                _scanExited?.Invoke(exception);
            });
        }

        private void ScanException(Exception exception)
        {
            if (exception != null)
            {
                _logger.LogError(exception, "扫描线程异常退出");
            }
            else
            {
                _logger.LogInformation("扫描线程已退出");
            }
        }

        /// <summary>
        /// 标记已置位的 EventAck
        /// </summary>
        private void ScanEventAcks()
        {
            // Enumerating the ConcurrentDictionary is allowed while other threads add or remove
            // keys. A failed read leaves that entry's flag unchanged.
            foreach (var address in _monitoringEventAcks.Keys)
            {
                if (!address.HasValue)
                {
                    continue;
                }
                var read = Accessor.SignalAccessor.ReadBool(address);
                if (read.Code == ExecuteCode.Success && read.Result)
                {
                    // TryUpdate changes the entry only while it is still false.
                    _monitoringEventAcks.TryUpdate(address, true, false);
                }
            }
        }

        /// <summary>
        /// 监视 EventAck 复位:复位则报告 GetEventAckOff,超时则告警并通知登记了该 EventAck 的命令
        /// </summary>
        private void ScanEventAcksOff()
        {
            foreach (var (address, (since, timeout)) in _monitoringEventAcksOff)
            {
                // An EventAck without a value counts as already off and is reported on the first
                // pass.
                var read = address.HasValue ? Accessor.SignalAccessor.ReadBool(address) : new ExecuteResult<bool>(ExecuteCode.Success, false);
                if (read.Code != ExecuteCode.Success)
                {
                    // A failed read skips the entry until the next pass, and its timer keeps
                    // running.
                    continue;
                }
                if (!read.Result)
                {
                    // The guarded remove reports GetEventAckOff at most once per entry.
                    if (_monitoringEventAcksOff.TryRemove(address, out _))
                    {
                        OnHandshakeStatusChanged(true, HandshakeStep.GetEventAckOff, default, address);
                    }
                }
                else if ((DateTime.Now - since).TotalMilliseconds > timeout && _monitoringEventAcksOff.TryRemove(address, out _))
                {
                    _logger.LogWarning($"EventAck off 超时,Address:{address}");
                    if (_eventBitOffTimeouts.TryGetValue(address, out var onTimeout))
                    {
                        onTimeout();
                    }
                }
            }
        }

        /// <summary>
        /// 等待扫描线程标记 EventAck 置位;没有 EventAck 时不等待
        /// </summary>
        private async Task<(bool, string)> WaitForEventAckOnAsync(Address<TAddress> eventAck, int timeout)
        {
            // Without an acknowledge address, the handshake proceeds at once.
            if (!eventAck.HasValue)
            {
                return (true, null);
            }
            var stopwatch = Stopwatch.StartNew();
            // Polls about every millisecond. With a 300 ms time-out and no flag set by the scan,
            // it returns false with a message after roughly 300 ms.
            while (stopwatch.ElapsedMilliseconds < timeout)
            {
                await Task.Delay(1);
                if (_monitoringEventAcks.TryGetValue(eventAck, out var on) && on)
                {
                    return (true, null);
                }
            }
            return (false, $"EventAck({eventAck})在{timeout}ms内未置位");
        }
        #endregion

        #region 事件与握手日志
        private TResult OnExecuteFinished<TResult>(TResult result, TAddress address) where TResult : ExecuteResult
        {
            // Returns the same result so that callers can write return OnExecuteFinished(...).
            ExecuteFinished?.Invoke(this, new ExecuteFinishedEventArgs<TAddress>(address, result.Code));
            return result;
        }

        /// <inheritdoc/>
        public void OnHandshakeStatusChanged(bool isSender, HandshakeStep step, TAddress eventBitAddress, TAddress eventAckAddress,
            bool eventBitValue = false,
            bool eventAckValue = false,
            IEnumerable<TAddress> dataInputsAddress = null,
            IEnumerable<TAddress> dataReturnsAddress = null,
            IEnumerable<object> inputs = null,
            IEnumerable<object> returns = null)
        {
            HandshakeStatusChanged?.Invoke(this, new HandshakeStatusChangedEventArgs<TAddress>(isSender, step, eventBitAddress, eventAckAddress,
                eventBitValue, eventAckValue, dataInputsAddress, dataReturnsAddress, inputs, returns));
        }

        private void AddEventLog(Address<TAddress> eventAck, string message)
        {
            _eventLogs.GetOrAdd(eventAck, _ => new List<string>()).Add(message);
        }

        private void RemoveEventLog(Address<TAddress> eventAck)
        {
            _eventLogs.TryRemove(eventAck, out _);
        }

        /// <summary>
        /// 握手失败:把该 EventAck 这次握手的日志写入日志
        /// </summary>
        private void SaveEventLog(Address<TAddress> eventAck, string message)
        {
            // Appends the final message, then removes the whole list before logging it, so the
            // next handshake on this EventAck starts with an empty log.
            AddEventLog(eventAck, message);
            if (_eventLogs.TryRemove(eventAck, out var lines))
            {
                _logger.LogWarning($"握手失败,Address:{eventAck}{Environment.NewLine}{string.Join(Environment.NewLine, lines)}");
            }
        }
        #endregion

        #region IInternalCommunicator
        ExecuteResult IInternalCommunicator<TAddress>.EventAckOn(TAddress eventAck, int timeout)
        {
            // The write is immediate. Off-monitoring starts only if the write succeeded.
            var result = Accessor.SignalAccessor.WriteBool(eventAck, true, true);
            if (result.Code == ExecuteCode.Success)
            {
                // The indexer overwrites any earlier entry for this EventAck, which restarts its
                // timer.
                _monitoringEventAcksOff[eventAck] = (DateTime.Now, timeout);
            }
            return result;
        }

        ExecuteResult<int> IInternalCommunicator<TAddress>.Reply<TInput, TResult>(TAddress eventBit, TAddress eventAck, TAddress dataInput, TAddress dataReturn, TInput input, TResult result)
            => SetData(dataReturn, result, typeof(TResult));
        #endregion

        #region 核心握手
        /// <summary>
        /// 多返回值握手:按 returnTypes 读取每个返回值(没有类型则没有值)
        /// </summary>
        async Task<ExecuteResult<object[]>> ReportHandshakeWithResultMultipleAsync(TAddress eventBit, TAddress? eventAck, Address<TAddress>[] dataInputs, Address<TAddress>[] dataReturns,
            object[] inputs, Type[] returnTypes, TimingSetting timingSetting)
        {
            // Null arrays become empty ones, so a missing argument means no inputs or no returns,
            // not an exception.
            return await ReportHandshakeWithReturnsAsync(false, eventBit, eventAck, dataInputs ?? [], dataReturns ?? [], inputs ?? [],
                returns => ReadReturns(returns, returnTypes), timingSetting);
        }

        async Task<ExecuteResult<object[]>> ReportHandshakeWithResultMultipleForceAsync(TAddress eventBit, TAddress? eventAck, Address<TAddress>[] dataInputs, Address<TAddress>[] dataReturns,
            object[] inputs, Type[] returnTypes, TimingSetting timingSetting)
        {
            // Same as the non-force call, except that the EventBit writes go through the Force
            // accessor methods.
            return await ReportHandshakeWithReturnsAsync(true, eventBit, eventAck, dataInputs ?? [], dataReturns ?? [], inputs ?? [],
                returns => ReadReturns(returns, returnTypes), timingSetting);
        }

        /// <summary>
        /// DynamicData 握手:output 为返回布局,就地填充;没有 output 则没有值
        /// </summary>
        async Task<ExecuteResult<TResult>> ReportHandshakeWithResultAsync<TInput, TResult>(TAddress eventBit, TAddress? eventAck, Address<TAddress> dataInput, Address<TAddress> dataReturn,
            TInput input, TResult output, TimingSetting timingSetting)
        {
            // The force and non-force layout calls share ReportHandshakeWithLayoutAsync and differ
            // only in the flag passed.
            return await ReportHandshakeWithLayoutAsync(false, eventBit, eventAck, dataInput, dataReturn, input, output, timingSetting);
        }

        async Task<ExecuteResult<TResult>> ReportHandshakeWithResultForceAsync<TInput, TResult>(TAddress eventBit, TAddress? eventAck, Address<TAddress> dataInput, Address<TAddress> dataReturn,
            TInput input, TResult output, TimingSetting timingSetting)
        {
            return await ReportHandshakeWithLayoutAsync(true, eventBit, eventAck, dataInput, dataReturn, input, output, timingSetting);
        }

        /// <summary>
        /// 强制写入的类型化握手,与 ReportHandshakeWithResultAsync{TInput, TResult} 相同
        /// </summary>
        async Task<ExecuteResult<TResult>> ReportHandshakeWithResultForceAsync<TInput, TResult>(TAddress eventBit, TAddress? eventAck, Address<TAddress> dataInput, Address<TAddress> dataReturn,
            TInput input, TimingSetting timingSetting)
        {
            // This method only queues the call. It writes no EventBit reset and raises no status
            // events of its own, unlike ReportHandshakeWithReturnsAsync.
            return await QueueAsync(eventBit, timingSetting, timing =>
                SendDataNoEventBitOffForceAsync<TInput, TResult>(eventBit, ToAddress(eventAck), dataInput, dataReturn, input, timing));
        }

        private async Task<ExecuteResult<TResult>> ReportHandshakeWithLayoutAsync<TInput, TResult>(bool force, TAddress eventBit, TAddress? eventAck,
            Address<TAddress> dataInput, Address<TAddress> dataReturn, TInput input, TResult output, TimingSetting timingSetting)
        {
            // An input is sent only when its address has a value and the input is not null.
            bool hasInput = dataInput?.HasValue == true && input is not null;
            // Example: an output that is not a DynamicData passes no return address, so ReadLayout
            // reports Success with a default result.
            bool hasOutput = dataReturn?.HasValue == true && output is DynamicData;
            return await ReportHandshakeWithReturnsAsync(force, eventBit, eventAck, hasInput ? [dataInput] : [], hasOutput ? [dataReturn] : [], hasInput ? [input] : [],
                returns => ReadLayout(returns, output), timingSetting);
        }

        /// <summary>
        /// 在线检查,按 EventBit 排队执行握手,报告执行完成
        /// </summary>
        private async Task<ExecuteResult<TResult>> QueueAsync<TResult>(TAddress eventBit, TimingSetting timingSetting, Func<TimingSetting, Task<ExecuteResult<TResult>>> handshake)
        {
            // An offline result still raises ExecuteFinished, with the offline code.
            if (!Config.IgnoreRemoteStatus.EnableHandshakeReport && !CheckRemoteOnline(out var code))
            {
                return OnExecuteFinished(new ExecuteResult<TResult>(code), eventBit);
            }
            // Null timing falls back to the configured default.
            timingSetting ??= Config.TimingSetting;
            // Handshakes on the same EventBit run one after another. TimeSpanCD is the time-out
            // for waiting in the queue. AddTask's result is itself a task, which the next line
            // awaits for the handshake's result.
            var task = await GetLimitedConcurrencyTaskCollectionByAddress(eventBit)
                .AddTask(() => handshake(timingSetting), timeOut: timingSetting.TimeSpanCD).ConfigureAwait(false);
            return OnExecuteFinished(await task, eventBit);
        }

        /// <summary>
        /// 握手,成功后读取返回值,复位 EventBit 并报告
        /// </summary>
        private async Task<ExecuteResult<TResult>> ReportHandshakeWithReturnsAsync<TResult>(bool force, TAddress eventBit, TAddress? eventAck,
            Address<TAddress>[] dataInputs, Address<TAddress>[] dataReturns, object[] inputs,
            Func<Address<TAddress>[], ExecuteResult<TResult>> readReturns, TimingSetting timingSetting)
        {
            // The acknowledge address is converted once and shared by every step inside the queue.
            var ack = ToAddress(eventAck);
            return await QueueAsync(eventBit, timingSetting, async timing =>
            {
                var sendResult = force
                    ? await ReportHandshakeWithEventBitResultForceAsync(eventBit, ack, dataInputs, dataReturns, inputs, timing)
                    : await ReportHandshakeWithEventBitResultAsync(eventBit, ack, dataInputs, dataReturns, inputs, timing);
                // Returns are read only after a successful send. A failed send keeps its code and
                // leaves the result default.
                var result = sendResult.Code == ExecuteCode.Success ? readReturns(dataReturns) : new ExecuteResult<TResult>(sendResult.Code);
                // A multi-return array is reported as is; any single value, including default on
                // failure, is wrapped into a one-element array.
                object[] returns = result.Result is object[] values ? values : [result.Result];
                // ReadReturn is reported only for a successful read that had return addresses.
                if (result.Code == ExecuteCode.Success && dataReturns.Length > 0)
                {
                    OnHandshakeStatusChanged(true, HandshakeStep.ReadReturn, eventBit, ack, false, sendResult.Result,
                        dataInputs.Select(a => a.Value), dataReturns.Select(a => a.Value), inputs, returns);
                }
                // EventBit is reset whatever the outcome, through the same force or normal write
                // path as the send. The result of the reset write is not checked.
                if (force)
                {
                    Accessor.SignalAccessor.WriteBoolForce(eventBit, false);
                }
                else
                {
                    Accessor.SignalAccessor.WriteBool(eventBit, false);
                }
                // Return values are attached only on success.
                OnHandshakeStatusChanged(true, HandshakeStep.SetEventBitOff, eventBit, ack, false, sendResult.Result,
                    dataInputs.Select(a => a.Value), dataReturns.Select(a => a.Value), inputs, result.Code == ExecuteCode.Success ? returns : null);
                return result;
            });
        }

        private ExecuteResult<object[]> ReadReturns(Address<TAddress>[] dataReturns, Type[] returnTypes)
        {
            // The count comes from returnTypes, so null types yield Success with an empty array.
            // The first failed read aborts with its code, and values already read are discarded.
            var values = new object[returnTypes?.Length ?? 0];
            for (int i = 0; i < values.Length; i++)
            {
                var read = GetData(dataReturns[i], returnTypes[i]);
                if (read.Code != ExecuteCode.Success)
                {
                    return new ExecuteResult<object[]>(read.Code);
                }
                values[i] = read.Result;
            }
            return new ExecuteResult<object[]>(ExecuteCode.Success, values);
        }

        private ExecuteResult<TResult> ReadLayout<TResult>(Address<TAddress>[] dataReturns, TResult output)
        {
            // With no return address or no DynamicData layout there is nothing to read, so the
            // result is Success with a default value.
            if (dataReturns.Length == 0 || output is not DynamicData layout)
            {
                return new ExecuteResult<TResult>(ExecuteCode.Success);
            }
            // Reads exactly BlockCount elements, immediately, from the single return address. A
            // layout of 3 blocks reads 3 words.
            var read = GetEles(dataReturns[0], layout.BlockCount, true);
            if (read.Code != ExecuteCode.Success)
            {
                return new ExecuteResult<TResult>(read.Code);
            }
            // The layout is filled in place and returned as the result. A stream with too few
            // words turns into Error.
            return layout.Deserialize(new ShortMemoryStream(read.Result as short[]))
                ? new ExecuteResult<TResult>(ExecuteCode.Success, output)
                : new ExecuteResult<TResult>(ExecuteCode.Error);
        }
        #endregion
    }
}
