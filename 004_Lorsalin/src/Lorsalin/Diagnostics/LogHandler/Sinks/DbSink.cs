using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;

namespace Lorsalin.Diagnostics.LogHandler.Sinks;

/// <summary>
/// Sink a database: segnaposto che accetta i batch senza scriverli.
/// </summary>
public sealed class DbSink : ILogSink
{
    private readonly DbSinkOptions _options;

    public DbSink(IOptions<LogHandlerOptions> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Missing options or a missing Db section fall back to default sink options.
        _options = options.Value?.Sinks?.Db ?? new DbSinkOptions();
    }

    public string Name => "Db";
    public bool IsEnabled => _options.Enabled;

    /// <summary>
    /// Returns at once without reading the batch, so enabling this sink loses nothing but writes
    /// nothing.
    /// </summary>
    public Task WriteAsync(IReadOnlyList<LogRecord> batch, CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    public void Flush() { /* no-op */ }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
