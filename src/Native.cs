/*
 * Declares the user32 functions, callback signatures and structures the program calls, and wraps
 * two private imports in small helpers. The structures use sequential layout so their fields line
 * up with the native ones.
 */
using System;
using System.Runtime.InteropServices;

internal static class Native {
  public delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);
  /// <summary>
  /// Returning true continues the enumeration; false stops it.
  /// </summary>
  public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

  [StructLayout(LayoutKind.Sequential)]
  public struct RECT { public int Left, Top, Right, Bottom; }

  [StructLayout(LayoutKind.Sequential)]
  public struct MSLLHOOKSTRUCT { public int X, Y; public uint MouseData, Flags, Time; public UIntPtr ExtraInfo; }

  [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hwnd, int id, uint mods, uint vk);
  [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hwnd, int id);
  [DllImport("user32.dll")] public static extern uint MapVirtualKey(uint code, uint mapType);
  [DllImport("user32.dll")] public static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extraInfo);
  [DllImport("user32.dll")] public static extern uint GetClipboardSequenceNumber();
  [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
  [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
  [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out int pid);
  [DllImport("user32.dll")] public static extern IntPtr SetWindowsHookEx(int idHook, HookProc proc, IntPtr hMod, uint threadId);
  [DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
  [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(IntPtr hook);
  [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);
  [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hwnd);
  [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
  [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

  /// <summary>
  /// The high bit of the result is set while the key is physically down. The low bit, about earlier
  /// presses, is ignored.
  /// </summary>
  public static bool IsDown(int vk) { return (GetAsyncKeyState(vk) & 0x8000) != 0; }

  /// <summary>
  /// Returns 0 when no window is in the foreground. The thread id that GetWindowThreadProcessId
  /// returns is discarded; only the process id is used.
  /// </summary>
  public static int ForegroundProcessId() {
    IntPtr w = GetForegroundWindow();
    if (w == IntPtr.Zero) return 0;
    int pid;
    GetWindowThreadProcessId(w, out pid);
    return pid;
  }
}
