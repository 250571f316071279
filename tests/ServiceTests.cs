/*
 * The service's lifecycle through OwnedService against the service stand-in, and its start rules.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Eltero.Desktop.Tests {
    /// <summary>
    /// Starts the service for real with a python3 found on PATH and a free loopback port, then
    /// checks its start and stop sequence, the errors it reports and the port check. Options builds
    /// the settings for each test with a fresh data folder and a newly picked port.
    /// </summary>
    public class ServiceTests : WindowsStandIn {
        /// <summary>
        /// Binding port 0 makes the system choose an unused port, which is read and then released
        /// so that the service can bind it.
        /// </summary>
        internal static int FreePort() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
        }

        internal static Options Options(string root) {
            return Eltero.Desktop.Options.Parse(new[] { "--root", root, "--python", Python, "--port", FreePort().ToString(), "--data", Temp.Folder() });
        }

        internal static string Python {
            get {
                foreach (string folder in Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator))
                    if (File.Exists(Path.Combine(folder, "python3"))) return Path.Combine(folder, "python3");
                // Any test that needs the service fails here with this message when no folder on
                // PATH holds python3.
                throw new InvalidOperationException("python3 fehlt");
            }
        }

        /// <summary>
        /// The stand-in service copied beside the tests.
        /// </summary>
        internal static string Root { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        [Fact]
        public async Task ServiceRunsFromStartToStop() {
            var options = Options(Root);
            File.WriteAllText(Path.Combine(options.Data, "notiz.txt"), "x");
            using (var service = new OwnedService(options)) {
                bool exited = false;
                service.Exited += delegate { exited = true; };
                await service.Start(IntPtr.Zero, "eltero-test-pipe");
                Assert.Equal("http://127.0.0.1:" + options.Port, service.Origin);
                Assert.Equal(true, (await service.Request("GET", "/api/health", null))["ok"]);
                // Ids travel as a URL-escaped JSON array, and the reply maps each one to an
                // absolute path inside the data folder.
                var paths = (System.Collections.IList)(await service.Request("GET", "/api/host/drag-paths?ids=" + Uri.EscapeDataString("[\"notiz.txt\"]"), null))["paths"];
                Assert.Equal(Path.Combine(options.Data, "notiz.txt"), paths[0]);
                // An unknown id becomes an InvalidOperationException whose message names that id.
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.Request("GET", "/api/host/drag-paths?ids=" + Uri.EscapeDataString("[\"fehlt.txt\"]"), null));
                Assert.Contains("fehlt.txt", error.Message);
                // Closing without a surface id and closing with one are both expected to complete
                // without error.
                await service.CloseSurface(null, "ohne Fläche");
                await service.CloseSurface("seite-1", "document-replaced");
                await service.Stop();
                Assert.True(service.Process.HasExited);
                // The Exited event can be raised after HasExited turns true, so the test waits
                // half a second before checking the flag.
                await Task.Delay(500);
                Assert.True(exited);
            }
        }

        [Fact]
        public async Task StartFailsWithServiceErrorText() {
            string root = Temp.Folder();
            Directory.CreateDirectory(Path.Combine(root, "rtdesk"));
            // SystemExit with a string makes Python print that string and exit with a nonzero
            // code; Start must surface exactly that text as its error message.
            File.WriteAllText(Path.Combine(root, "rtdesk", "__main__.py"), "raise SystemExit('Datenordner gesperrt')\n");
            using (var service = new OwnedService(Options(root))) {
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.Start(IntPtr.Zero, "eltero-test-pipe"));
                Assert.Equal("Datenordner gesperrt", error.Message);
            }
        }

        [Fact]
        public void CheckPortRefusesTakenPort() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // While the listener holds the port, CheckPort must refuse it; after the release,
                // a newly picked free port passes without an exception.
                Assert.Contains("bereits belegt", Assert.Throws<InvalidOperationException>(() => OwnedService.CheckPort(port)).Message);
            } finally { listener.Stop(); }
            OwnedService.CheckPort(FreePort());
        }
    }
}
