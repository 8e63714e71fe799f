// Stand-in for .NET's UIAutomationClient under Mono, which has no UI Automation: only the members
// the program calls. The focused element stands for the focused X program, and its text selection
// is the PRIMARY selection, read with xclip. Not part of the program.
using System.Diagnostics;
using System.Reflection;
using System.Windows.Automation.Text;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Automation {
  public class AutomationElement {
    public static AutomationElement FocusedElement { get { return new AutomationElement(); } }

    public static bool operator ==(AutomationElement a, AutomationElement b) { return ReferenceEquals(a, b); }
    public static bool operator !=(AutomationElement a, AutomationElement b) { return !ReferenceEquals(a, b); }

    public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject) {
      patternObject = pattern == TextPattern.Pattern ? new TextPattern() : null;
      return patternObject != null;
    }
  }

  public class TextPattern {
    public static readonly AutomationPattern Pattern = new AutomationPattern();

    public TextPatternRange[] GetSelection() {
      var xclip = new ProcessStartInfo("xclip", "-o -selection primary");
      xclip.UseShellExecute = false;
      xclip.RedirectStandardOutput = true;
      xclip.RedirectStandardError = true;
      using (Process p = Process.Start(xclip)) {
        string text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return text.Length > 0 ? new[] { new TextPatternRange(text) } : new TextPatternRange[0];
      }
    }
  }

  public class TreeWalker {
    public static readonly TreeWalker ControlViewWalker = new TreeWalker();

    public AutomationElement GetParent(AutomationElement element) { return null; }
  }
}

namespace System.Windows.Automation.Text {
  public class TextPatternRange {
    readonly string text;

    internal TextPatternRange(string text) { this.text = text; }

    public string GetText(int maxLength) { return maxLength >= 0 && text.Length > maxLength ? text.Substring(0, maxLength) : text; }
  }
}
