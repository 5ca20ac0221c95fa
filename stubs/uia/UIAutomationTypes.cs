// Stand-in for the .NET Framework's UIAutomationTypes.dll (UI Automation identifiers), version
// 4.0.0.0, loaded through MONO_PATH: the identifier types, ControlType.Edit, TreeScope and the
// two identifiers UIAutomationClient's members hand out.
using System;
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Automation
{
    public class AutomationIdentifier : IComparable
    {
        internal AutomationIdentifier(int id, string name) { Id = id; ProgrammaticName = name; }
        public int Id { get; private set; }
        public string ProgrammaticName { get; private set; }
        public override bool Equals(object obj) { return ReferenceEquals(this, obj); }
        public override int GetHashCode() { return Id; }
        public int CompareTo(object obj) { return Id - ((AutomationIdentifier)obj).Id; }
    }

    public class AutomationPattern : AutomationIdentifier
    {
        internal AutomationPattern(int id, string name) : base(id, name) { }
    }

    public class AutomationProperty : AutomationIdentifier
    {
        internal AutomationProperty(int id, string name) : base(id, name) { }
    }

    public class ControlType : AutomationIdentifier
    {
        ControlType(int id, string name) : base(id, name) { }
        public static readonly ControlType Edit = new ControlType(50004, "ControlType.Edit");
    }

    [Flags]
    public enum TreeScope { Element = 1, Children = 2, Descendants = 4, Parent = 8, Ancestors = 16, Subtree = 7 }

    public static class AutomationElementIdentifiers
    {
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty(30003, "AutomationElementIdentifiers.ControlTypeProperty");
    }

    public static class ValuePatternIdentifiers
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10002, "ValuePatternIdentifiers.Pattern");
    }
}
