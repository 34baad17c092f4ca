using Garretor.Comms.Accessors;
using Garretor.Comms.Communicators;
using Garretor.Comms.Communicators.Addresses;
using Garretor.Comms.Communicators.Commands;
using Microsoft.Extensions.Logging;

namespace Garretor.Comms.Tests;

public class LifecycleTests
{
    private static readonly ActionAddressPacket<int> Packet = new() { EventBit = 1, EventAck = 2, DataInput = 100 };

    [Fact]
    public async Task StartAndStop_RunTheScanLoopBetween_AndRepeatsDoNothing()
    {
        var heart = new TestHeart();
        var rig = new Rig(c => c.HeartbeatConfig.Enable = true, heart);
        rig.Plc.Respond(1, 2, 100, 1, 500, words => words);

        await rig.Communicator.StartAsync(default);
        await rig.Communicator.StartAsync(default);
        Assert.True(rig.Communicator.IsEnable);
        Assert.True(rig.Communicator.IsRun);
        Assert.Equal(1, heart.Starts);
        Assert.Equal(ExecuteCode.Success, (await rig.Communicator.ReportHandshakeAsync(Packet, (short)5)).Code);

        await rig.Communicator.StopAsync(default);
        await rig.Communicator.StopAsync(default);
        Assert.False(rig.Communicator.IsEnable);
        Assert.False(rig.Communicator.IsRun);
        Assert.Equal(1, heart.Stops);
        await Wait.Until(() => rig.Log.Has(LogLevel.Information, "扫描线程已退出"));
        // Without the scan loop no EventAck is seen.
        Assert.Equal(ExecuteCode.ErrorHandshakeT1Timeout, (await rig.Communicator.ReportHandshakeAsync(Packet, (short)5, Rig.ShortWait)).Code);
    }

    [Fact]
    public async Task Handshake_SendsTheInputAndReadsTheTypedReturn()
    {
        await using var rig = await Rig.StartAsync();
        rig.Plc.Respond(1, 2, 100, 1, 200, words => [(short)(words[0] * 3)]);

        var result = await rig.Communicator.ReportHandshakeWithResultAsync<short, short>(
            new FunctionAddressPacket<int> { EventBit = 1, EventAck = 2, DataInput = 100, DataReturn = 200 }, 14);

        Assert.Equal(ExecuteCode.Success, result.Code);
        Assert.Equal(42, result.Result);
        Assert.False(rig.Plc.Bit(1));
    }

    [Fact]
    public async Task Command_RaisedByTheDevice_IsHandledAndReplied()
    {
        await using var rig = await Rig.StartAsync();
        rig.Plc.Respond(1, 2, 0, 0, 100, _ => [9]);
        var command = new SquareFunction(new FunctionAddressPacket<int> { EventBit = 1, EventAck = 2, DataInput = 100, DataReturn = 200 },
            rig.Log.For<FunctionCommand<int, short, int>>());
        command.CommandReceived += (_, e) => e.Result = e.Input * e.Input;
        rig.Communicator.RegisterCommand(command);

        var result = await rig.Communicator.ProcessCommandAsync(1, 2);

        Assert.Equal(ExecuteCode.Success, result.Code);
        Assert.Equal([81, 0], rig.Plc.Words(200, 2));
        Assert.False(rig.Plc.Bit(1));
    }
}

public sealed class SquareFunction(FunctionAddressPacket<int> address, ILogger<FunctionCommand<int, short, int>> logger)
    : FunctionCommand<int, short, int>(address, null, logger);

public static class Wait
{
    public static async Task Until(Func<bool> condition, int milliseconds = 3000)
    {
        var end = DateTime.Now.AddMilliseconds(milliseconds);
        while (!condition() && DateTime.Now < end)
        {
            await Task.Delay(5);
        }
        Assert.True(condition());
    }
}
