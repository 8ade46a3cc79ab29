/*
 * Links a WebView2 page to a loopback HTTP server that serves an overlay page and its assets to a
 * separate local browser client. Attach starts the server and injects globals holding its URL and
 * asset version into the page. It then filters the page's web messages by origin and forwards view
 * settings and draw results into the server's shared state. A one-second timer reports connection
 * and acknowledgement state back to the page. A polling client claims ownership through the event
 * endpoint, reads the latest payload and confirms a draw through ack; closing the form stops the
 * listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

public static class RaffleBridge {
    public static void Attach(Form owner, WebView2 browser, bool preview=false) {
        // If the server cannot start, for example because the port is already bound or the asset
        // folder is missing, an error box is shown and nothing is attached.
        RaffleBrowserSource source; try { source=new RaffleBrowserSource(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"raffle-assets")); }
        catch(Exception ex) { MessageBox.Show(owner,"프리즘 송출 연결을 열지 못했습니다. 다른 루미 추첨 프로그램이 실행 중인지 확인해 주세요.\n"+ex.Message); return; }
        // The URL and version go through JavaScriptSerializer so they become valid JavaScript
        // string literals.
        var flags="window.ZalviriaRaffleNative=true;window.Jallalor777Native=true;window.ZalviriaRaffleSourceUrl="+new JavaScriptSerializer().Serialize(source.Url)+";window.ZalviriaRaffleSourceVersion="+new JavaScriptSerializer().Serialize(source.AssetVersion)+";";
        // The script is registered for later documents and also run once on the current one, which
        // is already loaded. If initialization fails, no message handler is added.
        EventHandler<CoreWebView2InitializationCompletedEventArgs> ready=async delegate(object s,CoreWebView2InitializationCompletedEventArgs e){ if(!e.IsSuccess) return; await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(flags); await browser.CoreWebView2.ExecuteScriptAsync(flags); browser.CoreWebView2.WebMessageReceived+=delegate(object a,CoreWebView2WebMessageReceivedEventArgs b) {
            // Messages are taken only from https on the default port, from the shop's site on
            // /live or /live.html (trailing slash ignored). The preview page counts only when
            // preview is true, and its path must match exactly.
            try { Uri u; if(!Uri.TryCreate(b.Source,UriKind.Absolute,out u) || u.Scheme!="https" || !u.IsDefaultPort || !((LivePolicy.Site(b.Source) && (u.AbsolutePath.TrimEnd('/')=="/live" || u.AbsolutePath.TrimEnd('/')=="/live.html")) || (preview && u.Host=="jallalor-raffle.local" && u.AbsolutePath=="/raffle-preview.html"))) return;
                // Messages longer than 32768 characters are dropped before any parsing.
                var m=b.TryGetWebMessageAsString(); if(m==null || m.Length>32768) return;
                // The substring skips the 21-character view prefix. A missing key throws and is
                // swallowed by the catch below, and Configure clamps the values.
                var serializer=new JavaScriptSerializer(); if(m.StartsWith("zalviria-raffle-view:",StringComparison.Ordinal)) { var p=serializer.Deserialize<Dictionary<string,object>>(m.Substring(21)); source.Configure(Convert.ToInt32(p["width"]),Convert.ToInt32(p["height"]),Convert.ToInt32(p["opacity"])); return; }
                if(!m.StartsWith("zalviria-raffle:",StringComparison.Ordinal)) return;
                // 16 is the length of the draw prefix.
                var v=serializer.Deserialize<Dictionary<string,object>>(m.Substring(16));
                // Any message carrying a clear key, whatever its value, publishes a bare clear
                // payload and discards the rest.
                if(v.ContainsKey("clear")) { source.Publish(new Dictionary<string,object>{{"clear",true}}); return; }
                int number=Convert.ToInt32(v["number"]), rank=Convert.ToInt32(v["rank"]);
                // Only a draw with number 1–100, rank 0–3, created true and slot777 true is
                // published; anything else is silently ignored.
                if(number<1 || number>100 || rank<0 || rank>3 || !Convert.ToBoolean(v["created"]) || !v.ContainsKey("slot777") || !Convert.ToBoolean(v["slot777"])) return;
                source.Publish(v);
            } catch{}
        }; };
        // When the control is already initialized, the handler is called directly with args built
        // with no exception, so they read as a success.
        if(browser.CoreWebView2!=null) ready(browser,new CoreWebView2InitializationCompletedEventArgs(null)); else browser.CoreWebView2InitializationCompleted+=ready;
        // Each tick overwrites two page globals with the current ownership state and the last
        // acknowledged draw id; script errors are ignored.
        var timer=new System.Windows.Forms.Timer {Interval=1000}; timer.Tick+=async delegate { try { if(browser.CoreWebView2!=null) await browser.CoreWebView2.ExecuteScriptAsync("window.ZalviriaRaffleSourceConnected="+(source.Connected?"true":"false")+";window.Jallalor777SourceAck="+new JavaScriptSerializer().Serialize(source.AcknowledgedDraw)+";"); } catch{} }; timer.Start();
        // The timer is stopped before the source is disposed so no tick reads a stopped server.
        owner.FormClosed+=delegate { timer.Dispose(); source.Dispose(); };
    }
}
/// <summary>
/// Holds the overlay state shared between the UI thread and the request workers; every mutable
/// field is read and written under gate.
/// </summary>
public sealed class RaffleBrowserSource:IDisposable {
    /// <summary>
    /// workers caps concurrent requests at eight. session is new for each instance, so a polling
    /// client can tell that the server restarted.
    /// </summary>
    private readonly object gate=new object(); private readonly TcpListener listener; private readonly string root, token, session=Guid.NewGuid().ToString("N"); private readonly SemaphoreSlim workers=new SemaphoreSlim(8);
    /// <summary>
    /// ack equals drawId only once the owning client has confirmed the currently published draw.
    /// </summary>
    private string payload="{\"clear\":true}",drawId="",ack="",owner="",url,assetVersion;
    private System.DateTime ownerSeen=System.DateTime.MinValue,published=System.DateTime.MinValue;
    private int width=960,height=540,opacity=100; private long sequence; private bool disposed;
    public string Url { get{ return url; } private set{ url=value; } }
    public string AssetVersion { get{ return assetVersion; } private set{ assetVersion=value; } }
    /// <summary>
    /// True while some client has polled event within the last 4 seconds; the same window decides
    /// ownership takeover in Respond.
    /// </summary>
    public bool Connected { get{ lock(gate) return !disposed && (System.DateTime.UtcNow-ownerSeen).TotalSeconds<4; } }
    public string AcknowledgedDraw { get{ lock(gate) return ack; } }
    public RaffleBrowserSource(string assetRoot) {
        // The version hashes each allowed top-level file in ordinal name order, name bytes
        // followed by content hash, and keeps 12 hex characters. Renaming or editing any served
        // file changes it.
        root=Path.GetFullPath(assetRoot); using(var digest=new MemoryStream()) using(var hash=SHA256.Create()) { foreach(var path in Directory.GetFiles(root).OrderBy(p=>p,StringComparer.Ordinal)) { var name=Path.GetFileName(path); if(!Allowed(name)) continue; var content=hash.ComputeHash(File.ReadAllBytes(path)); var nameBytes=Encoding.UTF8.GetBytes(name); digest.Write(nameBytes,0,nameBytes.Length); digest.Write(content,0,content.Length); } AssetVersion=BitConverter.ToString(hash.ComputeHash(digest.ToArray())).Replace("-","").ToLowerInvariant().Substring(0,12); }
        // The token is reused across runs if it is 32 lowercase hex characters, otherwise it is
        // regenerated and saved. listener.Start throws if the port is taken, which is the failure
        // Attach reports.
        var directory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZalviriaLive"); Directory.CreateDirectory(directory); var tokenFile=Path.Combine(directory,"777-browser-source.key"); token=File.Exists(tokenFile)?File.ReadAllText(tokenFile).Trim():""; if(!Regex.IsMatch(token,"^[a-f0-9]{32}$")) { token=Guid.NewGuid().ToString("N"); File.WriteAllText(tokenFile,token); } listener=new TcpListener(IPAddress.Loopback,18797); listener.Start(); Url="http://127.0.0.1:18797/"+token+"/index.html?v="+AssetVersion; Task.Run(new Func<Task>(Listen));
    }
    /// <summary>
    /// Accepts only a bare file name with no separator, colon or percent sign and one of six
    /// extensions, so requests cannot leave root.
    /// </summary>
    private static bool Allowed(string name) { var extension=Path.GetExtension(name).ToLowerInvariant(); return Path.GetFileName(name)==name && name.IndexOfAny(new[]{'\\','/',':','%'})<0 && (extension==".html" || extension==".js" || extension==".css" || extension==".png" || extension==".webp" || extension==".ttf"); }
    /// <summary>
    /// Example: Configure(1500, 300, 10) stores width 1200, height 540, opacity 35.
    /// </summary>
    public void Configure(int w,int h,int alpha) { lock(gate) { width=Math.Max(400,Math.Min(1200,w)); height=Math.Max(540,Math.Min(1400,h)); opacity=Math.Max(35,Math.Min(100,alpha)); } }
    /// <summary>
    /// Each publish clears ack and bumps sequence. Without draw_id, drawId is empty and no ack can
    /// ever be accepted.
    /// </summary>
    public void Publish(Dictionary<string,object> value) { lock(gate) { payload=new JavaScriptSerializer().Serialize(value); drawId=value.ContainsKey("draw_id")?Convert.ToString(value["draw_id"]):""; ack=""; published=System.DateTime.UtcNow; sequence++; } }
    /// <summary>
    /// Wait(0) never blocks: with eight requests in flight a new connection is closed at once. Once
    /// Stop is called, the accept throws and the loop ends.
    /// </summary>
    private async Task Listen() { while(!disposed) { TcpClient client=null; try { client=await listener.AcceptTcpClientAsync(); } catch { break; } if(!workers.Wait(0)) { client.Close(); continue; } Task.Run(delegate(){ try { Respond(client); } finally { workers.Release(); } }); } }
    /// <summary>
    /// Caps the request line at 4096 characters and all headers at 8192, and requires GET with the
    /// exact Host and the token prefix. For event, a client owns the source if it already did or
    /// the owner has been silent for 4 seconds. If A polls and B polls 2 seconds later, B gets
    /// accepted=false and clear data; once A stops for 4 seconds, B takes over. ack is accepted
    /// only from the current owner for the current non-empty drawId. index.html has every js/css
    /// reference rewritten to carry ?v=version in place of any existing query.
    /// </summary>
    private void Respond(TcpClient client) { using(client) { try { client.ReceiveTimeout=4000; client.SendTimeout=4000; var stream=client.GetStream(); using(var reader=new StreamReader(stream,Encoding.ASCII,false,1024,true)) { var first=reader.ReadLine(); if(first==null || first.Length>4096) { Reply(stream,400,"text/plain",new byte[0]); return; } var parts=first.Split(' '); var host=""; int total=first.Length; string line; while(!string.IsNullOrEmpty(line=reader.ReadLine())) { total+=line.Length; if(total>8192) throw new IOException(); if(line.StartsWith("Host:",StringComparison.OrdinalIgnoreCase)) host=line.Substring(5).Trim(); } if(parts.Length!=3 || parts[0]!="GET" || host!="127.0.0.1:18797") { Reply(stream,403,"text/plain",new byte[0]); return; } Uri uri; if(!Uri.TryCreate("http://127.0.0.1:18797"+parts[1],UriKind.Absolute,out uri)) { Reply(stream,400,"text/plain",new byte[0]); return; } var prefix="/"+token+"/"; if(!uri.AbsolutePath.StartsWith(prefix,StringComparison.Ordinal)) { Reply(stream,404,"text/plain",new byte[0]); return; } var name=Uri.UnescapeDataString(uri.AbsolutePath.Substring(prefix.Length)); var query=HttpUtility.ParseQueryString(uri.Query); if(name=="event") { var clientId=query["client"]??""; if(!Regex.IsMatch(clientId,"^[a-f0-9]{32}$")) { Reply(stream,400,"text/plain",new byte[0]); return; } bool owns; string body; lock(gate) { owns=owner==clientId || (System.DateTime.UtcNow-ownerSeen).TotalSeconds>=4; if(owns) { owner=clientId; ownerSeen=System.DateTime.UtcNow; } body=new JavaScriptSerializer().Serialize(new {version=AssetVersion,session,sequence,width,height,opacity,accepted=owns,acknowledged=ack==drawId && drawId!="",data=owns?new JavaScriptSerializer().DeserializeObject(payload):new{clear=true}}); } Reply(stream,200,"application/json; charset=utf-8",Encoding.UTF8.GetBytes(body)); return; } if(name=="ack") { bool accepted=false; lock(gate) { if(query["client"]==owner && query["draw"]==drawId && drawId!="") { ack=drawId; accepted=true; } } Reply(stream,accepted?200:409,"application/json",Encoding.UTF8.GetBytes(accepted?"{\"ok\":true}":"{\"ok\":false}")); return; } if(name=="status") { Reply(stream,200,"application/json",Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new {connected=Connected,ack=AcknowledgedDraw}))); return; } if(!Allowed(name)) { Reply(stream,404,"text/plain",new byte[0]); return; } var path=Path.Combine(root,name); if(!File.Exists(path)) { Reply(stream,404,"text/plain",new byte[0]); return; } var extension=Path.GetExtension(name).ToLowerInvariant(); var content=File.ReadAllBytes(path); var type=extension==".html"?"text/html; charset=utf-8":extension==".js"?"application/javascript; charset=utf-8":extension==".css"?"text/css; charset=utf-8":extension==".webp"?"image/webp":extension==".png"?"image/png":"font/ttf"; if(name=="index.html") { var text=Encoding.UTF8.GetString(content); text=Regex.Replace(text,"((?:src|href)=[\"'])([^\"']+\\.(?:js|css))(?:\\?[^\"']*)?([\"'])",match=>match.Groups[1].Value+match.Groups[2].Value+"?v="+AssetVersion+match.Groups[3].Value); content=Encoding.UTF8.GetBytes(text); } Reply(stream,200,type,content); } } catch {} }
    }
    /// <summary>
    /// Each connection carries one response, so Connection: close is sent; every status other than
    /// 200 reads "Error".
    /// </summary>
    private static void Reply(Stream stream,int status,string type,byte[] content) { var header="HTTP/1.1 "+status+" "+(status==200?"OK":"Error")+"\r\nConnection: close\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\nContent-Type: "+type+"\r\nContent-Length: "+content.Length+"\r\n\r\n"; var bytes=Encoding.ASCII.GetBytes(header); stream.Write(bytes,0,bytes.Length); stream.Write(content,0,content.Length); }
    /// <summary>
    /// Setting disposed makes Connected false. Stopping the listener makes the pending accept
    /// throw, which ends Listen.
    /// </summary>
    public void Dispose() { lock(gate) disposed=true; listener.Stop(); }
}
