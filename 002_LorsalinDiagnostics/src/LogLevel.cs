namespace Lorsalin.Diagnostics;

/// <summary>
/// Log verbosity/severity level. Ordered: Trace &lt; Debug &lt; Information &lt; Warning &lt; Error &lt; Critical &lt; None.
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// Numeric order matters: a level is enabled by comparing against a threshold.
    /// </summary>
    Trace = 0,
    Debug = 1,
    Information = 2,
    Warning = 3,
    Error = 4,
    Critical = 5,
    None = 6,
}
