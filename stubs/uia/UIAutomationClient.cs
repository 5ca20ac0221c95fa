// Stand-in for the .NET Framework's UIAutomationClient.dll (UI Automation client), version
// 4.0.0.0, loaded through MONO_PATH. An element stands for an X window (a window handle). The
// only control a window exposes is the address box of the browser stand-in (stubs/bin/chrome.exe):
// an Edit below a top-level window that carries the property _BROWSER_URL, whose ValuePattern
// gives that URL. Searches below any other window find nothing, so a caller asks the user.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Automation
{
    public sealed class AutomationElement
    {
        public static readonly AutomationProperty ControlTypeProperty = AutomationElementIdentifiers.ControlTypeProperty;
        readonly IntPtr _hwnd;
        readonly bool _addressBox;     // 浏览器替身窗口里的地址栏
        AutomationElement(IntPtr hwnd, bool addressBox = false) { _hwnd = hwnd; _addressBox = addressBox; }

        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) throw new ArgumentException("hwnd");
            return new AutomationElement(hwnd);
        }

        // 窗口下唯一的控件是带地址的浏览器窗口的地址栏（Edit）；Element 本身是窗口，不满足任何控件条件
        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            if (condition == null) throw new ArgumentNullException("condition");
            var found = new List<AutomationElement>();
            var pc = condition as PropertyCondition;
            if (!_addressBox && (scope & (TreeScope.Children | TreeScope.Descendants)) != 0 && pc != null
                && pc.Property == ControlTypeProperty && pc.Value == ControlType.Edit && X.Url(_hwnd) != null)
                found.Add(new AutomationElement(_hwnd, true));
            return new AutomationElementCollection(found);
        }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = _addressBox && pattern == ValuePattern.Pattern ? new ValuePattern(_hwnd) : null;
            return patternObject != null;
        }

        public static bool operator ==(AutomationElement left, AutomationElement right)
        {
            if (ReferenceEquals(left, null) || ReferenceEquals(right, null)) return ReferenceEquals(left, right);
            return left._hwnd == right._hwnd && left._addressBox == right._addressBox;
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
        readonly IntPtr _hwnd;
        internal ValuePattern(IntPtr hwnd) { _hwnd = hwnd; }
        public ValuePatternInformation Current { get { return new ValuePatternInformation(X.Url(_hwnd)); } }

        public struct ValuePatternInformation
        {
            readonly string _value;
            internal ValuePatternInformation(string value) { _value = value; }
            public string Value { get { return _value; } }
        }
    }

    // 读顶层 X 窗口的 _BROWSER_URL 属性（抓住服务器再查，窗口不会在查询中途消失而引发 X 错误）；没有时为 null
    static class X
    {
        [DllImport("libX11")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11")] static extern IntPtr XDefaultRootWindow(IntPtr d);
        [DllImport("libX11")] static extern IntPtr XInternAtom(IntPtr d, string name, bool onlyIfExists);
        [DllImport("libX11")] static extern int XGrabServer(IntPtr d);
        [DllImport("libX11")] static extern int XUngrabServer(IntPtr d);
        [DllImport("libX11")] static extern int XFlush(IntPtr d);
        [DllImport("libX11")] static extern int XFree(IntPtr p);
        [DllImport("libX11")] static extern int XQueryTree(IntPtr d, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out int n);
        [DllImport("libX11")] static extern int XGetWindowProperty(IntPtr d, IntPtr w, IntPtr prop, IntPtr offset, IntPtr length, bool delete,
            IntPtr type, out IntPtr actualType, out int format, out IntPtr nitems, out IntPtr after, out IntPtr data);

        static IntPtr _dpy;
        static readonly object _lock = new object();

        public static string Url(IntPtr hwnd)
        {
            lock (_lock)
            {
                if (_dpy == IntPtr.Zero) _dpy = XOpenDisplay(IntPtr.Zero);
                if (_dpy == IntPtr.Zero) return null;
                IntPtr atom = XInternAtom(_dpy, "_BROWSER_URL", true);
                if (atom == IntPtr.Zero) return null;
                XGrabServer(_dpy);
                try
                {
                    IntPtr root, parent, children; int n;
                    if (XQueryTree(_dpy, XDefaultRootWindow(_dpy), out root, out parent, out children, out n) == 0) return null;
                    bool top = false;
                    for (int i = 0; i < n && !top; i++) top = Marshal.ReadIntPtr(children, i * IntPtr.Size) == hwnd;
                    if (children != IntPtr.Zero) XFree(children);
                    if (!top) return null;
                    IntPtr type, count, after, data; int format;
                    if (XGetWindowProperty(_dpy, hwnd, atom, IntPtr.Zero, (IntPtr)4096, false, IntPtr.Zero,
                            out type, out format, out count, out after, out data) != 0 || data == IntPtr.Zero) return null;
                    try
                    {
                        if (format != 8) return null;
                        var bytes = new byte[(int)count];
                        Marshal.Copy(data, bytes, 0, bytes.Length);
                        return Encoding.UTF8.GetString(bytes);
                    }
                    finally { XFree(data); }
                }
                finally { XUngrabServer(_dpy); XFlush(_dpy); }
            }
        }
    }
}
