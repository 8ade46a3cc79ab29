// YouTube stand-in: a small working replacement for the parts of YouTube that YouTubeChat calls,
// written from what YouTubeChat and ChatWire send and read. It serves HTTPS on 127.0.0.1:443 with
// HTTP/1.1 and HTTP/2: the Data API's channels, search and videos lookups, the chat insert and the
// broadcast transition over REST, and the live chat's StreamList over raw gRPC framing. It holds one
// API key, one channel and its broadcasts, and keeps real state.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Server.Kestrel.Core;

// Shares one Studio, built at start-up with a first live broadcast, across all routes after a
// middleware that checks the API key. REST transitions end the current broadcast or open the next
// numbered one, and chat inserts append to the broadcast matching their chat id. StreamList
// replays those messages from a page offset and polls every 200 ms until that broadcast has ended.
string key = Environment.GetEnvironmentVariable("YOUTUBE_STANDIN_KEY");
string certificate = Environment.GetEnvironmentVariable("YOUTUBE_STANDIN_PFX");
var studio = new Studio(Environment.GetEnvironmentVariable("YOUTUBE_STANDIN_HANDLE") ?? "examplestreamer",
    Environment.GetEnvironmentVariable("YOUTUBE_STANDIN_TITLE") ?? "Example Streamer");

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen =>
{
    listen.Protocols = HttpProtocols.Http1AndHttp2;
    listen.UseHttps(X509CertificateLoader.LoadPkcs12FromFile(certificate, ""));
}));
var app = builder.Build();

// As the real API: no key is 403, a wrong key 400 for REST; gRPC answers UNAUTHENTICATED.
app.Use(async (context, next) =>
{
    string given = context.Request.Headers["X-Goog-Api-Key"].FirstOrDefault() ?? context.Request.Query["key"].FirstOrDefault();
    if (given == key) { await next(); return; }
    if (context.Request.ContentType?.StartsWith("application/grpc") == true) { Grpc.Fail(context, 16, "API key not valid."); return; }
    context.Response.StatusCode = given == null ? 403 : 400;
    await context.Response.WriteAsJsonAsync(Rest.Error(context.Response.StatusCode, given == null ? "The request is missing a valid API key." : "API key not valid. Please pass a valid API key."));
});

// Every handler here ignores the part parameter and returns fixed fields, whereas the real Data
// API requires part and fills in only the parts asked for.
app.MapGet("/youtube/v3/channels", (string forHandle) => Rest.Items(studio.Handle == forHandle?.TrimStart('@')
    ? new JsonObject { ["kind"] = "youtube#channel", ["id"] = studio.ChannelId, ["snippet"] = new JsonObject { ["title"] = studio.Title } } : null));

app.MapGet("/youtube/v3/search", (string channelId, string eventType) =>
{
    Broadcast live = studio.Live;
    return Rest.Items(channelId == studio.ChannelId && eventType == "live" && live != null
        ? new JsonObject { ["kind"] = "youtube#searchResult", ["id"] = new JsonObject { ["kind"] = "youtube#video", ["videoId"] = live.VideoId } } : null);
});

app.MapGet("/youtube/v3/videos", (string id) =>
{
    Broadcast found = studio.Find(b => b.VideoId == id);
    if (found == null) return Rest.Items(null);
    // The real API adds actualEndTime once a broadcast is over; this stub only drops
    // activeLiveChatId.
    var details = new JsonObject { ["actualStartTime"] = found.Started.ToString("o") };
    if (!found.Ended) details["activeLiveChatId"] = found.ChatId;
    return Rest.Items(new JsonObject { ["kind"] = "youtube#video", ["id"] = found.VideoId, ["liveStreamingDetails"] = details });
});

