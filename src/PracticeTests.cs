/// <summary>
/// Self-check that returns false at the first failed expectation. It confirms that scaling
/// next-customer.wav keeps its length and is unchanged at 100, then checks the gate's change
/// detection, and finally checks queue navigation and rename. Exceptions from reading or scaling
/// the file propagate to the caller.
/// </summary>
internal static class PracticeTests
{
    internal static bool Run()
    {
        byte[] original = System.IO.File.ReadAllBytes(System.IO.Path.Combine(
            System.AppDomain.CurrentDomain.BaseDirectory, "next-customer.wav"));
        byte[] muted = OrderSound.Scale(original, 0);
        byte[] full = OrderSound.Scale(original, 100);
        if (muted.Length != original.Length || full.Length != original.Length)
            return false;
        for (int i = 0; i < original.Length; i++)
            if (full[i] != original[i]) return false;
        OrderSoundGate gate = new OrderSoundGate();
        if (gate.Observe(null) || !gate.Observe("A") || gate.Observe("A")) return false;
        // A null observation clears the gate, so B counts as new again after it.
        if (gate.Observe("A") || !gate.Observe("B") || gate.Observe("B") || gate.Observe(null) || !gate.Observe("B")) return false;
        gate.Reset(); if (!gate.Observe("A")) return false;
        PracticeQueue queue = new PracticeQueue();
        if (queue.Id == null || queue.Move(-1) || queue.Next != "연습고객2") return false;
        if (!queue.Rename("고친 이름") || queue.Name != "고친 이름" || queue.Author != "연습고객1" || queue.Rename(" ")) return false;
        // Three moves reach index 3, where Id is null; a fourth is refused, and stepping back
        // lands on the third author.
        if (!queue.Move(1) || !queue.Move(1) || !queue.Move(1) || queue.Id != null || queue.Move(1) || !queue.Move(-1) || queue.Author != "연습고객3") return false;
        return true;
    }
}
