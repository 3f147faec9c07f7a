using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(MeldeNix.Tests.TestApp))]

namespace MeldeNix.Tests;

/// <summary>The program's App (styles, resources, templates) on the headless platform, for [AvaloniaFact] tests.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<MeldeNix.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Settings (AppServices.SettingPath) go to a temporary folder, never the user's profile.</summary>
    [ModuleInitializer]
    internal static void UseTemporarySettings()
        => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
            Directory.CreateTempSubdirectory("meldenix-cfg").FullName);
}
