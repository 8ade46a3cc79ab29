/*
 * Handles a WebView2 popup request by opening one separate form for a live-tickets page, but only
 * for an HTTPS address on one of three listed hosts with one of two paths. A static field holds
 * the open form, so later requests only raise it, and closing the form clears it. The form's own
 * WebView2 shares the sender's environment, stays on the requested host and paths, and swallows
 * further popups.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

public static class JallalorTicketsWindow
{
    private static Form tickets;

    public static async void Open(object sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        Uri uri;

        bool valid =
            Uri.TryCreate(e.Uri, UriKind.Absolute, out uri)
            && uri.Scheme == "https"
            && (uri.Host == "ticketdesk.example" || uri.Host == "www.ticketdesk.example" || uri.Host == "ticketdesk-preview.example")
            && (uri.AbsolutePath == "/live-tickets" || uri.AbsolutePath == "/live-tickets.html");

        // A rejected request leaves Handled false, so WebView2 falls back to its default popup
        // behavior.
        if (!valid)
        {
            return;
        }

        e.Handled = true;

        if (tickets != null && !tickets.IsDisposed)
        {
            tickets.Show();
            tickets.BringToFront();
            return;
        }

        CoreWebView2 core = sender as CoreWebView2;

        if (core == null)
        {
            return;
        }

        Form window = new Form();

        window.Text = "새봄마켓 · 대기표";
        window.Size = new Size(540, 800);
        window.MinimumSize = new Size(340, 400);
        window.StartPosition = FormStartPosition.CenterScreen;
        window.BackColor = Color.FromArgb(17, 17, 17);
        // Set before any await, so a second request during initialization reuses this form instead
        // of creating another.
        tickets = window;

        WebView2 web = new WebView2();

        web.Dock = DockStyle.Fill;

        window.Controls.Add(web);
        window.FormClosed += delegate(object closedSender, FormClosedEventArgs closedEventArgs)
        {
            tickets = null;
            web.Dispose();
        };
        window.Show();

        try
        {
            await web.EnsureCoreWebView2Async(core.Environment);

            // The form may be closed while initializing; its FormClosed handler has then already
            // disposed the control.
            if (window.IsDisposed)
            {
                return;
            }

            web.CoreWebView2.NavigationStarting += delegate(object navSender, CoreWebView2NavigationStartingEventArgs navEventArgs)
            {
                Uri target;

                // The host is compared with the host of the opening request, captured in uri.
                bool allowed =
                    Uri.TryCreate(navEventArgs.Uri, UriKind.Absolute, out target)
                    && target.Scheme == "https"
                    && target.Host == uri.Host
                    && (target.AbsolutePath == "/live-tickets" || target.AbsolutePath == "/live-tickets.html");

                if (!allowed)
                {
                    navEventArgs.Cancel = true;
                }
            };

            web.CoreWebView2.NewWindowRequested += delegate(object newWindowSender, CoreWebView2NewWindowRequestedEventArgs newWindowEventArgs)
            {
                newWindowEventArgs.Handled = true;
            };

            // The query and fragment are dropped, and a /live-tickets request still loads
            // /live-tickets.html.
            web.CoreWebView2.Navigate(uri.GetLeftPart(UriPartial.Authority) + "/live-tickets.html");
        }
        catch
        {
            // On failure, the browser control is replaced by a message label.
            if (!window.IsDisposed)
            {
                web.Dispose();

                window.Controls.Add(new Label
                {
                    Dock = DockStyle.Fill,
                    Text = "대기표 연결을 확인해 주세요. 창을 닫고 다시 열어 주세요.",
                    ForeColor = Color.White,
                    TextAlign = ContentAlignment.MiddleCenter
                });
            }
        }
    }
}
