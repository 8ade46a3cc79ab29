/// <summary>
/// Runs a practice session over a fixed queue of three practice customers, driving a separate
/// overlay form and a chat history panel, and plays a chime when the current order changes. The
/// rename, previous and next buttons change the queue, and each accepted change goes through
/// RefreshTurn. RefreshTurn rewrites the labels, sends the current and next names to the overlay,
/// restarts the history chat and asks the sound gate whether the order id changed. Once the form is
/// shown, a timer adds one practice chat line every 1.1 seconds to both the overlay and the history
/// while the automatic box is checked and a current customer exists. Closing the form disposes the
/// timer, the player and the overlay.
/// </summary>
internal sealed class PracticeForm : System.Windows.Forms.Form
{
    private readonly CustomerForm overlay;
    private readonly AdminChatPanel history;
    private readonly PracticeQueue queue;
    private readonly OrderSoundGate gate;
    private readonly OrderSound sound;
    private readonly System.Windows.Forms.Timer timer;
    private readonly System.Windows.Forms.Label current;
    private readonly System.Windows.Forms.Label info;
    private readonly System.Windows.Forms.TextBox alias;
    private readonly System.Windows.Forms.CheckBox automatic;
    private readonly System.Windows.Forms.CheckBox audible;
    /// <summary>
    /// Running message counter that is never reset, so message ids stay unique across customers and
    /// the text keeps cycling; for example, count 9 picks (9-1)%8 = 0, the first message again.
    /// </summary>
    private int count;

