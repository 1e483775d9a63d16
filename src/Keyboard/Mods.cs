using System;

namespace ObdeTor.Addin.Keyboard
{
    /// <summary>Modifier mask of a shortcut: bit0 Ctrl, bit1 Shift, bit2 Alt.</summary>
    [Flags]
    internal enum Mods
    {
        None = 0,
        Ctrl = 1,
        Shift = 2,
        Alt = 4
    }
}
