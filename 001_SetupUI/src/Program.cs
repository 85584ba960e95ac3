using System;
using Avalonia;

namespace Setup.UI;

public static class Program
{
    /// <summary>
    /// The classic desktop lifetime is the one under which App creates the main window.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .StartWithClassicDesktopLifetime(args);
}
