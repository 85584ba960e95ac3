/*
 * On host start, registers the container's log handler with the static LogProxy and installs a
 * trace listener; on stop, flushes LogProxy.
 */
using Lorsalin.Diagnostics;
using Microsoft.Extensions.Hosting;

namespace Hosting;

internal sealed class LogHandlerHostedService : IHostedService
{
    private readonly IServiceProvider _services;

    public LogHandlerHostedService(IServiceProvider services)
    {
        _services = services;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Lorsalin.Diagnostics.LogHandler.Bootstrapper.RegisterToProxy(_services);

        // Mirror any later Trace.* output into LogProxy.
        LogProxyTraceListener.Install();

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Flush exceptions are swallowed so host shutdown continues.
        try { LogProxy.Flush(); } catch { }
        return Task.CompletedTask;
    }
}
