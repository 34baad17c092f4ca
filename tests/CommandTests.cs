using Garretor.Comms.Accessors;
using Garretor.Comms.Communicators;
using Garretor.Comms.Communicators.Addresses;
using Garretor.Comms.Communicators.Commands;
using Garretor.Comms.Contracts;
using Microsoft.Extensions.Logging;

namespace Garretor.Comms.Tests;

public class CommandTests
{
    private static readonly ActionAddressPacket<int> ActionPacket = new() { EventBit = 1, EventAck = 2, DataInput = 100 };
    private static readonly FunctionAddressPacket<int> FunctionPacket = new() { EventBit = 1, EventAck = 2, DataInput = 100, DataReturn = 200 };

    /// <summary>
    /// The device raises the command on EventBit 1 with the given input words at 100.
    /// </summary>
    private static async Task<Rig> CommandRig(params short[] input)
    {
        var rig = await Rig.StartAsync();
        rig.Plc.Respond(1, 2, 0, 0, 100, _ => input);
        return rig;
    }

    [Fact]
    public async Task RegisteredCommands_AreFoundByEventBit_AndAnUnknownOneThrows()
    {
        await using var rig = await CommandRig(1);
        rig.Plc.Respond(9, 10, 0, 0, 100, _ => [1]);
        var command = new ShortAction(ActionPacket, rig.Log.For<ActionCommand<int, short>>());

        rig.Communicator.RegisterCommand(command);

        Assert.Same(command, rig.Communicator.GetCommand(1));
        Assert.Throws<Exception>(() => rig.Communicator.GetCommand(9));
        await Assert.ThrowsAsync<Exception>(() => rig.Communicator.ProcessCommandAsync(9, 10));
    }

    [Fact]
    public async Task TypedActionCommand_GetsTheDecodedInput()
    {
        await using var rig = await CommandRig(42);
        var command = new ShortAction(ActionPacket, rig.Log.For<ActionCommand<int, short>>());
        short received = 0;
        command.CommandReceived += (_, e) => received = e.Input;
        rig.Communicator.RegisterCommand(command);

        var result = await rig.Communicator.ProcessCommandAsync(1, 2);

        Assert.Equal(ExecuteCode.Success, result.Code);
        Assert.Equal(42, received);
        Assert.Equal(Command([HandshakeStep.GetEventBitOn, HandshakeStep.ReadInput, HandshakeStep.SetEventBitOff]), rig.Steps(1));
        Assert.False(rig.Plc.Bit(1));
        await Wait.Until(() => rig.Reports.Any(r => r.Step == HandshakeStep.GetEventAckOff && r.EventAck == 2));
    }

    [Fact]
    public async Task CommandWithoutEventAck_EndsWithTheTimeout_WithoutCallingHandlers()
    {
        await using var rig = await Rig.StartAsync(c => c.TimingSetting.TimoutEventAckOn = Rig.ShortWait.TimoutEventAckOn);
        var command = new ShortAction(ActionPacket, rig.Log.For<ActionCommand<int, short>>());
        var calls = 0;
        command.CommandReceived += (_, _) => calls++;
        rig.Communicator.RegisterCommand(command);

        var result = await rig.Communicator.ProcessCommandAsync(1, 2);

        Assert.Equal(ExecuteCode.ErrorHandshakeT1Timeout, result.Code);
        Assert.Equal(0, calls);
        Assert.False(rig.Plc.Bit(1));
    }

    [Fact]
    public async Task InputThatDoesNotDecode_DropsTheCommand_ButIndexModeCallsWithNull()
    {
        await using var rig = await CommandRig(1);
        var command = new TextAction(ActionPacket, rig.Log.For<ActionCommand<int, string>>());
        var calls = new List<string>();
        command.CommandReceived += (_, e) => calls.Add(e.Input);
        rig.Communicator.RegisterCommand(command);

        await rig.Communicator.ProcessCommandAsync(1, 2);
        Assert.Empty(calls);
        await rig.Communicator.ProcessCommandAsync(1, 2, index: 5);

        Assert.Equal([null], calls);
    }

    [Fact]
    public async Task DynamicActionCommand_DecodesIntoItsInputData()
    {
        await using var rig = await CommandRig(3, 4, 5);
        var command = new DynamicAction(ActionPacket, new DynamicData(2), rig.Log.For<ActionCommand<int, DynamicData>>());
        DynamicData received = null;
        command.CommandReceived += (_, e) => received = e.Input;
        rig.Communicator.RegisterCommand(command);

        await rig.Communicator.ProcessCommandAsync(1, 2);

        Assert.Same(command.InputData, received);
        Assert.Equal((short)3, received[0]);
        Assert.Equal((short)4, received[1]);
    }

