/*
 * Talks to a registration server by posting URL-encoded forms to one endpoint and reading short
 * plain-text replies. Every call goes through PostAsync, which sends to RegUrl on a shared
 * HttpClient and throws on a non-success status. Each public method then decides whether to
 * swallow that failure, and every request carries app=4. The online check can push license dates
 * into Security, so it relies on Security having loaded a license first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MeldeNix.Core.Services
{
    public class RegistrationApi
    {
        /// <summary>Result of an online check (chk document: pos 0 = status, then optional dates).</summary>
        public enum CheckResult { Ok, EmailNotActivated, TrialExpired, EmailNotRegistered, LicenseExpired, }

        /// <summary>
        /// The variable is read on every access, so setting it at runtime redirects later requests.
        /// When it is unset, the built-in URL is used.
        /// </summary>
        public static string RegUrl => Environment.GetEnvironmentVariable("MELDENIX_REG_URL") ?? "https://registration.example/Register/Register.ashx";

        /// <summary>
        /// One client is shared by all requests. A call that takes longer than 20 seconds fails
        /// with an exception, like any other transport error.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        private static FormUrlEncodedContent Form(IEnumerable<KeyValuePair<string, string>> kv)
            => new FormUrlEncodedContent(kv);

        /// <summary>Posts a form over HTTPS. Throws if the request fails.</summary>
        private static async Task<string> PostAsync(IEnumerable<KeyValuePair<string, string>> form, CancellationToken ct)
        {
            return await PostToAsync(RegUrl, form, ct).ConfigureAwait(false);
        }

        private static async Task<string> PostToAsync(string url, IEnumerable<KeyValuePair<string, string>> form, CancellationToken ct)
        {
            var r = await Http.PostAsync(url, Form(form), ct).ConfigureAwait(false);
            // A non-2xx reply becomes an HttpRequestException, so callers never parse an error
            // page as a status.
            r.EnsureSuccessStatusCode();
            return await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }

        /// <summary>Returns true if a newer version is available (server replies "1").</summary>
        public static async Task<bool> CheckUpdateAsync(string email, string version, CancellationToken ct = default)
        {
            try
            {
                var body = await PostAsync(new[] { new KeyValuePair<string, string>("usr", email),
                                         new KeyValuePair<string, string>("app", "4"), new KeyValuePair<string, string>("action", "chku"), new KeyValuePair<string, string>("vers", version) }, ct).ConfigureAwait(false);
                // Whitespace around the reply is ignored. Anything other than exactly "1", or any
                // failure, reads as no update.
                return body.Trim() == "1";
            }
            catch { return false; }
        }

        /// <summary>Checks online whether the account/trial is still valid. Returns Ok on pass or on any
        /// transport failure (offline should not lock the user out). Status document is pos0#start#end (YYYYMMDD
        /// or empty); when status is 0 and dates are present, it merges them into the stored license.</summary>
        public static async Task<CheckResult> CheckOnlineAsync(string email, string? licenseFile, CancellationToken ct = default)
        {
            try
            {
                var body = await PostAsync(new[] { new KeyValuePair<string, string>("usr", email),
                                         new KeyValuePair<string, string>("app", "4"), new KeyValuePair<string, string>("action", "chk") }, ct).ConfigureAwait(false);
                // The reply layout is status#start#end. For example, "0##" gives no dates, so
                // ApplyLicenseDates changes nothing and the result is Ok.
                var p = body.Split('#');
                var status = p[0].Trim();
                if (status == "0")
                {
                    DateTime? start = null, end = null;
                    // A date not in yyyyMMdd form throws, and the outer catch turns that into Ok
                    // without storing either date.
                    if (p.Length > 1 && !string.IsNullOrWhiteSpace(p[1])) start = DateTime.ParseExact(p[1], "yyyyMMdd", CultureInfo.InvariantCulture);
                    if (p.Length > 2 && !string.IsNullOrWhiteSpace(p[2])) end = DateTime.ParseExact(p[2], "yyyyMMdd", CultureInfo.InvariantCulture);
                    // This only has an effect if Security already holds a license loaded by
                    // CheckRegister.
                    if (licenseFile != null) Security.ApplyLicenseDates(start, end, licenseFile);
                    return CheckResult.Ok;
                }
                // Unrecognised status codes also read as Ok, matching the offline rule.
                return status switch
                {
                    "1" => CheckResult.EmailNotActivated,
                    "2" => CheckResult.TrialExpired,
                    "3" => CheckResult.EmailNotRegistered,
                    "4" => CheckResult.LicenseExpired,
                    _ => CheckResult.Ok,
                };
            }
            catch { return CheckResult.Ok; }
        }

        /// <summary>Submits a registration request; returns the server's reply.</summary>
        public static async Task<string> RequestRegisterKeyAsync(string userName, string organization, string phone, string email,
                                                  string requestCode, string? languageCode, CancellationToken ct = default)
        {
            // There is no try here, so transport and HTTP errors propagate to the caller. The pos
            // field is always sent empty, and a null language becomes an empty field.
            var body = await PostAsync(new[]
            {
                new KeyValuePair<string,string>("usr", userName),
                new KeyValuePair<string,string>("org", organization),
                new KeyValuePair<string,string>("tel", phone),
                new KeyValuePair<string,string>("email", email),
                new KeyValuePair<string,string>("pos", ""),
                new KeyValuePair<string,string>("reg", requestCode),
                new KeyValuePair<string,string>("app", "4"),
                new KeyValuePair<string,string>("lang", languageCode ?? ""),
            }, ct).ConfigureAwait(false);
            return body.Trim();
        }

        /// <summary>Sends user feedback; returns empty string on success or the exception message on failure.</summary>
        public static async Task<string> SendFeedbackAsync(string content, string email, CancellationToken ct = default)
        {
            try
            {
                // The reply body is ignored, so success only means the server answered with a 2xx
                // status. The email travels in a field named user in this request.
                await PostAsync(new[] { new KeyValuePair<string, string>("user", email),
                                       new KeyValuePair<string, string>("app", "4"), new KeyValuePair<string, string>("content", content), new KeyValuePair<string, string>("action", "feedback") }, ct).ConfigureAwait(false);
                return "";
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>Fire-and-forget error log to the license server.</summary>
        public static Task LogErrorAsync(string error, string email, string organization, CancellationToken ct = default)
            => Task.Run(async () =>
            {
                // Runs on the thread pool. If ct is already cancelled, the task ends cancelled
                // without posting. The organization is sent in the feature field.
                try
                {
                    await PostAsync(new[] { new KeyValuePair<string, string>("usr", email),
                                           new KeyValuePair<string, string>("app", "4"), new KeyValuePair<string, string>("feature", organization),
                                           new KeyValuePair<string, string>("method", ""), new KeyValuePair<string, string>("action", "logerr"), new KeyValuePair<string, string>("err", error) }, ct).ConfigureAwait(false);
                }
                catch { /* never let telemetry throw */ }
            }, ct);
    }
}
