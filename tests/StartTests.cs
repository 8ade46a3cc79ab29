/*
 * Starts the program's own Main with its command-line switches and checks the exit code and the
 * files it writes. The tests also drive the practice window on the UI thread, and check that
 * ChatWire rejects malformed input. Button and Controls find controls by walking the whole control
 * tree, and ControllerTests uses them as well.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    internal static int Main(params string[] args)
    {
        // Main is private, so it is reached by reflection. The string array is wrapped in an
        // object array so it arrives as Main's single parameter.
        return (int)typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
    }

    [Fact]
    public void SelfTestPasses()
    {
        Assert.Equal(0, Main("--self-test"));
    }

    [Fact]
    public void PreviewHoldsThePanelWithTransparentCorners()
    {
        Assert.Equal(0, Main("--render-preview"));
        using (var preview = new Bitmap(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "overlay-preview.png")))
        {
            Assert.Equal(new Size(356, 188), preview.Size);
            // Both corners lie outside the 6-pixel-inset rounded panel and must be fully
            // transparent. Point (178,180) lies inside the panel near its bottom edge and must be
            // translucent.
            Assert.Equal(0, preview.GetPixel(0, 0).A);
            Assert.Equal(0, preview.GetPixel(355, 187).A);
            Assert.InRange(preview.GetPixel(178, 180).A, 1, 254);
        }
    }

    [Fact]
    public void PracticeChatFollowsTheTurnAndStopsOnRename()
    {
        var form = Ui.Run(() => { var practice = new PracticeForm(); practice.Show(); return practice; });
        try
        {
            var overlay = Ui.Field<CustomerForm>(form, "overlay");
            var history = Ui.Field<AdminChatPanel>(form, "history");
            var overlayChat = Ui.Field<TurnChat>(overlay, "chat");
            // Waits until the overlay and the history both have chat for the first practice
            // customer.
            Assert.True(Ui.Until(() => overlayChat.Lines.Count > 0 && history.Chat.Lines.Count > 0));
            Assert.StartsWith("연습고객1: ", overlayChat.Lines[0]);
            Ui.Run(() => Button(form, "다음 고객").PerformClick());
            Assert.Equal("연습고객2", Ui.Run(() => Ui.Field<string>(overlay, "name")));
            Assert.True(Ui.Until(() => overlayChat.Lines.Count > 0 && history.Chat.Lines.Last().StartsWith("연습고객2: ")));
            Ui.Run(() =>
            {
                // Renaming clears the overlay's chat at once. No new line may then arrive within
                // 2.5 s.
                Controls(form).OfType<TextBox>().Single().Text = "다른 이름";
                Button(form, "닉네임 적용").PerformClick();
            });
            Assert.Equal(0, Ui.Run(() => overlayChat.Lines.Count));
            Assert.False(Ui.Until(() => overlayChat.Lines.Count > 0, 2500));
        }
        finally { Ui.Run(() => form.Close()); }
    }

    internal static Button Button(Control root, string text)
    {
        return Controls(root).OfType<Button>().Single(button => button.Text == text);
    }

    internal static System.Collections.Generic.IEnumerable<Control> Controls(Control root)
    {
        // Yields depth first, each parent before its children, so controls inside panels are found
        // too.
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (Control inner in Controls(child)) yield return inner;
        }
    }
}

public class ChatWireTests
{
    [Fact]
    public void MalformedStreamMessagesThrow()
    {
        // Each of these malformed inputs must throw InvalidDataException. The last input reads
        // without error and gives an empty string for 2.
        Assert.Throws<InvalidDataException>(() => ChatWire.Read(new byte[] { 0x0A, 0x05, 0x61 }));
        Assert.Throws<InvalidDataException>(() => ChatWire.Read(new byte[] { 0x0B }));
        Assert.Throws<InvalidDataException>(() => ChatWire.Read(new byte[] { 0x09, 1, 2 }));
        Assert.Throws<InvalidDataException>(() => ChatWire.Read(new byte[] { 0x08, 0x80 }));
        Assert.Throws<InvalidDataException>(() => ChatWire.Read(new byte[] { 0x02, 0x00 }));
        Assert.Equal("", ChatWire.Text(ChatWire.Read(new byte[] { 0x10, 0x01 }), 2));
    }
}
