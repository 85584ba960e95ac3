namespace Lorsalin.Diagnostics;

/// <summary>
/// Immutable log entry handed to sinks.
/// </summary>
public sealed class LogRecord
{
    public DateTimeOffset TimestampUtc { get; init; }
    public required string Category { get; init; }
    public LogLevel Level { get; init; }
    /// <summary>
    /// Message and Context are not required, so they can be null when an initializer omits them.
    /// </summary>
    public string Message { get; init; }
    public Exception? Exception { get; init; }
    public IReadOnlyDictionary<string, object?> Context { get; init; }
}
