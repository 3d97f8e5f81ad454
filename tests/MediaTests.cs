/*
 * Each test lays out a Music folder with a 0.4 s and a 30 s square-wave WAV and a text file named
 * c.mp3. It loads Config and Titles from a fresh temp folder and starts Media already wanted.
 * Playback is measured through the file SPEAKER_FILE names: Heard and Silent watch it grow, and
 * LoudestAfter reads it as 32-bit floats. Game imitates the script's ticks by calling Heartbeat
 * every 20 ms.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.Wave;
using Xunit;

// Media as KYou.cs joins it, on the winmm and user32 stand-ins: SPEAKER_FILE holds what was played.
public class MediaTests : IDisposable
{
    [DllImport("user32.dll")] static extern void PressKey(int key);
    [DllImport("user32.dll")] static extern void SetGameFocus(int focused);

    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "kyou-" + Guid.NewGuid())).FullName;
    readonly ConcurrentQueue<string> log = new ConcurrentQueue<string>();
    readonly Config cfg;
    readonly Titles titles;
    readonly Media media;
    string speaker;

    public MediaTests()
    {
        var music = Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)).FullName;
        Song(Path.Combine(music, "a.wav"), 0.4);
        Song(Path.Combine(music, "b.wav"), 30);
        // Sorted last, this is the song that Open fails on and removes.
        File.WriteAllText(Path.Combine(music, "c.mp3"), "not a song");
        Listen();
        cfg = Config.Load(Path.Combine(dir, "K-YOU.ini"), log.Enqueue);
        titles = new Titles(Path.Combine(dir, "K-YOU"), log.Enqueue);
        media = new Media(log.Enqueue, cfg, titles.Get);
        media.Start();
        media.SetWant(true);
    }

    public void Dispose()
    {
        media.Stop();
        SetGameFocus(1);
    }

    // 8 kHz mono, a square wave at half of full scale.
    static void Song(string path, double seconds)
    {
        using (var w = new WaveFileWriter(path, new WaveFormat(8000, 16, 1)))
            for (int i = 0; i < 8000 * seconds; i++) w.WriteSample(i / 10 % 2 == 0 ? 0.5f : -0.5f);
    }

    void Listen()
    {
        // A fresh name per call, so LoudestAfter reads only what plays after the change.
        speaker = Path.Combine(dir, Guid.NewGuid() + ".raw");
        Environment.SetEnvironmentVariable("SPEAKER_FILE", speaker);
    }

    long Heard() { return File.Exists(speaker) ? new FileInfo(speaker).Length : 0; }

    // The peak of what is played after a change, from NAudio's float samples.
    double LoudestAfter(Action change)
    {
        change();
        // Gives the media thread's 50 ms pass time to apply the change before listening.
        Game(150);
        Listen();
        Game(700);
        var b = File.ReadAllBytes(speaker);
        return Enumerable.Range(0, b.Length / 4).Max(i => Math.Abs(BitConverter.ToSingle(b, 4 * i)));
    }

    // The game ticking for ms milliseconds.
    void Game(int ms)
    {
        for (int t = 0; t < ms; t += 20) { media.Heartbeat(); Thread.Sleep(20); }
    }

    // Whether nothing more is played after stop, the game ticking or not.
    bool Silent(Action stop, bool ticking = true)
    {
        stop();
        long n = Heard();
        // Without ticking, heartbeats lapse past Why's 500 ms limit.
        if (ticking) Game(700); else Thread.Sleep(700);
        return Heard() == n;
    }

    [Fact]
    public void PlaysWhileWantedAndTheGameTicks()
    {
        Game(600);
        Assert.True(Heard() > 0);
        Assert.True(Silent(() => { media.SetWant(false); Game(400); }));
        Assert.False(Silent(() => media.SetWant(true)));
        Assert.True(Silent(() => Thread.Sleep(1000), false));
        Assert.Equal("media: paused (game not ticking)", log.Last());
    }

    [Fact]
    public void VolumeAndDucking()
    {
        // 0.5 is the square's amplitude at the default volume of 100. Setting 50% halves it,
        // ducking takes a third, and turning DuckDuringDialogue off while still ducked restores
        // 0.25.
        Assert.Equal(0.5, LoudestAfter(() => { }), 3);
        Assert.Equal(0.25, LoudestAfter(() => media.SetVolume(50)), 3);
        Assert.Equal(0.25 / 3, LoudestAfter(() => media.SetDuck(true)), 3);
        Assert.Equal(0.25, LoudestAfter(() => cfg.DuckDuringDialogue = false), 3);
    }

    [Fact]
    public void SongsGoOnWithTheirTitlesAndPlayPausePauses()
    {
        // a.wav lasts 0.4 s, so its banner shows first and b's appears after it ends.
        Game(300);
        Assert.Equal(titles.Get("a"), media.BannerPath);
        int shown = media.BannerVersion;
        Game(1000);
        Assert.Equal(titles.Get("b"), media.BannerPath);
        Assert.True(media.BannerVersion > shown);

        // The songs are a, b and c.mp3, with index at 1. Next gives 2, c.mp3 fails and is removed,
        // and 2 % 2 wraps back to a.
        media.Send(Cmd.Next);
        Game(200);
        Assert.Contains(log, l => l.StartsWith("media: cannot play") && l.Contains("c.mp3"));
        Assert.Equal(titles.Get("a"), media.BannerPath);

        Assert.True(Silent(() => { media.Send(Cmd.PlayPause); Game(400); }));
        Assert.False(Silent(() => media.Send(Cmd.PlayPause)));
    }

    [Fact]
    public void PauseKeyPausesAtOnceAndAltTabOnlyWhenSet()
    {
        Game(500);
        // 0x1B is the Escape key code. The pause lasts 1000 ms from the press, so after 1200 ms
        // more the music plays again.
        PressKey(0x1B);
        Game(150);
        Assert.Equal("media: paused (Esc)", log.Last());
        Game(1200);
        Assert.Equal("media: playing", log.Last());

        cfg.PauseOnAltTab = false;
        SetGameFocus(0);
        Game(300);
        Assert.Equal("media: playing", log.Last());
        cfg.PauseOnAltTab = true;
        Game(300);
        Assert.Equal("media: paused (Alt+Tab)", log.Last());
    }
}
