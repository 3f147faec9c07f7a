/*
 * Locates language files and publishes the chosen language by replacing LanguageData.Instance. A
 * copy in the user's Languages folder under the settings path is preferred over the bundled copy.
 * The list of available languages comes from list.json through the same lookup, with a built-in
 * two-entry list as the fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MeldeNix.Core.Models;
using MeldeNix.Core.Platform;

namespace MeldeNix.Core.Services
{
    public class LanguageService
    {
        static readonly JsonSerializerOptions ListOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        private readonly string _settingPath;
        private readonly string _bundledPath;

        public LanguageService(string settingPath, string bundledPath)
        {
            _settingPath = settingPath;
            _bundledPath = bundledPath;
        }

        public string GetLanguagePath()
            => Path.Combine(_settingPath, "Languages");

        /// <summary>Returns the file in the user's language folder if present, otherwise the bundled path.</summary>
        public string ResolveFile(string fileName)
        {
            // This is the same folder that GetLanguagePath returns, and a user copy here shadows
            // the bundled file of the same name.
            var working = Path.Combine(_settingPath, "Languages", fileName);
            if (File.Exists(working)) return working;
            return Path.Combine(_bundledPath, fileName);
        }

        public void LoadLanguage(string language)
        {
            var file = ResolveFile(language + ".json");
            // A missing file leaves the current Instance unchanged. A malformed file throws from
            // the LanguageData constructor, because nothing here catches it.
            if (File.Exists(file))
                LanguageData.Instance = new LanguageData(language, file);
        }

        /// <summary>Hard-coded built-in list used as last-resort fallback.</summary>
        static List<LanguageItem> BuiltInLanguages() => new List<LanguageItem>
        {
            new LanguageItem { Code = "vi", Name = "Tiếng Việt" },
            new LanguageItem { Code = "en", Name = "English" },
        };

        public async Task<List<LanguageItem>> LoadLanguagesAsync(CancellationToken ct = default)
        {
            // Any failure, including cancellation through ct, is swallowed, so the caller always
            // gets a non-empty list.
            try
            {
                var listPath = ResolveFile("list.json");
                if (File.Exists(listPath))
                {
                    var json = await File.ReadAllTextAsync(listPath, ct).ConfigureAwait(false);
                    // Entries with a blank Code or Name are dropped. If none remain, or the file
                    // is absent, the built-in list is returned instead.
                    var langs = JsonSerializer.Deserialize<List<LanguageItem>>(json, ListOptions)
                                ?.Where(x => !string.IsNullOrWhiteSpace(x.Code) && !string.IsNullOrWhiteSpace(x.Name))
                                .ToList();
                    if (langs is { Count: > 0 }) return langs;
                }
            }
            catch { }
            return BuiltInLanguages();
        }
    }
}
