/*
 * Switches the shell taskbar to auto-hide and hides Explorer's bars for a session, then puts the
 * saved state back afterwards. Hide records the state in HKCU through Remember, starts this
 * executable with --restore-taskbar as a watchdog, then sets auto-hide and hides every bar that
 * Windows returns. EndSession, or the watchdog's RestoreAfter, calls Restore, which resets the
 * state, aligns the StuckRects3 value and deletes the stored copy. The field original holds the
 * remembered state and stays -1 until Hide runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Eltero.Desktop {
  // Taskbar auto-hide is a shell setting, not a window property. The accepted
  // Desktop configuration owns it for the session and restores Explorer on
  // every normal exit, with a detached watchdog covering a Desktop crash.
  internal static class ExplorerTaskbar {
    const int AutoHide = 1;
    const string StoreValue = "TaskbarState";
    static readonly string[] Classes = new[] { "Shell_TrayWnd", "Shell_SecondaryTrayWnd" };
    /// <summary>
    /// Id of this process, used to skip bars this process creates and handed to the watchdog so it
    /// knows what to wait for.
    /// </summary>
    static readonly uint Own = (uint)Process.GetCurrentProcess().Id;
    /// <summary>
    /// While this is -1, EndSession does nothing and Shown hides windows without touching the shell
    /// state.
    /// </summary>
    static int original = -1;
    internal static string Store = @"Software\Eltero\Desktop";
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct AppBarData { internal uint size; internal IntPtr hwnd; internal uint callback; internal uint edge; internal Rect rect; internal IntPtr param; }
    [StructLayout(LayoutKind.Sequential)]
    internal struct Rect { internal int left, top, right, bottom; }
    [DllImport("shell32.dll")] internal static extern UIntPtr SHAppBarMessage(uint message, ref AppBarData data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string kind, string title);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint process);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hwnd, StringBuilder text, int length);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hwnd, int command);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out Rect rect);

    /// <summary>
    /// Continues each class's search by passing the previous hit as the 'after' handle, so every
    /// top-level bar on every monitor is found. The result is empty if none exist.
    /// </summary>
    internal static List<IntPtr> Windows() {
      var result = new List<IntPtr>();
      foreach (string name in Classes) {
        IntPtr window = FindWindowEx(IntPtr.Zero, IntPtr.Zero, name, null);
        while (window != IntPtr.Zero) {
          uint process;
          GetWindowThreadProcessId(window, out process);
          if (process != Own) result.Add(window);
          window = FindWindowEx(IntPtr.Zero, window, name, null);
        }
      }
      return result;
    }

    internal static void Hide() {
      // A value left by an earlier session that never restored wins over the current state, which
      // may already be auto-hide, so the user's real setting is kept.
      original = Remember(State());
      // For process 4120 with state 2 the argument is "4120:2". The watchdog is started before the
      // state changes, so a crash after SetState is still covered.
      var start = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "--restore-taskbar " + Own + ":" + original) { UseShellExecute = false, CreateNoWindow = true };
      using (Process.Start(start)) { }
      // ORing keeps the other state bits, so an original of 2 becomes 3.
      SetState(original | AutoHide);
      foreach (IntPtr window in Windows()) ShowWindow(window, 0); // Hide, never Close.
    }

    internal static void EndSession() { if (original >= 0) Restore(original); }
    static void Restore(int state) {
      SetState(state);
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StuckRects3", true)) {
        byte[] settings = key == null ? null : key.GetValue("Settings") as byte[];
        // The length check guards index 8. Only the AutoHide bit of that byte is replaced, and
        // only when it differs, so an already matching value is not rewritten.
        if (settings != null && settings.Length > 8 && (settings[8] & AutoHide) != (state & AutoHide)) {
          settings[8] = (byte)((settings[8] & ~AutoHide) | (state & AutoHide));
          key.SetValue("Settings", settings, RegistryValueKind.Binary);
        }
      }
      // Clearing the stored value last lets the next Hide record a fresh state.
      Forget();
    }

    // HKCU is written only after shell state exists; it survives the Desktop process.
    internal static int Remember(int current) {
      using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Store)) {
        object stored = key.GetValue(StoreValue);
        // Because a stored int is returned unchanged, repeated calls keep the first recorded
        // state.
        if (stored is int) return (int)stored;
        key.SetValue(StoreValue, current, RegistryValueKind.DWord);
        return current;
      }
    }
    internal static void Forget() { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Store, true)) if (key != null) key.DeleteValue(StoreValue, false); }

    // Explorer recreates only the affected bar. Re-hide only Explorer's bar,
    // never Desktop's transient bar (a Process window with a matching class).
    internal static void Shown(IntPtr hwnd) {
      var name = new StringBuilder(32);
      GetClassName(hwnd, name, name.Capacity);
      if (Array.IndexOf(Classes, name.ToString()) < 0) return;
      uint process;
      GetWindowThreadProcessId(hwnd, out process);
      if (process == Own) return;
      // Auto-hide is applied again only during a session and only when the shell has dropped the
      // bit.
      if (original >= 0 && (State() & AutoHide) == 0) SetState(original | AutoHide);
      ShowWindow(hwnd, 0);
    }

    internal static int VisibleCount() { int count = 0; foreach (IntPtr window in Windows()) if (IsWindowVisible(window)) count++; return count; }
    internal static IDictionary<string, object> Diagnostics() {
      var bars = new List<object>();
      foreach (IntPtr window in Windows()) {
        var name = new StringBuilder(32);
        GetClassName(window, name, name.Capacity);
        Rect rect;
        GetWindowRect(window, out rect);
        // The rect is reported as x, y, width and height rather than edges.
        bars.Add(new Dictionary<string, object> { { "class", name.ToString() }, { "visible", IsWindowVisible(window) }, { "rect", new[] { rect.left, rect.top, rect.right - rect.left, rect.bottom - rect.top } } });
      }
      int state = State();
      return new Dictionary<string, object> { { "state", state }, { "autoHide", (state & AutoHide) != 0 }, { "originalState", original }, { "bars", bars } };
    }

    internal static int RestoreAfter(string argument) {
      string[] values = argument.Split(':');
      // Expects the "pid:state" form that Hide builds.
      int owner = int.Parse(values[0]), state = int.Parse(values[1]);
      // Blocks until the session process ends for any reason. GetProcessById throws
      // ArgumentException when it has already exited, and the restore then runs at once.
      try { using (Process process = Process.GetProcessById(owner)) process.WaitForExit(); } catch (ArgumentException) { /* already gone */ }
      Restore(state);
      // Restore only changes the state, so bars hidden by Hide or Shown are shown again here.
      foreach (IntPtr window in Windows()) ShowWindow(window, 8); // show without activating
      return 0;
    }

    internal static int State() { AppBarData data = Data(); return (int)SHAppBarMessage(4, ref data).ToUInt32(); }
    internal static void SetState(int state) { AppBarData data = Data(); data.param = new IntPtr(state); SHAppBarMessage(10, ref data); }
    /// <summary>
    /// The size field must equal the struct's marshalled size. The handle is the first
    /// primary-class bar, which can be zero if none exists.
    /// </summary>
    static AppBarData Data() {
      return new AppBarData { size = (uint)Marshal.SizeOf(typeof(AppBarData)), hwnd = FindWindowEx(IntPtr.Zero, IntPtr.Zero, Classes[0], null) };
    }
  }
}
