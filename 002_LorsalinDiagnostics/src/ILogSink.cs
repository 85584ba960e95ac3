namespace Lorsalin.Diagnostics;

/// <summary>
/// Observability destination that receives batches of log records.
/// </summary>
public interface ILogSink : IAsyncDisposable
{
    string Name { get; }

    bool IsEnabled { get; }

    /// <summary>
    /// Sinks receive records in batches and may be called with any batch size the caller chooses.
    /// </summary>
    Task WriteAsync(IReadOnlyList<LogRecord> batch, CancellationToken cancellationToken = default);

    void Flush();
}
