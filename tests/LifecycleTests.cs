/*
 * Checks the communicator's lifecycle through a Rig with heartbeat enabled and a TestHeart. A
 * failing heartbeat start must leave it disabled. Repeated StartAsync and StopAsync calls must not
 * reach the heart again. Handshakes get an EventAck only while the scan loop runs.
 */
using Garretor.Comms.Accessors;
using Garretor.Comms.Communicators.Addresses;
using Microsoft.Extensions.Logging;

namespace Garretor.Comms.Tests;

public class LifecycleTests
{
    /// <summary>
    /// The addresses 1, 2 and 100 are the first three values given to Respond below.
    /// </summary>
    private static readonly ActionAddressPacket<int> Packet = new() { EventBit = 1, EventAck = 2, DataInput = 100 };

    [Fact]
    public async Task StartAndStop_RunTheScanLoopBetween_AndRepeatsDoNothing()
    {
        var heart = new TestHeart();
        var rig = new Rig(c => c.HeartbeatConfig.Enable = true, heart);
        rig.Plc.Respond(1, 2, 100, 1, 500, words => words);

        // A failed heartbeat start leaves the communicator stopped, and a later start runs.
        heart.StartFails = true;
        await Assert.ThrowsAsync<InvalidOperationException>(() => rig.Communicator.StartAsync(default));
        Assert.False(rig.Communicator.IsEnable);
        heart.StartFails = false;
        await rig.Communicator.StartAsync(default);
        await rig.Communicator.StartAsync(default);
        Assert.True(rig.Communicator.IsEnable);
        Assert.True(rig.Communicator.IsRun);
        // 2 counts the failed start plus the first good start. The third StartAsync, on a running
        // communicator, never calls the heart.
        Assert.Equal(2, heart.Starts);
        Assert.Equal(ExecuteCode.Success, (await rig.Communicator.ReportHandshakeAsync(Packet, (short)5)).Code);

        await rig.Communicator.StopAsync(default);
        await rig.Communicator.StopAsync(default);
        Assert.False(rig.Communicator.IsEnable);
        Assert.False(rig.Communicator.IsRun);
        // Only the first StopAsync reaches the heart. The second one finds the communicator
        // already stopped.
        Assert.Equal(1, heart.Stops);
        // Wait.Until polls for up to its default 3000 ms until the scan loop's exit message is
        // logged at Information level. The handshake below must not be sent before then.
        await Wait.Until(() => rig.Log.Has(LogLevel.Information, "扫描线程已退出"));
        // Without the scan loop no EventAck is seen.
        Assert.Equal(ExecuteCode.ErrorHandshakeT1Timeout, (await rig.Communicator.ReportHandshakeAsync(Packet, (short)5, Rig.ShortWait)).Code);
    }
}
