/*
 * Handles offline licensing. A device fingerprint is scrambled into a request code, and a
 * registration key is derived from that code by further scrambling and an MD5 digest.
 * CheckRegister compares that key with the one stored in a JSON license file, checks the end date
 * and fills the static registration properties on success. The scrambling reverses runs whose
 * lengths come from a password, so applying it twice restores the input, which is why
 * DecryptString calls EncryptString.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MeldeNix.Core.Models;
using MeldeNix.Core.Platform;

namespace MeldeNix.Core.Services
{
    public static class Security
    {
        public const string Password = "REPLACE_WITH_PASSWORD";
        public const string AppId = "4";

        public static bool IsRegistered { get; private set; }
        public static string RegisteredName { get; private set; } = "";
        public static string RegisteredOrganization { get; private set; } = "";
        public static string RegisteredEmail { get; private set; } = "";
        public static string RegisteredProductCode { get; private set; } = "";
        private static LicenseInfo? _license;
        public static LicenseInfo? CurrentLicense => _license;

        private static readonly JsonSerializerOptions LicenseJsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        public static string GetRequestCode()
        {
            // EncryptString keeps the length, so the fingerprint needs at least 16 characters or
            // Substring throws. Characters past the sixteenth are dropped.
            var encrypted = EncryptString(DeviceFingerprint.Get(), Password);
            // block split: 4-4-4-4
            return string.Join("-", encrypted.Substring(0, 4), encrypted.Substring(4, 4),
                encrypted.Substring(8, 4), encrypted.Substring(12, 4));
        }

        public static string[] GetRegKey()
        {
            // The 16-character request code is scrambled, hashed to 32 lower-case MD5 hex
            // characters, upper-cased and scrambled again. The first 16 characters are then split
            // into fours.
            var regCode = GetRequestCode().Replace("-", "");
            regCode = EncryptString(regCode, Password);
            regCode = EncriptPassWord(regCode).ToUpperInvariant();
            regCode = EncryptString(regCode, Password);
            return new[] { regCode.Substring(0, 4), regCode.Substring(4, 4), regCode.Substring(8, 4), regCode.Substring(12, 4) };
        }

        public static string EncriptPassWord(string password)
        {
            if (string.IsNullOrWhiteSpace(password)) return "";
            var hash = System.Security.Cryptography.MD5.HashData(Encoding.ASCII.GetBytes(password));
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        public static bool CheckRegister(string filePath)
        {
            // When the file reads but a later check fails, _license stays set, so
            // ApplyLicenseDates still has a license to update.
            _license = new LicenseInfo();
            var regCode = string.Join("-", GetRegKey());
            // Read silently: a missing or corrupt license file just means "not registered".
            try { _license = ReadLicense(filePath); } catch { _license = null; }
            // On failure, the Registered properties keep whatever a previous successful call set.
            IsRegistered = false;
            if (_license == null) return false;
            if (!string.Equals(_license.ProductRegisterCode, regCode, StringComparison.OrdinalIgnoreCase)) return false;
            // At least a full day must remain. An end date at midnight tomorrow fails when checked
            // at 10:00 today, because now plus one day is already later. A missing end date never
            // expires.
            if (_license.ToDate.HasValue && _license.ToDate.Value < DateTime.Now.AddDays(1)) return false;
            IsRegistered = true;
            RegisteredName = _license.UserName;
            RegisteredOrganization = _license.Organization;
            RegisteredEmail = _license.Email;
            RegisteredProductCode = _license.ProductCode;
            return true;
        }

        public static void SaveLicense(LicenseInfo license, string filePath)
        {
            var dir = Path.GetDirectoryName(filePath);
            // A bare file name has no directory part, so nothing is created and the file lands in
            // the current directory.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(filePath, JsonSerializer.Serialize(license, LicenseJsonOptions));
        }

        /// <summary>Reads the stored license. Returns null on a missing file or any parse error,
        /// so a corrupt license silently reads as unregistered.</summary>
        public static LicenseInfo? ReadLicense(string filePath)
        {
            if (!File.Exists(filePath)) return null;
            try { return JsonSerializer.Deserialize<LicenseInfo>(File.ReadAllText(filePath), LicenseJsonOptions); }
            catch { return null; }
        }

        /// <summary>Sets the license start/end dates (from the online check) and rewrites the stored license.</summary>
        public static void ApplyLicenseDates(DateTime? start, DateTime? end, string licenseFile)
        {
            if (_license == null) return;
            bool changed = false;
            // A null argument keeps the stored date. The file is rewritten only when a value
            // actually changes, and IsRegistered is not re-evaluated.
            if (start.HasValue && start != _license.StartDate) { _license.StartDate = start; changed = true; }
            if (end.HasValue && end != _license.ToDate) { _license.ToDate = end; changed = true; }
            if (changed) SaveLicense(_license, licenseFile);
        }

        public static string EncryptString(string input, string password)
        {
            var chars = input.ToCharArray();
            EncryptChars(chars, password);
            return new string(chars);
        }

        public static string DecryptString(string input, string password) => EncryptString(input, password);

        public static void EncryptChars(char[] buff, string password)
        {
            if (password.Length == 0) return;
            var pw = MaskPassword(password);
            int j = 0, i = 0;
            while (i < buff.Length)
            {
                // With the password "3a1" the mask is 3,7,1, because 'a' is 97 and 97 % 10 = 7. On
                // 10 characters this reverses positions 0–2, then 3–9, and stops. A step of 1
                // leaves one character unchanged.
                if (pw[j] > 1) InvertChars(buff, i, pw[j]);
                i += pw[j];
                j = (j + 1) % pw.Length;
            }
        }

        /// <summary>Digits → their value, other characters → code % 10, clamp non-positive to 1.</summary>
        private static byte[] MaskPassword(string password)
        {
            var pw = new byte[password.Length];
            for (int i = 0; i < password.Length; i++)
            {
                pw[i] = char.IsDigit(password[i]) ? (byte)(password[i] - '0') : (byte)(password[i] % 10);
                // A '0' digit or a code ending in 0 would give a zero step, and EncryptChars would
                // never advance, so the step becomes 1.
                if (pw[i] <= 0) pw[i] = 1;
            }
            return pw;
        }

        private static void InvertChars(char[] buff, int start, int len)
        {
            // The last run is shortened to fit, so scrambling never changes the length.
            if (len + start > buff.Length) len = buff.Length - start;
            Array.Reverse(buff, start, len);
        }
    }
}
