using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace ObdeTor.Addin.Commands
{
    /// <summary>
    /// Whether the panel can be opened and closed by its own keyboard shortcuts, and the
    /// pressing of those shortcuts.
    /// </summary>
    internal static class PanelKeys
    {
        /// <summary>
        /// Fetched at most once until reset. Only whether its text contains "togglePanel" is used.
        /// </summary>
        const string OverridesUrl = "https://addin.vendor.example/extended-overrides.json";

        /// <summary>The key that toggles the pane, pressed with Ctrl, Alt and Shift.</summary>
        public  const int Toggle = (int)'P';           // Ctrl+Alt+Shift+P

        /// <summary>
        /// Guards every field below. Check runs inside it, so concurrent readers wait for one
        /// fetch.
        /// </summary>
        static readonly object Gate = new object();
        static bool _checked;
        static bool _supported;
        static bool _dry;
        static string _reason = "";

        /// <summary>
        /// dwFlags value that makes keybd_event send a key release.
        /// </summary>
        const uint KEYEVENTF_KEYUP = 2;
        /// <summary>
        /// Virtual-key codes: VK_MENU is Alt.
        /// </summary>
        const byte VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12;

        /// <summary>The panel's own shortcut key for one of its pages: Quick Actions,
        /// Symbols, Lines, Textbox Table, Icons, Shortcuts; 0 for any other.</summary>
        public static int KeyForPage(string button)
        {
            // The characters '1' to '6' are also the virtual-key codes of the top-row digit keys.
            // Send presses them with Ctrl+Alt+Shift.
            switch (button)
            {
                case "Quick Actions":  return (int)'1';
                case "Symbols":        return (int)'2';
                case "Lines":          return (int)'3';
                case "Textbox Table":  return (int)'4';
                case "Icons":          return (int)'5';
                case "Shortcuts":      return (int)'6';
                default:               return 0;
            }
        }

        /// <summary>Whether the pane's shortcut file has the toggle action; read once, then kept.</summary>
        public static bool Supported
        {
            // The first read can block for the fetch's timeouts, about 3 s each, with the lock
            // held.
            get { lock (Gate) { if (!_checked) Check(); return _supported; } }
        }

        /// <summary>Read the file now, in the background, so the first open uses the key instead
        /// of doing the read first.</summary>
        public static void Prefetch()
        {
            // The value is discarded; reading it is what runs Check.
            ThreadPool.QueueUserWorkItem(_ => { try { var _x = Supported; } catch (Exception ex) { Log.Error("panel keys prefetch", ex); } });
        }

        /// <summary>How it is decided, for a health report: the file said it has the key, or not, or it could not be read.</summary>
        public static string Status
        {
            // E.g. "yes (dry)" or "no (shortcut file not read: …)".
            get { lock (Gate) { if (!_checked) Check(); return _supported ? "yes" + (_dry ? " (dry)" : "") : "no" + (_reason.Length > 0 ? " (" + _reason + ")" : ""); } }
        }

        /// <summary>The pane did not react to the key this session: the button from now on.</summary>
        public static void Failed(string what)
        {
            // _checked stays true, so the file is not fetched again until Assume("reset").
            lock (Gate) { _supported = false; _dry = false; _reason = "the pane did not react to the key for " + what; }
            Log.Info("panel keys: " + what + ": no reaction in time; the tab's buttons from now on");
        }

        /// <summary>"on", "off", "dry" or "reset" from the harness: with it the key path is
        /// driven whatever the pane's file says. Returns the new status line.</summary>
        public static string Assume(string mode)
        {
            // Null counts as empty, which resets.
            var m = (mode ?? "").Trim().ToLowerInvariant();
            lock (Gate)
            {
                _dry = m == "dry";
                // Any other word, "reset" included, marks it unchecked, so the next read of
                // Supported fetches again.
                if (m == "on" || m == "dry") { _checked = true; _supported = true; _reason = ""; }
                else if (m == "off") { _checked = true; _supported = false; _reason = "switched off by the harness"; }
                else { _checked = false; _supported = false; _reason = ""; }
            }
            return Status;
        }

        static void Check()
        {
            // Set first, so a failed fetch is not repeated on every read.
            _checked = true;
            try
            {
                // The OR adds TLS 1.2 to the enabled protocols without removing any.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(OverridesUrl);
                // 3 s to get the response and 3 s for each read of its body.
                request.Timeout = 3000;
                request.ReadWriteTimeout = 3000;
                string body;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    body = reader.ReadToEnd();
                // A plain ordinal substring search, not a JSON parse: the quoted name anywhere in
                // the body counts.
                _supported = body.IndexOf("\"togglePanel\"", StringComparison.Ordinal) >= 0;
                _reason = _supported ? "" : "no togglePanel action in the pane's shortcut file";
                Log.Info("panel keys: " + (_supported ? "the pane has them" : "the pane has none yet"));
            }
            catch (Exception ex)
            {
                // Any failure means no key, and the buttons are used.
                _supported = false;
                _reason = "shortcut file not read: " + ex.Message.Trim();
                Log.Info("panel keys: " + _reason);
            }
        }

        /// <summary>Press Ctrl+Alt+Shift with the key over PowerPoint's window. Whether the pane
        /// reacts is waited for by the caller.</summary>
        public static void Send(int vk)
        {
            bool dry; lock (Gate) { dry = _dry; }
            // In dry mode no keys are sent. The caller's wait then fails and Failed is called.
            if (dry) { Log.Info("panel keys: dry run, the chord is withheld"); return; }
            // PowerPoint's window must be the foreground one by the time the key arrives.
            try { SetForegroundWindow(new IntPtr(Connect.App.HWND)); } catch { }
            Thread.Sleep(50);
            // Modifiers go down first and come up in reverse order, so the key arrives with all
            // three held and none is left down.
            keybd_event(VK_CONTROL, 0, 0, UIntPtr.Zero);
            keybd_event(VK_MENU, 0, 0, UIntPtr.Zero);
            keybd_event(VK_SHIFT, 0, 0, UIntPtr.Zero);
            // Only the low byte of vk is sent.
            keybd_event((byte)vk, 0, 0, UIntPtr.Zero);
            keybd_event((byte)vk, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
            keybd_event(VK_SHIFT, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
            keybd_event(VK_MENU, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
            keybd_event(VK_CONTROL, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        }

        [DllImport("user32.dll")]
        static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
