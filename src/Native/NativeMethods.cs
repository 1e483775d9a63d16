/*
 * Declares, through P/Invoke, the user32 and kernel32 functions and constants used for thread
 * timers, a per-thread keyboard hook, focus and window lookup, synthetic key presses, key state
 * and keyboard layouts.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ObdeTor.Addin.Native
{
    /// <summary>The Win32 calls the add-in makes: thread timers, the keyboard hook, windows and layouts.</summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Unlike the low-level hook, WH_KEYBOARD can be limited to one thread by passing that
        /// thread's id, such as the one from GetCurrentThreadId, as dwThreadId.
        /// </summary>
        public const int WH_KEYBOARD = 2;
        public const uint GA_ROOT = 2;
        public const uint KEYEVENTF_KEYUP = 0x0002;
        public const int VK_SHIFT = 0x10;
        public const int VK_CONTROL = 0x11;
        public const int VK_MENU = 0x12;
        /// <summary>
        /// Windows reports AltGr as the pair left Ctrl and right Alt, so these side-specific codes
        /// match what an AltGr press produces.
        /// </summary>
        public const int VK_LSHIFT = 0xA0;
        public const int VK_LCONTROL = 0xA2;
        public const int VK_RMENU = 0xA5;

        /// <summary>
        /// The caller must keep any delegate passed to SetTimer or SetWindowsHookEx referenced
        /// until KillTimer or UnhookWindowsHookEx. The marshaller does not keep it alive, and a
        /// collected delegate fails on the next callback.
        /// </summary>
        public delegate void TimerProc(IntPtr hWnd, uint uMsg, IntPtr idEvent, uint dwTime);
        public delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr SetTimer(IntPtr hWnd, IntPtr nIDEvent, uint uElapse, TimerProc lpTimerFunc);

        [DllImport("user32.dll")]
        public static extern bool KillTimer(IntPtr hWnd, IntPtr uIDEvent);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll")]
        public static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        public static extern IntPtr GetFocus();

        [DllImport("user32.dll")]
        public static extern IntPtr GetActiveWindow();

        [DllImport("user32.dll")]
        public static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        /// <summary>
        /// The result is negative (high bit set) while the key is down at the moment of the call.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern short GetAsyncKeyState(int vKey);

        [DllImport("user32.dll")]
        public static extern IntPtr GetKeyboardLayout(uint idThread);

        /// <summary>
        /// ToUnicodeEx returns the number of characters written: 0 for none, and a negative value
        /// for a dead key. lpKeyState is a 256-byte array with the high bit set for each pressed
        /// key.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int ToUnicodeEx(uint wVirtKey, uint wScanCode, byte[] lpKeyState,
                                             StringBuilder pwszBuff, int cchBuff, uint wFlags, IntPtr dwhkl);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern uint MapVirtualKeyEx(uint uCode, uint uMapType, IntPtr dwhkl);

        [DllImport("user32.dll")]
        public static extern int GetKeyboardLayoutList(int nBuff, [Out] IntPtr[] lpList);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr LoadKeyboardLayout(string pwszKLID, uint Flags);

        [DllImport("user32.dll")]
        public static extern bool UnloadKeyboardLayout(IntPtr hkl);
    }
}
