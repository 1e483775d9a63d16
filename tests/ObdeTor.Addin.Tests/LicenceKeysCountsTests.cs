using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Core;
using ObdeTor.Addin.Keyboard;
using ObdeTor.Addin.Native;
using ObdeTor.Addin.Settings;
using Xunit;

namespace ObdeTor.Addin.Tests
{
    /// <summary>Licence, keyboard shortcuts, usage counts, About and the automation object.</summary>
    [Collection("addin")]
    public sealed class LicenceKeysCountsTests : IDisposable
    {
        private const string OKey = "3f2b8c1O-4d5e-4a6b-9c7d-1e2f3a4b5c6d";    // a letter O for a zero
        private const string LsKey = "3f2b8c10-4d5e-4a6b-9c7d-1e2f3a4b5c6d";   // well shaped: goes to the server
        private const string NoKeyPanel = "ObdeTor license: ObdeTor has no license key on this PC, so the keyboard shortcuts are off.\r\nYour key is in your welcome email. Share anonymous shortcut counts (daily totals per command, nothing else)";
        private const string Prompt = "ObdeTor license: Paste your ObdeTor license key. It is in your welcome email. ";
        private const string Offline = "ObdeTor license: ObdeTor could not reach the license server. Check your internet connection, then click Retry.";
        private static readonly string UtcToday = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        private readonly AddinHost _host;
        private IAsyncResult _r;   // the work whose dialogs a test answers; left open by a failure, closed after it

        public LicenceKeysCountsTests(AddinHost host)
        {
            _host = host;
            _host.NewDeck();
        }

        public void Dispose()
        {
            // Finishes work a failing test left open so its dialogs do not block the next test.
            // Errors here are dropped so they do not hide the test's own failure.
            if (_r != null && !_r.IsCompleted) try { _host.Finish(_r); } catch { }
        }

        private void Visible() { _host.Ui(() => _host.App.Visible = MsoTriState.msoTrue); }

        private Form[] AskForms() { return _host.Forms().Where(f => f.Text == "Help decide what we build next?").ToArray(); }

        /// <summary>Fires the due timers while PowerPoint is visible; the start's licence notice, if still due, is answered No.</summary>
        private void PumpVisible()
        {
            _r = _host.BeginPump();
            // Any licence notice still due is answered No until no dialog remains.
            for (string d; (d = _host.NextDialog(_r)) != null; _host.Answer("No"))
                Assert.StartsWith("ObdeTor: ObdeTor is installed, but this PC has no license key", d);
            _host.Finish(_r);
        }

        /// <summary>The sharing choice as on a fresh install: undecided, never asked, no uses, no ask due (settings and memory).</summary>
        private static void Undecided()
        {
            // Clears the stored choice and counts.
            foreach (string v in new[] { "ShareCounts", "ShareAskedAt", "Counts", "UsesTotal" }) DeckKeys.Delete(v);
            Func<string, FieldInfo> field = name => typeof(Counts).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
            // Stops a pending ask timer, then resets Counts' static state by reflection so Load
            // reads it afresh.
            NativeMethods.KillTimer(IntPtr.Zero, (IntPtr)field("_askTimer").GetValue(null));
            foreach (var f in new[] { ("_loaded", (object)false), ("_askArmed", false), ("_askNotBefore", DateTime.MinValue), ("_pendingUses", 0) })
                field(f.Item1).SetValue(null, f.Item2);
            Counts.Load();
        }

