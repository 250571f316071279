/*
 * Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms) where there is no
 * Windows: only the members the desktop host calls. It has no renderer; it paints the current
 * page's title and address (and "lädt …" while a page loads) on its background colour.
 */
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        private Color defaultBackgroundColor = Color.White;

        public WebView2() {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        /// <summary>
        /// Null until EnsureCoreWebView2Async has run.
        /// </summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// Stored only: the painted text keeps its size.
        /// </summary>
        public double ZoomFactor { get; set; } = 1.0;

        public Color DefaultBackgroundColor {
            get { return defaultBackgroundColor; }
            set { defaultBackgroundColor = value; Invalidate(); }
        }

        /// <summary>
        /// Creates the browser once, with the control's handle, since its events are posted to the
        /// control's UI thread; later calls find it ready. Without an environment a default one is
        /// created.
        /// </summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 != null) return;
            if (environment == null) environment = await CoreWebView2Environment.CreateAsync();
            if (CoreWebView2 != null) return;
            if (!IsHandleCreated) CreateHandle();
            CoreWebView2 = new CoreWebView2(this);
        }

        /// <summary>
        /// Title above address, centred; a fully transparent background colour is painted opaque.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            Color background = Color.FromArgb(255, defaultBackgroundColor);
            e.Graphics.Clear(background);
            CoreWebView2 core = CoreWebView2;
            if (core == null) return;
            string text = core.DocumentTitle.Length > 0 ? core.DocumentTitle + "\n" + core.Source : core.Source;
            if (core.IsLoading) text += "\nlädt …";
            Color foreground = background.GetBrightness() < 0.5f ? Color.White : Color.Black;
            TextRenderer.DrawText(e.Graphics, text, Font, ClientRectangle, foreground,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
    }
}
