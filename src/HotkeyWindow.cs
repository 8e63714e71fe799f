using System;
using System.Windows.Forms;

internal class HotkeyWindow : NativeWindow, IDisposable {
  const int WM_HOTKEY = 0x0312;
  public event EventHandler Pressed;

  public HotkeyWindow() {
    CreateHandle(new CreateParams { Caption = "ExtendYourBrainHotkey" });
  }

  protected override void WndProc(ref Message m) {
    if (m.Msg == WM_HOTKEY && Pressed != null) Pressed(this, EventArgs.Empty);
    base.WndProc(ref m);
  }

  public void Dispose() {
    // Mono's X11 driver can only destroy the windows of controls and throws here; its window then
    // goes with the process.
    try { DestroyHandle(); } catch (InvalidCastException) { }
  }
}
