/*
 * Domain tag strings that LogProxy and LogProxyTraceListener pass as the category of each record;
 * a tag names a subsystem, while severity travels separately as a LogLevel.
 */
namespace Lorsalin.Diagnostics;

/// <summary>Domain categories for filtering and sinks. Severity is always <see cref="LogLevel"/>.</summary>
public static class LogCategories
{
    /// <summary>
    /// The severity-named tags are still used as defaults inside LogProxy: Information is the
    /// category for the level helpers when none is given, and Warning and Error serve the
    /// numeric-level Warn and Error overloads.
    /// </summary>
    [Obsolete("Use LogLevel for severity; categories are domain tags")]
    public const string Information = nameof(Information);
    [Obsolete("Use LogLevel for severity; categories are domain tags")]
    public const string Warning = nameof(Warning);
    [Obsolete("Use LogLevel for severity; categories are domain tags")]
    public const string Error = nameof(Error);
    [Obsolete("Use LogLevel for severity; categories are domain tags")]
    public const string Critical = nameof(Critical);
    [Obsolete("Use LogLevel for severity; categories are domain tags")]
    public const string Debug = nameof(Debug);
    /// <summary>
    /// Each value equals its constant's name (for example "Database"), so the tags compare as plain
    /// strings.
    /// </summary>
    public const string Database = nameof(Database);
    public const string Auth = nameof(Auth);
    public const string Performance = nameof(Performance);
    public const string Network = nameof(Network);
    public const string Lifecycle = nameof(Lifecycle);
    public const string Diagnostics = nameof(Diagnostics);
    public const string System = nameof(System);
    public const string Gate = nameof(Gate);
    public const string Compiler = nameof(Compiler);
    public const string Workflow = nameof(Workflow);
    public const string Store = nameof(Store);
    public const string Git = nameof(Git);
    public const string Security = nameof(Security);
    public const string Data = nameof(Data);
    public const string Setup = nameof(Setup);
    public const string Mcp = nameof(Mcp);
}
