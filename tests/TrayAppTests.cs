/*
 * xUnit tests that drive TrayApp on one shared STA thread, using X tools (xdotool, xclip,
 * xbindkeys, xmessage) to press keys, click and set selections. A script registered as the https
 * handler writes its arguments to a file, which tests read to see what TrayApp opened. Each test
 * calls Start for a fresh TrayApp and reads its private members by reflection. Dispose ends that
 * app and kills helper processes. Tests therefore share the static thread fields, the registry and
 * the temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Drives TrayApp as Program does, on an X display with the stand-ins of stubs/ (see README).
public class TrayAppTests : IDisposable {
  const string Url = "http://127.0.0.1:9";
  /// <summary>
  /// Covers both instance and static non-public members, as used for TrayApp fields, Clean,
  /// NotifyIcon.OnMouseClick and the message box text.
  /// </summary>
  const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
  static readonly string Dir = Path.Combine(Path.GetTempPath(), "eyb-tests");
  static readonly string Args = Path.Combine(Dir, "browser-args");
  bool running;
  Process helper;

  public TrayAppTests() {
    Directory.CreateDirectory(Dir);
    // Clearing the file makes Browser wait for this test's launch rather than an earlier one.
    File.Delete(Args);
    // A browser that records its arguments and opens a window, found the way TrayApp looks for Chrome.
    string browser = Script("browser", "echo \"$@\" >> '" + Args + "'\nexec xmessage -timeout 3 page");
    // UserChoice names a ProgId whose open command runs the script with the URL as %1.
    using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice")) k.SetValue("ProgId", "ChromeHTML");
    using (var k = Registry.ClassesRoot.CreateSubKey(@"ChromeHTML\shell\open\command")) k.SetValue("", "\"" + browser + "\" %1");
    Sh("xdotool mousemove 5 5");
  }

  public void Dispose() {
    // ExitThread must run on the UI thread, so it is invoked through Button, a control owned by
    // that thread. It is skipped when the app has already ended.
    if (running && !ended.WaitOne(0)) Button.Invoke((Action)app.ExitThread);
    // Waits up to 5 s so the next test's Start does not overlap this app.
    if (running) ended.WaitOne(5000);
    if (helper != null && !helper.HasExited) helper.Kill();
    Sh("pkill xmessage");
  }

  static string Script(string name, string body) {
    string path = Path.Combine(Dir, name);
    File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
    Sh("chmod +x '" + path + "'");
    return path;
  }

  static string Sh(string command) {
    // Double quotes are escaped so the command stays one argument to sh -c.
    var p = Process.Start(new ProcessStartInfo("sh", "-c \"" + command.Replace("\"", "\\\"") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
    string output = p.StandardOutput.ReadToEnd();
    p.WaitForExit();
    return output.Trim();
  }

  static T Until<T>(Func<T> value) {
    // Polls up to 100 × 100 ms, about 10 s, while the value equals its default (null, false, 0).
    // It then evaluates once more, so a value still at default lets the caller's assert fail.
    for (int i = 0; i < 100 && Equals(value(), default(T)); i++) Thread.Sleep(100);
    return value();
  }

  // Starts a program that holds a key combination and runs command when it is pressed.
  void Bind(string keys, string command) {
    string config = Path.Combine(Dir, "xbindkeys");
    // xbindkeys format: the quoted command on one line, the keys on the next.
    File.WriteAllText(config, "\"" + command + "\"\n  " + keys + "\n");
    helper = Process.Start("xbindkeys", "-n -f '" + config + "'");
    // Gives xbindkeys time to grab the keys before the test presses them.
    Thread.Sleep(500);
  }

  // Every TrayApp runs on this one thread: Mono marshals all synchronization-context posts to the
  // first UI thread.
  static readonly AutoResetEvent next = new AutoResetEvent(false), started = new AutoResetEvent(false), ended = new AutoResetEvent(false);
  static TrayApp app;
  static readonly Thread ui = UiThread();

  static Thread UiThread() {
    var t = new Thread(delegate() {
      for (;;) {
        next.WaitOne();
        // app is set before started is signalled, so Start's caller sees the new instance.
        app = new TrayApp(new[] { "--app-url=" + Url + "/" });
        started.Set();
        // Blocks until the app exits; ended then lets Dispose and QuitEndsTheProgram continue.
        Application.Run(app);
        ended.Set();
      }
    });
    t.IsBackground = true;
    t.SetApartmentState(ApartmentState.STA);
    t.Start();
    return t;
  }

  void Start() {
    running = true;
    next.Set();
    started.WaitOne();
  }

  /// <summary>
  /// Reads a private field of the current app by name.
  /// </summary>
  T Field<T>(string name) { return (T)typeof(TrayApp).GetField(name, Private).GetValue(app); }
  SelectionButton Button { get { return Field<SelectionButton>("button"); } }
  NotifyIcon Tray { get { return Field<NotifyIcon>("tray"); } }
  string[] Items() { return Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray(); }
  /// <summary>
  /// BeginInvoke posts the click, so a modal dialog the item opens does not block the test thread.
  /// </summary>
  IAsyncResult Click(string item) { return Button.BeginInvoke((Action)Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick); }
  /// <summary>
  /// Returns null after about 10 s if the script was never run.
  /// </summary>
  static string Browser() { return Until(() => File.Exists(Args) ? File.ReadAllText(Args).Trim() : null); }
  static string AddPage(string query) { return "--app=" + Url + "/toevoegen" + query + " --window-size=440,660"; }
  static object RunValue() { using (var k = Registry.CurrentUser.OpenSubKey(TrayApp.RunKey)) return k.GetValue(TrayApp.RunValue); }

  [Fact]
  public void StartShowsTheMenuAndFirstRunTurnsAutostartOn() {
    // Removing the settings and the Run value makes this start a first run.
    Registry.CurrentUser.DeleteSubKeyTree(TrayApp.SettingsKey, false);
    using (var k = Registry.CurrentUser.CreateSubKey(TrayApp.RunKey)) k.DeleteValue(TrayApp.RunValue, false);
    Start();
    Assert.Equal(new[] { "Add to Extend Your Brain", "Open Extend Your Brain", "", "Start with Windows", "How does it work?", "", "Quit" }, Items());
    Assert.Equal("\"" + Application.ExecutablePath + "\"", RunValue());
  }

  [Fact]
  public void HotkeyOpensTheAddPageWithTheCleanedSelectionAndPutsTheOldClipboardBack() {
    // The key binding acts as the program that copies: on Ctrl+C it puts multi-line text on the
    // clipboard. The expected page text is "abcd ef", encoded as %20.
    Bind("control + c", "printf 'ab-\\n  cd   ef' | xclip -selection clipboard -t UTF8_STRING");
    Sh("printf old | xclip -selection clipboard -t UTF8_STRING >/dev/null");
    Start();
    Sh("xdotool key alt+shift+b");
    Assert.Equal(AddPage("?text=abcd%20ef"), Browser());
    // Until is needed because the old clipboard contents come back later than the browser launch.
    Assert.Equal("old", Until(() => Sh("xclip -o -selection clipboard")));
  }

  [Fact]
  public void CtrlRightClickOffersAButtonThatOpensTheAddPageInASmallWindow() {
    // The word comes through UI Automation: Mono's clipboard can't read another program's text
    // once the process has put text there itself, as an earlier test has.
    Sh("printf word | xclip -selection primary >/dev/null");
    Start();
    // Ctrl is held down across the right click.
    Sh("xdotool mousemove 300 300 keydown ctrl click 3 keyup ctrl");
    Assert.True(Until(() => Button.Visible));
    // A click elsewhere must hide the button.
    Sh("xdotool mousemove 600 600 click 1");
    Assert.True(Until(() => !Button.Visible));
    Sh("xdotool mousemove 300 300 keydown ctrl click 3 keyup ctrl");
    Until(() => Button.Visible);
    // 310,310 falls on the button shown at the click point 300,300.
    Sh("xdotool mousemove 310 310 click 1");
    Assert.Equal(AddPage("?text=word"), Browser());
    var area = Screen.PrimaryScreen.WorkingArea;
    // Sums the xmessage window's position and size to get its bottom-right corner, which must
    // reach the work area's corner.
    string corner = "eval $(xdotool search --class xmessage getwindowgeometry --shell); echo $((X + WIDTH)),$((Y + HEIGHT))";
    Assert.True(Until(() => Sh(corner) == area.Right + "," + area.Bottom), Sh(corner));
  }

  [Fact]
  public void TrayLeftClickOpensTheAddPageWithNoText() {
    Start();
    // With no real tray click available, the protected click handler is invoked through reflection
    // on the UI thread.
    Button.BeginInvoke((Action)delegate { typeof(NotifyIcon).GetMethod("OnMouseClick", Private).Invoke(Tray, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) }); });
    Assert.Equal(AddPage(""), Browser());
  }

  [Fact]
  public void OpenShowsTheAppInTheBrowser() {
    Start();
    Click("Open Extend Your Brain");
    Assert.Equal(Url, Browser());
  }

  [Fact]
  public void StartWithWindowsTogglesTheRunValue() {
    Start();
    bool on = RunValue() != null;
    Click("Start with Windows");
    // Until is needed because the click is only posted.
    Assert.True(Until(() => (RunValue() != null) != on));
    Click("Start with Windows");
    Assert.True(Until(() => (RunValue() != null) == on));
  }

  [Fact]
  public void HelpNamesTheFallbackHotkeyWhenAnotherProgramHoldsTheFirst() {
    // Holding Alt+Shift+B in another program first makes TrayApp fall back to its second hotkey.
    Bind("alt+shift + b", "true");
    Start();
    IAsyncResult help = Click("How does it work?");
    Form box = Until(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Extend Your Brain" && f.Visible));
    // Reads the text from a private field of the message box form.
    string text = (string)box.GetType().GetField("msgbox_text", Private).GetValue(box);
    box.Invoke((Action)box.Close);
    // Waits for the click handler to return now that its box is closed.
    Button.EndInvoke(help);
    Assert.Contains("Or press Ctrl+Alt+B.", text);
  }

  [Fact]
  public void QuitEndsTheProgram() {
    Start();
    Click("Quit");
    Assert.True(ended.WaitOne(5000));
    // Clearing running stops Dispose from invoking or waiting on an app that has ended.
    running = false;
    Assert.False(Tray.Visible);
  }

  [Fact]
  public void CleanCutsAt200CharactersAndTrimsTheCut() {
    var clean = typeof(TrayApp).GetMethod("Clean", Private);
    // 199 a's plus " bcd" is 203 characters. The 200-character cut keeps 199 a's and a space, and
    // trimming leaves 199 a's.
    Assert.Equal(new string('a', 199), clean.Invoke(null, new object[] { new string('a', 199) + " bcd" }));
  }

  [Fact]
  public void WithoutACopyingProgramThePrimarySelectionIsReadAndNoneMeansNoText() {
    Sh("printf 'some words' | xclip -selection primary >/dev/null");
    Start();
    Sh("xdotool key alt+shift+b");
    Assert.Equal(AddPage("?text=some%20words"), Browser());
    File.Delete(Args);
    // Empties the primary selection, so the page must open with no text.
    Sh("xclip -selection primary </dev/null >/dev/null");
    Sh("xdotool key alt+shift+b");
    Assert.Equal(AddPage(""), Browser());
  }

  [Fact]
  public void RemoveFromThisPcUninstallsTheInstalledCopy() {
    // A copy run from the install folder, where Windows would have it, with cmd.exe recording its arguments.
    string home = Path.Combine(Dir, "home"), install = Path.Combine(home, ".local/share/Programs/Extend Your Brain");
    Directory.CreateDirectory(install);
    // Run from here with HOME moved, the executable's folder matches InstallDir, so
    // IsInstalledCopy is true.
    File.Copy(typeof(TrayApp).Assembly.Location, Path.Combine(install, "ExtendYourBrain.exe"), true);
    // Put first on PATH, this script takes the place of cmd.exe and records the arguments
    // Uninstall passes.
    Script("cmd.exe", "echo \"$@\" > '" + Dir + "/cmd-args'");
    File.WriteAllText(Path.Combine(Dir, "Extend Your Brain.lnk"), "");
    // trayer gives the tray icon a panel to appear in.
    var tray = Process.Start("trayer");
    var start = new ProcessStartInfo("mono", "'" + install + "/ExtendYourBrain.exe'") { UseShellExecute = false, WorkingDirectory = Dir };
    start.EnvironmentVariables["HOME"] = home;
    start.EnvironmentVariables["PATH"] = Dir + ":" + start.EnvironmentVariables["PATH"];
    helper = Process.Start(start);
    string panel = Until(() => Sh("xdotool search --name '^panel$'"));
    // Right-clicks the tray icon, presses Up twice and Return to pick a menu item, then Return to
    // accept the confirmation.
    Sh("sleep 3; xdotool mousemove --window " + panel + " 12 12 click 3 sleep 1 key Up Up Return sleep 1 key Return");
    Assert.True(helper.WaitForExit(10000));
    tray.Kill();
    Assert.False(File.Exists(Path.Combine(Dir, "Extend Your Brain.lnk")));
    Assert.False(Directory.Exists(install));
    // The deferred command must remove the install folder by its full path.
    Assert.Contains("rd /s /q " + install, File.ReadAllText(Path.Combine(Dir, "cmd-args")));
  }
}
