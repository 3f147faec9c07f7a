/*
 * Starts the App class under Avalonia's classic desktop lifetime, with platform detection and
 * trace logging.
 */
using System;
using Avalonia;

namespace MeldeNix.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
