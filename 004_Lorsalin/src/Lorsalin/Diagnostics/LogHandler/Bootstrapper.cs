using Microsoft.Extensions.DependencyInjection;

namespace Lorsalin.Diagnostics.LogHandler;

/// <summary>
/// Entry point that installs the DI-registered handler into the static LogProxy exactly once per
/// process.
/// </summary>
public static class Bootstrapper
{
    /// <summary>
    /// Register <c>ILogHandler</c> from <paramref name="services"/> as the active
    /// proxy implementation. Does nothing when a handler is already registered.
    /// </summary>
    public static void RegisterToProxy(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // First registration wins; a later call with another provider leaves the existing handler
        // in place.
        if (LogProxy.IsRegistered)
        {
            return;
        }

        var handler = services.GetRequiredService<ILogHandler>();
        LogProxy.Register(handler);
    }
}
