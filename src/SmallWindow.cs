/*
 * Moves a window that a browser has just opened into the bottom-right corner of a screen's work
 * area. Callers snapshot the visible windows before launching. PlaceNewWindow then polls for a
 * visible window that is not in that snapshot and does not belong to this process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

internal static class SmallWindow {
  const uint SWP_NOSIZE = 0x0001, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;

  /// <summary>
  /// Collects every visible top-level window of any process, not only browser windows.
  /// </summary>
  public static HashSet<IntPtr> BrowserWindows() {
    var windows = new HashSet<IntPtr>();
    Native.EnumWindows(delegate(IntPtr w, IntPtr l) {
      if (Native.IsWindowVisible(w)) windows.Add(w);
      return true;
    }, IntPtr.Zero);
    return windows;
  }

  /// <summary>
  /// Uses the work area of the monitor under the cursor, which excludes the taskbar.
  /// </summary>
  public static Rectangle AnchorArea() { return Screen.FromPoint(Cursor.Position).WorkingArea; }

  // Waits up to ten seconds for the browser's new window and moves it into the corner of anchor.
  public static void PlaceNewWindow(HashSet<IntPtr> before, Rectangle anchor) {
    int ownPid = Process.GetCurrentProcess().Id;
    for (int i = 0; i < 100; i++) {
      Thread.Sleep(100);
      foreach (IntPtr w in BrowserWindows()) {
        int pid;
        Native.GetWindowThreadProcessId(w, out pid);
        if (before.Contains(w) || pid == ownPid) continue;
        Native.RECT r;
        if (!Native.GetWindowRect(w, out r)) continue;
        // Example: anchor right 1920, bottom 1040, window 440×660 gives x 1480, y 380. SWP_NOSIZE
        // makes the 0, 0 size ignored.
        Native.SetWindowPos(w, IntPtr.Zero, anchor.Right - (r.Right - r.Left), anchor.Bottom - (r.Bottom - r.Top), 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
        // Only the first new window found is moved.
        return;
      }
    }
  }
}
