/*
 * OutlookItems.Read through the request queue over plain objects that answer the calls Outlook's
 * object model would.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace Eltero.Desktop.Tests {
    /// <summary>
    /// Drives OutlookItems.Read through the request queue against plain objects mimicking Outlook's
    /// application, namespace, folder and item collection, which record the folder number, sort and
    /// recurrence setting they receive so the test can check them afterwards. The queue builds the
    /// application from the factory it is given and hands it to each delegate passed to Run. The
    /// second test checks that a factory failure reaches the caller and that the next Run still
    /// gets an application.
    /// </summary>
    public class OutlookTests : WindowsStandIn {
        public sealed class Item {
            public string EntryID { get; set; }
            public string Subject { get; set; }
            public DateTime Start { get; set; }
        }

        public sealed class Items {
            internal readonly List<Item> List = new List<Item>();
            internal string Sorted, Filter;
            int position;
            public bool IncludeRecurrences { get; set; }
            public void Sort(string property, bool descending) { Sorted = property + (descending ? " desc" : ""); }
            /// <summary>
            /// Restrict keeps the filter text but ignores its meaning: it drops only items whose
            /// subject is "ausgefiltert", so the row count shows whether Read applied a filter at
            /// all.
            /// </summary>
            public Items Restrict(string filter) { var result = new Items { Filter = filter }; result.List.AddRange(List.FindAll(i => i.Subject != "ausgefiltert")); return result; }
            public Item GetFirst() { position = 0; return GetNext(); }
            /// <summary>
            /// Returns null once the list is exhausted, which ends enumeration; GetFirst restarts
            /// from index zero.
            /// </summary>
            public Item GetNext() { return position < List.Count ? List[position++] : null; }
        }

        public sealed class Folder { public Items Items { get; set; } }
        public sealed class Namespace {
            internal Folder Folder = new Folder { Items = new Items() };
            internal int Asked;
            public Folder GetDefaultFolder(int folder) { Asked = folder; return Folder; }
        }
        public sealed class Application {
            internal readonly Namespace Session = new Namespace();
            public Namespace GetNamespace(string kind) { return kind == "MAPI" ? Session : null; }
        }

        [Fact]
        public async Task ReadStopsAtCountOrEndAndFormatsValues() {
            var outlook = new Application();
            var start = new DateTime(2026, 12, 24, 18, 30, 0, DateTimeKind.Local);
            foreach (var name in new[] { "eins", "ausgefiltert", "zwei", "drei" })
                outlook.Session.Folder.Items.List.Add(new Item { EntryID = "E-" + name, Subject = name, Start = start });
            using (var queue = new OutlookItems(() => outlook)) {
                var rows = (List<Dictionary<string, object>>)await queue.Run(application =>
                    OutlookItems.Read(application, 9, 2, new[] { "Subject", "Start", "Fehlt" }, "[Start]", true, "[Subject] <> 'x'", true));
                // Sort and IncludeRecurrences are checked on the folder's own collection, not on
                // the one Restrict returned.
                Assert.Equal(9, outlook.Session.Asked);
                Assert.Equal("[Start] desc", outlook.Session.Folder.Items.Sorted);
                Assert.True(outlook.Session.Folder.Items.IncludeRecurrences);
                // A count of 2 stops after "eins" and "zwei", because the filter removed
                // "ausgefiltert" before Read could see it.
                Assert.Equal(2, rows.Count);
                Assert.Equal("E-eins", rows[0]["id"]);
                Assert.Equal("zwei", rows[1]["Subject"]);
                Assert.Equal(new DateTimeOffset(start).ToString("o"), rows[0]["Start"]);
                // A requested property that the item lacks comes back as a null entry instead of
                // failing.
                Assert.Null(rows[0]["Fehlt"]);
                rows = (List<Dictionary<string, object>>)await queue.Run(application => OutlookItems.Read(application, 6, 10, new[] { "Subject", "id" }));
                // Without a filter all four items come back, since ten were allowed, and a
                // requested field named "id" is expected to be null.
                Assert.Equal(4, rows.Count);
                Assert.Equal("drei", rows[3]["Subject"]);
                Assert.Null(rows[3]["id"]);
            }
        }

        [Fact]
        public async Task FailedRequestDoesNotStopQueue() {
            int made = 0;
            // The factory throws only on its first call, so the second Run sees a newly built
            // Application.
            using (var queue = new OutlookItems(() => { if (made++ == 0) throw new InvalidOperationException("Outlook fehlt"); return new Application(); })) {
                Assert.Equal("Outlook fehlt", (await Assert.ThrowsAsync<InvalidOperationException>(() => queue.Run(application => application))).Message);
                Assert.IsType<Application>(await queue.Run(application => application));
            }
        }
    }
}
