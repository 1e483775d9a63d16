// Stand-in for UI Automation (System.Windows.Automation, UIAutomationTypes part), which Mono lacks:
// only the identifiers, control types, tree scopes and exception that ObdeTor's PaneToggle uses,
// with the ids and programmatic names of the real ones.
using System;

namespace System.Windows.Automation
{
    /// <summary>The base of properties, patterns and control types: a number and a name.</summary>
    public class AutomationIdentifier : IComparable
    {
        internal AutomationIdentifier(int id, string programmaticName)
        {
            Id = id;
            ProgrammaticName = programmaticName;
        }

        public int Id { get; }
        public string ProgrammaticName { get; }

        public int CompareTo(object obj) => Id - ((AutomationIdentifier)obj).Id;
        public override string ToString() => ProgrammaticName;
    }

    /// <summary>An element property; <see cref="ValueType"/> is what its values are.</summary>
    public sealed class AutomationProperty : AutomationIdentifier
    {
        internal AutomationProperty(int id, string name, Type valueType) : base(id, name) { ValueType = valueType; }
        internal Type ValueType { get; }
    }

    /// <summary>A control pattern (Invoke, ExpandCollapse, SelectionItem).</summary>
    public sealed class AutomationPattern : AutomationIdentifier
    {
        internal AutomationPattern(int id, string name) : base(id, name) { }
    }

    /// <summary>The kind of an element; each kind is one instance, so it compares by reference.</summary>
    public sealed class ControlType : AutomationIdentifier
    {
        ControlType(int id, string name) : base(id, "ControlType." + name) { }

        public static readonly ControlType Button = new ControlType(50000, "Button");
        public static readonly ControlType MenuItem = new ControlType(50011, "MenuItem");
        public static readonly ControlType TabItem = new ControlType(50019, "TabItem");
        public static readonly ControlType Group = new ControlType(50026, "Group");
        public static readonly ControlType Window = new ControlType(50032, "Window");
        public static readonly ControlType Pane = new ControlType(50033, "Pane");
    }

    /// <summary>Which part of the tree a find looks at, relative to the element it starts from.</summary>
    [Flags]
    public enum TreeScope
    {
        Element = 0x1,
        Children = 0x2,
        Descendants = 0x4,
        Subtree = Element | Children | Descendants,
        Parent = 0x8,
        Ancestors = 0x10,
    }

    /// <summary>The element asked for is not (or no longer) there.</summary>
    [Serializable]
    public class ElementNotAvailableException : InvalidOperationException
    {
        public ElementNotAvailableException() : base("The target element corresponds to UI that is no longer available.") { }
        public ElementNotAvailableException(string message) : base(message) { }
        public ElementNotAvailableException(string message, Exception inner) : base(message, inner) { }
    }
}
