// Stand-in for UI Automation (System.Windows.Automation, UIAutomationClient part), which Mono lacks.
// A plain model: the desktop (RootElement) holds one element, the host's window, and nothing is
// inside that window. The host's window is the one the win32 stand-in was told of
// (StubGetHostWindow in libuser32.so); without it the desktop is empty. Finds walk this tree for
// real and test each element against the condition.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace System.Windows.Automation
{
    /// <summary>One element of the UI tree.</summary>
    public sealed class AutomationElement
    {
        public static readonly AutomationProperty ProcessIdProperty = new AutomationProperty(30002, "AutomationElementIdentifiers.ProcessIdProperty", typeof(int));
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty(30003, "AutomationElementIdentifiers.ControlTypeProperty", typeof(ControlType));
        public static readonly AutomationProperty NameProperty = new AutomationProperty(30005, "AutomationElementIdentifiers.NameProperty", typeof(string));
        public static readonly AutomationProperty AutomationIdProperty = new AutomationProperty(30011, "AutomationElementIdentifiers.AutomationIdProperty", typeof(string));
        public static readonly AutomationProperty ClassNameProperty = new AutomationProperty(30012, "AutomationElementIdentifiers.ClassNameProperty", typeof(string));
        public static readonly AutomationProperty NativeWindowHandleProperty = new AutomationProperty(30020, "AutomationElementIdentifiers.NativeWindowHandleProperty", typeof(int));

        // ---- the element's own state in the model ----
        readonly string _name, _className, _automationId;
        readonly ControlType _type;
        readonly int _processId;
        readonly IntPtr _handle;
        internal readonly List<AutomationElement> Children = new List<AutomationElement>();
        internal AutomationElement Parent;
        internal bool Gone;                 // taken out of the tree: the UI is no longer there
        internal Action OnInvoke;           // non-null: supports InvokePattern
        internal bool? Expanded;            // non-null: supports ExpandCollapsePattern
        internal bool? Selected;            // non-null: supports SelectionItemPattern

        internal AutomationElement(string name, ControlType type, string className, string automationId, int processId, IntPtr handle)
        {
            _name = name; _type = type; _className = className; _automationId = automationId;
            _processId = processId; _handle = handle;
        }

        internal IntPtr Handle => _handle;

        /// <summary>The desktop.</summary>
        public static AutomationElement RootElement => Desktop.Root;

        /// <summary>The element of a top-level window: here only the host's window exists.</summary>
        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) throw new ArgumentException("hwnd cannot be IntPtr.Zero.", nameof(hwnd));
            // A handle that is neither the desktop's nor the host window's gives
            // ElementNotAvailableException in this stub, unlike UI Automation, which gives an
            // element for any live top-level window.
            return Desktop.FromHandle(hwnd) ?? throw new ElementNotAvailableException();
        }

        /// <summary>
        /// Current here offers only Name, ControlType, AutomationId and ProcessId, whereas the
        /// library's struct also has ClassName, NativeWindowHandle and many other properties.
        /// </summary>
        public AutomationElementInformation Current => new AutomationElementInformation(this);

        /// <summary>The property values of an element, read when asked.</summary>
        public struct AutomationElementInformation
        {
            readonly AutomationElement _el;
            internal AutomationElementInformation(AutomationElement el) { _el = el; }

            public string Name => (string)_el.GetPropertyValue(NameProperty);
            public ControlType ControlType => (ControlType)_el.GetPropertyValue(ControlTypeProperty);
            public string AutomationId => (string)_el.GetPropertyValue(AutomationIdProperty);
            public int ProcessId => (int)_el.GetPropertyValue(ProcessIdProperty);
        }

        /// <summary>Throws when the element's UI is gone (the host's window closed or changed).</summary>
        internal void CheckAlive()
        {
            lock (Desktop.Gate) Desktop.Refresh();
            if (Gone) throw new ElementNotAvailableException();
        }

        internal object GetPropertyValue(AutomationProperty property)
        {
            CheckAlive();
            switch (property.Id)
            {
                case 30002: return _processId;
                case 30003: return _type;
                case 30005: return _name;
                case 30011: return _automationId;
                case 30012: return _className;
                case 30020: return unchecked((int)_handle.ToInt64());
                // Any property but the six declared above throws ArgumentException in this stub,
                // unlike UI Automation, which does not throw when asked for a property it defines.
                default: throw new ArgumentException("Property not supported: " + property.ProgrammaticName, nameof(property));
            }
        }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            var found = new List<AutomationElement>();
            Find(scope, condition, found, false);
            return new AutomationElementCollection(found);
        }

        public AutomationElement FindFirst(TreeScope scope, Condition condition)
        {
            var found = new List<AutomationElement>();
            Find(scope, condition, found, true);
            return found.Count > 0 ? found[0] : null;
        }

        void Find(TreeScope scope, Condition condition, List<AutomationElement> found, bool firstOnly)
        {
            if (condition == null) throw new ArgumentNullException(nameof(condition));
            if ((scope & (TreeScope.Parent | TreeScope.Ancestors)) != 0)
                throw new ArgumentException("TreeScope.Parent and TreeScope.Ancestors are not supported for FindFirst and FindAll.", nameof(scope));
            if ((scope & TreeScope.Subtree) == 0) throw new ArgumentException("TreeScope is empty.", nameof(scope));
            lock (Desktop.Gate)
            {
                Desktop.Refresh();
                CheckAlive();
                if ((scope & TreeScope.Element) != 0 && condition.Matches(this)) found.Add(this);
                if ((scope & (TreeScope.Children | TreeScope.Descendants)) != 0)
                    Walk(this, condition, found, firstOnly, (scope & TreeScope.Descendants) != 0);
                if (firstOnly && found.Count > 1) found.RemoveRange(1, found.Count - 1);
            }
        }

        static bool Walk(AutomationElement el, Condition condition, List<AutomationElement> found, bool firstOnly, bool deep)
        {
            foreach (var child in el.Children)
            {
                if (firstOnly && found.Count > 0) return true;
                if (condition.Matches(child)) found.Add(child);
                if (deep && Walk(child, condition, found, firstOnly, true)) return true;
            }
            return firstOnly && found.Count > 0;
        }

        public object GetCurrentPattern(AutomationPattern pattern)
        {
            object p;
            if (!TryGetCurrentPattern(pattern, out p)) throw new InvalidOperationException("Unsupported Pattern.");
            return p;
        }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            if (pattern == null) throw new ArgumentNullException(nameof(pattern));
            CheckAlive();
            patternObject = null;
            // Only InvokePattern, ExpandCollapsePattern and SelectionItemPattern can be had in
            // this stub, each only while its field is set, so every other pattern gives false
            // here, though UI Automation supports many more.
            if (pattern == InvokePattern.Pattern && OnInvoke != null) patternObject = new InvokePattern(this);
            else if (pattern == ExpandCollapsePattern.Pattern && Expanded.HasValue) patternObject = new ExpandCollapsePattern(this);
            else if (pattern == SelectionItemPattern.Pattern && Selected.HasValue) patternObject = new SelectionItemPattern(this);
            return patternObject != null;
        }
    }

    /// <summary>The elements a FindAll found.</summary>
    public class AutomationElementCollection : IEnumerable
    {
        readonly AutomationElement[] _items;
        internal AutomationElementCollection(List<AutomationElement> items) { _items = items.ToArray(); }

        public AutomationElement this[int index] => _items[index];
        public int Count => _items.Length;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>The static part of UI Automation that PaneToggle uses.</summary>
    public static class Automation
    {
        /// <summary>Whether two elements are the same piece of UI.</summary>
        public static bool Compare(AutomationElement el1, AutomationElement el2)
            => ReferenceEquals(el1, el2);   // one object per element in this model
    }

    /// <summary>The model: the desktop and the host's window on it.</summary>
    internal static class Desktop
    {
        internal static readonly object Gate = new object();
        static readonly AutomationElement _root =
            new AutomationElement("Desktop", ControlType.Pane, "#32769", "", 0, new IntPtr(0x10010));
        static AutomationElement _host;
        static bool _noStub;

        internal static AutomationElement Root { get { lock (Gate) { Refresh(); return _root; } } }

        internal static AutomationElement FromHandle(IntPtr hwnd)
        {
            lock (Gate)
            {
                Refresh();
                if (hwnd == _root.Handle) return _root;
                return _host != null && _host.Handle == hwnd ? _host : null;
            }
        }

        /// <summary>Puts the host's current window on the desktop (called under Gate).</summary>
        internal static void Refresh()
        {
            var hwnd = HostWindow();
            if (_host != null && _host.Handle == hwnd) return;
            if (_host != null) { _host.Gone = true; _host.Parent = null; }
            _root.Children.Clear();
            _host = null;
            if (hwnd == IntPtr.Zero) return;
            _host = new AutomationElement("PowerPoint", ControlType.Window, "PPTFrameClass", "",
                                          Process.GetCurrentProcess().Id, hwnd) { Parent = _root };
            _root.Children.Add(_host);
        }

        static IntPtr HostWindow()
        {
            if (_noStub) return IntPtr.Zero;
            try { return StubGetHostWindow(); }
            catch (DllNotFoundException) { _noStub = true; }
            catch (EntryPointNotFoundException) { _noStub = true; }
            return IntPtr.Zero;
        }

        /// <summary>The win32 stand-in's host window (stubs/win32).</summary>
        [DllImport("user32.dll")]
        static extern IntPtr StubGetHostWindow();
    }
}
