using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class BroadcastRenderer
{
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);

    /// <summary>
    /// Per-pixel alpha survived when the bitmap holds both fully transparent and fully opaque
    /// pixels.
    /// </summary>
    internal static bool VerifyAlpha(Bitmap bitmap)
    {
        bool clear = false, solid = false;
        for (int y = 0; y < bitmap.Height && !(clear && solid); y++)
            for (int x = 0; x < bitmap.Width; x++)
            {
                int alpha = bitmap.GetPixel(x, y).A;
                clear |= alpha == 0;
                solid |= alpha == 255;
            }
        return clear && solid;
    }

    /// <summary>
    /// Keeps the operator's window out of screen capture, so only the customer window reaches the
    /// broadcast. Where Windows' call is missing, as under Mono, the window opens as usual.
    /// </summary>
    internal static void ConfigureAdmin(Form form)
    {
        form.HandleCreated += (sender, e) =>
        {
            try { SetWindowDisplayAffinity(form.Handle, WDA_EXCLUDEFROMCAPTURE); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        };
    }
}
