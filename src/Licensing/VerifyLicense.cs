using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ObdeTor.Addin.Settings;

namespace ObdeTor.Addin.Licensing
{
    /// <summary>
    /// Online license verification with a cached answer and an offline grace period,
    /// plus the once-a-day anonymous usage ping.
    /// </summary>
    internal static class VerifyLicense
    {
        /// <summary>
        /// Switches online verification on or off in one place; when off, verification
        /// always allows.
        /// </summary>
        public static readonly bool EnforcementEnabled = true;

        private const string VerifyUrl = "https://licensing.example/.netlify/functions/verify-license";
        private const string PingUrl = "https://licensing.example/.netlify/functions/usage-ping";

        private const int CacheTtlSeconds = 24 * 3600;     // server re-check cadence
        private const int OfflineGraceSeconds = 7 * 86400; // keep working after it stops answering

        // Value names in the per-user settings store.
        private const string ValVerifyAt = "VerifyCheckedAt";
        private const string ValVerifyOk = "VerifyResult";
        private const string ValLastSuccess = "VerifyLastSuccess";
        private const string ValInstallId = "InstallId";
        private const string ValPingDay = "UsagePingDay";

        /// <summary>
        /// Returns true = allow. A cached positive answer is reused for up to
        /// CacheTtlSeconds; otherwise the verify function is asked and a positive answer
        /// is cached. A definitive {"valid":false} denies. On 5xx or a network failure the
        /// offline grace period since the last successful verification applies (permissive
        /// if this machine never verified); an unrecognised response allows.
        /// </summary>
        public static bool VerifyLicenseOnline(string licenseKey, string email)
        {
            if (!EnforcementEnabled) return true;   // verification switched off
            try
            {
                {
                    string cachedOk = DeckKeys.Read(ValVerifyOk);
                    string cachedAt = DeckKeys.Read(ValVerifyAt);
                    DateTime parsedAt;
                    // Only "1" or "" is written here, so a usable cache entry is always positive.
                    // A denial is never cached and is re-asked on every call.
                    if (cachedOk.Length > 0 && cachedAt.Length > 0 && License.TryParseStoredDate(cachedAt, out parsedAt))
                    {
                        double age = (DateTime.Now - parsedAt).TotalSeconds;
                        // A negative age, where the clock moved back, counts as stale and forces a
                        // fresh check. A check at 09:00 is reused until 09:00 the next day (86400
                        // s).
                        if (age >= 0 && age < CacheTtlSeconds) return cachedOk == "1";
                    }
                }

                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(VerifyUrl);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;
                // Email is lower-cased and the key upper-cased, so the server sees one form
                // however they were typed. A null email or key throws here and ends in the offline
                // grace path.
                string json = "{\"email\":\"" + JsonEscape(email.Trim().ToLowerInvariant()) + "\",\"key\":\"" + JsonEscape(licenseKey.Trim().ToUpperInvariant()) + "\"}";
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                req.ContentLength = bytes.Length;
                using (Stream s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);

                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException ex) { resp = ex.Response as HttpWebResponse; if (resp == null) throw; }

                int httpStatus;
                string body;
                using (resp)
                {
                    httpStatus = (int)resp.StatusCode;
                    using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) body = sr.ReadToEnd();
                }

                // Only 5xx and sub-200 codes go to grace. A 4xx falls through to body parsing.
                if (httpStatus >= 500 || httpStatus < 200) return IsWithinOfflineGrace(); // server trouble — NOT a judgement
                bool valid;
                // "valid":true is checked first, so a body containing both markers counts as
                // valid.
                if (body.IndexOf("\"valid\":true", StringComparison.Ordinal) >= 0) valid = true;
                else if (body.IndexOf("\"valid\":false", StringComparison.Ordinal) >= 0) valid = false;
                else return true; // unrecognised body — stay permissive

