/*
 * Serves a loopback HTTP browser source whose URL carries a persisted secret token and a content
 * hash of the assets. Publish and Configure write shared state under one lock. Each poll of the
 * token-prefixed "event" path returns that state as JSON and records the poll time that Connected
 * and "status" read. Other names under the prefix are served as whitelisted static files from the
 * asset root, and index.html has its script and stylesheet links stamped with the asset version.
 * Incoming requests are accepted in a loop, and each one is answered on its own task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// The older browser source (HttpListener on port 18794) keeps a namespace of its own, so that it
// and the RaffleBrowserSource in RaffleBridge.cs compile side by side.
namespace Legacy
{
public sealed class RaffleBrowserSource : IDisposable
{
  readonly System.Net.HttpListener listener = new System.Net.HttpListener();
  readonly object gate = new object();
  readonly string root;
  readonly string token;
  readonly string session = Guid.NewGuid().ToString("N");
  /// <summary>
  /// MinValue marks "never": never published, or never polled.
  /// </summary>
  DateTime published = DateTime.MinValue;
  DateTime lastClient = DateTime.MinValue;
  string payload = "{\"clear\":true}";
  /// <summary>
  /// Incremented on every Publish so a polling page can tell new data from a repeat.
  /// </summary>
  long sequence;
  public string Url { get; private set; }
  public string AssetVersion { get; private set; }
  public bool Connected
  {
    // Before the first poll, lastClient is MinValue and the span is huge, so this stays false
    // until an event request arrives within the last three seconds.
    get { lock (gate) return (DateTime.UtcNow - lastClient).TotalSeconds < 3.0; }
  }
  public RaffleBrowserSource(string assetRoot)
  {
    root = Path.GetFullPath(assetRoot);
    using (var memory = new MemoryStream())
    using (var digest = SHA256.Create())
    {
      // The files are hashed concatenated in this fixed order, so editing any of them changes the
      // version. A missing file throws out of the constructor.
      foreach (var file in new[] { "index.html", "raffle.js", "jewel-refinement.css", "browser-source.js" })
      {
        byte[] bytes = File.ReadAllBytes(Path.Combine(root, file));
        memory.Write(bytes, 0, bytes.Length);
      }
      // Keeps the first 12 lowercase hex characters of the SHA-256 digest.
      AssetVersion = BitConverter.ToString(digest.ComputeHash(memory.ToArray()))
                       .Replace("-", "").ToLowerInvariant().Substring(0, 12);
    }
    string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalviriaLive");
    Directory.CreateDirectory(data);
    string key = Path.Combine(data, "raffle-browser-source.key");
    token = File.Exists(key) ? File.ReadAllText(key).Trim() : "";
    // A stored token is reused only if it is exactly 32 lowercase hex characters, the shape Guid
    // "N" produces. Otherwise a new one is generated and written back.
    if (token.Length != 32 || !Regex.IsMatch(token, "^[a-f0-9]+$"))
    {
      token = Guid.NewGuid().ToString("N");
      File.WriteAllText(key, token);
    }
    listener.Prefixes.Add("http://127.0.0.1:18794/");
    listener.Start();
    Url = "http://127.0.0.1:18794/" + token + "/index.html?v=" + AssetVersion;
    Task.Run(() => Listen());
  }
  public void Publish(Dictionary<string, object> value)
  {
    lock (gate) { payload = new JavaScriptSerializer().Serialize(value); published = DateTime.UtcNow; sequence++; }
  }
  public void Configure(int w, int h, int alpha)
  {
    // Each value is clamped, e.g. w=2000 gives 1200, h=100 gives 540 and alpha=10 gives 35.
    lock (gate) { width = Math.Max(400, Math.Min(1200, w)); height = Math.Max(540, Math.Min(1400, h)); opacity = Math.Max(35, Math.Min(100, alpha)); }
  }
  int width = 640; int height = 850; int opacity = 88;
  async Task Listen()
  {
    while (listener.IsListening)
    {
      System.Net.HttpListenerContext context;
      try { context = await listener.GetContextAsync(); }
      catch { break; }
      // The response task is not awaited, so one slow request does not hold up accepting the next.
      Task unused = Task.Run(() => Respond(context));
    }
  }
  void Respond(System.Net.HttpListenerContext context)
  {
    try
    {
      var request = context.Request;
      var response = context.Response;
      response.Headers["Cache-Control"] = "no-store";
      response.Headers["X-Content-Type-Options"] = "nosniff";
      response.Headers["Referrer-Policy"] = "no-referrer";
      if (request.HttpMethod != "GET" || request.Url.Host != "127.0.0.1" || !request.IsLocal)
      {
        response.StatusCode = 403; response.Close(); return;
      }
      string path = request.Url.AbsolutePath;
      string prefix = "/" + token + "/";
      if (!path.StartsWith(prefix, StringComparison.Ordinal)) { response.StatusCode = 404; response.Close(); return; }
      string name = path.Substring(prefix.Length);
      byte[] output;
      if (name == "event")
      {
        lock (gate)
        {
          lastClient = DateTime.UtcNow;
          // Age is 999999 before any publish. Otherwise it is seconds since the last one, with
          // three decimals in invariant culture, e.g. 2.5 s gives "2.500".
          string age = (published == DateTime.MinValue ? 999999d : (DateTime.UtcNow - published).TotalSeconds).ToString("0.000", CultureInfo.InvariantCulture);
          // payload is already serialized JSON, so it is spliced in without quoting.
          output = Encoding.UTF8.GetBytes("{\"version\":\"" + AssetVersion + "\",\"session\":\"" + session + "\",\"sequence\":" + sequence.ToString() + ",\"width\":" + width.ToString()
                                          + ",\"height\":" + height.ToString() + ",\"opacity\":" + opacity.ToString() + ",\"age\":" + age + ",\"data\":" + payload + "}");
        }
        response.ContentType = "application/json; charset=utf-8";
      }
      else if (name == "status")
      {
        bool connected;
        lock (gate) { connected = (DateTime.UtcNow - lastClient).TotalSeconds < 3.0; }
        output = Encoding.UTF8.GetBytes("{\"connected\":" + (connected ? "true" : "false") + "}");
        response.ContentType = "application/json";
      }
      else
      {
        string extension = Path.GetExtension(name).ToLowerInvariant();
        // Only bare file names with an allowed extension pass; "sub/x.js" or "a.exe" get 404.
        if (Path.GetFileName(name) != name || name.IndexOfAny(new[] { '\\', '/', ':' }) >= 0 ||
            (extension != ".html" && extension != ".js" && extension != ".css" && extension != ".png" && extension != ".ttf"))
        {
          response.StatusCode = 404; response.Close(); return;
        }
        string file = Path.Combine(root, name);
        if (!File.Exists(file)) { response.StatusCode = 404; response.Close(); return; }
        output = File.ReadAllBytes(file);
        if (name == "index.html")
        {
          string html = Encoding.UTF8.GetString(output);
          // Any query on a .js or .css link is replaced, e.g. src="raffle.js?x=1" becomes
          // src="raffle.js?v=" plus the version.
          html = Regex.Replace(html, "((?:src|href)=[\"'])([^\"']+\\.(?:js|css))(?:\\?[^\"']*)?([\"'])", m => m.Groups[1].Value + m.Groups[2].Value + "?v=" + AssetVersion + m.Groups[3].Value);
          // Only a literal "<body>" tag is matched; a body tag with attributes gets no version
          // script.
          html = html.Replace("<body>", "<body><script>window.ZalviriaRaffleLoadedVersion='" + AssetVersion + "';</script>");
          output = Encoding.UTF8.GetBytes(html);
        }
        response.ContentType = extension == ".html" ? "text/html; charset=utf-8" : extension == ".js" ? "application/javascript; charset=utf-8" : extension == ".css" ? "text/css; charset=utf-8" : extension == ".png" ? "image/png" : "font/ttf";
      }
      response.ContentLength64 = output.Length;
      response.OutputStream.Write(output, 0, output.Length);
      response.Close();
    }
    catch
    {
      // On any failure mid-response the connection is aborted rather than closed normally.
      try { context.Response.Abort(); } catch { }
    }
  }
  public void Dispose() { listener.Close(); }
}
}
