// Stand-in for the .NET Framework's UIAutomationClient.dll (UI Automation client), version
// 4.0.0.0, loaded through MONO_PATH. An element stands for a window handle; no window here
// exposes controls to UI Automation, so searches below a window find nothing and no element
// offers a value: a caller reading a browser's address box gets nothing and asks the user.
using System;
using System.Collections.Generic;
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Automation
{
    public sealed class AutomationElement
    {
        public static readonly AutomationProperty ControlTypeProperty = AutomationElementIdentifiers.ControlTypeProperty;
        readonly IntPtr _hwnd;
        AutomationElement(IntPtr hwnd) { _hwnd = hwnd; }

        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) throw new ArgumentException("hwnd");
            return new AutomationElement(hwnd);
        }

        // 窗口里没有 UI Automation 可见的控件：Descendants/Children 为空；Element 本身是窗口，不满足任何控件条件
        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            if (condition == null) throw new ArgumentNullException("condition");
            return new AutomationElementCollection(new List<AutomationElement>());
        }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = null;
            return false;
        }

        public static bool operator ==(AutomationElement left, AutomationElement right)
        {
            if (ReferenceEquals(left, null) || ReferenceEquals(right, null)) return ReferenceEquals(left, right);
            return left._hwnd == right._hwnd;
        }
        public static bool operator !=(AutomationElement left, AutomationElement right) { return !(left == right); }
        public override bool Equals(object obj) { return this == obj as AutomationElement; }
        public override int GetHashCode() { return _hwnd.GetHashCode(); }
    }

    public class AutomationElementCollection
    {
        readonly List<AutomationElement> _items;
        internal AutomationElementCollection(List<AutomationElement> items) { _items = items; }
        public int Count { get { return _items.Count; } }
        public AutomationElement this[int index] { get { return _items[index]; } }
    }

    public abstract class Condition { }

    public class PropertyCondition : Condition
    {
        public PropertyCondition(AutomationProperty property, object value)
        {
            if (property == null) throw new ArgumentNullException("property");
            Property = property; Value = value;
        }
        public AutomationProperty Property { get; private set; }
        public object Value { get; private set; }
    }

    public class ValuePattern
    {
        public static readonly AutomationPattern Pattern = ValuePatternIdentifiers.Pattern;
        ValuePattern() { }
        public ValuePatternInformation Current { get { return new ValuePatternInformation(); } }

        public struct ValuePatternInformation
        {
            // 没有元素提供 ValuePattern，所以也没有值
            public string Value { get { return null; } }
        }
    }
}
