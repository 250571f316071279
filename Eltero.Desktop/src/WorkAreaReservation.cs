/*
 * Reserves strips along the screen edges for the desktop page, so that maximized programs leave
 * them free. Each edge is its own app bar (SHAppBarMessage, as ExplorerTaskbar uses it), held by
 * a hidden window of its own, since one window can register only one bar. SetWorkArea answers
 * the thickness the shell granted per edge; an edge set back to 0 is released, and Dispose
 * releases them all.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Eltero.Desktop {
internal sealed class WorkAreaReservation : IDisposable {
    readonly Form form;
    /// <summary>
    /// Edges in the order top, right, bottom, left, as SetWorkArea takes them; Sides holds the
    /// matching ABE_ values.
    /// </summary>
    static readonly uint[] Sides = { 1, 2, 3, 0 };
    readonly Form[] bars = new Form[4];
    int[] requested = new int[4], reserved = new int[4];

    internal WorkAreaReservation(Form form) { this.form = form; }

    internal int[] SetWorkArea(int top, int right, int bottom, int left) {
        requested = new[] { top, right, bottom, left };
        Rectangle screen = Screen.FromHandle(form.Handle).Bounds;
        for (int i = 0; i < 4; i++) reserved[i] = Reserve(i, requested[i], screen);
        return (int[])reserved.Clone();
    }

    int Reserve(int index, int size, Rectangle screen) {
        if (size <= 0) { Release(index); return 0; }
        if (bars[index] == null) {
            var window = new Form { ShowInTaskbar = false };
            var data = Data(window, index);
            data.callback = 0x8052;
            // A bar the shell refuses to register reserves nothing.
            if (ExplorerTaskbar.SHAppBarMessage(0, ref data) == UIntPtr.Zero) { window.Dispose(); return 0; }
            bars[index] = window;
        }
        var bar = Data(bars[index], index);
        bar.rect = new ExplorerTaskbar.Rect { left = screen.Left, top = screen.Top, right = screen.Right, bottom = screen.Bottom };
        Fit(ref bar.rect, index, size);
        // The shell may move the strip inward past other bars; the thickness is then applied
        // again from the edge it kept before the position is set.
        ExplorerTaskbar.SHAppBarMessage(2, ref bar);
        Fit(ref bar.rect, index, size);
        ExplorerTaskbar.SHAppBarMessage(3, ref bar);
        return index % 2 == 0 ? bar.rect.bottom - bar.rect.top : bar.rect.right - bar.rect.left;
    }

    static void Fit(ref ExplorerTaskbar.Rect rect, int index, int size) {
        if (index == 0) rect.bottom = rect.top + size;
        else if (index == 1) rect.left = rect.right - size;
        else if (index == 2) rect.top = rect.bottom - size;
        else rect.right = rect.left + size;
    }

    static ExplorerTaskbar.AppBarData Data(Form window, int index) {
        return new ExplorerTaskbar.AppBarData { size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(ExplorerTaskbar.AppBarData)), hwnd = window.Handle, edge = Sides[index] };
    }

    void Release(int index) {
        if (bars[index] == null) return;
        var data = Data(bars[index], index);
        ExplorerTaskbar.SHAppBarMessage(1, ref data);
        bars[index].Dispose();
        bars[index] = null;
    }

    internal IDictionary<string, object> Diagnostics() {
        return new Dictionary<string, object> {
            { "requested", new { top = requested[0], right = requested[1], bottom = requested[2], left = requested[3] } },
            { "reserved", new { top = reserved[0], right = reserved[1], bottom = reserved[2], left = reserved[3] } }
        };
    }

    public void Dispose() {
        for (int i = 0; i < 4; i++) { Release(i); reserved[i] = 0; }
    }
}
}
