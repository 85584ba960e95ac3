/*
 * Tests for LogPipeline and its options: per-category level resolution, the drop policies of the
 * bounded informational queue, flushing on severity and on disposal, and DbSink writing rows to a
 * SQLite file. Each test registers its pipeline with the static LogProxy, which the constructor
 * and Dispose reset so no handler leaks between tests.
 */
using Lorsalin.Diagnostics;
using Lorsalin.Diagnostics.LogHandler;
using Lorsalin.Diagnostics.LogHandler.Sinks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using System.Text.Json;
using LogLevel = Lorsalin.Diagnostics.LogLevel;

namespace Program.Tests;

[Collection(nameof(LogProxy))]
public sealed class LogPipelineTests : IDisposable
{
    public LogPipelineTests() => LogProxy.Reset();

    public void Dispose() => LogProxy.Reset();

    private static LogPipeline Register(LogHandlerOptions options, params ILogSink[] sinks)
    {
        var pipeline = new LogPipeline(Options.Create(options), sinks);
        LogProxy.Register(pipeline);
        return pipeline;
    }

    /// <summary>
    /// Worked cases: Auth's "critical" gives Critical despite its case, and null or unknown
    /// categories take the "*" entry, Error. "Loud" cannot be parsed and also falls to "*", "1" is
    /// expected to read as Trace, and with "*" removed Other and Blank fall back to MinLevel Debug.
    /// </summary>
    [Theory]
    [InlineData(null, null, LogLevel.Error)]
    [InlineData("Auth", null, LogLevel.Critical)]
    [InlineData("Other", null, LogLevel.Error)]
    [InlineData("Other", "*", LogLevel.Debug)]
    [InlineData("Legacy", null, LogLevel.Trace)]
    [InlineData("Blank", "*", LogLevel.Debug)]
    [InlineData("Bad", null, LogLevel.Error)]
    public void ResolveMinTriesTheCategoryThenTheWildcardThenMinLevel(string? category, string? dropped, LogLevel expected)
    {
        var options = new LogHandlerOptions
        {
            MinLevel = LogLevel.Debug,
            Categories = new() { ["Auth"] = "critical", ["*"] = "Error", ["Legacy"] = "1", ["Blank"] = " ", ["Bad"] = "Loud" },
        };
        if (dropped is not null) options.Categories.Remove(dropped);

        Assert.Equal(expected, options.ResolveMin(category));
    }

    [Theory]
    [InlineData("DropOldest", "m4", "m5")]
    [InlineData("DropNewest", "m1", "m5")]
    public void AFullInformationalChannelDropsPerPolicyAndKeepsGuaranteedRecords(string policy, string first, string second)
    {
        var sink = new RecordingSink();
        // Capacity 2 with five informational records forces three drops; the 50 ms interval lets
        // the queue drain soon after the sink is released.
        var pipeline = Register(new LogHandlerOptions { BufferCapacity = 2, FlushIntervalMs = 50, DropPolicy = policy }, sink);

        // An Error is dispatched at once; the sink stays busy with it while the rest is logged.
        sink.Release.Reset();
        LogProxy.Error("blocker");
        // Waiting for Entered ensures the sink is blocked inside WriteAsync before the
        // informational records are logged, so none is drained early.
        Assert.True(sink.Entered.Wait(TimeSpan.FromSeconds(5)));
        for (var i = 1; i <= 5; i++)
            LogProxy.Info($"m{i}");
        LogProxy.Warn("guaranteed");
        sink.Release.Set();

        var records = sink.WaitFor(4);
        Assert.Equal(["blocker", "guaranteed"], records.Where(r => r.Level >= LogLevel.Warning).Select(r => r.Message));
        // DropOldest evicts from the front and keeps m4 and m5; DropNewest keeps m1 and lets each
        // new record replace the last queued one, ending with m5.
        Assert.Equal([first, second], records.Where(r => r.Level == LogLevel.Information).Select(r => r.Message));
        Assert.Equal(3, pipeline.DroppedCount);
        Assert.Equal(3, pipeline.DroppedAt(LogLevel.Information));
        Assert.Equal(0, pipeline.DroppedAt(LogLevel.Warning));
    }

    [Fact]
    public async Task FlushOnLevelDispatchesAtOnceAndDisposalDrainsTheRest()
    {
        var sink = new RecordingSink();
        // A one-minute interval keeps the timer out of the test, so every write seen here comes
        // from the Error or from disposal.
        var pipeline = Register(new LogHandlerOptions { FlushIntervalMs = 60_000 }, sink);

        LogProxy.Info("queued");
        LogProxy.Error("urgent");
        // The queued Info goes out with the Error; the messages are sorted because their arrival
        // order is not asserted.
        Assert.Equal(["queued", "urgent"], sink.WaitFor(2).Select(r => r.Message).Order());

        LogProxy.Info("tail");
        // Checked without waiting; tail is still held, and only the final drain in DisposeAsync
        // delivers it.
        Assert.Equal(2, sink.Records.Count);
        await pipeline.DisposeAsync();
        Assert.Equal("tail", sink.Records[^1].Message);
    }

    [Fact]
    public async Task DbSinkStoresEachRecordAsARowAndLaterBatchesAppend()
    {
        var file = Path.Combine(Path.GetTempPath(), $"lorsalin-{Guid.NewGuid():N}.db");
        var options = new LogHandlerOptions();
        options.Sinks.Db.Enabled = true;
        options.Sinks.Db.ConnectionString = $"Data Source={file}";
        try
        {
            var pipeline = Register(options, new DbSink(Options.Create(options)));
            // Both at or above GuaranteedLevel, so they share one channel and keep their order.
            LogProxy.Warn("first", LogCategories.Setup);
            using (LogContext.Push("Request", "r-1"))
                LogProxy.Log(LogCategories.Data, LogLevel.Error, new InvalidOperationException("boom"), "second");
            await pipeline.DisposeAsync();

            LogProxy.Reset();
            // A second pipeline on the same file appends to the table the first one created, which
            // the Id order across both runs confirms.
            pipeline = Register(options, new DbSink(Options.Create(options)));
            LogProxy.Info("third");
            await pipeline.DisposeAsync();

            using var connection = new SqliteConnection(options.Sinks.Db.ConnectionString);
            connection.Open();
            using var query = connection.CreateCommand();
            query.CommandText = "SELECT TimestampUtc, Category, Level, Message, Exception, Context FROM LogRecords ORDER BY Id";
            using var reader = query.ExecuteReader();
            var rows = new List<object?[]>();
            while (reader.Read())
                rows.Add(Enumerable.Range(0, 6).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());

            Assert.Equal(["first", "second", "third"], rows.Select(r => r[3]));
            Assert.Null(rows[0][4]);
            Assert.Null(rows[0][5]);
            var timestamp = DateTimeOffset.Parse((string)rows[0][0]!);
            Assert.Equal(TimeSpan.Zero, timestamp.Offset);
            Assert.Equal([LogCategories.Setup, "Warning"], rows[0][1..3]);
            Assert.Equal([LogCategories.Data, "Error"], rows[1][1..3]);
            Assert.Contains("InvalidOperationException: boom", (string)rows[1][4]!);
            Assert.Equal("r-1", JsonDocument.Parse((string)rows[1][5]!).RootElement.GetProperty("Request").GetString());
        }
        finally
        {
            // Pooled connections can keep the database file open, so the pools are cleared before
            // deleting it.
            SqliteConnection.ClearAllPools();
            File.Delete(file);
        }
    }
}
