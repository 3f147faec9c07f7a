/*
 * Loads one language JSON file of string pairs into two lookup tables. Flat keys are read through
 * Get, and dotted keys are grouped by their first segment for per-form lookup through
 * GetControlLanguages. A shared static Instance starts out as an empty fallback and is replaced
 * each time a file is loaded.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MeldeNix.Core.Services
{
    /// <summary>Parsed language file. Flat keys are stored lower-cased.</summary>
    public class LanguageData
    {
        public string LanguageCode { get; } = "";

        /// <summary>
        /// Keys here are already lower-cased, and Get lower-cases its argument to match, so lookups
        /// ignore case.
        /// </summary>
        private readonly Dictionary<string, string> _languages = new Dictionary<string, string>();
        private readonly Dictionary<string, Dictionary<string, string>> _controlLanguages = new Dictionary<string, Dictionary<string, string>>();

        private LanguageData() { }

        /// <summary>
        /// Flat keys (no dot)         → _languages
        /// Dotted keys  "Page.Sub.X"  → _controlLanguages["Page"]["Sub.X"]
        /// </summary>
        public LanguageData(string code, string path)
        {
            LanguageCode = code;
            var raw = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                      ?? new Dictionary<string, string>();
            foreach (var (key, val) in raw)
            {
                // Only the first dot separates the group, so "Main.btnOk.Text" is stored as
                // ["Main"]["btnOk.Text"]. The group name keeps its case, so GetControlLanguages is
                // case-sensitive.
                var parts = key.Split('.');
                if (parts.Length > 1)
                {
                    if (!_controlLanguages.ContainsKey(parts[0]))
                        _controlLanguages[parts[0]] = new Dictionary<string, string>();
                    _controlLanguages[parts[0]][string.Join(".", parts, 1, parts.Length - 1)] = val;
                }
                else
                {
                    // When two keys differ only in case, the later one overwrites the earlier.
                    _languages[key.ToLowerInvariant()] = val;
                }
            }
        }

        public string Get(string key, string defaultValue) =>
            _languages.TryGetValue(key.ToLowerInvariant(), out var v) ? v : defaultValue;

        /// <summary>Per-form dictionary: keys are ControlName.PropertyName</summary>
        public Dictionary<string, string>? GetControlLanguages(string key) =>
            _controlLanguages.TryGetValue(key, out var v) ? v : null;

        /// <summary>
        /// This instance is built by the private constructor and has empty tables, so Get returns
        /// every default until a file is loaded.
        /// </summary>
        private static readonly LanguageData _fallback = new LanguageData();
        public static LanguageData Instance { get; set; } = _fallback;
    }
}
