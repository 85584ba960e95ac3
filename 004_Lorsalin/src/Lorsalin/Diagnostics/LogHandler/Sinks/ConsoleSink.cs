/*
 * Writes each record of a batch to standard output as one text line: the UTC timestamp in
 * round-trip format, category, level, message and, if there is an exception, its message. A
 * failure on one record is swallowed so the rest of the batch still prints. Writing is
 * synchronous, so the returned task is already complete.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;

namespace Lorsalin.Diagnostics.LogHandler.Sinks;

public sealed class ConsoleSink : ILogSink
{
    private readonly ConsoleSinkOptions _options;

    public ConsoleSink(IOptions<LogHandlerOptions> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options.Value?.Sinks?.Console ?? new ConsoleSinkOptions();
    }

    public string Name => "Console";
    public bool IsEnabled => _options.Enabled;

    public Task WriteAsync(IReadOnlyList<LogRecord> batch, CancellationToken cancellationToken = default)
    {
        foreach (var record in batch)
        {
            try
            {
                // For a record with no exception, the line ends after the message with no " | ex="
                // suffix.
                var line = $"[{record.TimestampUtc.UtcDateTime:O}] [{record.Category}] [{record.Level}] {record.Message}"
                           + (record.Exception is null ? string.Empty : " | ex=" + record.Exception.Message);
                Console.Out.WriteLine(line);
            }
            catch { /* fail-safe */ }
        }
        return Task.CompletedTask;
    }

    public void Flush()
    {
        try { Console.Out.Flush(); } catch { /* swallow */ }
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
