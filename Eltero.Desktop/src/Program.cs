/*
 * Entry point that picks one of three runs: restoring the taskbar, writing a readiness report, or
 * starting the windowed host. A normal start checks the project folder, the Python interpreter,
 * the browser runtime and the port, in that order. It then asks Python itself to resolve the data
 * folder before the form is shown. Any exception in these steps is caught once at the end and
 * reported in the diagnostics file or a message box. Exit codes are 0 for success, 1 for failure
 * and 2 for a report that says not ready.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Eltero.Desktop {
    internal static class Program {
        /// <summary>
        /// Shared serializer; raising MaxJsonLength removes the default size limit on JSON it
        /// produces or reads.
        /// </summary>
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };

        /// <summary>
        /// WinForms and the WebView2 control need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args) {
            // Declared outside try so the catch can see whether --diagnostics was parsed; it stays
            // null when Parse itself throws, which forces the message box.
            Options options = null;
            try {
                options = Options.Parse(args);
                // This mode returns before any of the checks below.
                if (options.RestoreTaskbar != null) return ExplorerTaskbar.RestoreAfter(options.RestoreTaskbar);
                // Either flag produces the report: --diagnostics sends it to a file, and
                // --check-runtime alone prints it to standard output.
                if (options.CheckRuntime || options.Diagnostics != null) {
                    var report = Diagnostics(options);
                    var text = Json.Serialize(report);
                    if (options.Diagnostics != null) {
                        // Creates the parent folder first so WriteAllText does not fail on a new
                        // path.
                        Directory.CreateDirectory(Path.GetDirectoryName(options.Diagnostics));
                        File.WriteAllText(options.Diagnostics, text, new UTF8Encoding(false));
                    } else Console.WriteLine(text);
                    // A report whose ready is false, say Python found but no browser runtime,
                    // exits with 2 instead of the 1 used for exceptions.
                    return (bool)report["ready"] ? 0 : 2;
                }
                if (!File.Exists(Path.Combine(options.Root, "rtdesk", "__main__.py")))
                    throw new InvalidOperationException("Projektordner nicht gefunden: " + options.Root);
                if (options.Python == null || !File.Exists(options.Python))
                    throw new InvalidOperationException("Python 3.13 oder neuer fehlt. Python pro Benutzer installieren oder --python angeben.");
                var runtime = CoreWebView2Environment.GetAvailableBrowserVersionString();
                if (String.IsNullOrEmpty(runtime))
                    throw new InvalidOperationException("Microsoft Edge WebView2 Runtime fehlt. Bitte die Evergreen-Runtime pro Benutzer installieren.");
                OwnedService.CheckPort(options.Port);
                // Python receives the data path as argv[1] and prints it resolved: made absolute,
                // with links followed. The folder created below is therefore the path as Python
                // resolves it.
                var info = new ProcessStartInfo(options.Python,
                    "-c " + OwnedService.Quote("from pathlib import Path; import sys; print(Path(sys.argv[1]).resolve())") + " " + OwnedService.Quote(options.Data)) {
                    WorkingDirectory = options.Root, UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
                };
                // Forces Python's standard streams to UTF-8, matching the decoding set on the
                // redirected streams, so non-ASCII folder names survive the round trip.
                info.EnvironmentVariables["PYTHONUTF8"] = "1";
                using (var check = Process.Start(info)) {
                    var output = check.StandardOutput.ReadToEnd();
                    var error = check.StandardError.ReadToEnd();
                    check.WaitForExit();
                    // Python's error text becomes the message shown to the user.
                    if (check.ExitCode != 0) throw new InvalidOperationException(error);
                    // Trim drops the newline that print adds.
                    options.Data = output.Trim();
                }
                Directory.CreateDirectory(options.Data);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (var form = new MainForm(options)) {
                    Application.ThreadException += (sender, e) => form.ReportFatal(e.Exception);
                    Application.Run(form);
                }
                return 0;
            } catch (Exception ex) {
                // In diagnostics mode a failure is written as a minimal report with ready false
                // and the full exception text. A failure to write it is ignored, so no dialog
                // appears in that mode.
                if (options != null && options.Diagnostics != null) {
                    try { File.WriteAllText(options.Diagnostics, Json.Serialize(new Dictionary<string, object> { { "ready", false }, { "error", ex.ToString() } })); }
                    catch { }
                } else MessageBox.Show(ex.Message, "RobuDesk", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Builds the readiness report without throwing on a missing runtime: the lookup's
        /// exception message is recorded under webview2_error. Ready requires an existing Python
        /// file and a non-empty runtime version; the project folder is reported but not checked.
        /// </summary>
        internal static Dictionary<string, object> Diagnostics(Options options) {
            string runtime = null, error = null;
            try { runtime = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
            catch (Exception ex) { error = ex.Message; }
            return new Dictionary<string, object> {
                { "ready", options.Python != null && File.Exists(options.Python) && !String.IsNullOrEmpty(runtime) },
                { "framework", Environment.Version.ToString() }, { "architecture", Environment.Is64BitProcess ? "x64" : "x86" },
                { "webview2", runtime }, { "webview2_error", error }, { "python", options.Python },
                { "root", options.Root }, { "data", options.Data }, { "host_version", 1 }, { "backend", "net48-winforms-webview2" }
            };
        }
    }
}
