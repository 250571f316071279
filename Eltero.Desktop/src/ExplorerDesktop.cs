/*
 * Reads the live desktop icon view through the shell's COM interfaces and returns it as a
 * dictionary of plain values. Read finds the desktop window's view and reads icon size, spacing,
 * client bounds, DPI and the icon-title font. It then walks each item for its path, label, logical
 * position and icon image. It also walks the view window's accessibility tree to take each item's
 * screen rectangle from the child at the same position, and stops if the two orders disagree. Raw
 * COM methods are called by vtable slot through Fn, and every pointer, handle and wrapper is
 * released in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Accessibility;

namespace Eltero.Desktop {
static class ExplorerDesktop {
    /// <summary>
    /// Interface identifiers for QueryInterface, QueryService and SHGetImageList; callers copy them
    /// into locals because the native calls take them by ref.
    /// </summary>
    static readonly Guid ServiceProviderId = new Guid("6d5140c1-7436-11ce-8034-00aa006009fa");
    static readonly Guid TopLevelBrowserId = new Guid("4c96be40-915c-11cf-99d3-00aa004ae837");
    static readonly Guid BrowserId = new Guid("000214e2-0000-0000-c000-000000000046");
    static readonly Guid FolderViewId = new Guid("1af3a467-214f-4298-908e-06b03e0b39f9");
    static readonly Guid ShellItemId = new Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe");
    static readonly Guid ImageFactoryId = new Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b");
    static readonly Guid ImageListId = new Guid("46eb5926-582e-4017-9fdf-e8998daa0950");

    /// <summary>
    /// The layout must match the native structure exactly, since its marshalled size is passed to
    /// SHGetFileInfo; the string fields are fixed buffers of 260 and 80 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct FileInfo { internal IntPtr icon; internal int index; internal uint attributes; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] internal string display; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] internal string type; }
    /// <summary>
    /// Filled by SHGetSetSettings; only flags2 is read afterwards.
    /// </summary>
    struct ShellState { internal uint flags, old1, old2; internal int sort, direction; internal uint version, unused, flags2; }
    struct Size { internal int width, height; }
    struct BitmapInfo { internal uint size; internal int width, height; internal ushort planes, bits; internal uint compression, imageSize; internal int xResolution, yResolution; internal uint colors, important; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct LogFont { internal int height, width, escapement, orientation, weight; internal byte italic, underline, strikeOut, charSet, outPrecision, clipPrecision, quality, pitchAndFamily; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] internal string faceName; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct TextMetric { internal int height, ascent, descent, internalLeading, externalLeading, averageWidth, maxWidth, weight, overhang, aspectX, aspectY; internal char first, last, defaultChar, breakChar; internal byte italic, underlined, struckOut, pitchAndFamily, charSet; }
    struct Point { internal int x, y; }
    struct Rect { internal int left, top, right, bottom; }
    [DllImport("user32.dll", SetLastError = true)] static extern bool ClientToScreen(IntPtr window, ref Point point);
    [DllImport("user32.dll", SetLastError = true)] static extern bool GetClientRect(IntPtr window, out Rect rect);
    [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool SystemParametersInfoForDpi(uint action, uint parameter, ref LogFont font, uint flags, uint dpi);
    [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr icon);
    [DllImport("oleacc.dll")] static extern int AccessibleObjectFromWindow(IntPtr hwnd, uint objectId, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IAccessible accessible);
    [DllImport("oleacc.dll")] static extern int AccessibleChildren(IAccessible accessible, int start, int count, [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct, SizeParamIndex = 2)] object[] children, out int obtained);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr CreateFontIndirect(ref LogFont font);
    [DllImport("gdi32.dll", SetLastError = true)] static extern IntPtr CreateCompatibleDC(IntPtr source);
    [DllImport("gdi32.dll", SetLastError = true)] static extern IntPtr SelectObject(IntPtr dc, IntPtr value);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool GetTextMetrics(IntPtr dc, out TextMetric metrics);
    [DllImport("gdi32.dll", SetLastError = true)] static extern int GetDIBits(IntPtr dc, IntPtr bitmap, uint start, uint lines, byte[] pixels, ref BitmapInfo info, uint usage);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr value);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);
    [DllImport("shell32.dll")] static extern void SHGetSetSettings(ref ShellState state, uint mask, [MarshalAs(UnmanagedType.Bool)] bool set);
    [DllImport("shell32.dll")] static extern int SHGetIDListFromObject(IntPtr item, out IntPtr pidl);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern IntPtr SHGetFileInfo(IntPtr pidl, uint attributes, out FileInfo info, uint size, uint flags);
    [DllImport("shell32.dll")] static extern int SHGetImageList(int size, ref Guid iid, out IntPtr images);
    /// <summary>
    /// Each delegate describes one vtable entry reached through Fn, with the interface pointer
    /// itself as the first argument; a signature that differs from the native method would
    /// unbalance the stdcall stack.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int QueryService(IntPtr value, ref Guid service, ref Guid iid, out IntPtr result);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetInterface(IntPtr value, out IntPtr result);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetWindow(IntPtr value, out IntPtr window);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetViewModeAndIconSize(IntPtr value, out uint mode, out int size);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetSpacing(IntPtr value, out Point spacing);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetItemCount(IntPtr value, uint flags, out int count);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetItem(IntPtr value, int index, out IntPtr pidl);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetItemPosition(IntPtr value, IntPtr pidl, out Point point);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetShellItem(IntPtr value, int index, ref Guid iid, out IntPtr item);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetDisplayName(IntPtr value, uint kind, out IntPtr name);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetImage(IntPtr value, Size size, uint flags, out IntPtr bitmap);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetIcon(IntPtr value, int index, uint flags, out IntPtr icon);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetIconSize(IntPtr value, out int width, out int height);

    /// <summary>
    /// Reads the vtable pointer stored at the start of the object, then the function pointer at
    /// slot times pointer size; on 64-bit, slot 3 is at byte offset 24.
    /// </summary>
    static T Fn<T>(IntPtr value, int slot) where T : class {
        return Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(value), IntPtr.Size * slot), typeof(T)) as T;
    }
    /// <summary>
    /// Negative HRESULTs become exceptions; success codes, including positive ones, pass through.
    /// </summary>
    static void Check(int hr) { Marshal.ThrowExceptionForHR(hr); }
    /// <summary>
    /// The returned pointer carries its own reference, which the caller must Release.
    /// </summary>
    static IntPtr Query(IntPtr value, Guid iid) { IntPtr result; Check(Marshal.QueryInterface(value, ref iid, out result)); return result; }
    /// <summary>
    /// Accepts zero so finally blocks can release pointers that were never assigned.
    /// </summary>
    static void Release(IntPtr value) { if (value != IntPtr.Zero) Marshal.Release(value); }

    /// <summary>
    /// Any failure throws, and all COM objects acquired so far are still released by the outer
    /// finally.
    /// </summary>
    internal static Dictionary<string, object> Read() {
        object shellWindows = null, desktopWindow = null;
        IAccessible accessible = null, list = null;
        IntPtr desktopUnknown = IntPtr.Zero, provider = IntPtr.Zero, browser = IntPtr.Zero, shellView = IntPtr.Zero, view = IntPtr.Zero, images = IntPtr.Zero;
        try {
            // The CLSID object is late bound through dynamic; a null result from FindWindowSW
            // means no desktop view was found.
            shellWindows = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("9ba05972-f6a8-11cf-a442-00a0c90a8f39")));
            object start = 0, ignored = null;
            int found;
            desktopWindow = ((dynamic)shellWindows).FindWindowSW(ref start, ref ignored, 8, out found, 1);
            if (desktopWindow == null) throw new InvalidOperationException("Die Explorer-Desktopansicht ist nicht verfügbar.");
            // GetIUnknownForObject adds a reference, released later as desktopUnknown.
            desktopUnknown = Marshal.GetIUnknownForObject(desktopWindow);
            provider = Query(desktopUnknown, ServiceProviderId);
            Guid topLevel = TopLevelBrowserId, browserId = BrowserId;
            // The chain is provider slot 3, which yields browser, then browser slot 15, which
            // yields shellView, then a query for the folder view; each step depends on the one
            // before.
            Check(Fn<QueryService>(provider, 3)(provider, ref topLevel, ref browserId, out browser));
            Check(Fn<GetInterface>(browser, 15)(browser, out shellView));
            view = Query(shellView, FolderViewId);
            // This one window handle supplies the screen origin, client size, DPI and
            // accessibility root.
            IntPtr viewWindow; Check(Fn<GetWindow>(shellView, 3)(shellView, out viewWindow));
            uint mode; int iconSize; Check(Fn<GetViewModeAndIconSize>(view, 36)(view, out mode, out iconSize));
            Point spacing; Check(Fn<GetSpacing>(view, 12)(view, out spacing));
            // Origin starts at client (0,0), so ClientToScreen turns it into the screen position
            // of the client area's top-left corner.
            Point origin = new Point(); Rect client;
            if (!ClientToScreen(viewWindow, ref origin) || !GetClientRect(viewWindow, out client)) throw new Win32Exception();
            uint dpi = GetDpiForWindow(viewWindow); LogFont desktopFont = new LogFont();
            // SPI_GETICONTITLELOGFONT = 31.
            if (!SystemParametersInfoForDpi(31, (uint)Marshal.SizeOf(typeof(LogFont)), ref desktopFont, 0, dpi)) throw new Win32Exception();
            ShellState shellState = new ShellState();
            // Only the bit 0x0010 of flags2 is used; when set, thumbnails are skipped and only
            // shell icons are produced.
            SHGetSetSettings(ref shellState, 0x01000000, false);
            bool iconsOnly = (shellState.flags2 & 0x0010) != 0;
            // One image list serves every item and is released with the other pointers at the end.
            images = ImageList(iconSize);
            int count; Check(Fn<GetItemCount>(view, 7)(view, 2, out count));
            Guid accessibilityId = new Guid("618736e0-3c3d-11cf-810c-00aa00389b71");
            // The accessibility root for the view window is searched below for the node that holds
            // the items.
            Check(AccessibleObjectFromWindow(viewWindow, 0xfffffffc, ref accessibilityId, out accessible));
            list = AccessibleList(accessible);
            if (list == null) throw new InvalidOperationException("Die Explorer-Desktopliste stellt keine lesbaren Elementrechtecke bereit.");
            List<object> nodes = new List<object>();
            // Each iteration owns three pointers and frees them in its own finally, so an
            // exception on one item does not leak them.
            for (int index = 0; index < count; index++) {
                IntPtr displayItem = IntPtr.Zero, shellItem = IntPtr.Zero, absolute = IntPtr.Zero;
                try {
                    // The item ID from GetItem is used only for GetItemPosition, which gives view
                    // coordinates, unlike the screen rectangle taken later.
                    Check(Fn<GetItem>(view, 6)(view, index, out displayItem));
                    Point logical; Check(Fn<GetItemPosition>(view, 11)(view, displayItem, out logical));
                    accessibilityId = ShellItemId;
                    Check(Fn<GetShellItem>(view, 29)(view, index, ref accessibilityId, out shellItem));
                    // Kind 0x80028000 produces the stored path (the file path, or a parsing name
                    // for a virtual item such as the recycle bin), and kind 0 produces the label
                    // that is compared with the accessible name.
                    string identifier = Name(shellItem, 0x80028000), label = Name(shellItem, 0);
                    // The absolute ID list feeds SHGetFileInfo in IconPng.
                    Check(SHGetIDListFromObject(shellItem, out absolute));
                    // Accessible child IDs start at 1 because ID 0 means the list itself, so view
                    // item 0 is child 1; a role other than 34 or a different name aborts the whole
                    // read rather than pairing positions with the wrong rectangle.
                    int childIndex = index + 1;
                    if (Convert.ToInt32(list.get_accRole(childIndex)) != 34 || list.get_accName(childIndex) != label)
                        throw new InvalidOperationException("Explorer-Ansicht und barrierefreie Elementreihenfolge stimmen nicht überein.");
                    int screenX, screenY, width, height;
                    // accLocation reports screen coordinates; an empty or negative size is
                    // rejected.
                    list.accLocation(out screenX, out screenY, out width, out height, childIndex);
                    if (width <= 0 || height <= 0)
                        throw new InvalidOperationException("Das Explorer-Element hat kein lesbares Bildschirmrechteck.");
                    // ThumbnailPng returns null on failure, so the null-coalescing falls back to
                    // IconPng, which throws instead of returning null.
                    nodes.Add(new {
                        path = identifier, label = label, x = logical.x, y = logical.y,
                        icon = (iconsOnly ? null : ThumbnailPng(shellItem, iconSize)) ?? IconPng(absolute, images, iconSize),
                        itemRect = new { x = screenX, y = screenY, width, height }
                    });
                } finally {
                    // ID lists are task-allocated memory, while the shell item is a counted
                    // reference.
                    if (displayItem != IntPtr.Zero) Marshal.FreeCoTaskMem(displayItem);
                    if (absolute != IntPtr.Zero) Marshal.FreeCoTaskMem(absolute);
                    Release(shellItem);
                }
            }
            // Bounds pair the screen origin with the client size; a client rect of 0,0,1920,1080
            // at origin 0,0 gives width 1920 and height 1080.
            return new Dictionary<string, object> {
                { "items", nodes }, { "iconSize", iconSize }, { "spacing", new { x = spacing.x, y = spacing.y } },
                { "origin", new { x = origin.x, y = origin.y } },
                { "bounds", new { x = origin.x, y = origin.y, width = client.right - client.left, height = client.bottom - client.top } }, { "dpi", dpi },
                { "font", new { family = desktopFont.faceName, height = desktopFont.height, weight = desktopFont.weight, italic = desktopFont.italic != 0, underline = desktopFont.underline != 0, strikeOut = desktopFont.strikeOut != 0, lineHeight = LineHeight(ref desktopFont) } }
            };
        } finally {
            // AccessibleList can return the root itself, so each distinct wrapper is released
            // once.
            if (list != null && !ReferenceEquals(list, accessible)) Marshal.ReleaseComObject(list);
            if (accessible != null) Marshal.ReleaseComObject(accessible);
            // Pointers are released roughly in reverse order of acquisition.
            Release(images); Release(view); Release(shellView); Release(browser); Release(provider); Release(desktopUnknown);
            if (desktopWindow != null && Marshal.IsComObject(desktopWindow)) Marshal.ReleaseComObject(desktopWindow);
            if (shellWindows != null && !ReferenceEquals(shellWindows, desktopWindow) && Marshal.IsComObject(shellWindows)) Marshal.ReleaseComObject(shellWindows);
        }
    }
    /// <summary>
    /// Depth-first search that returns the first node whose role is 33, starting with the node
    /// itself, or null when no such node exists.
    /// </summary>
    static IAccessible AccessibleList(IAccessible accessible) {
        if (Convert.ToInt32(accessible.get_accRole(0)) == 33) return accessible;
        object[] children = new object[accessible.accChildCount];
        if (children.Length == 0) return null;
        // Only the obtained entries are examined, and entries that are not IAccessible objects,
        // such as plain child IDs, are skipped.
        int obtained; Check(AccessibleChildren(accessible, 0, children.Length, children, out obtained));
        IAccessible result = null;
        try {
            for (int index = 0; index < obtained; index++) {
                IAccessible child = children[index] as IAccessible;
                if (child != null) {
                    result = AccessibleList(child);
                    if (result != null) break;
                }
            }
            return result;
        } finally {
            // Every child wrapper except the returned result is released, including those past the
            // match.
            foreach (object child in children) if (child != null && !ReferenceEquals(child, result) && Marshal.IsComObject(child)) Marshal.ReleaseComObject(child);
        }
    }
    /// <summary>
    /// Creates a font from the LogFont, selects it into a memory DC and returns the text metric
    /// height in pixels.
    /// </summary>
    static int LineHeight(ref LogFont font) {
        IntPtr fontDc = CreateCompatibleDC(IntPtr.Zero), fontHandle = IntPtr.Zero, oldFont = IntPtr.Zero;
        try {
            if (fontDc == IntPtr.Zero) throw new Win32Exception();
            fontHandle = CreateFontIndirect(ref font);
            if (fontHandle == IntPtr.Zero) throw new Win32Exception();
            oldFont = SelectObject(fontDc, fontHandle);
            // SelectObject reports failure as zero or -1.
            if (oldFont == IntPtr.Zero || oldFont == new IntPtr(-1)) throw new Win32Exception();
            TextMetric metrics;
            if (!GetTextMetrics(fontDc, out metrics)) throw new Win32Exception();
            return metrics.height;
        } finally {
            // The previous font is selected back before deletion, so the created font is not
            // deleted while still selected.
            if (oldFont != IntPtr.Zero) SelectObject(fontDc, oldFont);
            if (fontHandle != IntPtr.Zero) DeleteObject(fontHandle);
            if (fontDc != IntPtr.Zero) DeleteDC(fontDc);
        }
    }
    /// <summary>
    /// Slot 5 returns a string allocated by the callee; it is copied and then freed with
    /// FreeCoTaskMem.
    /// </summary>
    static string Name(IntPtr item, uint kind) {
        IntPtr value; Check(Fn<GetDisplayName>(item, 5)(item, kind, out value));
        try { return Marshal.PtrToStringUni(value); } finally { Marshal.FreeCoTaskMem(value); }
    }
    /// <summary>
    /// Tries lists 1, 0, 2 and 4 and keeps the narrowest one at least size wide; for size 48 and
    /// widths 32, 16, 48 and 256, the first two are too small and 256 is not narrower, so 48 wins.
    /// </summary>
    static IntPtr ImageList(int size) {
        IntPtr bestValue = IntPtr.Zero; int bestWidth = int.MaxValue;
        try {
            foreach (int list in new[] { 1, 0, 2, 4 }) {
                IntPtr value = IntPtr.Zero;
                try {
                    Guid iid = ImageListId; Check(SHGetImageList(list, ref iid, out value));
                    int width, height; Check(Fn<GetIconSize>(value, 16)(value, out width, out height));
                    // Zeroing value after moving it into bestValue moves ownership, so the inner
                    // finally does not release the kept list.
                    if (width >= size && width < bestWidth) { Release(bestValue); bestValue = value; value = IntPtr.Zero; bestWidth = width; }
                } finally { Release(value); }
            }
            if (bestValue == IntPtr.Zero) throw new InvalidOperationException("Die Shell liefert keine Bildliste für die Desktop-Symbolgrösse.");
            // Clearing bestValue before return keeps the outer finally from releasing the list
            // handed to the caller.
            IntPtr result = bestValue; bestValue = IntPtr.Zero; return result;
        } finally { Release(bestValue); }
    }
    /// <summary>
    /// Returns null when the item lacks the factory interface or GetImage fails, so the caller can
    /// fall back; flags 0x18 are passed unchanged.
    /// </summary>
    static string ThumbnailPng(IntPtr item, int size) {
        IntPtr factory = IntPtr.Zero, bitmap = IntPtr.Zero, dc = IntPtr.Zero;
        try {
            Guid id = ImageFactoryId;
            if (Marshal.QueryInterface(item, ref id, out factory) < 0) return null;
            if (Fn<GetImage>(factory, 3)(factory, new Size { width = size, height = size }, 0x18, out bitmap) < 0 || bitmap == IntPtr.Zero) return null;
            dc = CreateCompatibleDC(IntPtr.Zero);
            if (dc == IntPtr.Zero) throw new Win32Exception();
            BitmapInfo info = new BitmapInfo { size = (uint)Marshal.SizeOf(typeof(BitmapInfo)) };
            // A null buffer with zero lines fills only the header with the bitmap's dimensions.
            if (GetDIBits(dc, bitmap, 0, 0, null, ref info, 0) == 0) throw new Win32Exception();
            int width = info.width, height = Math.Abs(info.height);
            // A negative height requests top-down rows, so row 0 of the buffer is the top row of
            // the image.
            info.height = -height; info.bits = 32; info.planes = 1; info.compression = 0;
            // checked turns an overflowing size into an OverflowException; a 256 by 256 image
            // needs 262144 bytes.
            byte[] pixels = new byte[checked(width * height * 4)];
            // Anything other than exactly height copied lines is treated as failure.
            if (GetDIBits(dc, bitmap, 0, (uint)height, pixels, ref info, 0) != height) throw new Win32Exception();
            using (Bitmap image = new Bitmap(width, height, PixelFormat.Format32bppPArgb))
            using (MemoryStream stream = new MemoryStream()) {
                    var locked = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
                    // Rows are copied one at a time because locked.Stride need not equal width
                    // times 4.
                    try { for (int row = 0; row < height; row++) Marshal.Copy(pixels, row * width * 4, IntPtr.Add(locked.Scan0, row * locked.Stride), width * 4); }
                    finally { image.UnlockBits(locked); }
                    image.Save(stream, ImageFormat.Png); return Convert.ToBase64String(stream.ToArray());
            }
        } finally { if (dc != IntPtr.Zero) DeleteDC(dc); if (bitmap != IntPtr.Zero) DeleteObject(bitmap); Release(factory); }
    }
    /// <summary>
    /// Gets the item's system image index and overlay from SHGetFileInfo, draws that icon from the
    /// chosen image list onto a transparent square of the requested size, and returns it as base64
    /// PNG.
    /// </summary>
    static string IconPng(IntPtr pidl, IntPtr images, int size) {
        FileInfo file;
        if (SHGetFileInfo(pidl, 0, out file, (uint)Marshal.SizeOf(typeof(FileInfo)), 0x00000008 | 0x00000020 | 0x00000040 | 0x00000100 | 0x00004000) == IntPtr.Zero) throw new InvalidOperationException("Das Desktop-Symbol konnte nicht aus der Shell gelesen werden.");
        // Only the index is needed, so any icon handle SHGetFileInfo returned is destroyed at
        // once.
        if (file.icon != IntPtr.Zero) DestroyIcon(file.icon);
        // The low 24 bits are the image index and the high 8 bits are the overlay; 0x02000005
        // gives index 5 and overlay 2.
        int index = file.index & 0xffffff, overlayIndex = (int)((uint)file.index >> 24);
        IntPtr icon = IntPtr.Zero;
        try {
            // The overlay goes into bits 8 and up of the flags, so overlay 2 makes them 0x201.
            Check(Fn<GetIcon>(images, 10)(images, index, (uint)(1 | (overlayIndex << 8)), out icon));
            using (Icon shellIcon = Icon.FromHandle(icon))
            using (Bitmap raster = shellIcon.ToBitmap())
            using (Bitmap bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (MemoryStream stream = new MemoryStream()) {
                graphics.Clear(Color.Transparent);
                // SourceCopy keeps the icon's alpha instead of blending it with the cleared
                // background; icons of another size are scaled bicubically to fill the square.
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                if (raster.Width == size && raster.Height == size) graphics.DrawImageUnscaled(raster, 0, 0);
                else graphics.DrawImage(raster, new Rectangle(0, 0, size, size));
                bitmap.Save(stream, ImageFormat.Png); return Convert.ToBase64String(stream.ToArray());
            }
        } finally { if (icon != IntPtr.Zero) DestroyIcon(icon); }
    }
}
}
