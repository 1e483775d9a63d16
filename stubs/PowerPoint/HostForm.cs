// Stand-in for PowerPoint (the host program): its window. It loads the add-in as PowerPoint does, shows a
// ribbon strip built from the add-in's customUI XML, draws the current slide, passes keys to the keyboard
// hook through the win32 stand-in and pumps the stand-in's timers on this (the UI) thread.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Office.Core;
using ObdeTor.Addin;
using ObdeTor.Addin.Interop;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace ObdeTor.Host
{
    internal sealed class HostForm : Form, IMessageFilter
    {
        private sealed class RibbonControl : IRibbonControl { public string Id { get; set; } }
        private sealed class RibbonUI : IRibbonUI { }

        private readonly FlowLayoutPanel _ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(2) };
        private readonly SlideView _view = new SlideView { Dock = DockStyle.Fill };
        private readonly ToolTip _tips = new ToolTip { AutoPopDelay = 20000 };
        private readonly Timer _pump = new Timer { Interval = 30 };
        private readonly Dictionary<string, Action> _buttons = new Dictionary<string, Action>(StringComparer.Ordinal);
        private readonly HashSet<int> _keysDown = new HashSet<int>();

        public PowerPoint.Application App { get; private set; }
        public Connect Connect { get; private set; }
        public COMAddIn AddIn { get; private set; }

        /// <summary>Raised once the add-in has had OnStartupComplete.</summary>
        public event EventHandler Started;

        public HostForm(string deckPath, PowerPoint.Application app)
        {
            App = app;
            Text = System.IO.Path.GetFileName(deckPath) + " - PowerPoint";
            ClientSize = new Size(1200, 860);
            StartPosition = FormStartPosition.Manual;
            Location = new Point(0, 0);
            Controls.Add(_view);
            Controls.Add(_ribbon);
            _view.Host = this;
            _pump.Tick += delegate { if (Win32.StubPumpTimers() > 0) _view.Invalidate(); };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Win32.StubSetHostWindow(Handle);
            App.HWND = Handle.ToInt32();
            App.Visible = MsoTriState.msoTrue;

            // As PowerPoint loads a COM add-in: OnConnection, the ribbon, then OnStartupComplete (OnShown).
            Connect = new Connect();
            AddIn = new COMAddIn();
            Array custom = new object[0];
            Connect.OnConnection(App, ext_ConnectMode.ext_cm_Startup, AddIn, ref custom);
            BuildRibbon(Connect.GetCustomUI("Microsoft.PowerPoint.Presentation"));
            Application.AddMessageFilter(this);
            _pump.Start();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Array custom = new object[0];
            Connect.OnStartupComplete(ref custom);
            _view.Invalidate();
            Started?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (e.Cancel || Connect == null) return;
            Array custom = new object[0];
            Connect.OnBeginShutdown(ref custom);
            Connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            Connect = null;
            _pump.Stop();
            Application.RemoveMessageFilter(this);
        }

        /// <summary>Redraws the slide (after every action).</summary>
        public void Redraw() { _view.Invalidate(); }

        public PowerPoint.Slide CurrentSlide
        {
            get { return (PowerPoint.Slide)App.ActiveWindow.View.Slide; }
        }

        /// <summary>The names of the selected shapes (none unless the selection is shapes or text).</summary>
        public HashSet<string> SelectedNames()
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            PowerPoint.Selection sel = App.ActiveWindow.Selection;
            if (sel.Type != PowerPoint.PpSelectionType.ppSelectionShapes && sel.Type != PowerPoint.PpSelectionType.ppSelectionText) return names;
            PowerPoint.ShapeRange range = sel.ShapeRange;
            for (int i = 1; i <= range.Count; i++) names.Add(range[i].Name);
            return names;
        }

        // ------------------------------------------------------------------ ribbon

        /// <summary>One group box per customUI group, a small button per button, which calls its onAction callback.</summary>
        private void BuildRibbon(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return;
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            string onLoad = doc.DocumentElement.GetAttribute("onLoad");
            if (onLoad.Length > 0) Callback(onLoad, new RibbonUI());
            _ribbon.SuspendLayout();
            foreach (XmlElement tab in doc.GetElementsByTagName("tab", doc.DocumentElement.NamespaceURI))
            {
                _ribbon.Controls.Add(new Label { Text = tab.GetAttribute("label"), AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(4, 8, 4, 0) });
                foreach (XmlElement group in tab.GetElementsByTagName("group", doc.DocumentElement.NamespaceURI))
                    _ribbon.Controls.Add(Group(group));
            }
            _ribbon.ResumeLayout();
        }

        private GroupBox Group(XmlElement group)
        {
            const int rowHeight = 20, rows = 3;
            var box = new GroupBox { Text = group.GetAttribute("label"), Margin = new Padding(2), Font = new Font(Font.FontFamily, 7f) };
            int x = 4, row = 0, colWidth = 0;
            foreach (XmlNode n in group.ChildNodes)
            {
                var b = n as XmlElement;
                if (b == null || (b.LocalName != "button" && b.LocalName != "toggleButton")) continue;
                string id = b.GetAttribute("id"), action = b.GetAttribute("onAction");
                var button = new Button { Text = b.GetAttribute("label").Length > 0 ? b.GetAttribute("label") : id, Name = id, FlatStyle = FlatStyle.Flat, TabStop = false, Font = box.Font, Padding = new Padding(0), Margin = new Padding(0) };
                button.FlatAppearance.BorderSize = 0;
                button.Size = new Size(TextRenderer.MeasureText(button.Text, button.Font).Width + 8, rowHeight);
                if (row == rows) { x += colWidth + 2; row = 0; colWidth = 0; }
                button.Location = new Point(x, 14 + row * rowHeight);
                colWidth = Math.Max(colWidth, button.Width);
                row++;
                string tip = (b.GetAttribute("screentip") + "\n" + b.GetAttribute("supertip")).Trim();
                if (tip.Length > 0) _tips.SetToolTip(button, tip);
                Action click = delegate { Callback(action.Length > 0 ? action : "OnButton", new RibbonControl { Id = id }); };
                _buttons[id] = click;
                button.Click += delegate { Run(click); };
                box.Controls.Add(button);
            }
            int width = Math.Max(x + colWidth + 4, TextRenderer.MeasureText(box.Text, box.Font).Width + 12);
            box.Size = new Size(width, 14 + rows * rowHeight + 4);
            return box;
        }

        /// <summary>Calls the add-in's ribbon callback of that name, as the ribbon does through IDispatch.</summary>
        private void Callback(string name, object arg)
        {
            MethodInfo m = Connect.GetType().GetMethod(name, new[] { arg is IRibbonUI ? typeof(IRibbonUI) : typeof(IRibbonControl) });
            if (m == null) throw new MissingMethodException("the add-in has no ribbon callback " + name);
            try { m.Invoke(Connect, new[] { arg }); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>Clicks a ribbon button by id; false when there is no such button.</summary>
        public bool ClickButton(string id)
        {
            if (!_buttons.TryGetValue(id, out Action click)) return false;
            try { click(); } finally { Redraw(); }
            return true;
        }

        /// <summary>A user's action: an exception is shown as PowerPoint shows an add-in's error; the slide is redrawn.</summary>
        private void Run(Action a)
        {
            try { a(); }
            catch (Exception e) { MessageBox.Show(this, e.Message, "PowerPoint", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            Redraw();
        }

        // ------------------------------------------------------------------ keys

        /// <summary>Every key pressed in this window goes to the keyboard hook first, as with a thread hook on Windows.</summary>
        public bool PreFilterMessage(ref Message m)
        {
            const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
            if (m.Msg != WM_KEYDOWN && m.Msg != WM_KEYUP && m.Msg != WM_SYSKEYDOWN && m.Msg != WM_SYSKEYUP) return false;
            Control c = Control.FromHandle(m.HWnd);
            if (c == null || c.FindForm() != this) return false;
            int vk = (int)((long)m.WParam & 0xFF);
            bool up = m.Msg == WM_KEYUP || m.Msg == WM_SYSKEYUP;
            bool swallowed = Key(vk, up, !up && _keysDown.Contains(vk));
            Redraw();
            return swallowed;
        }

        /// <summary>One key down or up through the win32 stand-in's hook chain; true when a hook swallowed it.</summary>
        public bool Key(int vk, bool up, bool repeat = false)
        {
            if (up) _keysDown.Remove(vk); else _keysDown.Add(vk);
            return Win32.StubKey(vk, up ? 1 : 0, repeat ? 1 : 0) != 0;
        }

        /// <summary>A chord such as Ctrl+Alt+Left pressed and let go: the modifiers down, the key down and up, the modifiers up.</summary>
        public bool Chord(string chord)
        {
            string[] parts = chord.Split('+');
            var mods = new List<int>();
            for (int i = 0; i < parts.Length - 1; i++)
            {
                switch (parts[i].Trim().ToLowerInvariant())
                {
                    case "ctrl": case "control": mods.Add(Win32.VK_CONTROL); break;
                    case "alt": mods.Add(Win32.VK_MENU); break;
                    case "shift": mods.Add(Win32.VK_SHIFT); break;
                    default: throw new ArgumentException("unknown modifier " + parts[i]);
                }
            }
            int vk = Win32.KeyCode(parts[parts.Length - 1].Trim());
            if (vk == 0) throw new ArgumentException("unknown key " + parts[parts.Length - 1]);
            try
            {
                foreach (int m in mods) Key(m, false);
                bool swallowed = Key(vk, false);
                Key(vk, true);
                return swallowed;
            }
            finally
            {
                for (int i = mods.Count - 1; i >= 0; i--) Key(mods[i], true);
                Redraw();
            }
        }
    }
}
