/*
 * Exposes the ribbon callbacks through IDispatch only, because Office looks up the handler names
 * written in the ribbon XML at run time.
 */
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace ObdeTor.Addin.Ribbon
{
    /// <summary>The callbacks the ribbon XML names.</summary>
    [ComVisible(true)]
    [Guid("7C2D4E6F-8A1B-4C3D-9E5F-1183B5700A04")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IRibbonCallbacks
    {
        void OnRibbonLoad(IRibbonUI ribbon);
        void OnButton(IRibbonControl control);
    }
}
