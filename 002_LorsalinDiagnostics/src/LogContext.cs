/*
 * Keeps an ambient key/value context per async flow, which LogProxy merges under each record's
 * explicit context. Push replaces the flow's snapshot with a new immutable dictionary and returns
 * a scope whose Dispose puts back the exact snapshot seen before that Push. Scopes should be
 * disposed in reverse order of their pushes.
 */
using System.Collections.Immutable;

namespace Lorsalin.Diagnostics;

public static class LogContext
{
    /// <summary>
    /// AsyncLocal gives each async flow its own value: child tasks start with the parent's
    /// snapshot, but a Push inside an awaited method is not visible to its caller after the await.
    /// </summary>
    private static readonly AsyncLocal<ImmutableDictionary<string, object>?> _current = new();

    /// <summary>
    /// Before any Push in this flow this is the empty snapshot; internal callers use GetCurrent
    /// instead.
    /// </summary>
    public static IReadOnlyDictionary<string, object> Current => _current.Value ?? ImmutableDictionary<string, object>.Empty;

    public static IDisposable Push(string key, object value)
    {
        ArgumentNullException.ThrowIfNull(key);

        var previous = _current.Value;
        var currentDictionary = previous ?? ImmutableDictionary<string, object>.Empty;
        _current.Value = currentDictionary.SetItem(key, value);

        // Dispose restores this saved snapshot rather than removing the key. For example, after
        // Push A then Push B, disposing A's scope first clears everything, and disposing B's scope
        // afterward brings A back.
        return new Scope(previous);
    }

    public static IDisposable Push(IReadOnlyDictionary<string, object> values)
    {
        ArgumentNullException.ThrowIfNull(values);

        var previous = _current.Value;
        // An empty input changes nothing, but a scope is still returned so callers can dispose it
        // in every case.
        if (values.Count == 0)
        {
            return new Scope(previous);
        }

        var merged = (previous ?? ImmutableDictionary<string, object>.Empty).ToBuilder();
        foreach (var kvp in values)
        {
            // Incoming keys overwrite ambient keys of the same name.
            merged[kvp.Key] = kvp.Value;
        }

        _current.Value = merged.ToImmutable();
        return new Scope(previous);
    }

    /// <summary>Raw current snapshot (no allocation when empty).</summary>
    internal static IReadOnlyDictionary<string, object>? GetCurrent() => _current.Value;

    private sealed class Scope : IDisposable
    {
        private readonly ImmutableDictionary<string, object>? _previous;
        private bool _disposed;

        public Scope(ImmutableDictionary<string, object>? previous)
        {
            _previous = previous;
        }

        public void Dispose()
        {
            // A second Dispose returns early, so it cannot overwrite a snapshot set by later
            // pushes.
            if (_disposed)
                return;

            _disposed = true;
            _current.Value = _previous;
        }
    }
}
