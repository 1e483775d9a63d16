/*
 * Switches the active window between normal and slide sorter views, fits the zoom, and hosts an
 * HTML panel in a resizable window. WebHostForm navigates to the pane's Url and calls the pane's
 * OnReady when the page finishes loading. Every 200 ms it reads the page title: a title starting
 * with CLOSE closes the form, and any other title is passed to OnPoll. Hidden inputs, read and
 * written by id, carry other values between the page and the pane.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Office = Microsoft.Office.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace ObdeTor.Addin.Commands
{
    // View commands.
    internal static class Views
    {
        /// <summary>
        /// There is no try here, unlike FitToWindow, so a failure to set the view reaches the
        /// caller.
        /// </summary>
        public static void NormalView()
        {
            Selection.App.ActiveWindow.ViewType = PowerPoint.PpViewType.ppViewNormal;
        }

        public static void SlideSorterView()
        {
            Selection.App.ActiveWindow.ViewType = PowerPoint.PpViewType.ppViewSlideSorter;
        }

        public static void FitToWindow()
        {
            try { Selection.App.ActiveWindow.View.ZoomToFit = Office.MsoTriState.msoTrue; }
            catch { }
        }
    }

    // A window hosting an HTML panel. The page talks back through hidden
    // inputs and its document title; a title starting with "CLOSE"
    // closes the window.
    internal sealed class WebHostForm : Form
    {
        private readonly WebBrowser _web = new WebBrowser();
        private readonly Timer _poll;
        private readonly WebPane _pane;

        public bool Ready { get; private set; }

        public WebHostForm(WebPane pane)
        {
            _pane = pane;
            Text = pane.Caption;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // the system dialog font
            Font = SystemFonts.MessageBoxFont;
            // The panel's size is given in points; convert at the screen's DPI.
            float dpi = 96f;
            // Points are 1/72 inch, so a 300 pt wide panel at 144 dpi gives 300*144/72 = 600
            // pixels. It gives 400 pixels at the 96 dpi kept when reading the DPI fails.
            try
            {
                using (Graphics g = this.CreateGraphics())
                    dpi = g.DpiX;
            }
            catch { }
            int iWidth = (int)Math.Round(pane.WidthPt * dpi / 72f);
            int iHeight = (int)Math.Round(pane.HeightPt * dpi / 72f);
            ClientSize = new Size(iWidth, iHeight);

            _web.Dock = DockStyle.Fill;
            _web.ScriptErrorsSuppressed = true;
            _web.IsWebBrowserContextMenuEnabled = false;
            _web.WebBrowserShortcutsEnabled = false;
            _web.AllowWebBrowserDrop = false;
            // Ready is set before OnReady runs, so the pane already sees it as true. An exception
            // from the pane is logged rather than raised.
            _web.DocumentCompleted += delegate
            {
                Ready = true;
                try { _pane.OnReady(this); }
                catch (Exception ex) { Log.Error("WebHost ready " + _pane.Key, ex); }
            };

            Controls.Add(_web);
            // This is a Windows Forms timer, so Poll runs on the UI thread and can use the browser
            // control directly.
            _poll = new Timer();
            _poll.Interval = 200;
            _poll.Tick += delegate { Poll(); };
            // The timer is stopped and disposed on close so no tick reaches the closed form.
            FormClosed += delegate { _poll.Stop(); _poll.Dispose(); };

            // The timer starts right after navigation; until a document exists, Poll returns
            // early.
            _web.Navigate(pane.Url);
            _poll.Start();
        }

        public string Title
        {
            get
            {
                // Never returns null: no document, a null title or an error all give an empty
                // string.
                try { return _web.Document != null ? (_web.Document.Title ?? "") : ""; }
                catch { return ""; }
            }
        }

        public void SetTitle(string title)
        {
            try { if (_web.Document != null) _web.Document.Title = title; }
            catch (Exception ex) { Log.Error("WebHost title", ex); }
        }

        public string ReadHidden(string id)
        {
            try
            {
                if (_web.Document == null) return "";
                HtmlElement el = _web.Document.GetElementById(id);
                // A missing element or value attribute reads as an empty string.
                return el != null ? (el.GetAttribute("value") ?? "") : "";
            }
            catch { return ""; }
        }

        public void WriteHidden(string id, string value)
        {
            try
            {
                if (_web.Document == null) return;
                HtmlElement el = _web.Document.GetElementById(id);
                if (el != null) el.SetAttribute("value", value);
            }
            catch (Exception ex) { Log.Error("WebHost hidden " + id, ex); }
        }

        private void Poll()
        {
            try
            {
                if (_web.Document == null) return;
                string t = Title;
                // The ordinal comparison is case-sensitive, so "close" does not close the form.
                // The return keeps OnPoll from running for the closing title.
                if (t.StartsWith("CLOSE", StringComparison.Ordinal)) { Close(); return; }
                _pane.OnPoll(this, t);
            }
            catch (Exception ex) { Log.Error("WebHost poll " + _pane.Key, ex); }
        }
    }
}
