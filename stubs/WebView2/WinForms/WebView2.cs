// WebView2 stand-in: the WinForms control without a browser engine. It makes its CoreWebView2 on
// request and paints the URL it is on.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        public Uri Source
        {
            get { return CoreWebView2 == null || CoreWebView2.Source == "about:blank" ? null : new Uri(CoreWebView2.Source); }
        }

        /// <summary>
        /// Completes synchronously and raises CoreWebView2InitializationCompleted before returning,
        /// unlike the real asynchronous start.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return Task.CompletedTask;
            CoreWebView2 = new CoreWebView2(environment ?? new CoreWebView2Environment());
            CoreWebView2.SourceChanged += Invalidate;
            CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(null));
            return Task.CompletedTask;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) StandInPage.Remove(CoreWebView2);
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Paints the URL as gray text where the real control renders the page.
            TextRenderer.DrawText(e.Graphics, CoreWebView2 == null ? "" : CoreWebView2.Source, Font, ClientRectangle, Color.Gray,
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
    }
}
