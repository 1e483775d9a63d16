// Stand-in for UI Automation (System.Windows.Automation, UIAutomationClient part), which Mono lacks:
// the three control patterns PaneToggle uses. No element of the stand-in's tree supports them
// (the host's window holds nothing), so TryGetCurrentPattern says false and GetCurrentPattern
// throws, as UI Automation does for an unsupported pattern; the pattern objects act on the
// element's own state.
using System;

namespace System.Windows.Automation
{
    /// <summary>Press a button or menu item.</summary>
    public class InvokePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10000, "InvokePatternIdentifiers.Pattern");

        readonly AutomationElement _el;
        internal InvokePattern(AutomationElement el) { _el = el; }

        public void Invoke() { _el.CheckAlive(); _el.OnInvoke(); }
    }

    /// <summary>Open or close a menu, group or drop-down.</summary>
    public class ExpandCollapsePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10005, "ExpandCollapsePatternIdentifiers.Pattern");

        readonly AutomationElement _el;
        internal ExpandCollapsePattern(AutomationElement el) { _el = el; }

        public void Expand() { _el.CheckAlive(); _el.Expanded = true; }
        public void Collapse() { _el.CheckAlive(); _el.Expanded = false; }
    }

    /// <summary>Select a tab (one of its siblings at a time).</summary>
    public class SelectionItemPattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10010, "SelectionItemPatternIdentifiers.Pattern");

        readonly AutomationElement _el;
        internal SelectionItemPattern(AutomationElement el) { _el = el; }

        public SelectionItemPatternInformation Current => new SelectionItemPatternInformation(_el);

        public void Select()
        {
            _el.CheckAlive();
            lock (Desktop.Gate)
            {
                if (_el.Parent != null)
                    foreach (var sibling in _el.Parent.Children)
                        if (sibling.Selected.HasValue) sibling.Selected = false;
                _el.Selected = true;
            }
        }

        public struct SelectionItemPatternInformation
        {
            readonly AutomationElement _el;
            internal SelectionItemPatternInformation(AutomationElement el) { _el = el; }

            public bool IsSelected { get { _el.CheckAlive(); return _el.Selected == true; } }
        }
    }
}
