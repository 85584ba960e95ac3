/*
 * Tests LogProxy's static front: its behaviour with no handler or a throwing one, the merging of
 * ambient LogContext scopes into records, the obsolete numeric-level overloads and the Trace
 * listener bridge. Each test starts from a pipeline registered with MinLevel Trace and a 50 ms
 * flush into a RecordingSink, so every level reaches the sink shortly after logging.
 */
using System.Diagnostics;
using Lorsalin.Diagnostics;
using Lorsalin.Diagnostics.LogHandler;
using Microsoft.Extensions.Options;
using LogLevel = Lorsalin.Diagnostics.LogLevel;

namespace Program.Tests;

[Collection(nameof(LogProxy))]
public sealed class LogProxyTests : IDisposable
{
    private readonly RecordingSink _sink = new();

    public LogProxyTests()
    {
        LogProxy.Reset();
        LogProxy.Register(new LogPipeline(
            Options.Create(new LogHandlerOptions { MinLevel = LogLevel.Trace, FlushIntervalMs = 50 }), [_sink]));
    }

    public void Dispose() => LogProxy.Reset();

    [Fact]
    public async Task WithNoHandlerEveryCallIsANoOp()
    {
        // Reset leaves LogProxy with no handler, so logging and flushing must do nothing and
        // IsEnabled reads false.
        LogProxy.Reset();

        LogProxy.Error("nobody listens");
        LogProxy.Log(LogCategories.Data, LogLevel.Critical, new InvalidOperationException(), "still nobody");
        LogProxy.Flush();
        await LogProxy.FlushAsync();

        Assert.False(LogProxy.IsEnabled(LogLevel.Critical));
        Assert.Empty(_sink.Records);
    }

    [Fact]
    public void AThrowingHandlerIsSwallowedAndReadsAsDisabled()
    {
        // LogProxy must swallow what the handler throws and report the level as disabled.
        LogProxy.Register(new ThrowingHandler());

        LogProxy.Info("swallowed");
        LogProxy.Log(LogCategories.Data, LogLevel.Error, new InvalidOperationException(), "swallowed");
        LogProxy.Flush();

        Assert.False(LogProxy.IsEnabled(LogLevel.Error));
    }

    [Fact]
    public void AmbientContextIsMergedWithCallerKeysWinningAndScopesRestore()
    {
        Assert.Empty(LogContext.Current);

        using (LogContext.Push("Tenant", "outer"))
        {
            using (LogContext.Push(new Dictionary<string, object> { ["Request"] = "r-1", ["Step"] = "ambient" }))
            {
                // The caller's Step overrides the ambient Step, while Tenant and Request come from
                // the two open scopes.
                LogProxy.Info("merged", LogCategories.Workflow, new Dictionary<string, object?> { ["Step"] = "caller" });
            }

            // Disposing the inner scope restores exactly the outer scope's keys.
            Assert.Equal(["Tenant"], LogContext.Current.Keys);
        }

        Assert.Empty(LogContext.Current);
        // The record is read after both scopes ended, so its context was captured when Info was
        // called.
        var context = Assert.Single(_sink.WaitFor(1)).Context;
        Assert.Equal("outer", context["Tenant"]);
        Assert.Equal("r-1", context["Request"]);
        Assert.Equal("caller", context["Step"]);
    }

#pragma warning disable CS0618 // the obsolete numeric-level overloads are what is tested
    /// <summary>
    /// The data pins the numeric mapping: 1, 2, 3, 6 and 7 become Trace, Debug, Information,
    /// Warning and Error.
    /// </summary>
    [Theory]
    [InlineData(1, LogLevel.Trace)]
    [InlineData(2, LogLevel.Debug)]
    [InlineData(3, LogLevel.Information)]
    [InlineData(6, LogLevel.Warning)]
    [InlineData(7, LogLevel.Error)]
    public void NumericLevelsMapOntoLogLevel(int legacy, LogLevel expected)
    {
        LogProxy.Log(LogCategories.Data, legacy, "legacy");

        Assert.Equal(expected, Assert.Single(_sink.WaitFor(1)).Level);
    }
#pragma warning restore CS0618

    [Fact]
    public void TraceOutputReachesLogProxyAtItsMappedLevel()
    {
        LogProxyTraceListener.Install();

        Trace.TraceError("trace error");
        Trace.TraceWarning("trace warning");
        Trace.TraceInformation("trace info");
        Trace.WriteLine("trace line");
        // Trace's default listener throws on a malformed format, so this one is called directly.
        new LogProxyTraceListener().TraceEvent(null, "test", TraceEventType.Error, 0, "bad {0", 1);

        var records = _sink.WaitFor(5);
        // Sets are compared because the order is not asserted; Trace.WriteLine maps to Debug, and
        // a format that cannot be applied keeps its raw text at Error.
        Assert.Equal(
            new HashSet<(string, LogLevel)>
            {
                ("trace error", LogLevel.Error), ("trace warning", LogLevel.Warning),
                ("trace info", LogLevel.Information), ("trace line", LogLevel.Debug), ("bad {0", LogLevel.Error),
            },
            records.Select(r => (r.Message, r.Level)).ToHashSet());
        // Every bridged record is filed under the Database category.
        Assert.All(records, r => Assert.Equal(LogCategories.Database, r.Category));
    }

    /// <summary>
    /// Models a failing handler: every member, the IsEnabled getter included, throws.
    /// </summary>
    private sealed class ThrowingHandler : ILogHandler
    {
        public bool IsEnabled => throw new InvalidOperationException();
        public bool IsLevelEnabled(LogLevel level, string? category = null) => throw new InvalidOperationException();
        public void Log(string category, LogLevel level, string message, IReadOnlyDictionary<string, object?>? context = null) =>
            throw new InvalidOperationException();
        public void Log(string category, LogLevel level, Exception exception, string? message = null, IReadOnlyDictionary<string, object?>? context = null) =>
            throw new InvalidOperationException();
        public void Flush() => throw new InvalidOperationException();
        public Task FlushAsync(CancellationToken cancellationToken = default) => throw new InvalidOperationException();
    }
}
