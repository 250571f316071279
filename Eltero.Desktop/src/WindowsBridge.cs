/*
 * Joins the host's Windows functions to the service and the page. A named pipe under PipeName
 * (the service is started with that name) takes one JSON request per line, {id, method, params},
 * runs it on the form's UI thread, awaits it when it is a task, and answers {id, result, error}
 * on the same line-based stream. The parts it hands requests to are created on first use:
 * WindowsSignals (and through it SystemNetwork), TrayIcons and the OutlookItems queue; the menu
 * sessions live in one WindowsMenus. The page's editable-field context menu also goes through
 * those sessions, and the browser's "open" comes here through Execute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Eltero.Desktop {
    internal sealed class WindowsBridge : IDisposable {
        private readonly MainForm owner;
        private readonly WindowsMenus menus = new WindowsMenus();
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();
        private WindowsSignals signals;
        private TrayIcons tray;
        private OutlookItems outlook;
        private bool disposed;

        /// <summary>
        /// Unique per start, so two hosts never share a pipe.
        /// </summary>
        internal readonly string PipeName = "eltero-desktop-" + Process.GetCurrentProcess().Id + "-" + Guid.NewGuid().ToString("N");

        internal WindowsBridge(MainForm owner, Options options) {
            this.owner = owner;
            Task.Run(Listen);
        }

        /// <summary>
        /// Keeps one server instance waiting; each connection is served on its own task, so a slow
        /// Outlook request does not hold up the next client.
        /// </summary>
        private async Task Listen() {
            while (!stopping.IsCancellationRequested) {
                var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try { await pipe.WaitForConnectionAsync(stopping.Token); }
                catch (Exception) { pipe.Dispose(); if (stopping.IsCancellationRequested) return; continue; }
                _ = Serve(pipe);
            }
        }

        private async Task Serve(NamedPipeServerStream pipe) {
            using (pipe)
            using (var reader = new StreamReader(pipe, new UTF8Encoding(false)))
            using (var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true }) {
                try {
                    string line;
                    while ((line = await reader.ReadLineAsync()) != null) {
                        string reply = await Answer(line);
                        if (reply != null) await writer.WriteLineAsync(reply);
                    }
                } catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// A line that is not a JSON object with an id and a method gets no answer, as on the page
        /// bridge; every other failure is answered with its message.
        /// </summary>
        private async Task<string> Answer(string line) {
            Dictionary<string, object> message;
            try { message = Program.Json.Deserialize<Dictionary<string, object>>(line); }
            catch (Exception) { return null; }
            if (message == null || !message.ContainsKey("id") || !message.ContainsKey("method")) return null;
            object id = message["id"];
            var parameters = (message.ContainsKey("params") ? message["params"] as Dictionary<string, object> : null)
                ?? new Dictionary<string, object>();
            var completion = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            try {
                // Shell COM objects and the form's own state need the form's STA thread; a task
                // result is awaited there too.
                owner.BeginInvoke((Action)(async () => {
                    try {
                        object result = Run(Convert.ToString(message["method"]), parameters);
                        var task = result as Task<object>;
                        completion.SetResult(task != null ? await task : result);
                    } catch (Exception error) { completion.TrySetException(error); }
                }));
                return Program.Json.Serialize(new { id = id, result = await completion.Task, error = (string)null });
            } catch (Exception error) {
                return Program.Json.Serialize(new { id = id, result = (object)null, error = error.Message });
            }
        }

        private object Run(string method, Dictionary<string, object> p) {
            switch (method) {
                case "open": return Execute(p);
                case "pointer": return owner.PointerPosition();
                case "setSearch": owner.SetSearchEnabled(Convert.ToBoolean(p["enabled"])); return new { ok = true };
                case "signals":
                    if (signals == null) signals = new WindowsSignals(owner);
                    signals.Update(Flag(p, "network"), Flag(p, "volume"), Flag(p, "battery"), Flag(p, "windows"), Flag(p, "interactive"));
                    return new { ok = true };
                case "network": return Network(network => Task.FromResult<object>(network.Snapshot()));
                case "bluetooth": return Network(network => Task.FromResult<object>(network.Bluetooth()));
                case "setBluetooth": return Network(network => network.SetBluetooth(p));
                case "wifi": return Network(network => network.Wifi(p));
                case "filesMenu": return menus.Files(Strings(p, "paths"));
                case "winxMenu": return menus.WinX();
                case "settingsMenu": return menus.Settings();
                case "menuInvoke": {
                    long token = Convert.ToInt64(p["token"]);
                    uint id = Convert.ToUInt32(p["id"]);
                    if (menus.IsBrowser(token)) return menus.Run(id, IntPtr.Zero, token);
                    // Windows a shell command opens get a topmost owner above the desktop window.
                    using (Form dialog = owner.DialogOwner()) return menus.Run(id, dialog.Handle, token);
                }
                case "menuClose": menus.Close(Convert.ToInt64(p["token"])); return new { ok = true };
                case "tray": return Tray().List();
                case "trayClick":
                    return Tray().Click(Convert.ToString(p["id"]), Convert.ToString(p["kind"]), owner.ScreenRect(
                        Convert.ToDouble(p["x"]), Convert.ToDouble(p["y"]), Convert.ToDouble(p["width"]), Convert.ToDouble(p["height"])));
                case "outlookRead": {
                    int folder = Convert.ToInt32(p["folder"]), count = Convert.ToInt32(p["count"]);
                    string[] fields = Strings(p, "fields");
                    string sort = p.ContainsKey("sort") ? Convert.ToString(p["sort"]) : null;
                    string filter = p.ContainsKey("filter") ? Convert.ToString(p["filter"]) : null;
                    bool descending = Flag(p, "descending"), recurrences = Flag(p, "recurrences");
                    return Outlook().Run(application => OutlookItems.Read(application, folder, count, fields, sort, descending, filter, recurrences));
                }
                case "outlookOpen": {
                    string id = Convert.ToString(p["id"]);
                    return Outlook().Run(application => OutlookItems.Open(application, id));
                }
                case "desktopIcons": return ExplorerDesktop.Read();
                default: throw new InvalidOperationException("Unbekannte Host-Funktion: " + method);
            }
        }

        private static bool Flag(Dictionary<string, object> p, string key) {
            return p.ContainsKey(key) && Convert.ToBoolean(p[key]);
        }

        /// <summary>
        /// Uses the watcher's SystemNetwork while the network signal is on; otherwise a one-off
        /// instance that does not watch, disposed after the work.
        /// </summary>
        private async Task<object> Network(Func<SystemNetwork, Task<object>> work) {
            if (signals != null && signals.Network != null) return await work(signals.Network);
            using (var network = new SystemNetwork(delegate { }, false)) {
                await network.Ready;
                return await work(network);
            }
        }

        private TrayIcons Tray() {
            if (tray == null) tray = new TrayIcons(owner);
            return tray;
        }

        private OutlookItems Outlook() {
            if (outlook == null) outlook = new OutlookItems();
            return outlook;
        }

        /// <summary>
        /// Opens the request's path with the shell: a URL in the default browser, a file or
        /// settings URI with its handler.
        /// </summary>
        internal object Execute(Dictionary<string, object> request) {
            using (Process.Start(new ProcessStartInfo(Convert.ToString(request["path"])) { UseShellExecute = true })) { }
            return new { ok = true };
        }

        /// <summary>
        /// Holds the browser's menu open through a deferral and hands its rows to the page; the id
        /// chosen there (menuInvoke) becomes the selected command, and a closed menu completes the
        /// deferral without a choice.
        /// </summary>
        internal void PrepareEdit(CoreWebView2ContextMenuRequestedEventArgs e, object point) {
            CoreWebView2Deferral deferral = e.GetDeferral();
            object menu;
            try {
                menu = menus.Browser(e.MenuItems, delegate(int? id) {
                    if (id.HasValue) e.SelectedCommandId = id.Value;
                    deferral.Complete();
                });
            } catch { deferral.Complete(); throw; }
            owner.Post(new { @event = "context-menu", menu = menu, point = point });
        }

        internal void CloseMenus() { menus.Dispose(); }

        /// <summary>
        /// A device arrival or removal reloads the radio list of a running network watcher.
        /// </summary>
        internal void DevicesChanged() {
            if (signals != null && signals.Network != null) _ = signals.Network.RefreshDevices();
        }

        /// <summary>
        /// Maps each page object's rectangle to screen pixels, in the order given.
        /// </summary>
        internal object Composition(IEnumerable objects) {
            var rectangles = new List<object>();
            foreach (Dictionary<string, object> item in objects) {
                Rectangle screen = owner.ScreenRect(Convert.ToDouble(item["x"]), Convert.ToDouble(item["y"]),
                    Convert.ToDouble(item["width"]), Convert.ToDouble(item["height"]));
                rectangles.Add(new { x = screen.X, y = screen.Y, width = screen.Width, height = screen.Height });
            }
            return new { objects = rectangles };
        }

        /// <summary>
        /// Reads a list of strings; a missing key or an entry that is not a string is an error.
        /// </summary>
        internal static string[] Strings(Dictionary<string, object> values, string key) {
            object value;
            if (values == null || !values.TryGetValue(key, out value)) throw new InvalidOperationException("Wert fehlt: " + key);
            var list = value as IEnumerable;
            if (list == null || value is string) throw new InvalidOperationException("Ungültige Liste: " + key);
            var result = new List<string>();
            foreach (object item in list) {
                var text = item as string;
                if (text == null) throw new InvalidOperationException("Ungültiger Eintrag in " + key + ".");
                result.Add(text);
            }
            return result.ToArray();
        }

        public void Dispose() {
            if (disposed) return;
            disposed = true;
            stopping.Cancel();
            menus.Dispose();
            if (signals != null) signals.Dispose();
            if (tray != null) tray.Dispose();
            if (outlook != null) outlook.Dispose();
        }
    }
}
