/*
 * Installs a system-wide low-level mouse hook and turns button presses into events raised on the
 * given synchronization context. The hook callback reads the point and the Ctrl state, and posts
 * the work so that handlers run on the context's thread. It then always passes the message on to
 * the next hook. Dispose unhooks once.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;

internal class MouseHook : IDisposable {
  const int WH_MOUSE_LL = 14;
  const int WM_LBUTTONDOWN = 0x0201, WM_RBUTTONDOWN = 0x0204, WM_MBUTTONDOWN = 0x0207;
  public event Action<Point> MouseDown;
  public event Action<Point> CtrlRightClick;

  readonly SynchronizationContext context;
  readonly Native.HookProc proc;          // kept referenced so the collector does not free it
  IntPtr hook;

  public MouseHook(SynchronizationContext context) {
    this.context = context;
    proc = OnHook;
    // Thread id 0 makes the hook global. The module handle is that of this assembly.
    hook = Native.SetWindowsHookEx(WH_MOUSE_LL, proc, Marshal.GetHINSTANCE(typeof(MouseHook).Module), 0);
  }

  IntPtr OnHook(int code, IntPtr wParam, IntPtr lParam) {
    int msg = wParam.ToInt32();
    // A negative code must be passed on untouched.
    if (code >= 0 && (msg == WM_LBUTTONDOWN || msg == WM_RBUTTONDOWN || msg == WM_MBUTTONDOWN)) {
      var info = (Native.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.MSLLHOOKSTRUCT));
      var pt = new Point(info.X, info.Y);
      // Ctrl's state is read inside the callback, when the press happens, not later on the posted
      // thread.
      bool ctrlRight = msg == WM_RBUTTONDOWN && Native.IsDown(0x11);
      // The point and flag are copied into locals first, because lParam is only valid during the
      // callback.
      context.Post(delegate {
        if (MouseDown != null) MouseDown(pt);
        // A Ctrl+right press raises MouseDown first, then CtrlRightClick.
        if (ctrlRight && CtrlRightClick != null) CtrlRightClick(pt);
      }, null);
    }
    return Native.CallNextHookEx(hook, code, wParam, lParam);
  }

  public void Dispose() {
    if (hook != IntPtr.Zero) Native.UnhookWindowsHookEx(hook);
    // Zeroing the handle makes a second Dispose do nothing.
    hook = IntPtr.Zero;
  }
}
