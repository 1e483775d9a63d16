/*
 * Exposes a COM-visible object that an outside controller reaches through PowerPoint's add-in
 * Object property, and forwards each call to static services elsewhere in the add-in: command
 * routing, keyboard hook, licensing, usage counts, panes, ribbon and settings. Most members are
 * one-line pass-throughs that return the service's result unchanged. Run logs and rethrows any
 * exception, and Commands builds a semicolon-separated text listing from the router's bindings.
 * The two calls that change UI state, RunRibbonButton and SetKeyboardHook, go through
 * MainThread.Run so they execute on PowerPoint's UI thread while the caller waits. Connect creates
 * one instance in OnConnection and hands it to PowerPoint.
 */
using System;
using ObdeTor.Addin.Commands;
using ObdeTor.Addin.Keyboard;
using ObdeTor.Addin.Licensing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace ObdeTor.Addin
{
    /// <summary>
    /// The COM object handed to PowerPoint as the add-in's Object. Through it an outside
    /// controller can run commands by name, read the add-in's state and reach its test seams.
    /// </summary>
    [ComVisible(true)]
    [Guid("7C2D4E6F-8A1B-4C3D-9E5F-1183B5700A03")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class Automation : IAutomation
    {
        /// <summary>Major.Minor.Build of this assembly.</summary>
        public static string VersionString
        {
            get
            {
                Version v = typeof(Automation).Assembly.GetName().Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        public string Version => VersionString;
        /// <summary>
        /// Reads the hook's state on each access rather than keeping a copy, so the controller sees
        /// changes made by install, remove or the takeover timer.
        /// </summary>
        public bool HookEnabled => KeyboardHook.HookEnabled;
        public string LogPath => Log.Path;

        public bool Run(string command)
        {
            try
            {
                // The router's result is returned as it is; only exceptions get extra handling
                // here.
                return Router.RunByName(command);
            }
            catch (Exception e)
            {
                Log.Error("Automation.Run " + command, e);
                // The bare throw keeps the original stack trace after the failure has been logged
                // with the command name, so the COM caller still receives the error.
                throw;
            }
        }

        /// <summary>Every binding: name=chord=ported=countId, semicolon separated.</summary>
        public string Commands()
        {
            // The separator is added before every entry except the first, so the result has no
            // leading or trailing ';' and is "" when there are no bindings.
            StringBuilder b = new StringBuilder();
            foreach (Binding bnd in Router.Bindings)
            {
                if (b.Length > 0) b.Append(';');
                // Example: a binding named A with Ctrl and Shift, Vk 0x25, Ported true and CountId
                // 3 is written as "A=Ctrl+Shift+Left=ported=3".
                b.Append(bnd.Name).Append('=').Append(Chord(bnd))
                 .Append('=').Append(bnd.Ported ? "ported" : "pending")
                 .Append('=').Append(bnd.CountId);
            }
            return b.ToString();
        }

        private static string Chord(Binding b)
        {
            // A binding with no modifier flags is reported as "(none)" and its key is not shown at
            // all.
            if (b.Mods == 0) return "(none)";
            StringBuilder s = new StringBuilder();
            // Modifiers are always written in the order Ctrl, Alt, Shift, whatever order the flags
            // were combined in.
            if ((b.Mods & Mods.Ctrl) != 0) s.Append("Ctrl+");
            if ((b.Mods & Mods.Alt) != 0) s.Append("Alt+");
            if ((b.Mods & Mods.Shift) != 0) s.Append("Shift+");
            // The named cases are Win32 virtual-key codes: space, the four arrow keys, and the
            // US-layout bracket and backquote keys.
            switch (b.Vk)
            {
                case 0x20: s.Append("Space"); break;
                case 0x25: s.Append("Left"); break;
                case 0x26: s.Append("Up"); break;
                case 0x27: s.Append("Right"); break;
                case 0x28: s.Append("Down"); break;
                case 0xDB: s.Append("["); break;
                case 0xDD: s.Append("]"); break;
                case 0xC0: s.Append("`"); break;
                // Letters and digits have virtual-key codes equal to their uppercase ASCII values,
                // so the cast gives 0x41 → "A". Any other unlisted code is written as whatever
                // character has that value.
                default: s.Append((char)b.Vk); break;
            }
            return s.ToString();
        }

        /// <summary>
        /// Test seam: passes a synthetic AltGr chord to the keyboard hook.
        /// </summary>
        public bool TestAltGrChord(int vk, bool withShift, string klid)
        {
            // Runs on the calling thread; unlike the two UI members at the end, there is no switch
            // to the main thread.
            return KeyboardHook.TestAltGrChord(vk, withShift, klid);
        }

        // ---------------------------------------------------------------
        // Licensing, usage counts, panes and ribbon, exposed to the controller.
        // ---------------------------------------------------------------

        public string LicenseApiName() { return LicenseService.LicenseApiName(); }
        /// <summary>
        /// From here through ExportToExcelLast each member forwards directly on the caller's
        /// thread, with no logging or exception handling of its own, so any exception from the
        /// service reaches the COM caller.
        /// </summary>
        public string LSInstanceName() { return License.LSInstanceName(); }
        public string TestLicenseProbe() { return LicenseService.TestLicenseProbe(); }
        public string UsagePingPayload(bool licensed) { return VerifyLicense.UsagePingPayload(licensed); }
        public bool IsLSKey(string key) { return LicenseService.IsLSKey(key); }
        public string LicenseProblemTextFor(string problem, string reason) { return License.LicenseProblemTextFor(problem, reason); }
        public string FriendlyLicenseError(string reason) { return License.FriendlyLicenseError(reason); }
        public string CleanLicenseKey(string s) { return License.CleanLicenseKey(s); }
        public string LicenseKeyShapeProblem(string key) { return License.LicenseKeyShapeProblem(key); }
        public string GetLicenseStatus() { return License.GetLicenseStatus(); }
        public string DKHash(string text) { return License.DKHash(text); }
        public string UsagePingPayloadFor(bool licensed, string shareCounts, string countsJson, string today) { return VerifyLicense.UsagePingPayloadFor(licensed, shareCounts, countsJson, today); }
        public string CountsForPing(string countsJson, string today) { return Counts.CountsForPing(countsJson, today); }
        public string PruneCounts(string countsJson, string today) { return Counts.PruneCounts(countsJson, today); }
        public string ShareCounts => Counts.ShareCounts;
        /// <summary>
        /// The setter writes through to Counts, so the controller can change the paused state as
        /// well as read it.
        /// </summary>
        public bool AskPaused { get { return Counts.AskPaused; } set { Counts.AskPaused = value; } }
        public string ExportToExcelText() { return ExportToExcel.Text(); }
        public string PaneToggleProbe() { return PaneToggle.Probe(); }
        public bool UiaSelectTab(string name) { return PaneToggle.UiaSelectTab(name); }
        public bool UiaClosePane(string name) { return PaneToggle.UiaClosePane(name); }
        public bool InsertSvgOnSlide(string base64Svg, bool circle, string bgColorHex) { return PaneActions.InsertSvgOnSlide(base64Svg, circle, bgColorHex); }
        public bool InsertLineJson(string json) { return PaneActions.InsertLineOnSlide(json); }
        public bool InsertTextboxTableJson(string json) { return PaneActions.InsertTextboxTableOnSlide(json); }
        public bool InsertSymbolJson(string json) { return PaneActions.InsertSymbolOnSlide(json); }
        public bool InsertSticker(string text) { return Sticker.InsertStickerOnSlide(text); }
        public string WebPaneState(string key) { return WebPanes.State(key); }
        public bool WebPaneSignal(string key, string mode, string data, string bgColorHex) { return WebPanes.Signal(key, mode, data, bgColorHex); }
        public bool WebPaneClose(string key) { return WebPanes.CloseWindow(key); }
        public string RibbonXml() { return Ribbon.RibbonXml.Xml; }
        public string RibbonButtons() { return Ribbon.RibbonXml.Buttons(); }
        public string RibbonImageIds() { return Ribbon.RibbonXml.ImageIds(); }
        public string RibbonUnmapped() { return Ribbon.RibbonXml.Unmapped(); }
        public string RibbonBadImageIds() { return Ribbon.RibbonXml.BadImageIds(); }
        public string CheckImageIds(string ids) { return Ribbon.RibbonXml.CheckImageIds(ids); }
        public string PanelKeysStatus() { return PanelKeys.Status; }
        public string PanelKeysAssume(string mode) { return PanelKeys.Assume(mode); }
        public string StripPanelParts(string path) { return PanelParts.Strip(path); }
        /// <summary>
        /// Parsed with the invariant culture: a timestamp without an offset is taken as UTC, and
        /// one with an offset is converted to UTC, so FirstDayNew always receives a UTC DateTime.
        /// An unparsable string throws to the caller.
        /// </summary>
        public string FirstDayNew(string nowUtcIso) { return Counts.FirstDayNew(DateTime.Parse(nowUtcIso, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal)); }
        /// <summary>
        /// The out value is appended after a '|' so that both results reach the COM caller in one
        /// string, for example "X" and "Y" give "X|Y".
        /// </summary>
        public string FirstDayAdd(string json, string today, int n) { string c; return Counts.FirstDayAdd(json, today, n, out c) + "|" + c; }
        /// <summary>
        /// The flag from FirstDayFinalFor is appended as "|final=true" or "|final=false".
        /// </summary>
        public string FirstDayFieldsFor(string json, string today) { return Counts.FirstDayFieldsFor(json, today) + "|final=" + (Counts.FirstDayFinalFor(json, today) ? "true" : "false"); }
        public string FirstDayAnswered(string json, int status, bool final) { return Counts.FirstDayAnswered(json, status, final); }
        public string UsagePingPayloadFirstDay(bool licensed, string evt, string shareCounts, string countsJson, string firstDayJson, string today) { return VerifyLicense.UsagePingPayloadFirstDay(licensed, evt, shareCounts, countsJson, firstDayJson, today); }
        public string UiaPressPanel(string via, string button) { return PaneToggle.UiaPressPanel(via, button); }
        /// <summary>
        /// Returns "" when the value or key is missing or cannot be read, as DeckKeys.Read does not
        /// throw.
        /// </summary>
        public string FirstDayStored() { return Settings.DeckKeys.Read("FirstDay"); }
        /// <summary>
        /// A null outcome is turned into "" so the COM caller always receives a string.
        /// </summary>
        public string ExportToExcelLast() { return ExportToExcel.LastOutcome ?? ""; }

        public bool RunRibbonButton(string controlId)
        {
            // When called off the UI thread, MainThread.Run invokes the delegate there
            // synchronously. When already on the UI thread, or before MainThread.Init, it runs
            // inline. ClickButton catches its own exceptions and returns false.
            return MainThread.Run<bool>(delegate { return Connect.ClickButton(controlId); });
        }

        public bool SetKeyboardHook(bool on)
        {
            // The returned value is KeyboardHook.HookEnabled after the change, not the requested
            // value, so an install that did not take effect reports false.
            return MainThread.Run<bool>(delegate
            {
                if (on) KeyboardHook.Install(); else KeyboardHook.Remove();
                Log.Info("test switch: keyboard hook " + (KeyboardHook.HookEnabled ? "on" : "off"));
                return KeyboardHook.HookEnabled;
            });
        }
    }
}
