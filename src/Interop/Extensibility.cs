/*
 * Redeclares Office's IDTExtensibility2 add-in interface with its fixed GUID and dispatch ids,
 * plus the connect and disconnect modes Office passes, so a class here can receive load, startup
 * and unload calls.
 */
using System;
using System.Runtime.InteropServices;

namespace ObdeTor.Addin.Interop
{
    /// <summary>Office's add-in interface (Extensibility.IDTExtensibility2).</summary>
    [ComImport]
    [Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDTExtensibility2
    {
        /// <summary>
        /// Both objects arrive as IDispatch pointers and must be cast to their real types before
        /// use.
        /// </summary>
        [DispId(1)] void OnConnection([MarshalAs(UnmanagedType.IDispatch)] object application, ext_ConnectMode connectMode,
                                      [MarshalAs(UnmanagedType.IDispatch)] object addInInst, ref Array custom);
        [DispId(2)] void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom);
        [DispId(3)] void OnAddInsUpdate(ref Array custom);
        [DispId(4)] void OnStartupComplete(ref Array custom);
        [DispId(5)] void OnBeginShutdown(ref Array custom);
    }

    public enum ext_ConnectMode
    {
        ext_cm_AfterStartup = 0,
        ext_cm_Startup = 1,
        ext_cm_External = 2,
        ext_cm_CommandLine = 3,
        ext_cm_Solution = 4,
        ext_cm_UISetup = 5
    }

    public enum ext_DisconnectMode
    {
        /// <summary>
        /// HostShutdown comes when PowerPoint exits; UserClosed comes when the add-in is turned off
        /// while PowerPoint keeps running.
        /// </summary>
        ext_dm_HostShutdown = 0,
        ext_dm_UserClosed = 1,
        ext_dm_UISetupComplete = 2,
        ext_dm_SolutionClosed = 3
    }
}
