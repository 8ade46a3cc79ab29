/*
 * Runs a desktop live-broadcast controller, or one of several headless modes picked by the first
 * argument: a chat connectivity check, an overlay preview render, or a self-test whose exit code
 * names the first failed check. Normal runs are guarded by a named mutex so only one controller
 * runs per session, except practice builds, which skip that guard. ChatWire encodes chat requests
 * and decodes responses in the protobuf wire format; the self-test round-trips one request through
 * it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

static class Program {
    [STAThread]
    static int Main(string[] args) {
        // Adds TLS 1.2 to the already enabled protocols with OR, rather than replacing them.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        if (args.Length > 0 && args[0] == "--check-youtube") {
            // The callbacks do nothing here. The two checks run synchronously through GetResult,
            // and their results are written one per line to a text file beside the executable.
            using (YouTubeChat yt = new YouTubeChat((a, b, c, d, e) => { }, x => { }))
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "youtube-check.txt"), yt.Check().GetAwaiter().GetResult()
                    + Environment.NewLine + yt.CheckStreaming().GetAwaiter().GetResult());
            return 0;
        }
        if (args.Length > 0 && args[0] == "--render-preview") {
            using (Bitmap b = CustomerForm.Render("소이픽친구", "인형좋아", new[] {
                "소이픽친구: 네~ 저 왔어요!",
                "소이픽친구: 가운데 인형 골라 주세요",
                "소이픽친구: 보라색이요 ㅎㅎ",
                "소이픽친구: 감사합니다~" }))
                b.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "overlay-preview.png"), System.Drawing.Imaging.ImageFormat.Png);
            return 0;
        }
        if (args.Length > 0 && args[0] == "--self-test") return SelfTest();
        // Only the name before the final extension is tested, so an executable named like
        // "x.practice.exe" opens the practice form without taking the single-instance mutex.
        if (Path.GetFileNameWithoutExtension(Application.ExecutablePath).EndsWith(".practice")) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new PracticeForm());
            return 0;
        }
        bool first;
        // first is false when another process already owns this name, so this instance shows a
        // notice and exits with 0.
        using (Mutex one = new Mutex(true, @"Local\DraleRioController_v1", out first)) {
            if (!first) {
                MessageBox.Show("이미 소이픽 라이브가 실행 중입니다. 작업 표시줄의 진행 창을 확인해 주세요.", "소이픽 라이브");
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Unlike the renamed-executable route, "--practice" may appear in any position and
            // still holds the mutex.
            if (Array.IndexOf(args, "--practice") >= 0) Application.Run(new PracticeForm());
            else Application.Run(new ControllerForm());
        }
        return 0;
    }

    /// <summary>
    /// Each check returns its own nonzero code, so a failing exit code identifies the check. The
    /// order below decides which code wins when several checks fail.
    /// </summary>
    private static int SelfTest() {
        if (!PracticeTests.Run()) return 13;
        TurnChat restarted = new TurnChat(4, false);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        restarted.Start("same", "wrong", now); restarted.Start("same", "right", now);
        if (!restarted.Add("fix", "right", now, "ok")) return 14;
        // Capacity 10: after turn B starts, the old ten lines stay, yet a late line from the
        // previous author is refused. Adding b1 then pushes out "old 1", leaving "old 2" first and
        // "second: new" last.
        TurnChat interleaved = new TurnChat(10, true);
        DateTimeOffset ibase = DateTimeOffset.UtcNow;
        interleaved.Start("A", "first", ibase);
        for (int i = 1; i <= 10; i++) interleaved.Add("a" + i, "first", ibase, "old " + i);
        interleaved.Start("B", "second", ibase.AddSeconds(1));
        if (interleaved.Lines.Count != 10
            || interleaved.Add("late", "first", ibase.AddSeconds(2), "late old author")) return 11;
        interleaved.Add("b1", "second", ibase.AddSeconds(2), "new");
        if (interleaved.Lines.Count != 10 || interleaved.Lines[0] != "first: old 2"
            || interleaved.Lines[9] != "second: new") return 12;
        Dictionary<int, List<byte[]>> call = ChatWire.Read(ChatWire.Request("sample-chat", "resume"));
        if (ChatWire.Text(call, 1) != "sample-chat" || ChatWire.Text(call, 99) != "resume"
            || call[100].Count != 3) return 9;
        TurnChat cross = new TurnChat(4, false);
        DateTimeOffset now2 = DateTimeOffset.UtcNow;
        // The test expects a second channel using the same author name to empty the lines and make
        // the first channel's later messages refused too.
        cross.Start("one", "same", now2); cross.Add("a", "same", "channel-a", now2, "hello");
        cross.Add("b", "same", "channel-b", now2, "other");
        if (cross.Lines.Count != 0 || cross.Add("c", "same", "channel-a", now2, "again")) return 10;
        TurnChat mixed = new TurnChat(4, false);
        DateTimeOffset t = DateTimeOffset.UtcNow;
        // A message older than the turn start, or from another author, must be refused. With
        // capacity 4, six adds leave "채팅 3" through "채팅 6", and re-adding id "6" is refused as a
        // duplicate.
        mixed.Start("turn1", "고객", t); if (mixed.Add("old", "고객", t.AddSeconds(-1), "이전 채팅")
            || mixed.Add("other", "다른 고객", t, "다른 사람")) return 6;
        for (int i = 1; i <= 6; i++) mixed.Add(i.ToString(), "고객", t.AddSeconds(i), "채팅 " + i);
        if (mixed.Lines.Count != 4 || mixed.Lines[0] != "고객: 채팅 3"
            || mixed.Lines[3] != "고객: 채팅 6" || mixed.Add("6", "고객", t.AddSeconds(7), "중복")) return 7;
        mixed.Start("turn2", "고객", t.AddSeconds(8));
        if (mixed.Lines.Count != 0) return 8;
        using (Bitmap pixels = CustomerForm.Render("예시", "다음")) {
            if (!BroadcastRenderer.VerifyAlpha(pixels)) return 5;
        }
        Rectangle oddDisplay = new Rectangle(0, 0, 1920, 1080);
        Rectangle oddBox = LivePolicy.CustomerBounds(new Rectangle(600, 200, 440, 580),
            oddDisplay, new Size(356, 188));
        // The placed box must fit on the display and start no further left than x=1040. A display
        // at negative coordinates is checked too.
        if (!oddDisplay.Contains(oddBox) || oddBox.Left < 1520 - 480) return 3;
        Rectangle negativeDisplay = new Rectangle(-1920, 0, 1920, 1080);
        Rectangle negativeBox = LivePolicy.CustomerBounds(new Rectangle(-500, 200, 440, 580),
            negativeDisplay, new Size(356, 188));
        if (!negativeDisplay.Contains(negativeBox)) return 4;
        // Host-suffix lookalikes and plain http must fail. A key passes only at exactly 64
        // characters, so 63 characters or a trailing newline fails.
        if (!LivePolicy.ControllerSource("https://zalviria.pages.dev/live?native=1")
            || LivePolicy.ControllerSource("https://zalviria.pages.dev/account")
            || LivePolicy.Site("https://zalviria.pages.dev.evil.example/live")
            || LivePolicy.Site("http://zalviria.pages.dev/live")
            || !LivePolicy.OverlaySource("https://zalviria.pages.dev/live-overlay.html#x")
            || LivePolicy.OverlaySource("https://zalviria.pages.dev/live")
            || !LivePolicy.Key(new string('a', 64)) || LivePolicy.Key(new string('a', 63))
            || LivePolicy.Key(new string('a', 64) + "\n")) return 1;
        // Code 2 means one of these files is missing beside the executable.
        foreach (string resource in new[] { "Microsoft.Web.WebView2.Core.dll",
            "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "control.ico", "display.ico" })
            if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, resource))) return 2;
        return 0;
    }
}
internal static class ChatWire {
    /// <summary>
    /// Reads a base-128 varint: each byte adds its low 7 bits, least significant group first, until
    /// a byte without the 0x80 flag. For example, 0x96 0x01 gives 22 + 1·128 = 150. Running out of
    /// data or passing 10 bytes throws.
    /// </summary>
    internal static ulong Number(byte[] data, ref int p) {
        ulong v = 0;
        for (int shift = 0; shift < 64; shift += 7) {
            if (p >= data.Length) throw new InvalidDataException();
            byte b = data[p++];
            v |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) return v;
        }
        throw new InvalidDataException();
    }
    internal static Dictionary<int, List<byte[]>> Read(byte[] data) {
        var map = new Dictionary<int, List<byte[]>>();
        int p = 0;
        while (p < data.Length) {
            ulong key = Number(data, ref p);
            // The key packs field number and wire type as field<<3 | type.
            int f = (int)(key >> 3), w = (int)(key & 7);
            if (f == 0) throw new InvalidDataException();
            if (w == 2) {
                // Only length-delimited fields (type 2) are kept, grouped by field number in
                // arrival order. A length beyond int range throws OverflowException from checked.
                int n = checked((int)Number(data, ref p));
                if (n < 0 || n > data.Length - p) throw new InvalidDataException();
                byte[] b = new byte[n];
                Buffer.BlockCopy(data, p, b, 0, n);
                p += n;
                if (!map.ContainsKey(f)) map[f] = new List<byte[]>();
                map[f].Add(b);
            }
            else if (w == 0) Number(data, ref p);
            else if (w == 1) p += 8;
            else if (w == 5) p += 4;
            else throw new InvalidDataException();
            // Fixed-size skips move p without bounds checks, so an overrun is caught here.
            if (p > data.Length) throw new InvalidDataException();
        }
        return map;
    }
    internal static byte[] Bytes(Dictionary<int, List<byte[]>> f, int id) {
        // Returns only the first occurrence of a repeated field, and an empty array when the field
        // is absent.
        return f.ContainsKey(id) ? f[id][0] : new byte[0];
    }
    internal static string Text(Dictionary<int, List<byte[]>> f, int id) {
        return Encoding.UTF8.GetString(Bytes(f, id));
    }
    private static void PutNumber(Stream stream, ulong n) {
        while (n > 0x7F) { stream.WriteByte((byte)(n & 0x7F | 0x80)); n >>= 7; }
        stream.WriteByte((byte)n);
    }
    /// <summary>
    /// Field keys use wire type 2, so field 1 encodes as 0x0A and field 99 as 794, which is 0x9A
    /// 0x06. Field 100 is written three times, which is why the self-test expects three entries. A
    /// null or empty chat or page is left out entirely.
    /// </summary>
    internal static byte[] Request(string chat, string page) {
        using (MemoryStream s = new MemoryStream()) {
            var fields = new[] { new KeyValuePair<int, string>(1, chat), new KeyValuePair<int, string>(99, page),
                new KeyValuePair<int, string>(100, "id"), new KeyValuePair<int, string>(100, "snippet"),
                new KeyValuePair<int, string>(100, "authorDetails") };
            foreach (var f in fields) {
                if (string.IsNullOrEmpty(f.Value)) continue;
                byte[] b = Encoding.UTF8.GetBytes(f.Value);
                PutNumber(s, (ulong)(f.Key << 3 | 2));
                PutNumber(s, (ulong)b.Length);
                s.Write(b, 0, b.Length);
            }
            return s.ToArray();
        }
    }
}
