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

            try
            {
                //心跳字芯 启动
                if (Config.HeartbeatConfig.Enable)
                    await Heart.StartAsync(cancellationToken);

                // Enabled only after the heartbeat start completes, so a failed heartbeat start
                // leaves IsEnable false; _starting is cleared either way, so a later start can run.
                IsEnable = true;
            }
            finally
            {
                _starting = false;
            }

            //扫描线程启动
            ScanThreadStart();

        }

        /// <summary>
        /// Stopping mirrors start: a second call while stopping or already disabled returns without
        /// doing anything.
        /// </summary>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            // Removed before it is added, so repeated stops keep one subscription.
            _scanExited -= ScanException;
            _scanExited += ScanException;
            //互斥状态处理
            lock (_syncStatusChanged)
            {
                if (_stopping || !IsEnable)
                    return;
                _stopping = true;
            }

            try
            {
                //心跳字芯 停止
                if (Config.HeartbeatConfig.Enable)
                    await Heart.StopAsync(cancellationToken);

                // IsRun is cleared only after the heartbeat has stopped; _stopping is cleared
                // either way, so a later stop can run.
                IsRun = false;
                IsEnable = false;
            }
            finally
            {
                _stopping = false;
            }

        }
    }
}
