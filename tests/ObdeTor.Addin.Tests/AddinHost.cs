using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Core;
using ObdeTor.Addin.Interop;
using Xunit;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObdeTor.Addin.Tests
{
    [CollectionDefinition("addin")]
    public sealed class AddinCollection : ICollectionFixture<AddinHost> { }

    /// <summary>
    /// Loads the add-in as PowerPoint does, on a UI thread of its own, over the stand-in
    /// PowerPoint: the win32 stand-in's timers are pumped and its keys pressed on that thread,
    /// and the dialogs the add-in opens are read and answered by the test.
    /// </summary>
    public sealed class AddinHost : IDisposable
    {
        [DllImport("user32.dll")] private static extern void StubSetHostWindow(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern void StubSetKeyDown(int vk, int down);
        [DllImport("user32.dll")] private static extern int StubKey(int vk, int up, int repeat);
        [DllImport("user32.dll")] private static extern int StubPumpTimers();

        private readonly Form _form;
        private readonly Connect _connect = new Connect();
        private IAsyncResult _pending;

        public PowerPoint.Application App { get; private set; }
        public IAutomation Automation { get; private set; }

        public AddinHost()
        {
            Form form = null;
            var ready = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                form = new Form { Text = "PowerPoint", ShowInTaskbar = false };
                // Reading Handle creates the window on this thread before ready is set, so Invoke
                // and BeginInvoke from the test thread have a handle to marshal to.
                IntPtr h = form.Handle;
                ready.Set();
                // The loop runs with no main form, so the hidden host window is never shown and
                // the loop does not end when a form closes.
                System.Windows.Forms.Application.Run(new ApplicationContext());
            });
            // A background thread does not keep the test process alive after the run.
            ui.IsBackground = true;
            // WinForms and the COM-style add-in expect a single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.Wait();
            _form = form;
            Ui(() => StubSetHostWindow(_form.Handle));
            NewDeck();
            // The log length is taken before start-up, so only lines this start writes are
            // searched for the licence result.
            int logged = LogText().Length;
            Ui(() => { Array custom = new object[0]; _connect.OnStartupComplete(ref custom); });
            AwaitLicenceCheck(logged);
            Automation.AskPaused = true;   // the share question only where a test asks for it
        }

        /// <summary>A fresh stand-in PowerPoint handed to the add-in through OnConnection.</summary>
        public PowerPoint.Application NewDeck()
        {
            Ui(() =>
            {
                App = new PowerPoint.Application();
                App.HWND = _form.Handle.ToInt32();
                App.Visible = MsoTriState.msoFalse;   // no start-up notices unless a test asks
                var addin = new COMAddIn();
                Array custom = new object[0];
                _connect.OnConnection(App, ext_ConnectMode.ext_cm_Startup, addin, ref custom);
                Automation = (IAutomation)addin.Object;
            });
            return App;
        }

        /// <summary>Unloads the add-in and loads it again after start-up, as PowerPoint's COM Add-ins dialog does.</summary>
        public void Restart()
        {
            int logged = LogText().Length;
            Ui(() =>
            {
                Array custom = new object[0];
                _connect.OnDisconnection(ext_DisconnectMode.ext_dm_UserClosed, ref custom);
                var addin = new COMAddIn();
                _connect.OnConnection(App, ext_ConnectMode.ext_cm_AfterStartup, addin, ref custom);
                Automation = (IAutomation)addin.Object;
            });
            AwaitLicenceCheck(logged);
        }

        /// <summary>
        /// Waits for the licence check a start runs on a worker, and for its result on the UI thread:
        /// under Mono a registry key that another thread closes reads as empty meanwhile.
        /// </summary>
        private void AwaitLicenceCheck(int logged)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < end)
            {
                string log = LogText();
                // A log shorter than at the start is searched from its beginning rather than
                // failing in Substring.
                if (log.Substring(log.Length < logged ? 0 : logged).Contains(" off the main thread"))
                {
                    Ui(() => { });   // the worker posts its result right after the line
                    return;
                }
                Thread.Sleep(20);
            }
            throw new TimeoutException("the licence check did not log its result");
        }

        /// <summary>The add-in's log, opened so that its writes are not refused while it is read.</summary>
        private string LogText()
        {
            // A log that does not exist yet reads as empty, so the wait goes on until it appears.
            if (!File.Exists(Automation.LogPath)) return "";
            using (var f = new FileStream(Automation.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(f))
                return r.ReadToEnd();
        }

        public PowerPoint.Slide Slide => App.ActivePresentation.Slides[1];

        public PowerPoint.Shape Box(string name, float left, float top, float width, float height, string text = null)
        {
            return Ui(() =>
            {
                PowerPoint.Shape s = text == null
                    ? Slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, left, top, width, height)
                    : Slide.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, left, top, width, height);
                s.Name = name;
                if (text != null) s.TextFrame.TextRange.Text = text;
                return s;
            });
        }

        public void Select(params PowerPoint.Shape[] shapes)
        {
            Ui(() => Slide.Shapes.Range(shapes.Select(s => (object)s.Name).ToArray()).Select(MsoTriState.msoTrue));
        }

        public void Ui(Action a) { Ui<object>(() => { a(); return null; }); }

        /// <summary>
        /// Invoke blocks until the UI thread has run the call, and an exception raised there is
        /// rethrown on the caller.
        /// </summary>
        public T Ui<T>(Func<T> f) { return (T)_form.Invoke(f); }

        /// <summary>Clicks a ribbon button; fails on a dialog that nobody answers.</summary>
        public bool Click(string id)
        {
            return Finish(Begin(() => Connect.ClickButton(id)));
        }

        /// <summary>Starts work on the UI thread and returns at once: dialogs are then answered.</summary>
        public IAsyncResult Begin(Func<bool> f)
        {
            _pending = _form.BeginInvoke(f);
            return _pending;
        }

        /// <summary>Waits for the work to end, failing (and closing it) on a dialog.</summary>
        public bool Finish(IAsyncResult r)
        {
            string d = NextDialog(r);
            if (d != null)
            {
                while (NextDialog(r) != null) Ui(() => { Form f = TopDialog(); (f.CancelButton ?? Controls(f).OfType<Button>().Last()).PerformClick(); });
                Assert.Fail("unexpected dialog: " + d);
            }
            return (bool)_form.EndInvoke(r);
        }

        /// <summary>The text of the next dialog the work opens, or null once the work has ended.</summary>
        public string NextDialog(IAsyncResult r, int timeoutMs = 10000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < end)
            {
                string t = Ui(() => { Form f = TopDialog(); return f == null ? null : DialogText(f); });
                if (t != null) return t;
                // With no work given, this waits only for a dialog and throws once the timeout
                // passes.
                if (r != null && r.IsCompleted) return null;
                Thread.Sleep(20);
            }
            throw new TimeoutException("neither a dialog nor the end of the work");
        }

        /// <summary>Types the input (if any) into the open dialog and presses its button.</summary>
        public void Answer(string button, string input = null)
        {
            Ui(() =>
            {
                Form f = TopDialog();
                if (input != null) Controls(f).OfType<TextBox>().First().Text = input;
                // The "&" mnemonic markers are removed before comparing. First throws when no
                // button has that text.
                Button b = Controls(f).OfType<Button>().First(x => x.Text.Replace("&", "") == button);
                b.PerformClick();
            });
            // This gives the dialog time to close and the work time to go on before the next read.
            Thread.Sleep(50);
        }

        /// <summary>The open forms of the add-in (dialogs and modeless panes), newest last.</summary>
        public List<Form> Forms()
        {
            return Ui(() => System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f != _form && f.Visible).ToList());
        }

        private Form TopDialog()
        {
            // Only modal forms count, so the modeless panes Forms lists are never answered. The
            // last one is the newest.
            return System.Windows.Forms.Application.OpenForms.Cast<Form>().LastOrDefault(f => f != _form && f.Visible && f.Modal);
        }

        private static IEnumerable<Control> Controls(Control c)
        {
            foreach (Control x in c.Controls)
            {
                yield return x;
                foreach (Control y in Controls(x)) yield return y;
            }
        }

        public static string DialogText(Form f)
        {
            // A form with a non-public msgbox_text field is read from that field. Any other form
            // is read from its non-button controls, in tree order.
            FieldInfo msg = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            if (msg != null) return f.Text + ": " + msg.GetValue(f);
            return f.Text + ": " + string.Join(" ", Controls(f).Where(c => !(c is Button)).Select(c => c.Text));
        }

        /// <summary>Presses a chord in PowerPoint's window through the stand-in's key path.</summary>
        public bool Key(Keys mods, int vk, bool repeat = false)
        {
            return Ui(() =>
            {
                // The modifiers are held down around the key's down and up events so the hooks see
                // the chord. Only the key-down's swallowed flag is returned.
                SetMods(mods, true);
                bool swallowed = StubKey(vk, 0, repeat ? 1 : 0) != 0;
                StubKey(vk, 1, 0);
                SetMods(mods, false);
                return swallowed;
            });
        }

        private static void SetMods(Keys mods, bool down)
        {
            int d = down ? 1 : 0;
            // These are the same codes as VK_CONTROL, VK_SHIFT and VK_MENU.
            if ((mods & Keys.Control) != 0) StubSetKeyDown(0x11, d);
            if ((mods & Keys.Shift) != 0) StubSetKeyDown(0x10, d);
            if ((mods & Keys.Alt) != 0) StubSetKeyDown(0x12, d);
        }

        /// <summary>Pumps the stand-in's due timers on the UI thread for a while.</summary>
        public void Pump(int forMs = 0)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(forMs);
            // The do-while pumps at least once, even when forMs is 0.
            do
            {
                Ui(() => StubPumpTimers());
                Thread.Sleep(20);
            } while (DateTime.UtcNow < end);
        }

        /// <summary>Pumps the due timers once, returning at once so that a dialog a timer opens can be answered.</summary>
        public IAsyncResult BeginPump()
        {
            // The comparison only turns the fired count into the bool that Begin and Finish
            // expect.
            return Begin(() => StubPumpTimers() >= 0);
        }

        public void Dispose()
        {
            // Errors during shutdown are swallowed so that disposing the shared fixture cannot
            // fail the run.
            try { Ui(() => { Array custom = new object[0]; _connect.OnBeginShutdown(ref custom); }); } catch { }
        }
    }
}
