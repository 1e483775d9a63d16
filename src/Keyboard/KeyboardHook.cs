using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using Office = Microsoft.Office.Core;

using ObdeTor.Addin.Commands;
using ObdeTor.Addin.Native;

namespace ObdeTor.Addin.Keyboard
{
    /// <summary>
    /// Thread keyboard hook that routes shortcuts only while a PowerPoint document window
    /// (exact frame class) is active.
    /// </summary>
    internal static class KeyboardHook
    {
        /// <summary>True once the hook is installed.</summary>
        public static bool HookEnabled { get; private set; }

        /// <summary>
        /// When set, the next handled Alt keyup doesn't dismiss the ribbon; cleared on that keyup.
        /// </summary>
        public static bool SkipNextDismiss { get; set; }
        private static bool _altHandled;

        public const bool AltGrGuardRightAltOnly = true;

        /// <summary>True when the current keydown is an auto-repeat (held key).</summary>
        public static bool KeyIsRepeat { get; private set; }

        /// <summary>
        /// Kept in a static field so the hook delegate is not collected while Windows still calls
        /// it.
        /// </summary>
        private static readonly NativeMethods.HookProc Proc = KeyboardProc;
        private static IntPtr _hook = IntPtr.Zero;

        public static void Install()
        {
            if (_hook != IntPtr.Zero) return;
            // A thread hook for this thread only: it sees keys only for this thread's windows and
            // needs no module handle.
            _hook = NativeMethods.SetWindowsHookEx(
                NativeMethods.WH_KEYBOARD,
                Proc,
                IntPtr.Zero,
                NativeMethods.GetCurrentThreadId());
            HookEnabled = _hook != IntPtr.Zero;
            if (!HookEnabled)
                Log.Error("KeyboardHook.Install", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
            else
                Log.Info("keyboard hook installed");
        }

        public static void Remove()
        {
            if (_hook == IntPtr.Zero) return;
            NativeMethods.UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
            HookEnabled = false;
            Log.Info("keyboard hook removed");
        }

        internal static bool InDocumentWindow()
        {
            // Focus, else the active window. None → fail open.
            IntPtr f = NativeMethods.GetFocus();
            if (f == IntPtr.Zero) f = NativeMethods.GetActiveWindow();
            if (f == IntPtr.Zero) return true;
            IntPtr root = NativeMethods.GetAncestor(f, NativeMethods.GA_ROOT);
            if (root == IntPtr.Zero) return true;

            // Exact match on the root window's class name.
            var cls = new System.Text.StringBuilder(64);
            // A class name longer than 63 characters is cut short and so never matches.
            NativeMethods.GetClassName(root, cls, cls.Capacity);
            return cls.ToString() == DocumentWindowClass;
        }

        public const string DocumentWindowClass = "PPTFrameClass";

        /// <summary>
        /// Dismisses any open ribbon KeyTips by injecting a synthetic Escape (down and up).
        /// </summary>
        public static void DismissRibbon()
        {
            NativeMethods.keybd_event(0x1B, 0, 0, System.UIntPtr.Zero);
            NativeMethods.keybd_event(0x1B, 0, NativeMethods.KEYEVENTF_KEYUP, System.UIntPtr.Zero);
        }

        /// <summary>Marks the current Alt press as handled.</summary>
        public static void NotifyAltHandled() { _altHandled = true; }

        private static bool IsDown(int vk)
        {
            return (NativeMethods.GetAsyncKeyState(vk) & 0x8000) != 0;
        }

        private static IntPtr KeyboardProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            try
            {
                if (nCode < 0)
                    return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);

                // For WH_KEYBOARD, wParam holds the virtual-key code.
                int vk   = unchecked((int)(wParam.ToInt64() & 0xFFFF));
                long l   = lParam.ToInt64();
                bool up  = (l & 0x80000000L) != 0;   // keyup

                // The keyup of a handled Alt press: dismiss the ribbon's KeyTips and swallow it.
                if (up && vk == NativeMethods.VK_MENU && _altHandled)
                {
                    _altHandled = false;
                    // SkipNextDismiss is cleared on every handled Alt keyup, whether it was set or
                    // not.
                    if (!SkipNextDismiss) DismissRibbon();
                    SkipNextDismiss = false;
                    // The Alt keyup is swallowed, so the application never sees that release.
                    return (IntPtr)1;
                }

                // Only keydowns are routed.
                if (up)
                    return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);

