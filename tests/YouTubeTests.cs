/*
 * Runs YouTubeChat and the --check-youtube switch against YouTube Data API requests answered by
 * the test service, with a key saved in the program's data folder. Helpers start or end a
 * broadcast and post chat messages with the same key. Each test puts the previous key file back
 * when it is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// YouTubeChat as the program uses it, against the YouTube stand-in (stubs/youtube/start.sh).
/// </summary>
public class YouTubeTests : IDisposable
{
    /// <summary>
    /// Falls back to a fixed key when the variable is unset.
    /// </summary>
    private static readonly string Key = Environment.GetEnvironmentVariable("YOUTUBE_STANDIN_KEY") ?? "AIzaStandIn-0000000000000000000000000000";
    private static readonly string KeyFile = LivePolicy.Data("youtube-key.bin");
    /// <summary>
    /// xUnit makes one instance per test, so the key file is read before each test and restored by
    /// Dispose after it.
    /// </summary>
    private readonly byte[] saved = File.Exists(KeyFile) ? File.ReadAllBytes(KeyFile) : null;

    /// <summary>
    /// Puts the key file back, so that the controller that the other tests keep open does not
    /// stream chat, whose gRPC threads would keep the run from ending.
    /// </summary>
    public void Dispose()
    {
        if (saved == null) File.Delete(KeyFile); else File.WriteAllBytes(KeyFile, saved);
    }

    private static string Post(string path, string json)
    {
        using (var http = new HttpClient())
        {
            http.DefaultRequestHeaders.Add("X-Goog-Api-Key", Key);
            var response = http.PostAsync("https://www.googleapis.com/youtube/v3/" + path, new StringContent(json, Encoding.UTF8, "application/json")).Result;
            return response.Content.ReadAsStringAsync().Result;
        }
    }

    /// <summary>
    /// Starts a broadcast unless one is live, and gives its chat id.
    /// </summary>
    private static string LiveChat()
    {
        string answer = Post("liveBroadcasts/transition?broadcastStatus=live", "");
        // The offset of 14 is the length of the quoted key, colon and opening quote, so the slice
        // runs from the id's first character to its closing quote.
        int start = answer.IndexOf("\"liveChatId\":\"") + 14;
        return answer.Substring(start, answer.IndexOf('"', start) - start);
    }

    private static void Say(string chat, string author, string channel, string text)
    {
        // The JSON is joined as text without escaping, so the arguments must not contain quotes or
        // backslashes.
        Post("liveChat/messages?part=snippet", "{\"snippet\":{\"liveChatId\":\"" + chat + "\",\"type\":\"textMessageEvent\",\"textMessageDetails\":{\"messageText\":\""
            + text + "\"}},\"authorDetails\":{\"displayName\":\"" + author + "\",\"channelId\":\"" + channel + "\"}}");
    }

    private static bool Until(Func<bool> condition)
    {
        // Checks every 100 ms for up to 20 s, then gives the result of one last check.
        for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(100);
        return condition();
    }

    [Fact]
    public void ChatReachesTheCallbackInOrder()
    {
        YouTubeChat.SaveKey(Key);
        // The random tag picks out this run's messages from anything else in the same live chat.
        string chat = LiveChat(), tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        var lines = new List<string>();
        // The callback may run on other threads, so the list is locked on every access.
        using (var youtube = new YouTubeChat((id, name, channel, published, text) => { lock (lines) lines.Add(name + "/" + channel + ": " + text); }, status => { }))
        {
            Task run = youtube.Run();
            Say(chat, "고객A", "UCa", tag + " 1");
            Say(chat, "고객B", "UCb", tag + " 2");
            Say(chat, "고객A", "UCa", tag + " 3");
            Func<string[]> mine = () => { lock (lines) return lines.Where(line => line.Contains(tag)).ToArray(); };
            Assert.True(Until(() => mine().Length == 3));
            // The three messages must arrive in the order they were posted, with each author's
            // channel id.
            Assert.Equal(new[] { "고객A/UCa: " + tag + " 1", "고객B/UCb: " + tag + " 2", "고객A/UCa: " + tag + " 3" }, mine());
        }
    }

    [Fact]
    public void CheckYouTubeReportsKeyAndStream()
    {
        string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "youtube-check.txt");
        LiveChat();
        YouTubeChat.SaveKey(Key);
        // With a live broadcast and a valid key, the first report line confirms the API and the
        // channel, and the second records the gRPC response.
        Assert.Equal(0, StartTests.Main("--check-youtube"));
        string[] lines = File.ReadAllLines(report);
        Assert.Equal("YouTube API OK; channel=Example Streamer", lines[0]);
        Assert.StartsWith("gRPC runtime/TLS response: NotFound (", lines[1]);
        File.Delete(KeyFile);
        StartTests.Main("--check-youtube");
        // Without a key file, both report lines read key missing.
        Assert.Equal(new[] { "key missing", "key missing" }, File.ReadAllLines(report));
        // A malformed key is refused before anything is written, so no key file exists afterwards.
        Assert.Throws<ArgumentException>(() => YouTubeChat.SaveKey("AIza-too-short"));
        Assert.False(File.Exists(KeyFile));
        YouTubeChat.SaveKey("AIza" + new string('x', 36));
        StartTests.Main("--check-youtube");
        // A key of the right shape that the service does not accept is reported with its 400
        // status.
        Assert.Equal("YouTube API check failed: YouTube 400", File.ReadAllLines(report)[0]);
    }

    [Fact]
    public void EndOfBroadcastEndsTheStreamAndTheSearchStartsAgain()
    {
        YouTubeChat.SaveKey(Key);
        LiveChat();
        var statuses = new List<string>();
        Func<string[]> seen = () => { lock (statuses) return statuses.ToArray(); };
        using (var youtube = new YouTubeChat((id, name, channel, published, text) => { }, status => { lock (statuses) statuses.Add(status); }))
        {
            try
            {
                Task run = youtube.Run();
                Assert.True(Until(() => seen().Contains("채팅: 연결됨")));
                // Only statuses after the connection are compared. Ending the broadcast must give
                // exactly the checking status followed by the waiting status.
                int connected = seen().Length;
                Post("liveBroadcasts/transition?broadcastStatus=complete", "");
                Assert.True(Until(() => seen().Skip(connected).Contains("채팅: 방송 대기 중")));
                Assert.Equal(new[] { "채팅: 방송 확인 중", "채팅: 방송 대기 중" }, seen().Skip(connected).ToArray());
            }
            finally { LiveChat(); }
        }
    }
}
