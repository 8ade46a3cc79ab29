using System;
using System.Collections.Generic;

/// <summary>
/// Keeps the chat lines of the current customer's turn: only the turn's author, only lines
/// published since the turn started, and each message id once.
/// </summary>
internal sealed class TurnChat
{
    internal readonly List<string> Lines = new List<string>();
    private readonly HashSet<string> seen = new HashSet<string>();
    private readonly int cap;
    private readonly bool keep;
    private string author;
    private string channel;
    private bool refused;
    private DateTimeOffset since;

    internal TurnChat(int cap, bool keep)
    {
        this.cap = cap;
        this.keep = keep;
    }

    /// <summary>
    /// Every Start replaces the author, even for the same turn id. Lines from earlier turns stay
    /// only when keep is set.
    /// </summary>
    internal void Start(string turnId, string author, DateTimeOffset since)
    {
        this.author = author;
        this.since = since;
        channel = null;
        refused = false;
        seen.Clear();
        if (!keep) Lines.Clear();
    }

    internal bool Add(string id, string author, DateTimeOffset published, string text)
    {
        return Add(id, author, null, published, text);
    }

    /// <summary>
    /// Reports true whenever the lines changed. A second channel posting under the author's name
    /// clears the lines, and that author is refused until the next Start.
    /// </summary>
    internal bool Add(string id, string author, string channel, DateTimeOffset published, string text)
    {
        if (this.author == null || author != this.author || published < since || refused || seen.Contains(id)) return false;
        if (channel != null)
        {
            if (this.channel == null) this.channel = channel;
            else if (this.channel != channel)
            {
                refused = true;
                bool changed = Lines.Count > 0;
                Lines.Clear();
                return changed;
            }
        }
        seen.Add(id);
        Lines.Add(author + ": " + text);
        while (Lines.Count > cap) Lines.RemoveAt(0);
        return true;
    }

    internal void Clear()
    {
        Lines.Clear();
    }
}
