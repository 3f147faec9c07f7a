/*
 * Holds the desktop app's shared paths and stores: a per-user settings folder under application
 * data, template and language folders beside the executable, and stores built on the settings
 * folder. LoadLanguage picks a language file, falling back to vi.json when the requested one is
 * missing, then loads it into the Localizer and the language service.
 */
using System;
using System.IO;
using MeldeNix.Core.Persistence;
using MeldeNix.Core.Services;

namespace MeldeNix.App.Services;

/// <summary>Singleton services wired for desktop runtime.</summary>
public static class AppServices
{
    /// <summary>
    /// SpecialFolderOption.Create has GetFolderPath create the application-data folder when it does
    /// not yet exist.
    /// </summary>
    public static string SettingPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "ZalbeTra");

    public static string TemplatesFolder { get; } = Path.Combine(
        AppContext.BaseDirectory, "Resources", "Templates");

    public static string LanguagesFolder { get; } = Path.Combine(
        AppContext.BaseDirectory, "Resources", "Languages");

    /// <summary>
    /// Static initializers run in textual order, so these stores must stay below SettingPath and
    /// LanguagesFolder, or they would be built with null paths.
    /// </summary>
    public static ConfigStore Configs { get; } = new(SettingPath);

    public static LanguageService Languages { get; } = new(SettingPath, LanguagesFolder);

    public static RecentFoldersStore RecentFolders { get; } = new(SettingPath);

    /// <summary>Active language code + data. Loads + sets the Localizer cache.</summary>
    public static void LoadLanguage(string code)
    {
        // For example, code "en" resolves "en.json". If that file is absent, both code and file
        // switch to vi, so the Localizer and Languages always receive the same code.
        var file = Languages.ResolveFile(code + ".json");
        if (!File.Exists(file))
        {
            code = "vi";
            file = Languages.ResolveFile("vi.json");
        }
        Localizer.Instance.LoadFromFile(file, code);
        Languages.LoadLanguage(code);
    }

    public static string LicensePath { get; } = Path.Combine(SettingPath, "license.lic");
}
