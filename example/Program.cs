// Runs the communicator inside the Generic Host against the in-memory PLC stand-in (stubs/),
// makes three calls on its own input and prints what came back and the handshake reports.
using Garretor.Comms.Accessors;
using Garretor.Comms.Communicators;
using Garretor.Comms.Communicators.Addresses;
using Garretor.Comms.Communicators.Commands;
using Garretor.Comms.Serializations;
using Garretor.Comms.Stubs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Communicator = Garretor.Comms.Communicators.DefaultCommunicator<int, Garretor.Comms.Stubs.Word, Garretor.Comms.Communicators.CommunicatorConfig<int>>;

var plc = new MemoryPlc<CommunicatorConfig<int>>();
// The device's side: EventBit 10 keeps the word it was sent at 101; EventBit 20 returns twice its
// input at 210; EventBit 30 raises a command whose input, 7, it writes at 300.
plc.Respond(10, 11, 100, 1, 101, words => words);
plc.Respond(20, 21, 200, 1, 210, words => [(short)(words[0] * 2)]);
plc.Respond(30, 31, 0, 0, 300, _ => [7]);

var builder = Host.CreateApplicationBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddSingleton(new CommunicatorConfig<int> { AutoClearDataInput = true });
builder.Services.AddSingleton<IAccessor<int, Word, CommunicatorConfig<int>>>(plc);
builder.Services.AddSingleton(new SerializationFactory<Word>());
builder.Services.AddSingleton<Communicator>();
builder.Services.AddHostedService(services => services.GetRequiredService<Communicator>());
using var host = builder.Build();

var communicator = host.Services.GetRequiredService<Communicator>();
communicator.HandshakeStatusChanged += (_, e) => Console.WriteLine($"    {e.Step} (EventBit {e.EventBit}, EventAck {e.EventAck})");
var square = new SquareCommand(new FunctionAddressPacket<int> { EventBit = 30, EventAck = 31, DataInput = 300, DataReturn = 310 },
    host.Services.GetRequiredService<ILogger<FunctionCommand<int, short, short>>>());
square.CommandReceived += (_, e) => e.Result = (short)(e.Input * e.Input);
communicator.RegisterCommand(square);

await host.StartAsync();

Console.WriteLine("ReportHandshakeAsync: send 42, no return");
var sent = await communicator.ReportHandshakeAsync(new ActionAddressPacket<int> { EventBit = 10, EventAck = 11, DataInput = 100 }, (short)42);
Console.WriteLine($"  -> {sent.Code}; the device received {plc.Words(101, 1)[0]}, input word now {plc.Words(100, 1)[0]}");

Console.WriteLine("ReportHandshakeWithResultAsync<short, short>: send 21");
var doubled = await communicator.ReportHandshakeWithResultAsync<short, short>(
    new FunctionAddressPacket<int> { EventBit = 20, EventAck = 21, DataInput = 200, DataReturn = 210 }, 21);
Console.WriteLine($"  -> {doubled.Code}; returned {doubled.Result}");

Console.WriteLine("ProcessCommandAsync: the device's command with input 7");
var processed = await communicator.ProcessCommandAsync(30, 31);
Console.WriteLine($"  -> {processed.Code}; the command replied {plc.Words(310, 1)[0]}");

await host.StopAsync();

/// <summary>
/// Replies the square of its input; the handler is set above.
/// </summary>
sealed class SquareCommand(FunctionAddressPacket<int> address, ILogger<FunctionCommand<int, short, short>> logger)
    : FunctionCommand<int, short, short>(address, null, logger);
