/*
 * Keeps the main form a borderless, screen-sized window that is owned by the shell window and sits
 * just below the lowest ordinary program window. Drops, drag presence and wheel input from overlay
 * surfaces, plus a search hotkey, reach the host through events. Start records the original owner
 * and extended style, restyles the form, installs WinEvent hooks and hides the Explorer taskbar.
 * Hook callbacks and messages passed to HandleMessage all feed QueueMaintain, which posts one
 * combined Maintain pass to the UI thread. In windowed mode only the hotkey and these events are
 * active. Dispose undoes the hooks, hotkey, overlays, work-area reservation and window changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Eltero.Desktop {
/// <summary>
/// All members run on the form's UI thread. Hook callbacks and overlay events are forwarded here,
/// and Maintain is marshalled here through BeginInvoke.
/// </summary>
public sealed class NativeDesktop : IDisposable {
    readonly Form form;
    readonly bool windowed;
    /// <summary>
    /// Holding the delegate in a field keeps it alive for as long as the native hooks may call it.
    /// A delegate that was garbage collected would leave those hooks calling freed memory.
    /// </summary>
    readonly Native.WinEventDelegate callback;
    readonly List<NativeOverlaySurface> overlays = new List<NativeOverlaySurface>();
    readonly List<IntPtr> hooks = new List<IntPtr>();
    /// <summary>
    /// queued means a Maintain pass is already posted and not yet run. maintaining is true while
    /// Maintain repositions the form, so that HandleMessage leaves those position changes alone.
    /// </summary>
    bool started, disposed, maintaining, queued, searchHotkey;
    /// <summary>
    /// Captured once in Start, before any restyling, so that Dispose can put the form back exactly
    /// as it was.
    /// </summary>
    IntPtr originalOwner;
    int originalExStyle;
    WorkAreaReservation workArea;
    public event Action<string[], Point, DragDropEffects> FilesDropped;
    public event Action<Point, bool> DragPresenceChanged;
    public event Action<string> CommandRequested;
    public event Action<Point,int,bool,int> WheelRequested;

    public NativeDesktop(Form form, bool windowed) { this.form = form; this.windowed = windowed; callback = WinEvent; }
    public void Start() {
        if (started || disposed) return;
        // The started flag makes Start run once only. A second call, or any call after Dispose,
        // does nothing.
        started = true; originalOwner = Native.GetOwner(form.Handle);
        originalExStyle = Native.GetWindowLong(form.Handle, -20);
        // Windowed mode records the originals but changes nothing. Maintain also refuses to run in
        // this mode.
        if (windowed) return;
        form.FormBorderStyle = FormBorderStyle.None; form.ShowInTaskbar = false;
        form.Bounds = Screen.FromHandle(form.Handle).Bounds;
        Native.SetOwner(form.Handle, Native.GetShellWindow());
        // Clears the topmost bit (the same bit 8 that Diagnostics reports as topmost) and sets
        // 0x80. ForeignWindows treats 0x80 as a mark of windows to skip.
        Native.SetWindowLong(form.Handle, -20, Native.GetWindowLong(form.Handle, -20) & ~0x00000008 | 0x00000080);
        // Each hook handle is kept so Dispose can remove it. A zero handle from a failed hook is
        // stored too, and Dispose skips it.
        hooks.Add(Native.SetWinEventHook(3, 3, IntPtr.Zero, callback, 0, 0, 2));
        hooks.Add(Native.SetWinEventHook(22, 23, IntPtr.Zero, callback, 0, 0, 2));
        hooks.Add(Native.SetWinEventHook(32769, 32779, IntPtr.Zero, callback, 0, 0, 2));
        ExplorerTaskbar.Hide(); Maintain();
    }
    internal void SetSearchEnabled(bool enabled) {
        if (disposed) return;
        // The flag stores what RegisterHotKey returned. If registration fails, the flag stays
        // false and a later enable tries again.
        if (enabled && !searchHotkey) searchHotkey = Native.RegisterHotKey(form.Handle, 0x5252, 0x4003, 0x20);
        if (!enabled && searchHotkey) { Native.UnregisterHotKey(form.Handle, 0x5252); searchHotkey = false; }
    }
    void WinEvent(IntPtr hook, uint ev, IntPtr hwnd, int obj, int child, uint thread, uint time) {
        // Events at 0x8000 and above count only when they are about the window itself (object id
        // 0). Lower system events always pass this filter.
        if (disposed || hwnd == IntPtr.Zero || (obj != 0 && ev >= 0x8000)) return;
        // Any 0x8002 event goes to ExplorerTaskbar first, so it can react to a window that was
        // just shown.
        if (ev == 0x8002) ExplorerTaskbar.Shown(hwnd);
        QueueMaintain();
    }
    /// <summary>
    /// Combines bursts of events into one posted pass: while queued is true, further calls return
    /// at once.
    /// </summary>
    void QueueMaintain() {
        if (disposed || queued || !form.IsHandleCreated || form.IsDisposed) return;
        queued = true;
        // The flag is cleared before Maintain runs, so events raised during that pass can queue
        // one more pass. If BeginInvoke throws, the flag is reset so later events can still queue.
        try { form.BeginInvoke((Action)(() => { queued = false; Maintain(); })); }
        catch (InvalidOperationException) { queued = false; }
    }
    static bool IsShellClass(string cls) {
        return cls == "Progman" || cls == "WorkerW" || cls == "#32769" || cls == "tooltips_class32";
    }
    /// <summary>
    /// EnumWindows visits top-level windows from the top of the Z order downward, so the list ends
    /// with the lowest qualifying window. Windows are skipped if they are this form, an overlay,
    /// hidden, minimized, a shell class or cloaked.
    /// </summary>
    List<IntPtr> ForeignWindows() {
        var result = new List<IntPtr>();
        Native.EnumWindows((hwnd, unused) => {
            if (hwnd == form.Handle || overlays.Any(overlay => overlay.Handle == hwnd) || !Native.IsWindowVisible(hwnd) || Native.IsIconic(hwnd)) return true;
            string cls = Native.ClassName(hwnd);
            if (IsShellClass(cls) || Native.IsCloaked(hwnd)) return true;
            int ex = Native.GetWindowLong(hwnd, -20);
            // Windows with bit 0x80 set and bit 0x40000 clear are skipped, except CoreWindow.
            if ((ex & 0x80) != 0 && (ex & 0x40000) == 0 && cls != "Windows.UI.Core.CoreWindow") return true;
            // Untitled windows are skipped unless their class is CoreWindow or contains "Xaml" in
            // any case.
            if (Native.GetWindowTextLength(hwnd) == 0 && cls != "Windows.UI.Core.CoreWindow" && cls.IndexOf("Xaml", StringComparison.OrdinalIgnoreCase) < 0) return true;
            // Frames under 16 pixels on either side are dropped. For example, a 10×300 window is
            // ignored.
            var rect = Native.FrameRectangle(hwnd); if (rect.Width >= 16 && rect.Height >= 16) result.Add(hwnd); return true;
        }, IntPtr.Zero);
        return result;
    }
    IntPtr BottomForeign() {
        var windows = ForeignWindows(); return windows.Count == 0 ? IntPtr.Zero : windows[windows.Count - 1];
    }
    /// <summary>
    /// The maintaining guard blocks re-entry, because SetWindowPos can send messages back into
    /// HandleMessage and queue more work.
    /// </summary>
    void Maintain() {
        if (!started || disposed || windowed || maintaining || form.IsDisposed || !form.IsHandleCreated) return;
        maintaining = true;
        try {
            IntPtr self = form.Handle;
            // Restores a minimized form with command 4, then gives up if the form is still not
            // visible.
            if (Native.IsIconic(self)) Native.ShowWindow(self, 4);
            if (!Native.IsWindowVisible(self)) return;
            Rectangle bounds = Screen.FromHandle(self).Bounds;
            // Only resizes when the form's rectangle differs from its screen's bounds, placing it
            // with insert-after handle -2.
            if (Native.WindowRectangle(self) != bounds) Native.SetWindowPos(self, new IntPtr(-2), bounds.X, bounds.Y, bounds.Width, bounds.Height, 0x0210);
            List<IntPtr> foreign = ForeignWindows();
            IntPtr shell = Native.GetShellWindow();
            // Ownership is set again on each pass, because the shell window can be replaced while
            // the program runs.
            if (shell != IntPtr.Zero && Native.GetOwner(self) != shell) Native.SetOwner(self, shell);
            IntPtr under = foreign.Count == 0 ? IntPtr.Zero : foreign[foreign.Count - 1];
            List<IntPtr> order = Native.WindowsInOrder();
            // A lower index means higher in the Z order. With order [A, self, B] and B as the
            // lowest foreign window, 1 < 2, so the form is moved to sit directly below B.
            if (under != IntPtr.Zero && order.IndexOf(self) < order.IndexOf(under)) Native.SetWindowPos(self, under, 0, 0, 0, 0, 0x0213);
        } catch (ExternalException) { }
        finally { maintaining = false; }
    }
    public void OnActivated() {
        if (windowed || disposed) return;
        foreach (var overlay in overlays) overlay.RaiseForOwnerActivation();
    }
    /// <summary>
    /// Returns true only when the message was consumed: the search hotkey, or a minimize command.
    /// Every other message still gets normal processing.
    /// </summary>
    public bool HandleMessage(ref Message message) {
        if (disposed || !started) return false;
        // Checked before the windowed test, so the hotkey works in both modes. The id must match
        // the one registered in SetSearchEnabled.
        if (message.Msg == 0x0312 && message.WParam.ToInt32() == 0x5252 && searchHotkey) {
            Native.SetForegroundWindow(form.Handle); form.Activate();
            var search = CommandRequested; if (search != null) search("search"); return true;
        }
        if (windowed) return false;
        if (message.Msg == 0x16 && message.WParam != IntPtr.Zero) ExplorerTaskbar.EndSession();
        // A minimize system command is swallowed, so the form cannot be minimized; a pass is
        // queued to reassert its position.
        if (message.Msg == 0x112 && (message.WParam.ToInt64() & 0xFFF0) == 0xF020) { QueueMaintain(); return true; }
        // Rewrites a pending position change unless Maintain is the caller. The 0x0200 flag is
        // always added.
        if (message.Msg == 0x0046 && !maintaining) {
            var position = (Native.WindowPos)Marshal.PtrToStructure(message.LParam, typeof(Native.WindowPos));
            position.flags |= 0x0200;
            // When a Z-order change is allowed (bit 0x0004 clear), the form is redirected below
            // the lowest foreign window. This way, activation cannot lift it above other programs.
            if ((position.flags & 0x0004) == 0) {
                IntPtr under = BottomForeign();
                if (under != IntPtr.Zero && position.after != under) position.after = under;
            }
            Marshal.StructureToPtr(position, message.LParam, false);
        }
        // Size, display, DPI and setting changes each queue one pass to refit the form to its
        // screen.
        if (message.Msg == 0x0005 || message.Msg == 0x007E || message.Msg == 0x02E0 || message.Msg == 0x001A) QueueMaintain();
        return false;
    }
    /// <summary>
    /// Creates the reservation on first use. In windowed mode or after Dispose it reserves nothing
    /// and returns four zeros.
    /// </summary>
    public int[] SetWorkArea(int top, int right, int bottom, int left) {
        if (windowed || disposed) return new int[]{0,0,0,0};
        if (workArea == null) workArea = new WorkAreaReservation(form);
        return workArea.SetWorkArea(top, right, bottom, left);
    }
    public int SetOverlayRects(IEnumerable<Tuple<Rectangle, bool>> screenRects) {
        if (disposed || windowed) return 0;
        var desired = new List<Tuple<Rectangle, bool>>();
        var desktop = Native.WindowRectangle(form.Handle);
        foreach (var item in screenRects) {
            // Clips each rectangle to the form. With the form at 0,0,1920,1080, a rectangle at
            // 1900,0 sized 100×50 becomes 20×50. A rectangle entirely outside is dropped.
            var clipped = Rectangle.Intersect(desktop, item.Item1);
            var tuple = Tuple.Create(clipped, item.Item2);
            // Exact duplicate pairs of rectangle and flag are kept once.
            if (clipped.Width > 0 && clipped.Height > 0 && !desired.Contains(tuple)) desired.Add(tuple);
        }
        // Surfaces are reused by position in the list. Extra ones are disposed from the end, and
        // missing ones are created, so the count always equals the number of distinct rectangles.
        while (overlays.Count > desired.Count) { overlays[overlays.Count - 1].Dispose(); overlays.RemoveAt(overlays.Count - 1); }
        for (int i = 0; i < desired.Count; i++) {
            if (i >= overlays.Count) overlays.Add(new NativeOverlaySurface(form, Dropped, DragPresence, Wheel));
            overlays[i].SetRectangle(desired[i].Item1, desired[i].Item2);
        }
        return overlays.Count;
    }
    /// <summary>
    /// Order values are indexes in the full unfiltered Z order, top first. A value of -1 means the
    /// window has no handle or was not found.
    /// </summary>
    public IDictionary<string, object> Diagnostics() {
        var order = Native.WindowsInOrder();
        var foreign = new List<object>();
        var overlayInfo = new List<object>();
        foreach (var overlay in overlays) overlayInfo.Add(new Dictionary<string, object> { {"handle", overlay.IsHandleCreated ? overlay.Handle.ToInt64() : 0L}, {"thumbnail", overlay.ThumbnailReady}, {"bounds", new[]{overlay.Bounds.X, overlay.Bounds.Y, overlay.Bounds.Width, overlay.Bounds.Height}}, {"order", overlay.IsHandleCreated ? order.IndexOf(overlay.Handle) : -1}});
        foreach (var hwnd in ForeignWindows()) {
            uint pid; Native.GetWindowThreadProcessId(hwnd, out pid); var b = Native.FrameRectangle(hwnd);
            foreign.Add(new Dictionary<string, object>{{"handle", hwnd.ToInt64()}, {"class", Native.ClassName(hwnd)}, {"titleLength", Native.GetWindowTextLength(hwnd)}, {"pid", pid}, {"order", order.IndexOf(hwnd)}, {"bounds", new[]{b.X,b.Y,b.Width,b.Height}}});
        }
        return new Dictionary<string, object> {{"windowed", windowed}, {"searchHotkey", searchHotkey}, {"explorerTaskbarsVisible", ExplorerTaskbar.VisibleCount()}, {"explorerTaskbars", ExplorerTaskbar.Diagnostics()}, {"foreignWindows", foreign}, {"ownPid", Process.GetCurrentProcess().Id}, {"workArea", workArea == null ? null : workArea.Diagnostics()}, {"overlays", overlayInfo}, {"mainZIndex", form.IsHandleCreated ? order.IndexOf(form.Handle) : -1}, {"foreground", Native.GetForegroundWindow().ToInt64()}, {"owner", form.IsHandleCreated ? Native.GetOwner(form.Handle).ToInt64() : 0}, {"childWindow", form.IsHandleCreated && (Native.GetWindowLong(form.Handle, -16) & 0x40000000) != 0}, {"topmost", form.IsHandleCreated && (Native.GetWindowLong(form.Handle, -20) & 8) != 0}};
    }
    public void BeforeClose() { Dispose(); }
    /// <summary>
    /// A second call returns at once. Once disposed, every public method returns early.
    /// </summary>
    public void Dispose() {
        if (disposed) return; disposed = true;
        foreach (var hook in hooks) if (hook != IntPtr.Zero) Native.UnhookWinEvent(hook);
        hooks.Clear(); if (form.IsHandleCreated) { Native.UnregisterHotKey(form.Handle, 0x5252); searchHotkey = false; }
        foreach (var overlay in overlays) overlay.Dispose(); overlays.Clear();
        if (workArea != null) { workArea.Dispose(); workArea = null; }
        // The owner and extended style are restored only when Start changed them, which means not
        // in windowed mode and only while the form still has a handle.
        if (form.IsHandleCreated && !form.IsDisposed && !windowed) {
            Native.SetOwner(form.Handle, originalOwner); Native.SetWindowLong(form.Handle, -20, originalExStyle);
        }
    }
    void Wheel(Point point, int delta, bool horizontal, int keys) {
        // Copying the event into a local before the null check means a handler removed in between
        // cannot cause a null call. Dropped and DragPresence use the same pattern.
        var wheel = WheelRequested;
        if (wheel != null) wheel(point, delta, horizontal, keys);
    }
    void Dropped(string[] paths, Point point, DragDropEffects effect) { var h = FilesDropped; if (h != null) h(paths, point, effect); }
    void DragPresence(Point p, bool active) { var h = DragPresenceChanged; if (h != null) h(p, active); }

    static class Native {
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowDelegate callback, IntPtr data);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hwnd, int command);
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int w, int h, uint flags);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hwnd, out Rect rect);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowTextLength(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetClassName")] static extern int GetClassName(IntPtr hwnd, StringBuilder text, int length);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] public static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] public static extern int SetWindowLong(IntPtr hwnd, int index, int value);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);
        [DllImport("user32.dll")] public static extern IntPtr GetShellWindow();
        [DllImport("user32.dll")] public static extern IntPtr SetWinEventHook(uint first, uint last, IntPtr module, WinEventDelegate callback, uint process, uint thread, uint flags);
        [DllImport("user32.dll")] public static extern bool UnhookWinEvent(IntPtr hook);
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hwnd, int id);
        [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")] static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out Rect value, int size);
        [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")] static extern int DwmGetIntAttribute(IntPtr hwnd, int attribute, out int value, int size);
        /// <summary>
        /// Index -8 reads the owner. On 64-bit builds the Ptr form is used, because the 32-bit call
        /// cannot return a full pointer.
        /// </summary>
        public static IntPtr GetOwner(IntPtr hwnd) { return IntPtr.Size == 8 ? GetWindowLongPtr(hwnd, -8) : new IntPtr(GetWindowLong(hwnd, -8)); }
        public static void SetOwner(IntPtr hwnd, IntPtr owner) { if (IntPtr.Size == 8) SetWindowLongPtr(hwnd, -8, owner); else SetWindowLong(hwnd, -8, owner.ToInt32()); }
        /// <summary>
        /// Class names longer than the 260-character buffer come back cut short.
        /// </summary>
        public static string ClassName(IntPtr hwnd) { var sb=new StringBuilder(260); GetClassName(hwnd,sb,sb.Capacity); return sb.ToString(); }
        public static Rectangle WindowRectangle(IntPtr hwnd) { Rect r; GetWindowRect(hwnd, out r); return r.Rectangle; }
        /// <summary>
        /// Asks DWM for attribute 9. When that call returns a nonzero result, it falls back to the
        /// plain window rectangle.
        /// </summary>
        public static Rectangle FrameRectangle(IntPtr hwnd) { Rect r; if (DwmGetWindowAttribute(hwnd, 9, out r, Marshal.SizeOf(typeof(Rect))) != 0) GetWindowRect(hwnd, out r); return r.Rectangle; }
        /// <summary>
        /// Reports false when the DWM query fails, so such windows count as not cloaked.
        /// </summary>
        public static bool IsCloaked(IntPtr hwnd) { int value; return DwmGetIntAttribute(hwnd, 14, out value, 4) == 0 && value != 0; }
        /// <summary>
        /// Lists every top-level window, unfiltered, so indexes taken from it are comparable across
        /// all windows.
        /// </summary>
        public static List<IntPtr> WindowsInOrder() { var result=new List<IntPtr>(); EnumWindows((h,p)=>{result.Add(h);return true;},IntPtr.Zero); return result; }
        [StructLayout(LayoutKind.Sequential)] public struct Rect { public int left, top, right, bottom; public Rect(int l,int t,int r,int b){left=l;top=t;right=r;bottom=b;} public Rectangle Rectangle { get { return Rectangle.FromLTRB(left,top,right,bottom); } } }
        public delegate bool EnumWindowDelegate(IntPtr hwnd, IntPtr parameter);
        public delegate void WinEventDelegate(IntPtr hook, uint ev, IntPtr hwnd, int objectId, int childId, uint thread, uint time);
        /// <summary>
        /// The field order matches the native structure, so PtrToStructure and StructureToPtr in
        /// HandleMessage copy the pending position correctly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] public struct WindowPos { public IntPtr hwnd, after; public int x, y, cx, cy; public uint flags; }
    }
}
}