    [Fact]
    public async Task DynamicFunctionCommand_StartsFromOutputData_AndWritesTheResultBack()
    {
        await using var rig = await CommandRig(3, 4);
        var output = new DynamicData(2);
        var command = new DynamicFunction(FunctionPacket, new DynamicData(2), output, rig.Log.For<FunctionCommand<int>>());
        command.CommandReceived += (_, e) =>
        {
            Assert.Same(output, e.Result);
            e.Result[0] = (short)(e.Input[0] + e.Input[1]);
            e.Result[1] = (short)(e.Input[0] * e.Input[1]);
        };
        rig.Communicator.RegisterCommand(command);

        await rig.Communicator.ProcessCommandAsync(1, 2);

        Assert.Equal([7, 12], rig.Plc.Words(200, 2));
        Assert.Equal(2, command.DataLength);
    }

    [Fact]
    public async Task FunctionCommand_WritesTheResult_AndReportsInputAndResult()
    {
        await using var rig = await CommandRig(300);
        var command = new SquareFunction(FunctionPacket, rig.Log.For<FunctionCommand<int, short, int>>());
        command.CommandReceived += (_, e) => e.Result = e.Input * e.Input;
        rig.Communicator.RegisterCommand(command);

        await rig.Communicator.ProcessCommandAsync(1, 2);

        Assert.Equal(90000, (ushort)rig.Plc.Words(200, 2)[0] | (rig.Plc.Words(200, 2)[1] << 16));
        Assert.Equal(2, command.DataLength);
        var ackOn = Assert.Single(rig.Reports, r => r.Step == HandshakeStep.SetEventAckOn);
        Assert.False(ackOn.IsSender);
        Assert.Equal([(short)300], ackOn.Inputs);
        Assert.Equal([90000], ackOn.Returns);
    }

    [Fact]
    public async Task FunctionCommandWithoutInput_RunsWithoutReadingInput_AndWritesTheResult()
    {
        await using var rig = await CommandRig();
        var command = new CounterFunction(new FunctionWithoutInputAddressPacket<int> { EventBit = 1, EventAck = 2, DataReturn = 200 },
            rig.Log.For<FunctionCommand<int, short>>());
        var calls = 0;
        command.CommandReceived += (_, e) => e.Result = (short)(++calls * 10);
        rig.Communicator.RegisterCommand(command);

        await rig.Communicator.ProcessCommandAsync(1, 2);

        Assert.Equal(1, calls);
        Assert.Equal(10, rig.Plc.Words(200, 1)[0]);
        Assert.Equal(1, command.DataLength);
        Assert.DoesNotContain(HandshakeStep.ReadInput, rig.Steps(1));
        Assert.Equal([(short)10], rig.Reports.Single(r => r.Step == HandshakeStep.SetEventAckOn).Returns);
    }

    [Fact]
    public async Task EventAckNotReleasedInTime_RaisesEventBitOffTimout()
    {
        await using var rig = await Rig.StartAsync();
        rig.Plc.Respond(1, 2, 0, 0, 100, _ => [1], releaseAck: false);
        var command = new WatchedAction(ActionPacket, rig.Log.For<ActionCommand<int, short>>());
        var raised = 0;
        command.EventBitOffTimout += (_, _) => raised++;
        rig.Communicator.RegisterCommand(command);

        await rig.Communicator.ProcessCommandAsync(1, 2);
        await Wait.Until(() => raised == 1);

        Assert.Equal(1, command.Hooked);
        Assert.True(rig.Log.Has(LogLevel.Warning, "EventBit off 超时"));
    }

    /// <summary>
    /// The communicator's own handshake steps, with the command's steps between SetEventBitOn's
    /// acknowledge and the final EventBit off.
    /// </summary>
    private static HandshakeStep[] Command(HandshakeStep[] steps) =>
        [HandshakeStep.SetEventBitOn, HandshakeStep.ReplyResultOk, HandshakeStep.ClearInput, .. steps];
}

public sealed class SquareFunction(FunctionAddressPacket<int> address, ILogger<FunctionCommand<int, short, int>> logger)
    : FunctionCommand<int, short, int>(address, null, logger);

public sealed class ShortAction(ActionAddressPacket<int> address, ILogger<ActionCommand<int, short>> logger)
    : ActionCommand<int, short>(address, null, logger);

public sealed class TextAction(ActionAddressPacket<int> address, ILogger<ActionCommand<int, string>> logger)
    : ActionCommand<int, string>(address, null, logger);

public sealed class DynamicAction(ActionAddressPacket<int> address, DynamicData input, ILogger<ActionCommand<int, DynamicData>> logger)
    : ActionCommand<int>(address, input, null, logger);

public sealed class DynamicFunction(FunctionAddressPacket<int> address, DynamicData input, DynamicData output, ILogger<FunctionCommand<int>> logger)
    : FunctionCommand<int>(address, input, output, null, logger);

public sealed class CounterFunction(FunctionWithoutInputAddressPacket<int> address, ILogger<FunctionCommand<int, short>> logger)
    : FunctionCommand<int, short>(address, null, logger);

public sealed class WatchedAction(ActionAddressPacket<int> address, ILogger<ActionCommand<int, short>> logger)
    : ActionCommand<int, short>(address, null, logger)
{
    public int Hooked { get; private set; }

    protected override void OnEventBitOffTimout() => Hooked++;
}
