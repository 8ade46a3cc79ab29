/*
 * Runs every form on a single STA thread with its own message loop, so tests hand work to that
 * thread through a hidden control's Invoke. Play and Views talk to the WebView2 page port on
 * loopback to act as the page and to list each view's address and scripts. Parallel test runs are
 * switched off because all tests share this thread, one controller and the port.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the program's forms on one message-loop thread, as the program does, and plays the page's
/// side through the WebView2 stand-in's port.
/// </summary>
internal static class Ui
{
    internal const string Port = "18931";
    private static readonly Control host;

    static Ui()
    {
        // Must be set before any view is made, since the port is read only when the first view is
        // added.
        Environment.SetEnvironmentVariable("WEBVIEW2_STANDIN_PORT", Port);
        var ready = new ManualResetEvent(false);
        Control made = null;
        var thread = new Thread(() =>
        {
            // The control is created on this thread so its handle belongs to it, and Invoke on it
            // runs work here.
            made = new Control();
            made.CreateControl();
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.WaitOne();
        host = made;
    }

    internal static T Run<T>(Func<T> work)
    {
        // Invoke blocks until the work has run on the UI thread, and rethrows its exception to the
        // caller.
        return (T)host.Invoke(work);
    }

    internal static void Run(Action work)
    {
        host.Invoke(work);
    }

    /// <summary>
    /// Waits, letting the loop run, until the condition read on the UI thread holds.
    /// </summary>
    internal static bool Until(Func<bool> condition, int milliseconds = 10000)
    {
        // Checks every 50 ms and returns false on timeout rather than throwing. The default of
        // 10000 ms allows 200 checks.
        for (int waited = 0; waited < milliseconds; waited += 50)
        {
            if (Run(condition)) return true;
            Thread.Sleep(50);
        }
        return false;
    }

    internal static T Field<T>(object owner, string name)
    {
        // A misspelt name leaves GetField returning null, which surfaces here as a
        // NullReferenceException.
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
    }

    internal static string Play(string action, string body, string page = "")
    {
        using (var http = new HttpClient())
            return http.PostAsync("http://127.0.0.1:" + Port + "/" + action + "?page=" + Uri.EscapeDataString(page),
                new StringContent(body)).Result.Content.ReadAsStringAsync().Result;
    }

    internal static string Views()
    {
        using (var http = new HttpClient()) return http.GetStringAsync("http://127.0.0.1:" + Port + "/").Result;
    }
}
