using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The operator's view of the current turn's chat, docked at the bottom of its window. Lines stay
/// across turns, newest last.
/// </summary>
internal sealed class AdminChatPanel : Control
{
    internal readonly TurnChat Chat = new TurnChat(6, true);

    internal AdminChatPanel()
    {
        Dock = DockStyle.Bottom;
        Height = 132;
        ForeColor = Color.White;
        DoubleBuffered = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        int line = Font.Height + 2, top = Height - 6 - line * Chat.Lines.Count;
        for (int i = 0; i < Chat.Lines.Count; i++)
            TextRenderer.DrawText(e.Graphics, Chat.Lines[i], Font, new Rectangle(8, top + i * line, Width - 16, line),
                ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
