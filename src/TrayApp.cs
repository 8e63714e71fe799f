/*
 * Runs a tray-icon application that takes the text selected in another program and opens a web
 * page to add it, with that text as a query parameter. The tray click and its menu, a global
 * hotkey and a small button shown after Ctrl+right-click all lead to OpenAddWindow. The hotkey and
 * the button first pass through CopySelection, which sends Ctrl+C and then Ctrl+Insert to the
 * foreground program, falls back to UI Automation if the clipboard does not change, and puts back
 * clipboard text that was there before. Autostart and a first-run marker are kept in the current
 * user's registry, and a size-capped log file in the temp folder traces each step.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using Microsoft.Win32;

internal class TrayApp : ApplicationContext {
  const string DefaultAppUrl = "https://notes-app.example";
  internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
  internal const string RunValue = "ExtendYourBrain";
  internal const string SettingsKey = @"Software\BRIROVIO Software\Extend Your Brain";
  const int HotkeyId = 1;
  const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004, MOD_NOREPEAT = 0x4000;
  const uint VK_B = 0x42;
  /// <summary>
  /// Log deletes this file once it grows past 200000 bytes, so it stays roughly under that size.
  /// </summary>
  static readonly string LogPath = Path.Combine(Path.GetTempPath(), "ExtendYourBrain-log.txt");

  readonly string appUrl = DefaultAppUrl;
  readonly HotkeyWindow hotkey = new HotkeyWindow();
  readonly MouseHook mouse;
  readonly SelectionButton button;
  readonly NotifyIcon tray;
  readonly ToolStripMenuItem autostartItem;
  /// <summary>
  /// Used to ignore triggers while this process has the foreground, so the app never copies from
  /// its own windows.
  /// </summary>
  readonly int ownPid = Process.GetCurrentProcess().Id;
  string hotkeyLabel;
  /// <summary>
  /// Set while a copy is running; it makes the hotkey and Ctrl+right-click handlers return at once
  /// instead of running a second copy.
  /// </summary>
  bool busy;

  public TrayApp(string[] args) {
    foreach (string a in args)
      if (a.StartsWith("--app-url=")) appUrl = a.Substring("--app-url=".Length).TrimEnd('/');

    System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    hotkey.Pressed += delegate { Log("Sneltoets in " + ForegroundName()); AddCurrentSelection(); };
    Log("Gestart: versie " + Application.ProductVersion + " vanuit " + Application.ExecutablePath);

    // Tries Alt+Shift+B first and falls back to Ctrl+Alt+B; if both registrations fail,
    // hotkeyLabel stays null and ShowHelp leaves out the shortcut hint. MOD_NOREPEAT stops a held
    // key from firing again and again.
    if (Native.RegisterHotKey(hotkey.Handle, HotkeyId, MOD_ALT | MOD_SHIFT | MOD_NOREPEAT, VK_B)) hotkeyLabel = "Alt+Shift+B";
    else if (Native.RegisterHotKey(hotkey.Handle, HotkeyId, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, VK_B)) hotkeyLabel = "Ctrl+Alt+B";

    button = new SelectionButton(icon);
    button.Chosen += delegate { Log("Knopje aangeklikt"); OpenAddWindow(button.Selection); };
    IntPtr h = button.Handle;                 // forceer de handle op de goede (UI) thread

    // Passes the UI thread's synchronization context, creating a Windows Forms one if none is
    // installed yet.
    mouse = new MouseHook(SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext());
    mouse.CtrlRightClick += OfferAtMouse;
    // Any mouse press outside the visible button dismisses it.
    mouse.MouseDown += delegate(System.Drawing.Point pt) {
      if (button.Visible && !button.Bounds.Contains(pt)) button.HideButton();
    };

    var menu = new ContextMenuStrip();
    var addItem = new ToolStripMenuItem(L.T("Toevoegen aan Extend Your Brain", "Add to Extend Your Brain"));
    addItem.Font = new System.Drawing.Font(addItem.Font, System.Drawing.FontStyle.Bold);
    addItem.Click += delegate { OpenAddWindow(""); };
    menu.Items.Add(addItem);
    menu.Items.Add(new ToolStripMenuItem(L.T("Extend Your Brain openen", "Open Extend Your Brain"), null, delegate { OpenUrl(appUrl, false); }));
    menu.Items.Add(new ToolStripSeparator());
    autostartItem = new ToolStripMenuItem(L.T("Starten met Windows", "Start with Windows"), null, delegate { SetAutostart(!IsAutostart()); });
    menu.Items.Add(autostartItem);
    menu.Items.Add(new ToolStripMenuItem(L.T("Hoe werkt het?", "How does it work?"), null, delegate { ShowHelp(); }));
    menu.Items.Add(new ToolStripSeparator());
    if (Installer.IsInstalledCopy)
      menu.Items.Add(new ToolStripMenuItem(L.T("Verwijderen van deze pc", "Remove from this PC"), null, delegate {
        Installer.Uninstall(true);
        if (!File.Exists(Installer.StartMenuLinkPath)) ExitThread();  // verwijderen gelukt -> netjes afsluiten
      }));
    menu.Items.Add(new ToolStripMenuItem(L.T("Afsluiten", "Quit"), null, delegate { ExitThread(); }));
    // Reads the registry each time the menu opens, so the check mark also reflects changes made
    // outside the app.
    menu.Opening += delegate { autostartItem.Checked = IsAutostart(); };

    tray = new NotifyIcon();
    tray.Icon = icon;
    tray.Text = "Extend Your Brain";
    tray.ContextMenuStrip = menu;
    tray.MouseClick += delegate(object s, MouseEventArgs e) {
      if (e.Button == MouseButtons.Left) { Log("Klik op icoon bij de klok"); OpenAddWindow(""); }
    };
    tray.Visible = true;

    // Rewrites the Run value with the current executable path, so an existing autostart entry
    // follows the exe to its new location.
    if (IsAutostart()) SetAutostart(true);                      // wijs naar de nieuwe exe na een update
    bool justInstalled = Array.IndexOf(args, "--just-installed") >= 0;
    // IsFirstRun writes its marker on the first call, so without "--just-installed" this branch
    // runs only once per user.
    if (IsFirstRun() || justInstalled) {
      SetAutostart(true);
      tray.ShowBalloonTip(10000, "Extend Your Brain",
        L.T("Selecteer tekst in een willekeurig programma, klik er met Ctrl ingedrukt met rechts op en kies \"+ Toevoegen\".",
            "Select text in any program, Ctrl + right-click it and choose \"+ Add\"."),
        ToolTipIcon.Info);
    }
  }

  /// <summary>
  /// Undoes the constructor's setup; the tray icon is hidden before it is disposed.
  /// </summary>
  protected override void ExitThreadCore() {
    Native.UnregisterHotKey(hotkey.Handle, HotkeyId);
    hotkey.Dispose();
    mouse.Dispose();
    button.Close();
    tray.Visible = false;
    tray.Dispose();
    base.ExitThreadCore();
  }

  // ---- knopje bij Ctrl + rechtermuisklik -----------------------------------
  void OfferAtMouse(System.Drawing.Point pt) {
    button.HideButton();
    if (busy) return;
    Log("Ctrl+rechtermuisklik in " + ForegroundName() + " op " + pt);
    if (Native.ForegroundProcessId() == ownPid) return;        // niet onszelf
    busy = true;
    try {
      WaitForKeysReleased();
      string text = CopySelection();
      Log("  gekopieerd: " + text.Length + " tekens; knopje op " + pt);
      button.ShowAt(pt, text);
    } finally { busy = false; }
  }

  /// <summary>
  /// Same guards and copy as OfferAtMouse, but it opens the add window directly with the copied
  /// text.
  /// </summary>
  void AddCurrentSelection() {
    if (busy) return;
    if (Native.ForegroundProcessId() == ownPid) return;
    busy = true;
    try {
      WaitForKeysReleased();
      OpenAddWindow(CopySelection());
    } finally { busy = false; }
  }

  // ---- selectie kopiëren ---------------------------------------------------
  static void WaitForKeysReleased() {
    int[] keys = { 0x10, 0x11, 0x12, 0x42, 0x5B, 0x5C }; // Shift, Ctrl, Alt, B, LWin, RWin
    var until = DateTime.Now.AddMilliseconds(1500);
    while (DateTime.Now < until) {
      bool any = false;
      foreach (int k in keys) if (Native.IsDown(k)) any = true;
      if (!any) return;
      Thread.Sleep(15);
    }
  }

  /// <summary>
  /// Sends Ctrl down, key down, key up, Ctrl up with keybd_event; 0x0002 marks key-up, and 0x0001
  /// marks an extended key, which Insert needs here.
  /// </summary>
  static void PressCtrlWith(byte key, bool extended) {
    byte scCtrl = (byte)Native.MapVirtualKey(0x11, 0);
    byte scKey = (byte)Native.MapVirtualKey(key, 0);
    uint extFlag = extended ? 0x0001u : 0u;
    Native.keybd_event(0x11, scCtrl, 0, UIntPtr.Zero);
    Native.keybd_event(key, scKey, extFlag, UIntPtr.Zero);
    Thread.Sleep(10);
    Native.keybd_event(key, scKey, extFlag | 0x0002u, UIntPtr.Zero);
    Native.keybd_event(0x11, scCtrl, 0x0002u, UIntPtr.Zero);
  }

  // Leest de selectie rechtstreeks via UI Automation (zonder het klembord te gebruiken).
  // Werkt niet in elke app.
  static string ReadSelectionViaAutomation() {
    string result = null;
    var t = new Thread(delegate() {
      try {
        AutomationElement e = AutomationElement.FocusedElement;
        // Starts at the focused element and climbs at most five parents, stopping at the first one
        // whose TextPattern selection is not blank. Only the first range is read, capped at 400
        // characters.
        for (int d = 0; e != null && d < 6; d++) {
          object o;
          if (e.TryGetCurrentPattern(TextPattern.Pattern, out o)) {
            TextPatternRange[] r = ((TextPattern)o).GetSelection();
            if (r.Length > 0) result = r[0].GetText(400);
            if (!String.IsNullOrWhiteSpace(result)) return;
          }
          e = TreeWalker.ControlViewWalker.GetParent(e);
        }
      } catch (Exception) { }
    });
    t.IsBackground = true;
    t.SetApartmentState(ApartmentState.MTA);
    t.Start();
    // Waits at most 1.5 s; on timeout it returns whatever the thread has set so far, often null,
    // and the background thread cannot keep the process alive.
    t.Join(1500);
    return result;
  }

  /// <summary>
  /// Returns the selected text, or "" if nothing could be read.
  /// </summary>
  static string CopySelection() {
    string original = null;
    // Set when the clipboard held data but no text; in that case the clipboard is not restored
    // afterwards.
    bool originalWasNonText = false;
    try {
      if (Clipboard.ContainsText())
        original = Clipboard.GetText();
      else {
        IDataObject obj = Clipboard.GetDataObject();
        originalWasNonText = obj != null && obj.GetFormats().Length > 0;
      }
    } catch (ExternalException) { }
    // Success is detected by the clipboard sequence number changing, not by comparing text, so
    // copying text identical to the old clipboard still counts.
    uint seq0 = Native.GetClipboardSequenceNumber();
    bool changed = false;
    // Eerst Ctrl+C; levert dat niets op, dan Ctrl+Insert.
    foreach (byte key in new byte[] { 0x43, 0x2D }) {
      PressCtrlWith(key, extended: key == 0x2D);
      // Ctrl+C gets up to 900 ms to change the clipboard and Ctrl+Insert up to 700 ms, polled
      // every 20 ms.
      var until = DateTime.Now.AddMilliseconds(key == 0x43 ? 900 : 700);
      while (Native.GetClipboardSequenceNumber() == seq0 && DateTime.Now < until) Thread.Sleep(20);
      if (Native.GetClipboardSequenceNumber() != seq0) { changed = true; break; }
      Log("  " + (key == 0x43 ? "Ctrl+C" : "Ctrl+Insert") + " gaf niets");
    }
    // Neither keystroke changed the clipboard, so nothing was copied and there is nothing to
    // restore.
    if (!changed) {
      string alt = ReadSelectionViaAutomation();
      Log("  via UI Automation: " + (alt ?? "").Length + " tekens");
      return alt ?? "";
    }
    Thread.Sleep(40);   // apps schrijven soms nog even door naar het klembord
    string text = "";
    // Clipboard access can fail while another program holds it open, so each read is retried up to
    // five times, 50 ms apart.
    for (int tries = 0; tries < 5; tries++) {
      try { text = Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
      catch (ExternalException) { Thread.Sleep(50); continue; }
      break;
    }
    // The clipboard changed but holds no usable text, so UI Automation gets one more chance.
    if (String.IsNullOrWhiteSpace(text)) text = ReadSelectionViaAutomation() ?? "";
    // Restores the earlier clipboard text with the same five-try retry; a clipboard that was empty
    // or held only non-text data keeps the copied selection.
    if (original != null && !originalWasNonText) {
      for (int tries = 0; tries < 5; tries++) {
        try { Clipboard.SetText(original); }
        catch (ExternalException) { Thread.Sleep(50); continue; }
        break;
      }
    }
    return text;
  }

  /// <summary>
  /// Removes line-break hyphenation, joins all whitespace into single spaces and caps the length.
  /// For example "a  b\r\nc" becomes "a b c", and a 250-character selection keeps its first 200
  /// characters, trimmed.
  /// </summary>
  static string Clean(string selection) {
    string s = Regex.Replace(selection ?? "", @"-\s*\r?\n\s*", "");   // afbreking: "vlues-\npressie" -> "vluespressie"
    s = Regex.Replace(s, @"\s+", " ").Trim();
    if (s.Length > 200) s = s.Substring(0, 200).Trim();
    return s;
  }

  // ---- overig ---------------------------------------------------------------
  static void Log(string line) {
    try {
      var f = new FileInfo(LogPath);
      if (f.Exists && f.Length > 200000) f.Delete();
      File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + line + Environment.NewLine);
    } catch (Exception) { }
  }

  static string ForegroundName() {
    try { return Process.GetProcessById(Native.ForegroundProcessId()).ProcessName; }
    catch (Exception) { return "?"; }
  }

  void OpenAddWindow(string selection) {
    string text = Clean(selection);
    Log("Toevoegvenster openen (" + text.Length + " tekens)");
    // For example, "hello world" gives appUrl + "/toevoegen?text=hello%20world"; an empty cleaned
    // text gives the page with no query.
    string url = appUrl + "/toevoegen" + (text.Length > 0 ? "?text=" + Uri.EscapeDataString(text) : "");
    OpenUrl(url, small: true);
  }

  // Met small=true opent het bij voorkeur een klein venster (via Chrome/Edge --app);
  // anders gewoon in de browser.
  static void OpenUrl(string url, bool small) {
    string browser = ChromiumBrowserPath();
    try {
      if (browser != null && small) {
        var before = SmallWindow.BrowserWindows();
        System.Drawing.Rectangle anchor = SmallWindow.AnchorArea();
        // Records the existing browser windows and the anchor area before launch, so that the
        // background job can tell which window is new and where to place it.
        Process.Start(browser, "--app=\"" + url + "\" --window-size=440,660");
        ThreadPool.QueueUserWorkItem(delegate { SmallWindow.PlaceNewWindow(before, anchor); });
      } else if (browser != null) Process.Start(browser, "\"" + url + "\"");
      else Process.Start(url);
    } catch (Exception) { Process.Start(url); }
  }

  // Chrome of Edge volgens de standaard-browser (voor de app-modus), anders null.
  static string ChromiumBrowserPath() {
    try {
      string progId;
      using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice"))
        progId = k == null ? null : k.GetValue("ProgId") as string;
      if (progId == null || !(progId.StartsWith("ChromeHTML") || progId.StartsWith("MSEdgeHTM") || progId.StartsWith("BraveHTML") || progId.StartsWith("ChromiumHTM"))) return null;
      using (var k = Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command")) {
        string cmd = k == null ? null : k.GetValue("") as string;
        if (cmd == null) return null;
        Match m = Regex.Match(cmd, "^\"([^\"]+)\"");
        return m.Success ? m.Groups[1].Value : null;
      }
    } catch (Exception) { return null; }
  }

  static bool IsAutostart() { using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue(RunValue) != null; }
  /// <summary>
  /// The value is quoted so that paths with spaces start correctly; turning autostart off when no
  /// value exists does not throw.
  /// </summary>
  static void SetAutostart(bool on) { using (var k = Registry.CurrentUser.CreateSubKey(RunKey)) { if (on) k.SetValue(RunValue, "\"" + Application.ExecutablePath + "\""); else k.DeleteValue(RunValue, false); } }

  /// <summary>
  /// Returns true only on the first call per user, because the marker is written before returning.
  /// </summary>
  static bool IsFirstRun() {
    using (var k = Registry.CurrentUser.CreateSubKey(SettingsKey)) {
      if (k.GetValue("FirstRunDone") != null) return false;
      k.SetValue("FirstRunDone", 1);
      return true;
    }
  }

  void ShowHelp() {
    // With no registered hotkey the help text simply lacks the shortcut sentence.
    string keys = hotkeyLabel != null ? L.T(" Of druk op ", " Or press ") + hotkeyLabel + "." : "";
    MessageBox.Show(L.T("1. Selecteer een woord of naam in een willekeurig programma, bijvoorbeeld een PDF in Acrobat of een document in Word.\n2. Houd Ctrl ingedrukt en klik met rechts op je selectie. Klik op het knopje \"+ Toevoegen\" dat bij je muis verschijnt." + keys + "\n3. Er opent een klein venster met je selectie als titel. Kies het type en de categorie en druk op Enter.\n\nJe moet in je browser ingelogd zijn op notes-app.example.\nGewoon selecteren (om te kopiëren of te verwijderen) doet niets; het knopje komt alleen na Ctrl + rechtermuisklik.",
                        "1. Select a word or name in any program, for example a PDF in Acrobat or a document in Word.\n2. Hold Ctrl and right-click your selection. Click the \"+ Add\" button that appears at your mouse." + keys + "\n3. A small window opens with your selection as the title. Choose the type and category and press Enter.\n\nYou need to be signed in to notes-app.example in your browser.\nJust selecting (to copy or delete) does nothing; the button only appears after Ctrl + right-click."),
      "Extend Your Brain", MessageBoxButtons.OK, MessageBoxIcon.Information);
  }
}
