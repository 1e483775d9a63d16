/*
 * Talks to a license server over HTTPS to activate, validate and deactivate license keys, and
 * checks key shapes locally. Each endpoint method builds a form-urlencoded body with UrlEncode,
 * sends it through PostToLS, then scans the raw JSON text with substring searches and
 * ExtractJsonString rather than a JSON parser. PostToLS is the only network path and writes
 * LastHttpStatus, so that property is shared state overwritten by every call. An endpoint method
 * fails first on a transport or 5xx message, then on a missing success flag, taking its message
 * from the server's "error" field when there is one.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace ObdeTor.Addin.Licensing
{
    /// <summary>
    /// LemonSqueezy-compatible license-key endpoints (activate, validate, deactivate)
    /// on the license server.
    /// </summary>
    internal static class LicenseService
    {
        /// <summary>
        /// Base of every endpoint URL; each call appends /activate, /validate or /deactivate.
        /// </summary>
        private const string ApiBase = "https://licensing.example/.netlify/functions/licenses";
        /// <summary>
        /// 36 = 32 hex digits plus the 4 hyphens that IsLSKey checks.
        /// </summary>
        public const int LsKeyLength = 36;
        public const int DkHashKeyLength = 19;
        /// <summary>
        /// Used for both the response timeout and the read/write timeout of each POST, in
        /// milliseconds.
        /// </summary>
        private const int TimeoutMs = 15000;

        /// <summary>Raw HTTP response code of the last licenses-API POST (0 if none).</summary>
        public static int LastHttpStatus { get; private set; }

        /// <summary>True if the key has the UUID shape (8-4-4-4-12 hex digits).</summary>
        public static bool IsLSKey(string key)
        {
            // Trimming first means surrounding whitespace is accepted, and null becomes empty and
            // fails the length test.
            string k = (key ?? "").Trim();
            if (k.Length != LsKeyLength) return false;
            for (int i = 0; i < LsKeyLength; i++)
            {
                char ch = k[i];
                // Positions 8, 13, 18 and 23 are the hyphens of the 8-4-4-4-12 groups, e.g. index
                // 8 follows the first eight hex digits.
                if (i == 8 || i == 13 || i == 18 || i == 23) { if (ch != '-') return false; continue; }
                bool hex = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F');
                if (!hex) return false;
            }
            return true;
        }

        /// <summary>
        /// Only the trimmed length is checked; any characters pass.
        /// </summary>
        public static bool IsDKHashKey(string key) { return (key ?? "").Trim().Length == DkHashKeyLength; }

        /// <summary>Which backend answers license calls, reported in the usage-ping payload.</summary>
        public static string LicenseApiName()
        {
            // The result depends only on the constant ApiBase, so it is the same on every call.
            return ApiBase.IndexOf("licensing.example", StringComparison.OrdinalIgnoreCase) >= 0 ? "ours" : "ls";
        }

        /// <summary>Connectivity + response-shape check against an all-zero key, collapsed
        /// to one line: validate + activate + deactivate. Validate reports the raw HTTP code.</summary>
        public static string TestLicenseProbe()
        {
            string st, exp, id, em, err;
            int http;
            // Only validate exposes an HTTP code, so only its segment carries a number; st and exp
            // are reused scratch outputs.
            bool v = LSValidate("00000000-0000-0000-0000-000000000000", "00000000-0000-0000-0000-000000000000", out st, out exp, out http, out err);
            var sb = new System.Text.StringBuilder();
            sb.Append("validate:").Append(http).Append('|').Append(v ? "True" : "False").Append('|').Append(err);
            bool a = LSActivate("00000000-0000-0000-0000-000000000000", "win-harness-probe", out id, out st, out exp, out em, out err);
            sb.Append(";activate:").Append(a ? "True" : "False").Append('|').Append(err);
            bool d = LSDeactivate("00000000-0000-0000-0000-000000000000", "00000000-0000-0000-0000-000000000000", out err);
            sb.Append(";deactivate:").Append(d ? "True" : "False").Append('|').Append(err);
            // Result looks like
            // "validate:<code>|False|<error>;activate:False|<error>;deactivate:False|<error>".
            return sb.ToString();
        }

        // ---- LemonSqueezy-compatible activation / validation / deactivation ----

        public static bool LSActivate(string key, string instanceName, out string instanceId, out string status, out string expiresAt, out string customerEmail, out string errorMessage)
        {
            // Outputs start empty so every failure path returns blanks. key and instanceName must
            // be non-null, since Trim is called on them outside any try.
            instanceId = ""; status = ""; expiresAt = ""; customerEmail = "";
            string body = "license_key=" + UrlEncode(key.Trim()) + "&instance_name=" + UrlEncode(instanceName.Trim());
            int http;
            string resp = PostToLS(ApiBase + "/activate", body, out http, out errorMessage);
            // A non-empty message here means a transport failure or 5xx from PostToLS, and resp is
            // then empty.
            if (errorMessage.Length > 0) return false;
            // Success is recognised only by this exact text with no space after the colon; any
            // other body counts as a rejection.
            if (resp.IndexOf("\"activated\":true", StringComparison.Ordinal) < 0)
            {
                errorMessage = ExtractJsonString(resp, "error");
                // Falls back to a message with the status, e.g. "Activation rejected (HTTP 400)"
                // when a 400 body has no "error" string.
                if (errorMessage.Length == 0) errorMessage = "Activation rejected (HTTP " + http + ")";
                return false;
            }
            instanceId = ExtractJsonString(resp, "id");
            status = ExtractJsonString(resp, "status");
            expiresAt = ExtractJsonString(resp, "expires_at");
            customerEmail = ExtractJsonString(resp, "customer_email");
            return true;
        }

        public static bool LSValidate(string key, string instanceId, out string status, out string expiresAt, out int httpStatus, out string errorMessage)
        {
            status = ""; expiresAt = "";
            string body = "license_key=" + UrlEncode(key.Trim());
            // instance_id is optional here; a null, empty or whitespace id is simply left out of
            // the body.
            if (!string.IsNullOrEmpty(instanceId) && instanceId.Trim().Length > 0) body += "&instance_id=" + UrlEncode(instanceId.Trim());
            string resp = PostToLS(ApiBase + "/validate", body, out httpStatus, out errorMessage);
            if (errorMessage.Length > 0) return false;
            bool valid = resp.IndexOf("\"valid\":true", StringComparison.Ordinal) >= 0;
            // Status and expiry are filled even when the key is not valid, so callers can show
            // why.
            status = ExtractJsonString(resp, "status");
            expiresAt = ExtractJsonString(resp, "expires_at");
            if (!valid)
            {
                errorMessage = ExtractJsonString(resp, "error");
                if (errorMessage.Length == 0) errorMessage = "License not valid (status: " + status + ")";
            }
            return valid;
        }

        public static bool LSDeactivate(string key, string instanceId, out string errorMessage)
        {
            errorMessage = "";
            // Rejected locally without a request, so LastHttpStatus keeps the value from the
            // previous call.
            if (string.IsNullOrEmpty(instanceId) || instanceId.Trim().Length == 0) { errorMessage = "Deactivate requires a non-empty instance_id"; return false; }
            string body = "license_key=" + UrlEncode(key.Trim()) + "&instance_id=" + UrlEncode(instanceId.Trim());
            int http;
            string resp = PostToLS(ApiBase + "/deactivate", body, out http, out errorMessage);
            if (errorMessage.Length > 0) return false;
            bool ok = resp.IndexOf("\"deactivated\":true", StringComparison.Ordinal) >= 0;
            if (!ok)
            {
                errorMessage = ExtractJsonString(resp, "error");
                if (errorMessage.Length == 0) errorMessage = "Deactivation rejected (HTTP " + http + ")";
            }
            return ok;
        }

        /// <summary>POST a urlencoded body to the license API. Returns the response body
        /// (even for 4xx, whose body carries the JSON error code); empty string on a
        /// transport failure — then errorMessage says what broke. 5xx = server trouble,
        /// reported distinctly (the server judged nothing).</summary>
        private static string PostToLS(string url, string body, out int httpStatus, out string errorMessage)
        {
            httpStatus = 0;
            errorMessage = "";
            // Reset up front so a thrown exception leaves LastHttpStatus at 0 rather than a stale
            // code.
            LastHttpStatus = 0;
            try
            {
                // ORing adds TLS 1.2 to the process-wide setting without removing protocols
                // already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.Accept = "application/json";
                req.ContentType = "application/x-www-form-urlencoded";
                req.Timeout = TimeoutMs;
                req.ReadWriteTimeout = TimeoutMs;
                // ASCII is enough because UrlEncode output contains only ASCII characters.
                var bytes = Encoding.ASCII.GetBytes(body);
                // ContentLength must be set before GetRequestStream opens the body.
                req.ContentLength = bytes.Length;
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);

                HttpWebResponse resp;
                // GetResponse throws for 4xx/5xx; taking ex.Response keeps that status and body,
                // and only failures with no response at all, such as a timeout, are rethrown to
                // the outer catch.
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException ex) { resp = ex.Response as HttpWebResponse; if (resp == null) throw; }

                using (resp)
                {
                    httpStatus = (int)resp.StatusCode;
                    LastHttpStatus = httpStatus;
                    // A 5xx returns an empty body with a message, so callers stop at their
                    // errorMessage check.
                    if (httpStatus >= 500) { errorMessage = "License server error (HTTP " + httpStatus + ")"; return ""; }
                    using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                httpStatus = 0;
                LastHttpStatus = 0;
                errorMessage = "Network error contacting the license server: " + ex.Message;
                return "";
            }
        }

        /// <summary>Pull a flat JSON string field — the license responses are small and flat.</summary>
        internal static string ExtractJsonString(string body, string fieldName)
        {
            // The needle demands a quote right after the colon, so a field that is absent, null,
            // numeric, or spaced as "x": "y" yields "".
            string needle = "\"" + fieldName + "\":\"";
            int k = body.IndexOf(needle, StringComparison.Ordinal);
            if (k < 0) return "";
            k += needle.Length;
            // The value ends at the next double quote; e.g. {"status":"active"} gives k just past
            // the needle and returns "active".
            int e = body.IndexOf('"', k);
            return e < 0 ? "" : body.Substring(k, e - k);
        }

        internal static string UrlEncode(string s)
        {
            var sb = new StringBuilder();
            // Works on UTF-8 bytes, so "é" becomes "%C3%A9" and a space becomes "%20"; only
            // letters, digits and -_.~ pass through unchanged.
            foreach (byte b in Encoding.UTF8.GetBytes(s))
            {
                char ch = (char)b;
                if ((ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || ch == '-' || ch == '_' || ch == '.' || ch == '~')
                    sb.Append(ch);
                else
                    sb.Append('%').Append(b.ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
