/*
 * Checks the controller window end to end by playing the live page's messages, navigations and
 * window requests through the local WebView2 port, then reading the forms' private fields by
 * reflection on the UI thread. All tests share one ControllerForm and its CustomerForm, so state
 * carries from test to test. Each test therefore begins by sending its own turn or an empty
 * message, which first sends the page back to the live URL. Ui's port and message-loop setup must
 * be in place before the form makes its views.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

/// <summary>
/// One controller for the whole run, as the program makes it, with the page played through the
/// WebView2 stand-in.
/// </summary>
internal static class Controller
{
    internal const string Live = "https://broadcast.example/live.html?native=1";
    /// <summary>
    /// Touching Ui first runs its static constructor, which sets the port before the form creates
    /// any view, so the page side can be played.
    /// </summary>
    internal static readonly ControllerForm Form = Ui.Run(() => { var form = new ControllerForm(); form.Show(); return form; });
    internal static readonly CustomerForm Customer = Ui.Field<CustomerForm>(Form, "customer");

    static Controller()
    {
        // Waits up to 200 × 50 ms = 10 s for the live page to be listed, but does not fail when it
        // never appears.
        for (int i = 0; i < 200 && !Ui.Views().Contains("view " + Live); i++) Thread.Sleep(50);
    }

    /// <summary>
    /// Every view under the site root is sent back to the live URL first. The message is then
    /// posted only to views whose address starts with that live URL, so it always arrives as from
    /// the live page.
    /// </summary>
    internal static string Say(string message)
    {
        Ui.Play("navigate", Live, "https://broadcast.example/");
        return Ui.Play("message", message, Live);
    }

    internal static string Shown()
    {
        // A null name is the waiting state set by Wait or by a turn with no customer.
        return Ui.Run(() => Ui.Field<string>(Customer, "name"));
    }
}

public class ControllerTests
{
    [Fact]
    public void TurnPendingAndLogoutReachTheCustomerWindow()
    {
        Controller.Say("zalviria-turn:{\"id\":\"o1\",\"nickname\":\"고객A\"}");
        Assert.Equal("고객A", Controller.Shown());
        // The same order id with a new nickname replaces the name shown.
        Controller.Say("zalviria-turn:{\"id\":\"o1\",\"nickname\":\"고객B\"}");
        Assert.Equal("고객B", Controller.Shown());
        Controller.Say("zalviria-turn-pending");
        Assert.Null(Controller.Shown());
        Controller.Say("zalviria-turn:{\"id\":\"o2\",\"nickname\":\"고객C\"}");
        Controller.Say("zalviria-logout");
        Assert.Null(Controller.Shown());
        Controller.Say("zalviria-turn:{\"id\":\"o3\",\"nickname\":\"고객D\"}");
        // After leaving the live page, the turn sent just before is no longer shown. A message
        // from the account page, which no longer matches the live URL, changes nothing.
        Ui.Play("navigate", "https://broadcast.example/account", Controller.Live);
        Assert.Null(Controller.Shown());
        Ui.Play("message", "zalviria-turn:{\"id\":\"o4\",\"nickname\":\"고객E\"}", "https://broadcast.example/");
        Assert.Null(Controller.Shown());
    }

    [Fact]
    public void OverlayKeyConnects()
    {
        var view = Ui.Field<WebView2>(Controller.Customer, "view");
        // A 63-character key leaves the overlay hidden and a 64-character key connects it. Logout
        // hides it again.
        Controller.Say("zalviria-overlay:" + new string('a', 63));
        Assert.False(Ui.Run(() => view.Visible));
        Controller.Say("zalviria-overlay:" + new string('b', 64));
        Assert.True(Ui.Run(() => view.Visible));
        Assert.Equal("https://broadcast.example/live-overlay.html#" + new string('b', 64), Ui.Run(() => view.Source.ToString()));
        Controller.Say("zalviria-logout");
        Assert.False(Ui.Run(() => view.Visible));
    }

    [Fact]
    public void ExternalNavigationIsRefused()
    {
        Controller.Say("");
        Ui.Play("navigate", "https://elsewhere.example/", Controller.Live);
        // The view is still listed on the live URL, so the outside address was cancelled and
        // explained in the status label.
        Assert.Contains(Controller.Live, Ui.Views());
        Assert.Equal("외부 페이지는 이 진행 창에서 열지 않습니다.", Ui.Run(() => Ui.Field<Label>(Controller.Form, "status").Text));
    }

    [Fact]
    public void TicketsWindowOpensOnce()
    {
        Controller.Say("");
        Ui.Play("window", "https://ticketdesk.example/live-tickets", Controller.Live);
        Ui.Play("window", "https://ticketdesk.example/live-tickets", Controller.Live);
        // Two requests for the same tickets page leave exactly one window with that title. The
        // window's view ends up on the .html page.
        Assert.Equal(1, Ui.Run(() => Application.OpenForms.Cast<Form>().Count(form => form.Text == "새봄마켓 · 대기표")));
        Assert.Contains("view https://ticketdesk.example/live-tickets.html", Ui.Views());
    }

    [Fact]
    public void SecondChannelClearsTheCustomerPanel()
    {
        Controller.Say("zalviria-turn:{\"id\":\"ord-18\",\"nickname\":\"바다\"}");
        Func<byte[]> panel = () =>
        {
            using (var png = new MemoryStream()) { Ui.Field<Bitmap>(Controller.Customer, "image").Save(png, ImageFormat.Png); return png.ToArray(); }
        };
        // The reference image is the panel just after the turn starts, with a name but no chat.
        // Panels are compared as PNG bytes.
        byte[] empty = Ui.Run(panel);
        MethodInfo chat = typeof(ControllerForm).GetMethod("OnChat", BindingFlags.Instance | BindingFlags.NonPublic);
        // The handler is called by reflection with the same nickname under two channel ids. The
        // first message changes the panel; the second, from another channel, brings it back to the
        // chat-less image.
        chat.Invoke(Controller.Form, new object[] { "m1", "바다", "UCsea", DateTimeOffset.UtcNow, "파란 인형 주세요" });
        Assert.True(Ui.Until(() => !panel().SequenceEqual(empty)));
        chat.Invoke(Controller.Form, new object[] { "m2", "바다", "UCfake", DateTimeOffset.UtcNow, "가짜 바다예요" });
        Assert.True(Ui.Until(() => panel().SequenceEqual(empty)));
    }

    [Fact]
    public void CustomerWindowHidesAndTheOverlayBringsItBack()
    {
        Controller.Say("");
        var show = Ui.Field<Button>(Controller.Form, "show");
        // Clicking the show button hides the customer window and relabels the button. A window
        // request for the overlay page shows the window again.
        Ui.Run(() => show.PerformClick());
        Assert.False(Ui.Run(() => Controller.Customer.Visible));
        Assert.Equal("고객용 창 보기", Ui.Run(() => show.Text));
        Ui.Play("window", "https://broadcast.example/live-overlay.html", Controller.Live);
        Assert.True(Ui.Run(() => Controller.Customer.Visible));
        Assert.Equal("고객용 창 숨기기", Ui.Run(() => show.Text));
    }

    [Fact]
    public void SiteRootGoesBackToTheLivePage()
    {
        Controller.Say("");
        Ui.Play("navigate", "https://broadcast.example/", Controller.Live);
        Assert.Contains("view " + Controller.Live, Ui.Views());
    }

    [Fact]
    public void VolumeSliderSavesTheChimeVolume()
    {
        string setting = LivePolicy.Data("sound-volume.txt");
        string saved = File.Exists(setting) ? File.ReadAllText(setting) : null;
        // Picks a level that differs from the current one, so saving is observable: 37, or 38 when
        // the volume is already 37.
        int level = OrderSound.Volume == 37 ? 38 : 37;
        // BeginInvoke only posts the click, so Ui.Run returns even if the handler blocks in a
        // dialog. The dialog is then found by its title.
        Ui.Run(() => Controller.Form.BeginInvoke(new Action(StartTests.Button(Controller.Form, "띵동 볼륨").PerformClick)));
        Form dialog = null;
        Assert.True(Ui.Until(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "띵동 볼륨")) != null));
        try
        {
            Ui.Run(() => StartTests.Controls(dialog).OfType<TrackBar>().Single().Value = level);
            Assert.Equal("띵동 볼륨 " + level + "%", Ui.Run(() => StartTests.Controls(dialog).OfType<Label>().Single().Text));
            // The file already holds the new level while the dialog is open, so moving the slider
            // saves at once.
            Assert.Equal(level.ToString(), File.ReadAllText(setting));
        }
        finally
        {
            Ui.Run(() => dialog.Close());
            // Restores the earlier file, or removes it when there was none.
            if (saved == null) File.Delete(setting); else File.WriteAllText(setting, saved);
        }
    }
}
