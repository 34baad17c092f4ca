/*
 * Test fixtures for the communicator. Rig builds a DefaultCommunicator over a MemoryPlc, a
 * CommunicatorConfig, a ListLogger and an optional heart. It queues every HandshakeStatusChanged
 * and ExecuteFinished event, and disposing it stops the communicator. ListLogger keeps the level
 * and formatted text of every entry. TestHeart counts calls and can fail starts on demand, and
 * Wait polls a condition with a deadline.
 */
using System.Collections.Concurrent;
using Garretor.Comms.Communicators;
using Garretor.Comms.Heartbeats;
using Garretor.Comms.Serializations;
using Garretor.Comms.Stubs;
using Microsoft.Extensions.Logging;

namespace Garretor.Comms.Tests;

using Communicator = DefaultCommunicator<int, Word, CommunicatorConfig<int>>;

/// <summary>
/// One communicator over the PLC stand-in, started as the host starts it, with its reports kept.
/// </summary>
public sealed class Rig : IAsyncDisposable
{
    public MemoryPlc<CommunicatorConfig<int>> Plc { get; } = new();
    public CommunicatorConfig<int> Config { get; } = new()
    {
        TimingSetting = new TimingSetting { TimeSpanSync = 1, TimoutEventAckOn = 2000, TimoutEventBitOff = 500 },
    };
    /// <summary>
    /// For calls that are meant to get no EventAck.
    /// </summary>
    public static TimingSetting ShortWait { get; } = new() { TimeSpanSync = 1, TimoutEventAckOn = 100 };
    public ListLogger Log { get; } = new();
    public Communicator Communicator { get; }
    /// <summary>
    /// ConcurrentQueue lets the test read events in arrival order while handlers may still be
    /// adding more.
    /// </summary>
    public ConcurrentQueue<HandshakeStatusChangedEventArgs<int>> Reports { get; } = new();
    public ConcurrentQueue<ExecuteFinishedEventArgs<int>> Finished { get; } = new();

    public Rig(Action<CommunicatorConfig<int>> configure = null, IHeart heart = null)
    {
        // The callback runs before the communicator is built, so whatever it changes in Config is
        // what the communicator receives.
        configure?.Invoke(Config);
        Communicator = new Communicator(Config, Plc, new SerializationFactory<Word>(), Log.For<Communicator>(), heart);
        Communicator.HandshakeStatusChanged += (_, e) => Reports.Enqueue(e);
        Communicator.ExecuteFinished += (_, e) => Finished.Enqueue(e);
    }

    /// <summary>
    /// The constructor leaves the communicator stopped, which LifecycleTests relies on to test
    /// starting. This method builds a Rig and also starts it.
    /// </summary>
    public static async Task<Rig> StartAsync(Action<CommunicatorConfig<int>> configure = null, IHeart heart = null)
    {
        var rig = new Rig(configure, heart);
        await rig.Communicator.StartAsync(default);
        return rig;
    }

    /// <summary>
    /// Keeps the queue's order. For example, Steps(1) lists the steps reported for a packet whose
    /// EventBit is 1. If there are no matching reports, the array is empty.
    /// </summary>
    public HandshakeStep[] Steps(int eventBit) => Reports.Where(r => r.EventBit == eventBit).Select(r => r.Step).ToArray();

    /// <summary>
    /// Calling StopAsync on a communicator that is already stopped does nothing further, so a test
    /// may also stop it itself.
    /// </summary>
    public async ValueTask DisposeAsync() => await Communicator.StopAsync(default);
}

/// <summary>
/// Keeps every log line of every category.
/// </summary>
public sealed class ListLogger
{
    public ConcurrentQueue<(LogLevel Level, string Message)> Entries { get; } = new();

    public ILogger<T> For<T>() => new Category<T>(this);

    /// <summary>
    /// A substring match on the formatted message at exactly that level. It returns false while
    /// nothing has been logged.
    /// </summary>
    public bool Has(LogLevel level, string text) => Entries.Any(e => e.Level == level && e.Message.Contains(text));

    private sealed class Category<T>(ListLogger owner) : ILogger<T>
    {
        /// <summary>
        /// There are no scopes, and IsEnabled accepts every level, so every call to Log is
        /// recorded.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        /// <summary>
        /// The formatter runs at the moment of logging, so each entry stores finished text.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) =>
            owner.Entries.Enqueue((logLevel, formatter(state, exception)));
    }
}

/// <summary>
/// A heartbeat whose remote state the test sets.
/// </summary>
public sealed class TestHeart : IHeart
{
    public bool RemoteIsOnline { get; set; } = true;
    public int Starts { get; private set; }
    public int Stops { get; private set; }
    public bool StartFails { get; set; }
    /// <summary>
    /// Starts is incremented before StartFails is checked, so a failing start is still counted. The
    /// failure comes back as a faulted task, not a synchronous throw.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken) { Starts++; return StartFails ? Task.FromException(new InvalidOperationException("heartbeat")) : Task.CompletedTask; }
    public Task StopAsync(CancellationToken cancellationToken) { Stops++; return Task.CompletedTask; }
}

/// <summary>
/// Polls until the condition holds, at most the given time.
/// </summary>
public static class Wait
{
    public static async Task Until(Func<bool> condition, int milliseconds = 3000)
    {
        var end = DateTime.Now.AddMilliseconds(milliseconds);
        while (!condition() && DateTime.Now < end)
        {
            await Task.Delay(5);
        }
        // The condition is checked once more after the loop, so a deadline that passes while it
        // still fails makes the assertion fail.
        Assert.True(condition());
    }
}
