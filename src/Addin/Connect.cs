/*
 * Implements the PowerPoint COM add-in: PowerPoint calls the IDTExtensibility2 members for the
 * lifecycle and the ribbon callbacks for the custom UI. OnConnection records the Application,
 * initialises MainThread, publishes an Automation object and builds the router table. Start then
 * loads usage counts, starts a 500 ms timer that watches for the macro add-in, prefetches panel
 * keys and checks the licence on a thread-pool worker. The result is posted back to the UI thread,
 * where AfterLicenceCheck installs the keyboard hook or schedules a licence notice, then sends a
 * usage ping. Static fields shared by Start, the timer callback and AfterLicenceCheck carry the
 * session number and whether the macro add-in has taken the shortcuts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ObdeTor.Addin.Commands;
using ObdeTor.Addin.Interop;
using ObdeTor.Addin.Keyboard;
using ObdeTor.Addin.Licensing;
using ObdeTor.Addin.Native;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Win32;
namespace ObdeTor.Addin
{
    /// <summary>
    /// The PowerPoint add-in (ProgID ObdeTor.Addin): ribbon callbacks and the add-in
    /// lifecycle. The keyboard hook goes on once the licence check has succeeded.
    /// </summary>
    [ComVisible(true)]
    [Guid("7C2D4E6F-8A1B-4C3D-9E5F-1183B5700A01")]
    [ProgId("ObdeTor.Addin")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ObdeTor.Addin.Ribbon.IRibbonCallbacks))]
    public sealed partial class Connect : IDTExtensibility2, IRibbonExtensibility, ObdeTor.Addin.Ribbon.IRibbonCallbacks
    {
        /// <summary>
        /// Static so that static code, such as the timer callback, can reach PowerPoint. It is set
        /// on each OnConnection.
        /// </summary>
        public static Microsoft.Office.Interop.PowerPoint.Application App { get; private set; }

        private Automation _automation;
        private bool _started;

        /// <summary>
        /// Held in a static readonly field so the delegate passed to native SetTimer stays
        /// reachable and is not garbage-collected while the timer can still call it.
        /// </summary>
        private static readonly NativeMethods.TimerProc TakeoverProc = TakeoverTick;
        /// <summary>
        /// IntPtr.Zero means no timer is running; StopTakeover relies on this to make repeated
        /// stops harmless.
        /// </summary>
        private static IntPtr _takeoverTimer = IntPtr.Zero;
        private Microsoft.Office.Core.IRibbonUI _ribbon;

        /// <summary>Counts the starts, so a licence result from an earlier session is ignored.</summary>
        private static int _session;
        /// <summary>
        /// Ticks since the last StartTakeover, which resets it to 0.
        /// </summary>
        private static int _takeoverTicks;
        /// <summary>
        /// Only ever set to true, and Stop does not clear it, so once the macro add-in is seen it
        /// stays true for the rest of the process.
        /// </summary>
        private static bool _ppamThisSession;

        // ---------------------------------------------------------------
        // IRibbonExtensibility / IRibbonCallbacks
        // ---------------------------------------------------------------

        public string GetCustomUI(string RibbonID)
        {
            // A failure is logged and turned into empty XML, so PowerPoint receives "" instead of
            // a COM exception.
            try { return Ribbon.RibbonXml.Xml; }
            catch (Exception e) { Log.Error("GetCustomUI", e); return ""; }
        }

        public void OnRibbonLoad(Microsoft.Office.Core.IRibbonUI ribbon)
        {
            _ribbon = ribbon;
            Log.Info("ribbon loaded");
        }

        public void OnButton(Microsoft.Office.Core.IRibbonControl control)
        {
            string id = "";
            // Reading Id crosses COM and may throw; the click is then dropped after logging.
            try { id = control.Id; } catch (Exception e) { Log.Error("ribbon control id", e); return; }
            ClickButton(id);
        }

        /// <summary>Runs the command behind one ribbon button.</summary>
        internal static bool ClickButton(string id)
        {
            Ribbon.RibbonButton b = null;
            try
            {
                // An unknown id is only logged and returns false; the user sees no message.
                b = Ribbon.RibbonXml.Find(id);
                if (b == null) { Log.Info("ribbon: unknown button " + id); return false; }
                // RunFromRibbon returning false means the button's Run name has no command in the
                // router, and this is logged rather than shown.
                if (!Router.RunFromRibbon(b.Run))
                {
                    Log.Info("ribbon: " + b.Run + " is not in this build");
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error("ribbon " + id, e);
                // The warning is wrapped on its own so a failure to show it cannot escape. The
                // label falls back to "That button" when Find threw before b was assigned.
                try { Ui.Warn((b != null ? b.Label : "That button") + " did not finish: " + e.Message, "ObdeTor"); } catch { }
                return false;
            }
        }

        // ---------------------------------------------------------------
        // IDTExtensibility2
        // ---------------------------------------------------------------

        public void OnConnection(object application, ext_ConnectMode connectMode,
                                 object addInInst, ref Array custom)
        {
            try
            {
                // The cast throws if the host object is not a PowerPoint Application, and the
                // outer catch then logs it and leaves the add-in unstarted.
                App = (Microsoft.Office.Interop.PowerPoint.Application)application;
                string ppv = "";
                // A failure to read the version only leaves it blank in the log line.
                try { ppv = App.Version; } catch { }
                Log.Info("OnConnection mode=" + connectMode + " add-in " + Automation.VersionString + " PowerPoint " + ppv);
                // First on the UI thread, so the worker's licence result can find it.
                try { MainThread.Init(); } catch (Exception e) { Log.Error("MainThread.Init", e); }

                // Hand PowerPoint our COM object so an outside controller can reach it.
                _automation = new Automation();
                try
                {
                    // The as-cast yields null when addInInst is not a COMAddIn, and then no
                    // Automation object is published.
                    COMAddIn addin = addInInst as COMAddIn;
                    if (addin != null) addin.Object = _automation;
                }
                catch (Exception e) { Log.Error("COMAddIn.Object", e); }

                // Runs on every connection, before Start is reached from either this method or
                // OnStartupComplete.
                Router.BuildTable();

                // Loaded after PowerPoint had started: OnStartupComplete will not come, so start here.
                if (connectMode == ext_ConnectMode.ext_cm_AfterStartup)
                    Start();
            }
            catch (Exception e) { Log.Error("OnConnection", e); }
        }

        public void OnStartupComplete(ref Array custom)
        {
            // After an AfterStartup connection Start has already run, and its _started guard makes
            // this call do nothing.
            Start();
        }

        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
        {
            Log.Info("OnDisconnection mode=" + removeMode);
            // On shutdown both this and OnBeginShutdown may call Stop, so it can run twice;
            // StopTakeover returns early once the timer handle is zero.
            Stop();
        }

        public void OnBeginShutdown(ref Array custom)
        {
            Log.Info("OnBeginShutdown");
            Stop();
        }

        public void OnAddInsUpdate(ref Array custom) { }

        private void Start()
        {
            // Guards against a second start from OnConnection and OnStartupComplete in the same
            // session.
            if (_started) return;
            _started = true;
            // A failure to load counts is logged, and the rest of the start still runs.
            try { Counts.Load(); } catch (Exception e) { Log.Error("Counts.Load", e); }
            StartTakeover();
            PanelKeys.Prefetch();

            // The licence check runs on a worker; its result comes back to the main thread.
            int session = ++_session;
            // The worker captures the session number taken just before. licensed stays false if
            // CheckLicense throws, so a failed check is treated as unlicensed.
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool licensed = false;
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    licensed = License.CheckLicense();
                    Log.Info("licence: " + License.GetLicenseStatus()
                        + (licensed ? "" : " (problem: " + License.LicenseProblem + ")")
                        + ", checked in " + sw.ElapsedMilliseconds + " ms off the main thread");
                }
                catch (Exception e) { Log.Error("CheckLicense", e); }
                // MainThread.Post queues the call onto the UI thread with BeginInvoke. It runs
                // inline when already on that thread or when MainThread has no control.
                try { MainThread.Post(delegate { AfterLicenceCheck(session, licensed); }); }
                catch (Exception e) { Log.Error("licence result", e); }
            });
        }

        /// <summary>Back on the main thread with the result.</summary>
        private void AfterLicenceCheck(int session, bool licensed)
        {
            // Example: session 1 starts, Stop runs and session 2 starts before worker 1 finishes;
            // worker 1's result carries 1, which differs from _session 2, and is dropped.
            if (!_started || session != _session) return;   // belongs to a session that ended

            if (licensed)
            {
                // Once the macro add-in has been detected this session, the hook is not installed
                // even when licensed, so the two do not both handle the shortcuts.
                if (_ppamThisSession)
                    // The macro add-in owns the keys already.
                    Log.Info("licensed; the macro add-in keeps the shortcuts until PowerPoint restarts");
                else
                    KeyboardHook.Install();
            }
            else
            {
                License.ScheduleLicenseNotice();
            }

            // The ping is sent for both outcomes, with the licence result passed along.
            VerifyLicense.SendUsagePing(licensed);
        }

        private void Stop()
        {
            // The timer is stopped first so no later tick can act on a stopped add-in. _started is
            // cleared last, so a late licence result is ignored by the check in AfterLicenceCheck.
            StopTakeover();
            KeyboardHook.Remove();
            try { Counts.Flush(); } catch (Exception e) { Log.Error("Counts.Flush", e); }
            MainThread.Shutdown();
            _started = false;
        }

        private static void StartTakeover()
        {
            _takeoverTicks = 0;
            // With no window handle, Windows assigns the timer id and returns it; the callback
            // runs from the UI thread's message loop about every 500 ms.
            _takeoverTimer = NativeMethods.SetTimer(IntPtr.Zero, IntPtr.Zero, 500, TakeoverProc);
        }

        private static void StopTakeover()
        {
            if (_takeoverTimer == IntPtr.Zero) return;
            // The timer is identified by the id SetTimer returned, since it was created with no
            // window.
            NativeMethods.KillTimer(IntPtr.Zero, _takeoverTimer);
            _takeoverTimer = IntPtr.Zero;
        }

        /// <summary>Polls for the macro add-in and leaves the keys to it once it is loaded.</summary>
        private static void TakeoverTick(IntPtr hWnd, uint uMsg, IntPtr idEvent, uint dwTime)
        {
            try
            {
                // After 20 ticks without the macro add-in (20 × 500 ms ≈ 10 s) the timer is
                // stopped further down.
                _takeoverTicks++;
                if (MacroAddinLoaded())
                {
                    StopTakeover();
                    // The takeover was already handled earlier in this process, so only the timer
                    // stop above is needed.
                    if (_ppamThisSession) return;

                    _ppamThisSession = true;
                    // Removing the hook leaves the shortcut keys to the macro add-in.
                    KeyboardHook.Remove();
                    Log.Info("the macro add-in is loaded in this session: it keeps the shortcuts until PowerPoint restarts");
                    // The message is shown only when the PowerPoint window is visible.
                    if (App.Visible == MsoTriState.msoTrue)
                        Ui.Info("ObdeTor has been updated. Restart PowerPoint to finish: until then, the previous version runs the keyboard shortcuts.",
                                "ObdeTor");
                    return;
                }

                // Don't poll forever on a machine that never loads the macro add-in.
                if (_takeoverTicks >= 20) StopTakeover();   // ~10s
            }
            catch (Exception e)
            {
                Log.Error("TakeoverTick", e);
                // Any exception also ends polling, so a check that keeps failing is not retried
                // every half second.
                StopTakeover();
            }
        }
    }
}
