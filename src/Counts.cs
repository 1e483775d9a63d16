/*
 * Counts command uses per UTC day, keeps them in text fields stored with the deck, and builds the
 * count fields added to an update ping. Hit adds to in-memory tallies under Gate and arms a
 * one-shot 60-second native timer whose tick runs Flush, which merges the tallies into the stored
 * fields; PingFields flushes first so the ping sees everything. Until the user decides, only a
 * total of uses is kept, and once it reaches the threshold a 3-second timer opens a modeless
 * question whose answer goes through SetShare. A separate first-day record of day, commands and an
 * optional done flag counts commands on its own day, arms extra pings at milestone counts, and is
 * closed when a final ping gets a 204. Hit, SetShare, PingFields and ShareCounts call Load first;
 * Flush does nothing until Load has run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;

using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using Office = Microsoft.Office.Core;
using ComTypes = System.Runtime.InteropServices.ComTypes;

using ObdeTor.Addin.Commands;
using ObdeTor.Addin.Keyboard;
using ObdeTor.Addin.Licensing;
using ObdeTor.Addin.Native;
using ObdeTor.Addin.Settings;

namespace ObdeTor.Addin.Keyboard
{
    /// <summary>
    /// Per-command shortcut counts. After `AskAfterUses` uses the user is asked whether
    /// to share per-day counts; the question comes back no sooner than `AskAgainDays`
    /// days later. The choice lives in a deck field (`ShareCounts`: yes/no/unset). With
    /// yes the day's counts are flushed 60 s after a use, past days ride the update ping
    /// (at most `MaxDaysPerPing`), kept `KeepDays` days, deleted on opt-out. A first-day
    /// counter of commands run on the install day is sent alongside.
    /// </summary>
    internal static class Counts
    {
        /// <summary>
        /// Names of the fields read and written through DeckKeys: the choice, the per-day counts
        /// JSON, the running use total as invariant-culture text, the ask moment and the first-day
        /// record.
        /// </summary>
        private const string ValShare = "ShareCounts";
        private const string ValCounts = "Counts";
        private const string ValAskedAt = "ShareAskedAt";
        private const string ValUses = "UsesTotal";
        private const string ValPending = "ShareCountsPending";
        private const string ValFirstDay = "FirstDay";
        private const int AskAfterUses = 20;
        private const int AskAgainDays = 7;
        private const int KeepDays = 35;
        private const int MaxDaysPerPing = 7;

        /// <summary>
        /// Lock for the tallies, the choice and the first-day state, and for each read-modify-write
        /// of the stored fields.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Unflushed counts keyed by day and then command id, both ordinal, so iteration and
        /// serialization follow yyyy-MM-dd order; filled only while the choice is "yes".
        /// </summary>
        private static readonly SortedDictionary<string, SortedDictionary<string, int>> _pending =
            new SortedDictionary<string, SortedDictionary<string, int>>(StringComparer.Ordinal);
        private static string _share = "";          // "" unset, "yes", "no"
        private static DateTime _askNotBefore = DateTime.MinValue;
        /// <summary>
        /// The first-day count last read from or written to the stored record; Hit compares the sum
        /// with _fdPending against FirstDayMax and the milestones.
        /// </summary>
        private static int _fdStored;
        private static int _fdPending;
        /// <summary>
        /// Mirrors the record's done flag; with _fdDay empty there is no usable record and Hit
        /// counts no first-day commands.
        /// </summary>
        private static bool _fdDone;
        private static string _fdDay = "";
        /// <summary>
        /// A native timer holds only a function pointer, so each callback delegate is kept in a
        /// static field so it cannot be garbage collected while a timer is pending.
        /// </summary>
        private static readonly NativeMethods.TimerProc FirstDayProc = FirstDayTick;
        private static IntPtr _fdTimer = IntPtr.Zero;
        /// <summary>
        /// Uses seen while undecided since the last flush; added to _usesBase, the stored total, to
        /// decide when to ask.
        /// </summary>
        private static int _pendingUses;
        private static int _usesBase;
        /// <summary>
        /// Set at the start of Load so every later call returns at once.
        /// </summary>
        private static bool _loaded;
        private static readonly NativeMethods.TimerProc FlushProc = FlushTick;
        private static IntPtr _flushTimer = IntPtr.Zero;
        private static readonly NativeMethods.TimerProc AskProc = AskTick;
        private static IntPtr _askTimer = IntPtr.Zero;
        /// <summary>
        /// True while the 3-second ask timer is pending; _askOpen is true while the question is
        /// shown, and either blocks another ask.
        /// </summary>
        private static bool _askArmed;
        private static bool _askOpen;
        /// <summary>
        /// When set, no new ask is armed and a pending ask tick shows nothing.
        /// </summary>
        public static bool AskPaused;

        /// <summary>
        /// First-day counter start (UTC): an install id created before this moment gets
        /// no first-day counter.
        /// </summary>
        public static readonly DateTime FirstDayFrom = new DateTime(2026, 11, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Ceiling of the first-day command count.</summary>
        public const int FirstDayMax = 100000;

        /// <summary>
        /// First-day totals at which Hit arms an extra ping: the 1st, 10th and 25th command of the
        /// record's day.
        /// </summary>
        private static readonly int[] FirstDayPings = { 1, 10, 25 };

        /// <summary>The stored choice: "yes", "no", or "" when not yet decided.</summary>
        public static string ShareCounts
        {
            get
            {
                Load();
                return _share;
            }
        }

        public static void Load()
        {
            // Loading runs once; the lock keeps two first callers from reading the fields twice.
            lock (Gate)
            {
                if (_loaded) return;
                _loaded = true;
                // Trimmed and lower-cased, so " Yes " counts as "yes"; any other text means
                // undecided.
                _share = DeckKeys.Read(ValShare).Trim().ToLowerInvariant();
                if (_share != "yes" && _share != "no") _share = "";
                // A missing or unparseable total leaves _usesBase at 0, since TryParse sets its
                // output to 0 on failure.
                int.TryParse(DeckKeys.Read(ValUses), NumberStyles.Integer, CultureInfo.InvariantCulture, out _usesBase);
                DateTime askedAt;
                string askedRaw = DeckKeys.Read(ValAskedAt);
                // The next ask may come AskAgainDays after the stored moment; with none stored,
                // _askNotBefore stays at MinValue and an ask may be armed at once.
                if (askedRaw.Length > 0 && License.TryParseStoredDate(askedRaw, out askedAt))
                    _askNotBefore = askedAt.AddDays(AskAgainDays);
                // the old pending field is obsolete: drop it
                string oldField = DeckKeys.Read(ValPending);
                if (oldField.Length > 0) DeckKeys.Delete(ValPending);
                // A missing or malformed record leaves _fdDay empty, which turns first-day
                // counting off.
                ParseFirstDay(DeckKeys.Read(ValFirstDay), out _fdDay, out _fdStored, out _fdDone);
            }
        }

        private static string Today()
        {
            // Days are UTC calendar days, so they roll over at UTC midnight; in yyyy-MM-dd form
            // ordinal string comparison matches date order, which pruning and the ping fields rely
            // on.
            return Day(DateTime.UtcNow);
        }

        private static string Day(DateTime utc)
        {
            return utc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>One qualifying use of a command.</summary>
        public static void Hit(string countId)
        {
            // Bindings with a null or empty count id return here and are not counted.
            if (string.IsNullOrEmpty(countId)) return;
            Load();
            lock (Gate)
            {
                // With "yes" each use adds to today's per-command tally; with "no" no per-command
                // tally is kept.
                if (_share == "yes")
                {
                    string today = Today();
                    SortedDictionary<string, int> day;
                    if (!_pending.TryGetValue(today, out day))
                    {
                        day = new SortedDictionary<string, int>(StringComparer.Ordinal);
                        _pending[today] = day;
                    }
                    int c;
                    // A command not yet seen leaves c at 0, so its first use stores 1.
                    day.TryGetValue(countId, out c);
                    day[countId] = c + 1;
                    ArmFlush();
                }
                else if (_share == "")
                {
                    // While undecided only a total is kept; for example, a stored total of 18 plus
                    // 2 pending uses reaches AskAfterUses (20) and arms the ask.
                    _pendingUses++;
                    ArmFlush();
                    if (_usesBase + _pendingUses >= AskAfterUses) MaybeArmAsk();
                }

                // first-day counter: only on the install day, up to the ceiling
                if (_fdDay.Length > 0 && !_fdDone && _fdDay == Today()
                    && _fdStored + _fdPending < FirstDayMax)
                {
                    // Counting stops at FirstDayMax, once the record is done, and on any day other
                    // than the record's day, so only its own day counts. Example: 9 stored and 0
                    // pending, one use makes 10, a milestone, so a ping is armed.
                    _fdPending++;
                    ArmFlush();
                    if (Array.IndexOf(FirstDayPings, _fdStored + _fdPending) >= 0)
                        ArmFirstDayPing();
                }
            }
        }

        /// <summary>
        /// A milestone count: the first-day ping goes out 1.5 s later, after a flush,
        /// so the count lands in the request.
        /// </summary>
        private static void ArmFirstDayPing()
        {
            // An already scheduled ping absorbs further milestones; its flush will carry the
            // higher count.
            if (_fdTimer != IntPtr.Zero) return;
            // With no window the timer id is the return value, which the tick uses to kill the
            // timer so it fires once.
            _fdTimer = NativeMethods.SetTimer(
                IntPtr.Zero, IntPtr.Zero, 1500, FirstDayProc);
        }

        private static void FirstDayTick(IntPtr hWnd, uint uMsg, IntPtr idEvent, uint dwTime)
        {
            try
            {
                // The timer is killed first so it fires once; exceptions are logged, not passed
                // back into the native message loop.
                NativeMethods.KillTimer(IntPtr.Zero, _fdTimer);
                _fdTimer = IntPtr.Zero;
                Flush(); // this day's count lands in the request
                VerifyLicense.SendFirstDayPing();
            }
            catch (Exception ex)
            {
                Log.Error("Counts.FirstDayTick", ex);
            }
        }

        /// <summary>A new install id starts the first-day counter: today at 0.</summary>
        public static void OnNewInstallId()
        {
            // Before FirstDayFrom no record is started and the existing state is kept.
            string json = FirstDayNew(DateTime.UtcNow);
            if (json.Length == 0) return;
            // The new record replaces the old one, and pending first-day commands are dropped
            // because they belonged to the previous record.
            DeckKeys.Write(ValFirstDay, json);
            lock (Gate)
            {
                ParseFirstDay(json, out _fdDay, out _fdStored, out _fdDone);
                _fdPending = 0;
            }
            Log.Info("first-day number: started " + json);
        }

        private static void ArmFlush()
        {
            // One flush timer at a time: the first use of a burst sets the deadline, so uses at 0
            // s and 50 s are both written by the flush at 60 s.
            if (_flushTimer != IntPtr.Zero) return;
            _flushTimer = NativeMethods.SetTimer(IntPtr.Zero, IntPtr.Zero, 60000, FlushProc);
        }

        private static void FlushTick(IntPtr hWnd, uint uMsg, IntPtr idEvent, uint dwTime)
        {
            try
            {
                NativeMethods.KillTimer(IntPtr.Zero, _flushTimer);
                _flushTimer = IntPtr.Zero;
                Flush();
            }
            catch (Exception ex)
            {
                Log.Error("Counts.FlushTick", ex);
            }
        }

        /// <summary>Merge the in-memory counts and uses count into the deck-saved fields.</summary>
        public static void Flush()
        {
            lock (Gate)
            {
                // Before Load has read the fields there is nothing to merge into, so nothing is
                // written.
                if (!_loaded) return;
                if (_pending.Count > 0)
                {
                    if (_share == "yes")
                    {
                        // flush runs only on the saving branch — off/undecided don't write
                        SortedDictionary<string, SortedDictionary<string, int>> merged =
                            Parse(DeckKeys.Read(ValCounts));
                        foreach (KeyValuePair<string, SortedDictionary<string, int>> dayPair in _pending)
                        {
                            SortedDictionary<string, int> mergedDay;
                            if (!merged.TryGetValue(dayPair.Key, out mergedDay))
                            {
                                mergedDay = new SortedDictionary<string, int>(StringComparer.Ordinal);
                                merged[dayPair.Key] = mergedDay;
                            }
                            foreach (KeyValuePair<string, int> cmd in dayPair.Value)
                            {
                                int c;
                                mergedDay.TryGetValue(cmd.Key, out c);
                                mergedDay[cmd.Key] = c + cmd.Value;
                            }
                        }
                        // Each flush also drops days older than KeepDays before writing.
                        Prune(merged, Today());
                        DeckKeys.Write(ValCounts, Serialize(merged));
                    }
                    // Pending counts are cleared whether or not they were written.
                    _pending.Clear();
                }
                if (_pendingUses > 0)
                {
                    int uses;
                    // The stored total is re-read and the pending uses added; _usesBase then
                    // equals the newly stored total.
                    int.TryParse(DeckKeys.Read(ValUses), NumberStyles.Integer, CultureInfo.InvariantCulture, out uses);
                    _usesBase = uses + _pendingUses;
                    _pendingUses = 0;
                    DeckKeys.Write(ValUses, _usesBase.ToString(CultureInfo.InvariantCulture));
                }
                if (_fdPending > 0)
                {
                    string day;
                    int existing;
                    bool done;
                    // Pending first-day commands are written only while the stored record is open
                    // and still for the same day; otherwise they are discarded. The sum is capped
                    // at FirstDayMax.
                    if (ParseFirstDay(DeckKeys.Read(ValFirstDay), out day, out existing, out done)
                        && !done && day == _fdDay)
                    {
                        existing = Math.Min(existing + _fdPending, FirstDayMax);
                        DeckKeys.Write(ValFirstDay, FirstDayJson(day, existing, false));
                        _fdStored = existing;
                    }
                    _fdPending = 0;
                }
            }
        }

        /// <summary>
        /// Arms the ask 3 s out, unless paused, already armed or open, or asked too recently.
        /// </summary>
        private static void MaybeArmAsk()
        {
            if (AskPaused || _askArmed || _askOpen) return;
            if (DateTime.Now < _askNotBefore) return; // the local clock, not the UTC day
            _askArmed = true;
            // AskTick checks the conditions again after the 3-second delay before showing
            // anything.
            _askTimer = NativeMethods.SetTimer(IntPtr.Zero, IntPtr.Zero, 3000, AskProc);
        }

        private static void AskTick(IntPtr hWnd, uint uMsg, IntPtr idEvent, uint dwTime)
        {
            try
            {
                NativeMethods.KillTimer(IntPtr.Zero, _askTimer);
                _askTimer = IntPtr.Zero;
                _askArmed = false;
                // The choice or the pause may change during the delay; if the application is not
                // visible or a slide show is running, nothing is shown, and a later use while
                // undecided arms the ask again.
                if (AskPaused || _askOpen || ShareCounts != "") return;
                if (Connect.App.Visible != Office.MsoTriState.msoTrue) return;
                if (Connect.App.SlideShowWindows.Count > 0) return;
                _askOpen = true;
                // Marked as asked before the form opens, so closing it without an answer still
                // holds the next ask back for AskAgainDays.
                MarkAsked();
                // Yes and no go through SetShare; the third callback, for closing without a
                // choice, only clears _askOpen.
                AskForm.ShowModeless(delegate { SetShare(true); _askOpen = false; },
                                     delegate { SetShare(false); _askOpen = false; },
                                     delegate { _askOpen = false; });
            }
            catch (Exception ex)
            {
                Log.Error("Counts.AskTick", ex);
                // A failure while opening leaves the ask closed, so a later use can arm it again.
                _askOpen = false;
            }
        }

        private static void MarkAsked()
        {
            // Local time is stored and compared, matching the local-clock check in MaybeArmAsk; an
            // ask now holds the next one back for seven days.
            DateTime nowDt = DateTime.Now;
            _askNotBefore = nowDt.AddDays(AskAgainDays);
            DeckKeys.Write(ValAskedAt, License.FormatStoredDate(nowDt));
        }

        /// <summary>The choice: on = share counts, off = delete the stored counts.</summary>
        public static void SetShare(bool on)
        {
            Load();
            lock (Gate)
            {
                // Yes keeps any stored counts; no clears both the pending and the stored counts.
                if (on)
                {
                    _share = "yes";
                    DeckKeys.Write(ValShare, "yes");
                }
                else
                {
                    _share = "no";
                    DeckKeys.Write(ValShare, "no");
                    _pending.Clear();
                    DeckKeys.Delete(ValCounts);
                }
                // Either choice restarts the AskAgainDays wait.
                MarkAsked();
            }
            Log.Info("shortcut counts: " + (on ? "on" : "off"));
        }

        /// <summary>The count and first-day fields of one update ping.</summary>
        public static string PingFields()
        {
            Load();
            // Flushed first so the stored counts and first-day record include the in-memory
            // tallies.
            Flush();
            lock (Gate)
            {
                string today = Today();
                // Counts are read only when sharing. The result starts with a comma so it can be
                // appended to a JSON object, and it is empty when undecided with no first-day
                // record to send.
                return PingFieldsFor(_share,
                        _share == "yes" ? DeckKeys.Read(ValCounts) : "", today)
                    + FirstDayFieldsFor(DeckKeys.Read(ValFirstDay), today);
            }
        }

        /// <summary>True when the first-day count is for a past day and not yet acknowledged.</summary>
        public static bool FirstDayIsFinal()
        {
            return FirstDayFinalFor(DeckKeys.Read(ValFirstDay), Today());
        }

        /// <summary>A 204 for the final first-day ping marks the counter done.</summary>
        public static void PingSent(int status, bool firstDayFinal)
        {
            // Only a 204 for a ping sent as final closes the record; any other status leaves it
            // open for the next ping.
            if (!firstDayFinal || status != 204) return;
            lock (Gate)
            {
                string cur = DeckKeys.Read(ValFirstDay);
                string next = FirstDayAnswered(cur, status, true);
                // A done or unreadable record comes back unchanged, and then nothing is written.
                if (next == cur) return;
                DeckKeys.Write(ValFirstDay, next);
                // Re-parsing sets _fdDone, which stops Hit from counting more first-day commands.
                ParseFirstDay(next, out _fdDay, out _fdStored, out _fdDone);
            }
            Log.Info("first-day number: the site has it");
        }

        /// <summary>A fresh first-day field for the given moment, or "" before FirstDayFrom.</summary>
        public static string FirstDayNew(DateTime nowUtc)
        {
            // The negated comparison returns "" for any moment before FirstDayFrom.
            if (!(nowUtc >= FirstDayFrom)) return "";
            return FirstDayJson(Day(nowUtc), 0, false);
        }

        /// <summary>Adds n commands to today's count; milestones lists the ping counts passed.</summary>
        public static string FirstDayAdd(string json, string today, int n, out string milestones)
        {
            milestones = "";
            string day;
            int commands;
            bool done;
            // A record that is unreadable, done or for another day comes back unchanged, with null
            // turned into "".
            if (!ParseFirstDay(json, out day, out commands, out done) || done || day != today)
                return json ?? "";
            // Adds one at a time so each milestone passed is noted; for example, 8 commands plus n
            // = 3 gives 11 and milestones "10".
            for (int k = 0; k < n && commands < FirstDayMax; k++)
            {
                commands++;
                if (Array.IndexOf(FirstDayPings, commands) >= 0)
                    milestones = milestones + (milestones.Length > 0 ? "," : "")
                        + commands.ToString(CultureInfo.InvariantCulture);
            }
            return FirstDayJson(day, commands, false);
        }

        public static string FirstDayFieldsFor(string json, string today)
        {
            string day;
            int commands;
            bool done;
            // The record is sent for today and for past days, but not once done and not for a day
            // after today.
            if (!ParseFirstDay(json, out day, out commands, out done) || done
                || string.CompareOrdinal(day, today) > 0)
                return "";
            // Example: day D with 12 commands gives ,"firstDay":{"day":"D","commands":12}.
            return ",\"firstDay\":{\"day\":\"" + day + "\",\"commands\":"
                + commands.ToString(CultureInfo.InvariantCulture) + "}";
        }

        public static bool FirstDayFinalFor(string json, string today)
        {
            string day;
            int commands;
            bool done;
            // Final means the record's day has passed, so its count can no longer grow.
            return ParseFirstDay(json, out day, out commands, out done) && !done
                && string.CompareOrdinal(day, today) < 0;
        }

        public static string FirstDayAnswered(string json, int status, bool final)
        {
            string day;
            int commands;
            bool done;
            // Example: an open record with 12 commands and final with 204 becomes the same record
            // with ,"done":true added; any other status leaves it unchanged.
            if (!final || status != 204 || !ParseFirstDay(json, out day, out commands, out done) || done)
                return json ?? "";
            return FirstDayJson(day, commands, true);
        }

        internal static string FirstDayJson(string day, int commands, bool done)
        {
            // Produces {"day":"D","commands":n}, plus ,"done":true when done, in the shape
            // ParseFirstDay scans for.
            return "{\"day\":\"" + day + "\",\"commands\":" + commands.ToString(CultureInfo.InvariantCulture)
                + (done ? ",\"done\":true" : "") + "}";
        }

        internal static bool ParseFirstDay(string json, out string day, out int commands, out bool done)
        {
            day = "";
            commands = 0;
            done = false;
            // Scans for fixed substrings instead of parsing JSON; any missing part returns false
            // with empty outputs.
            if (string.IsNullOrEmpty(json)) return false;
            int dayAt = json.IndexOf("\"day\":\"", StringComparison.Ordinal);
            // The day marker is 7 characters and the date 10, so 17 characters from the marker
            // must fit in the text.
            if (dayAt < 0 || dayAt + 17 > json.Length) return false;
            string dayText = json.Substring(dayAt + 7, 10);
            if (!IsDay(dayText)) return false;
            int commandsAt = json.IndexOf("\"commands\":", StringComparison.Ordinal);
            if (commandsAt < 0) return false;
            // 11 is the length of the quoted commands key with its colon; only the digits right
            // after it are read.
            int start = commandsAt + 11;
            int end = start;
            while (end < json.Length && json[end] >= '0' && json[end] <= '9') end++;
            int value;
            // No digits, or more than int can hold, makes the record unreadable; a value above
            // FirstDayMax is clamped instead.
            if (end == start || !int.TryParse(json.Substring(start, end - start), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out value))
                return false;
            day = dayText;
            commands = Math.Min(value, FirstDayMax);
            // Done is set by the literal "done":true anywhere in the text.
            done = json.IndexOf("\"done\":true", StringComparison.Ordinal) >= 0;
            return true;
        }

        public static string PingFieldsFor(string shareCounts, string countsJson, string today)
        {
            // "yes" adds the past counts; "no" reports the opt-out without counts; undecided adds
            // nothing.
            if (shareCounts == "yes")
                return ",\"shareCounts\":true,\"counts\":" + CountsForPing(countsJson, today);
            if (shareCounts == "no")
                return ",\"shareCounts\":false";
            return "";
        }

        /// <summary>The most recent past days (not today), at most MaxDaysPerPing.</summary>
        public static string CountsForPing(string countsJson, string today)
        {
            SortedDictionary<string, SortedDictionary<string, int>> all = Parse(countsJson);
            List<string> days = new List<string>();
            // Today is left out because its counts can still grow.
            foreach (string day in all.Keys)
                if (string.CompareOrdinal(day, today) < 0) days.Add(day);
            days.Sort(StringComparer.Ordinal);
            // Newest first so the limit keeps the most recent days; ten past days send the latest
            // seven, which the sorted map puts back in date order.
            days.Reverse();
            SortedDictionary<string, SortedDictionary<string, int>> sent =
                new SortedDictionary<string, SortedDictionary<string, int>>(StringComparer.Ordinal);
            for (int k = 0; k < days.Count && k < MaxDaysPerPing; k++)
                sent[days[k]] = all[days[k]];
            return Serialize(sent);
        }

        public static string PruneCounts(string countsJson, string today)
        {
            // A parse, prune and serialize round trip, so malformed entries are dropped as well.
            SortedDictionary<string, SortedDictionary<string, int>> counts = Parse(countsJson);
            Prune(counts, today);
            return Serialize(counts);
        }

        private static void Prune(SortedDictionary<string, SortedDictionary<string, int>> counts, string today)
        {
            DateTime todayDt;
            // An unparseable today leaves the counts untouched.
            if (!DateTime.TryParseExact(today, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out todayDt))
                return;
            // With KeepDays 35, a day 35 days back is kept and one 36 days back is removed.
            string oldest = todayDt.AddDays(-KeepDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Collected first because a SortedDictionary cannot be changed while it is being
            // enumerated.
            List<string> drop = new List<string>();
            foreach (string day in counts.Keys)
                if (string.CompareOrdinal(day, oldest) < 0) drop.Add(day);
            foreach (string day in drop)
                counts.Remove(day);
        }

        private static bool IsDay(string s)
        {
            // Checks shape only: four digits, dash, two digits, dash, two digits; month and day
            // ranges are not checked.
            if (s.Length != 10 || s[4] != '-' || s[7] != '-') return false;
            for (int k = 0; k < 10; k++)
            {
                if (k == 4 || k == 7) continue;
                if (s[k] < '0' || s[k] > '9') return false;
            }
            return true;
        }

        public static bool IsCommandId(string s)
        {
            // A letter first, then up to 40 ASCII letters, digits, underscores or dashes;
            // "Align_Left-2" passes, "2Up" and "a b" fail.
            if (string.IsNullOrEmpty(s) || s.Length > 40) return false;
            if ((s[0] < 'A' || s[0] > 'Z') && (s[0] < 'a' || s[0] > 'z')) return false;
            foreach (char ch in s)
            {
                bool ok = (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z')
                    || (ch >= '0' && ch <= '9') || ch == '_' || ch == '-';
                if (!ok) return false;
            }
            return true;
        }

        internal static string Serialize(SortedDictionary<string, SortedDictionary<string, int>> counts)
        {
            // Keys and numbers are written as they are, without escaping; a day with no commands
            // is left out, so an empty map gives {}.
            StringBuilder sb = new StringBuilder("{");
            bool firstDay = true;
            foreach (KeyValuePair<string, SortedDictionary<string, int>> dayPair in counts)
            {
                if (dayPair.Value.Count == 0) continue;
                if (!firstDay) sb.Append(',');
                firstDay = false;
                sb.Append('"').Append(dayPair.Key).Append("\":{");
                bool firstCmd = true;
                foreach (KeyValuePair<string, int> cmd in dayPair.Value)
                {
                    if (!firstCmd) sb.Append(',');
                    firstCmd = false;
                    sb.Append('"').Append(cmd.Key).Append("\":").Append(cmd.Value.ToString(CultureInfo.InvariantCulture));
                }
                sb.Append('}');
            }
            return sb.Append('}').ToString();
        }

        /// <summary>
        /// Reads {"yyyy-MM-dd":{"Command":n,...},...}; invalid days, ids and counts are skipped.
        /// </summary>
        internal static SortedDictionary<string, SortedDictionary<string, int>> Parse(string json)
        {
            SortedDictionary<string, SortedDictionary<string, int>> result =
                new SortedDictionary<string, SortedDictionary<string, int>>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(json)) return result;
            try
            {
                int i = 0;
                int n = json.Length;
                // Both local functions share the cursor i with the loops below; skipWs reports
                // whether any text remains.
                Func<bool> skipWs = () =>
                {
                    while (i < n && char.IsWhiteSpace(json[i])) i++;
                    return i < n;
                };
                Func<string> readString = () =>
                {
                    // A string ends at the next quote; escape sequences are not interpreted.
                    if (!skipWs() || json[i] != '"') return null;
                    i++;
                    int start = i;
                    while (i < n && json[i] != '"') i++;
                    if (i >= n) return null;
                    string s = json.Substring(start, i - start);
                    i++;
                    return s;
                };
                if (!skipWs() || json[i] != '{') return result;
                i++;
                // Stray commas between days are skipped; a malformed day entry ends parsing and
                // keeps what was read so far.
                while (skipWs() && json[i] != '}')
                {
                    if (json[i] == ',')
                    {
                        i++;
                        continue;
                    }
                    string day = readString();
                    if (day == null || !skipWs() || json[i] != ':') break;
                    i++;
                    if (!skipWs() || json[i] != '{') break;
                    i++;
                    SortedDictionary<string, int> cmds = new SortedDictionary<string, int>(StringComparer.Ordinal);
                    while (skipWs())
                    {
                        if (json[i] == '}')
                        {
                            i++;
                            break;
                        }
                        if (json[i] == ',')
                        {
                            i++;
                            continue;
                        }
                        string id = readString();
                        // A key not followed by a colon moves i to the end, which ends both loops.
                        if (id == null || !skipWs() || json[i] != ':')
                        {
                            i = n;
                            break;
                        }
                        i++;
                        if (!skipWs()) break;
                        int numStart = i;
                        while (i < n && json[i] >= '0' && json[i] <= '9') i++;
                        int count;
                        // Zero counts, int overflow and ids failing IsCommandId are skipped while
                        // parsing continues.
                        if (i > numStart
                            && int.TryParse(json.Substring(numStart, i - numStart), NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                            && count > 0 && IsCommandId(id))
                            cmds[id] = count;
                    }
                    // A day is kept only with a valid date and at least one kept command; a
                    // repeated day or id replaces the earlier one.
                    if (IsDay(day) && cmds.Count > 0) result[day] = cmds;
                }
            }
            catch
            {
            }
            // Any exception is swallowed and the entries gathered before it are returned.
            return result;
        }
    }
}
