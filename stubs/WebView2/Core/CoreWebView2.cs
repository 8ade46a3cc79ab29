// WebView2 stand-in: a plain replacement for the Edge WebView2 engine, which does not exist on
// Linux. Nothing is fetched, rendered or run; navigation only raises the events the program
// handles, and with WEBVIEW2_STANDIN_PORT set, StandInPage plays what a page would do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // Only the data folder is created and the call always succeeds. Its browser-folder and
            // options arguments are ignored, whereas the real CreateAsync locates the WebView2
            // runtime and fails when it is missing.
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public class CoreWebView2
    {
        internal readonly List<string> Scripts = new List<string>();
        internal readonly SynchronizationContext Context = SynchronizationContext.Current;
        internal event Action SourceChanged;

        internal CoreWebView2(CoreWebView2Environment environment)
        {
            Environment = environment;
            StandInPage.Add(this);
        }

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            // Unlike the real control, which raises these events later as the page loads, this
            // raises both events synchronously inside Navigate and always reports success.
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            Source = uri;
            SourceChanged?.Invoke();
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true });
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            lock (Scripts) Scripts.Add(javaScript);
            return Task.FromResult("script-" + Scripts.Count);
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            lock (Scripts) Scripts.Add(javaScript);
            // Nothing is run: the script is only recorded, and the result is always the JSON text
            // null, unlike the real call, which returns the script's result.
            return Task.FromResult("null");
        }

        internal void PostMessage(string message)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, Message = message });
        }

        internal void RequestWindow(string uri)
        {
            // Handled is ignored here, so no window ever opens. The real control opens a new
            // window when the request is left unhandled.
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri });
        }

        internal void StartDownload(string uri)
        {
            DownloadStarting?.Invoke(this, new CoreWebView2DownloadStartingEventArgs { DownloadOperation = new CoreWebView2DownloadOperation { Uri = uri } });
        }
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public CoreWebView2InitializationCompletedEventArgs(Exception ex) { InitializationException = ex; }
        public Exception InitializationException { get; }
        public bool IsSuccess => InitializationException == null;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadOperation
    {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal string Message;
        public string Source { get; internal set; }
        public string TryGetWebMessageAsString() { return Message; }
    }
}
