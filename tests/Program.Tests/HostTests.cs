/*
 * Starts the real host from Lorsalin.Program and checks that a record logged through the static
 * LogProxy reaches the console output.
 */
using Lorsalin.Diagnostics;
using Microsoft.Extensions.Hosting;

namespace Program.Tests;

[Collection(nameof(LogProxy))]
public sealed class HostTests
{
    [Fact]
    public async Task ARecordLoggedAfterStartReachesTheConsoleSink()
    {
        LogProxy.Reset();
        var original = Console.Out;
        var output = new StringWriter();
        // The sink writes from another thread, so the captured writer is synchronized and the
        // check below polls for up to five seconds.
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            var host = Lorsalin.Program.BuildHost([]);
            await host.StartAsync();
            LogProxy.Info("through the host", LogCategories.Setup);

            Assert.True(SpinWait.SpinUntil(
                () => output.ToString().Contains("[Setup] [Information] through the host"), TimeSpan.FromSeconds(5)));
            await host.StopAsync();
            await ((IAsyncDisposable)host).DisposeAsync();
        }
        finally
        {
            Console.SetOut(original);
            LogProxy.Reset();
        }
    }
}
