namespace Lorsalin.Diagnostics;

/// <summary>
/// Backend contract for <see cref="LogProxy"/>. Level is always conveyed by <see cref="LogLevel"/>;
/// category is a domain tag only.
/// </summary>
public interface ILogHandler
{
    /// <summary>
    /// LogProxy never reads this; only IsLevelEnabled gates calls.
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Implementations may throw; LogProxy treats a throw as disabled.
    /// </summary>
    bool IsLevelEnabled(LogLevel level, string? category = null);

    /// <summary>
    /// Context may be null, meaning neither ambient nor caller supplied any keys.
    /// </summary>
    void Log(string category, LogLevel level, string message, IReadOnlyDictionary<string, object?>? context = null);

    void Log(string category, LogLevel level, Exception exception, string? message = null, IReadOnlyDictionary<string, object?>? context = null);

    void Flush();

    Task FlushAsync(CancellationToken cancellationToken = default);
}
