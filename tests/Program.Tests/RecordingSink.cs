using Lorsalin.Diagnostics;

namespace Program.Tests;

/// <summary>
/// Keeps every record it receives; <see cref="Release"/> reset holds it busy inside WriteAsync.
/// </summary>
internal sealed class RecordingSink : ILogSink
{
    private readonly List<LogRecord> _records = new();

    public ManualResetEventSlim Entered { get; } = new();
    public ManualResetEventSlim Release { get; } = new(initialState: true);

    public string Name => "Recording";
    public bool IsEnabled => true;

    public IReadOnlyList<LogRecord> Records
    {
        get { lock (_records) return _records.ToArray(); }
    }

    public Task WriteAsync(IReadOnlyList<LogRecord> batch, CancellationToken cancellationToken = default)
    {
        Entered.Set();
        Release.Wait(TimeSpan.FromSeconds(10));
        lock (_records) _records.AddRange(batch);
        return Task.CompletedTask;
    }

    /// <summary>Waits, with a bound, until at least <paramref name="count"/> records arrived.</summary>
    public IReadOnlyList<LogRecord> WaitFor(int count)
    {
        SpinWait.SpinUntil(() => Records.Count >= count, TimeSpan.FromSeconds(5));
        return Records;
    }

    public void Flush() { }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>
/// Tests that register a handler with the static LogProxy share this collection, so they never
/// run in parallel with each other.
/// </summary>
[CollectionDefinition(nameof(LogProxy))]
public sealed class LogProxyCollection;
