/*
 * The native desktop layer's rules: overlay rectangles from the page to surfaces on the screen,
 * and the work-area edges.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Eltero.Desktop.Tests {
    public class DesktopTests : WindowsStandIn {
        static Dictionary<string, object> Json(string text) { return Program.Json.Deserialize<Dictionary<string, object>>(text); }

        [Fact]
        public void OverlayRectanglesAreRoundedOutwardAndClipped() {
            // Rectangles are read against an 800 by 600 area: x 10.4 floors to 10 and 10.4 + 20.2
            // = 30.6 rounds up to 31, the second box ending at 840, 640 is cut to 800, 600, and
            // foreground is false when absent.
            var rects = MainForm.ReadOverlayRects(Json("{\"rects\":[{\"x\":10.4,\"y\":5,\"width\":20.2,\"height\":10,\"foreground\":true},{\"x\":790,\"y\":590,\"width\":50,\"height\":50}]}"), 800, 600);
            Assert.Equal(Rectangle.FromLTRB(10, 5, 31, 15), rects[0].Item1);
            Assert.True(rects[0].Item2);
            Assert.Equal(Rectangle.FromLTRB(790, 590, 800, 600), rects[1].Item1);
            Assert.False(rects[1].Item2);
            // A coordinate given as a string, or a missing rects array, throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => MainForm.ReadOverlayRects(Json("{\"rects\":[{\"x\":\"1\",\"y\":0,\"width\":1,\"height\":1}]}"), 800, 600));
            Assert.Throws<InvalidOperationException>(() => MainForm.ReadOverlayRects(Json("{}"), 800, 600));
        }

        /// <summary>
        /// Collects the overlay surface handles in the order the diagnostics list them.
        /// </summary>
        static long[] Handles(NativeDesktop desktop) {
            return ((IEnumerable)desktop.Diagnostics()["overlays"]).Cast<Dictionary<string, object>>().Select(o => (long)o["handle"]).ToArray();
        }

        [Fact]
        public void OverlaySurfacesFollowDistinctClippedRectangles() {
            using (var ui = new FormThread()) {
                // A borderless form at 100, 100 sized 400 by 300 covers screen points 100 to 500
                // across and 100 to 400 down, the area the overlay rectangles below are clipped
                // to.
                ui.Invoke(() => { ui.Form.StartPosition = FormStartPosition.Manual; ui.Form.FormBorderStyle = FormBorderStyle.None; ui.Form.Bounds = new Rectangle(100, 100, 400, 300); ui.Form.Show(); return 0; });
                System.Threading.Thread.Sleep(500);
                var desktop = ui.Invoke(() => new NativeDesktop(ui.Form, false));
                var inside = Tuple.Create(new Rectangle(120, 130, 50, 40), false);
                // Of four rectangles the duplicate counts once, the box at 450, 350 is cut to 50
                // by 50, and the one at 0, 0 lies outside the form and is dropped, so two surfaces
                // result.
                int count = ui.Invoke(() => desktop.SetOverlayRects(new[] { inside, inside, Tuple.Create(new Rectangle(450, 350, 100, 100), true), Tuple.Create(new Rectangle(0, 0, 50, 50), false) }));
                Assert.Equal(2, count);
                var first = ui.Invoke(() => Handles(desktop));
                var bounds = ui.Invoke(() => ((IEnumerable)desktop.Diagnostics()["overlays"]).Cast<Dictionary<string, object>>().Select(o => (int[])o["bounds"]).ToArray());
                Assert.Equal(new[] { 120, 130, 50, 40 }, bounds[0]);
                Assert.Equal(new[] { 450, 350, 50, 50 }, bounds[1]);
                // With one new rectangle the first surface keeps its handle, so an existing
                // surface is reused, while an empty list leaves no surfaces at all.
                Assert.Equal(1, ui.Invoke(() => desktop.SetOverlayRects(new[] { Tuple.Create(new Rectangle(200, 200, 10, 10), true) })));
                Assert.Equal(first[0], ui.Invoke(() => Handles(desktop))[0]);
                Assert.Equal(0, ui.Invoke(() => desktop.SetOverlayRects(new Tuple<Rectangle, bool>[0])));
                Assert.Empty(ui.Invoke(() => Handles(desktop)));
                ui.Invoke(() => { desktop.Dispose(); return 0; });
            }
        }

        [Fact]
        public void WorkAreaReservesAndReleasesEdges() {
            using (var ui = new FormThread()) {
                var desktop = ui.Invoke(() => new NativeDesktop(ui.Form, false));
                // SetWorkArea takes top, right, bottom, left and returns the edges it reserved;
                // setting top back to 0 releases that edge while left stays at 12.
                Assert.Equal(new[] { 40, 0, 0, 12 }, ui.Invoke(() => desktop.SetWorkArea(40, 0, 0, 12)));
                Assert.Equal(new[] { 0, 0, 0, 12 }, ui.Invoke(() => desktop.SetWorkArea(0, 0, 0, 12)));
                // The last request is kept under workArea.requested, named by edge.
                var diagnostics = ui.Invoke(() => Program.Json.Serialize(desktop.Diagnostics()["workArea"]));
                Assert.Contains("\"requested\":{\"top\":0,\"right\":0,\"bottom\":0,\"left\":12}", diagnostics);
                ui.Invoke(() => { desktop.Dispose(); return 0; });
                // After Dispose a request reserves nothing and every edge comes back 0.
                Assert.Equal(new[] { 0, 0, 0, 0 }, ui.Invoke(() => desktop.SetWorkArea(40, 0, 0, 0)));
            }
        }

        [Fact]
        public void WorkAreaEdgesKeepOrderAndRejectBadValues() {
            // Edges come back as top, right, bottom, left whatever the key order in the JSON,
            // missing edges read as 0, and 12.0 counts as a whole number while 12.5 and a string
            // do not.
            Assert.Equal(new[] { 40, 0, 12, 3 }, MainForm.ReadWorkAreaEdges(Json("{\"left\":3,\"bottom\":12.0,\"top\":40}")));
            Assert.Equal("Pixelzahl muss ganzzahlig sein.", Assert.Throws<InvalidOperationException>(() => MainForm.ReadWorkAreaEdges(Json("{\"top\":12.5}"))).Message);
            Assert.Throws<InvalidOperationException>(() => MainForm.ReadWorkAreaEdges(Json("{\"right\":\"40\"}")));
        }
    }
}
