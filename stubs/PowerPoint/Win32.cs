// Stand-in for PowerPoint (the host program): the host's entry points into the win32 stand-in
// (stubs/win32/win32.c, libuser32.so found through LD_LIBRARY_PATH).
using System;
using System.Runtime.InteropServices;

namespace ObdeTor.Host
{
    internal static class Win32
    {
        /// <summary>The window GetFocus/GetActiveWindow/GetAncestor answer with, class PPTFrameClass.</summary>
        [DllImport("user32.dll")] public static extern void StubSetHostWindow(IntPtr hwnd);
        /// <summary>A key pressed (up 0) or released (up 1) in the host's window, through the keyboard hooks; non-zero = swallowed.</summary>
        [DllImport("user32.dll")] public static extern int StubKey(int vk, int up, int repeat);
        /// <summary>Fires this thread's due timers, as its message loop would WM_TIMER; how many fired.</summary>
        [DllImport("user32.dll")] public static extern int StubPumpTimers();

        public const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12;

        /// <summary>The virtual-key code of a key name: a letter, a digit, Left/Right/Up/Down, Space, [, ], `, F1-F12, or a few more.</summary>
        public static int KeyCode(string name)
        {
            if (name.Length == 1)
            {
                char c = char.ToUpperInvariant(name[0]);
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) return c;
                switch (c)
                {
                    case '[': return 0xDB;
                    case ']': return 0xDD;
                    case '`': return 0xC0;
                    case '\\': return 0xDC;
                    case ';': return 0xBA;
                    case '=': return 0xBB;
                    case ',': return 0xBC;
                    case '-': return 0xBD;
                    case '.': return 0xBE;
                    case '/': return 0xBF;
                    case '\'': return 0xDE;
                }
            }
            switch (name.ToLowerInvariant())
            {
                case "left": return 0x25;
                case "up": return 0x26;
                case "right": return 0x27;
                case "down": return 0x28;
                case "space": return 0x20;
                case "enter": case "return": return 0x0D;
                case "tab": return 0x09;
                case "esc": case "escape": return 0x1B;
                case "backspace": return 0x08;
                case "delete": case "del": return 0x2E;
                case "home": return 0x24;
                case "end": return 0x23;
                case "pageup": return 0x21;
                case "pagedown": return 0x22;
            }
            if (name.Length >= 2 && (name[0] == 'F' || name[0] == 'f') && int.TryParse(name.Substring(1), out int f) && f >= 1 && f <= 12)
                return 0x6F + f;
            return 0;
        }
    }
}
