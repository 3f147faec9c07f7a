using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using MeldeNix.Core.Services;

namespace MeldeNix.Core.DocumentEngine.Legacy
{
    /// <summary>Language lookup, ASCII folding and error logging for the legacy engines.</summary>
    public static class LegacyShims
    {
        /// <summary>The bundled language files, where the App ships them (AppServices.LanguagesFolder).</summary>
        static readonly string LanguagesFolder = Path.Combine(AppContext.BaseDirectory, "Resources", "Languages");

        static readonly ConcurrentDictionary<string, LanguageData?> Loaded = new ConcurrentDictionary<string, LanguageData?>();

        /// <summary>The text of <paramref name="key"/> in language <paramref name="lang"/>: the language the
        /// App has loaded when it is that one, else the bundled file; the key itself when neither has it.</summary>
        public static string Tr(string key, string lang)
        {
            var current = LanguageData.Instance;
            if (string.IsNullOrEmpty(lang)) lang = current.LanguageCode.Length > 0 ? current.LanguageCode : "vi";
            var data = current.LanguageCode == lang ? current : Loaded.GetOrAdd(lang, code =>
            {
                var file = Path.Combine(LanguagesFolder, code + ".json");
                try { return File.Exists(file) ? new LanguageData(code, file) : null; }
                catch { return null; }
            });
            return data?.Get(key.ToLowerInvariant(), key) ?? key;
        }

        /// <summary>Vietnamese text without diacritics; Đ/đ become D/d, so "ĐS" reads "DS".</summary>
        public static string ConvertAsc(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                sb.Append(c == 'Đ' ? 'D' : c == 'đ' ? 'd' : c);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>Sends the error to the license server with the registered user's e-mail and
        /// organisation, without waiting.</summary>
        public static void LogError(string message)
        {
            _ = RegistrationApi.LogErrorAsync(message, Security.RegisteredEmail, Security.RegisteredOrganization);
        }
    }
}
