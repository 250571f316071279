/*
 * The bridge pipe through a real MainForm and WindowsBridge, and the rules of the parts it joins.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace Eltero.Desktop.Tests {
    /// <summary>
    /// Drives a WindowsBridge over its named pipe from the test thread while its form lives on the
    /// FormThread loop, and checks the bridge's static argument reader.
    /// </summary>
    public class BridgeTests : WindowsStandIn {
        /// <summary>
        /// Writes one request as a single line and blocks on the next reply line; replies are
        /// matched by order, not by id, so each request must be answered before the next is sent.
        /// </summary>
        static Dictionary<string, object> Call(StreamWriter writer, StreamReader reader, string request) {
            writer.WriteLine(request);
            return Program.Json.Deserialize<Dictionary<string, object>>(reader.ReadLine());
        }

        [Fact]
        public void PipeAnswersRequestsOnFormThread() {
            using (var ui = new FormThread()) {
                // Invoke builds the bridge on the form's thread, the same thread its Dispose in
                // the finally block runs on.
                var bridge = ui.Invoke(() => new WindowsBridge(ui.Form, ui.Options));
                try {
                    using (var pipe = new NamedPipeClientStream(".", bridge.PipeName, PipeDirection.InOut)) {
                        // Waits up to ten seconds for the pipe server and throws TimeoutException
                        // if none is listening.
                        pipe.Connect(10000);
                        var reader = new StreamReader(pipe, new UTF8Encoding(false));
                        // UTF-8 without a byte-order mark, so the first request starts with its
                        // brace; AutoFlush pushes each WriteLine into the pipe, otherwise the
                        // request would stay buffered while ReadLine waits.
                        var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                        var reply = Call(writer, reader, "{\"id\":7,\"method\":\"settingsMenu\"}");
                        Assert.Equal(7, reply["id"]);
                        Assert.Null(reply["error"]);
                        // A known method answers with a null error and the settings menu's 13
                        // items under result.
                        Assert.Equal(13, ((IList)((Dictionary<string, object>)reply["result"])["items"]).Count);
                        // A string id is echoed as given, and an unknown method gets a null result
                        // and an error naming it, whatever its params.
                        reply = Call(writer, reader, "{\"id\":\"b\",\"method\":\"format\",\"params\":{}}");
                        Assert.Equal("b", reply["id"]);
                        Assert.Null(reply["result"]);
                        Assert.Equal("Unbekannte Host-Funktion: format", reply["error"]);
                    }
                } finally { ui.Invoke(() => { bridge.Dispose(); return 0; }); }
            }
        }

        [Fact]
        public void MenuSessionsRunOnceAndCloseQuietly() {
            var menus = new WindowsMenus();
            var chosen = new List<int?>();
            object rows = menus.Browser(new List<CoreWebView2ContextMenuItem>(), id => chosen.Add(id));
            long token = (long)rows.GetType().GetProperty("token").GetValue(rows);
            Assert.True(menus.IsBrowser(token));
            // Running a session reports the chosen id once and ends it, so a second Run with the
            // same token finds no session.
            menus.Run(5, IntPtr.Zero, token);
            Assert.Throws<KeyNotFoundException>(() => menus.Run(5, IntPtr.Zero, token));
            menus.Close(token);
            rows = menus.Browser(new List<CoreWebView2ContextMenuItem>(), id => chosen.Add(id));
            long second = (long)rows.GetType().GetProperty("token").GetValue(rows);
            Assert.NotEqual(token, second);
            // Closing a session that never ran reports null to its callback; closing it again, or
            // closing one that already ran, adds nothing, which leaves chosen as 5 then null.
            menus.Close(second);
            menus.Close(second);
            Assert.Equal(new int?[] { 5, null }, chosen);
            Assert.Throws<KeyNotFoundException>(() => menus.Run(1, IntPtr.Zero, 99));
        }

        [Fact]
        public void StringsRejectsMissingAndForeignEntries() {
            var values = Program.Json.Deserialize<Dictionary<string, object>>("{\"paths\":[\"a\",\"b\"],\"mixed\":[\"a\",1],\"text\":\"a\"}");
            // Only an array whose every element is a string is accepted; a missing key, a mixed
            // array or a plain string value throws InvalidOperationException.
            Assert.Equal(new[] { "a", "b" }, WindowsBridge.Strings(values, "paths"));
            Assert.Throws<InvalidOperationException>(() => WindowsBridge.Strings(values, "ids"));
            Assert.Throws<InvalidOperationException>(() => WindowsBridge.Strings(values, "mixed"));
            Assert.Throws<InvalidOperationException>(() => WindowsBridge.Strings(values, "text"));
        }
    }
}
