/*
 * Static front door for logging that forwards to one registered ILogHandler, or does nothing while
 * none is registered. Each call reads the handler once, merges the caller's context over
 * LogContext's ambient snapshot, and swallows any exception from the handler, so logging cannot
 * break its callers. Level helpers and numeric-level overloads all funnel into the two Log
 * methods.
 */
namespace Lorsalin.Diagnostics;

/// <summary>
/// Static entry point: any code anywhere calls <c>LogProxy.Info(...)</c>; the optional backend
/// handler routes the messages onward. With no handler registered (tests, console tools), calls
/// are no-ops.
/// </summary>
public static class LogProxy
{
    /// <summary>
    /// Volatile so a Register or Reset on one thread is seen by the others. Each method copies it
    /// to a local once, so a concurrent Reset cannot null it between the check and the call.
    /// </summary>
    private static volatile ILogHandler? _handler;

    public static bool IsRegistered => _handler is not null;

    public static void Register(ILogHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // A later Register replaces the earlier handler.
        _handler = handler;
    }

    public static void Reset() => _handler = null;

    public static bool IsEnabled(LogLevel level, string? category = null)
    {
        var handler = _handler;
        if (handler is null)
            return false;
        try
        {
            return handler.IsLevelEnabled(level, category);
        }
        catch
        {
            // A handler that throws is treated as disabled for that check.
            return false;
        }
    }

    public static void Log(
        string category, LogLevel level, string message,
        IReadOnlyDictionary<string, object?>? context = null)
    {
        var handler = _handler;
        if (handler is null)
            return;
        try
        {
            // MergeContext runs inside the try, so a failure while reading either dictionary is
            // swallowed as well.
            handler.Log(category, level, message, MergeContext(context));
        }
        catch
        {
            // Logging must never throw into business code.
        }
    }

    public static void Log(
        string category, LogLevel level, Exception exception, string? message = null,
        IReadOnlyDictionary<string, object?>? context = null)
    {
        var handler = _handler;
        if (handler is null)
            return;
        try
        {
            handler.Log(category, level, exception, message, MergeContext(context));
        }
        catch
        {
            // Logging must never throw into business code (malformed formats, disposed handlers, ...).
        }
    }

    /// <summary>
    /// These helpers fall back to the category LogCategories.Information when none is given.
    /// </summary>
    public static void Trace(string message, string? category = null, IReadOnlyDictionary<string, object?>? context = null) =>
        Log(category ?? LogCategories.Information, LogLevel.Trace, message, context);
    public static void Debug(string message, string? category = null, IReadOnlyDictionary<string, object?>? context = null) =>
        Log(category ?? LogCategories.Information, LogLevel.Debug, message, context);
    public static void Info(string message, string? category = null, IReadOnlyDictionary<string, object?>? context = null) =>
        Log(category ?? LogCategories.Information, LogLevel.Information, message, context);
    public static void Warn(string message, string? category = null, IReadOnlyDictionary<string, object?>? context = null) =>
        Log(category ?? LogCategories.Information, LogLevel.Warning, message, context);
    public static void Error(string message, string? category = null, IReadOnlyDictionary<string, object?>? context = null) =>
        Log(category ?? LogCategories.Information, LogLevel.Error, message, context);
    public static void Critical(string message, string? category = null, IReadOnlyDictionary<string, object?>? context = null) =>
        Log(category ?? LogCategories.Information, LogLevel.Critical, message, context);

    public static void Flush()
    {
        var handler = _handler;
        if (handler is null)
            return;
        try { handler.Flush(); } catch { /* must never throw */ }
    }

    public static Task FlushAsync(CancellationToken cancellationToken = default)
    {
        var handler = _handler;
        if (handler is null)
            return Task.CompletedTask;
        try
        {
            // Only a synchronous throw is caught here; if the handler returns a task that later
            // faults, that task reaches the caller unchanged.
            return handler.FlushAsync(cancellationToken);
        }
        catch
        {
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Merge explicit caller context over ambient context.
    /// Explicit keys win on collision.
    /// Returns null when both are empty so handlers see "no context" instead of an empty dictionary.
    /// </summary>
    private static IReadOnlyDictionary<string, object?>? MergeContext(IReadOnlyDictionary<string, object?>? callerContext)
    {
        // Result cases: no context at all gives null, only one side present returns that
        // dictionary as is, and both present builds a new one. For example, ambient {user=1, op=a}
        // plus caller {op=b} gives {user=1, op=b}.
        var ambient = LogContext.GetCurrent();
        var ambientEmpty = ambient is null || ambient.Count == 0;
        var callerEmpty = callerContext is null || callerContext.Count == 0;

        if (ambientEmpty)
            return callerEmpty ? null : callerContext;
        if (callerEmpty)
            return ambient;

        // Capacity is the sum of both counts; duplicate keys just leave it oversized.
        var merged = new Dictionary<string, object?>(ambient!.Count + callerContext!.Count);
        foreach (var kvp in ambient)
            merged[kvp.Key] = kvp.Value;
        // The caller's entries are copied second, so their values win on a key clash.
        foreach (var kvp in callerContext)
            merged[kvp.Key] = kvp.Value;
        return merged;
    }

    // ------------------------------------------------------------------
    // Transitional numeric-level overloads: 0-1 Trace, 2 Debug, 3 Information,
    // 4-6 Warning, 7 and above Error.
    // ------------------------------------------------------------------

    private static LogLevel FromLegacyLevel(int level) => level switch
    {
        <= 1 => LogLevel.Trace,
        2 => LogLevel.Debug,
        3 => LogLevel.Information,
        <= 6 => LogLevel.Warning,
        _ => LogLevel.Error,
    };

    /// <summary>
    /// The numeric overloads map the number through FromLegacyLevel, then use the LogLevel paths
    /// above.
    /// </summary>
    [Obsolete("Use LogLevel overload")]
    public static void Log(
        string category, int level, string message,
        IReadOnlyDictionary<string, object?>? context = null) =>
        Log(category, FromLegacyLevel(level), message, context);

    [Obsolete("Use LogLevel overload")]
    public static void Log(
        string category, int level, Exception exception, string? message = null,
        IReadOnlyDictionary<string, object?>? context = null) =>
        Log(category, FromLegacyLevel(level), exception, message, context);

    /// <summary>
    /// Only the level comes from the number, so Info("x", 5) logs at Warning under the Information
    /// category.
    /// </summary>
    [Obsolete("Use LogLevel overload")]
    public static void Info(string message, int level, IReadOnlyDictionary<string, object?>? context = null) =>
        Log(LogCategories.Information, FromLegacyLevel(level), message, context);

    /// <summary>
    /// Likewise, Warn("x", 2) logs at Debug under the Warning category.
    /// </summary>
    [Obsolete("Use LogLevel overload")]
    public static void Warn(string message, int level, IReadOnlyDictionary<string, object?>? context = null) =>
        Log(LogCategories.Warning, FromLegacyLevel(level), message, context);

    /// <summary>
    /// The default of 7 maps to LogLevel.Error.
    /// </summary>
    [Obsolete("Use LogLevel overload")]
    public static void Error(string message, Exception exception, int level = 7, IReadOnlyDictionary<string, object?>? context = null) =>
        Log(LogCategories.Error, FromLegacyLevel(level), exception, message, context);
}
