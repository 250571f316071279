/*
 * Stand-in for the WebView2 core (Microsoft.Web.WebView2.Core) where there is no Windows: a plain
 * browser without a script engine, with only the members the desktop host calls. Navigate fetches
 * the address over HTTP off the UI thread and raises NavigationStarting, ContentLoading and
 * NavigationCompleted on the UI thread. The page's messages come from standard input, one JSON
 * message per line (tab-separated file paths after it become CoreWebView2File objects); every
 * PostWebMessageAsJson and DevTools call is written to standard output as one line.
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
        // Declared for the host's handlers; a browser without a script engine has no context
        // menus, popups, permission requests, downloads or child processes, so they never occur.
#pragma warning disable 0067
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning restore 0067

        /// <summary>
        /// Returns at once; the events follow on the UI thread. A handler that cancels
        /// NavigationStarting gets NavigationCompleted with OperationCanceled and the page stays.
        /// </summary>
        public void Navigate(string uri) {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri address))
                throw new ArgumentException("Ungültige Adresse: " + uri, nameof(uri));
            Post(delegate {
                var starting = new CoreWebView2NavigationStartingEventArgs(address.AbsoluteUri, false);
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel) {
                    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled));
                    return;
                }
                int id = ++navigation;
                IsLoading = true; owner.Invalidate();
                Task.Run(() => Fetch(address)).ContinueWith(fetched => Post(delegate { Finish(id, fetched.Result); }));
            });
        }

        private void Finish(int id, Page page) {
            if (id != navigation) {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled));
                return;
            }
            IsLoading = false;
            if (page.Error.HasValue) {
                owner.Invalidate();
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, page.Error.Value));
                return;
            }
            Source = page.Address; DocumentTitle = page.Title; owner.Invalidate();
            ContentLoading?.Invoke(this, new CoreWebView2ContentLoadingEventArgs());
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true, CoreWebView2WebErrorStatus.Unknown));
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
        /// Each input line is one page message: JSON, then optional tab-separated file paths.
        /// Source is read when the message is delivered on the UI thread. End of input ends the
        /// reader.
        /// </summary>
        private void ReadMessages() {
            try {
                using (var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false))) {
                    string line;
                    while ((line = input.ReadLine()) != null) {
                        string[] parts = line.Split('\t');
                        string json = parts[0].Trim();
                        if (json.Length == 0) continue;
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
