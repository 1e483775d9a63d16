using System;
using System.Runtime.Serialization.Json;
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
    /// One document-window shortcut: modifiers, key, name, the command id it is counted
    /// under, and what it runs. Ported when it has something to run.
    /// </summary>
    internal sealed class Binding
    {
        public Mods Mods;
        /// <summary>
        /// Virtual-key code, the same value the hook passes to Router.Route.
        /// </summary>
        public int Vk;
        public string Name;
        /// <summary>The public command ID this binding is counted under (Counts); null = untracked.</summary>
        public string CountId;
        public Action Run;
        public Func<bool> RunReturns;
        /// <summary>
        /// A binding with neither Run nor RunReturns is not ported.
        /// </summary>
        public bool Ported { get { return Run != null || RunReturns != null; } }
    }
}
