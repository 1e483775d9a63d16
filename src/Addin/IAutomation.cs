/*
 * Declares the dual COM interface an outside controller uses on the add-in's automation object.
 * Every member takes and returns only strings, booleans and ints, so scripts and other late-bound
 * callers can reach it through IDispatch, while early-bound callers go through the vtable. The
 * fixed GUID identifies the interface to those callers.
 */
using System.Runtime.InteropServices;

namespace ObdeTor.Addin
{
    /// <summary>What an outside controller sees of the add-in's COM object (Automation).</summary>
    [ComVisible(true)]
    [Guid("7C2D4E6F-8A1B-4C3D-9E5F-1183B5700A02")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IAutomation
    {
        /// <summary>
        /// In a dual interface the members fill vtable slots after IDispatch's, in the order
        /// declared here. With no DispId attributes, their dispatch ids follow the same order.
        /// Removing, inserting or reordering members under this GUID therefore breaks callers built
        /// against the old layout.
        /// </summary>
        string Version { get; }
        bool HookEnabled { get; }
        string LogPath { get; }
        bool Run(string command);
        string Commands();
        bool TestAltGrChord(int vk, bool withShift, string klid);
        string LicenseApiName();
        string LSInstanceName();
        string TestLicenseProbe();
        string UsagePingPayload(bool licensed);
        bool IsLSKey(string key);
        string LicenseProblemTextFor(string problem, string reason);
        string FriendlyLicenseError(string reason);
        string CleanLicenseKey(string s);
        string LicenseKeyShapeProblem(string key);
        string GetLicenseStatus();
        string DKHash(string text);
        string UsagePingPayloadFor(bool licensed, string shareCounts, string countsJson, string today);
        string CountsForPing(string countsJson, string today);
        string PruneCounts(string countsJson, string today);
        string ShareCounts { get; }
        /// <summary>
        /// This is the only member a controller can assign: it exports both a property get and a
        /// property put, while every other property is read-only.
        /// </summary>
        bool AskPaused { get; set; }
        string ExportToExcelText();
        string PaneToggleProbe();
        bool UiaSelectTab(string name);
        bool UiaClosePane(string name);
        bool InsertSvgOnSlide(string base64Svg, bool circle, string bgColorHex);
        bool InsertLineJson(string json);
        bool InsertTextboxTableJson(string json);
        bool InsertSymbolJson(string json);
        bool InsertSticker(string text);
        string WebPaneState(string key);
        bool WebPaneSignal(string key, string mode, string data, string bgColorHex);
        bool WebPaneClose(string key);
        string RibbonXml();
        string RibbonButtons();
        string RibbonImageIds();
        string RibbonUnmapped();
        string RibbonBadImageIds();
        string CheckImageIds(string ids);
        string PanelKeysStatus();
        string PanelKeysAssume(string mode);
        string StripPanelParts(string path);
        string FirstDayNew(string nowUtcIso);
        string FirstDayAdd(string json, string today, int n);
        string FirstDayFieldsFor(string json, string today);
        string FirstDayAnswered(string json, int status, bool final);
        string UsagePingPayloadFirstDay(bool licensed, string evt, string shareCounts, string countsJson, string firstDayJson, string today);
        string UiaPressPanel(string via, string button);
        string FirstDayStored();
        string ExportToExcelLast();
        bool RunRibbonButton(string controlId);
        bool SetKeyboardHook(bool on);
    }
}
