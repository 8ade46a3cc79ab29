using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;

internal static class LivePolicy
{
    /// <summary>
    /// Only https on the default port counts, and the host must be one of the shop's two names, so
    /// look-alike hosts and plain http are refused.
    /// </summary>
    internal static bool Site(string url)
    {
        Uri uri;
        return Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort
            && (uri.Host == "zalviria.pages.dev" || uri.Host == "broadcast.example");
    }

    internal static bool ControllerSource(string url)
    {
        string path = Site(url) ? new Uri(url).AbsolutePath : null;
        return path == "/live" || path == "/live.html";
    }

    internal static bool OverlaySource(string url)
    {
        return Site(url) && new Uri(url).AbsolutePath == "/live-overlay.html";
    }

    internal static bool Key(string value)
    {
        return Regex.IsMatch(value ?? "", @"\A[0-9a-f]{64}\z");
    }

    /// <summary>
    /// The customer window sits right of the owner, level with its top, and is then moved inside
    /// the working area.
    /// </summary>
    internal static Rectangle CustomerBounds(Rectangle owner, Rectangle workingArea, Size size)
    {
        int left = Math.Max(workingArea.Left, Math.Min(owner.Right, workingArea.Right - size.Width));
        int top = Math.Max(workingArea.Top, Math.Min(owner.Top, workingArea.Bottom - size.Height));
        return new Rectangle(left, top, size.Width, size.Height);
    }

    internal static string Data(string name)
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalviriaLive", name);
    }
}
