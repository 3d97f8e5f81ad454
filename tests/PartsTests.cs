/*
 * Checks Config, Titles and SilentTracks on their own, each in a fresh temp folder except
 * SilentTracks, which writes to the fixed Documents path. The assembly attribute stops test
 * classes from running in parallel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Media and the script share the Music folder, the devices and SPEAKER_FILE.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PartsTests
{
    static string Scratch()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "kyou-" + Guid.NewGuid())).FullName;
    }

    [Fact]
    public void SettingsFileGetsDefaultsThenReadsClampsAndFillsIn()
    {
        var path = Path.Combine(Scratch(), "K-YOU.ini");
        // A missing file is created with defaults, Volume 100 among them.
        Assert.Equal(100, Config.Load(path, s => { }).Volume);
        Assert.Contains("PlayPause='", File.ReadAllText(path));

        // Out-of-range values are expected to be clamped: 99999 to 10000, -3 to 0, and 47 to 50. ]
        // reads as OemCloseBrackets and 7 as D7.
        File.WriteAllText(path, "PlayPause=F12\nVolumeUp=]\nVolumeDown=7\nTuneInDelayMs=99999\nAutoTuneOnEnter=-3\nVolume=47\nShowSongNames=0\n");
        var c = Config.Load(path, s => { });
        Assert.Equal(new[] { Keys.F12, Keys.OemCloseBrackets, Keys.D7 }, new[] { c.PlayPause, c.VolumeUp, c.VolumeDown });
        Assert.Equal(new[] { 10000, 0, 50 }, new[] { c.TuneInDelayMs, c.AutoTuneOnEnter, c.Volume });
        Assert.False(c.ShowSongNames);
        var saved = File.ReadAllText(path);
        // Saving adds the keys the file lacked and keeps the typed form of VolumeUp.
        Assert.Contains("UsedBefore=0", saved);
        Assert.Contains("VolumeUp=]", saved);
    }

    [Fact]
    public void TitlesAreBannersOnePerTextUpToTheCap()
    {
        var dir = Scratch();
        File.WriteAllText(Path.Combine(dir, "t9.png"), "");
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "");
        var titles = new Titles(dir, s => { });
        // Construction deletes the stray t9.png but leaves the text file.
        Assert.Equal(new[] { "notes.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName));

        var png = titles.Get("Song");
        using (var image = Image.FromFile(png)) Assert.Equal(new Size(1280, 80), image.Size);
        Assert.Equal(png, titles.Get("Song"));
        // With Song, the numbers 1 to 119 make 120 titles; the next one is refused with null.
        for (int i = 1; i < 120; i++) Assert.NotNull(titles.Get("Song " + i));
        Assert.Null(titles.Get("one too many"));
    }

    [Fact]
    public void SilentTracksAreWrittenOnceAndMended()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Rockstar Games", "GTA V", "User Music");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        var log = new List<string>();
        Assert.Equal(3, SilentTracks.Ensure(log.Add));
        var bytes = File.ReadAllBytes(Path.Combine(dir, "K-YOU silence 3.mp3"));
        // 600 s × 44100 / 1152 frames of 104 bytes each.
        Assert.True(bytes.Length >= 600 * 44100 / 1152 * 104);   // ten minutes
        var frame = new byte[] { 0xFF, 0xFB, 0x10, 0xC0 }.Concat(new byte[100]);
        Assert.Equal(Enumerable.Repeat(frame, bytes.Length / 104).SelectMany(f => f), bytes);
        Assert.Equal(0, SilentTracks.Ensure(log.Add));

        File.WriteAllBytes(Path.Combine(dir, "K-YOU silence 2.mp3"), bytes.Take(500).ToArray());
        // Only the truncated file is rewritten.
        Assert.Equal(1, SilentTracks.Ensure(log.Add));

        Directory.Delete(dir, true);
        // A file at the folder's path makes writing fail, which Ensure logs and reports as 0.
        File.WriteAllText(dir, "a file where the folder should be");
        Assert.Equal(0, SilentTracks.Ensure(log.Add));
        Assert.Contains("silent tracks: cannot write", log.Last());
        File.Delete(dir);
    }
}
