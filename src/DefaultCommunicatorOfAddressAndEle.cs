/*
 * Links a host to a remote side through an accessor that holds separate signal and data channels.
 * A polling timer, started by StartAsync and stopped by StopAsync, reads registered event bits,
 * acknowledgement bits and index cells on each tick, and hands commands that fire to their
 * handlers on the thread pool. Outgoing calls take three forms: direct writes under a per-address
 * lock; index reports that write data and then advance an index cell; and handshakes that write
 * data, raise an event bit, wait for the remote's acknowledgement and then lower the bit.
 * Handshakes and polling meet through shared dictionaries: WaitForReplyAsync parks an unstarted
 * task for each acknowledgement address, and ScanEventAcks starts that task once the
 * acknowledgement reads true. Results of GetSignal, SetSignal and the report calls pass through
 * OnExecuteFinished, which raises ExecuteFinished without blocking the caller.
 */
using Garretor.Comms.Accessors;
using Garretor.Comms.Communicators.Addresses;
using Garretor.Comms.Communicators.Commands;
using Garretor.Comms.Communicators.IIndexProcessors;
using Garretor.Comms.Heartbeats;
using Garretor.Comms.Serializations;
using Garretor.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace Garretor.Comms.Communicators
{
    /// <summary>
    /// Adds command polling and handshake reporting on top of the base communicator. It uses the
    /// base's RemoteIsOnline, CheckRemoteOnline, SetData, GetData, GetEle, its per-address task
    /// collections and its acknowledgement watch list. As a hosted service, the host's start and
    /// stop drive the polling timer.
    /// </summary>
    public class DefaultCommunicator<TAddress, TEle> : DefaultNoInteractionCommunicator<TAddress, TEle>, ICommunicator<TAddress>, IHostedService, IDisposable, IInternalCommunicator<TAddress>
    {
        /// <summary>
        /// One lock object per data address, created on first use by GetSyncObjectByAddress and
        /// kept for the communicator's lifetime. ReportDirect locks it so that two direct writes to
        /// the same DataInput do not interleave.
        /// </summary>
        private readonly ConcurrentDictionary<Address<TAddress>, object> _addressSyncObjects = new ConcurrentDictionary<Address<TAddress>, object>();
        /// <summary>
        /// Supplies the signal and data accessors used throughout; Init hooks its Error and Resume
        /// events and Dispose disposes it.
        /// </summary>
        private readonly Accessors.IAccessor<TAddress, TEle> _accessor;
        /// <summary>
        /// Drives SingleExecutionTimer_Elapsed; Init configures it, but it ticks only after
        /// StartAsync calls Start.
        /// </summary>
        private readonly ISingleExecutionTimer _monitoringTimer;
        /// <summary>
        /// Last value read for each registered event bit, seeded with false at registration.
        /// ScanEventBits compares each new read against it so that it acts only when the bit
        /// changes.
        /// </summary>
        private readonly ConcurrentDictionary<Address<TAddress>, bool> _monitoringEventBits = new ConcurrentDictionary<Address<TAddress>, bool>();
        /// <summary>
        /// Registered commands, keyed by event bit address for action and function commands and by
        /// index address for index commands, so both kinds share one key space.
        /// </summary>
        private readonly ConcurrentDictionary<Address<TAddress>, CommandBase<TAddress>> _monitoringCommands = new ConcurrentDictionary<Address<TAddress>, CommandBase<TAddress>>();
        /// <summary>
        /// Unstarted tasks parked by WaitForReplyAsync, one per acknowledgement address.
        /// ScanEventAcks removes and starts a task once its acknowledgement reads true.
        /// </summary>
        private readonly ConcurrentDictionary<Address<TAddress>, Task> _noticeTasks = new ConcurrentDictionary<Address<TAddress>, Task>();
        /// <summary>
        /// Deadlines for acknowledgement bits raised through EventAckOn. ScanEventBits withdraws an
        /// acknowledgement as soon as its event bit goes off, or once the deadline passes while the
        /// bit is still on.
        /// </summary>
        private readonly ConcurrentDictionary<Address<TAddress>, DateTime> _eventAckOnList = new ConcurrentDictionary<Address<TAddress>, DateTime>();
        private readonly ILogger _logger;
        private readonly ISerializationFactory<TEle> _serializationFactory;
        /// <summary>
        /// Computes the next index value in ReportIndexAsync.
        /// </summary>
        private readonly IIndexProcessor<TEle> _indexProcessor;
        /// <summary>
        /// Optional; SetTiming persists through it only when one was supplied.
        /// </summary>
        private readonly IConfigStore _configStore;
        /// <summary>
        /// 状态更改提示
        /// </summary>
        public event EventHandler<Exception> Error;
        /// <summary>
        /// 通迅正常恢复
        /// </summary>
        public event EventHandler Resume;
        /// <summary>
        /// 执行完成
        /// </summary>
        public event EventHandler<ExecuteCode> ExecuteFinished;
        /// <summary>
        /// Guards Dispose(bool) so that cleanup runs once.
        /// </summary>
        private bool disposedValue;
        /// <summary>
        /// Set by AccessorError and cleared by AccessorResume, so that Resume is raised only after
        /// an error has occurred.
        /// </summary>
        private bool _hadError;
        /// <summary>
        /// Last index value seen for each index command, seeded with default(TEle) at registration.
        /// ScanIndex fires the command whenever the value it reads differs from this one.
        /// </summary>
        private readonly ConcurrentDictionary<Address<TAddress>, TEle> _monitoringIndexs = new ConcurrentDictionary<Address<TAddress>, TEle>();

        /// <summary>
        /// 通迅配置
        /// </summary>
        public Config<TAddress> Config { get; }

        /// <summary>
        /// 通迅是否工作
        /// </summary>
        public bool IsEnable { get; private set; }


        /// <summary>
        /// Optional in the constructor, but StartAsync and StopAsync call it whenever
        /// Config.HeartbeatConfig.Enable is true, so it must be supplied in that case.
        /// </summary>
        public IHeart Heart { get; }
        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="config"></param>
        /// <param name="accessor"></param>
        /// <param name="singleExecutionTimer"></param>
        /// <param name="serializationFactory"></param>
        /// <param name="indexProcessor"></param>
        /// <param name="logger"></param>
        /// <param name="configStore"></param>
        /// <param name="heart"></param>
        public DefaultCommunicator(Config<TAddress> config,
                     Accessors.IAccessor<TAddress, TEle> accessor,
                     ISingleExecutionTimer singleExecutionTimer,
                     ISerializationFactory<TEle> serializationFactory,
                     IIndexProcessor<TEle> indexProcessor,
                     ILogger<DefaultCommunicator<TAddress, TEle>> logger,
                     IConfigStore configStore = null,
                     IHeart heart = null) : base(accessor, serializationFactory, logger)
        {
            // configStore and heart may be null. The other dependencies are required and are
            // rejected here, before Init subscribes to them.
            Check.NotNull(config, nameof(config));
            Check.NotNull(accessor, nameof(accessor));
            Check.NotNull(singleExecutionTimer, nameof(singleExecutionTimer));
            Check.NotNull(serializationFactory, nameof(serializationFactory));
            Check.NotNull(indexProcessor, nameof(indexProcessor));
            Check.NotNull(logger, nameof(logger));
            Config = config;
            _accessor = accessor;
            _monitoringTimer = singleExecutionTimer;
            _serializationFactory = serializationFactory;
            _indexProcessor = indexProcessor;
            _configStore = configStore;
            _logger = logger;
            Heart = heart;
            // Init runs last because it reads Config and hooks the accessor and timer assigned
            // above.
            Init();
        }
        /// <summary>
        /// 初始化
        /// </summary>
        private void Init()
        {
            //绑定访问器的事件
            _accessor.Error += AccessorError;
            // Accessor errors and recoveries are routed through AccessorError and AccessorResume
            // rather than raised directly, so the communicator can track _hadError between them.
            _accessor.Resume += AccessorResume;
            //设置定时器
            _monitoringTimer.Interval = (double)Config.RefreshCycle;
            // The interval is read from Config.RefreshCycle only once, here; the timer does not
            // tick until StartAsync calls Start.
            _monitoringTimer.Elapsed += SingleExecutionTimer_Elapsed;
        }
        private void AccessorResume(object sender, EventArgs e)
        {
            // A recovery is reported only if an error came before it; a resume with no prior error
            // is swallowed. For example, the sequence Error, Resume, Resume raises a single Resume
            // event.
            if (_hadError)
            {
                Resume?.Invoke(this, EventArgs.Empty);
            }
            _hadError = false;
        }

        /// <summary>
        /// The flag is set before Error is raised, so the next resume from the accessor is
        /// reported.
        /// </summary>
        private void AccessorError(object sender, Exception e)
        {
            _hadError = true;
            Error?.Invoke(this, e);
        }

        /// <summary>
        /// 在通迅本机执行后触发
        /// </summary>
        /// <typeparam name="TResult">返回类型</typeparam>
        /// <param name="result">执行结果</param>
        /// <returns></returns>
        private TResult OnExecuteFinished<TResult>(TResult result) where TResult : ExecuteResult
        {
            // The event is raised on the thread pool so handlers cannot delay or fail the caller.
            // The result is returned unchanged, and handlers may still be running after the caller
            // continues; a handler's exception stays on the discarded task.
            _ = Task.Run(() =>
            {
                ExecuteFinished?.Invoke(this, result.Code);
            });
            return result;
        }
        #endregion

        #region 开与关通迅
        /// <summary>
        /// 开始通迅
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            // The guard check and the _starting flag are set under the shared lock, so a
            // concurrent or repeated start returns at once. The awaited heartbeat start runs
            // outside the lock, because await is not allowed inside a lock.
            lock (_syncStatusChanged)
            {
                if (_starting || IsEnable) return;
                _starting = true;
            }
            try
            {
                // The heartbeat starts before the timer, so polling begins only after it has
                // succeeded; if it throws, the timer is not started and IsEnable stays false.
                if (Config.HeartbeatConfig.Enable)
                {
                    await Heart.StartAsync(cancellationToken);
                }
                _monitoringTimer.Start();
                // IsEnable is set only after both the heartbeat and the timer have started.
                IsEnable = true;
            }
            finally
            {
                // The flag is cleared outside the lock after the awaited work, also when the
                // heartbeat start throws, so a later start can run.
                _starting = false;
            }
        }


        /// <summary>
        /// 等待通迅关闭
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Mirrors StartAsync: a stop requested while a stop is running, or while the
            // communicator is already disabled, returns at once.
            lock (_syncStatusChanged)
            {
                if (_stopping || !IsEnable) return;
                _stopping = true;
            }
            try
            {
                if (Config.HeartbeatConfig.Enable)
                {
                    await Heart.StopAsync(cancellationToken);
                }
                // If the heartbeat stop throws, this line is skipped, so the timer keeps running
                // and IsEnable stays true.
                _monitoringTimer.Stop();
                IsEnable = false;
            }
            finally
            {
                _stopping = false;
            }
        }
        #endregion

        #region 同步锁函数
        /// <summary>
        /// 根据通迅地址获取同读写锁
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        private object GetSyncObjectByAddress(Address<TAddress> address)
        {
            // GetOrAdd may call the factory more than once under contention, but only one object
            // is stored and returned for each address.
            return _addressSyncObjects.GetOrAdd(address, (x) => new object());
        }
        #endregion

        #region 扫描与触发
        /// <summary>
        /// 事件扫描
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SingleExecutionTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The three scans run one after another on the timer thread. A failed read in any of
            // them sleeps one second per address, which delays the remaining scans in the same
            // tick.
            ScanEventBits();
            ScanEventAcks();
            ScanIndex();
        }
        #endregion

        #region 注册交互内容
        /// <summary>
        /// 清楚事件位
        /// </summary>
        /// <param name="addressList"></param>
        public void ClearEventBits(params TAddress[] addressList)
        {
            Check.NotNull(addressList, nameof(addressList));
            // Writes false to every given address in order; an empty array writes nothing. The
            // write results are not checked.
            addressList.ForEach((address) =>
            {
                _accessor.SignalAccessor.WriteBool(address, false, true);
            });
        }
        /// <summary>
        /// 注册命令
        /// </summary>
        /// <typeparam name="TInput"></typeparam>
        /// <param name="command"></param>
        public void RegisterCommand<TInput>(ActionCommand<TAddress, TInput> command)
        {
            // Registration fails fast when the factory cannot deserialize the input type, because
            // OnCommandAsync needs that deserializer when the command fires.
            if (!_serializationFactory.HasDeserializer<TInput>())
            {
                throw new Exception($"没有实现{typeof(IDeserializer<TInput>)}");
            }
            // A command without its own timing takes the communicator's TimingSetting as it stands
            // at registration.
            if (command.TimingSetting == null)
            {
                command.TimingSetting = Config.TimingSetting;
            }
            // TryAdd keeps the first command registered for an event bit; registering another
            // command on the same bit leaves the first in place without an error. The stored value
            // starts as false, so a bit that is already true on the remote fires the command on
            // the first scan.
            _monitoringEventBits.TryAdd(command.Address.EventBit, false);
            _monitoringCommands.TryAdd(command.Address.EventBit, command);
        }

        /// <summary>
        /// 注册命令
        /// </summary>
        /// <typeparam name="TInput"></typeparam>
        /// <typeparam name="TReturn"></typeparam>
        /// <param name="command"></param>
        public void RegisterCommand<TInput, TReturn>(FunctionCommand<TAddress, TInput, TReturn> command)
        {
            // Function commands work in both directions: the input is read from the remote and the
            // return value is written back, so both conversions must exist.
            if (!_serializationFactory.HasDeserializer<TInput>())
            {
                throw new Exception($"没有实现{typeof(IDeserializer<TInput>)}");
            }
            if (!_serializationFactory.HasSerializer<TReturn>())
            {
                throw new Exception($"没有实现{typeof(ISerializer<TReturn>)}");
            }
            if (command.TimingSetting == null)
            {
                command.TimingSetting = Config.TimingSetting;
            }
            _monitoringEventBits.TryAdd(command.Address.EventBit, false);
            _monitoringCommands.TryAdd(command.Address.EventBit, command);
        }
        /// <summary>
        /// 注册命令
        /// </summary>
        /// <typeparam name="TReturn"></typeparam>
        /// <param name="command"></param>
        public void RegisterCommand<TReturn>(FunctionCommand<TAddress, TReturn> command)
        {
            // Only the return type is checked here, because this command takes no input.
            if (!_serializationFactory.HasSerializer<TReturn>())
            {
                throw new Exception($"没有实现{typeof(ISerializer<TReturn>)}");
            }
            if (command.TimingSetting == null)
            {
                command.TimingSetting = Config.TimingSetting;
            }
            _monitoringEventBits.TryAdd(command.Address.EventBit, false);
            _monitoringCommands.TryAdd(command.Address.EventBit, command);
        }

        /// <summary>
        /// 注册命令
        /// </summary>
        /// <typeparam name="TInput"></typeparam>
        /// <param name="command"></param>
        public void RegisterCommand<TInput>(IndexCommand<TAddress, TInput> command)
        {
            if (!_serializationFactory.HasDeserializer<TInput>())
            {
                throw new Exception($"没有实现{typeof(IDeserializer<TInput>)}");
            }
            if (command.TimingSetting == null)
            {
                command.TimingSetting = Config.TimingSetting;
            }
            // The seed is default(TEle), so if the remote index already holds another value, the
            // first ScanIndex pass fires the command once. For a numeric TEle, a seed of 0 and a
            // remote value of 5 fires the command and stores 5.
            _monitoringIndexs.TryAdd(command.Address.Index, default);
            _monitoringCommands.TryAdd(command.Address.Index, command);
        }
        #endregion

        #region 监视地址
        /// <summary>
        /// 监视事件位
        /// </summary>
        private void ScanEventBits()
        {
            try
            {
                // While the remote is reported offline the whole pass is skipped, and the stored
                // bit states stay as they were.
                if (!RemoteIsOnline)
                {
                    return;
                }
                // The keys are copied first, so commands registered during the scan are picked up
                // on the next tick.
                var addressBits = _monitoringEventBits.Keys.ToArray();
                foreach (var address in addressBits)
                {
                    var eventBit = _accessor.SignalAccessor.ReadBool(address, false);
                    if (eventBit.Code != ExecuteCode.Successed)
                    {
                        // A failed read pauses this timer thread for one second before it moves to
                        // the next address, so several failing addresses stretch one tick by that
                        // many seconds.
                        Thread.Sleep(1000);
                        continue;
                    }
                    // A bit in the watch list that has no command is read but otherwise ignored.
                    if (_monitoringCommands.TryGetValue(address, out var command))
                    {
                        // dynamic lets Address be read from the command's runtime type, whatever
                        // packet type it carries.
                        dynamic monitoringCommand = command;
                        TAddress remoteReturn = monitoringCommand.Address.EventAck;
                        // TryUpdate succeeds only when the stored value is the opposite of the
                        // value just read, so it detects an edge and records the new value in one
                        // atomic step. With stored false and read true, the comparison value !true
                        // = false matches, so true is stored and the command fires. With stored
                        // true and read true, the comparison fails and control falls to the else
                        // branch.
                        if (_monitoringEventBits.TryUpdate(address, eventBit.Result, !eventBit.Result))
                        {
                            if (eventBit.Result)
                            {
                                // Not awaited: the handler runs on the thread pool while the scan
                                // continues, and OnCommandAsync logs its own failures.
                                OnCommandAsync(command);
                            }
                            else
                            {
                                // On a falling edge the acknowledgement deadline is dropped and
                                // the acknowledgement bit is lowered, which closes the incoming
                                // handshake.
                                _eventAckOnList.TryRemove(remoteReturn, out _);
                                _accessor.SignalAccessor.WriteBool(remoteReturn, false, true);
                                {
                                    //交握命令
                                    if (monitoringCommand.Address is FunctionAddressPacket<TAddress> functionAddress)
                                    {
                                        // Function commands also reset DataLength elements at
                                        // DataReturn to default, which clears the reply written
                                        // through Reply.
                                        Address<TAddress> dataReturn = monitoringCommand.Address.DataReturn;
                                        if (dataReturn.HasValue)
                                        {
                                            _accessor.DataAccessor.Reset(dataReturn, (int)monitoringCommand.Address.DataLength, default, true);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // When there is no edge, an acknowledgement still on past its
                            // EventAckOn deadline is withdrawn in the same way as on a falling
                            // edge, and the command is then told through SetEventBitOffTimout.
                            if (_eventAckOnList.TryGetValue(remoteReturn, out var ackDeadline))
                            {
                                // The deadline was also computed from DateTime.Now, so both sides
                                // of the comparison use local time.
                                if (DateTime.Now > ackDeadline)
                                {
                                    _eventAckOnList.TryRemove(remoteReturn, out _);
                                    _accessor.SignalAccessor.WriteBool(remoteReturn, false, true);
                                    {
                                        //交握命令
                                        if (monitoringCommand.Address is FunctionAddressPacket<TAddress> functionAddress)
                                        {
                                            Address<TAddress> dataReturn = monitoringCommand.Address.DataReturn;
                                            if (dataReturn.HasValue)
                                            {
                                                _accessor.DataAccessor.Reset(dataReturn, (int)monitoringCommand.Address.DataLength, default, true);
                                            }
                                        }
                                    }
                                    //Reset time out
                                    monitoringCommand.SetEventBitOffTimout();
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Any exception ends this scan pass early; the remaining addresses wait for the
                // next tick.
                _logger.LogError(e, nameof(ScanEventBits));
            }
        }
        /// <summary>
        /// 监视索引
        /// </summary>
        private void ScanIndex()
        {
            try
            {
                if (!RemoteIsOnline)
                {
                    return;
                }
                // The keys are copied first, as in ScanEventBits.
                var addressBits = _monitoringIndexs.Keys.ToArray();
                foreach (var address in addressBits)
                {
                    var eleResult = _accessor.DataAccessor.Read(address, false);
                    if (eleResult.Code != ExecuteCode.Successed)
                    {
                        // A failed read causes the same one-second pause per address as in
                        // ScanEventBits.
                        Thread.Sleep(1000);
                        continue;
                    }
                    if (_monitoringCommands.TryGetValue(address, out var command))
                    {
                        if (_monitoringIndexs.TryGetValue(address, out var ele))
                        {
                            //索引发生了改动
                            if (!eleResult.Result.Equals(ele))
                            {
                                // TryUpdate stores the new index only while the stored value is
                                // still the one just compared, so each change fires the command
                                // once. With stored 3 and read 4, the command fires and 4 is
                                // stored; a following read of 4 matches and fires nothing.
                                if (_monitoringIndexs.TryUpdate(address, eleResult.Result, ele))
                                {
                                    OnCommandAsync(command);
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                _logger.LogError(e, nameof(ScanIndex));
            }
        }

        /// <summary>
        /// 处理命令
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        private async Task OnCommandAsync(CommandBase<TAddress> command)
        {
            try
            {
                // Task.Run moves both the data read and the handler onto the thread pool, off the
                // timer thread.
                await Task.Run(async () =>
                {
                    // Commands whose input type is Empty skip the data read and are handled with a
                    // null input.
                    if (command.TInputType == typeof(Empty))
                    {
                        await command.HandleReceivedCommandAsync(this, null);
                        return;
                    }
                    // The deserializer's Length sets how many elements are read from the command's
                    // DataInput. A failed read or a failed deserialization drops the command
                    // silently, without calling the handler.
                    var deserializer = _serializationFactory.GetDeserializer(command.TInputType);
                    ExecuteResult<TEle[]> result = _accessor.DataAccessor.ReadArray(((dynamic)command).Address.DataInput, deserializer.Length);
                    if (result.Code != ExecuteCode.Successed)
                    {
                        return;
                    }
                    if (deserializer.TryDeserialize(result.Result, out var contract))
                    {
                        await command.HandleReceivedCommandAsync(this, contract);
                    }
                }).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // The scan does not await this task, so a failure is logged here.
                _logger.LogError(e, nameof(OnCommandAsync));
            }
        }
        #endregion

        #region 获取交互内容
        /// <summary>
        /// 获取命令
        /// </summary>
        /// <typeparam name="TCommand"></typeparam>
        /// <param name="address"></param>
        /// <returns></returns>
        public TCommand GetCommand<TCommand>(TAddress address) where TCommand : CommandBase<TAddress>
        {
            // A registered command of a type other than TCommand yields null rather than an
            // exception; an unregistered address throws.
            if (_monitoringCommands.TryGetValue(address, out var command))
            {
                return command as TCommand;
            }
            else
            {
                throw new Exception($"尚未注册地址为:{address}的命令");
            }
        }
        /// <summary>
        /// 获取命令
        /// </summary>
        /// <typeparam name="TCommand"></typeparam>
        /// <returns></returns>
        public TCommand[] GetCommands<TCommand>() where TCommand : CommandBase<TAddress>
        {
            // Matches the exact runtime type, so commands whose type derives from TCommand are
            // left out.
            return _monitoringCommands.Values.Where(p => p.GetType() == typeof(TCommand)).Select(p => p as TCommand).ToArray();
        }
        /// <summary>
        /// 获取状态交互
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public ExecuteResult<bool> GetSignal(TAddress address)
        {
            // Reads the signal directly through the accessor, outside the polling loop, and
            // reports the result through ExecuteFinished.
            var result = _accessor.SignalAccessor.ReadBool(address, true);
            return OnExecuteFinished(result);
        }
        #endregion

        #region 触发交互内容
        /// <summary>
        /// 设置状态交互
        /// </summary>
        /// <param name="address"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public ExecuteResult SetSignal(TAddress address, bool value)
        {
            // Writes the signal directly and reports the result through ExecuteFinished; the
            // polling state is not updated.
            var result = _accessor.SignalAccessor.WriteBool(address, value, true);
            return OnExecuteFinished(result);
        }
        #endregion

        #region 直接模式
        /// <summary>
        /// 发现数据
        /// </summary>
        /// <typeparam name="TInput"></typeparam>
        /// <param name="addressPacket"></param>
        /// <param name="input"></param>
        /// <returns></returns>
        public ExecuteResult ReportDirect<TInput>(DirectAddressPacket<TAddress> addressPacket, TInput input)
        {
            // A null input throws before the online check runs.
            Check.NotNull(input, nameof(input));
            // When the remote is offline no write is attempted, and a result with count 0 carries
            // the code from CheckRemoteOnline.
            if (!CheckRemoteOnline(out var code))
            {
                var errorResult = new ExecuteResult<int>(code, 0);
                return OnExecuteFinished(errorResult);
            }
            var dataSync = GetSyncObjectByAddress(addressPacket.DataInput);
            // The lock covers only the write, so direct reports to the same data address run one
            // at a time while reports to other addresses proceed.
            lock (dataSync)
            {
                var result = SetData(addressPacket.DataInput, input);
                return OnExecuteFinished(result);
            }
        }

        /// <summary>
        /// Runs the synchronous ReportDirect on the thread pool, so the caller is not blocked by
        /// the lock wait or the write.
        /// </summary>
        public async Task<ExecuteResult> ReportDirectAsync<TInput>(DirectAddressPacket<TAddress> dataInput, TInput input)
        {
            // ReportDirect already raises ExecuteFinished for this result.
            return await Task.Run(() => ReportDirect(dataInput, input)).ConfigureAwait(false);
        }
        #endregion

        #region 索引模式
        /// <summary>
        /// 发现数据
        /// </summary>
        /// <typeparam name="TInput"></typeparam>
        /// <param name="addressPacket"></param>
        /// <param name="input"></param>
        /// <param name="timingSetting"></param>
        /// <returns></returns>
        public async Task<ExecuteResult> ReportIndexAsync<TInput>(IndexAddressPacket<TAddress> addressPacket, TInput input, TimingSetting timingSetting = null)
        {
            Check.NotNull(input, nameof(input));
            // Reports to the same index address share the base's task collection for that address,
            // and TimingSetting.TimeSpanCD is passed as the timeout for the work.
            var tasks = GetLimitedConcurrencyTaskCollectionByAddress(addressPacket.Index);
            // Defaults are resolved before queueing, because the timeout argument passed to
            // AddTask needs them.
            timingSetting = timingSetting ?? Config.TimingSetting;
            var result = await tasks.AddTask(() =>
            {
                Debug.WriteLine($"{DateTime.Now}:索引开始");
                // The online check runs inside the queued work, so it reflects the state when the
                // work starts rather than when it was queued.
                if (!CheckRemoteOnline(out var code))
                {
                    return new ExecuteResult(code);
                }
                try
                {
                    // The data is written first and the index only after TimeSpanSync, so the
                    // index changes only once the data is in place. The index is then read back
                    // and advanced by the index processor; if Increment adds one, an index of 7
                    // becomes 8.
                    ExecuteResult<int> setResult = SetData(addressPacket.DataInput, input);
                    if (setResult.Code != ExecuteCode.Successed)
                    {
                        return setResult;
                    }
                    // Thread.Sleep blocks the thread running this queued item for TimeSpanSync.
                    Thread.Sleep(timingSetting.TimeSpanSync);
                    ExecuteResult<TEle> indexResult = GetEle(addressPacket.Index);
                    if (indexResult.Code != ExecuteCode.Successed)
                    {
                        // A failed index read leaves the new data written but the index unchanged.
                        return new ExecuteResult(indexResult.Code);
                    }
                    setResult = SetData(addressPacket.Index, _indexProcessor.Increment(indexResult.Result));
                    Debug.WriteLine($"{DateTime.Now}:索引结束,最新索引值:{ _indexProcessor.Increment(indexResult.Result)}");
                    return setResult;
                }
                catch (Exception e)
                {
                    // The exception is logged here and rethrown out of the queued work.
                    _logger.LogError(e, nameof(ReportIndexAsync));
                    throw e;
                }
            }, timeout: timingSetting.TimeSpanCD).ConfigureAwait(false);
            return OnExecuteFinished(result);

        }
        #endregion

        #region 交握模式
        /// <summary>
        /// 发送交握数据
        /// </summary>
        /// <typeparam name="TInput">输入类型参数</typeparam>
        /// <param name="addressPacket"></param>
        /// <param name="input"></param>
        /// <param name="timingSetting">返回交互数据</param>
        /// <returns></returns>
        public async Task<ExecuteResult> ReportHandshakeAsync<TInput>(ActionAddressPacket<TAddress> addressPacket, TInput input, TimingSetting timingSetting = null)
        {
            // Unlike in ReportIndexAsync, the online check here runs before the work is queued.
            if (!CheckRemoteOnline(out var code))
            {
                return OnExecuteFinished(new ExecuteResult(code));
            }
            try
            {
                var tasks = GetLimitedConcurrencyTaskCollectionByAddress(addressPacket.EventBit);
                timingSetting = timingSetting ?? Config.TimingSetting;
                // The queued work is itself async, so the result of AddTask is awaited to get the
                // inner task, and that task is then awaited for the send result.
                var result = await await tasks.AddTask(async () =>
                {
                    var sendResult = await SendDataNoEventBitOffAsync(addressPacket.EventBit,
                                                                      addressPacket.EventAck,
                                                                      addressPacket.DataInput,
                                                                      input,
                                                                      timingSetting);
                    // The event bit is lowered after the wait whether or not the remote
                    // acknowledged.
                    await _accessor.SignalAccessor.WriteBoolAsync(addressPacket.EventBit, false, true);
                    return sendResult;
                }, timeout: timingSetting.TimeSpanCD).ConfigureAwait(false);
                return OnExecuteFinished(result);

            }
            catch (Exception e)
            {
                // Failures are logged and rethrown to the caller.
                _logger.LogError(e, nameof(ReportHandshakeAsync));
                throw e;
            }
        }

        /// <summary>
        /// 发送交握数据
        /// </summary>
        /// <param name="addressPacket"></param>
        /// <param name="timingSetting">返回交互数据</param>
        /// <returns></returns>
        public async Task<ExecuteResult<TResult>> ReportHandshakeAsync<TResult>(FunctionWithoutInputAddressPacket<TAddress> addressPacket, TimingSetting timingSetting = null)
        {
            // Passes a null input address, so SendDataNoEventBitOffAsync writes no data and only
            // raises the event bit; object fills the input type argument because there is no
            // input.
            return await ReportHandshakeWithResultAsync<object, TResult>(addressPacket.EventBit,
                                                                         addressPacket.EventAck,
                                                                         null,
                                                                         addressPacket.DataReturn,
                                                                         null,
                                                                         timingSetting);
        }

        /// <summary>
        /// 发送交握数据
        /// </summary>
        /// <typeparam name="TInput">输入类型参数</typeparam>
        /// <param name="addressPacket"></param>
        /// <param name="input"></param>
        /// <param name="timingSetting">返回交互数据</param>
        /// <returns></returns>
        public async Task<ExecuteResult<TResult>> ReportHandshakeAsync<TInput, TResult>(FunctionAddressPacket<TAddress> addressPacket, TInput input, TimingSetting timingSetting = null)
        {
            // The input type is inferred from the input argument, and the result type comes from
            // this method's own type argument.
            return await ReportHandshakeWithResultAsync(addressPacket.EventBit,
                                                        addressPacket.EventAck,
                                                        addressPacket.DataInput,
                                                        addressPacket.DataReturn,
                                                        input,
                                                        timingSetting);
        }

        /// <summary>
        /// 异步交握请求
        /// </summary>
        /// <typeparam name="TInput"></typeparam>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="input">交握数据</param>
        /// <param name="timingSetting"></param>
        /// <returns></returns>
        private async Task<ExecuteResult<TResult>> ReportHandshakeWithResultAsync<TInput, TResult>(Address<TAddress> eventBit,
                                                                                                    Address<TAddress> eventAck,
                                                                                                    Address<TAddress> addressInput,
                                                                                                    Address<TAddress> addressReturn,
                                                                                                    TInput input,
                                                                                                    TimingSetting timingSetting = null)
        {
            if (!CheckRemoteOnline(out var code))
            {
                return OnExecuteFinished(new ExecuteResult<TResult>(code, default));
            }
            try
            {
                // Requests on the same event bit go through that bit's task collection, and
                // TimeSpanCD is again passed as the timeout.
                var tasks = GetLimitedConcurrencyTaskCollectionByAddress(eventBit);
                timingSetting = timingSetting ?? Config.TimingSetting;
                var result = await await tasks.AddTask(async () =>
                {
                    var sendResult = await SendDataNoEventBitOffAsync<TInput>(eventBit,
                                                                              eventAck,
                                                                              addressInput,
                                                                              input,
                                                                              timingSetting);
                    ExecuteResult<TResult> innerResult = null;
                    // The return data is read only after an acknowledgement; a timeout or a failed
                    // write passes its code through with a default result.
                    if (sendResult.Code == ExecuteCode.Successed)
                    {
                        innerResult = GetData<TResult>(addressReturn);
                    }
                    else
                    {
                        innerResult = new ExecuteResult<TResult>(sendResult.Code, default);
                    }
                    // The event bit is lowered in both cases before the result is returned.
                    await _accessor.SignalAccessor.WriteBoolAsync(eventBit, false, true);
                    return innerResult;
                }, timeout: timingSetting.TimeSpanCD).ConfigureAwait(false);
                return OnExecuteFinished(result);
            }
            catch (Exception e)
            {

                // Logged under the public method's name, because both result-returning overloads
                // end here.
                _logger.LogError(e, nameof(ReportHandshakeAsync));
                throw e;
            }
        }
        private async Task<ExecuteResult<bool>> SendDataNoEventBitOffAsync<TInput>(Address<TAddress> eventBit,
                                                                                               Address<TAddress> eventAck,
                                                                                               Address<TAddress> dataInput = null,
                                                                                               TInput input = default,
                                                                                               TimingSetting timingSetting = null)
        {
            try
            {
                timingSetting = timingSetting ?? Config.TimingSetting;
                Debug.WriteLine($"{DateTime.Now}:开始交握");
                ExecuteResult<int> setResult = null;
                // A null or empty input address skips both the data write and the TimeSpanSync
                // delay.
                if (dataInput?.HasValue == true)
                {
                    setResult = SetData(dataInput, input);
                    if (setResult.Code != ExecuteCode.Successed)
                    {
                        // A failed data write returns before the event bit is touched.
                        return new ExecuteResult<bool>(setResult.Code, false);
                    }
                    await Task.Delay(timingSetting.TimeSpanSync);
                }
                // The bit is written false and then true, so the remote sees a fresh rising edge
                // even if the bit was left on. Only the result of the second write is checked.
                var result = _accessor.SignalAccessor.WriteBool(eventBit, false, true);
                result = _accessor.SignalAccessor.WriteBool(eventBit, true, true);
                if (result.Code != ExecuteCode.Successed)
                {
                    // If raising the bit fails, there is no wait and no reset, and the input area
                    // keeps the data just written.
                    return new ExecuteResult<bool>(result);
                }
                // Waits up to TimeSpanCD milliseconds for ScanEventAcks to see the acknowledgement
                // bit read true.
                var acknowledged = await WaitForReplyAsync(eventAck, timingSetting.TimeSpanCD);
                //关闭写入索引位
                if (dataInput?.HasValue == true)
                {
                    // The input area is reset to default over as many elements as SetData reported
                    // writing, whether or not the remote acknowledged.
                    _accessor.DataAccessor.Reset(dataInput, setResult.Result, default, true);
                }
                Debug.WriteLine($"{DateTime.Now}:结束交握");
                // An unacknowledged handshake returns Timeout with a false result.
                return new ExecuteResult<bool>(acknowledged ? ExecuteCode.Successed : ExecuteCode.Timeout, acknowledged);
            }
            catch (Exception e)
            {
                _logger.LogError(e, nameof(SendDataNoEventBitOffAsync));
                throw e;
            }
        }

        /// <summary>
        /// 监视反馈事件
        /// </summary>
        private void ScanEventAcks()
        {
            try
            {
                // Addresses are added by WaitForReplyAsync. Unlike the other two scans, this one
                // runs regardless of RemoteIsOnline.
                var addresses = _monitoringEventAcks.Keys.ToArray();
                foreach (var address in addresses)
                {
                    var result = _accessor.SignalAccessor.ReadBool(address, false);
                    if (result.Code != ExecuteCode.Successed)
                    {
                        // A failed read causes the same one-second pause per address as in the
                        // other scans.
                        Thread.Sleep(1000);
                        continue;
                    }
                    if (result.Result)
                    {
                        // The address leaves the watch list as soon as it reads true, so each wait
                        // is released at most once.
                        _monitoringEventAcks.TryRemove(address, out var value);
                        if (_noticeTasks.TryRemove(address, out var task))
                        {
                            try
                            {
                                // Only a task that is still waiting is started; a task already
                                // cancelled by its timeout is left as it is. Start throws if the
                                // cancellation lands between the status check and the call, and
                                // the empty catch lets that case pass.
                                if (task.Status == TaskStatus.Created)
                                {
                                    task.Start();
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, nameof(ScanEventAcks));
            }
        }
        /// <summary>
        /// 等待命令到达
        /// </summary>
        /// <param name="eventAck">命令位地址</param>
        /// <param name="timeout">超时时间</param>
        /// <returns></returns>
        private async Task<bool> WaitForReplyAsync(TAddress eventAck, int timeout)
        {
            Debug.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss:fff}:EventAck timeout:{timeout}");
            // The task body is empty and this method never starts it. Its token cancels after
            // timeout milliseconds, so the task ends either RanToCompletion when ScanEventAcks
            // starts it, or Canceled on timeout. With a timeout of 3000, an acknowledgement seen
            // on a tick 1200 ms later returns true; no acknowledgement within 3000 ms returns
            // false.
            var noticeTask = new Task(() => { }, new CancellationTokenSource(timeout).Token);
            // The new task replaces one left by an earlier wait that timed out.
            _noticeTasks[eventAck] = noticeTask;
            // Registering the acknowledgement address after its notice task lets the next
            // ScanEventAcks pass pick it up and start that task.
            _monitoringEventAcks.TryAdd(eventAck, false);
            // ContinueWith runs after either outcome, so this await does not throw on cancellation
            // and maps it to false instead.
            return await noticeTask.ContinueWith(t =>
            {
                Debug.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss:fff}:NoticeTask status:{t.Status}");
                return t.Status == TaskStatus.RanToCompletion;
            });
        }
        #endregion

        /// <summary>
        /// 设置时序设置
        /// </summary>
        /// <param name="timingSetting"></param>
        public void SetTiming(TimingSetting timingSetting)
        {
            // Calls that fall back to Config.TimingSetting read it when they run, so they pick up
            // this value. Persisting is skipped when no config store was supplied.
            Config.TimingSetting = timingSetting;
            _configStore?.SaveTiming(timingSetting);
        }

        #region IInternalCommunicator
        /// <summary>
        /// Raises the acknowledgement bit for an incoming command and, if that write succeeded,
        /// records a deadline timeout milliseconds ahead for ScanEventBits; a timeout of 2000 sets
        /// the deadline two seconds from now. TryAdd keeps any existing deadline, so a second call
        /// made before the first one is cleared does not extend it.
        /// </summary>
        ExecuteResult IInternalCommunicator<TAddress>.EventAckOn(TAddress eventAck, int timeout)
        {
            var result = _accessor.SignalAccessor.WriteBool(eventAck, true, true);
            Debug.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss:fff}:EventAck On");
            if (result.Code == ExecuteCode.Successed)
            {
                _eventAckOnList.TryAdd(eventAck, DateTime.Now.AddMilliseconds(timeout));
            }
            return result;
        }

        /// <summary>
        /// Writes a handler's return value to the return data area; ScanEventBits resets that area
        /// when the request ends or times out.
        /// </summary>
        ExecuteResult<int> IInternalCommunicator<TAddress>.Reply<TResult>(TAddress dataReturn, TResult result) => SetData(dataReturn, result);
        #endregion

        #region 释放内容
        /// <summary>
        /// Only managed cleanup happens here; when the finalizer calls this with disposing false,
        /// the object is just marked as disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // The timer is stopped before the accessor is disposed, so no later tick uses
                    // it.
                    _monitoringTimer.Stop();
                    _accessor.Dispose();
                }

                disposedValue = true;
            }
        }

        ~DefaultCommunicator()
        {
            // 不要更改此代码。请将清理代码放入“Dispose(bool disposing)”方法中
            Dispose(disposing: false);
        }

        /// <summary>
        /// Explicit implementation, so this method is reached only through the IDisposable
        /// interface.
        /// </summary>
        void IDisposable.Dispose()
        {
            // 不要更改此代码。请将清理代码放入“Dispose(bool disposing)”方法中
            Dispose(disposing: true);
            // Suppressing finalization after a full dispose keeps the finalizer from running for
            // an object that is already disposed.
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
