using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace ObdeTor.Addin.Commands
{
    /// <summary>
    /// The panel's pages, each opened through PaneToggle by its own button, with what to show
    /// instead when there is no pane.
    /// </summary>
    internal static class PanelButtons
    {
        /// <summary>
        /// This page alone passes no fallback for when there is no pane.
        /// </summary>
        public static void QuickActions() { PaneToggle.OpenPage("Quick Actions", null); }
        public static void Symbols()      { PaneToggle.OpenPage("Symbols", () => WebPanes.Show("symbols")); }
        public static void Lines()        { PaneToggle.OpenPage("Lines", () => WebPanes.Show("lines")); }
        public static void TextboxTable() { PaneToggle.OpenPage("Textbox Table", () => WebPanes.Show("textboxtable")); }
        public static void Icons()        { PaneToggle.OpenPage("Icons", () => WebPanes.Show("icons")); }
        public static void Shortcuts()    { PaneToggle.OpenPage("Shortcuts", () =>
        {
            // A failure to launch the browser is logged and swallowed here, so the button never
            // throws into the host.
            try { Process.Start("https://vendor.example/shortcuts/"); }
            catch (Exception ex) { Log.Error("shortcuts page", ex); }
        }); }
    }
}