app.MapPost("/youtube/v3/liveChat/messages", async (HttpContext context) =>
{
    JsonNode body = await JsonNode.ParseAsync(context.Request.Body);
    string chatId = (string)body?["snippet"]?["liveChatId"], text = (string)body?["snippet"]?["textMessageDetails"]?["messageText"];
    Broadcast chat = studio.Find(b => b.ChatId == chatId);
    if (chat == null) return Results.Json(Rest.Error(404, "liveChatNotFound"), statusCode: 404);
    if (string.IsNullOrEmpty(text)) return Results.Json(Rest.Error(400, "messageTextMissing"), statusCode: 400);
    // The author comes from the request body and the call needs only the API key; the real insert
    // requires OAuth and sets the author from the signed-in channel.
    ChatMessage message = chat.Add((string)body["authorDetails"]?["displayName"] ?? "", (string)body["authorDetails"]?["channelId"] ?? "", text);
    if (message == null) return Results.Json(Rest.Error(403, "liveChatEnded"), statusCode: 403);
    return Results.Json(new JsonObject
    {
        ["kind"] = "youtube#liveChatMessage", ["id"] = message.Id,
        ["snippet"] = new JsonObject { ["liveChatId"] = chatId, ["publishedAt"] = message.Published.ToString("o"), ["displayMessage"] = text },
        ["authorDetails"] = new JsonObject { ["displayName"] = message.Author, ["channelId"] = message.Channel }
    });
});

app.MapPost("/youtube/v3/liveBroadcasts/transition", (string broadcastStatus) =>
{
    // The id parameter is ignored and the latest broadcast is changed; the real transition
    // requires OAuth and a broadcast id, and also accepts testing, which this stub rejects with
    // 400.
    if (broadcastStatus == "complete") studio.End();
    else if (broadcastStatus == "live") studio.Start();
    else return Results.Json(Rest.Error(400, "invalidTransition"), statusCode: 400);
    Broadcast latest = studio.Latest;
    return Results.Json(new JsonObject { ["kind"] = "youtube#liveBroadcast", ["id"] = latest.VideoId,
        ["status"] = new JsonObject { ["lifeCycleStatus"] = latest.Ended ? "complete" : "live" },
        ["snippet"] = new JsonObject { ["liveChatId"] = latest.ChatId } });
});

app.MapPost("/youtube.api.v3.V3DataLiveChatMessageService/StreamList", context => Grpc.StreamList(context, studio));

app.Run();

sealed record ChatMessage(string Id, string Author, string Channel, string Text, DateTimeOffset Published);

sealed class Broadcast(int number)
{
    public readonly string VideoId = "standin-video-" + number, ChatId = "standin-chat-" + number;
    public readonly DateTimeOffset Started = DateTimeOffset.UtcNow;
    public readonly List<ChatMessage> Messages = new();
    public bool Ended;
    public DateTimeOffset EndedAt;

    public ChatMessage Add(string author, string channel, string text)
    {
        lock (Messages)
        {
            if (Ended) return null;
            var message = new ChatMessage(ChatId + "-message-" + (Messages.Count + 1), author, channel, text, DateTimeOffset.UtcNow);
            Messages.Add(message);
            return message;
        }
    }
}

sealed class Studio
{
    public readonly string Handle, Title, ChannelId = "UCstandin" + Guid.NewGuid().ToString("N")[..13];
    private readonly List<Broadcast> broadcasts = new();

    public Studio(string handle, string title) { Handle = handle; Title = title; Start(); }

    public Broadcast Latest { get { lock (broadcasts) return broadcasts[^1]; } }
    public Broadcast Live { get { Broadcast latest = Latest; return latest.Ended ? null : latest; } }
    public Broadcast Find(Func<Broadcast, bool> match) { lock (broadcasts) return broadcasts.FirstOrDefault(match); }

    public void Start() { lock (broadcasts) if (broadcasts.Count == 0 || broadcasts[^1].Ended) broadcasts.Add(new Broadcast(broadcasts.Count + 1)); }

    public void End()
    {
        Broadcast live = Live;
        if (live != null) lock (live.Messages) { live.Ended = true; live.EndedAt = DateTimeOffset.UtcNow; }
    }
}

static class Rest
{
    public static JsonObject Items(JsonObject item) => new JsonObject { ["kind"] = "youtube#listResponse", ["items"] = item == null ? new JsonArray() : new JsonArray(item) };

    public static JsonObject Error(int code, string message) => new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };
}