    internal PracticeForm()
    {
        overlay = new CustomerForm(); history = new AdminChatPanel(); queue = new PracticeQueue();
        gate = new OrderSoundGate(); sound = new OrderSound(); timer = new System.Windows.Forms.Timer();
        current = new System.Windows.Forms.Label(); info = new System.Windows.Forms.Label();
        alias = new System.Windows.Forms.TextBox(); automatic = new System.Windows.Forms.CheckBox(); audible = new System.Windows.Forms.CheckBox();
        Text = "valtevio 라이브 · 연습 모드"; ClientSize = new System.Drawing.Size(460, 760);
        BackColor = System.Drawing.Color.FromArgb(24, 20, 29); ForeColor = System.Drawing.Color.White;
        Font = new System.Drawing.Font("Malgun Gothic", 10); StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        System.Windows.Forms.FlowLayoutPanel root = new System.Windows.Forms.FlowLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill, FlowDirection=System.Windows.Forms.FlowDirection.TopDown, WrapContents=false, AutoScroll=true, Padding=new System.Windows.Forms.Padding(16)};
        root.Controls.Add(new System.Windows.Forms.Label{Text="연습 모드 · 실제 주문과 연결되지 않습니다.", Width=420, Height=32});
        current.Width=420; current.Height=72; root.Controls.Add(current);
        root.Controls.Add(new System.Windows.Forms.Label{Text="유튜브 채팅을 찾을 방송용 닉네임", Width=420, Height=28});
        alias.Width=320; alias.MaxLength=80; root.Controls.Add(alias);
        System.Windows.Forms.Button rename = new System.Windows.Forms.Button{Text="닉네임 적용", AutoSize=true};
        // Rename rejects blank text, text over 80 characters, or the state with no current
        // customer, and then nothing updates. Only the display name changes; queue.Author, which
        // the timer posts chat under, stays the same.
        rename.Click += delegate { if (queue.Rename(alias.Text)) { RefreshTurn(); info.Text = "방송용 이름만 수정했습니다. 실제 채팅 이름과 같아야 표시됩니다."; } }; root.Controls.Add(rename);
        System.Windows.Forms.FlowLayoutPanel actions = new System.Windows.Forms.FlowLayoutPanel{Width=420, Height=45};
        System.Windows.Forms.Button back = new System.Windows.Forms.Button{Text="이전 고객", Width=125, Height=36};
        System.Windows.Forms.Button next = new System.Windows.Forms.Button{Text="다음 고객", Width=125, Height=36};
        // Move refuses to go below 0 or past names.Length, and the index equal to the length is
        // the valid "no customer" state.
        back.Click += delegate { if (queue.Move(-1)) RefreshTurn(); }; next.Click += delegate { if (queue.Move(1)) RefreshTurn(); };
        actions.Controls.Add(back); actions.Controls.Add(next); root.Controls.Add(actions);
        automatic.Text = "연습 채팅 자동 생성"; automatic.Checked = true; automatic.AutoSize = true; root.Controls.Add(automatic);
        audible.Text = "순서 변경 알림음"; audible.Checked = true; audible.AutoSize = true; root.Controls.Add(audible);
        // The slider edits the static OrderSound.Volume that Play reads, and it saves each change.
        root.Controls.Add(OrderSound.Slider());
        System.Windows.Forms.Button sample = new System.Windows.Forms.Button{Text="소리 확인", AutoSize=true};
        // The sample button skips both the audible checkbox and the gate, so it always tries to
        // play.
        sample.Click += delegate { Play(); }; root.Controls.Add(sample);
        info.Width=420; info.Height=60; root.Controls.Add(info); Controls.Add(root); Controls.Add(history);
        timer.Interval = 1100;
        timer.Tick += delegate {
            // Id is null once the queue has moved past the last customer, so no chat is generated
            // then.
            if (!automatic.Checked || queue.Id == null) return;
            // Pre-incrementing makes the first id practice-message-1, and count-1 starts the
            // message index at 0.
            System.DateTimeOffset now = System.DateTimeOffset.UtcNow; string id = "practice-message-" + (++count);
            string text = queue.Messages[(count - 1) % queue.Messages.Length];
            // The overlay and the history get the same id, author, channel and timestamp, so they
            // record the same message.
            overlay.ReceiveChat(id, queue.Author, "practice-channel-" + queue.Index, now, text);
            history.Chat.Add(id, queue.Author, "practice-channel-" + queue.Index, now, text);
            history.Invalidate();
        };
        // RefreshTurn runs before timer.Start, so history.Chat.Start comes before the first Add.
        // The first gate observation of practice-order-0 returns true, so the chime plays at
        // startup if audible is checked.
        Shown += delegate { overlay.Bounds = LivePolicy.CustomerBounds(Bounds, System.Windows.Forms.Screen.FromControl(this).WorkingArea, overlay.Size); overlay.Show(); RefreshTurn(); timer.Start(); };
        // The overlay is never added to Controls, so it is disposed here explicitly along with the
        // timer and the sound.
        FormClosed += delegate { timer.Dispose(); sound.Dispose(); overlay.Dispose(); };
    }

    private void Play()
    {
        // Any failure, such as a missing file or an InvalidDataException from Scale, becomes a
        // message in the info label instead of escaping the event handler.
        try { sound.Play(); }
        catch { info.Text = "알림음 파일을 확인해 주세요."; }
    }

    private void RefreshTurn()
    {
        current.Text = "현재순서: " + queue.Name + "\n" + queue.Item + "\n다음순서: " + queue.Next;
        // The alias box is disabled when there is no current customer, since Rename would reject
        // the input anyway.
        alias.Text = queue.Id == null ? "" : queue.Name; alias.Enabled = queue.Id != null;
        info.Text = queue.Author == null ? "이전 고객을 누르면 다시 연습할 수 있어요." : "연습 유튜브 이름: " + queue.Author + " · 틀린 이름으로 바꾸면 채팅이 멈춥니다.";
        overlay.Practice(queue.Id, queue.Name, queue.Next);
        history.Chat.Start(queue.Id, queue.Name, System.DateTimeOffset.UtcNow); history.Invalidate();
        // Observe runs before the checkbox test, so the gate records the id even while muted.
        // Re-checking the box, or a rename that keeps the same Id, does not replay the chime.
        if (gate.Observe(queue.Id) && audible.Checked) Play();
    }
}
