/*
 * The command-line jobs through the program's own entry: the readiness report, the option rules
 * and the taskbar watchdog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace Eltero.Desktop.Tests {
    /// <summary>
    /// Runs the program's command-line jobs through its non-public static Main and checks exit
    /// codes, the diagnostics reports it writes, option parsing and the taskbar watchdog. Each
    /// file-based test works in a new temporary folder from Temp.Folder, while the watchdog test
    /// writes to the current user's registry.
    /// </summary>
    public class ProgramTests : WindowsStandIn {
        /// <summary>
        /// Main is not public, so reflection reaches it; the argument array is wrapped in an object
        /// array so that it arrives as the single string[] parameter rather than being spread
        /// across several arguments.
        /// </summary>
        static int Main(params string[] args) {
            return (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        [Fact]
        public void DiagnosticsReportsReadinessByPython() {
            string folder = Temp.Folder(), file = Path.Combine(folder, "report", "diagnostics.json");
            string python = Path.Combine(folder, "pythonw.exe");
            // An empty file at the Python path is enough for a ready report and exit code 0; on
            // the second run the path is missing and the exit code is 2.
            File.WriteAllText(python, "");
            Assert.Equal(0, Main("--root", folder, "--python", python, "--diagnostics", file));
            var report = Program.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
            Assert.Equal(true, report["ready"]);
            Assert.Equal(Path.Combine(folder, "data"), report["data"]);
            Assert.Equal(2, Main("--root", folder, "--python", Path.Combine(folder, "missing.exe"), "--diagnostics", file));
            report = Program.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
            Assert.Equal(false, report["ready"]);
        }

        [Fact]
        public void DiagnosticsFailureIsWrittenAsReport() {
            string file = Path.Combine(Temp.Folder(), "diagnostics.json");
            // A pid that is not a number makes the job fail with exit code 1, yet the report is
            // still written and its error text names the exception type.
            Assert.Equal(1, Main("--diagnostics", file, "--restore-taskbar", "kein-pid"));
            var report = Program.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
            Assert.Equal(false, report["ready"]);
            Assert.Contains("FormatException", (string)report["error"]);
        }

        [Fact]
        public void ParseRejectsBadArguments() {
            Assert.Contains("Wert fehlt: --port", Assert.Throws<ArgumentException>(() => Options.Parse(new[] { "--windowed", "--port" })).Message);
            Assert.Contains("Unbekannter Startparameter: --fast", Assert.Throws<ArgumentException>(() => Options.Parse(new[] { "--fast" })).Message);
            Assert.Equal("Ungültiger Port.", Assert.Throws<ArgumentException>(() => Options.Parse(new[] { "--port", "70000" })).Message);
            Assert.Equal("Ungültiger Debug-Port.", Assert.Throws<ArgumentException>(() => Options.Parse(new[] { "--debug-port", "-1" })).Message);
        }

        [Fact]
        public void ParseFillsDefaultsAfterFlags() {
            string root = Temp.Folder();
            var options = Options.Parse(new[] { "--root", root, "--windowed", "--restore-taskbar", "12:3" });
            Assert.Equal(Path.Combine(root, "data"), options.Data);
            Assert.Equal(8790, options.Port);
            Assert.True(options.Windowed);
            Assert.Equal("12:3", options.RestoreTaskbar);
            // A relative --data value is resolved against the current directory, not against
            // --root.
            Assert.Equal(Path.GetFullPath("x"), Options.Parse(new[] { "--root", root, "--data", "x" }).Data);
        }

        [Fact]
        public void WatchdogRestoresTaskbarAfterOwnerEnded() {
            const string stuck = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StuckRects3";
            // Seeds the taskbar settings value with index 8 set to 3, so the restore can be seen
            // replacing it.
            using (var key = Registry.CurrentUser.CreateSubKey(stuck)) key.SetValue("Settings", new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 3, 0 }, RegistryValueKind.Binary);
            ExplorerTaskbar.Forget();
            Assert.Equal(2, ExplorerTaskbar.Remember(2));
            // The first remembered state sticks: a second Remember returns the earlier 2 instead
            // of storing 1.
            Assert.Equal(2, ExplorerTaskbar.Remember(1));
            int finished;
            // Starting a short-lived process and waiting for it to finish yields the id of a
            // process that has already ended.
            using (var process = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })) { process.WaitForExit(); finished = process.Id; }
            Assert.Equal(0, Main("--restore-taskbar", finished + ":2"));
            // Once the owner is gone, index 8 holds the 2 given after the colon, and the
            // remembered TaskbarState value has been removed.
            using (var key = Registry.CurrentUser.OpenSubKey(stuck)) Assert.Equal(2, ((byte[])key.GetValue("Settings"))[8]);
            using (var key = Registry.CurrentUser.OpenSubKey(ExplorerTaskbar.Store)) Assert.Null(key.GetValue("TaskbarState"));
        }
    }

    static class Temp {
        internal static string Folder() {
            // Each call returns a new empty folder named by a GUID in its 32-digit form without
            // hyphens; nothing here deletes it.
            string path = Path.Combine(Path.GetTempPath(), "eltero-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
