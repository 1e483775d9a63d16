using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ObdeTor.Addin.Commands
{
    // One web task-pane tool. A pane provides its UI by URL and says what it may do
    // with what the user submits. The host (WebHostForm) is generic.
    //
    // Every submit carries mode + data + the pane's bg colour. That keeps the
    // insert-on-slide contract identical across Icons/Symbols/Lines/Textbox Table.
    internal abstract class WebPane
    {
        public abstract string Key { get; }   // matches the ribbon tag: "insert" / "icons" / ...
        public abstract string Caption { get; }
        public abstract string Url { get; }
        public abstract float WidthPt { get; }
        public abstract float HeightPt { get; }

        public virtual string IdleTitle { get { return Caption; } }

        // Title signal that means "an insert/send is waiting". Defaults to the shared INSERT
        // channel that Icons, Lines and Textbox Table use. Symbols overrides it.
        public virtual string Signal { get { return "INSERT"; } }

        // Reset any per-open state (e.g. gather environment before the user acts).
        public virtual void OnReady(WebHostForm f) { }

        // Called on each poll tick while the pane is loaded. Reads the page's pending
        // hidden fields and, when there is a request, performs it and clears the state.
        public abstract void OnPoll(WebHostForm f, string title);

        protected string[] Take(WebHostForm f, string title, string wantMode)
        {
            if (!title.StartsWith(Signal, StringComparison.Ordinal)) return null;
            string data = f.ReadHidden("insertData");
            string mode = f.ReadHidden("insertMode");
            string bg = f.ReadHidden("insertBgColor");
            if (data.Length == 0) return null;
            if (wantMode != null && mode != wantMode) return null;   // wrong channel, leave it
            f.WriteHidden("insertData", "");
            f.SetTitle(IdleTitle);
            return new[] { data, mode, bg };
        }
    }

    internal sealed class IconsPane : WebPane
    {
        public override string Key { get { return "icons"; } }
        public override string Caption { get { return "Icons"; } }
        public override string Url { get { return "https://obdetor.example/icons/taskpane_vba.html"; } }
        public override float WidthPt { get { return 480; } }
        public override float HeightPt { get { return 380; } }

        public override void OnPoll(WebHostForm f, string title)
        {
            string[] t = Take(f, title, null);
            if (t == null)
            {
                // The page may also hand a single SVG over in the title: INSERT:<svg>.
                if (title.StartsWith("INSERT:", StringComparison.Ordinal) && title.Length > 7)
                {
                    f.SetTitle(IdleTitle);
                    PaneActions.InsertSvgOnSlide(title.Substring(7), false, "");
                }
                return;
            }
            // mode "circle" inserts the icon with a circle. bg rides in the shared hidden
            // field, so Take covers both.
            PaneActions.InsertSvgOnSlide(t[0], t[1] == "circle", t[2]);
        }
    }

    internal sealed class LinesPane : WebPane
    {
        public override string Key { get { return "lines"; } }
        public override string Caption { get { return "Lines"; } }
        public override string Url { get { return "https://obdetor.example/lines/taskpane.html"; } }
        public override float WidthPt { get { return 540; } }
        public override float HeightPt { get { return 240; } }

        public override void OnPoll(WebHostForm f, string title)
        {
            string[] t = Take(f, title, "line");
            if (t == null) return;
            PaneActions.InsertLineOnSlide(t[0]);
        }
    }

    internal sealed class TextboxTablePane : WebPane
    {
        public override string Key { get { return "textboxtable"; } }
        public override string Caption { get { return "Textbox Table"; } }
        public override string Url { get { return "https://obdetor.example/textboxtable/taskpane.html"; } }
        public override float WidthPt { get { return 260; } }
        public override float HeightPt { get { return 200; } }

        public override void OnPoll(WebHostForm f, string title)
        {
            string[] t = Take(f, title, "textboxtable");
            if (t == null) return;
            PaneActions.InsertTextboxTableOnSlide(t[0]);
        }
    }

    internal sealed class SendAsPane : WebPane
    {
        public override string Key { get { return "sendas"; } }
        public override string Caption { get { return "Send As"; } }
        public override string Url { get { return "https://obdetor.example/sendas/taskpane.html"; } }
        public override float WidthPt { get { return 260; } }
        public override float HeightPt { get { return 200; } }

        public override void OnReady(WebHostForm f)
        {
            // hand the page the open presentation's name (display; Save As re-defaults)
            string name = "";
            try { name = Connect.App.ActivePresentation.Name; } catch { }
            f.WriteHidden("presName", name);
        }

        public override void OnPoll(WebHostForm f, string title)
        {
            string[] t = Take(f, title, "sendas");
            if (t == null) return;
            if (PaneActions.SendPresentation(t[0])) f.Close();
        }
    }

    // The symbol channel is the literal string INSERTSYMBOL. Every other pane keeps INSERT.
    internal sealed class SymbolsPane : WebPane
    {
        public override string Key { get { return "symbols"; } }
        public override string Caption { get { return "Symbols"; } }
        public override string Url { get { return "https://obdetor.example/symbols/taskpane_vba.html"; } }
        public override float WidthPt { get { return 360; } }
        public override float HeightPt { get { return 280; } }
        public override string Signal { get { return "INSERTSYMBOL"; } }

        public override void OnPoll(WebHostForm f, string title)
        {
            string[] t = Take(f, title, null);
            if (t == null) return;
            PaneActions.InsertSymbolOnSlide(t[0]);
        }
    }

    // Open-pane registry + the operations other callers drive. Everything here touches the
    // UI or the slide strictly on the UI thread.
    internal static class WebPanes
    {
        public static WebPane PaneFor(string key)
        {
            switch (key)
            {
                case "icons": return new IconsPane();
                case "lines": return new LinesPane();
                case "textboxtable": return new TextboxTablePane();
                case "sendas": return new SendAsPane();
                case "symbols": return new SymbolsPane();
                default: return null;
            }
        }

        public static void Show(string key)
        {
            MainThread.Post(() =>
            {
                try
                {
                    WebHostForm existing;
                    if (Open.TryGetValue(key, out existing) && !existing.IsDisposed)
                    {
                        existing.Activate();
                        return;
                    }
                    WebPane pane = PaneFor(key);
                    if (pane == null) return;
                    // Owned by the PowerPoint window when there is one.
                    var f = new WebHostForm(pane);
                    Open[key] = f;
                    f.FormClosed += (s, e) => Open.Remove(key);
                    IWin32Window owner = Ui.PowerPointWindow;
                    if (owner != null) f.Show(owner); else f.Show();
                }
                catch (Exception ex)
                {
                    Log.Error("WebPanes.Show " + key, ex);
                    Ui.Warn("Could not open the " + key + " dialog.\r\n\r\n" + ex.Message, "ObdeTor");
                }
            });
        }

        // "closed" | "loading" | "ready:<title>"
        public static string State(string key)
        {
            return MainThread.Run(() =>
            {
                WebHostForm f;
                if (!Open.TryGetValue(key, out f) || f.IsDisposed) return "closed";
                return f.Ready ? "ready:" + f.Title : "loading";
            });
        }

        // Press the page's own button: fill the hidden fields and write the pane's signal into
        // the title. The pane's poll then does the insert the pane's own way.
        public static bool Signal(string key, string mode, string data, string bg)
        {
            return MainThread.Run(() =>
            {
                WebHostForm f;
                if (!Open.TryGetValue(key, out f) || f.IsDisposed || !f.Ready) return false;
                WebPane pane = PaneFor(key);
                f.WriteHidden("insertMode", mode);
                f.WriteHidden("insertBgColor", bg);
                f.WriteHidden("insertData", data);
                f.SetTitle(pane.Signal);
                return true;
            });
        }

        public static bool CloseWindow(string key)
        {
            return MainThread.Run(() =>
            {
                WebHostForm f;
                if (!Open.TryGetValue(key, out f) || f.IsDisposed) return false;
                f.Close();
                return true;
            });
        }

        private static readonly Dictionary<string, WebHostForm> Open =
            new Dictionary<string, WebHostForm>(StringComparer.Ordinal);
    }
}
