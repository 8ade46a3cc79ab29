// WebView2 stand-in: plays the page's side on request. With WEBVIEW2_STANDIN_PORT=N it listens on
// 127.0.0.1:N; each POST reaches every view, or only those whose URL starts with ?page=, on the
// thread that made the view. GET / lists each view's URL and the scripts it was given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    internal static class StandInPage
    {
        private static readonly List<CoreWebView2> views = new List<CoreWebView2>();
        private static HttpListener listener;

        internal static void Add(CoreWebView2 view)
        {
            lock (views)
            {
                views.Add(view);
                string port = System.Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_PORT");
                if (listener != null || string.IsNullOrEmpty(port)) return;
                listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
            }
            Task.Run(Listen);
        }

        internal static void Remove(CoreWebView2 view)
        {
            lock (views) views.Remove(view);
        }

        private static async Task Listen()
        {
            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                try { Reply(context, Handle(context.Request)); }
                catch (Exception error) { context.Response.StatusCode = 500; Reply(context, error.Message); }
            }
        }

        private static string Handle(HttpListenerRequest request)
        {
            var report = new StringBuilder();
            CoreWebView2[] all;
            lock (views) all = views.ToArray();
            if (request.HttpMethod == "GET")
            {
                foreach (CoreWebView2 view in all)
                {
                    report.AppendLine("view " + view.Source);
                    lock (view.Scripts) foreach (string script in view.Scripts) report.AppendLine("  script " + script);
                }
                return report.ToString();
            }
            string body, page = request.QueryString["page"] ?? "";
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            foreach (CoreWebView2 view in all)
            {
                if (!view.Source.StartsWith(page, StringComparison.Ordinal)) continue;
                Action act;
                switch (request.Url.AbsolutePath)
                {
                    case "/message": act = () => view.PostMessage(body); break;
                    case "/navigate": act = () => view.Navigate(body); break;
                    case "/window": act = () => view.RequestWindow(body); break;
                    case "/download": act = () => view.StartDownload(body); break;
                    default: throw new ArgumentException("unknown action " + request.Url.AbsolutePath);
                }
                if (view.Context != null) view.Context.Send(delegate { act(); }, null); else act();
                report.AppendLine("played on " + view.Source);
            }
            return report.ToString();
        }

        private static void Reply(HttpListenerContext context, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
