/*
 * Turns Windows menus and system state into plain row objects for the page and carries the user's
 * choice back. WindowsMenus keeps MenuSession objects under a rising token: Files or Browser
 * builds a session, which is stored only if building succeeds, and Run or Close removes and
 * disposes it, so each session runs at most one command. MenuSession drives shell COM objects
 * through raw vtable slots, reads the resulting native popup into nested rows, and also builds the
 * stateless WinX and Settings lists. WindowsSignals switches hooks and watchers on or off through
 * Update and moves every notification onto the owner form's thread before posting an event.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace Eltero.Desktop
{
    // Native menus stay behind an opaque, generation-tagged session token.
    internal sealed class WindowsMenus : IDisposable
    {
        /// <summary>
        /// Live sessions by token. An entry exists only between a successful build and the Run or
        /// Close that removes it.
        /// </summary>
        readonly Dictionary<long, MenuSession> sessions = new Dictionary<long, MenuSession>();
        /// <summary>
        /// Last token handed out. It is pre-incremented, so the first token is 1 and one instance
        /// never repeats a token.
        /// </summary>
        long serial;

        /// <summary>
        /// The session is added to the table only after building succeeds. On any exception it is
        /// disposed and the exception rethrown, so a failed build leaves no native objects and no
        /// token entry.
        /// </summary>
        internal object Files(string[] paths)
        {
            var session = new MenuSession(++serial);
            try {
                var result = session.Files(paths);
                sessions.Add(session.token, session);
                return result;
            } catch {
                session.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Uses the same build-then-register pattern as Files, but for WebView2 items. Later, run
        /// is called once, with the chosen command ID or with null when the menu closes without a
        /// choice.
        /// </summary>
        internal object Browser(IList<CoreWebView2ContextMenuItem> items, Action<int?> run)
        {
            var session = new MenuSession(++serial);
            try {
                var result = session.Browser(items, run);
                sessions.Add(session.token, session);
                return result;
            } catch {
                session.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The indexer throws KeyNotFoundException for an unknown or already used token, and the
        /// entry is removed before returning, so a session cannot be run twice.
        /// </summary>
        MenuSession Take(long token)
        {
            var result = sessions[token];
            sessions.Remove(token);
            return result;
        }

        /// <summary>
        /// Throws for an unknown token, as Take does. It is true only while the session still holds
        /// its browser callback.
        /// </summary>
        internal bool IsBrowser(long token) { return sessions[token].BrowserActive; }

        /// <summary>
        /// Unlike Run, an unknown token is ignored, so closing twice or after Run is harmless. The
        /// empty using block only disposes the removed session, which for a browser menu reports
        /// null to its callback.
        /// </summary>
        internal void Close(long token)
        {
            if (sessions.ContainsKey(token)) using (Take(token)) { }
        }

        /// <summary>
        /// The session is removed before it runs and disposed afterwards, even if the command
        /// throws.
        /// </summary>
        internal object Run(uint id, IntPtr owner, long token)
        {
            using (var session = Take(token)) return session.Run(id, owner);
        }

        /// <summary>
        /// WinX and Settings need no session or token because their rows open paths directly
        /// instead of invoking a menu command.
        /// </summary>
        internal object WinX()
        {
            return MenuSession.WinX();
        }

        internal object Settings()
        {
            return MenuSession.Settings();
        }

        /// <summary>
        /// Sessions are copied and the table is emptied before any is disposed, so the loop never
        /// enumerates the dictionary being cleared, and each pending browser callback receives
        /// null.
        /// </summary>
        public void Dispose()
        {
            var all = sessions.Values.ToArray();
            sessions.Clear();
            foreach (var session in all) session.Dispose();
        }
    }

    // All shell COM objects operate on the STA form thread.
    internal sealed class MenuSession : IDisposable
    {
        /// <summary>
        /// Signatures for native vtable entries called through Fn. The first argument is always the
        /// interface pointer itself, and each returns an HRESULT that is passed to Check.
        /// </summary>
        delegate int Query(IntPtr p, IntPtr menu, uint index, uint first, uint last, uint flags);
        delegate int Invoke(IntPtr p, ref InvokeInfo info);
        delegate int Message(IntPtr p, uint message, IntPtr w, IntPtr l, out IntPtr result);
        delegate int AddIDList(IntPtr results, IntPtr absolute, out IntPtr child);
        delegate int GetFolder(IntPtr view, ref Guid iid, out IntPtr folder);
        delegate int GetUIObject(IntPtr folder, IntPtr owner, uint count,
            [In] IntPtr[] children, ref Guid iid, IntPtr reserved, out IntPtr context);
        delegate int LinkFlags(IntPtr p, out uint flags);
        delegate int Name(IntPtr p, uint kind, out IntPtr value);

        /// <summary>
        /// Members are declared in native slot order, including ones never called, because interop
        /// dispatches by declaration position. Removing or reordering one would shift every later
        /// call.
        /// </summary>
        [ComImport, Guid("DFD3B6B5-C10C-4BE9-85F6-A66969F402F6"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface ExplorerBrowser
        {
            void Initialize(IntPtr parent, ref ShellRect rect, ref FolderSettings settings);
            void Destroy();
            void SetRect(ref IntPtr deferred, ShellRect rect);
            void SetPropertyBag([MarshalAs(UnmanagedType.LPWStr)] string name);
            void SetEmptyText([MarshalAs(UnmanagedType.LPWStr)] string text);
            void SetFolderSettings(IntPtr settings);
            void Advise(IntPtr events, out uint cookie);
            void Unadvise(uint cookie);
            void SetOptions(uint options);
            void GetOptions(out uint options);
            void BrowseToIDList(IntPtr pidl, uint flags);
            void BrowseToObject(IntPtr item, uint flags);
            void FillFromObject(IntPtr item, uint flags);
            void RemoveAll();
            void GetCurrentView(ref Guid iid, out IntPtr view);
        }

        [StructLayout(LayoutKind.Sequential)]
        struct ShellRect { internal int left, top, right, bottom; }
        struct FolderSettings { internal uint viewMode, flags; }

        /// <summary>
        /// Field order must match the native layout that the menu API reads. Size is filled from
        /// Marshal.SizeOf before each call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct MenuInfo
        {
            internal uint size, mask, type, state, id;
            internal IntPtr submenu, checkedBitmap, uncheckedBitmap;
            internal UIntPtr data;
            internal IntPtr text; internal uint length; internal IntPtr bitmap;
        }

        /// <summary>
        /// C# structs are sequential by default, so this layout is passed as declared. Run fills
        /// size, owner, verb and show and leaves the rest zero.
        /// </summary>
        struct InvokeInfo
        {
            internal int size; internal uint mask; internal IntPtr owner;
            internal IntPtr verb, parameters, directory; internal int show, hotkey; internal IntPtr icon;
        }

        /// <summary>
        /// Raw interface pointers and the popup handle owned by this session. Dispose releases or
        /// destroys each one and sets it back to zero.
        /// </summary>
        IntPtr context, popup, menu3, view, results, folder;
        ExplorerBrowser browser;
        Form browserOwner;
        /// <summary>
        /// Set only after Initialize succeeds, so Dispose calls Destroy only on a browser that was
        /// actually initialized.
        /// </summary>
        bool browserInitialized;
        internal readonly long token;
        /// <summary>
        /// Set only for browser-menu sessions. While it is non-null, the session still owes its
        /// caller exactly one callback.
        /// </summary>
        Action<int?> browserCommand;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);

        [DllImport("kernel32.dll")]
        static extern bool FreeLibrary(IntPtr module);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern int LoadString(IntPtr module, uint id, out IntPtr text, int count);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHParseDisplayName(string path, IntPtr context, out IntPtr pidl, uint mask, out uint attributes);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHCreateItemFromParsingName(string path, IntPtr context, ref Guid iid, out IntPtr item);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetMenuItemInfo(IntPtr menu, uint index, bool byPosition, ref MenuInfo info);

        [DllImport("user32.dll")]
        static extern int GetMenuItemCount(IntPtr menu);

        [DllImport("user32.dll")]
        static extern IntPtr CreatePopupMenu();

        [DllImport("user32.dll")]
        static extern bool DestroyMenu(IntPtr menu);

        [DllImport("gdi32.dll")]
        static extern uint GetObjectType(IntPtr handle);

        internal MenuSession(long token) { this.token = token; }

        internal bool BrowserActive { get { return browserCommand != null; } }

        /// <summary>
        /// Reads the vtable pointer stored at the start of the object, then the function pointer at
        /// slot times pointer size; for slot 5 in a 64-bit process that is offset 40. Nothing here
        /// checks the slot, so the caller must pass the right one for p's interface.
        /// </summary>
        static T Fn<T>(IntPtr p, int slot) where T : class
        {
            var table = Marshal.ReadIntPtr(p);
            return Marshal.GetDelegateForFunctionPointer(
                Marshal.ReadIntPtr(table, IntPtr.Size * slot), typeof(T)) as T;
        }

        /// <summary>
        /// Throws for failure HRESULTs (negative values) and returns for every success code,
        /// including non-zero ones.
        /// </summary>
        static void Check(int hr) { Marshal.ThrowExceptionForHR(hr); }

        /// <summary>
        /// Hosts an Explorer browser on a hidden form and adds each path to its view's results. It
        /// then asks the folder for a context menu over those children and fills a popup with it.
        /// Child ID lists are freed in the finally block. All other objects stay in fields for Run
        /// and are freed by Dispose, which on failure happens through the caller's catch.
        /// </summary>
        internal object Files(string[] paths)
        {
            var children = new List<IntPtr>();
            try {
                browserOwner = new Form();
                browser = (ExplorerBrowser)Activator.CreateInstance(
                    Type.GetTypeFromCLSID(new Guid("71F96385-DDD6-48D3-A0C1-AE06E8B055FB")));
                // No client area is shown; full-folder object enumeration is expensive.
                var rect = new ShellRect { right = 1, bottom = 1 };
                var settings = new FolderSettings { viewMode = 1 };
                browser.Initialize(browserOwner.Handle, ref rect, ref settings);
                browserInitialized = true;
                // The browser is filled from a null object rather than by browsing a folder, so
                // the view holds only the items added below.
                browser.FillFromObject(IntPtr.Zero, 0x200);
                var viewIid = new Guid("CDE725B0-CCC9-4519-917E-325D72FAB4CE");
                browser.GetCurrentView(ref viewIid, out view);
                var folderIid = new Guid("96E5AE6D-6AE1-4B1C-900C-C6480EAA8828");
                // The same view slot is asked twice with different interface IDs: once for the
                // results collection that items are added to, and once for the folder that creates
                // the menu.
                Check(Fn<GetFolder>(view, 5).Invoke(view, ref folderIid, out results));
                var objectFolderIid = new Guid("000214E6-0000-0000-C000-000000000046");
                Check(Fn<GetFolder>(view, 5).Invoke(view, ref objectFolderIid, out folder));
                foreach (var file in paths) {
                    uint attributes;
                    IntPtr absolute, child;
                    // Each path becomes an absolute ID list. A path that fails to parse throws and
                    // aborts the whole menu.
                    Check(SHParseDisplayName(file, IntPtr.Zero, out absolute, 0, out attributes));
                    try {
                        // Adding the absolute list yields a child list for the folder. The
                        // absolute copy is freed immediately in every case, while the children are
                        // kept until the menu exists.
                        Check(Fn<AddIDList>(results, 4).Invoke(results, absolute, out child));
                        children.Add(child);
                    } finally {
                        Marshal.FreeCoTaskMem(absolute);
                    }
                }
                var iid = new Guid("000214E4-0000-0000-C000-000000000046");
                // All children are passed together, so the result is one combined menu for the
                // whole selection, owned by the hidden form's window.
                Check(Fn<GetUIObject>(folder, 10).Invoke(folder, browserOwner.Handle,
                    (uint)children.Count, children.ToArray(), ref iid, IntPtr.Zero, out context));
                popup = CreatePopupMenu();
                // Command IDs are placed from 1 up to 0x7fff. Read subtracts that first ID of 1,
                // so rows carry zero-based offsets that Run passes back as the verb.
                Check(Fn<Query>(context, 3).Invoke(context, popup, 0, 1, 0x7fff, 0x1000));
                var menu3Iid = new Guid("bcfce0a0-ec17-11d0-8d10-00a0c90f2719");
                // The HRESULT is ignored. On failure menu3 stays zero, and Read then skips the
                // submenu message.
                Marshal.QueryInterface(context, ref menu3Iid, out menu3);
                return new { items = Read(popup), shell = true, token };
            } finally {
                foreach (var child in children) Marshal.FreeCoTaskMem(child);
            }
        }

        /// <summary>
        /// Removes access-key ampersands but keeps a doubled one as a literal ampersand. Example:
        /// "Save &amp;&amp; &amp;Close" becomes "Save &lt;placeholder&gt; &amp;Close", then "Save
        /// &lt;placeholder&gt; Close", then "Save &amp; Close".
        /// </summary>
        static string MenuText(string text)
        {
            return text.Replace("&&", "\u0001").Replace("&", "").Replace("\u0001", "&");
        }

        List<object> Read(IntPtr menu)
        {
            var rows = new List<object>();
            // The count is fetched on every pass. A failed count of -1 is compared after both
            // sides widen to long, so an invalid menu yields no rows.
            for (uint i = 0; i < GetMenuItemCount(menu); i++) {
                // First query the size, then copy text into a fixed-size native buffer.
                var info = default(MenuInfo);
                info.size = (uint)Marshal.SizeOf(info);
                info.mask = 0x1c7;
                if (!GetMenuItemInfo(menu, i, true, ref info)) throw new Win32Exception();
                // Room for length characters plus the terminator, at two bytes each: a 4-character
                // label needs 10 bytes.
                var text = Marshal.AllocHGlobal((int)(info.length + 1) * 2);
                try {
                    var query = new MenuInfo { size = info.size, mask = 0x40,
                        length = info.length + 1, text = text };
                    if (!GetMenuItemInfo(menu, i, true, ref query)) throw new Win32Exception();
                    var label = Marshal.PtrToStringUni(text, (int)query.length);
                    List<object> submenu = null;
                    if (info.submenu != IntPtr.Zero) {
                        // Before recursing, the submenu handle and its position are sent as a
                        // message through menu3; the reply is ignored.
                        if (menu3 != IntPtr.Zero) {
                            IntPtr ignored;
                            Fn<Message>(menu3, 7).Invoke(menu3, 0x117, info.submenu, new IntPtr(i), out ignored);
                        }
                        submenu = Read(info.submenu);
                    }
                    // Rows with a submenu get children and no command. Leaf rows get a command
                    // whose id is the native ID minus the first ID of 1 used in Files, so native 5
                    // becomes 4.
                    rows.Add(new { label = MenuText(label), translate = false,
                        separator = (info.type & 0x800) != 0, enabled = (info.state & 3) == 0,
                        check = (info.state & 8) != 0, ownerDrawn = (info.type & 0x100) != 0,
                        icon = Bitmap(info.bitmap), children = submenu,
                        command = submenu == null ? new { action = "menu-invoke",
                            id = info.id - 1, token = token } : null });
                } finally { Marshal.FreeHGlobal(text); }
            }
            return rows;
        }

        // Parse the run-as value from shell32's own localized string table.
        static string RunAsLabel()
        {
            // LoadString with a zero buffer size returns a pointer into the loaded module's
            // resource, together with its length, instead of copying. The string is therefore
            // copied before FreeLibrary unloads the module. A missing module or string throws
            // Win32Exception.
            var shell = Path.Combine(Environment.SystemDirectory, "shell32.dll");
            var module = LoadLibraryEx(shell, IntPtr.Zero, 0x22);
            if (module == IntPtr.Zero) throw new Win32Exception();
            try {
                IntPtr text;
                var length = LoadString(module, 37417, out text, 0);
                if (length == 0) throw new Win32Exception();
                return Marshal.PtrToStringUni(text, length);
            } finally {
                FreeLibrary(module);
            }
        }

        /// <summary>
        /// Loads the shortcut into a shell link object, reads its flags through slot 6 of a second
        /// interface obtained by QueryInterface, then takes the label from the shortcut's display
        /// name. When bit 0x2000 is set, the RunAsLabel text is appended, so "Name" becomes "Name
        /// (text)". Pointers are released in reverse order, and the link object is freed even when
        /// loading throws.
        /// </summary>
        internal static string ShortcutLabel(string path)
        {
            var shell = Activator.CreateInstance(Type.GetTypeFromCLSID(
                new Guid("00021401-0000-0000-C000-000000000046")));
            var loader = IntPtr.Zero;
            var flagsPointer = IntPtr.Zero;
            uint linkFlags;
            Guid iid;
            try {
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)shell).Load(path, 0);
                loader = Marshal.GetIUnknownForObject(shell);
                iid = new Guid("45e2b4ae-b1c3-11d0-b92f-00a0c90312e1");
                Check(Marshal.QueryInterface(loader, ref iid, out flagsPointer));
                Check(Fn<LinkFlags>(flagsPointer, 6).Invoke(flagsPointer, out linkFlags));
            } finally {
                if (flagsPointer != IntPtr.Zero) Marshal.Release(flagsPointer);
                if (loader != IntPtr.Zero) Marshal.Release(loader);
                Marshal.FinalReleaseComObject(shell);
            }
            var label = DisplayName(path);
            return (linkFlags & 0x2000) == 0 ? label : label + " (" + RunAsLabel() + ")";
        }

        /// <summary>
        /// Only handles whose GDI object type is 7 are converted. Zero or any other handle gives
        /// null, so the row has no icon. The image is re-encoded as a PNG data URI that the page
        /// can show directly.
        /// </summary>
        static string Bitmap(IntPtr handle)
        {
            if (GetObjectType(handle) != 7) return null;
            using (var image = Image.FromHbitmap(handle))
            using (var buffer = new MemoryStream()) {
                image.Save(buffer, System.Drawing.Imaging.ImageFormat.Png);
                return "data:image/png;base64," + Convert.ToBase64String(buffer.ToArray());
            }
        }

        /// <summary>
        /// Runs the session's single command. A browser session hands the ID to its callback, and a
        /// shell session invokes the native menu with the ID as a numeric verb.
        /// </summary>
        internal object Run(uint id, IntPtr dialogOwner)
        {
            if (browserCommand != null) {
                // Custom context menus use IDs, not native command identifiers.
                var run = browserCommand;
                // Cleared before the call so that Dispose, which always follows Run, does not also
                // report null for a menu that was used.
                browserCommand = null;
                run((int)id);
                return new { ok = true };
            }
            // The verb field carries the zero-based offset as an integer value, not as a string
            // pointer. dialogOwner becomes the owner of any window the command opens.
            var info = new InvokeInfo { size = Marshal.SizeOf(typeof(InvokeInfo)),
                owner = dialogOwner, verb = new IntPtr(id), show = 1 };
            Check(Fn<Invoke>(context, 4).Invoke(context, ref info));
            return new { ok = true };
        }

        // One absolute path yields the final localized name without reading the folder.
        internal static string DisplayName(string path)
        {
            // Creates a shell item from the path and asks slot 5 for its name with kind 0. It
            // copies the returned string and frees it with the COM allocator before releasing the
            // item.
            var iid = new Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe");
            IntPtr item;
            Check(SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out item));
            try {
                IntPtr name;
                Check(Fn<Name>(item, 5).Invoke(item, 0, out name));
                try { return Marshal.PtrToStringUni(name); }
                finally { Marshal.FreeCoTaskMem(name); }
            } finally { Marshal.Release(item); }
        }

        /// <summary>
        /// Group folders are read in descending name order (Group3, Group2, Group1) and links
        /// within each in ascending order. A separator goes before every group once any row exists,
        /// so an empty later group still adds one. A missing root folder throws from
        /// GetDirectories.
        /// </summary>
        internal static object WinX()
        {
            var rows = new List<object>();
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "Windows", "WinX");
            var groups = Directory.GetDirectories(root).OrderByDescending(p => p);
            foreach (var group in groups) {
                if (rows.Count > 0) rows.Add(new { separator = true });
                foreach (var link in Directory.GetFiles(group, "*.lnk").OrderBy(p => p)) {
                    rows.Add(new { label = ShortcutLabel(link), translate = false,
                        command = new { action = "open", path = link } });
                }
            }
            return new { items = rows };
        }

        /// <summary>
        /// A fixed list of 13 pages whose labels are used as written. Unlike the other rows, these
        /// carry no translate flag. Each row opens its ms-settings URI.
        /// </summary>
        internal static object Settings()
        {
            var pages = new[,] {
                { "System", "ms-settings:display" }, { "Sound", "ms-settings:sound" },
                { "Strom und Akku", "ms-settings:powersleep" }, { "Bluetooth und Geräte", "ms-settings:bluetooth" },
                { "Netzwerk und Internet", "ms-settings:network-status" }, { "WLAN", "ms-settings:network-wifi" },
                { "Personalisierung", "ms-settings:personalization" }, { "Apps", "ms-settings:appsfeatures" },
                { "Konten", "ms-settings:yourinfo" }, { "Zeit und Sprache", "ms-settings:dateandtime" },
                { "Barrierefreiheit", "ms-settings:easeofaccess" }, { "Datenschutz und Sicherheit", "ms-settings:privacy" },
                { "Windows Update", "ms-settings:windowsupdate" } };
            var rows = new List<object>();
            for (var i = 0; i < pages.GetLength(0); i++)
                rows.Add(new { label = pages[i, 0],
                    command = new { action = "open", path = pages[i, 1] } });
            return new { items = rows };
        }

        /// <summary>
        /// Keeps run until Run or Dispose calls it exactly once. The token lets the page route the
        /// choice back through WindowsMenus.Run.
        /// </summary>
        internal object Browser(IList<CoreWebView2ContextMenuItem> items, Action<int?> run)
        {
            browserCommand = run;
            return new { items = BrowserRows(items), shell = true, token };
        }

        /// <summary>
        /// Converts WebView2 items recursively. Leaf commands carry the item's own CommandId
        /// unchanged, unlike native rows, which are shifted by one.
        /// </summary>
        List<object> BrowserRows(IList<CoreWebView2ContextMenuItem> items)
        {
            var rows = new List<object>();
            foreach (var item in items) {
                string icon = null;
                // Icons arrive as streams and are re-encoded to PNG data URIs, the same form that
                // Bitmap produces.
                if (item.Icon != null) using (var image = Image.FromStream(item.Icon))
                using (var buffer = new MemoryStream()) {
                    image.Save(buffer, System.Drawing.Imaging.ImageFormat.Png);
                    icon = "data:image/png;base64," + Convert.ToBase64String(buffer.ToArray());
                }
                var submenu = item.Kind == CoreWebView2ContextMenuItemKind.Submenu;
                // Rows hold IDs only. The live WebView object never crosses this boundary.
                rows.Add(new { label = MenuText(item.Label), translate = false,
                    separator = item.Kind == CoreWebView2ContextMenuItemKind.Separator,
                    enabled = item.IsEnabled, check = item.IsChecked, icon = icon,
                    children = submenu ? BrowserRows(item.Children) : null,
                    command = submenu ? null : new { action = "menu-invoke", id = item.CommandId, token = token } });
            }
            return rows;
        }

        /// <summary>
        /// Reports null first, so a browser menu's owner learns it closed without a choice. Native
        /// objects are then released, menu3 before the context it came from. Each field is zeroed,
        /// so a second Dispose does nothing more.
        /// </summary>
        public void Dispose()
        {
            if (browserCommand != null) {
                var run = browserCommand; browserCommand = null; run(null);
            }
            if (menu3 != IntPtr.Zero) { Marshal.Release(menu3); menu3 = IntPtr.Zero; }
            if (context != IntPtr.Zero) { Marshal.Release(context); context = IntPtr.Zero; }
            if (popup != IntPtr.Zero) { DestroyMenu(popup); popup = IntPtr.Zero; }
            if (folder != IntPtr.Zero) { Marshal.Release(folder); folder = IntPtr.Zero; }
            if (results != IntPtr.Zero) { Marshal.Release(results); results = IntPtr.Zero; }
            if (view != IntPtr.Zero) { Marshal.Release(view); view = IntPtr.Zero; }
            if (browser != null) {
                // Destroy is called only after a successful Initialize; the runtime wrapper is
                // released either way.
                if (browserInitialized) browser.Destroy();
                Marshal.FinalReleaseComObject(browser);
                browser = null;
            }
            if (browserOwner != null) {
                browserOwner.Dispose();
                browserOwner = null;
            }
        }
    }

    /// <summary>
    /// Each feature is on only while Update asks for it. Every native or system notification is
    /// moved onto the owner form's thread, where state is checked again before an event is posted.
    /// </summary>
    internal sealed class WindowsSignals : IDisposable
    {
        readonly MainForm owner;
        /// <summary>
        /// The delegates handed to native hooks are kept in fields so the garbage collector cannot
        /// collect them while a hook can still call them.
        /// </summary>
        readonly Callback callback;
        IntPtr hook, mouseHook;
        readonly MouseCallback mouseCallback;
        /// <summary>
        /// queued collapses window events into a single pending post. volume and power record what
        /// Update last enabled, for use by Needed.
        /// </summary>
        bool disposed, queued, volume, power;
        IDisposable audio, devices;

        [StructLayout(LayoutKind.Sequential)]
        struct Point { internal int x, y; }
        delegate void Callback(IntPtr h, uint ev, IntPtr window, int obj, int child, uint thread, uint time);
        delegate IntPtr MouseCallback(int code, IntPtr message, IntPtr data);

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SetWindowsHookEx(int id, MouseCallback callback, IntPtr module, uint thread);

        [DllImport("user32.dll")]
        static extern bool UnhookWindowsHookEx(IntPtr hook);

        [DllImport("user32.dll")]
        static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

        [DllImport("user32.dll")]
        static extern IntPtr WindowFromPoint(Point point);

        [DllImport("user32.dll")]
        static extern IntPtr GetAncestor(IntPtr window, uint flags);

        [DllImport("user32.dll")]
        static extern IntPtr GetWindow(IntPtr window, uint command);

        [DllImport("user32.dll")]
        static extern IntPtr SetWinEventHook(uint start, uint end, IntPtr module,
            Callback call, uint process, uint thread, uint flags);

        [DllImport("user32.dll")]
        static extern bool UnhookWinEvent(IntPtr hook);

        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);

        internal SystemNetwork Network { get; private set; }

        internal WindowsSignals(MainForm owner)
        {
            this.owner = owner;
            callback = Changed;
            mouseCallback = MouseDown;
        }

        /// <summary>
        /// Each flag starts its watcher only if it is not already running and stops it only if it
        /// is, so repeated calls with the same flags change nothing. A hook that cannot be
        /// installed throws Win32Exception after earlier features have already been switched.
        /// </summary>
        internal void Update(bool network, bool volume, bool battery, bool windows, bool interactive)
        {
            if (network && Network == null) Network = new SystemNetwork(PostConnections, true);
            if (!network && Network != null) { Network.Dispose(); Network = null; }
            this.volume = volume;
            // The volume watcher starts first, then the device watcher, which rebuilds the volume
            // watcher whenever devices change.
            if (volume && devices == null) {
                RefreshAudio();
                devices = SystemIntegration.WatchDevices(AudioDeviceChanged);
            }
            if (!volume) {
                if (devices != null) { devices.Dispose(); devices = null; }
                if (audio != null) { audio.Dispose(); audio = null; }
            }
            // Subscribes or unsubscribes only when the state changes, so PowerChanged is never
            // attached twice.
            if (battery != power) {
                power = battery;
                if (power) SystemEvents.PowerModeChanged += PowerChanged;
                else SystemEvents.PowerModeChanged -= PowerChanged;
            }
            if (windows && hook == IntPtr.Zero) {
                // Process and thread IDs of 0 take events from every process and thread, this
                // one's included, which Changed filters itself. A failed hook leaves hook at zero.
                hook = SetWinEventHook(3, 0x800c, IntPtr.Zero, callback, 0, 0, 0);
                if (hook == IntPtr.Zero) throw new Win32Exception();
            }
            if (!windows && hook != IntPtr.Zero) { UnhookWinEvent(hook); hook = IntPtr.Zero; }
            if (interactive && mouseHook == IntPtr.Zero) {
                mouseHook = SetWindowsHookEx(14, mouseCallback, IntPtr.Zero, 0);
                if (mouseHook == IntPtr.Zero) throw new Win32Exception();
            }
            if (!interactive && mouseHook != IntPtr.Zero) {
                UnhookWindowsHookEx(mouseHook);
                mouseHook = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Acts only for hook code 0 or above and one of four message values. It finds the
        /// top-level window under the point, then walks it and each following window that GetWindow
        /// returns. If any belongs to this process, nothing is posted; otherwise outside-pointer is
        /// posted from the form's thread after checking again that the hook is still installed.
        /// </summary>
        IntPtr MouseDown(int code, IntPtr message, IntPtr data)
        {
            var id = message.ToInt64();
            if (code >= 0 && !disposed && (id == 0x201 || id == 0x204 || id == 0x207 || id == 0x20b)) {
                // Only x and y are read, from the start of the data the hook passes.
                var point = (Point)Marshal.PtrToStructure(data, typeof(Point));
                var window = GetAncestor(WindowFromPoint(point), 2);
                var own = false;
                while (window != IntPtr.Zero) {
                    uint process;
                    GetWindowThreadProcessId(window, out process);
                    if ((int)process == Process.GetCurrentProcess().Id) { own = true; break; }
                    window = GetWindow(window, 4);
                }
                if (!own) owner.BeginInvoke((Action)(() => {
                    if (!disposed && mouseHook != IntPtr.Zero)
                        owner.Post(new { @event = "outside-pointer" });
                }));
            }
            // Always forwarded, so other hooks and the target window still receive the press.
            return CallNextHookEx(mouseHook, code, message, data);
        }

        /// <summary>
        /// Ignores events that have no window or a non-zero object. Because &amp;&amp; binds
        /// tighter than ||, events from this process pass only when ev is 3, and every event is
        /// dropped while a post is already queued, so a burst of ten changes yields one
        /// windows-changed.
        /// </summary>
        void Changed(IntPtr h, uint ev, IntPtr window, int obj, int child, uint thread, uint time)
        {
            if (disposed || hook == IntPtr.Zero || window == IntPtr.Zero || obj != 0) return;
            uint process;
            GetWindowThreadProcessId(window, out process);
            if ((int)process == Process.GetCurrentProcess().Id && ev != 3 || queued) return;
            queued = true;
            owner.BeginInvoke((Action)(() => {
                // Reset on the form's thread before posting, so a change that arrives after this
                // point queues a new post.
                queued = false;
                if (!disposed && hook != IntPtr.Zero) owner.Post(new { @event = "windows-changed" });
            }));
        }

        /// <summary>
        /// Replaces the volume watcher, disposing the old one first so that only one is active.
        /// </summary>
        void RefreshAudio()
        {
            if (audio != null) audio.Dispose();
            audio = SystemIntegration.WatchVolume(PostSystem);
        }

        /// <summary>
        /// Called off the form's thread, so it only schedules work. BeginInvoke can still throw
        /// InvalidOperationException if the handle goes away after the check, and that case is
        /// dropped. The queued work checks volume again, since Update may have turned it off in the
        /// meantime.
        /// </summary>
        void AudioDeviceChanged()
        {
            if (disposed || owner.IsDisposed || !owner.IsHandleCreated) return;
            try {
                owner.BeginInvoke((Action)(() => {
                    if (!disposed && volume) {
                        RefreshAudio();
                        PostSystem();
                    }
                }));
            } catch (InvalidOperationException) { }
        }

        void PostConnections() { if (Network != null) Post("connections-changed"); }
        void PowerChanged(object sender, PowerModeChangedEventArgs args) { PostSystem(); }
        void PostSystem() { Post("system-changed"); }

        /// <summary>
        /// connections-changed needs the network watcher. Every other kind, such as system-changed,
        /// is wanted while volume or battery watching is on.
        /// </summary>
        bool Needed(string kind)
        {
            return kind == "connections-changed" ? Network != null : volume || power;
        }

        /// <summary>
        /// Checked once before queuing and again on the form's thread, since a feature can be
        /// switched off in between.
        /// </summary>
        void Post(string kind)
        {
            if (!Needed(kind) || disposed || owner.IsDisposed || !owner.IsHandleCreated) return;
            try {
                owner.BeginInvoke((Action)(() => {
                    if (!disposed && Needed(kind)) owner.Post(new { @event = kind });
                }));
            } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Update with every flag off removes all hooks and watchers. disposed is set afterwards,
        /// and a second call returns at once.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            Update(false, false, false, false, false);
            disposed = true;
        }
    }
}
