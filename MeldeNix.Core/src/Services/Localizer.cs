using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.Json;

namespace MeldeNix.Core.Services
{
    /// <summary>
    /// Holds the active translation table and raises PropertyChanged so bindings refresh when the
    /// language changes.
    /// </summary>
    public sealed class Localizer : INotifyPropertyChanged
    {
        public static Localizer Instance { get; } = new Localizer();
        public Localizer() { }

        private string _languageCode = "vi";
        public string LanguageCode
        {
            get => _languageCode;
            private set
            {
                if (_languageCode == value) return;
                _languageCode = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LanguageCode)));
            }
        }

        private Dictionary<string, string> _translations = new Dictionary<string, string>(StringComparer.Ordinal);

        public IReadOnlyDictionary<string, string> Translations => _translations;

        /// <summary>Returns the translation for the key, the key itself if absent, or an empty string for a null key.</summary>
        public string this[string key] => key == null ? "" : _translations.TryGetValue(key, out var v) ? v : key;

        /// <summary>Returns the translation for <paramref name="key"/>, or <paramref name="fallback"/> if absent.</summary>
        public string T(string key, string fallback)
            => _translations.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v) ? v : fallback;

        public event PropertyChangedEventHandler? PropertyChanged;

        public void SetTranslations(string languageCode, Dictionary<string, string> dict)
        {
            // The copy means later changes to the caller's dictionary do not reach the table, and
            // lookups stay case-sensitive.
            _translations = new Dictionary<string, string>(dict, StringComparer.Ordinal);
            LanguageCode = languageCode;
            // "Item[]" notifies bindings on the indexer. It is raised even when the language code
            // is unchanged, so reloading the same language still refreshes text.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }

        /// <summary>Loads a language JSON file and applies it. Returns false if the file is missing or malformed.</summary>
        public bool LoadFromFile(string path, string languageCode)
        {
            if (!File.Exists(path)) return false;
            try
            {
                var json = File.ReadAllText(path);
                // Non-string values make this throw and return false. A JSON null literal yields
                // null.
                var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                if (dict == null) return false;
                SetTranslations(languageCode, dict);
                return true;
            }
            catch { return false; }
        }
    }
}
