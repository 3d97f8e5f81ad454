using System;
using System.IO;

// The game lists Self Radio on the wheel only when its folder holds tracks; K-YOU's music
// is its own, so these are silent: MPEG-1 Layer III frames with no audio data.
internal static class SilentTracks
{
    /// <summary>
    /// 144 × 32000 / 44100 ≈ 104.5 bytes, kept as 104.
    /// </summary>
    const int FrameBytes = 104;                   // 32 kbit/s, 44.1 kHz, mono, no padding
    /// <summary>
    /// 22969 × 1152 samples / 44100 Hz ≈ 600.0 s.
    /// </summary>
    const int Frames = 22969;                     // ten minutes of 1152 samples a frame

    public static int Ensure(Action<string> log)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Rockstar Games", "GTA V", "User Music");
        var frame = new byte[FrameBytes];
        frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x10; frame[3] = 0xC0;
        int written = 0;
        try
        {
            Directory.CreateDirectory(dir);
            for (int i = 1; i <= 3; i++)
            {
                var path = Path.Combine(dir, "K-YOU silence " + i + ".mp3");
                var info = new FileInfo(path);
                // Only the length is checked: a file of the right size is kept, a truncated one
                // rewritten.
                if (info.Exists && info.Length == (long)Frames * FrameBytes) continue;
                using (var f = File.Create(path))
                    for (int n = 0; n < Frames; n++) f.Write(frame, 0, FrameBytes);
                written++;
                log("silent tracks: wrote " + path);
            }
        }
        catch (Exception ex) { log("silent tracks: cannot write " + dir + ": " + ex.Message); }
        // On failure, the files written before it are still counted.
        return written;
    }
}