        [Fact]
        public void StartWithNoKeyPingsAndTheNoticeAsksForAKeyAnEmptyOneCancels()
        {
            // Removing the stored ping day makes the restart ping again.
            DeckKeys.Delete("UsagePingDay");
            _host.Restart();
            Visible();
            Thread.Sleep(4000);
            Assert.True(_host.Finish(_host.BeginPump()));   // the notice comes 5 s after the check, not sooner
            string notice = null;
            // Polls for up to 6 s, every 100 ms.
            for (int i = 0; i < 60 && notice == null; i++) { Thread.Sleep(100); notice = _host.NextDialog(_r = _host.BeginPump()); }

            Assert.StartsWith("ObdeTor: ObdeTor is installed, but this PC has no license key, so the keyboard shortcuts are off.", notice);
            // The ping day is stored as the local date, not UTC.
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), DeckKeys.Read("UsagePingDay"));
            Assert.False(_host.Automation.HookEnabled);
            _host.Answer("Yes");
            Assert.Equal(Prompt, _host.NextDialog(_r));
            // A key that is only whitespace counts as none entered.
            _host.Answer("OK", " \r\n");
            Assert.True(_host.Finish(_r));
            Assert.Equal("No license key entered", _host.Automation.GetLicenseStatus());
        }

        [Fact]
        public void LicenseButtonShowsTheStatusItsShareBoxAndTheKeyPrompt()
        {
            try
            {
                Assert.True(_host.Click("ss_x_license"));
                Thread.Sleep(100);
                _r = _host.BeginPump();
                Assert.Equal(NoKeyPanel, _host.NextDialog(_r));
                // The licence panel opened last holds the sharing checkbox.
                CheckBox share = _host.Ui(() => _host.Forms().Last(f => f.Text == "ObdeTor license").Controls.OfType<CheckBox>().Single());
                _host.Ui(() => share.Checked = true);
                // Ticking the box stores the choice at once.
                Assert.Equal("yes", _host.Automation.ShareCounts);
                _host.Ui(() => share.Checked = false);
                Assert.Equal("no", _host.Automation.ShareCounts);

                _host.Answer("Enter license key");
                Assert.Equal(Prompt, _host.NextDialog(_r));
                _host.Answer("OK", OKey);
                // A key with a letter O is rejected before any server call. The prompt repeats
                // with the typed key.
                Assert.Equal("ObdeTor license: That key has a typo: keys contain only 0-9, A-F and dashes. Look for the letter O instead of a zero."
                    + "\r\n\r\nPaste your license key, or click Cancel. " + OKey, _host.NextDialog(_r));
                _host.Answer("OK", LsKey);
                // A well-shaped key goes to the server. Offline, Retry gets the same box again.
                Assert.Equal(Offline, _host.NextDialog(_r));
                _host.Answer("Retry");
                Assert.Equal(Offline, _host.NextDialog(_r));
                _host.Answer("Cancel");
                Assert.True(_host.Finish(_r));
                // Cancelling stores no key.
                Assert.Equal("", DeckKeys.Read("LicenseKey"));
            }
            finally { _host.Ui(Undecided); }
        }

        [Fact]
        public void ChordsRunTheirCommandOnceTheHookIsOnAndOthersPassOn()
        {
            var a = _host.Box("A", 120, 100, 50, 40);
            var b = _host.Box("B", 300, 200, 80, 40);
            _host.Select(a, b);
            try
            {
                Assert.False(_host.Key(Keys.Control | Keys.Alt, 0x25));   // no licence, no hook: PowerPoint's key
                // With no hook, B is not moved.
                Assert.Equal(300f, b.Left);

                Assert.True(_host.Automation.SetKeyboardHook(true));
                Assert.True(_host.Key(Keys.Control | Keys.Alt, 0x25));    // Ctrl+Alt+Left aligns left, swallowed
                Assert.Equal(120f, a.Left);
                Assert.Equal(120f, b.Left);
                Assert.False(_host.Key(Keys.Control | Keys.Alt, 'Q'));    // unbound
            }
            finally { _host.Automation.SetKeyboardHook(false); }
        }

        [Fact]
        public void AHeldCtrlAltShiftChordRunsOnceAndTheUnlicensedPanelTakesTheHookOff()
        {
            try
            {
                Assert.True(_host.Automation.SetKeyboardHook(true));
                Assert.True(_host.Key(Keys.Control | Keys.Alt | Keys.Shift, 'L', repeat: true));   // swallowed, not run
                Thread.Sleep(100);
                // The repeat ran nothing, so the pump ends without a dialog.
                Assert.True(_host.Finish(_host.BeginPump()));

                Assert.True(_host.Key(Keys.Control | Keys.Alt | Keys.Shift, 'L'));
                Thread.Sleep(100);
                _r = _host.BeginPump();
                Assert.Equal(NoKeyPanel, _host.NextDialog(_r));
                _host.Answer("Close");
                Assert.True(_host.Finish(_r));
                // The unlicensed panel switches the hook off.
                Assert.False(_host.Automation.HookEnabled);
            }
            finally { _host.Automation.SetKeyboardHook(false); }
        }

        [Fact]
        public void TwentyUsesBringTheShareQuestionAndSharingKeepsTodaysCounts()
        {
            _host.Select(_host.Box("A", 120, 100, 50, 40), _host.Box("B", 300, 200, 80, 40));
            // Kept so the finally block can restore it.
            bool paused = _host.Automation.AskPaused;
            try
            {
                _host.Ui(Undecided);
                _host.Automation.AskPaused = false;
                Visible();
                // 19 uses must not bring the question. The 3.1 s wait lets the due timers fire.
                for (int i = 0; i < 19; i++) _host.Click("ss_align_left");
                Thread.Sleep(3100);
                PumpVisible();
                Assert.Empty(AskForms());

                // The 20th use brings the question.
                _host.Click("ss_align_left");
                Thread.Sleep(3100);
                PumpVisible();
                Form ask = AskForms().Single();
                _host.Ui(() => ask.Controls.OfType<Button>().Single(x => x.Text == "Share counts").PerformClick());
                Assert.Equal("yes", DeckKeys.Read("ShareCounts"));
                Assert.Empty(AskForms());

                _host.Click("ss_align_left");
                _host.Automation.SetKeyboardHook(true);
                _host.Key(Keys.Control | Keys.Alt, 0x27);   // Ctrl+Alt+Right
                string ping = _host.Automation.UsagePingPayload(false);   // flushes first
                // Counts are kept per UTC day and per command, from both buttons and keys.
                Assert.Equal("{\"" + UtcToday + "\":{\"alignLeft\":1,\"alignRight\":1}}", DeckKeys.Read("Counts"));
                // The ping leaves out today's counts.
                Assert.Contains(",\"shareCounts\":true,\"counts\":{}", ping);
            }
            finally
            {
                _host.Automation.SetKeyboardHook(false);
                _host.Ui(Undecided);
                _host.Automation.AskPaused = paused;
            }
        }

        [Fact]
        public void ANewInstallCountsItsFirstDayAndTheFirstUseSendsIt()
        {
            Thread.Sleep(1500);
            _host.Pump();   // a first-day ping still due from earlier uses goes first
            DeckKeys.Delete("InstallId");
            string ping = _host.Automation.UsagePingPayload(false);   // a new install id starts the first day at 0
            string id = DeckKeys.Read("InstallId");
            // The install id is 32 upper-case hex digits.
            Assert.Matches("^[0-9A-F]{32}$", id);
            Assert.Equal("{\"installId\":\"" + id + "\",\"event\":\"ping\",\"platform\":\"windows\",\"app\":\"windows-ppam\",\"version\":\"1.4.0\","
                + "\"licenseApi\":\"ours\",\"licensed\":false,\"firstDay\":{\"day\":\"" + UtcToday + "\",\"commands\":0}}", ping);

            _host.Select(_host.Box("A", 120, 100, 50, 40), _host.Box("B", 300, 200, 80, 40));
            _host.Click("ss_align_left");   // the first command: the first-day ping 1.5 s later flushes it
            Thread.Sleep(1600);
            _host.Pump();
            // The first command made the first day's count 1.
            Assert.Equal("{\"day\":\"" + UtcToday + "\",\"commands\":1}", _host.Automation.FirstDayStored());
        }

        [Fact]
        public void AboutShowsTheVersion()
        {
            _r = _host.Begin(() => Connect.ClickButton("ss_x_about"));
            Assert.Equal("About ObdeTor: ObdeTor 1.4.0 for PowerPoint on Windows.\r\n\r\ndeckhelper.example", _host.NextDialog(_r));
            _host.Answer("OK");
            Assert.True(_host.Finish(_r));
        }

        [Fact]
        public void TheAutomationObjectRefusesUnknownNamesAndListsEveryBinding()
        {
            IAutomation auto = _host.Automation;
            Assert.False(_host.Ui(() => auto.Run("NoSuchCommand")));
            Assert.Equal("1.4.0", auto.Version);
            Assert.False(auto.HookEnabled);
            Assert.True(File.Exists(auto.LogPath));

            string[] all = auto.Commands().Split(';');
            // 93 bindings, so index 92 is the last one.
            Assert.Equal(93, all.Length);
            Assert.All(all, c => Assert.Contains("=ported=", c));
            Assert.Equal("MacWordWrap=Ctrl+7=ported=wordWrap", all[0]);
            Assert.Contains("MacTogglePane=Ctrl+Alt+`=ported=togglePane", all);
            Assert.Contains("MacSendToBack=Alt+Shift+[=ported=sendToBack", all);
            Assert.Contains("ShowLicenseStatus=Ctrl+Alt+Shift+L=ported=license", all);
            Assert.Equal("ShowVersion=(none)=ported=showVersion", all[92]);
        }

        [Fact]
        public void TheAutomationSeamsAnswerForLicenceCountsRibbonAndPanelKeys()
        {
            IAutomation auto = _host.Automation;
            Assert.Equal("ours", auto.LicenseApiName());
            // Whitespace and line breaks are removed, and the en dash becomes a plain dash.
            Assert.Equal(LsKey, auto.CleanLicenseKey(" 3f2b8c10\u20134d5e-4a6b-9c7d-1e2f3a4b5c6d\r\n"));
            Assert.True(auto.IsLSKey(LsKey));
            Assert.Equal("That key is not valid. Check it for typos.", auto.LicenseKeyShapeProblem("ABCD-EFGH-JKLM-NPQR"));
            Assert.Equal("That is not a ObdeTor license key. Paste the whole key from your welcome email.", auto.LicenseKeyShapeProblem("ABCD-EFGH"));
            Assert.StartsWith("validate:0|False|Network error contacting the license server", auto.TestLicenseProbe());

            string days = string.Join(",", Enumerable.Range(1, 10).Select(d => "\"2026-12-" + d.ToString("00") + "\":{\"alignLeft\":" + d + "}"));
            string sent = string.Join(",", Enumerable.Range(3, 7).Select(d => "\"2026-12-" + d.ToString("00") + "\":{\"alignLeft\":" + d + "}"));
            // Of days 1..10, the given day 10 is left out, and the 7 latest before it (3..9) are
            // sent.
            Assert.Equal("{" + sent + "}", auto.CountsForPing("{" + days + "}", "2026-12-10"));   // 7 latest past days
            // A day 36 days back is dropped; one 35 days back is kept.
            Assert.Equal("{\"2026-11-05\":{\"b\":2}}", auto.PruneCounts("{\"2026-11-04\":{\"a\":1},\"2026-11-05\":{\"b\":2}}", "2026-12-10"));
            Assert.Equal("", auto.FirstDayNew("2026-10-31T23:59:59Z"));
            Assert.Equal("{\"day\":\"2026-11-01\",\"commands\":10}|1,10", auto.FirstDayAdd(auto.FirstDayNew("2026-11-01T00:00:00Z"), "2026-11-01", 10));

            Assert.Equal("yes (dry)", auto.PanelKeysAssume("dry"));
            // Resets the assumed panel keys so later tests see the default.
            auto.PanelKeysAssume("reset");
        }
    }
}
