/*
 * Finds the per-user install folder under local application data, tells whether the running
 * executable was started from it, and removes the program. Uninstall clears the autostart value
 * and the settings key, deletes what it can of the install folder, and starts a hidden, delayed
 * cmd to remove the rest once this process has exited. Then it deletes the Start menu shortcut.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Installer {
  static string InstallDir {
    get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Extend Your Brain"); }
  }

  public static bool IsInstalledCopy {
    // The comparison ignores letter case, so a path that differs only in case still counts as the
    // installed copy.
    get { return String.Equals(Path.GetDirectoryName(Application.ExecutablePath), InstallDir, StringComparison.OrdinalIgnoreCase); }
  }

  public static string StartMenuLinkPath {
    get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Extend Your Brain.lnk"); }
  }

  /// <summary>
  /// With ask false the confirmation is skipped. Any exception silently ends the remaining steps.
  /// </summary>
  public static void Uninstall(bool ask) {
    if (ask && MessageBox.Show(L.T("Extend Your Brain van deze pc verwijderen?", "Remove Extend Your Brain from this PC?"),
        "Extend Your Brain", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
    try {
      // OpenSubKey gives null when the Run key is missing. Passing false stops DeleteValue from
      // throwing when the value is absent.
      using (var k = Registry.CurrentUser.OpenSubKey(TrayApp.RunKey, true)) if (k != null) k.DeleteValue(TrayApp.RunValue, false);
      Registry.CurrentUser.DeleteSubKeyTree(TrayApp.SettingsKey, false);
      // The running exe usually makes this fail partway. Those errors are swallowed so the
      // deferred cmd still gets started.
      try { Directory.Delete(InstallDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
      // The running exe can't be deleted on Windows; cmd removes the folder once the program has exited.
      var cmd = new ProcessStartInfo("cmd.exe", "/c timeout /t 3 /nobreak >nul & rd /s /q \"" + InstallDir + "\"");
      // CreateNoWindow only takes effect when UseShellExecute is false.
      cmd.UseShellExecute = false;
      cmd.CreateNoWindow = true;
      cmd.WindowStyle = ProcessWindowStyle.Hidden;
      Process.Start(cmd);
      File.Delete(StartMenuLinkPath);
    } catch (Exception) { }
  }
}