/// <summary>
/// StreamList over gRPC's own framing: each message is a 1-byte compression flag, a 4-byte
/// big-endian length and the protobuf bytes; the status goes in the trailers.
/// </summary>
static class Grpc
{
    public static void Fail(HttpContext context, int status, string message)
    {
        context.Response.ContentType = "application/grpc";
        context.Response.Headers["grpc-status"] = status.ToString();
        context.Response.Headers["grpc-message"] = Uri.EscapeDataString(message);
    }

    public static async Task StreamList(HttpContext context, Studio studio)
    {
        var body = new MemoryStream();
        await context.Request.Body.CopyToAsync(body);
        byte[] frame = body.ToArray();
        if (frame.Length < 5) { Fail(context, 13, "missing request message"); return; }
        Dictionary<int, string> request = Read(frame[5..]);
        Broadcast chat = studio.Find(b => b.ChatId == request.GetValueOrDefault(1));
        if (chat == null) { Fail(context, 5, "The live chat that you are trying to retrieve cannot be found."); return; }
        int next = int.TryParse(request.GetValueOrDefault(99), out int page) ? page : 0;
        context.Response.ContentType = "application/grpc";
        try
        {
            for (bool first = true; ; first = false)
            {
                ChatMessage[] batch; bool ended; DateTimeOffset endedAt;
                lock (chat.Messages) { batch = chat.Messages.Skip(next).ToArray(); ended = chat.Ended; endedAt = chat.EndedAt; }
                if (first || batch.Length > 0 || ended)
                {
                    next += batch.Length;
                    var response = new MemoryStream();
                    foreach (ChatMessage message in batch)
                        Put(response, 1007, Message(
                            Text(101, message.Id),
                            Field(2, Message(Text(4, message.Published.ToString("o")), Text(16, message.Text))),
                            Field(3, Message(Text(103, message.Author), Text(10101, message.Channel)))));
                    Put(response, 100602, Encoding.UTF8.GetBytes(next.ToString()));
                    if (ended) Put(response, 2, Encoding.UTF8.GetBytes(endedAt.ToString("o")));
                    byte[] bytes = response.ToArray(), header = { 0, (byte)(bytes.Length >> 24), (byte)(bytes.Length >> 16), (byte)(bytes.Length >> 8), (byte)bytes.Length };
                    await context.Response.Body.WriteAsync(header.Concat(bytes).ToArray(), context.RequestAborted);
                    await context.Response.Body.FlushAsync(context.RequestAborted);
                }
                if (ended) break;
                await Task.Delay(200, context.RequestAborted);
            }
            context.Response.AppendTrailer("grpc-status", "0");
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Keeps the length-delimited fields, first value of each; varint and fixed fields are skipped.
    /// </summary>
    static Dictionary<int, string> Read(byte[] data)
    {
        var fields = new Dictionary<int, string>();
        for (int p = 0; p < data.Length;)
        {
            ulong tag = Number(data, ref p);
            switch (tag & 7)
            {
                case 0: Number(data, ref p); break;
                case 1: p += 8; break;
                case 5: p += 4; break;
                case 2:
                    int length = (int)Number(data, ref p);
                    fields.TryAdd((int)(tag >> 3), Encoding.UTF8.GetString(data, p, length));
                    p += length;
                    break;
                default: throw new InvalidDataException();
            }
        }
        return fields;
    }

    static ulong Number(byte[] data, ref int p)
    {
        ulong value = 0;
        for (int shift = 0; ; shift += 7)
        {
            byte b = data[p++];
            value |= (ulong)(b & 0x7F) << shift;
            if (b < 0x80) return value;
        }
    }

    static void Put(Stream stream, int field, byte[] value)
    {
        foreach (ulong n in new[] { (ulong)field << 3 | 2, (ulong)value.Length })
            for (ulong v = n; ; v >>= 7)
            {
                if (v < 0x80) { stream.WriteByte((byte)v); break; }
                stream.WriteByte((byte)(v & 0x7F | 0x80));
            }
        stream.Write(value);
    }

    static (int, byte[]) Field(int field, byte[] value) => (field, value);
    static (int, byte[]) Text(int field, string value) => (field, Encoding.UTF8.GetBytes(value));

    static byte[] Message(params (int Field, byte[] Value)[] fields)
    {
        var stream = new MemoryStream();
        foreach (var (field, value) in fields) Put(stream, field, value);
        return stream.ToArray();
    }
}
