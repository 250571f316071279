/*
 * Turns the command line into an Options record for the host. Parse first guesses the project root
 * by walking up from the executable's folder. It then applies each flag in order and checks both
 * port ranges. Defaults are filled in only afterwards, so the data folder follows an overridden
 * root and pythonw.exe is searched for only when no --python was given. Every bad argument
 * surfaces as an exception for the caller to report.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Eltero.Desktop {
    internal sealed class Options {
        internal string Root;
        internal string Data;
        /// <summary>
        /// Used unless --port overrides it; Parse rejects anything outside 1 to 65535.
        /// </summary>
        internal int Port = 8790;
        internal string Python;
        internal string Diagnostics;
        /// <summary>
        /// Kept exactly as given, unlike the path options, which Parse makes absolute against the
        /// current directory.
        /// </summary>
        internal string RestoreTaskbar;
        /// <summary>
        /// Zero, the default, passes validation; Parse accepts 0 to 65535 here.
        /// </summary>
        internal int DebugPort;
        internal bool Windowed;
        internal bool CheckRuntime;

        /// <summary>
        /// Win32 search over the standard executable search locations, including PATH; FindPython
        /// calls it twice, once to size the buffer and once to fill it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint SearchPath(string path, string file, string extension, uint length, StringBuilder buffer, IntPtr filePart);

        internal static Options Parse(string[] args) {
            var o = new Options();
            o.Root = FindRoot();
            for (var i = 0; i < args.Length; i++) {
                var a = args[i];
                if (a == "--windowed") { o.Windowed = true; continue; }
                if (a == "--check-runtime") { o.CheckRuntime = true; continue; }
                if (a == "--root" || a == "--data" || a == "--port" || a == "--python" || a == "--diagnostics"
                    || a == "--debug-port" || a == "--restore-taskbar") {
                    // A value flag consumes the next argument whatever it looks like, so "--root
                    // --windowed" sets the root to a folder named --windowed; a value flag given
                    // last has nothing to consume and throws.
                    if (++i >= args.Length) throw new ArgumentException("Wert fehlt: " + a);
                    if (a == "--root") o.Root = Path.GetFullPath(args[i]);
                    else if (a == "--data") o.Data = Path.GetFullPath(args[i]);
                    else if (a == "--port") o.Port = int.Parse(args[i]);
                    else if (a == "--python") o.Python = Path.GetFullPath(args[i]);
                    else if (a == "--debug-port") o.DebugPort = int.Parse(args[i]);
                    else if (a == "--restore-taskbar") o.RestoreTaskbar = args[i];
                    else o.Diagnostics = Path.GetFullPath(args[i]);
                    continue;
                }
                throw new ArgumentException("Unbekannter Startparameter: " + a);
            }
            if (o.Port < 1 || o.Port > 65535) throw new ArgumentException("Ungültiger Port.");
            if (o.DebugPort < 0 || o.DebugPort > 65535) throw new ArgumentException("Ungültiger Debug-Port.");
            // Filled after the loop so that, for example, "--root C:\app" alone yields the data
            // folder C:\app\data.
            if (o.Data == null) o.Data = Path.Combine(o.Root, "data");
            if (o.Python == null) o.Python = FindPython();
            return o;
        }

        private static string FindRoot() {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent) {
                // The first ancestor holding rtdesk\__main__.py wins; if none does, the current
                // directory is returned unchecked and Main rejects it later.
                if (File.Exists(Path.Combine(d.FullName, "rtdesk", "__main__.py"))) return d.FullName;
            }
            return Environment.CurrentDirectory;
        }

        private static string FindPython() {
            // With a zero-length buffer SearchPath returns the needed size including the
            // terminating null, or 0 when pythonw.exe is not found.
            var size = SearchPath(null, "pythonw.exe", null, 0, null, IntPtr.Zero);
            if (size == 0) return null;
            var found = new StringBuilder((int)size);
            // The second call returns the copied length without the null; zero means failure, so
            // null is returned instead of a partial path.
            if (SearchPath(null, "pythonw.exe", null, size, found, IntPtr.Zero) != 0) return found.ToString();
            return null;
        }
    }
}
