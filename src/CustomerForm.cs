/*
 * Shows the current turn's customer name, the next name and recent chat lines as a panel bitmap
 * painted at the bottom of the window. A WebView2 overlay is docked above the panel. Every change
 * to the turn or the chat goes through Redraw, which renders a fresh bitmap with the static Render
 * and stores it in image for OnPaint. Init must finish before Connect, because Connect uses
 * view.CoreWebView2, which stays null until EnsureCoreWebView2Async has run. Wait undoes Connect's
 * resize and clears the turn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// The window that the broadcast captures: the current turn's panel, with the overlay page above
/// it once a key connects.
/// </summary>
internal sealed class CustomerForm : Form
{
    /// <summary>
    /// Height of the overlay strip. Connect adds it to the panel's 188, giving a 428-pixel client
    /// area, and Wait removes it again.
    /// </summary>
    private const int OverlayHeight = 240;
    private readonly WebView2 view = new WebView2();
    private readonly TurnChat chat = new TurnChat(4, false);
    private string name;
    private string next;
    /// <summary>
    /// The panel that OnPaint draws. The form owns it: Redraw replaces it and disposes the previous
    /// one.
    /// </summary>
    private Bitmap image;

    internal CustomerForm()
    {
        Text = "데모샵 라이브 송출 화면";
        ClientSize = new Size(356, 188);
        BackColor = Color.FromArgb(17, 17, 17);
        StartPosition = FormStartPosition.Manual;
        var icon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "display.ico");
        if (File.Exists(icon)) Icon = new Icon(icon);
        DoubleBuffered = true;
        view.Dock = DockStyle.Top;
        view.Height = OverlayHeight;
        view.Visible = false;
        Controls.Add(view);
        // Rendering here makes sure image is set before the first paint, since OnPaint
        // dereferences it without a null check.
        Redraw();
    }

    /// <summary>
    /// A 356×188 ARGB image: a rounded, dark, translucent panel on a fully transparent background,
    /// with the current and next names and up to four chat lines.
    /// </summary>
    internal static Bitmap Render(string name, string next, IList<string> lines = null)
    {
        // Render reads no form state, and the caller owns and must dispose the returned bitmap.
        var bitmap = new Bitmap(356, 188, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bitmap))
        using (var panel = new GraphicsPath())
        using (var title = new Font("Malgun Gothic", 14f, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var body = new Font("Malgun Gothic", 13f, GraphicsUnit.Pixel))
        using (var fill = new SolidBrush(Color.FromArgb(200, 24, 20, 29)))
        {
            g.Clear(Color.Transparent);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // Four quarter circles of diameter 32 sit at the corners of the box from (6,6) to
            // (350,182); 318+32 = 350 and 150+32 = 182. CloseFigure joins them with straight
            // edges, so a 6-pixel transparent margin stays all round. The fill's alpha of 200
            // keeps the panel translucent.
            panel.AddArc(6, 6, 32, 32, 180, 90);
            panel.AddArc(318, 6, 32, 32, 270, 90);
            panel.AddArc(318, 150, 32, 32, 0, 90);
            panel.AddArc(6, 150, 32, 32, 90, 90);
            panel.CloseFigure();
            g.FillPath(fill, panel);
            g.DrawString(name == null ? "현재순서: 다음 고객을 기다리고 있어요" : "현재순서: " + name, title, Brushes.White, 20, 16);
            if (next != null) g.DrawString("다음순서: " + next, body, Brushes.Gainsboro, 20, 40);
            // Only the newest lines are shown. With 6 lines, count is 4 and lines[2] to lines[5]
            // are drawn at y 72, 98, 124 and 150. The last box ends at 174, inside the panel's
            // bottom edge at 182.
            int count = lines == null ? 0 : Math.Min(4, lines.Count);
            for (int i = 0; i < count; i++)
                g.DrawString(lines[lines.Count - count + i], body, Brushes.White, new RectangleF(20, 72 + i * 26, 316, 24));
        }
        return bitmap;
    }

    internal void BeginTurn(string id, string nickname, DateTimeOffset time)
    {
        // A null next means Render skips the next-customer line.
        Turn(id, nickname, null, time);
    }

    internal void Practice(string id, string name, string next)
    {
        Turn(id, name, next, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The fields and the chat are reset before Redraw, so the render reads the new turn's name and
    /// its (restarted) chat lines together.
    /// </summary>
    private void Turn(string id, string name, string next, DateTimeOffset time)
    {
        this.name = name;
        this.next = next;
        chat.Start(id, name, time);
        Redraw();
    }

    /// <summary>
    /// The panel is redrawn only when the chat's lines changed.
    /// </summary>
    internal void ReceiveChat(string id, string nickname, string authorId, DateTimeOffset published, string text)
    {
        if (chat.Add(id, nickname, authorId, published, text)) Redraw();
    }

    internal void Wait()
    {
        // The window shrinks back to the bare panel. The null name then makes Render show the
        // waiting text.
        view.Visible = false;
        ClientSize = new Size(356, 188);
        Turn(null, null, null, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The view keeps its own profile, opens only the overlay page and refuses new windows.
    /// </summary>
    internal async Task Init()
    {
        var environment = await CoreWebView2Environment.CreateAsync(null, LivePolicy.Data("Customer"));
        await view.EnsureCoreWebView2Async(environment);
        view.CoreWebView2.Settings.IsStatusBarEnabled = false;
        view.CoreWebView2.Settings.AreDevToolsEnabled = false;
        view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        view.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
        // Every navigation goes through this check, including Connect's own. An overlay address
        // that LivePolicy.OverlaySource rejects leaves the view on its previous page.
        view.CoreWebView2.NavigationStarting += (sender, e) =>
        {
            if (!LivePolicy.OverlaySource(e.Uri)) e.Cancel = true;
        };
        view.CoreWebView2.NewWindowRequested += (sender, e) => e.Handled = true;
    }

    internal void Connect(string key)
    {
        // The key travels only in the URL fragment after '#'. The view must already exist, so Init
        // has to have completed first.
        view.CoreWebView2.Navigate("https://broadcast.example/live-overlay.html#" + key);
        view.Visible = true;
        // The panel stays at the bottom after growing, because OnPaint places it at
        // ClientSize.Height minus the image height: 428 - 188 = 240, just under the overlay.
        ClientSize = new Size(356, 188 + OverlayHeight);
        Invalidate();
    }

    private void Redraw()
    {
        // The old bitmap is disposed only after the new one is stored. If Render throws, image
        // still holds a usable bitmap and is never left pointing at a disposed one.
        Bitmap old = image;
        image = Render(name, next, chat.Lines);
        if (old != null) old.Dispose();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // With no overlay the client height is 188 and the panel is drawn at y 0; with the overlay
        // it is drawn at y 240.
        e.Graphics.DrawImage(image, 0, ClientSize.Height - image.Height, image.Width, image.Height);
    }
}
