using Garretor.Comms.Accessors;
using Garretor.Comms.Communicators;
using Garretor.Comms.Communicators.Addresses;
using Garretor.Comms.Communicators.Commands;
using Garretor.Comms.Contracts;
using Garretor.Comms.Heartbeats;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Garretor.Comms.Communicators
{
    public partial class DefaultCommunicator<TAddress, TEle, TConfig> : DefaultNoInteractionCommunicator<TAddress, TEle, TConfig>
        , IInternalCommunicator<TAddress>
    {

        /// <summary>
        /// Starting is guarded so only one caller proceeds; a second call while starting or already
        /// enabled returns without doing anything.
        /// </summary>
        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            //互斥状态处理
            lock (_syncStatusChanged)
            {
                if (_starting || IsEnable)
                    return;
                // Set inside the lock so a concurrent start sees it and returns early; cleared
                // only after the heartbeat has started.
                _starting = true;
            }

            //心跳字芯 启动
            if (Config.HeartbeatConfig.Enable)
                await Heart.StartAsync(cancellationToken);

            // Enabled only after the heartbeat start completes, so a failed heartbeat start leaves
            // IsEnable false but _starting still true.
            IsEnable = true;
            _starting = false;

            //扫描线程启动
            ScanThreadStart();

        }

        /// <summary>
        /// Stopping mirrors start: a second call while stopping or already disabled returns without
        /// doing anything.
        /// </summary>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            // This subscription runs on every call, including calls that return early below, so
            // repeated stops add the handler again.
            _existScan += ScanException;
            //互斥状态处理
            lock (_syncStatusChanged)
            {
                if (_stopting || !IsEnable)
                    return;
                _stopting = true;
            }

            //心跳字芯 停止
            if (Config.HeartbeatConfig.Enable)
                await Heart.StopAsync(cancellationToken);

            // IsRun is cleared only after the heartbeat has stopped.
            IsRun = false;
            IsEnable = false;
            _stopting = false;

        }
    }
}
