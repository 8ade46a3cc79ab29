/*
 * Runs the live admin window: a WebView2 controller page, an admin chat panel, a toolbar and a
 * status line, and it drives a second window shown to customers. When the form is first shown, the
 * customer window is placed, shown and initialized, and then Init starts chat polling and loads
 * the controller page with an injected script that posts turn messages back. Web messages, chat
 * callbacks and navigation events all update shared state: the current turn id and nickname, the
 * sound gate, the customer window and the admin chat list. The shutdown flag is set when this form
 * closes. It lets the customer window really close and stops queued chat and status updates from
 * touching the controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;

internal sealed class ControllerForm : Form
{
    private readonly WebView2 browser = new WebView2();
    private readonly CustomerForm customer = new CustomerForm();
    private readonly Label status = new Label();
    private readonly Button show = new Button();
    private readonly AdminChatPanel adminChat = new AdminChatPanel();
    /// <summary>
    /// Set only in this form's FormClosing handler. The customer window's closing handler, the
    /// practice button and the delegates queued by OnChat and ChatStatus all read it.
    /// </summary>
    private bool shutdown;
    /// <summary>
    /// Replaced by the connect dialog or by Init, and each replacement disposes the previous client
    /// first. It is disposed when this form closes.
    /// </summary>
    private YouTubeChat youtube;
    /// <summary>
    /// The last turn given to the customer window and the admin chat. A turn message with the same
    /// id and nickname starts nothing, so the turn's start time is kept.
    /// </summary>
    private string activeTurn;
    private string activeNickname;
    /// <summary>
    /// Observe decides whether the chime plays for a turn id, and Reset clears it on logout or on
    /// navigation to an account page.
    /// </summary>
    private readonly OrderSoundGate liveSoundGate = new OrderSoundGate();
    private readonly OrderSound liveSound = new OrderSound();

    internal ControllerForm()
    {
        Text = "데모샵 라이브 관리자";
        ClientSize = new Size(440, 740);
        MinimumSize = new Size(360, 560);
        BackColor = Color.FromArgb(17, 17, 17);
        ForeColor = Color.White;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        var icon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "control.ico");
        if (File.Exists(icon)) Icon = new Icon(icon);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 68, Padding = new Padding(8), BackColor = Color.FromArgb(36, 29, 41) };
        show.Text = "고객용 창 숨기기";
        show.AutoSize = true;
        // The customer window is placed again before it is shown, because this form may have moved
        // since it was last placed.
        show.Click += (sender, e) =>
        {
            if (customer.Visible) customer.Hide();
            else
            {
                PlaceCustomer();
                customer.Show();
                customer.BringToFront();
            }
        };
        // The label follows the real visibility, so hides that don't come from this button, such
        // as a closed customer window or practice mode, also update it.
        customer.VisibleChanged += (sender, e) => show.Text = customer.Visible ? "고객용 창 숨기기" : "고객용 창 보기";
        var pin = new CheckBox { Text = "항상 위", AutoSize = true, Margin = new Padding(12, 7, 0, 0) };
        pin.CheckedChanged += (sender, e) => TopMost = pin.Checked;
        bar.Controls.Add(show);
        bar.Controls.Add(pin);
        var connect = new Button { Text = "채팅 연결 설정", AutoSize = true };
        connect.Click += (sender, e) =>
        {
            using (var dialog = new Form
            {
                Text = "YouTube 채팅 연결", ClientSize = new Size(390, 155),
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false
            })
            {
                var label = new Label { Text = "YouTube API 키를 입력하세요. 이 Windows 계정에 암호화 저장됩니다.", Left = 12, Top = 12, Width = 365, Height = 32 };
                var input = new TextBox { Left = 12, Top = 49, Width = 365, UseSystemPasswordChar = true };
                var result = new Label { Left = 12, Top = 80, Width = 365, Height = 25 };
                var save = new Button { Text = "저장 및 연결", Left = 260, Top = 112, Width = 117 };
                // The key is saved before anything else. If saving or starting the client throws,
                // the dialog stays open, shows the error line and keeps the typed key for another
                // try.
                save.Click += (a, b) =>
                {
                    try
                    {
                        YouTubeChat.SaveKey(input.Text.Trim());
                        input.Clear();
                        if (youtube != null) youtube.Dispose();
                        youtube = new YouTubeChat(OnChat, ChatStatus);
                        // Run is started without being awaited, so the dialog closes at once and
                        // polling reports through OnChat and ChatStatus.
                        Task run = youtube.Run();
                        dialog.Close();
                    }
                    catch { result.Text = "API 키 형식과 저장 권한을 확인해 주세요."; }
                };
                var help = new LinkLabel { Text = "발급키 확인하기", Left = 12, Top = 119, Width = 130 };
                help.LinkClicked += (a, b) => YouTubeChat.OpenKeyPage();
                dialog.Controls.AddRange(new Control[] { label, input, result, save, help });
                dialog.ShowDialog(this);
            }
        };
        bar.Controls.Add(connect);
        var practice = new Button { Text = "연습 모드", AutoSize = true };
        practice.Click += (sender, e) =>
        {
            // The customer window is hidden while the modal practice form runs. The finally block
            // shows it again only if it was visible before and this form isn't closing.
            bool wasVisible = customer.Visible;
            customer.Hide();
            try { using (var rehearsal = new PracticeForm()) rehearsal.ShowDialog(this); }
            finally { if (wasVisible && !shutdown) customer.Show(); }
        };
        bar.Controls.Add(practice);
        var volume = new Button { Text = "띵동 볼륨", AutoSize = true };
        volume.Click += (sender, e) =>
        {
            using (var dialog = new Form
            {
                Text = "띵동 볼륨", ClientSize = new Size(430, 130), StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false
            })
            {
                var slider = OrderSound.Slider();
                slider.Left = 10; slider.Top = 10;
                dialog.Controls.Add(slider);
                var test = new Button { Text = "소리 확인", Left = 16, Top = 77, Width = 110 };
                test.Click += (a, b) =>
                {
                    // Plays the same sound object used for turn chimes, so the test matches the
                    // live volume. A failure only changes the status line.
                    try { liveSound.Play(); }
                    catch { status.Text = "알림음 파일을 확인해 주세요."; }
                };
                dialog.Controls.Add(test);
                dialog.ShowDialog(this);
            }
        };
        bar.Controls.Add(volume);

        browser.Dock = DockStyle.Fill;
        browser.DefaultBackgroundColor = BackColor;
        status.Dock = DockStyle.Bottom;
        status.Height = 28;
        status.Padding = new Padding(8, 4, 0, 0);
        status.Text = "송출 창: 데모샵 · 창을 드래그해서 옮길 수 있어요.";
        status.Font = new Font("Malgun Gothic", 9f);
        // The browser is added first because WinForms lays out docked controls starting from the
        // last one added. The status line and the toolbar claim their edges first, and Fill gets
        // the space that remains.
        Controls.Add(browser);
        Controls.Add(adminChat);
        Controls.Add(bar);
        Controls.Add(status);
        customer.FormClosing += (sender, e) =>
        {
            // A user close is turned into a hide, so the one CustomerForm instance is kept and
            // reused. It only really closes once shutdown is set.
            if (!shutdown) { e.Cancel = true; customer.Hide(); }
        };
        FormClosing += (sender, e) =>
        {
            // shutdown must be true before customer.Close, or the customer window's closing
            // handler would cancel the close.
            shutdown = true;
            liveSound.Dispose();
            if (youtube != null) youtube.Dispose();
            customer.Close();
        };
        // The customer window is initialized before the admin browser. An exception from either
        // Init shows the warning and leaves the admin page unloaded.
        Shown += async (sender, e) =>
        {
            try
            {
                PlaceCustomer();
                customer.Show();
                await customer.Init();
                await Init();
            }
            catch
            {
                status.Text = "실행 실패: 인터넷 연결과 WebView2 설치를 확인해 주세요.";
                MessageBox.Show(this, "진행 창을 열지 못했습니다. 인터넷 연결과 Microsoft Edge WebView2 Runtime 설치 상태를 확인해 주세요.",
                    "데모샵 라이브", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        // Runs after every control has been added to the form.
        BroadcastRenderer.ConfigureAdmin(this);
        RaffleBridge.Attach(this, browser);
    }

    private void PlaceCustomer()
    {
        // The position comes from this form's bounds, the working area of the screen that holds
        // this form and the customer window's current size.
        customer.Bounds = LivePolicy.CustomerBounds(Bounds, Screen.FromControl(this).WorkingArea, customer.Size);
    }

    /// <summary>
    /// YouTubeChat may call this off the UI thread, so the work is queued with BeginInvoke. Without
    /// a window handle nothing can be queued, and the call returns.
    /// </summary>
    private void OnChat(string id, string nickname, string authorId, DateTimeOffset published, string text)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(new Action(delegate
        {
            // shutdown is checked again here, because the form can start closing between queueing
            // and running.
            if (!shutdown)
            {
                customer.ReceiveChat(id, nickname, authorId, published, text);
                // The admin panel repaints only when Add reports that the lines changed. This keeps
                // repeated chat ids from causing redraws.
                if (adminChat.Chat.Add(id, nickname, authorId, published, text)) adminChat.Invalidate();
            }
        })); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Uses the same marshalling as OnChat. InvalidOperationException covers a handle destroyed
    /// between the check and BeginInvoke.
    /// </summary>
    private void ChatStatus(string text)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(new Action(delegate
        {
            if (!shutdown) status.Text = text;
        })); }
        catch (InvalidOperationException) { }
    }

    private async Task Init()
    {
        // Chat polling starts before WebView2 is ready and is not awaited. Chat can therefore
        // arrive before the page loads, and a failure inside Run does not reach the Shown catch. A
        // client that the connect dialog started meanwhile is disposed first, as the dialog does.
        if (youtube != null) youtube.Dispose();
        youtube = new YouTubeChat(OnChat, ChatStatus);
        Task youtubeStarting = youtube.Run();
        // A null browser folder makes WebView2 use the installed runtime. The user data folder
        // comes from LivePolicy.Data for the admin side.
        var environment = await CoreWebView2Environment.CreateAsync(null, LivePolicy.Data("Admin"));
        await browser.EnsureCoreWebView2Async(environment);
        // The status bar, DevTools, default context menus and password autosave are turned off
        // before the first navigation.
        browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
        browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
        browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        browser.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
        // The injected script only acts on /live or /live.html. The first part wraps fetch to post
        // "zalviria-turn-pending" before a move request, on a network error and on a non-OK queue
        // response. On success it posts the current id and first nickname. The last part wraps
        // fetch again to redraw the full waiting list.
        await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
            @"(()=>{if(!/^\/live(?:\.html)?$/.test(location.pathname))return;const original=window.fetch;window.fetch=async function(input,options){const url=typeof input==='string'?input:input.url;const isQueue=/\/rpc\/admin_live_(?:queue|move|set_nickname)(?:\?|$)/.test(url);if(isQueue&&/admin_live_move/.test(url))chrome.webview.postMessage('zalviria-turn-pending');let response;try{response=await original.apply(this,arguments);}catch(error){if(isQueue)chrome.webview.postMessage('zalviria-turn-pending');throw error;}if(isQueue&&!response.ok)chrome.webview.postMessage('zalviria-turn-pending');if(isQueue&&response.ok){try{const body=await response.clone().json();const q=body.queue||body;chrome.webview.postMessage('zalviria-turn:'+JSON.stringify({id:q.current_id,nickname:q.customers?.[0]?.nickname||''}));}catch{}}return response;};})();;(()=>{if(!/^\/live(?:\.html)?$/.test(location.pathname))return;const install=()=>{if(document.getElementById('zalviria-native-compact'))return;const style=document.createElement('style');style.id='zalviria-native-compact';style.textContent='html{overflow-y:scroll!important;scrollbar-gutter:stable}::-webkit-scrollbar{width:14px!important;display:block!important}::-webkit-scrollbar-track{background:#302638}::-webkit-scrollbar-thumb{background:#b29bbe;border:3px solid #302638;border-radius:8px}.broadcast-settings,.live-download{display:none!important}.controller{padding:12px!important}.controller header{padding-bottom:8px!important}.live-title{margin-top:10px!important}#current-name{margin:4px 0 8px!important}.nickname-settings{margin:8px 0!important}.live-actions{margin-top:10px!important}.live-actions button{padding:10px 12px!important}#move-status{margin:4px 0!important;min-height:18px!important}.next-preview{padding-top:8px!important}';document.head.appendChild(style);};if(document.readyState==='loading')document.addEventListener('DOMContentLoaded',install,{once:true});else install();})();;(() => {
  if (!/^\/live(?:\.html)?$/.test(location.pathname)) return;
  let latest = null, signature = '';
  function draw(data) {
    latest = data;
    const panel = document.querySelector('#live-panel');
    if (!panel || panel.hidden || !Array.isArray(data.customers)) return;
    let host = document.getElementById('zalviria-waiting');
    if (!host) {
      host = document.createElement('section'); host.id = 'zalviria-waiting';
      const title = document.createElement('h3'); title.textContent = '대기 고객 전체';
      title.style.cssText = 'font-size:15px;margin:10px 0';
      const list = document.createElement('ol'); list.id = 'zalviria-waiting-list';
      list.tabIndex = 0; list.setAttribute('aria-label', '대기 고객 전체 목록');
      list.style.cssText = 'overflow-y:scroll;max-height:280px;min-height:64px;margin:0;padding:0;list-style:none;scrollbar-gutter:stable';
      host.append(title, list); panel.append(host);
      const next = document.querySelector('.next-preview'); if (next) next.style.display='none';
    }
    const list = host.querySelector('ol'), waiting = data.customers.slice(1);
    const stamp = JSON.stringify([waiting.map(c=>[c.id,c.nickname]),data.waiting_count]);
    if (stamp === signature) return;
    signature = stamp;
    const old = list.scrollTop, fragment = document.createDocumentFragment();
    waiting.forEach((c,i)=>{
      const row=document.createElement('li');
      row.style.cssText='padding:9px 8px;border-top:1px solid #44394b;overflow-wrap:anywhere';
      row.textContent=(i+1)+'번째 대기 · '+(c.nickname || '이름 없음');
      fragment.append(row);
    });
    if (!waiting.length) { const row=document.createElement('li'); row.textContent='대기 고객이 없습니다.'; fragment.append(row); }
    const expected=Math.max(0,Number(data.waiting_count || 0)-1);
    if(expected>waiting.length) {
      const note=document.createElement('li');
      note.textContent='전체 대기 '+expected+'명 중 서버에서 '+waiting.length+'명만 전달됐습니다. 전체 목록 API 확인이 필요합니다.';
      fragment.append(note);
    }
    list.replaceChildren(fragment); list.scrollTop=old;
  }
  const previous=window.fetch;
  window.fetch=async function(input,options) {
    const response=await previous.apply(this,arguments);
    const url=typeof input==='string'?input:input.url;
    if(/\/rpc\/admin_live_(?:queue|move|set_nickname)(?:\?|$)/.test(url) && response.ok) {
      try { const body=await response.clone().json(); draw(body.queue || body); } catch (_) {}
    }
    return response;
  };
  document.addEventListener('DOMContentLoaded',()=>{if(latest)draw(latest);},{once:true});
})();
");
        // Runs for every navigation, including the first one and redirects.
        browser.CoreWebView2.NavigationStarting += (sender, e) =>
        {
            // A navigation that LivePolicy.Site rejects is cancelled, so the controller page stays
            // loaded.
            if (!LivePolicy.Site(e.Uri))
            {
                e.Cancel = true;
                status.Text = "외부 페이지는 이 진행 창에서 열지 않습니다.";
            }
            else if (new Uri(e.Uri).AbsolutePath.StartsWith("/account"))
            {
                // Logout lands here, even if the server response omits the
                // explicit native logout message.
                activeTurn = null; activeNickname = null;
                // The turn is reset on both sides. The chat is started with no turn and then
                // cleared, and the panel is redrawn.
                liveSoundGate.Reset();
                customer.Wait();
                adminChat.Chat.Start(null, null, DateTimeOffset.UtcNow);
                adminChat.Chat.Clear();
                adminChat.Invalidate();
            }
        };
        // Every new-window request is handled and no browser window opens. Only an overlay source
        // brings the customer window forward, and the tickets page gets its own window.
        browser.CoreWebView2.NewWindowRequested += (sender, e) =>
        {
            e.Handled = true;
            if (LivePolicy.OverlaySource(e.Uri))
            {
                PlaceCustomer();
                if (!customer.Visible) customer.Show();
                customer.BringToFront();
            }
        };
        // Handlers run in the order they were added, so this one runs after Handled is already
        // true.
        browser.CoreWebView2.NewWindowRequested += JallalorTicketsWindow.Open;
        browser.CoreWebView2.DownloadStarting += (sender, e) =>
        {
            // Every download is cancelled. Only that one ZIP path on the site is handed to the
            // shell, which opens the URL in the default browser. Any other download is silently
            // dropped.
            e.Cancel = true;
            string source = e.DownloadOperation.Uri;
            // The account/download page uses the hosted ZIP. Native launching
            // never executes the untrusted local DownloadsFolder file.
            if (LivePolicy.Site(source) && new Uri(source).AbsolutePath == "/downloads/dralerio-windows.zip")
            {
                try
                {
                    Process.Start(new ProcessStartInfo(source) { UseShellExecute = true });
                    status.Text = "브라우저에서 프로그램 다운로드를 열었습니다.";
                }
                catch { status.Text = "홈페이지에서 프로그램을 다운로드해 주세요."; }
            }
        };
        browser.CoreWebView2.WebMessageReceived += (sender, receivedMessage) =>
        {
            // Messages from sources that ControllerSource doesn't accept are ignored.
            // TryGetWebMessageAsString throws for non-string messages, and those are dropped too.
            if (!LivePolicy.ControllerSource(receivedMessage.Source)) return;
            string message;
            try { message = receivedMessage.TryGetWebMessageAsString(); }
            catch { return; }
            if (message == "zalviria-logout")
            {
                // Matches the account-navigation reset, so logout behaves the same whether the
                // message or the navigation arrives first.
                activeNickname = null;
                liveSoundGate.Reset();
                customer.Wait();
                adminChat.Chat.Clear();
                adminChat.Chat.Start(null, null, DateTimeOffset.UtcNow);
                adminChat.Invalidate();
                activeTurn = null;
            }
            else if (message == "zalviria-turn-pending")
            {
                // The injected script posts this before a move and after a failed queue request.
                // activeTurn is cleared, so the next turn message counts as new even when the id
                // is the same: pending, then id 7 again, gives null != "7", and the turn restarts.
                customer.BeginTurn(null, null, DateTimeOffset.UtcNow);
                adminChat.Chat.Start(null, null, DateTimeOffset.UtcNow);
                activeTurn = null;
            }
            else if (message != null && message.StartsWith("zalviria-turn:", StringComparison.Ordinal))
            {
                try
                {
                    // Substring(14) skips the 14-character "zalviria-turn:" prefix, so the
                    // deserializer sees the JSON object that follows it.
                    var turn = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(message.Substring(14));
                    // A JSON null id stays null, and a number becomes its text, so 42 becomes
                    // "42". A missing key throws, and the outer catch drops the whole message.
                    string id = turn["id"] == null ? null : turn["id"].ToString();
                    string nickname = turn["nickname"].ToString();
                    // The chime is decided by the gate alone, separately from the change test
                    // below.
                    if (liveSoundGate.Observe(id))
                    {
                        try { liveSound.Play(); }
                        catch { status.Text = "알림음 파일을 확인해 주세요."; }
                    }
                    // A new nickname with the same id also restarts the turn, with a new start
                    // time.
                    if (activeTurn != id || activeNickname != nickname)
                    {
                        activeTurn = id; activeNickname = nickname;
                        // One timestamp is used for both, so the customer window and the admin
                        // chat agree on when the turn began.
                        DateTimeOffset now = DateTimeOffset.UtcNow;
                        customer.BeginTurn(id, nickname, now);
                        adminChat.Chat.Start(id, nickname, now);
                    }
                }
                catch { }
            }
            else if (message != null && message.StartsWith("zalviria-overlay:", StringComparison.Ordinal))
            {
                // The text after the prefix reaches the customer window only if LivePolicy.Key
                // accepts it.
                string key = message.Substring("zalviria-overlay:".Length);
                if (LivePolicy.Key(key)) customer.Connect(key);
            }
        };
        browser.CoreWebView2.NavigationCompleted += (sender, loaded) =>
        {
            // A failed load only updates the status line and does not retry.
            if (!loaded.IsSuccess)
            {
                status.Text = "연결하지 못했습니다. 창을 다시 열어 주세요.";
                return;
            }
            // Landing on the site root or an index page, for example after signing in, is sent
            // back to the live page.
            Uri source = browser.Source;
            if (source != null && LivePolicy.Site(source.ToString())
                && (source.AbsolutePath == "/" || source.AbsolutePath == "/index" || source.AbsolutePath == "/index.html"))
                browser.CoreWebView2.Navigate("https://broadcast.example/live.html?native=1");
        };
        // Called after every handler is attached, so the first navigation and the first messages
        // are already handled.
        browser.CoreWebView2.Navigate("https://broadcast.example/live.html?native=1");
    }
}
