// Stand-in for .NET's UIAutomationTypes under Mono, which has no UI Automation: only the type the
// program names. Not part of the program.
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Automation {
  public class AutomationPattern { }
}
