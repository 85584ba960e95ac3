/*
 * Plugs into System.Diagnostics tracing and turns each non-empty trace message into a LogProxy
 * call under the Database category. Write and WriteLine always log at Debug, while TraceEvent
 * picks the level from the event type. The overload that takes a format first builds the text,
 * then hands it to the overload that takes a message.
 */
using System.Diagnostics;

namespace Lorsalin.Diagnostics;

/// <summary>
/// Forwards framework trace output (<c>Trace.*</c>) into the application log proxy.
/// Install once, early in host startup:
/// <code>Trace.Listeners.Add(new LogProxyTraceListener());</code> or
/// <see cref="Install"/>.
/// </summary>
public sealed class LogProxyTraceListener : TraceListener
{
    /// <summary>
    /// Add this listener once. Idempotent.
    /// </summary>
    public static void Install()
    {
        var listeners = Trace.Listeners;
        // The check matches on type, so it also sees a listener added directly through the
        // constructor.
        foreach (var existing in listeners)
        {
            if (existing is LogProxyTraceListener)
                return;
        }

        listeners.Add(new LogProxyTraceListener());
    }

    /// <summary>
    /// Write and WriteLine behave the same, so partial output sent through Write becomes a separate
    /// Debug record for each call.
    /// </summary>
    public override void Write(string? message)
    {
        if (!string.IsNullOrEmpty(message))
            LogProxy.Debug(message, category: LogCategories.Database);
    }

    public override void WriteLine(string? message)
    {
        if (!string.IsNullOrEmpty(message))
            LogProxy.Debug(message, category: LogCategories.Database);
    }

    public override void TraceEvent(
        TraceEventCache? eventCache,
        string source,
        TraceEventType eventType,
        int id,
        string? message)
    {
        // Null or empty messages produce no record.
        if (string.IsNullOrEmpty(message))
            return;

        // Verbose and every event type not listed here, such as activity start and stop, fall
        // through to Debug.
        switch (eventType)
        {
            case TraceEventType.Critical:
                LogProxy.Critical(message, category: LogCategories.Database);
                break;
            case TraceEventType.Error:
                LogProxy.Error(message, category: LogCategories.Database);
                break;
            case TraceEventType.Warning:
                LogProxy.Warn(message, category: LogCategories.Database);
                break;
            case TraceEventType.Information:
                LogProxy.Info(message, category: LogCategories.Database);
                break;
            default:
                LogProxy.Debug(message, category: LogCategories.Database);
                break;
        }
    }

    public override void TraceEvent(
        TraceEventCache? eventCache,
        string source,
        TraceEventType eventType,
        int id,
        string? format,
        params object?[]? args)
    {
        string? message;
        try
        {
            // With no arguments the format is used verbatim, so braces in it are not treated as
            // placeholders.
            message = args is null || args.Length == 0
                ? format
                : string.Format(format ?? string.Empty, args);
        }
        catch
        {
            // If formatting throws, for example on a placeholder index past the arguments, the raw
            // format is logged and the arguments are dropped.
            message = format;
        }

        // A null format ends here as an empty message and is dropped by the check above.
        TraceEvent(eventCache, source, eventType, id, message);
    }
}