                // Only keys in a document window are routed.
                if (!InDocumentWindow())
                    return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);

                // AltGr arrives as Ctrl+Alt with the right Alt down: when that chord types a
                // character on the current layout, let it through.
                bool ctrl  = IsDown(NativeMethods.VK_CONTROL);
                bool shift = IsDown(NativeMethods.VK_SHIFT);
                bool alt   = IsDown(NativeMethods.VK_MENU);
                // Right Alt must be down, so left Ctrl+Alt shortcuts still route even on AltGr
                // layouts.
                if (ctrl && alt && IsDown(NativeMethods.VK_RMENU) &&
                    ChordTypesChar(vk, shift, NativeMethods.GetKeyboardLayout(0)))
                {
                    return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
                }

                // Auto-repeat state flows to whichever binding matches.
                KeyIsRepeat = (l & 0x40000000L) != 0;   // previous key state: down

                // A true result swallows the keydown.
                if (Router.Route(vk, ctrl, shift, alt))
                    return (IntPtr)1;

                return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
            }
            catch (Exception ex)
            {
                Log.Error("KeyboardProc", ex);
                // On an error the key passes on, so a failure never eats input.
                return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
            }
        }

        internal static bool ChordTypesChar(int vk, bool withShift, IntPtr hkl)
        {
            var state = new byte[256];
            // The AltGr state as Windows reports it: left Ctrl and right Alt plus the generic Ctrl
            // and Alt bits. 0x80 marks a key as down.
            state[NativeMethods.VK_CONTROL] = 0x80;
            state[NativeMethods.VK_MENU] = 0x80;
            state[NativeMethods.VK_LCONTROL] = 0x80;
            state[NativeMethods.VK_RMENU] = 0x80;
            if (withShift)
            {
                state[NativeMethods.VK_SHIFT] = 0x80;
                state[NativeMethods.VK_LSHIFT] = 0x80;
            }
            var sb = new System.Text.StringBuilder(8);
            uint flags = 0x4;                                         // leave the keyboard state alone
            int n = NativeMethods.ToUnicodeEx((uint)vk,
                                              NativeMethods.MapVirtualKeyEx((uint)vk, 0, hkl),
                                              state, sb, 8, flags, hkl);
            if (n < 0) return true;                                   // dead key: a character
            // The returned count can exceed the buffer, so it is capped at the buffer size.
            if (n > 8) n = 8;
            for (int i = 0; i < n && i < sb.Length; i++)
            {
                int ch = sb[i];
                if (ch >= 0x20 && ch != 0x7F) return true;            // a printable character
            }
            return false;
        }

        /// <summary>
        /// Whether the Ctrl+Alt chord of a key types a character on the layout named by
        /// the KLID; a layout loaded just for the test is unloaded again.
        /// </summary>
        public static bool TestAltGrChord(int vk, bool withShift, string klid)
        {
            // The first call, with no buffer, returns how many layouts are installed.
            int n = NativeMethods.GetKeyboardLayoutList(0, null);
            if (n <= 0) return false;
            IntPtr[] before = new IntPtr[n];
            n = NativeMethods.GetKeyboardLayoutList(n, before);
            if (n <= 0) return false;
            IntPtr wanted = NativeMethods.LoadKeyboardLayout(klid, 0x00000080);
            if (wanted == IntPtr.Zero) return false;
            // Comparing against the list taken before tells a layout loaded here from one already
            // installed.
            bool present = false;
            for (int i = 0; i < n; i++)
                if (before[i] == wanted) present = true;

            bool hit = false;
            long wantedId = -1;
            // The language id is the last four hex digits of the KLID: "1234" gives 0x1234. A
            // malformed KLID leaves -1, which never matches, so nothing is tested.
            try { wantedId = Convert.ToInt64(klid.Substring(klid.Length - 4), 16) & 0xFFFF; }
            catch { }
            // test only when the loaded layout's language matches the KLID
            if ((wanted.ToInt64() & 0xFFFF) == wantedId)
                hit = ChordTypesChar(vk, withShift, wanted);

            if (!present) NativeMethods.UnloadKeyboardLayout(wanted); // one we loaded, not one that was active
            return hit;
        }
    }
}
