/// <summary>
/// Supports the order-change chime and holds the practice queue data. OrderSoundGate reports true
/// only when a non-empty id differs from the last one it saw; a null or empty id clears that
/// memory. OrderSound loads a persisted 0–100 volume when the type initializes, scales the 16-bit
/// samples in the wav's data chunk by that percentage, and plays the result from memory.
/// PracticeQueue holds three practice customers with an index that may sit one past the last,
/// meaning no one is waiting.
/// </summary>
internal sealed class OrderSoundGate
{
    /// <summary>
    /// Last id reported as new; null means nothing is remembered.
    /// </summary>
    private string current;

    internal bool Observe(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            current = null;
            return false;
        }

        if (current == id) return false;
        current = id;
        return true;
    }

    internal void Reset()
    {
        current = null;
    }
}
internal sealed class OrderSound : System.IDisposable
{
    private readonly System.Media.SoundPlayer player = new System.Media.SoundPlayer();
    private System.IO.MemoryStream stream;
    private static readonly string setting = LivePolicy.Data("sound-volume.txt");
    /// <summary>
    /// Static, so every OrderSound instance and the slider share it; it is clamped to 0–100 on
    /// load.
    /// </summary>
    internal static int Volume = ReadVolume();

    private static int ReadVolume()
    {
        try
        {
            int value;
            if (int.TryParse(System.IO.File.ReadAllText(setting), out value))
                return System.Math.Max(0, System.Math.Min(100, value));
        }
        catch {}
        // 70 applies when the file is missing, unreadable or not an integer.
        return 70;
    }

    internal static bool SetVolume(int value)
    {
        // The value is clamped and stored before the write, so Volume changes even when saving
        // fails and false is returned.
        Volume = System.Math.Max(0, System.Math.Min(100, value));
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(setting));
            System.IO.File.WriteAllText(setting, Volume.ToString());
            return true;
        }
        catch { return false; }
    }

    internal static byte[] Scale(byte[] original, int volume)
    {
        // Works on a clone so the caller's bytes stay untouched.
        byte[] scaled = (byte[])original.Clone();
        // Chunk walking starts at 12, past the RIFF header; each chunk has a 4-byte id and a
        // 4-byte size.
        int position = 12;
        while (position + 8 <= scaled.Length)
        {
            int size = System.BitConverter.ToInt32(scaled, position + 4);
            // A negative size or one running past the buffer throws rather than reading out of
            // range.
            if (size < 0 || size > scaled.Length - position - 8)
                throw new System.IO.InvalidDataException();
            if (System.Text.Encoding.ASCII.GetString(scaled, position, 4) == "data")
            {
                for (int i = position + 8; i + 1 < position + 8 + size; i += 2)
                {
                    // Samples are signed 16-bit and the division truncates toward zero: 1001 at
                    // volume 70 gives 70070/100 = 700. An odd trailing byte is left unchanged.
                    short sample = (short)(System.BitConverter.ToInt16(scaled, i) * System.Math.Max(0, System.Math.Min(100, volume)) / 100);
                    scaled[i] = (byte)(sample & 255);
                    scaled[i + 1] = (byte)((sample >> 8) & 255);
                }
                return scaled;
            }
            // Chunks are padded to even length, so a size-3 chunk advances 8+3+1 = 12 bytes.
            position += 8 + size + size % 2;
        }
        // Reaching the end without a data chunk throws.
        throw new System.IO.InvalidDataException();
    }

    internal void Play()
    {
        // Playback is stopped and the stream detached before the old stream is disposed, so the
        // player never holds a disposed stream.
        player.Stop();
        if (stream != null)
        {
            player.Stream = null;
            stream.Dispose();
            stream = null;
        }
        // At zero volume the call still stops any current sound, then plays nothing.
        if (Volume == 0)
            return;
        // The file is re-read on each call, so the current Volume always applies.
        stream = new System.IO.MemoryStream(Scale(System.IO.File.ReadAllBytes(System.IO.Path.Combine(
            System.AppDomain.CurrentDomain.BaseDirectory, "next-customer.wav")), Volume));
        player.Stream = stream;
        player.Load();
        player.Play();
    }

    internal static System.Windows.Forms.Control Slider()
    {
        System.Windows.Forms.FlowLayoutPanel panel = new System.Windows.Forms.FlowLayoutPanel{Width=410, Height=57};
        System.Windows.Forms.Label label = new System.Windows.Forms.Label{Text="띵동 볼륨 " + Volume + "%", Width=132, Height=30, Padding=new System.Windows.Forms.Padding(0, 6, 0, 0)};
        System.Windows.Forms.TrackBar slider = new System.Windows.Forms.TrackBar{Minimum=0, Maximum=100, TickFrequency=10, Value=Volume, Width=240, Height=45, AccessibleName="띵동 볼륨"};
        // Each slider move writes the file, and a failed write adds "(저장 실패)" to the label.
        slider.ValueChanged += delegate { bool saved=SetVolume(slider.Value); label.Text="띵동 볼륨 " + Volume + "%" + (saved ? "" : " (저장 실패)"); };
        panel.Controls.Add(label); panel.Controls.Add(slider); return panel;
    }

    public void Dispose()
    {
        player.Stop();
        player.Dispose();
        if (stream != null) stream.Dispose();
    }
}
internal sealed class PracticeQueue
{
    /// <summary>
    /// Rename changes these names; Authors is separate, so the chat author is unaffected.
    /// </summary>
    private readonly string[] names = {"연습고객1", "연습고객2", "연습고객3"};
    internal readonly string[] Authors = {"연습고객1", "연습고객2", "연습고객3"};
    internal readonly string[] Items = {
        "타나야 · 마녀의 게임 / 낱개 2개",
        "요요 · 설레는 소원 / 낱개 1개",
        "노미 · 숲속의 Tea Party / 풀박스 1개"
    };
    internal readonly string[] Messages = {
        "네~ 여기 있어요!", "분홍색 인형으로 골라 주세요!", "맨 오른쪽이요~",
        "너무 귀여워요 ㅎㅎ", "조금 더 가까이 보여주세요!", "감사합니다~",
        "다음 인형도 보여주세요!", "네! 좋아요~"
    };
    /// <summary>
    /// Ranges from 0 to names.Length; the length itself means there is no current customer.
    /// </summary>
    internal int Index;
    internal string Id { get { return Index < names.Length ? "practice-order-" + Index : null; } }
    internal string Name { get { return Index < names.Length ? names[Index] : "대기 중"; } }
    internal string Next { get { return Index + 1 < names.Length ? names[Index + 1] : "대기 없음"; } }
    internal string Item { get { return Index < names.Length ? Items[Index] : "대기 고객이 없습니다."; } }
    internal string Author { get { return Index < names.Length ? Authors[Index] : null; } }

    internal bool Move(int offset)
    {
        int next = Index + offset;
        // next may equal names.Length, which is the empty-queue state.
        if (next < 0 || next > names.Length) return false;
        Index = next;
        return true;
    }

    internal bool Rename(string value)
    {
        value = (value ?? "").Trim();
        // Trimmed text must be 1–80 characters, so " " is rejected, and no rename is possible past
        // the last customer.
        if (Id == null || value.Length == 0 || value.Length > 80) return false;
        names[Index] = value;
        return true;
    }
}
