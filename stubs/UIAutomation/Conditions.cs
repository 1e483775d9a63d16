// Stand-in for UI Automation (System.Windows.Automation, UIAutomationClient part), which Mono lacks:
// the conditions PaneToggle builds. They are evaluated for real against the stand-in's elements.
using System;

namespace System.Windows.Automation
{
    /// <summary>A test of an element, used by FindAll/FindFirst.</summary>
    public abstract class Condition
    {
        internal Condition() { }
        internal abstract bool Matches(AutomationElement element);
    }

    /// <summary>Matches when the element's property equals the value (strings: exact, case-sensitive).</summary>
    public class PropertyCondition : Condition
    {
        public PropertyCondition(AutomationProperty property, object value)
        {
            if (property == null) throw new ArgumentNullException(nameof(property));
            if (value != null && !property.ValueType.IsInstanceOfType(value))
                throw new ArgumentException("Value for " + property.ProgrammaticName + " must be of type " + property.ValueType.Name + ".", nameof(value));
            Property = property;
            Value = value;
        }

        public AutomationProperty Property { get; }
        public object Value { get; }

        internal override bool Matches(AutomationElement element)
            => Equals(element.GetPropertyValue(Property), Value);
    }

    /// <summary>Matches when all of its conditions match.</summary>
    public class AndCondition : Condition
    {
        readonly Condition[] _conditions;

        public AndCondition(params Condition[] conditions) { _conditions = Check(conditions); }

        internal override bool Matches(AutomationElement element)
        {
            foreach (var c in _conditions) if (!c.Matches(element)) return false;
            return true;
        }

        internal static Condition[] Check(Condition[] conditions)
        {
            if (conditions == null) throw new ArgumentNullException(nameof(conditions));
            if (conditions.Length < 2) throw new ArgumentException("Must have at least two conditions.", nameof(conditions));
            foreach (var c in conditions) if (c == null) throw new ArgumentException("A condition is null.", nameof(conditions));
            return (Condition[])conditions.Clone();
        }
    }
}