                if (valid)
                {
                    // The cache timestamp and the last-success marker get the same instant.
                    // Last-success alone bounds the offline grace.
                    string now = License.FormatStoredDate(DateTime.Now);
                    DeckKeys.Write(ValVerifyOk, "1");
                    DeckKeys.Write(ValVerifyAt, now);
                    DeckKeys.Write(ValLastSuccess, now);
                }
                // A false answer writes nothing, so the earlier last-success still bounds grace
                // during a later outage.
                return valid;
            }
            catch (Exception ex)
            {
                Log.Error("VerifyLicenseOnline", ex);
                return IsWithinOfflineGrace(); // couldn't check at all — fall back to the offline grace period
            }
        }

        private static bool IsWithinOfflineGrace()
        {
            string last = DeckKeys.Read(ValLastSuccess);
            if (last.Length == 0) return true; // never verified online on this machine — stay permissive
            DateTime parsed;
            if (!License.TryParseStoredDate(last, out parsed)) return true; // unparseable marker — stay permissive
            double age = (DateTime.Now - parsed).TotalSeconds;
            // Grace is 604800 s: a success Monday 10:00 allows failures until the next Monday
            // 10:00. A future-dated marker (age < 0) denies.
            return age >= 0 && age < OfflineGraceSeconds;
        }

        /// <summary>
        /// Clearing the last-success marker also makes grace permissive again, because an empty
        /// marker returns true.
        /// </summary>
        public static void ClearVerifyCache()
        {
            DeckKeys.Write(ValVerifyOk, "");
            DeckKeys.Write(ValVerifyAt, "");
            DeckKeys.Write(ValLastSuccess, "");
        }

        private static string JsonEscape(string s)
        {
            // Only backslash and quote are escaped. Control characters pass through unchanged.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        // ---------- Usage ping ----------

        private static bool _lastLicensed = false;

        /// <summary>
        /// Sends at most one usage ping per calendar day. The day marker is written
        /// before the background post starts.
        /// </summary>
        public static void SendUsagePing(bool licensed)
        {
            try
            {
                // This is stored even when the daily check returns early, so SendFirstDayPing
                // reports the latest state.
                _lastLicensed = licensed;
                // Invariant culture keeps the marker text identical across locales. The day itself
                // is the local date.
                string day = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                if (DeckKeys.Read(ValPingDay) == day) return;
                // The marker is written before the post is queued, so a failed post is not retried
                // the same day.
                DeckKeys.Write(ValPingDay, day);
                Post(UsagePingPayload(licensed), Keyboard.Counts.FirstDayIsFinal());
            }
            catch (Exception ex) { Log.Error("SendUsagePing", ex); }
        }

        public static void SendFirstDayPing()
        {
            // This uses the licensed value from the last SendUsagePing call, or false before any
            // call. It skips the daily marker.
            try { Post(PayloadCore(_lastLicensed, "first_day") + Keyboard.Counts.PingFields() + "}", Keyboard.Counts.FirstDayIsFinal()); }
            catch (Exception ex) { Log.Error("SendFirstDayPing", ex); }
        }

        private static void Post(string payload, bool firstDayFinal)
        {
            // Runs on the thread pool so the caller never waits on the 5 s timeouts.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // -1 remains when the request fails or an error status throws. PingSent is still
                // called with it.
                int http = -1;
                try
                {
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(PingUrl);
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    req.Timeout = 5000;
                    req.ReadWriteTimeout = 5000;
                    byte[] bytes = Encoding.UTF8.GetBytes(payload);
                    req.ContentLength = bytes.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) http = (int)resp.StatusCode;
                }
                catch { }
                try { Keyboard.Counts.PingSent(http, firstDayFinal); } catch (Exception ex) { Log.Error("PingSent", ex); }
            });
        }

        /// <summary>Per-event base payload (testable without a network POST).</summary>
        public static string UsagePingPayload(bool licensed)
        {
            return PayloadCore(licensed, "ping") + Keyboard.Counts.PingFields() + "}";
        }

        /// <summary>Seam-injected payload builder for tests.</summary>
        public static string UsagePingPayloadFor(bool licensed, string shareCounts, string countsJson, string today)
        {
            return PayloadCore(licensed, "ping") + Keyboard.Counts.PingFieldsFor(shareCounts, countsJson, today) + "}";
        }

        /// <summary>Seam-injected first-day payload builder for tests.</summary>
        public static string UsagePingPayloadFirstDay(bool licensed, string evt, string shareCounts, string countsJson, string firstDayJson, string today)
        {
            return PayloadCore(licensed, evt) + Keyboard.Counts.PingFieldsFor(shareCounts, countsJson, today) + Keyboard.Counts.FirstDayFieldsFor(firstDayJson, today) + "}";
        }

        private static string PayloadCore(bool licensed, string evt)
        {
            return "{\"installId\":\"" + JsonEscape(GetOrCreateInstallId()) + "\"," +
                "\"event\":\"" + JsonEscape(evt) + "\",\"platform\":\"windows\",\"app\":\"windows-ppam\"," +
                "\"version\":\"" + JsonEscape(Automation.VersionString) + "\",\"licenseApi\":\"" + LicenseService.LicenseApiName() + "\",\"licensed\":" + (licensed ? "true" : "false");
        }

        /// <summary>
        /// Reads the stable per-install ID from the settings store, creating a random one
        /// on first use.
        /// </summary>
        private static string GetOrCreateInstallId()
        {
            string id = DeckKeys.Read(ValInstallId);
            // A stored value shorter than 16 characters is replaced. New IDs are 32 uppercase hex
            // characters from 16 random bytes.
            if (id.Length >= 16) return id;
            byte[] bytes = new byte[16];
            using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(bytes);
            var sb = new StringBuilder();
            foreach (byte b in bytes) sb.Append(b.ToString("X2"));
            id = sb.ToString();
            DeckKeys.Write(ValInstallId, id);
            // Reached only when a new ID has just been generated and stored.
            Keyboard.Counts.OnNewInstallId();
            return id;
        }
    }
}
