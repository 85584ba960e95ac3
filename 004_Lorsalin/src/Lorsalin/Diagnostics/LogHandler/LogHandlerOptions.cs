namespace Lorsalin.Diagnostics.LogHandler;

/// <summary>
/// Top-level options model.
/// </summary>
public sealed class LogHandlerOptions
{
    /// <summary>
    /// Master switch.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Default minimum level when no per-category override matches.
    /// </summary>
    public LogLevel MinLevel { get; set; } = LogLevel.Information;


    /// <summary>
    /// Bounded ring-buffer capacity. When full, the <see cref="DropPolicy"/>
    /// determines what to do with a new record.
    /// </summary>
    public int BufferCapacity { get; set; } = 16 * 1024;

    /// <summary>
    /// Maximum time (ms) between flushes if batch size not reached.
    /// </summary>
    public int FlushIntervalMs { get; set; } = 10_000;

    /// <summary>
    /// "DropOldest" (prefer recent) or "DropNewest" (prefer history).
    /// </summary>
    public string DropPolicy { get; set; } = "DropOldest";

    /// <summary>
    /// `LogLevel` at or above this level is guaranteed to be written
    /// synchronously (bypasses buffer). Default = Warning.
    /// </summary>
    public LogLevel GuaranteedLevel { get; set; } = LogLevel.Warning;

    /// <summary>
    /// `LogLevel` at or above this level forces an immediate flush of the current batch.
    /// Default = Error.
    /// </summary>

    public LogLevel FlushOnLevel { get; set; } = LogLevel.Error;

    /// <summary>
    /// Per-category log-level overrides. Key = category name (e.g. "HealthCheck"),
    /// Value matches a LogLevel value as either an integer (legacy sample) or a
    /// case-insensitive name like "Information".
    /// </summary>
    public Dictionary<string, string> Categories { get; set; } = new();

    /// <summary>
    /// Each sink is initialised to a non-null instance, so callers can read Sinks.File.Enabled
    /// without null checks.
    /// </summary>
    public SinksOptions Sinks { get; set; } = new();

    /// <summary>
    /// Resolve the effective minimum level for a category. An exact
    /// category match wins; falls back to wildcard "*".
    /// </summary>
    public LogLevel ResolveMin(string? category)
    {
        // 1. exact category match
        if (category is not null &&
            Categories.TryGetValue(category, out var catValue) &&
            TryParse(catValue, out var catLevel))
        {
            // An exact entry that fails to parse does not stop the search; the wildcard is tried
            // next.
            return catLevel;
        }

        // 2. "*" wildcard
        if (Categories.TryGetValue("*", out var wildValue) &&
            TryParse(wildValue, out var wildLevel))
        {
            return wildLevel;
        }

        // 3. default
        return MinLevel;

        // A blank value is treated as no match, so an empty override falls through to the wildcard
        // or MinLevel.
        static bool TryParse(string? value, out LogLevel level)
        {
            // Placeholder only; callers read level solely when TryParse returns true.
            level = LogLevel.Information;
            if (string.IsNullOrWhiteSpace(value)) return false;

            // accept numeric legacy ints directly
            if (int.TryParse(value, out var asInt))
            {
                // Integers bypass the enum entirely: 0 and negatives map to Trace, 4 to 6 to Warn,
                // 7 and above to Error.
                level = FromLegacyInt(asInt);
                return true;
            }

            // accept named enum values (case-insensitive)
            return Enum.TryParse<LogLevel>(value, ignoreCase: true, out level);
        }
    }

    /// <summary>
    /// Maps the legacy integer scale onto LogLevel, e.g. 5 becomes Warn and 9 becomes Error; never
    /// throws.
    /// </summary>
    public static LogLevel FromLegacyInt(int legacy)
    {
        return legacy switch
        {
            <= 1 => LogLevel.Trace,
            2 => LogLevel.Debug,
            3 => LogLevel.Information,
            <= 6 => LogLevel.Warning,
            _ => LogLevel.Error
        };
    }



}


/// <summary>
/// Configures which sinks are active.
/// </summary>
public sealed class SinksOptions
{
    public FileSinkOptions File { get; set; } = new();
    public ConsoleSinkOptions Console { get; set; } = new();
    public DbSinkOptions Db { get; set; } = new();
    public ObservabilitySinkOptions Observability { get; set; } = new();
}

public sealed class FileSinkOptions
{
    /// <summary>
    /// File output is on by default, while the other sinks default to off because their Enabled is
    /// a plain bool.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string? Path { get; set; }
    public bool RollDaily { get; set; } = true;
    public string Format { get; set; } = "Human";
    public int? RetentionDays { get; set; }
    public int? RetentionMaxTotalMB { get; set; }
}

public sealed class ConsoleSinkOptions { public bool Enabled { get; set; } }
public sealed class DbSinkOptions
{
    public bool Enabled { get; set; }
    /// <summary>
    /// SQLite connection string, e.g. "Data Source=lorsalin-log.db".
    /// </summary>
    public string ConnectionString { get; set; } = "Data Source=lorsalin-log.db";
}
public sealed class ObservabilitySinkOptions { public bool Enabled { get; set; } }
