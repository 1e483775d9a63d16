// Stand-in for PowerPoint's object model: the Office add-in and ribbon types (COMAddIn, IRibbon*) and
// CommandBars, which here records the built-in commands (dialogs) it is asked to run.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Microsoft.Office.Interop.PowerPoint")]

namespace Microsoft.Office.Core
{
    /// <summary>The add-in as Office lists it; Object is what an outside controller reaches.</summary>
    public class COMAddIn
    {
        public object Object { get; set; }
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
    }

    public class CommandBars
    {
        /// <summary>Stand-in extra: every idMso passed to ExecuteMso, in order.</summary>
        public List<string> Executed { get; } = new List<string>();

        public void ExecuteMso(string idMso)
        {
            Executed.Add(idMso);
        }
    }
}
