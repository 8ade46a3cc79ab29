/*
 * Watches one fixed YouTube channel for a live broadcast and passes its chat messages to a
 * callback. Run looks up the channel ID once. It then repeatedly searches for a live video over
 * HTTP, finds the video's active live chat ID, and hands that to Stream. Stream reads a
 * server-streaming gRPC call and decodes the raw protobuf bytes with ChatWire. The API key is kept
 * encrypted for the current Windows user with DPAPI. Dispose cancels the shared stop token, which
 * ends delays, HTTP requests and the stream.
 */
using System.Collections.Generic;using System.Diagnostics;using System.Net.Http;using System.Security.Cryptography;
using System.Text;using System.Text.RegularExpressions;using System.Threading.Tasks;using System.Web.Script.Serialization;
using Grpc.Core;
internal sealed class YouTubeChat : System.IDisposable {
 /// <summary>
 /// message gets five arguments in this order: three strings taken from the action and renderer,
 /// the parsed timestamp, and the message text. status gets progress text.
 /// </summary>
 readonly System.Action<string,string,string,System.DateTimeOffset,string> message;readonly System.Action<string> status;
 readonly HttpClient http=new HttpClient{Timeout=System.TimeSpan.FromSeconds(15)};
 readonly System.Threading.CancellationTokenSource stop=new System.Threading.CancellationTokenSource();
 /// <summary>
 /// Holds the gRPC channel of the running Stream call only. Stream sets it, and Stream's finally
 /// clears it and shuts it down.
 /// </summary>
 Grpc.Core.Channel channel;
 internal static void OpenKeyPage(){Process.Start(new ProcessStartInfo("https://console.cloud.google.com/apis/api/youtube.googleapis.com/credentials?project=dralerio-chat"){UseShellExecute=true});}
 internal YouTubeChat(System.Action<string,string,string,System.DateTimeOffset,string> onMessage,System.Action<string> onStatus){message=onMessage;status=onStatus;}
 /// <summary>
 /// Any failure returns null, such as a missing file or data encrypted by another Windows user.
 /// Callers treat null or empty as no key.
 /// </summary>
 internal static string LoadKey(){try{return Encoding.UTF8.GetString(ProtectedData.Unprotect(System.IO.File.ReadAllBytes(LivePolicy.Data("youtube-key.bin")),null,DataProtectionScope.CurrentUser));}catch{return null;}}
 /// <summary>
 /// The whole string must be "AIza" followed by 30 to 60 word characters or hyphens. For example, a
 /// 39-character key has 35 characters after the prefix and passes. Null is tested as "" and fails,
 /// so the method throws before anything is written.
 /// </summary>
 internal static void SaveKey(string value){if(!Regex.IsMatch(value??"",@"\AAIza[\w-]{30,60}\z"))throw new System.ArgumentException();System.IO.Directory.CreateDirectory(LivePolicy.Data(""));System.IO.File.WriteAllBytes(LivePolicy.Data("youtube-key.bin"),ProtectedData.Protect(Encoding.UTF8.GetBytes(value),null,DataProtectionScope.CurrentUser));}
 /// <summary>
 /// This is a diagnostic that returns text instead of throwing. Any HTTP, status or parse failure
 /// becomes part of the returned message.
 /// </summary>
 internal async Task<string> Check(){string key=LoadKey();if(string.IsNullOrEmpty(key))return "key missing";try{Dictionary<string,object>root=await Get("channels?part=id,snippet&forHandle=examplestreamer",key);Dictionary<string,object>item=First(root);return item==null?"channel not found":"YouTube API OK; channel="+((Dictionary<string,object>)item["snippet"])["title"].ToString();}catch(System.Exception exception){return "YouTube API check failed: "+exception.Message;}}
 /// <summary>
 /// Streams a request for a deliberately invalid chat ID with a 15-second deadline. Any
 /// RpcException shows that the gRPC runtime and TLS work, so getting past MoveNext without an
 /// error is reported as unexpected.
 /// </summary>
 internal async Task<string> CheckStreaming(){string key=LoadKey();if(string.IsNullOrEmpty(key))return "key missing";Grpc.Core.Channel probe=null;try{probe=new Grpc.Core.Channel("youtube.googleapis.com:443",new Grpc.Core.SslCredentials());Grpc.Core.Marshaller<byte[]> raw=new Grpc.Core.Marshaller<byte[]>(x=>x,x=>x);Grpc.Core.Method<byte[],byte[]> method=new Grpc.Core.Method<byte[],byte[]>(Grpc.Core.MethodType.ServerStreaming,"youtube.api.v3.V3DataLiveChatMessageService","StreamList",raw,raw);Grpc.Core.Metadata headers=new Grpc.Core.Metadata();headers.Add("x-goog-api-key",key);var call=new Grpc.Core.DefaultCallInvoker(probe).AsyncServerStreamingCall(method,null,new Grpc.Core.CallOptions(headers,System.DateTime.UtcNow.AddSeconds(15)),ChatWire.Request("zalviria-invalid-chat-test",null));using(call)await call.ResponseStream.MoveNext(System.Threading.CancellationToken.None);return "unexpected response";}catch(RpcException exception){return "gRPC runtime/TLS response: "+exception.StatusCode+" (invalid-chat probe; no real broadcast tested)";}catch(System.Exception exception){return "gRPC runtime failed: "+exception.GetType().Name+" "+exception.Message;}finally{if(probe!=null)probe.ShutdownAsync();}}
 /// <summary>
 /// A non-success status throws IOException with the numeric code, and Run's general catch turns
 /// that into a backoff retry. The stop token aborts the request on Dispose.
 /// </summary>
 async Task<Dictionary<string,object>> Get(string path,string key){using(HttpRequestMessage request=new HttpRequestMessage(HttpMethod.Get,"https://www.googleapis.com/youtube/v3/"+path)){request.Headers.Add("X-Goog-Api-Key",key);using(System.Net.Http.HttpResponseMessage response=await http.SendAsync(request,stop.Token)){if(!response.IsSuccessStatusCode)throw new System.IO.IOException("YouTube "+(int)response.StatusCode);return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(await response.Content.ReadAsStringAsync());}}}
 /// <summary>
 /// Returns the first element of "items" as a dictionary. It returns null when "items" is absent,
 /// empty, or its first element is not a dictionary.
 /// </summary>
 static Dictionary<string,object> First(Dictionary<string,object> root){object values;if(!root.TryGetValue("items",out values))return null;foreach(object value in (System.Collections.IEnumerable)values)return value as Dictionary<string,object>;return null;}
 internal async Task Run(){
   // backoff is in seconds and doubles after each failure, capped at 120: 10, 20, 40, 80, 120,
   // 120.
   string key=LoadKey();if(string.IsNullOrWhiteSpace(key)){status("채팅: API 키 설정 필요");return;}int backoff=10;
   string channelId=null;
   while(!stop.IsCancellationRequested){try{
    // The channel ID is kept across loop passes, so the handle lookup repeats only until it first
    // succeeds.
    if(channelId==null){Dictionary<string,object> response=await Get("channels?part=id&forHandle=examplestreamer",key);Dictionary<string,object>channel=First(response);if(channel==null)throw new System.IO.IOException("Channel missing");channelId=channel["id"].ToString();}
    status("채팅: 방송 확인 중");
    Dictionary<string,object> search=await Get("search?part=id&channelId="+System.Uri.EscapeDataString(channelId)+"&eventType=live&type=video&maxResults=1",key);Dictionary<string,object>video=First(search);
    // With no live video it waits two minutes and searches again. Cancellation during the wait
    // throws OperationCanceledException, which breaks the loop.
    if(video==null){status("채팅: 방송 대기 중");await System.Threading.Tasks.Task.Delay(120000,stop.Token);continue;}
    string videoId=((Dictionary<string,object>)video["id"])["videoId"].ToString();Dictionary<string,object> videos=await Get("videos?part=liveStreamingDetails&id="+System.Uri.EscapeDataString(videoId),key);Dictionary<string,object>stream=First(videos);object details;object chatId;
    // A live video with no activeLiveChatId waits one minute before the search repeats.
    if(stream==null||!stream.TryGetValue("liveStreamingDetails",out details)||!((Dictionary<string,object>)details).TryGetValue("activeLiveChatId",out chatId)){status("채팅: 활성 채팅 없음");await System.Threading.Tasks.Task.Delay(60000,stop.Token);continue;}
    // A normal return from Stream resets backoff, so a later failure starts again at 10 seconds.
    await Stream(chatId.ToString(),key);backoff=10;
   }catch(System.OperationCanceledException){break;}catch(RpcException error){if(error.StatusCode==StatusCode.Cancelled&&stop.IsCancellationRequested)break;status("채팅: 연결 재시도 중");await Delay(backoff);backoff=System.Math.Min(120,backoff*2);}catch{status("채팅: API 설정·연결 확인 필요");await Delay(backoff);backoff=System.Math.Min(120,backoff*2);}
  }
}
 /// <summary>
 /// Swallows cancellation so a retry delay ends quietly, and the loop condition then sees the stop
 /// request.
 /// </summary>
 async Task Delay(int seconds){try{await System.Threading.Tasks.Task.Delay(seconds*1000,stop.Token);}catch(System.OperationCanceledException){}}
 async Task Stream(string chat,string key){
  channel=new Grpc.Core.Channel("youtube.googleapis.com:443",new Grpc.Core.SslCredentials());
  Grpc.Core.Marshaller<byte[]> raw=new Grpc.Core.Marshaller<byte[]>(x=>x,x=>x);
  Grpc.Core.Method<byte[],byte[]> method=new Grpc.Core.Method<byte[],byte[]>(Grpc.Core.MethodType.ServerStreaming,"youtube.api.v3.V3DataLiveChatMessageService","StreamList",raw,raw);
  // Each response's continuation goes into the next request, so a reconnect resumes from there
  // instead of starting over.
  string continuation=null;
  try{while(!stop.IsCancellationRequested){
   Grpc.Core.Metadata headers=new Grpc.Core.Metadata();headers.Add("x-goog-api-key",key);
   // Every call reuses the same channel. Cancelling stop ends the call with RpcException
   // Cancelled, which Run treats as shutdown.
   var call=new Grpc.Core.DefaultCallInvoker(channel).AsyncServerStreamingCall(method,null,new Grpc.Core.CallOptions(headers,null,stop.Token),ChatWire.Request(chat,continuation));
   using(call){
    status("채팅: 연결됨");
    while(await call.ResponseStream.MoveNext(stop.Token)){
     Dictionary<int,List<byte[]>> response=ChatWire.Read(call.ResponseStream.Current);
     continuation=ChatWire.Text(response,100602);
     List<byte[]> values;
     // Each field-1007 item is read as an action, with nested messages in its fields 2 and 3. A
     // message reaches the callback only when field 16 is non-empty and field 4 parses as a date;
     // otherwise it is dropped.
     if(response.TryGetValue(1007,out values))foreach(byte[] item in values){Dictionary<int,List<byte[]>> action=ChatWire.Read(item);Dictionary<int,List<byte[]>> add=ChatWire.Read(ChatWire.Bytes(action,2));Dictionary<int,List<byte[]>> renderer=ChatWire.Read(ChatWire.Bytes(action,3));string text=ChatWire.Text(add,16);System.DateTimeOffset moment;if(text.Length>0&&System.DateTimeOffset.TryParse(ChatWire.Text(add,4),out moment))message(ChatWire.Text(action,101),ChatWire.Text(renderer,103),ChatWire.Text(renderer,10101),moment,text);}
     // A non-empty field 2 makes Stream return, and Run then searches for a live broadcast again.
     if(ChatWire.Text(response,2).Length>0)return;
    }
   }
   // If the stream ends with no continuation, the loop stops. Otherwise it waits one second and
   // opens a new call with the saved continuation.
   if(string.IsNullOrEmpty(continuation))break;await System.Threading.Tasks.Task.Delay(1000,stop.Token);
  }}finally{Grpc.Core.Channel value=channel;channel=null;if(value!=null)value.ShutdownAsync();}
 }
 /// <summary>
 /// Cancelling stop ends Run's loop, any pending delay, and any open stream. It also disposes the
 /// HttpClient.
 /// </summary>
 public void Dispose(){stop.Cancel();http.Dispose();}
}
