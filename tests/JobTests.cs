/*
 * Whole jobs as their users start them: the host as a Mono process with the service stand-in and
 * the browser stand-in (page messages on standard input, posts on standard output), and the
 * launcher in a package of its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace Eltero.Desktop.Tests {
    /// <summary>
    /// Runs the built host and launcher as processes under mono and talks to them over standard
    /// input, standard output and HTTP on the chosen port.
    /// </summary>
    public class JobTests : WindowsStandIn {
        static ProcessStartInfo Mono(string program, string arguments) {
            // Standard input and output are redirected so page messages can be written and posts
            // read line by line as UTF-8.
            var info = new ProcessStartInfo("mono", OwnedService.Quote(program) + " " + arguments) {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
            };
            // Points the dynamic loader at the program's own folder so native libraries placed
            // beside it are found.
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.GetDirectoryName(program);
            return info;
        }

        /// <summary>
        /// Sends the body as JSON and parses the reply; an HTTP error status makes WebClient throw,
        /// and the filter still parses the error body so error replies read like answers, while
        /// failures with no response at all propagate.
        /// </summary>
        static Dictionary<string, object> Post(string url, string body) {
            using (var client = new WebClient { Encoding = Encoding.UTF8 }) {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                try { return Program.Json.Deserialize<Dictionary<string, object>>(client.UploadString(url, body)); }
                catch (WebException error) when (error.Response != null) {
                    using (var reader = new StreamReader(error.Response.GetResponseStream())) return Program.Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                }
            }
        }

        /// <summary>
        /// Consumes standard output until a line matches, dropping the lines before it, and throws
        /// EndOfStreamException once the host closes its output.
        /// </summary>
        static string Line(Process host, Func<string, bool> wanted) {
            for (string line; (line = host.StandardOutput.ReadLine()) != null;) if (wanted(line)) return line;
            throw new EndOfStreamException("Der Host hat die Ausgabe beendet.");
        }

        /// <summary>
        /// Skips lines that are not JSON objects and messages with another or no id; Equals
        /// compares boxed values, so the id must come back as the same type it was sent as.
        /// </summary>
        static Dictionary<string, object> Reply(Process host, object id) {
            for (;;) {
                var message = Program.Json.Deserialize<Dictionary<string, object>>(Line(host, line => line.StartsWith("{")));
                if (message.ContainsKey("id") && Equals(message["id"], id)) return message;
            }
        }

        /// <summary>
        /// The windowed host as the README starts it, once its status file says ready.
        /// </summary>
        static Process StartHost(Options options) {
            // The host gets the same root, data, Python and port as the options, so the status
            // file and HTTP calls below find it.
            string exe = Path.Combine(ServiceTests.Root, "Eltero.Desktop.exe"), status = Path.Combine(options.Data, "native-host-status.json");
            var host = Process.Start(Mono(exe, "--windowed --root " + OwnedService.Quote(options.Root) + " --data " + OwnedService.Quote(options.Data) +
                " --python " + OwnedService.Quote(options.Python) + " --port " + options.Port));
            // Polls the status file every 200 milliseconds for up to 60 seconds, and also stops
            // when the host exits, so the caller has to check readiness itself.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!(File.Exists(status) && File.ReadAllText(status).Contains("\"ready\":true")) && !host.HasExited && DateTime.UtcNow < deadline) Thread.Sleep(200);
            return host;
        }

        [Fact]
        public void HostServesPageRequestsAndBridgeUntilServiceEnds() {
            var options = ServiceTests.Options(ServiceTests.Root);
            using (var host = StartHost(options)) {
                try {
                    Assert.Contains("\"ready\":true", File.ReadAllText(Path.Combine(options.Data, "native-host-status.json")));
                    // A valid call, a line that is not JSON and an unknown method are written in
                    // one go; the answer to id 2 shows the malformed line did not stop the host.
                    host.StandardInput.WriteLine("{\"id\":1,\"method\":\"setWorkArea\",\"params\":{\"top\":40}}");
                    host.StandardInput.WriteLine("not json");
                    host.StandardInput.WriteLine("{\"id\":2,\"method\":\"teleport\"}");
                    var reply = Reply(host, 1);
                    // The reply reports top as 0 under reservedEdges although 40 was requested.
                    Assert.Equal(0, ((Dictionary<string, object>)((Dictionary<string, object>)reply["result"])["reservedEdges"])["top"]);
                    Assert.Equal("Unbekannte Host-Funktion: teleport", Reply(host, 2)["error"]);
                    string origin = "http://127.0.0.1:" + options.Port;
                    // The same host functions answer through /api/host/call on the service port,
                    // with the same 13 settings items and the same unknown-function error.
                    var settings = Post(origin + "/api/host/call", "{\"method\":\"settingsMenu\",\"params\":{}}");
                    Assert.Equal(13, ((IList)((Dictionary<string, object>)settings["result"])["items"]).Count);
                    Assert.Equal("Unbekannte Host-Funktion: teleport", Post(origin + "/api/host/call", "{\"method\":\"teleport\"}")["error"]);
                    // A shutdown post ends the service; the host then has to exit with code 0
                    // within 30 seconds and log service-exited.
                    Post(origin + "/api/host/shutdown", "{}");
                    Assert.True(host.WaitForExit(30000));
                    Assert.Equal(0, host.ExitCode);
                    Assert.Contains("service-exited", File.ReadAllText(Path.Combine(options.Data, "native-host.log")));
                } finally { if (!host.HasExited) host.Kill(); }
            }
        }

        [Fact]
        public void BrowserPolicyRoutesEditMenuAndPermissions() {
            var options = ServiceTests.Options(ServiceTests.Root);
            using (var host = StartHost(options)) {
                try {
                    // A line beginning with ! asks the browser side for a context menu at 10, 20
                    // over editable content, which the host posts as a context-menu message
                    // carrying a token and items.
                    host.StandardInput.WriteLine("!menu 10 20 editable");
                    var posted = Program.Json.Deserialize<Dictionary<string, object>>(Line(host, line => line.Contains("\"context-menu\"")));
                    var menu = (Dictionary<string, object>)posted["menu"];
                    // The third entry of the editable menu is paste; invoking its id with the
                    // menu's token answers ok, and the chosen command is echoed back on a ! line.
                    var paste = (Dictionary<string, object>)((Dictionary<string, object>)((IList)menu["items"])[2])["command"];
                    string call = "{\"method\":\"menuInvoke\",\"params\":{\"token\":" + menu["token"] + ",\"id\":" + paste["id"] + "}}";
                    Assert.True((bool)((Dictionary<string, object>)Post("http://127.0.0.1:" + options.Port + "/api/host/call", call)["result"])["ok"]);
                    Assert.Equal("!menu 10 20 editable: Befehl " + paste["id"] + " (Einfügen) gewählt", Line(host, line => line.StartsWith("!")));
                    // The microphone request is allowed and stored in the profile, while the
                    // camera request is denied and not stored.
                    host.StandardInput.WriteLine("!permission Microphone");
                    Assert.Equal("!permission Microphone: Allow, im Profil gespeichert", Line(host, line => line.StartsWith("!")));
                    host.StandardInput.WriteLine("!permission Camera");
                    Assert.Equal("!permission Camera: Deny, nicht gespeichert", Line(host, line => line.StartsWith("!")));
                    Post("http://127.0.0.1:" + options.Port + "/api/host/shutdown", "{}");
                    Assert.True(host.WaitForExit(30000));
                } finally { if (!host.HasExited) host.Kill(); }
            }
        }

        [Fact]
        public void LauncherStartsHostWithPackagePaths() {
            // Builds a package folder with app/native/Eltero.Desktop/release, app/rtdesk and
            // python, whose paths show up in the arguments the launcher passes on.
            string package = Temp.Folder(), release = Path.Combine(package, "app", "native", "Eltero.Desktop", "release");
            Directory.CreateDirectory(release);
            Directory.CreateDirectory(Path.Combine(package, "app", "rtdesk"));
            Directory.CreateDirectory(Path.Combine(package, "python"));
            File.WriteAllText(Path.Combine(package, "app", "rtdesk", "__main__.py"), "");
            File.WriteAllText(Path.Combine(package, "python", "pythonw.exe"), "");
            string arguments = Path.Combine(package, "arguments.txt"), desktop = Path.Combine(release, "Eltero.Desktop.exe");
            // Eltero.Desktop.exe here is a shell script that writes each argument it receives on
            // its own line into arguments.txt; chmod makes it executable so it can be run
            // directly.
            File.WriteAllText(desktop, "#!/bin/sh\nprintf '%s\\n' \"$@\" > '" + arguments + "'\n");
            Process.Start("chmod", "+x " + OwnedService.Quote(desktop)).WaitForExit();
            File.Copy(Path.Combine(ServiceTests.Root, "Launcher.exe"), Path.Combine(package, "Launcher.exe"));
            // The launcher, run with --windowed -x, must exit with code 0 within 30 seconds.
            using (var launcher = Process.Start(Mono(Path.Combine(package, "Launcher.exe"), "--windowed -x"))) {
                Assert.True(launcher.WaitForExit(30000));
                Assert.Equal(0, launcher.ExitCode);
            }
            // Waits up to five seconds, 50 times 100 milliseconds, for the script's output, since
            // it may be written after the launcher has exited.
            for (int i = 0; i < 50 && !File.Exists(arguments); i++) Thread.Sleep(100);
            string[] lines = File.ReadAllLines(arguments);
            // The host gets --root with the package's app folder, --data ending in RobuDesk/data,
            // --python with the bundled pythonw.exe and --windowed, seven lines in all, so -x is
            // not passed on.
            Assert.Equal(new[] { "--root", Path.Combine(package, "app"), "--data" }, new[] { lines[0], lines[1], lines[2] });
            Assert.EndsWith(Path.Combine("RobuDesk", "data"), lines[3]);
            Assert.Equal(new[] { "--python", Path.Combine(package, "python", "pythonw.exe"), "--windowed" }, new[] { lines[4], lines[5], lines[6] });
            Assert.Equal(7, lines.Length);
        }
    }
}
