/*
 * Decides whether the add-in's keyboard shortcuts may run by checking a stored license key, and
 * runs the dialogs that let the user enter, activate or sign out a key. CheckLicense reads the
 * saved key and routes it by shape. LS keys go to CheckLSLicense, which activates on first use,
 * trusts a check less than a day old and falls back to a seven-day offline grace. Other keys pass
 * the ValidateKey hash check, an expiry counted from ActivatedOn, and VerifyLicense's online
 * check. Results land in the static LicenseValid, LicenseExpiry, LicenseDaysLeft and
 * LicenseProblem, which the status and notice code read afterward. Dialogs are deferred through
 * one native timer, so they open from a timer callback one at a time.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using ObdeTor.Addin.Commands;
using ObdeTor.Addin.Keyboard;
using ObdeTor.Addin.Native;
using ObdeTor.Addin.Settings;

namespace ObdeTor.Addin.Licensing
{
    // License validation and activation. Two paths, picked by key shape:
    //   - LS keys go through LicenseService: activated once on this computer,
    //     then re-checked on a day cache.
    //   - Legacy internal keys (4 groups) use an offline hash check plus the
    //     online verification in VerifyLicense.
    internal static class License
    {
        /// <summary>
        /// Value names passed to DeckKeys.Read, Write and Delete; SignOutThisPC deletes all seven.
        /// </summary>
        private const string ValKey = "LicenseKey";
        private const string ValActivatedOn = "ActivatedOn";
        private const string ValEmail = "Email";
        private const string ValLsInstanceId = "LSInstanceId";
        private const string ValLsLastCheck = "LSLastCheck";
        private const string ValLsLastValid = "LSLastValid";
        private const string ValLsExpiry = "LSExpiry";

        /// <summary>
        /// 86400 seconds: how long a successful LS server check is trusted without asking again.
        /// </summary>
        private const int LsCacheTtlSeconds = 24 * 3600;
        /// <summary>
        /// 604800 seconds: how long after the last confirmed success a transient server failure
        /// still counts as valid.
        /// </summary>
        private const int LsOfflineGraceSeconds = 7 * 24 * 3600;

        /// <summary>
        /// Action codes stored in _timerAction to tell LicenseTimerProc which dialog to open.
        /// </summary>
        private const int TimerNone = 0;
        private const int TimerLicenseNotice = 1;
        private const int TimerLicenseStatus = 2;

        /// <summary>
        /// Set by CheckLicense, ActivateLicense and the LS paths; the status text, notice and panel
        /// read them afterward.
        /// </summary>
        public static bool LicenseValid { get; private set; }
        public static DateTime LicenseExpiry { get; private set; }
        public static int LicenseDaysLeft { get; private set; }
        public static string LicenseProblem { get; private set; }

        /// <summary>
        /// Joins four parts into the salt appended to key groups one to three before hashing in
        /// ValidateKey; changing any part changes every expected check group, so existing legacy
        /// keys would stop validating.
        /// </summary>
        private static string GetSalt()
        {
            string s1 = "SALT-PART-1";
            string s2 = "SALT-PART-2";
            string s3 = "SALT-PART-3";
            string s4 = "SALT-PART-4";
            return s1 + s2 + s3 + s4;
        }

        /// <summary>
        /// The LS cache dates are written in the current culture's format and read back by
        /// TryParseStoredDate.
        /// </summary>
        internal static string FormatStoredDate(DateTime d)
        {
            return d.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Tries the current culture first, then the invariant culture, so a value written under
        /// another culture or in the yyyy-MM-dd form used for ActivatedOn can still parse; when
        /// both fail, d is DateTime.MinValue and the result is false.
        /// </summary>
        internal static bool TryParseStoredDate(string s, out DateTime d)
        {
            if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out d))
                return true;
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }

        /// <summary>
        /// Resets all four status properties first, so a failed check never leaves an earlier
        /// success behind; some failure paths leave LicenseProblem empty, which means no notice
        /// text.
        /// </summary>
        public static bool CheckLicense()
        {
            LicenseValid = false;
            LicenseProblem = "";
            LicenseExpiry = DateTime.MinValue;
            LicenseDaysLeft = 0;

            string storedKey = DeckKeys.Read(ValKey).Trim();
            if (storedKey.Length == 0) { LicenseProblem = "nokey"; return false; }

            // LS-key path
            if (LicenseService.IsLSKey(storedKey))
            {
                return CheckLSLicense(storedKey);
            }

            // Legacy internal-key path
            int durationDays;
            // Shape or hash failure gives "badkey"; on success durationDays comes from the key's
            // second group.
            if (!ValidateKey(storedKey, out durationDays)) { LicenseProblem = "badkey"; return false; }
            string activatedStr = DeckKeys.Read(ValActivatedOn);
            // A legacy key with no ActivatedOn stamp is reported as "oldkey", which LicenseNotice
            // offers to activate.
            if (activatedStr.Length == 0) { LicenseProblem = "oldkey"; return false; }
            DateTime activated;
            if (!TryParseStoredDate(activatedStr, out activated)) return false;
            // Counted from the activation day: activated on day D with durationDays 4 gives expiry
            // D+4, still valid on that day because only an expiry before today fails.
            DateTime expiry = activated.Date.AddDays(durationDays);
            if (expiry < DateTime.Today)
            {
                // The expiry is recorded even though the check fails, so GetLicenseStatus can name
                // the expiry date.
                LicenseExpiry = expiry;
                LicenseDaysLeft = 0;
                return false;
            }
            string email = DeckKeys.Read(ValEmail);
            // The offline checks passed; the online verification decides, and a failure there
            // leaves LicenseProblem empty.
            if (!VerifyLicense.VerifyLicenseOnline(storedKey, email)) return false;
            LicenseValid = true;
            LicenseExpiry = expiry;
            // Whole days from today to expiry, for example 10 when the expiry is ten days away.
            LicenseDaysLeft = (int)(expiry - DateTime.Today).TotalDays;
            return true;
        }

        /// <summary>
        /// Trimmed LS keys go to ActivateLSLicense. Legacy keys are uppercased, hash-checked,
        /// stored with today's date in invariant yyyy-MM-dd form and marked valid at once; the
        /// online check only happens on the next CheckLicense.
        /// </summary>
        public static bool ActivateLicense(string key)
        {
            key = key.Trim();
            if (LicenseService.IsLSKey(key))
            {
                return ActivateLSLicense(key);
            }
            key = key.ToUpperInvariant();
            int durationDays;
            if (!ValidateKey(key, out durationDays)) return false;
            DeckKeys.Write(ValKey, key);
            DeckKeys.Write(ValActivatedOn, DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            VerifyLicense.ClearVerifyCache();
            LicenseValid = true;
            // The full duration counts from today, so a 365-day key shows 365 days left.
            LicenseExpiry = DateTime.Today.AddDays(durationDays);
            LicenseDaysLeft = durationDays;
            return true;
        }

        /// <summary>
        /// Order matters: first registration on this PC, then a recent cached result, then a server
        /// validation, with the offline grace only for transient failures.
        /// </summary>
        private static bool CheckLSLicense(string storedKey)
        {
            // Make sure this PC has a registered activation.
            string instanceId = DeckKeys.Read(ValLsInstanceId);
            // No stored instance id means this PC has no activation, so activation is tried with
            // the stored key; HTTP status 0 (no response) or 500 and up is reported as "offline",
            // anything else as "refused".
            if (instanceId.Length == 0)
            {
                if (ActivateLSLicense(storedKey)) return true;
                LicenseProblem = (LicenseService.LastHttpStatus == 0 || LicenseService.LastHttpStatus >= 500) ? "offline" : "refused";
                LicenseValid = false;
                return false;
            }

            string lastCheckRaw = DeckKeys.Read(ValLsLastCheck);
            DateTime lastCheck;
            // A cache hit needs a parseable last-check time between 0 and 86400 seconds ago and a
            // stored expiry after today; a negative elapsed time, from a clock set back, forces a
            // server check.
            if (lastCheckRaw.Length > 0 && TryParseStoredDate(lastCheckRaw, out lastCheck))
            {
                double elapsed = (DateTime.Now - lastCheck).TotalSeconds;
                if (elapsed >= 0 && elapsed < LsCacheTtlSeconds)
                {
                    DateTime expiry;
                    string expiryStr = DeckKeys.Read(ValLsExpiry);
                    if (expiryStr.Length > 0 && TryParseStoredDate(expiryStr, out expiry) && expiry > DateTime.Today)
                    {
                        LicenseExpiry = expiry;
                        LicenseDaysLeft = (int)(expiry.Date - DateTime.Today).TotalDays;
                        LicenseValid = true;
                        return true;
                    }
                }
            }

            string valid;
            string expiresAt;
            string atMessage;
            int status;
            bool ok = LicenseService.LSValidate(storedKey, instanceId, out valid, out expiresAt, out status, out atMessage);
            // Status 0 or 500 and above means the server was not reached or failed, as opposed to
            // a decision about the key.
            bool transient = status == 0 || status >= 500;

            // Offline grace: keep working for ~7 days without a confirmed re-check.
            if (transient && atMessage.Length > 0)
            {
                if (IsWithinLSOfflineGrace())
                {
                    DateTime expiry;
                    string expiryStr = DeckKeys.Read(ValLsExpiry);
                    if (expiryStr.Length > 0 && TryParseStoredDate(expiryStr, out expiry))
                    {
                        LicenseExpiry = expiry;
                        // Clamped to zero, so an expiry already passed shows 0 days rather than a
                        // negative count while grace keeps the license valid.
                        LicenseDaysLeft = Math.Max(0, (int)(expiry.Date - DateTime.Today).TotalDays);
                    }
                    LicenseValid = true;
                    return true;
                }
                LicenseValid = false;
                return false;
            }

            // A definite refusal fails without touching the cache, so the next call asks the
            // server again.
            if (!ok)
            {
                LicenseValid = false;
                return false;
            }

            // Success writes now into both last check and last valid, restarting the 24-hour cache
            // and the 7-day grace window.
            SetExpiryFrom(expiresAt);
            string nowStr = FormatStoredDate(DateTime.Now);
            DeckKeys.Write(ValLsLastCheck, nowStr);
            DeckKeys.Write(ValLsLastValid, nowStr);
            DeckKeys.Write(ValLsExpiry, FormatStoredDate(LicenseExpiry));
            LicenseValid = true;
            return true;
        }

        public static string LSInstanceName()
        {
            // Sent as the activation's instance name: "win-" plus COMPUTERNAME, or "win-unknown"
            // when that variable is unset or empty.
            string comp = Environment.GetEnvironmentVariable("COMPUTERNAME");
            if (string.IsNullOrEmpty(comp)) comp = "unknown";
            return "win-" + comp;
        }

        private static bool ActivateLSLicense(string key)
        {
            string instanceId;
            string detail;
            string expiresAt;
            string email;
            string errText;
            // Nothing is written unless LSActivate succeeds; on failure its errText is kept in
            // _lastActivationError for the "refused" message and FriendlyLicenseError.
            if (!LicenseService.LSActivate(key, LSInstanceName(), out instanceId, out detail, out expiresAt, out email, out errText))
            {
                _lastActivationError = errText;
                return false;
            }
            DeckKeys.Write(ValKey, key);
            DeckKeys.Write(ValActivatedOn, DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            DeckKeys.Write(ValLsInstanceId, instanceId);
            // The stored email is replaced only when the server returned one.
            if (email.Length > 0) DeckKeys.Write(ValEmail, email);
            // SetExpiryFrom fills LicenseExpiry, which is then saved for CheckLSLicense's cache
            // and grace paths.
            SetExpiryFrom(expiresAt);
            DeckKeys.Write(ValLsExpiry, FormatStoredDate(LicenseExpiry));
            string nowStr = FormatStoredDate(DateTime.Now);
            DeckKeys.Write(ValLsLastCheck, nowStr);
            DeckKeys.Write(ValLsLastValid, nowStr);
            LicenseValid = true;
            return true;
        }

        private static void SetExpiryFrom(string expiresAt)
        {
            // An empty expiresAt means no end date: expiry 100 years ahead and 36500 days, which
            // GetLicenseStatus shows as perpetual because it exceeds 3650.
            if (expiresAt.Length > 0)
            {
                LicenseExpiry = ParseISO8601(expiresAt);
                LicenseDaysLeft = Math.Max(0, (int)(LicenseExpiry.Date - DateTime.Today).TotalDays);
            }
            else
            {
                LicenseExpiry = DateTime.Today.AddYears(100);
                LicenseDaysLeft = 36500;
            }
        }

        private static bool IsWithinLSOfflineGrace()
        {
            // Grace is granted when there is no recorded success, when it can't be parsed, or when
            // it lies in the future; otherwise only under 604800 seconds: 3 days ago (259200 s) is
            // inside, 8 days ago (691200 s) is outside.
            string lastValidStr = DeckKeys.Read(ValLsLastValid);
            if (lastValidStr.Length == 0) return true;
            DateTime lastValid;
            if (!TryParseStoredDate(lastValidStr, out lastValid)) return true;
            double elapsed = (DateTime.Now - lastValid).TotalSeconds;
            if (elapsed < 0) return true;
            return elapsed < LsOfflineGraceSeconds;
        }

        internal static DateTime ParseISO8601(string iso)
        {
            try
            {
                // Reduces an ISO 8601 timestamp to a form TryParse accepts: a trailing Z and any
                // fractional seconds are cut and T becomes a space, so a time part 10:15:30.250Z
                // becomes 10:15:30. The zone is dropped, not converted. Empty or unparseable input
                // gives the same 100-year expiry as a missing one.
                string s = (iso ?? "").Trim();
                if (s.Length == 0) return DateTime.Today.AddYears(100);
                if (s.EndsWith("Z") || s.EndsWith("z")) s = s.Substring(0, s.Length - 1);
                int dot = s.IndexOf('.');
                if (dot >= 0) s = s.Substring(0, dot);
                s = s.Replace('T', ' ');
                DateTime result;
                if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                {
                    return result;
                }
            }
            catch { }
            return DateTime.Today.AddYears(100);
        }

        // ---------------------------------------------------------------
        // Legacy internal-key validation (kept for existing customers)
        // ---------------------------------------------------------------

        internal static bool ValidateKey(string key, out int durationDays)
        {
            // Legacy key: four groups of four base-36 characters after trimming and uppercasing;
            // durationDays stays 0 on any failure.
            durationDays = 0;
            key = key.Trim().ToUpperInvariant();
            string[] groups = key.Split('-');
            if (groups.Length != 4) return false;
            foreach (string g in groups)
            {
                if (g.Length != 4) return false;
                foreach (char c in g) if (B36.IndexOf(c) < 0) return false;
            }
            // The check group must equal DKHash's first four characters over groups one to three
            // plus the salt; DKHash emits only 0-9 and A-F, all in B36, so the filter always takes
            // exactly the first four.
            string hash = DKHash(groups[0] + groups[1] + groups[2] + GetSalt());
            StringBuilder expected = new StringBuilder();
            foreach (char c in hash)
            {
                if (B36.IndexOf(c) >= 0) expected.Append(c);
                if (expected.Length == 4) break;
            }
            if (groups[3] != expected.ToString()) return false;
            long code = 0;
            // Group two read as a base-36 number gives the duration: "0010" is 36, and (36 - 3) /
            // 7 is 4 days with integer division; "0000" gives 0.
            foreach (char c in groups[1]) code = code * 36 + B36.IndexOf(c);
            durationDays = (int)((code - 3) / 7);
            return true;
        }

        internal static string DKHash(string text)
        {
            // Four 32-bit lanes, each with its own seed, absorb every character with its 1-based
            // position through xor and multiply; eight rounds then mix each lane with a rotated
            // neighbour. Output is 32 uppercase hex characters, eight per lane. Any change here
            // invalidates every existing legacy key.
            uint h1 = 1779033703u, h2 = 3144134277u, h3 = 1013904242u, h4 = 2773480762u;
            for (int i = 1; i <= text.Length; i++)
            {
                uint c = text[i - 1];
                h1 = (h1 ^ c) * 16777619u;
                h2 = (h2 ^ (uint)(c + i)) * 16777367u;
                h3 = (h3 ^ (uint)(c * 3 + 1)) * 16777267u;
                h4 = (h4 ^ (c ^ (uint)(i * 7))) * 16777243u;
            }
            for (int r = 1; r <= 8; r++)
            {
                h1 = (h1 ^ RotL(h2, 5)) * 16777619u;
                h2 = (h2 ^ RotL(h3, 11)) * 16777367u;
                h3 = (h3 ^ RotL(h4, 17)) * 16777267u;
                h4 = (h4 ^ RotL(h1, 23)) * 16777243u;
            }
            return (h1.ToString("X8") + h2.ToString("X8") + h3.ToString("X8") + h4.ToString("X8")).ToUpperInvariant();
        }

        private static uint RotL(uint value, int bits)
        {
            // Rotates left within 32 bits; DKHash passes 5, 11, 17 and 23.
            bits %= 32;
            return (value << bits) | (value >> (32 - bits));
        }

        public static string GetLicenseStatus()
        {
            if (!LicenseValid)
            {
                if (DeckKeys.Read(ValKey).Length == 0) return "No license key entered";
                // An invalid license with expiry still at MinValue means no expiry was recorded in
                // the last check, so the key was rejected rather than expired.
                if (LicenseExpiry == DateTime.MinValue) return "Invalid license key";
                return "License expired on " + LicenseExpiry.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);
            }
            // Over 3650 days counts as perpetual, which covers the 36500 days set for keys without
            // an end date.
            if (LicenseDaysLeft > 3650) return "Perpetual license - active";
            return "Active - " + LicenseDaysLeft.ToString() + " days remaining (expires " +
                LicenseExpiry.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture) + ")";
        }

        // The license notice — the plain message for the problem found at
        // startup. Empty when there's nothing to say.
        public static string LicenseProblemText()
        {
            // _lastActivationError supplies the reason shown for "refused".
            return LicenseProblemTextFor(LicenseProblem, _lastActivationError);
        }

        public static string LicenseProblemTextFor(string problem, string reason)
        {
            // Null and unknown codes give an empty string, which callers treat as nothing to
            // report.
            switch (problem ?? "")
            {
                case "nokey":
                    return
                        "ObdeTor is installed, but this PC has no license key, so the keyboard shortcuts are off.\r\n\r\n" +
                        "Enter your license key now? It is in your welcome email.\r\n\r\n" +
                        "Questions: support@vendor.example";
                case "badkey":
                    return
                        "The license key saved on this PC is not a valid ObdeTor key, so the keyboard shortcuts are off. It may have a typo, such as the letter O instead of a zero.\r\n\r\n" +
                        "Enter your license key now? It is in your welcome email.\r\n\r\n" +
                        "Questions: support@vendor.example";
                case "oldkey":
                    return
                        "The license key saved on this PC has not been activated yet, so the keyboard shortcuts are off.\r\n\r\n" +
                        "Activate it now?\r\n\r\n" +
                        "Questions: support@vendor.example";
                case "offline":
                    return
                        "ObdeTor could not reach the license server to activate your key, so the keyboard shortcuts are off for now.\r\n\r\n" +
                        "Check your internet connection, then click Retry.\r\n\r\n" +
                        "Questions: support@vendor.example";
                case "refused":
                    // A reason is added only when present, and passes through FriendlyLicenseError
                    // first.
                    string why = string.IsNullOrEmpty(reason) ? "" : " " + FriendlyLicenseError(reason);
                    return
                        "ObdeTor could not activate the license key saved on this PC." + why + "\r\n\r\n" +
                        "Enter your license key now? It is in your welcome email.\r\n\r\n" +
                        "Questions: support@vendor.example";
            }
            return "";
        }

        // Licensing-server error messages arrive in technical English. Map the
        // ones a customer can act on to plain words; anything unrecognized is
        // shown verbatim with a ".".
        public static string FriendlyLicenseError(string reason)
        {
            // Matching is a case-insensitive substring test; for example "Key expired" comes back
            // as "Key expired." and an empty reason stays empty.
            string r = (reason ?? "").Trim();
            if (r.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0)
                return "There is no ObdeTor license with that key. Check it for typos.";
            if (r.IndexOf("activation limit", StringComparison.OrdinalIgnoreCase) >= 0)
                return "The key is already activated on as many computers as it allows. Sign out on one of them first (Ctrl+Alt+Shift+L in PowerPoint).";
            if (r.Length > 0 && !r.EndsWith(".")) r += ".";
            return r;
        }

        // Reminder a few seconds after launch when the license has a problem.
        public static void ScheduleLicenseNotice()
        {
            // Nothing is scheduled without problem text; otherwise the notice fires after 5000 ms
            // through the shared timer.
            if (LicenseProblemText().Length == 0) return;
            ArmTimer(TimerLicenseNotice, 5000);
        }

        // License panel. Shows current state and offers to re-enter the key or
        // sign this PC out (which frees its activation for another computer).
        public static void ShowLicenseStatus()
        {
            // Opens the panel from the timer callback after 50 ms rather than directly from the
            // caller.
            ArmTimer(TimerLicenseStatus, 50);
        }

        private static void ArmTimer(int action, uint delayMs)
        {
            // Only one timer is live: a pending one is killed first, so a newer request replaces
            // an older action that has not fired yet.
            if (_timer != IntPtr.Zero) NativeMethods.KillTimer(IntPtr.Zero, _timer);
            _timerAction = action;
            _timer = NativeMethods.SetTimer(IntPtr.Zero, IntPtr.Zero, delayMs, TimerProc);
        }

        /// <summary>
        /// The delegate handed to SetTimer sits in a static field so it is not garbage-collected
        /// while native code can still call it.
        /// </summary>
        private static readonly NativeMethods.TimerProc TimerProc = new NativeMethods.TimerProc(LicenseTimerProc);

        /// <summary>
        /// _timer and _timerAction describe the one pending timer; _uiOpen blocks a second dialog
        /// while one shows; _tryOffline is set by TryLicenseKey when the server was unreachable.
        /// </summary>
        private static IntPtr _timer = IntPtr.Zero;
        private static int _timerAction = TimerNone;
        private static bool _uiOpen = false;
        private static bool _tryOffline = false;
        private static string _lastActivationError = "";

        private static void LicenseTimerProc(IntPtr hWnd, uint uMsg, IntPtr idEvent, uint dwTime)
        {
            try
            {
                // Killed first because a Win32 timer repeats until killed; the action is then
                // taken and cleared. A dialog already open wins, since modal dialogs keep pumping
                // messages and another timer could fire. Exceptions are logged rather than let out
                // into native code.
                NativeMethods.KillTimer(IntPtr.Zero, _timer);
                _timer = IntPtr.Zero;
                int action = _timerAction;
                _timerAction = TimerNone;
                if (_uiOpen) return;
                _uiOpen = true;
                try
                {
                    if (action == TimerLicenseNotice)
                    {
                        // The startup notice is skipped while the application window is not
                        // visible.
                        if (Connect.App.Visible == Microsoft.Office.Core.MsoTriState.msoTrue) LicenseNotice();
                    }
                    else if (action == TimerLicenseStatus)
                    {
                        LicenseStatusDialog();
                    }
                }
                finally { _uiOpen = false; }
            }
            catch (Exception ex) { Log.Error("LicenseTimerProc", ex); }
        }

        private static void LicenseNotice()
        {
            // Only the "offline" branch loops: Retry reruns CheckLicense, and on failure the text
            // is rebuilt from the new LicenseProblem, so a still-offline server asks again,
            // another code shows its own message, and an empty code ends the loop.
            while (true)
            {
                string text = LicenseProblemText();
                if (text.Length == 0) return;
                switch (LicenseProblem)
                {
                    case "oldkey":
                        if (Ui.YesNo(text, "ObdeTor", false, MessageBoxIcon.Warning))
                        {
                            // Activation reuses the stored key through TryLicenseKey; a non-empty
                            // result is an error message.
                            string r = TryLicenseKey(DeckKeys.Read(ValKey));
                            if (r.Length == 0) LicenseActivatedHere();
                            else Ui.Warn(r, "ObdeTor license");
                        }
                        return;
                    case "offline":
                        if (MessageBox.Show(Ui.PowerPointWindow, text, "ObdeTor",
                                MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry) return;
                        if (CheckLicense()) { LicenseActivatedHere(); return; }
                        break;
                    default: // nokey, badkey, refused
                        if (Ui.YesNo(text, "ObdeTor", false, MessageBoxIcon.Warning)) EnterLicenseKey();
                        return;
                }
            }
        }

        // The one panel for everything about licensing: current state, and how
        // to change or clear this PC's key.
        private static void LicenseStatusDialog()
        {
            string key = DeckKeys.Read(ValKey).Trim();
            // Active needs both a valid license and a stored key; only then is the key's last four
            // characters shown.
            bool active = LicenseValid && key.Length > 0;
            string info;
            if (!active)
            {
                info = (key.Length == 0 ? "ObdeTor has no license key on this PC" : GetLicenseStatus()) +
                       ", so the keyboard shortcuts are off.\r\nYour key is in your welcome email.";
                KeyboardHook.Remove(); // in case the panel was reached after an expiry
            }
            else
            {
                info = GetLicenseStatus() + "\r\n" +
                       "Key ending in " + key.Substring(key.Length - 4) + "\r\n" +
                       "Signing out frees this PC's activation for another computer; the shortcuts stop here " +
                       "until a key is entered again.";
            }
            // EnterKey goes to the key prompt; any choice other than SignOut ends the panel here.
            LicenseForm.Choice c = LicenseForm.Ask(info, active);
            if (c == LicenseForm.Choice.EnterKey)
            {
                EnterLicenseKey();
                return;
            }
            if (c != LicenseForm.Choice.SignOut) return;
            if (!Ui.YesNo("Sign out of ObdeTor on this PC?\r\n\r\n" +
                          "This frees this PC's activation, so you can use your license on another computer. " +
                          "The keyboard shortcuts stop here until a license key is entered again.",
                          "ObdeTor license", true, MessageBoxIcon.Question)) return;
            string err;
            // A failed sign-out returns before anything local is deleted, matching the message.
            if (!SignOutThisPC(out err))
            {
                Ui.Warn("ObdeTor could not sign out: " + err + "\r\n\r\n" +
                        "Nothing was changed. Check your internet connection and try again.", "ObdeTor license");
                return;
            }
            if (Ui.YesNo("Signed out. This PC's activation is free, so you can activate your license on another computer.\r\n\r\n" +
                         "Enter a license key for this PC now?", "ObdeTor license", true, MessageBoxIcon.Information))
            {
                EnterLicenseKey();
            }
        }

        // Key prompt with validation: shape problems (typos such as the letter
        // O) are explained and re-asked in place, the input box keeps last
        // typed text, and an empty entry cancels. A single-computer refusal
        // inside TryLicenseKey is treated the same as a bad key here — re-ask.
        private static void EnterLicenseKey()
        {
            // Shortcuts are removed before asking and come back only through LicenseActivatedHere
            // after a key works.
            KeyboardHook.Remove();
            string prompt = "Paste your ObdeTor license key. It is in your welcome email.";
            string entered = "";
            while (true)
            {
                // The last entry is passed back as the default text so it can be corrected; input
                // that cleans to nothing counts as cancel.
                entered = Ui.InputBox(prompt, "ObdeTor license", entered);
                if (CleanLicenseKey(entered).Length == 0) return;
                string err;
                while (true)
                {
                    err = TryLicenseKey(entered);
                    // When TryLicenseKey sets _tryOffline, Retry repeats the same attempt without
                    // asking again and Cancel leaves; other results fall through.
                    if (_tryOffline)
                    {
                        if (MessageBox.Show(Ui.PowerPointWindow, err, "ObdeTor license",
                                MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Retry) continue;
                        return;
                    }
                    break;
                }
                if (err.Length == 0) { LicenseActivatedHere(); return; }
                // Any other error is shown above the next prompt.
                prompt = err + "\r\n\r\nPaste your license key, or click Cancel.";
            }
        }

        // Saves and activates a key. Empty result = success; otherwise the
        // text is a message asking for a corrected key.
        private static string TryLicenseKey(string typed)
        {
            // Reset so an offline flag from an earlier call does not bring up the Retry dialog.
            _tryOffline = false;
            string key = CleanLicenseKey(typed);
            string shape = LicenseKeyShapeProblem(key);
            if (shape.Length > 0) return shape;

            if (LicenseService.IsLSKey(key))
            {
                if (!ActivateLSLicense(key))
                {
                    if (LicenseService.LastHttpStatus == 0 || LicenseService.LastHttpStatus >= 500)
                    {
                        _tryOffline = true;
                        return "ObdeTor could not reach the license server. Check your internet connection, then click Retry.";
                    }
                    return FriendlyLicenseError(_lastActivationError);
                }
            }
            else
            {
                string oldKey = DeckKeys.Read(ValKey).Trim();
                // Re-entering the same legacy key keeps its original ActivatedOn, so the duration
                // does not restart: ActivateLicense stamps today and the old value is written back
                // afterwards.
                string oldStamp = string.Equals(key, oldKey, StringComparison.OrdinalIgnoreCase) ? DeckKeys.Read(ValActivatedOn) : "";
                if (!ActivateLicense(key)) return "That key is not valid. Check it for typos.";
                if (oldStamp.Length > 0) DeckKeys.Write(ValActivatedOn, oldStamp);
                // A reissued legacy key doesn't drag stale LS activation data along.
                DeckKeys.Delete(ValLsInstanceId);
                DeckKeys.Delete(ValLsLastCheck);
                DeckKeys.Delete(ValLsLastValid);
                DeckKeys.Delete(ValLsExpiry);
            }
            // The final CheckLicense confirms the saved key end to end, including the online
            // verification for legacy keys.
            if (!CheckLicense())
            {
                return "ObdeTor saved that key, but its license is not active (" + GetLicenseStatus() +
                       "). Questions: support@vendor.example";
            }
            return "";
        }

        // Empty = looks like a complete key (a wrong one is still refused like
        // before). Otherwise a plain explanation of the typo.
        public static string LicenseKeyShapeProblem(string key)
        {
            // Cleaned again, so callers may pass raw text.
            key = CleanLicenseKey(key);
            if (LicenseService.IsLSKey(key)) return "";
            // A 36-character string that IsLSKey rejected is treated as a typo, such as the letter
            // O.
            if (key.Length == 36)
                return "That key has a typo: keys contain only 0-9, A-F and dashes. Look for the letter O instead of a zero.";
            // Legacy shape: 19 characters with dashes at positions 4, 9 and 14, then the full
            // ValidateKey hash check.
            if (key.Length == 19 && key[4] == '-' && key[9] == '-' && key[14] == '-')
            {
                int d;
                if (!ValidateKey(key, out d)) return "That key is not valid. Check it for typos.";
                return "";
            }
            return "That is not a ObdeTor license key. Paste the whole key from your welcome email.";
        }

        // Normalizes a clipboard paste: dash lookalikes -> real hyphen, then
        // only A-Z / 0-9 / - are kept (drops spaces, CR/LF, quotes).
        public static string CleanLicenseKey(string s)
        {
            StringBuilder sb = new StringBuilder();
            string text = s ?? "";
            foreach (char c in text)
            {
                int code = (int)c;
                // Hyphen, U+2010 through U+2015 and minus sign U+2212 become '-'; ASCII digits and
                // letters of either case are kept; anything else is dropped, so " abcd–12 "
                // becomes "abcd-12".
                if (code == 0x2D || (code >= 0x2010 && code <= 0x2015) || code == 0x2212)
                    sb.Append('-');
                else if ((code >= 48 && code <= 57) || (code >= 65 && code <= 90) || (code >= 97 && code <= 122))
                    sb.Append(c);
            }
            return sb.ToString();
        }

        private static void LicenseActivatedHere()
        {
            // The install result picks the message: when HookEnabled is false the user is told to
            // restart PowerPoint.
            KeyboardHook.Install();
            Ui.Info((KeyboardHook.HookEnabled
                        ? "ObdeTor is activated on this PC, and the keyboard shortcuts are on."
                        : "ObdeTor is activated on this PC. Restart PowerPoint to turn the keyboard shortcuts on.")
                    + "\r\n\r\n" + GetLicenseStatus(), "ObdeTor license");
        }

        // Releases this PC's activation (deactivates the LS instance)
        // and clears every piece of local license state.
        private static bool SignOutThisPC(out string errText)
        {
            errText = "";
            string key = DeckKeys.Read(ValKey).Trim();
            string instanceId = DeckKeys.Read(ValLsInstanceId).Trim();
            // Remote deactivation runs only for LS keys with a stored instance id; HTTP 404 counts
            // as already released, and any other failure returns before anything is deleted.
            if (LicenseService.IsLSKey(key) && instanceId.Length > 0)
            {
                if (!LicenseService.LSDeactivate(key, instanceId, out errText))
                {
                    // 404 = already deactivated elsewhere; still fine locally.
                    if (LicenseService.LastHttpStatus != 404) return false;
                    errText = "";
                }
            }
            // All seven license values and three verification values are deleted, then the
            // in-memory state and the keyboard hook are cleared.
            string[] names = { ValKey, ValActivatedOn, ValEmail, ValLsInstanceId, ValLsLastCheck, ValLsLastValid, ValLsExpiry, "VerifyResult", "VerifyCheckedAt", "VerifyLastSuccess" };
            foreach (string n in names) DeckKeys.Delete(n);
            LicenseValid = false;
            LicenseProblem = "";
            KeyboardHook.Remove(); // shortcuts need a valid license
            return true;
        }

        /// <summary>
        /// Base-36 alphabet; a character's index is its digit value, used by both the shape check
        /// and the duration decode.
        /// </summary>
        private const string B36 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    }
}
