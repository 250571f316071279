/*
 * Runs the desktop window: it starts the owned background service, hosts its locally served page
 * in a WebView2 control and answers the page's requests. StartDesktop wires everything in order:
 * the WindowsBridge pipe, the service, the browser environment and its event handlers, then the
 * NativeDesktop layer, and finally navigation to the service origin. Page calls arrive in
 * MessageReceived as messages with an id and a method; replies and unsolicited events go back
 * through Post, which only delivers to the local origin. Wheel input, file drops and drag presence
 * from the native layer are converted into page coordinates and forwarded. Closing is two-phase,
 * so Shutdown can await the service before the form really closes. WriteStatus records every phase
 * to a status file and an appended log.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Eltero.Desktop {
  /// <summary>
  /// Owns the service, bridge, native desktop and browser controls, and disposes the first three.
  /// Everything that touches controls runs on the UI thread; calls from other threads are
  /// marshalled with BeginInvoke.
  /// </summary>
  internal sealed class MainForm : Form {
    private readonly Options options;
    private readonly OwnedService service;
    private readonly WebView2 web;
    private readonly Label loading;
    private NativeDesktop desktop;
    private WindowsBridge windows;
    private CoreWebView2Environment environment;
    private Form gallery;
    /// <summary>
    /// closing marks that Shutdown has begun, and allowClose lets the next FormClosing go through.
    /// fatal makes ReportFatal run once. ready turns true after the first successful navigation and
    /// gates service-exit handling, drop forwarding and web focus.
    /// </summary>
    private bool closing;
    private bool allowClose;
    private bool fatal;
    private bool ready;
    /// <summary>
    /// Set only while DoDragDrop runs on the UI thread; DragOut uses it to reject a second drag.
    /// </summary>
    private bool dragging;
    private bool searchEnabled;
    private string lastMessage, lastError;
    /// <summary>
    /// pageSurface holds the surface id the page reported through "describe"; it is closed on the
    /// service when the document is replaced or on a fatal error. statusLock serializes the two
    /// status file writes.
    /// </summary>
    private string pageSurface; private readonly object statusLock = new object();
    /// <summary>
    /// Tail of the chain of pending wheel dispatches; it starts as a completed task so the first
    /// dispatch runs at once.
    /// </summary>
    private Task wheelDispatch = Task.FromResult(0);

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr hwnd);
    [DllImport("user32.dll", SetLastError=true)] private static extern bool SystemParametersInfo(uint action, uint parameter, out uint value, uint flags);

    internal MainForm(Options opts) {
      options = opts;
      service = new OwnedService(opts);
      Text = "RobuDesk"; StartPosition = FormStartPosition.CenterScreen;
      BackColor = Color.FromArgb(11, 16, 24); ForeColor = Color.FromArgb(230, 237, 244);
      ClientSize = new Size(1280, 800); ShowInTaskbar = opts.Windowed;
      KeyPreview = true;
      // In desktop mode the window has no border and covers the primary screen's full bounds, not
      // just its work area.
      if (!opts.Windowed) {
        FormBorderStyle = FormBorderStyle.None;
        Bounds = Screen.PrimaryScreen.Bounds;
      }
      string iconPath = Path.Combine(options.Root, "eltero.ico");
      if (File.Exists(iconPath)) Icon = new Icon(iconPath);
      loading = new Label{Dock=DockStyle.Fill, Text="RobuDesk startet …", Font=new Font("Segoe UI",20F), TextAlign=ContentAlignment.MiddleCenter, BackColor=BackColor, ForeColor=ForeColor};
      web = new WebView2{Dock=DockStyle.Fill, Visible=false, DefaultBackgroundColor=BackColor, TabStop=false};
      Controls.Add(web); Controls.Add(loading);
      // Startup waits for Shown, so the window handle exists before it is passed to the service
      // and the bridge.
      Shown += async delegate { await StartDesktop(); };
      FormClosing += OnClosingRequest;
      // Exited may fire off the UI thread, so the handler is marshalled. It closes only an already
      // ready window that is not shutting down; allowClose skips the two-phase close.
      service.Exited += delegate {
        if (!IsDisposed && IsHandleCreated) BeginInvoke((Action)delegate {
          if (ready && !closing) { WriteStatus("service-exited"); allowClose=true; Close(); }
        });
      };
    }

    /// <summary>
    /// Any exception along the way goes to ReportFatal, which releases the desktop and closes the
    /// window.
    /// </summary>
    private async Task StartDesktop() {
      try {
        // The bridge is created first because the service is started with its pipe name.
        windows = new WindowsBridge(this, options);
        await service.Start(Handle, windows.PipeName);
        WriteStatus("service-ready");
        var envOpts = new CoreWebView2EnvironmentOptions();
        // These switches keep timers and rendering running while the window is in the background
        // or covered.
        envOpts.AdditionalBrowserArguments = "--disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows";
        if (options.DebugPort > 0) envOpts.AdditionalBrowserArguments += " --remote-debugging-address=127.0.0.1 --remote-debugging-port=" + options.DebugPort;
        // The profile lives under the data folder. The environment is kept in a field so gallery
        // windows share it.
        environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(options.Data, "webview-profile"), envOpts);
        await web.EnsureCoreWebView2Async(environment);
        CoreWebView2 core = web.CoreWebView2;
        core.Settings.IsWebMessageEnabled = true; core.Settings.AreHostObjectsAllowed = false;
        core.Settings.AreDefaultContextMenusEnabled = true; core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        // Every browser context menu is suppressed. Only editable targets go to the bridge, with
        // the click point divided by the zoom factor to give page coordinates.
        core.ContextMenuRequested += delegate(object sender, CoreWebView2ContextMenuRequestedEventArgs e) {
          e.Handled = true;
          if (e.ContextMenuTarget != null && e.ContextMenuTarget.IsEditable)
            windows.PrepareEdit(e, new { x=e.Location.X / web.ZoomFactor, y=e.Location.Y / web.ZoomFactor });
        };
        core.Settings.IsZoomControlEnabled = false; core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDevToolsEnabled = options.DebugPort > 0;
        // Only the local service origin may load in this view. Any other navigation is cancelled,
        // and if the user started it, the URL is handed to the bridge's "open" action.
        core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
          if (IsLocal(e.Uri)) return;
          e.Cancel = true;
          if (e.IsUserInitiated) windows.Execute(new Dictionary<string, object>{{"action","open"}, {"path",e.Uri}});
        };
        // Each new document ends the surface registered by the previous one. The field is cleared
        // before the await, so a later "describe" from the new page is not overwritten.
        core.ContentLoading += async delegate(object sender, CoreWebView2ContentLoadingEventArgs e) {
          windows.CloseMenus();
          string previous = pageSurface; pageSurface = null;
          try { await service.CloseSurface(previous, "document-replaced"); }
          catch (Exception error) { lastError = error.Message; WriteStatus("surface-end-error"); }
        };
        // Popups never open inside the host; user-initiated ones go to the same "open" action.
        core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
          e.Handled = true;
          if (e.IsUserInitiated) windows.Execute(new Dictionary<string, object>{{"action","open"}, {"path",e.Uri}});
        };
        // Only microphone access from the local origin is granted and saved in the profile; every
        // other request is denied.
        core.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e) {
          bool local = IsLocal(e.Uri);
          e.State = local && e.PermissionKind == CoreWebView2PermissionKind.Microphone
            ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
          if (local && e.PermissionKind == CoreWebView2PermissionKind.Microphone) e.SavesInProfile = true;
        };
        core.WebMessageReceived += MessageReceived;
        // Every failure is logged, but only an exited browser or renderer process is treated as
        // fatal.
        core.ProcessFailed += delegate(object sender, CoreWebView2ProcessFailedEventArgs e) {
          string kind = e.ProcessFailedKind.ToString(); WriteStatus("web-process:" + kind);
          if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited ||
              e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
            BeginInvoke((Action)delegate { ReportFatal(new InvalidOperationException("Die Web-Oberfläche wurde beendet (" + kind + "). Bitte RobuDesk erneut starten.")); });
        };
        web.KeyDown += Accelerator;
        // A cancelled navigation, such as the external ones refused above, is not an error. The
        // first successful load swaps the loading label for the browser and sets ready.
        core.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) {
          if (!e.IsSuccess) {
            if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
              ReportFatal(new InvalidOperationException("Die lokale Oberfläche konnte nicht geladen werden: " + e.WebErrorStatus));
            return;
          }
          loading.Visible = false; web.Visible = true; web.BringToFront(); ready = true; WriteStatus("ready");
          if (GetForegroundWindow() == Handle) web.Focus();
        };
        // The native layer starts only after the browser handlers exist, because its events post
        // into the page.
        desktop = new NativeDesktop(this, options.Windowed);
        desktop.FilesDropped += CoverDrop;
        desktop.WheelRequested += ForwardWheel;
        desktop.DragPresenceChanged += delegate(Point point, bool active) {
          Post(new { @event="native-drag", point = PagePoint(point), active = active });
        };
        desktop.CommandRequested += delegate(string command) {
          // A native search command is delivered to the page as the same Ctrl+K key event that
          // Accelerator sends.
          if (command == "search") Post(new { @event="key", key="k", ctrlKey=true, altKey=false });
        };
        desktop.Start();
        // Navigation comes last, so every handler is in place before the first document loads.
        core.Navigate(service.Origin + "/");
      } catch (Exception error) { ReportFatal(error); }
    }

    /// <summary>
    /// Converts a native wheel notification at a screen point into a DevTools mouseWheel event in
    /// page coordinates.
    /// </summary>
    private void ForwardWheel(Point screen, int delta, bool horizontal, int keys) {
      if (closing || web.CoreWebView2 == null) return;
      try {
        Point client = web.PointToClient(screen);
        // Device pixels per page pixel. At 144 DPI and zoom 1.0 this is 1.5.
        double scale = GetDpiForWindow(web.Handle) / 96.0 * web.ZoomFactor;
        uint chars = 3;
        // Horizontal scrolling takes its per-notch count from SystemParametersInfo and throws if
        // the query fails. Vertical scrolling uses the configured scroll lines.
        if (horizontal && !SystemParametersInfo(108, 0, out chars, 0)) throw new Win32Exception();
        int mode = horizontal ? (int)chars : SystemInformation.MouseWheelScrollLines;
        double pageSize = (horizontal ? web.ClientSize.Width : web.ClientSize.Height) / scale;
        double unitSize = horizontal ? TextRenderer.MeasureText("M", SystemInformation.MenuFont).Width : SystemInformation.MenuFont.Height;
        // A negative setting scrolls one viewport per notch. Example: delta 120, 3 lines, menu
        // font height 16, scale 1.5 gives 120/120 × 3 × 16 / 1.5 = 32 page pixels, sent as deltaY
        // −32 because the native delta and DevTools use opposite signs.
        double logicalDelta = delta / 120.0 * (mode < 0 ? pageSize : mode * unitSize / scale);
        // Alt comes from the current keyboard state. The other modifier and button flags are
        // remapped bit by bit from keys into the DevTools masks.
        string payload = Program.Json.Serialize(new {
          type = "mouseWheel", x = client.X / scale, y = client.Y / scale,
          deltaX = horizontal ? logicalDelta : 0, deltaY = horizontal ? 0 : -logicalDelta,
          modifiers = ((ModifierKeys & Keys.Alt) != 0 ? 1 : 0) | ((keys & 8) != 0 ? 2 : 0) | ((keys & 4) != 0 ? 8 : 0),
          buttons = (keys & 3) | ((keys & 16) != 0 ? 4 : 0) | ((keys & 32) != 0 ? 8 : 0) | ((keys & 64) != 0 ? 16 : 0)
        });
        // Each dispatch awaits the one before it, so wheel events reach the page in arrival order
        // even though the DevTools call is asynchronous.
        wheelDispatch = DispatchWheel(wheelDispatch, payload);
      } catch (Exception error) { lastError = error.Message; WriteStatus("input-error"); }
    }

    /// <summary>
    /// Awaits the predecessor, whose own errors are already caught, then skips sending once
    /// shutdown has begun.
    /// </summary>
    private async Task DispatchWheel(Task previous, string payload) {
      await previous; if (closing) return;
      try { await web.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", payload); }
      catch (Exception error) { lastError = error.Message; WriteStatus("input-error"); }
    }

    private bool IsLocal(string url) {
      if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return false;
      return uri.Scheme == Uri.UriSchemeHttp && uri.Host == "127.0.0.1" &&
             uri.Port == options.Port && String.IsNullOrEmpty(uri.UserInfo);
    }

    /// <summary>
    /// The flag is stored even before the desktop layer exists, and Accelerator reads it.
    /// </summary>
    internal void SetSearchEnabled(bool enabled) {
      searchEnabled = enabled;
      if (desktop != null) desktop.SetSearchEnabled(enabled);
    }

    /// <summary>
    /// Handles two shortcuts inside the browser: Ctrl+K (only while search is enabled) and
    /// Ctrl+Alt+0 (main row or numpad). Any extra modifier makes the equality test fail.
    /// </summary>
    private void Accelerator(object sender, KeyEventArgs e) {
      Keys modifiers = ModifierKeys;
      bool search = searchEnabled && e.KeyCode == Keys.K && modifiers == Keys.Control;
      bool model = (e.KeyCode == Keys.D0 || e.KeyCode == Keys.NumPad0) &&
                   modifiers == (Keys.Control | Keys.Alt);
      if (!search && !model) return;
      e.Handled = true; e.SuppressKeyPress = true;
      string key = e.KeyCode == Keys.K ? "k" : "0";
      // The modifiers were captured before the deferral, so the posted event reflects the keys as
      // pressed. The post happens after the key handler returns.
      BeginInvoke((Action)delegate {
        Post(new { @event="key", key=key, ctrlKey=true, altKey=(modifiers & Keys.Alt) != 0 });
      });
    }

    /// <summary>
    /// Request/response bridge: each message carries an id and a method, and the reply echoes the
    /// id with either result or error. Because it is async void, every failure has to be caught
    /// here.
    /// </summary>
    private async void MessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
      // Messages are ignored unless both the sender and the current document are on the local
      // origin.
      if (!IsLocal(e.Source) || web.CoreWebView2 == null || !IsLocal(web.CoreWebView2.Source)) return;
      Dictionary<string,object> message = null; object id = null;
      try {
        message = Program.Json.Deserialize<Dictionary<string,object>>(e.WebMessageAsJson);
        // Malformed messages without an id or method are dropped without a reply.
        if (message == null || !message.ContainsKey("id") || !message.ContainsKey("method")) return;
        id = message["id"]; string method = Convert.ToString(message["method"]);
        // Missing or non-object params become an empty dictionary, so handlers read keys without
        // null checks.
        Dictionary<string,object> p = (message.ContainsKey("params") ? message["params"] as Dictionary<string,object> : null)
            ?? new Dictionary<string,object>();
        lastMessage = method; WriteStatus("message");
        object result;
        if (method == "describe") {
          // "describe" records the page's surface id when one is given; without one the previous
          // value stays.
          if (p.TryGetValue("surface", out object surface)) pageSurface = Convert.ToString(surface);
          result = new { ok=true };
        } else if (method == "composition") result = windows.Composition((IEnumerable)p["objects"]);
        else if (method == "dropFiles") {
          var paths = new List<string>();
          // Dropped files come from the message's attached objects. An item without a real local
          // path aborts the whole request, and paths are normalized to full paths.
          foreach (object additionalObject in e.AdditionalObjects) {
            CoreWebView2File file = additionalObject as CoreWebView2File;
            if (file == null || String.IsNullOrEmpty(file.Path)) throw new InvalidOperationException("Die Quelle liefert keinen echten lokalen Dateipfad.");
            paths.Add(Path.GetFullPath(file.Path));
          }
          if (paths.Count == 0) throw new InvalidOperationException("Keine erreichbaren Dateien in der Ablage.");
          result = new { paths = paths };
        } else if (method == "dragOut") result = await DragOut(p);
        else if (method == "gallery") result = await OpenGallery(Convert.ToString(p["url"]), Convert.ToString(p["title"]));
        else if (method == "setWorkArea") {
          // The screen is captured before the native layer applies the requested edges. The reply
          // returns both the requested and the applied reservations.
          Screen current = Screen.FromControl(this); int[] edges = ReadWorkAreaEdges(p);
          if (desktop == null) throw new InvalidOperationException("Die Desktop-Ebene ist noch nicht bereit.");
          int[] applied = desktop.SetWorkArea(edges[0], edges[1], edges[2], edges[3]);
          // The reported insets are the gaps between the screen bounds and its working area, never
          // negative. Example: bounds bottom 1080 and working-area bottom 1040 give bottom 40.
          Rectangle area = current.WorkingArea;
          result = new { bottom = Math.Max(0, current.Bounds.Bottom - area.Bottom),
                         top = Math.Max(0, area.Top - current.Bounds.Top),
                         left = Math.Max(0, area.Left - current.Bounds.Left),
                         right = Math.Max(0, current.Bounds.Right - area.Right),
                         requestedEdges = new { top = edges[0], right = edges[1], bottom = edges[2], left = edges[3] },
                         reservedEdges = new { top = applied[0], right = applied[1], bottom = applied[2], left = applied[3] } };
        } else if (method == "setOverlays") {
          Screen current = Screen.FromControl(this);
          // Rectangles are parsed in window-relative pixels and clipped to the screen size.
          var rectangles = ReadOverlayRects(p, current.Bounds.Width, current.Bounds.Height);
          if (desktop == null) throw new InvalidOperationException("Die Desktop-Ebene ist noch nicht bereit.");
          // Each rectangle is shifted by the form's Left and Top into screen coordinates. The
          // reply is the count the native layer reports.
          result = new { count = desktop.SetOverlayRects(rectangles.Select(r => new Tuple<Rectangle,bool>(new Rectangle(
            Left + r.Item1.X, Top + r.Item1.Y, r.Item1.Width, r.Item1.Height), r.Item2))) };
        } else throw new InvalidOperationException("Unbekannte Host-Funktion: " + method);
        // Sends the success reply and logs the bridge as ready again.
        Post(new { id=id, result=result, error=(string)null });
        WriteStatus("ready");
      } catch (Exception error) {
        lastError = error.Message; WriteStatus("bridge-error");
        // An error reply is possible only once the id has been read; earlier failures are just
        // logged.
        if (id != null) Post(new { id=id, result=(object)null, error=error.Message });
      }
    }

    /// <summary>
    /// Cursor position converted to page coordinates.
    /// </summary>
    internal object PointerPosition() {
      return PagePoint(Cursor.Position);
    }

    /// <summary>
    /// Inverse of PagePoint: page units are multiplied by the DPI scale and zoom, rounded, and
    /// offset by the browser's screen origin. Example: x 100 at scale 1.5 lands 150 pixels right of
    /// the client origin.
    /// </summary>
    internal Rectangle ScreenRect(double x, double y, double width, double height) {
      Point client = web.PointToScreen(Point.Empty);
      double scale = GetDpiForWindow(web.Handle) / 96.0 * web.ZoomFactor;
      return new Rectangle(client.X + (int)Math.Round(x * scale), client.Y + (int)Math.Round(y * scale),
        (int)Math.Round(width * scale), (int)Math.Round(height * scale));
    }

    /// <summary>
    /// Screen point to page coordinates: client pixels divided by DPI/96 times zoom.
    /// </summary>
    private object PagePoint(Point screen) {
      Point client = web.PointToClient(screen);
      double scale = GetDpiForWindow(web.Handle) / 96.0 * web.ZoomFactor;
      return new { x = client.X / scale, y=client.Y / scale };
    }

    /// <summary>
    /// Forwards files dropped on the native cover layer to the page with metadata. Nothing is sent
    /// before the page is ready.
    /// </summary>
    private async void CoverDrop(string[] paths, Point point, DragDropEffects effect) {
      try {
        if (!ready || paths == null || paths.Length == 0) return;
        // File system access runs on the thread pool. One missing entry fails the whole drop.
        List<object> files = await Task.Run(delegate {
          var data = new List<object>();
          foreach (string path in paths) {
            bool directory = Directory.Exists(path);
            FileInfo info = new FileInfo(path);
            if (!directory && !info.Exists) throw new FileNotFoundException("Die abgelegte Datei ist nicht erreichbar.");
            // Directories report size 0. Modification times are milliseconds since the Unix epoch
            // in UTC.
            DateTime changed = directory ? Directory.GetLastWriteTimeUtc(path) : info.LastWriteTimeUtc;
            // The trailing separator is trimmed, so a folder path ending in a backslash still
            // yields its own name.
            string name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
            data.Add(new { name=name, size=directory ? 0L : info.Length,
              modified=(long)((changed - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalMilliseconds), directory=directory });
          }
          return data;
        });
        // Copy and Link map to their own names; any other effect is reported as "move".
        Post(new { @event="native-drop", result=new { paths=paths }, files=files, point=PagePoint(point), effect=effect == DragDropEffects.Copy ? "copy" : effect == DragDropEffects.Link ? "link" : "move" });
        lastMessage = "cover-drop"; WriteStatus("ready");
      } catch (Exception error) {
        lastError = error.Message; WriteStatus("cover-drop-error");
        TopMessage(error.Message, "RobuDesk – Ablegen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
    }

    /// <summary>
    /// Resolves page item ids to paths through the service, then runs a Windows file drag and
    /// answers with the final effect.
    /// </summary>
    private async Task<object> DragOut(Dictionary<string,object> parameters) {
      if (dragging) throw new InvalidOperationException("Eine Datei wird bereits gezogen.");
      string[] ids = ReadStringArray(parameters, "ids");
      // The ids are sent as a JSON array, URL-escaped into the query string.
      Dictionary<string, object> payload = await service.Request("GET", 
        "/api/host/drag-paths?ids=" + Uri.EscapeDataString(Program.Json.Serialize(ids)), null);
      string[] paths = ReadStringArray(payload, "paths");
      // Every path must be rooted before anything is offered to drop targets.
      foreach (string path in paths) if (!Path.IsPathRooted(path)) throw new InvalidOperationException("Ein ausgewählter Pfad ist nicht erreichbar.");
      DataObject data = new DataObject();
      data.SetData(DataFormats.FileDrop, paths);
      // Publish only the copy effect.
      byte[] effect = BitConverter.GetBytes(1);
      data.SetData("Preferred DropEffect", new MemoryStream(effect));
      TaskCompletionSource<object> completion = new TaskCompletionSource<object>();
      // The drag runs in a later UI message, so this await returns to the caller first. DoDragDrop
      // blocks in its own loop until the drop ends, and the completion source carries the result
      // back.
      BeginInvoke((Action)delegate {
        // A second request that passed the check above while this one awaited the service ends here.
        if (dragging) { completion.SetException(new InvalidOperationException("Eine Datei wird bereits gezogen.")); return; }
        dragging = true;
        try {
          // Frees whatever window holds mouse capture, so the drag loop receives the mouse.
          ReleaseCapture();
          // None is reported as "none" with completed false.
          DragDropEffects result = DoDragDrop(data, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
          completion.SetResult(new { effect = result == DragDropEffects.Move ? "move" : result == DragDropEffects.Link ? "link" : result == DragDropEffects.Copy ? "copy" : "none", completed = result != DragDropEffects.None });
        } catch (Exception error) { completion.SetException(error); }
        finally { dragging = false; }
      });
      // The page's reply waits until the drag finishes or throws.
      return await completion.Task;
    }

    /// <summary>
    /// One gallery window at a time: if it exists, it is restored and brought forward, and the
    /// given url and title are not applied.
    /// </summary>
    private async Task<object> OpenGallery(string url, string title) {
      if (gallery != null && !gallery.IsDisposed) {
        if (gallery.WindowState == FormWindowState.Minimized) gallery.WindowState = FormWindowState.Normal;
        gallery.Show(); gallery.Activate();
        // The gallery's browser is the form's first control and shares the main environment.
        await ((WebView2)gallery.Controls[0]).EnsureCoreWebView2Async(environment);
        return new { ok=true };
      }
      Form form = new Form();
      form.Text = title; form.Icon = Icon; form.StartPosition = FormStartPosition.CenterScreen;
      form.ClientSize = new Size(1200, 860);
      WebView2 galleryWeb = new WebView2();
      galleryWeb.Dock = DockStyle.Fill; galleryWeb.DefaultBackgroundColor = Color.White;
      // The field is set before any await, so a call arriving during initialization finds the
      // window and reuses it.
      form.Controls.Add(galleryWeb); gallery = form;
      // If showing or initializing fails, the half-built form is disposed and the field cleared
      // only if it still points at it.
      try {
        form.Show(); await galleryWeb.EnsureCoreWebView2Async(environment);
        // Theme and widget packages are handed back to the page instead of being downloaded.
        galleryWeb.CoreWebView2.DownloadStarting += delegate(object sender, CoreWebView2DownloadStartingEventArgs e) {
          Uri address;
          if (!Uri.TryCreate(e.DownloadOperation.Uri, UriKind.Absolute, out address)) return;
          string extension = Path.GetExtension(address.AbsolutePath).ToLowerInvariant();
          // Only these two package extensions are intercepted; every other download proceeds
          // normally.
          if (extension != ".rtheme" && extension != ".rtwidget") return;
          e.Cancel = true; e.Handled = true;
          Post(new { @event = "gallery-package", url = address.AbsoluteUri });
        };
        galleryWeb.CoreWebView2.Navigate(url); return new { ok=true };
      } catch { form.Dispose(); if (gallery == form) gallery = null; throw; }
    }

    /// <summary>
    /// Silently drops the message when the browser is gone or showing a non-local document, so
    /// callers never need to check.
    /// </summary>
    internal void Post(object message) {
      if (IsDisposed || web.IsDisposed || web.CoreWebView2 == null || !IsLocal(web.CoreWebView2.Source)) return;
      web.CoreWebView2.PostWebMessageAsJson(Program.Json.Serialize(message));
    }

    /// <summary>
    /// Delegates to the bridge's string-array reader.
    /// </summary>
    internal static string[] ReadStringArray(Dictionary<string,object> values, string key) {
      return WindowsBridge.Strings(values, key);
    }

    /// <summary>
    /// Returns edges in top, right, bottom, left order; the setWorkArea handler indexes them this
    /// way.
    /// </summary>
    internal static int[] ReadWorkAreaEdges(Dictionary<string,object> parameters) {
      return new[] { "top", "right", "bottom", "left" }.Select(delegate(string key) {
        return ReadPixels(parameters, key);
      }).ToArray();
    }

    /// <summary>
    /// A missing key means 0. A fractional value such as 12.5 throws, and values beyond the int
    /// range overflow in the checked cast.
    /// </summary>
    private static int ReadPixels(Dictionary<string,object> parameters, string key) {
      if (!parameters.ContainsKey(key)) return 0;
      double value = ReadFinite(parameters, key);
      if (value != Math.Floor(value)) throw new InvalidOperationException("Pixelzahl muss ganzzahlig sein.");
      return checked((int)value);
    }

    /// <summary>
    /// Left and top are floored and right and bottom are ceiled, so a fractional rectangle is never
    /// shrunk. Example: x 10.4 with width 20.2 gives left 10 and right 31. Right and bottom are
    /// clipped to the given size; left and top are not clamped.
    /// </summary>
    internal static Tuple<Rectangle,bool>[] ReadOverlayRects(Dictionary<string,object> parameters, int width, int height) {
      IList rectangles = parameters.ContainsKey("rects") ? parameters["rects"] as IList : null;
      if (rectangles == null) throw new InvalidOperationException("Ungültige Auswahl von Bedienfeldern.");
      var result = new List<Tuple<Rectangle,bool>>();
      foreach (object value in rectangles) {
        Dictionary<string,object> r = value as Dictionary<string,object>;
        if (r == null) throw new InvalidOperationException("Ungültiges Bedienfeld.");
        double x = ReadFinite(r, "x"), y = ReadFinite(r, "y"), rawWidth = ReadFinite(r, "width"), rawHeight = ReadFinite(r, "height");
        int left = (int)Math.Floor(x), top = (int)Math.Floor(y);
        int right = Math.Min(width, (int)Math.Ceiling(x + rawWidth));
        int bottom = Math.Min(height, (int)Math.Ceiling(y + rawHeight));
        // foreground defaults to false when absent.
        result.Add(Tuple.Create(Rectangle.FromLTRB(left, top, right, bottom),
          r.ContainsKey("foreground") && Convert.ToBoolean(r["foreground"])));
      }
      return result.ToArray();
    }

    /// <summary>
    /// Accepts only numeric types, so strings, booleans and nulls are rejected. NaN and infinities
    /// also throw.
    /// </summary>
    private static double ReadFinite(Dictionary<string,object> values, string key) {
      object value = values.ContainsKey(key) ? values[key] : null;
      if (!(value is int) && !(value is long) && !(value is decimal) && !(value is double) && !(value is float))
        throw new InvalidOperationException("Ungültige Abmessung des Bedienfelds.");
      // The value is converted to double only after the type check passes.
      double number = Convert.ToDouble(value);
      if (Double.IsNaN(number) || Double.IsInfinity(number)) throw new InvalidOperationException("Ungültige Abmessung des Bedienfelds.");
      return number;
    }

    /// <summary>
    /// Builds an invisible, topmost 1×1 form at the centre of the window's screen. Message boxes
    /// owned by it appear above the full-screen desktop. The caller must dispose it.
    /// </summary>
    internal Form DialogOwner() {
      Form owner = new Form();
      owner.Size = new Size(1, 1);
      owner.Location = new Point(Screen.FromControl(this).Bounds.Left + Screen.FromControl(this).Bounds.Width / 2,
        Screen.FromControl(this).Bounds.Top + Screen.FromControl(this).Bounds.Height / 2);
      owner.StartPosition = FormStartPosition.Manual; owner.ShowInTaskbar = false;
      owner.FormBorderStyle = FormBorderStyle.FixedToolWindow; owner.TopMost = true;
      owner.Opacity = 0; owner.Show(); owner.Activate();
      return owner;
    }

    /// <summary>
    /// For Yes/No prompts the second button is the default; everything else defaults to the first.
    /// </summary>
    private DialogResult TopMessage(string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon) {
      using (Form owner = DialogOwner()) {
        return MessageBox.Show(owner, text, title, buttons, icon,
          buttons == MessageBoxButtons.YesNo ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1);
      }
    }

    /// <summary>
    /// Runs at most once and not during shutdown. It releases the native layer and the page surface
    /// before showing the error, so the normal Windows desktop is usable again.
    /// </summary>
    internal async void ReportFatal(Exception error) {
      if (fatal || closing || IsDisposed) return;
      fatal = true;
      lastError = error.ToString(); WriteStatus("fatal");
      if (desktop != null) desktop.BeforeClose();
      // A failure to close the surface is logged and does not stop the shutdown.
      try { await service.CloseSurface(pageSurface, "native-fatal"); }
      catch (Exception releaseError) { lastError = releaseError.Message; WriteStatus("surface-end-error"); }
      TopMessage(error.Message + "\n\nDie Windows-Oberfläche wird wieder freigegeben.",
        "RobuDesk", MessageBoxButtons.OK, MessageBoxIcon.Error);
      // allowClose is set first so the closing handler does not keep the form open after Shutdown.
      allowClose = true; await Shutdown();
      if (!IsDisposed) Close();
    }

    /// <summary>
    /// The first close request is cancelled, Shutdown is awaited, and Close is called again. That
    /// second pass sees closing and allowClose set and goes through.
    /// </summary>
    private async void OnClosingRequest(object sender, FormClosingEventArgs e) {
      WriteStatus("closing:" + e.CloseReason);
      // During Windows shutdown there is no time for the async path; only the native layer is
      // released and closing continues.
      if (e.CloseReason == CloseReason.WindowsShutDown) {
        if (desktop != null) desktop.BeforeClose(); allowClose = true; return;
      }
      // Requests arriving while Shutdown is still running are cancelled; once allowClose is set,
      // the close goes through without a second Shutdown.
      if (closing || allowClose) {
        if (!allowClose) e.Cancel = true;
        return;
      }
      e.Cancel = true; closing = true; await Shutdown(); allowClose = true; Close();
    }

    /// <summary>
    /// Releases the native layer and menus, disposes the browser, then stops the service. Browser
    /// dispose errors are ignored so the service always gets stopped.
    /// </summary>
    private async Task Shutdown() {
      if (desktop != null) desktop.BeforeClose();
      if (windows != null) windows.CloseMenus();
      try { web.Dispose(); } catch {}
      await service.Stop();
      WriteStatus("stopped");
    }

    /// <summary>
    /// Writes a JSON snapshot of the host state: it overwrites the status file and appends the same
    /// line to the log. Every exception is swallowed, so status writing never breaks its caller.
    /// </summary>
    private void WriteStatus(string phase) {
      try {
        int? processId = null;
        // Reading the id of an exited or unstarted process can throw; the id is then left null.
        if (service.Process != null) {
          try { processId = service.Process.Id; }
          catch {}
        }
        object webBounds = null;
        if (web.IsHandleCreated) {
          Point screen = web.PointToScreen(Point.Empty);
          webBounds = new { x=screen.X, y=screen.Y, width=web.ClientSize.Width, height=web.ClientSize.Height,
            dpi=GetDpiForWindow(web.Handle), zoom=web.ZoomFactor };
        }
        string line = Program.Json.Serialize(new { phase=phase, surface=pageSurface, host_pid=Process.GetCurrentProcess().Id,
          service_pid=processId, window=IsHandleCreated ? Handle.ToInt64() : 0L,
          port=options.Port, windowed=options.Windowed, ready=ready,
          last_message=lastMessage, error=lastError, debug_port=options.DebugPort, viewport=webBounds,
          native=desktop==null ? null : desktop.Diagnostics(),
          at=DateTime.UtcNow.ToString("o") });
        // Both files are written under the lock, so concurrent callers cannot interleave partial
        // lines.
        lock (statusLock) {
          File.WriteAllText(Path.Combine(options.Data, "native-host-status.json"), line, new UTF8Encoding(false));
          File.AppendAllText(Path.Combine(options.Data, "native-host.log"), line + Environment.NewLine, new UTF8Encoding(false));
        }
      } catch {}
    }

    /// <summary>
    /// The native layer is notified first. The browser takes focus only when this window really is
    /// in the foreground.
    /// </summary>
    protected override void OnActivated(EventArgs e) {
      base.OnActivated(e);
      if (desktop != null) desktop.OnActivated();
      if (ready && GetForegroundWindow() == Handle) web.Focus();
    }
    /// <summary>
    /// Device changes go to the bridge, then the native layer may consume the message before
    /// default processing.
    /// </summary>
    protected override void WndProc(ref Message m) {
      if (m.Msg == 0x0219 && windows != null) windows.DevicesChanged(); // WM_DEVICECHANGE
      if (desktop != null && desktop.HandleMessage(ref m)) return;
      base.WndProc(ref m);
    }
    /// <summary>
    /// Managed helpers are disposed only on explicit disposal; the base dispose always runs.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing) {
        if (windows != null) windows.Dispose();
        if (desktop != null) desktop.Dispose();
        service.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
