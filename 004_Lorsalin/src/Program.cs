using Hosting;
using Lorsalin.Diagnostics;
using Lorsalin.Diagnostics.LogHandler;
using Lorsalin.Diagnostics.LogHandler.Sinks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Lorsalin;

/// <summary>
/// Starts the Generic Host that runs the log pipeline.
/// </summary>
public static class Program
{
    /// <summary>
    /// RunAsync disposes the host asynchronously, so the pipeline's disposal does the final drain.
    /// </summary>
    public static Task Main(string[] args) => BuildHost(args).RunAsync();

    public static IHost BuildHost(string[] args)
    {
        // appsettings.json is read from the program's own folder, whatever the working directory.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });

        builder.Services.Configure<LogHandlerOptions>(builder.Configuration.GetSection("LogHandler"));
        builder.Services.AddSingleton<ILogSink, ConsoleSink>();
        builder.Services.AddSingleton<ILogSink, DbSink>();
        builder.Services.AddSingleton<ILogHandler, LogPipeline>();
        builder.Services.AddHostedService<LogHandlerHostedService>();

        var host = builder.Build();
        var lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
        lifetime.ApplicationStarted.Register(() => LogProxy.Info("Host started.", LogCategories.Lifecycle));
        lifetime.ApplicationStopping.Register(() => LogProxy.Info("Host stopping.", LogCategories.Lifecycle));
        return host;
    }
}
