/*
 * A borderless window above other programs that stands in for one part of the
 * desktop page: it shows that part of the host window through a DWM thumbnail and passes file
 * drops, drag presence and wheel input on to the host, which forwards them to the page. It never
 * takes activation and has no taskbar button; the host form owns it.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Eltero.Desktop {
/// <summary>
/// Created and positioned by NativeDesktop on the form's UI thread; every callback runs there too.
/// </summary>
internal sealed class NativeOverlaySurface : Form {
    readonly Form host;
    readonly Action<string[], Point, DragDropEffects> dropped;
    readonly Action<Point, bool> dragPresence;
    readonly Action<Point, int, bool, int> wheel;
    /// <summary>
    /// The DWM thumbnail of the host window; zero while none is registered.
    /// </summary>
    IntPtr thumbnail;

    internal NativeOverlaySurface(Form host, Action<string[], Point, DragDropEffects> dropped, Action<Point, bool> dragPresence, Action<Point, int, bool, int> wheel) {
        this.host = host; this.dropped = dropped; this.dragPresence = dragPresence; this.wheel = wheel;
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
        BackColor = host.BackColor; AllowDrop = true; Owner = host;
        DragEnter += delegate(object sender, DragEventArgs e) { e.Effect = Effect(e); dragPresence(new Point(e.X, e.Y), true); };
        DragOver += delegate(object sender, DragEventArgs e) { e.Effect = Effect(e); };
        DragLeave += delegate { dragPresence(Cursor.Position, false); };
        DragDrop += delegate(object sender, DragEventArgs e) {
            var point = new Point(e.X, e.Y);
            dragPresence(point, false);
            var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths != null) dropped(paths, point, e.Effect);
        };
    }

    /// <summary>
    /// Only file drops are taken; copy is preferred over move and link.
    /// </summary>
    static DragDropEffects Effect(DragEventArgs e) {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return DragDropEffects.None;
        foreach (var effect in new[] { DragDropEffects.Copy, DragDropEffects.Move, DragDropEffects.Link })
            if ((e.AllowedEffect & effect) != 0) return effect;
        return DragDropEffects.None;
    }

    protected override bool ShowWithoutActivation { get { return true; } }
    /// <summary>
    /// WS_EX_TOOLWINDOW keeps it out of the taskbar and Alt+Tab; WS_EX_NOACTIVATE keeps clicks from
    /// taking the focus away from the host.
    /// </summary>
    protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ExStyle |= 0x00000080 | 0x08000000; return p; } }

    internal bool ThumbnailReady { get { return thumbnail != IntPtr.Zero; } }

    /// <summary>
    /// Places the surface at the screen rectangle, topmost when foreground, and points the
    /// thumbnail at the same part of the host window.
    /// </summary>
    internal void SetRectangle(Rectangle rect, bool foreground) {
        Bounds = rect; TopMost = foreground;
        if (!Visible) Show();
        if (thumbnail == IntPtr.Zero && DwmRegisterThumbnail(Handle, host.Handle, out thumbnail) < 0) thumbnail = IntPtr.Zero;
        if (thumbnail == IntPtr.Zero) return;
        Point origin = host.Bounds.Location;
        var properties = new ThumbnailProperties {
            flags = 0x1 | 0x2 | 0x4 | 0x8, destination = new Rect(0, 0, rect.Width, rect.Height),
            source = new Rect(rect.Left - origin.X, rect.Top - origin.Y, rect.Right - origin.X, rect.Bottom - origin.Y),
            opacity = 255, visible = true
        };
        if (DwmUpdateThumbnailProperties(thumbnail, ref properties) < 0) { DwmUnregisterThumbnail(thumbnail); thumbnail = IntPtr.Zero; }
    }

    /// <summary>
    /// Puts the surface back above the host after the host was activated, without activating it.
    /// </summary>
    internal void RaiseForOwnerActivation() {
        if (IsHandleCreated && Visible) SetWindowPos(Handle, TopMost ? new IntPtr(-1) : IntPtr.Zero, 0, 0, 0, 0, 0x0013);
    }

    /// <summary>
    /// WM_MOUSEWHEEL and WM_MOUSEHWHEEL: the delta is the high word of wParam, the key state its
    /// low word, and lParam holds the screen point.
    /// </summary>
    protected override void WndProc(ref Message m) {
        if (m.Msg == 0x020A || m.Msg == 0x020E) {
            long w = m.WParam.ToInt64(), l = m.LParam.ToInt64();
            wheel(new Point((short)(l & 0xffff), (short)((l >> 16) & 0xffff)), (short)((w >> 16) & 0xffff), m.Msg == 0x020E, (int)(w & 0xffff));
            return;
        }
        base.WndProc(ref m);
    }

    protected override void Dispose(bool disposing) {
        if (thumbnail != IntPtr.Zero) { DwmUnregisterThumbnail(thumbnail); thumbnail = IntPtr.Zero; }
        base.Dispose(disposing);
    }

    [StructLayout(LayoutKind.Sequential)] struct Rect { internal int left, top, right, bottom; internal Rect(int l, int t, int r, int b) { left = l; top = t; right = r; bottom = b; } }
    [StructLayout(LayoutKind.Sequential)] struct ThumbnailProperties {
        internal uint flags; internal Rect destination, source; internal byte opacity;
        [MarshalAs(UnmanagedType.Bool)] internal bool visible; [MarshalAs(UnmanagedType.Bool)] internal bool clientAreaOnly;
    }
    [DllImport("dwmapi.dll")] static extern int DwmRegisterThumbnail(IntPtr destination, IntPtr source, out IntPtr thumbnail);
    [DllImport("dwmapi.dll")] static extern int DwmUnregisterThumbnail(IntPtr thumbnail);
    [DllImport("dwmapi.dll")] static extern int DwmUpdateThumbnailProperties(IntPtr thumbnail, ref ThumbnailProperties properties);
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int w, int h, uint flags);
}
}
