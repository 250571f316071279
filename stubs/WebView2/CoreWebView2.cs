/*
 * Stand-in for the WebView2 core (Microsoft.Web.WebView2.Core) where there is no Windows: a plain
 * browser without a script engine, with only the members the desktop host calls. Navigate fetches
 * the address over HTTP off the UI thread and raises NavigationStarting, ContentLoading and
 * NavigationCompleted on the UI thread. The page's messages come from standard input, one JSON
 * message per line (tab-separated file paths after it become CoreWebView2File objects); a line
 * that begins with "!" is instead the user's action in the browser (a followed link, a popup, a
 * permission request, a right click, an ended browser process), whose outcome is reported as one
 * line "!ACTION ARGUMENTS: OUTCOME". Every PostWebMessageAsJson and DevTools call is written to
 * standard output as one line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mime;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    public class CoreWebView2Environment {
        internal CoreWebView2Environment() { }

        /// <summary>
        /// Names the stand-in and its assembly version, so a report shows which browser is in use.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null, CoreWebView2EnvironmentOptions environmentOptions = null) {
            return typeof(CoreWebView2Environment).Assembly.GetName().Version + " (Ersatzbrowser ohne Skript-Engine)";
        }

        /// <summary>
        /// Creates the user data folder; without one it lies beside the program as "NAME.exe.WebView2".
        /// A failure is carried by the task, as the real creation reports it on await.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null) {
            try {
                string folder = userDataFolder ?? System.Reflection.Assembly.GetEntryAssembly().Location + ".WebView2";
                Directory.CreateDirectory(folder);
                return Task.FromResult(new CoreWebView2Environment());
            } catch (Exception error) {
                return Task.FromException<CoreWebView2Environment>(error);
            }
        }
    }

    public class CoreWebView2EnvironmentOptions {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        /// <summary>
        /// Stored only: the stand-in has no browser process to pass switches to.
        /// </summary>
        public string AdditionalBrowserArguments { get; set; }
    }

    /// <summary>
    /// Plain stored settings with the real defaults; the stand-in itself honours only
    /// IsWebMessageEnabled.
    /// </summary>
    public class CoreWebView2Settings {
        internal CoreWebView2Settings() { }

        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2 {
        /// <summary>
        /// Standard output is shared by every browser; each line is written and flushed under the
        /// lock, so lines from different threads never mix.
        /// </summary>
        private static readonly object outputLock = new object();
        private static readonly TextWriter output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
        private static int readerStarted;
        /// <summary>
        /// The control that shows this browser: events run on its UI thread and it is repainted
        /// when the page changes.
        /// </summary>
        private readonly Control owner;
        /// <summary>
        /// Counts the navigations that got past NavigationStarting; a fetch that finishes after a
        /// newer one has begun reports itself as cancelled. Touched on the UI thread only.
        /// </summary>
        private int navigation;

        internal CoreWebView2(Control owner) {
            this.owner = owner;
            // Only the first browser reads standard input; its page receives every message.
            if (Interlocked.Exchange(ref readerStarted, 1) == 0)
                new Thread(ReadMessages) { IsBackground = true, Name = "Seitennachrichten" }.Start();
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        /// <summary>
        /// The current page's title, empty when it has none; the control paints it.
        /// </summary>
        internal string DocumentTitle { get; private set; } = "";
        /// <summary>
        /// Set while a fetch is under way; the control paints "lädt …" then.
        /// </summary>
        internal bool IsLoading { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2ContentLoadingEventArgs> ContentLoading;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        // Declared for the host's handlers; a browser without a script engine starts no downloads.
#pragma warning disable 0067
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning restore 0067

        /// <summary>
        /// Returns at once; the events follow on the UI thread. A handler that cancels
        /// NavigationStarting gets NavigationCompleted with OperationCanceled and the page stays.
        /// </summary>
        public void Navigate(string uri) {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri address))
                throw new ArgumentException("Ungültige Adresse: " + uri, nameof(uri));
            Post(delegate { Start(address, null); });
        }

        /// <summary>
        /// Runs on the UI thread. action is the input line of the user's navigation, whose outcome
        /// is reported; null for the host's own Navigate.
        /// </summary>
        private void Start(Uri address, string action) {
            var starting = new CoreWebView2NavigationStartingEventArgs(address.AbsoluteUri, action != null);
            Raise(action ?? "Navigate " + address.AbsoluteUri, () => NavigationStarting?.Invoke(this, starting));
            if (starting.Cancel) {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled));
                Report(action, "abgebrochen");
                return;
            }
            int id = ++navigation;
            IsLoading = true; owner.Invalidate();
            Task.Run(() => Fetch(address)).ContinueWith(fetched => Post(delegate { Finish(id, fetched.Result, action); }));
        }

        private void Finish(int id, Page page, string action) {
            if (id != navigation) {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled));
                Report(action, "abgelöst");
                return;
            }
            IsLoading = false;
            if (page.Error.HasValue) {
                owner.Invalidate();
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, page.Error.Value));
                Report(action, "fehlgeschlagen: " + page.Error.Value);
                return;
            }
            Source = page.Address; DocumentTitle = page.Title; owner.Invalidate();
            ContentLoading?.Invoke(this, new CoreWebView2ContentLoadingEventArgs());
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true, CoreWebView2WebErrorStatus.Unknown));
            Report(action, "geladen");
        }

        /// <summary>
        /// One action line on the UI thread: "!navigate URL", "!popup URL", "!permission KIND [URL]",
        /// "!menu X Y editable|plain" or "!exit KIND". A line that fits none is reported as such.
        /// </summary>
        private void Act(string action) {
            string[] words = action.Substring(1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string verb = words.Length > 0 ? words[0] : "";
            Uri address = null;
            bool withAddress = words.Length == 2 && Uri.TryCreate(words[1], UriKind.Absolute, out address);
            if (verb == "navigate" && withAddress) {
                Start(address, action);
            } else if (verb == "popup" && withAddress) {
                var popup = new CoreWebView2NewWindowRequestedEventArgs(address.AbsoluteUri, true);
                Raise(action, () => NewWindowRequested?.Invoke(this, popup));
                Report(action, popup.Handled ? "vom Host übernommen" : "würde ein neues Fenster öffnen");
            } else if (verb == "permission" && (words.Length == 2 || words.Length == 3) && Named(words[1], out CoreWebView2PermissionKind kind)) {
                var permission = new CoreWebView2PermissionRequestedEventArgs(words.Length == 3 ? words[2] : Source, kind);
                Raise(action, () => PermissionRequested?.Invoke(this, permission));
                Report(action, permission.State + (permission.SavesInProfile ? ", im Profil gespeichert" : ", nicht gespeichert"));
            } else if (verb == "menu" && words.Length == 4 && Int32.TryParse(words[1], out int x) && Int32.TryParse(words[2], out int y)
                       && (words[3] == "editable" || words[3] == "plain")) {
                ShowMenu(action, new System.Drawing.Point(x, y), words[3] == "editable");
            } else if (verb == "exit" && words.Length == 2 && Named(words[1], out CoreWebView2ProcessFailedKind failed)) {
                Raise(action, () => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(failed)));
                Report(action, "gemeldet");
            } else {
                Report(action, "unbekannte oder unvollständige Aktion");
            }
        }

        private static bool Named<T>(string name, out T value) where T : struct {
            value = default(T);
            return Enum.GetNames(typeof(T)).Contains(name) && Enum.TryParse(name, out value);
        }

        /// <summary>
        /// A right click with the stand-in's own edit rows. A handler that takes a deferral keeps
        /// the menu open until it completes; the outcome is reported then.
        /// </summary>
        private void ShowMenu(string action, System.Drawing.Point location, bool editable) {
            var items = new List<CoreWebView2ContextMenuItem>();
            string[] labels = { "&Ausschneiden", "&Kopieren", "&Einfügen", "Alles &auswählen" };
            for (int i = 0; i < labels.Length; i++)
                items.Add(new CoreWebView2ContextMenuItem(labels[i], CoreWebView2ContextMenuItemKind.Command, 101 + i, null, new List<CoreWebView2ContextMenuItem>()));
            CoreWebView2ContextMenuRequestedEventArgs menu = null;
            menu = new CoreWebView2ContextMenuRequestedEventArgs(location, new CoreWebView2ContextMenuTarget(editable), items,
                delegate { Closed(action, menu); });
            Raise(action, () => ContextMenuRequested?.Invoke(this, menu));
            if (!menu.Deferred) Closed(action, menu);
        }

        private static void Closed(string action, CoreWebView2ContextMenuRequestedEventArgs menu) {
            CoreWebView2ContextMenuItem chosen = menu.MenuItems.FirstOrDefault(item => item.CommandId == menu.SelectedCommandId);
            if (!menu.Handled) Report(action, "würde das eigene Menü zeigen");
            else if (chosen != null) Report(action, "Befehl " + chosen.CommandId + " (" + chosen.Label.Replace("&", "") + ") gewählt");
            else Report(action, menu.Deferred ? "kein Befehl gewählt" : "kein Menü gezeigt");
        }

        /// <summary>
        /// An exception from a host handler is written as a line and goes no further: the real
        /// browser gets it back, not the application.
        /// </summary>
        private static void Raise(string action, Action handlers) {
            try { handlers(); } catch (Exception error) { Report(action, "Fehler im Host: " + error.Message); }
        }

        /// <summary>
        /// Writes "ACTION: OUTCOME"; a navigation of the host's own (no action) is not reported.
        /// </summary>
        private static void Report(string action, string outcome) {
            if (action != null) WriteLine(action + ": " + outcome);
        }

        private sealed class Page {
            internal string Address, Title;
            internal CoreWebView2WebErrorStatus? Error;
        }

        /// <summary>
        /// Runs off the UI thread. An error status with a body (a 404 page, say) is shown like any
        /// page; one without a body fails, as the real browser then shows its error page.
        /// </summary>
        private static Page Fetch(Uri address) {
            try {
                var request = (HttpWebRequest)WebRequest.Create(address);
                using (var response = (HttpWebResponse)request.GetResponse()) return Read(response);
            } catch (WebException error) when (error.Status == WebExceptionStatus.ProtocolError && error.Response != null) {
                using (var response = (HttpWebResponse)error.Response) {
                    Page page = Read(response);
                    return page.Title == null ? new Page { Error = CoreWebView2WebErrorStatus.Unknown } : page;
                }
            } catch (WebException error) {
                return new Page { Error = Status(error.Status) };
            } catch (IOException) {
                return new Page { Error = CoreWebView2WebErrorStatus.ConnectionAborted };
            } catch (Exception) {
                // Anything else, such as an address that is not http or https, fails the
                // navigation without a more fitting status.
                return new Page { Error = CoreWebView2WebErrorStatus.Unknown };
            }
        }

        /// <summary>
        /// Reads the body in the declared character set (UTF-8 otherwise) and takes the first
        /// title element; Title stays null only for an empty body.
        /// </summary>
        private static Page Read(HttpWebResponse response) {
            Encoding encoding = Encoding.UTF8;
            try {
                string charset = String.IsNullOrEmpty(response.ContentType) ? null : new ContentType(response.ContentType).CharSet;
                if (!String.IsNullOrEmpty(charset)) encoding = Encoding.GetEncoding(charset);
            } catch (Exception error) when (error is FormatException || error is ArgumentException) { }
            string body;
            using (var reader = new StreamReader(response.GetResponseStream(), encoding)) body = reader.ReadToEnd();
            Match title = Regex.Match(body, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return new Page {
                Address = response.ResponseUri.AbsoluteUri,
                Title = body.Length == 0 ? null : title.Success ? Regex.Replace(WebUtility.HtmlDecode(title.Groups[1].Value), @"\s+", " ").Trim() : ""
            };
        }

        private static CoreWebView2WebErrorStatus Status(WebExceptionStatus status) {
            switch (status) {
                case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                case WebExceptionStatus.ServerProtocolViolation: return CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse;
                case WebExceptionStatus.SendFailure: return CoreWebView2WebErrorStatus.ConnectionReset;
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure: return CoreWebView2WebErrorStatus.ConnectionAborted;
                case WebExceptionStatus.RequestCanceled: return CoreWebView2WebErrorStatus.OperationCanceled;
                default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }

        /// <summary>
        /// Each input line is one page message: JSON, then optional tab-separated file paths; or,
        /// beginning with "!", one action. Source is read when the message or action is delivered
        /// on the UI thread. End of input ends the reader.
        /// </summary>
        private void ReadMessages() {
            try {
                using (var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false))) {
                    string line;
                    while ((line = input.ReadLine()) != null) {
                        string[] parts = line.Split('\t');
                        string json = parts[0].Trim();
                        if (json.Length == 0) continue;
                        if (json.StartsWith("!")) { Post(delegate { Act(json); }); continue; }
                        IReadOnlyList<object> files = parts.Skip(1).Where(path => path.Length > 0)
                            .Select(path => (object)new CoreWebView2File(path)).ToList().AsReadOnly();
                        Post(delegate {
                            if (Settings.IsWebMessageEnabled)
                                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json, files));
                        });
                    }
                }
            } catch (IOException) { }
        }

        public void PostWebMessageAsJson(string webMessageAsJson) {
            if (Settings.IsWebMessageEnabled) WriteLine(webMessageAsJson);
        }

        /// <summary>
        /// Written as "METHOD JSON"; the answer is an empty result object.
        /// </summary>
        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) {
            WriteLine(methodName + " " + parametersAsJson);
            return Task.FromResult("{}");
        }

        /// <summary>
        /// Line breaks in JSON lie only between tokens, so they become spaces and the message stays
        /// one line. A closed output loses the line.
        /// </summary>
        private static void WriteLine(string text) {
            lock (outputLock) {
                try {
                    output.WriteLine(text.Replace("\r", " ").Replace("\n", " "));
                    output.Flush();
                } catch (IOException) { }
            }
        }

        /// <summary>
        /// Runs the action on the control's UI thread; a control that is gone drops it.
        /// </summary>
        private void Post(Action action) {
            if (owner.IsDisposed) return;
            try { owner.BeginInvoke(action); } catch (InvalidOperationException) { }
        }
    }
}
