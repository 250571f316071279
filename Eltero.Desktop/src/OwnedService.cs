/*
 * Runs the Python service that serves the page and answers the host's JSON requests. Start launches
 * "python -m rtdesk" in the project folder with the port, data folder, window handle and bridge
 * pipe, then polls /api/health until the service answers; if the process ends first, its own error
 * output becomes the exception text. Request is the one path for every HTTP call: JSON in through
 * Program.Json, a dictionary out, and the service's "error" text thrown on failure. Stop asks the
 * service to shut down and kills it only when it does not end in time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Eltero.Desktop {
    internal sealed class OwnedService : IDisposable {
        private readonly Options options;
        /// <summary>
        /// The service's standard error, collected only until the health check answers, so a
        /// failed start can report it.
        /// </summary>
        private readonly StringBuilder errors = new StringBuilder();
        private bool collecting;

        internal Process Process { get; private set; }
        internal string Origin { get { return "http://127.0.0.1:" + options.Port; } }
        /// <summary>
        /// Raised on a thread-pool thread when the service process ends for any reason.
        /// </summary>
        internal event EventHandler Exited;

        internal OwnedService(Options options) { this.options = options; }

        /// <summary>
        /// Binds the port on 127.0.0.1 for a moment; a port that cannot be bound is reported before
        /// anything is started.
        /// </summary>
        internal static void CheckPort(int port) {
            var listener = new TcpListener(IPAddress.Loopback, port);
            try { listener.Start(); }
            catch (SocketException) { throw new InvalidOperationException("Port " + port + " auf 127.0.0.1 ist bereits belegt. Bitte das andere Programm beenden oder --port angeben."); }
            finally { listener.Stop(); }
        }

        /// <summary>
        /// Same quoting as the launcher: double quotes around the value, embedded quotes escaped.
        /// </summary>
        internal static string Quote(string s) { return "\"" + s.Replace("\"", "\\\"") + "\""; }

        internal async Task Start(IntPtr window, string pipe) {
            var info = new ProcessStartInfo(options.Python,
                "-m rtdesk --port " + options.Port + " --data " + Quote(options.Data) +
                " --host-window " + window.ToInt64() + " --host-pipe " + Quote(pipe)) {
                WorkingDirectory = options.Root, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardError = true, StandardErrorEncoding = Encoding.UTF8
            };
            info.EnvironmentVariables["PYTHONUTF8"] = "1";
            var process = new Process { StartInfo = info, EnableRaisingEvents = true };
            process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) {
                lock (errors) if (collecting && e.Data != null) errors.AppendLine(e.Data);
            };
            process.Exited += delegate { var exited = Exited; if (exited != null) exited(this, EventArgs.Empty); };
            collecting = true;
            process.Start();
            Process = process;
            process.BeginErrorReadLine();
            // Polls until the service answers; a process that ends first fails the start with its
            // own error text, read after the stream has been drained.
            while (true) {
                if (process.HasExited) {
                    process.WaitForExit();
                    lock (errors) {
                        collecting = false;
                        throw new InvalidOperationException(errors.Length > 0 ? errors.ToString().Trim()
                            : "Der RobuDesk-Dienst wurde beim Start beendet (Code " + process.ExitCode + ").");
                    }
                }
                try {
                    await Request("GET", "/api/health", null);
                    lock (errors) { collecting = false; errors.Clear(); }
                    return;
                } catch (Exception) { await Task.Delay(200); }
            }
        }

        /// <summary>
        /// Sends body as JSON when it is not null and reads the answer as a JSON object. A failed
        /// request throws the service's "error" text when it sent one, else the transport error.
        /// </summary>
        internal async Task<Dictionary<string, object>> Request(string method, string path, object body) {
            var request = (HttpWebRequest)WebRequest.Create(Origin + path);
            request.Method = method;
            request.Proxy = null;
            if (body != null) {
                byte[] data = new UTF8Encoding(false).GetBytes(Program.Json.Serialize(body));
                request.ContentType = "application/json; charset=utf-8";
                using (Stream stream = await request.GetRequestStreamAsync()) await stream.WriteAsync(data, 0, data.Length);
            }
            try {
                using (var response = (HttpWebResponse)await request.GetResponseAsync())
                    return Read(response);
            } catch (WebException error) when (error.Response != null) {
                Dictionary<string, object> answer;
                using (var response = (HttpWebResponse)error.Response) {
                    try { answer = Read(response); } catch (Exception) { throw error; }
                }
                if (answer != null && answer.ContainsKey("error")) throw new InvalidOperationException(Convert.ToString(answer["error"]));
                throw;
            }
        }

        private static Dictionary<string, object> Read(HttpWebResponse response) {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return Program.Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
        }

        /// <summary>
        /// Tells the service that a page surface has ended; without a surface there is nothing to
        /// close.
        /// </summary>
        internal async Task CloseSurface(string surface, string reason) {
            if (String.IsNullOrEmpty(surface)) return;
            await Request("POST", "/api/host/surfaces/close", new Dictionary<string, object> { { "surface", surface }, { "reason", reason } });
        }

        /// <summary>
        /// Asks for a shutdown, waits up to five seconds for the process to end, then kills it. A
        /// failed shutdown request only shortens the way to the kill.
        /// </summary>
        internal async Task Stop() {
            Process process = Process;
            if (process == null || process.HasExited) return;
            try { await Request("POST", "/api/host/shutdown", null); } catch (Exception) { }
            if (!await Task.Run(() => process.WaitForExit(5000))) {
                try { process.Kill(); } catch (InvalidOperationException) { }
            }
        }

        public void Dispose() {
            Process process = Process;
            if (process == null) return;
            try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }
}
