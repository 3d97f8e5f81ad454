/*
 * Collects the player's audio files from the Music folder at Start and plays them on a background
 * thread that wakes every 50 ms. Game threads only set volatile fields and queue commands, while
 * the reader and output device belong to the media thread. Each pass drains the queue and asks Why
 * for a reason to stay silent. It then opens the next song when one has ended, applies the volume,
 * and pauses or resumes to match. Stop joins the thread, so Start must have run first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.Wave;

internal enum Cmd { Next, Previous, PlayPause }

// The music itself: the player's own songs, played on a thread of its own while K-YOU is wanted.
internal class Media
{
    /// <summary>
    /// Matched against the lower-cased extension, so .MP3 counts too.
    /// </summary>
    static readonly string[] Kinds = { ".mp3", ".wav", ".aif", ".aiff", ".wma", ".m4a", ".aac", ".flac" };

    readonly Action<string> log;
    readonly Config cfg;
    readonly Func<string, string> title;
    readonly ConcurrentQueue<Cmd> commands = new ConcurrentQueue<Cmd>();
    List<string> songs = new List<string>();
    Thread thread;
    // Set from the game's threads.
    volatile bool stopping, want, duck;
    /// <summary>
    /// beat is the TickCount of the last Heartbeat. bannerVersion rises with each new banner, so a
    /// reader can tell a new banner even when the path repeats.
    /// </summary>
    volatile int volume, beat, bannerVersion;
    volatile string bannerPath;
    // The media thread's own.
    AudioFileReader reader;
    WaveOutEvent output;
    int index, pauseKeyAt;
    bool userPaused;
    string pauseKey, lastWhy = "off air";

    public Media(Action<string> log, Config cfg, Func<string, string> title)
    {
        this.log = log;
        this.cfg = cfg;
        this.title = title;
        volume = cfg.Volume;
    }

    public int BannerVersion { get { return bannerVersion; } }
    public string BannerPath { get { return bannerPath; } }

    public void Start()
    {
        var music = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        if (Directory.Exists(music))
            songs = Directory.GetFiles(music, "*", SearchOption.AllDirectories)
                .Where(f => Kinds.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        log(songs.Count == 0 ? "media: no songs in " + music + ", K-YOU stays silent" : "media: " + songs.Count + " songs in " + music);
        thread = new Thread(Run) { IsBackground = true, Name = "K-YOU media" };
        thread.Start();
    }

    public void Heartbeat() { beat = Environment.TickCount; }
    public void SetWant(bool on) { want = on; }
    public void SetDuck(bool on) { duck = on; }
    public void SetVolume(int percent) { volume = percent; }
    public void Send(Cmd c) { commands.Enqueue(c); }

    public void Stop()
    {
        stopping = true;
        thread.Join();
    }

    void Run()
    {
        while (!stopping)
        {
            Cmd c;
            while (commands.TryDequeue(out c))
            {
                if (c == Cmd.PlayPause)
                {
                    userPaused = !userPaused;
                    log("media: play/pause");
                }
                else if (songs.Count > 0)
                {
                    // Adding Count - 1 rather than subtracting 1 keeps the sum non-negative: with
                    // 3 songs, Previous from 0 gives (0 + 2) % 3 = 2, and Next from 2 gives 0.
                    index = (index + (c == Cmd.Next ? 1 : songs.Count - 1)) % songs.Count;
                    log("media: " + (c == Cmd.Next ? "next " : "previous ") + Title());
                    Open();
                }
            }

            string why = Why();
            if (why != lastWhy) log(why == null ? "media: playing" : "media: paused (" + why + ")");
            lastWhy = why;
            bool on = why == null;
            // A freshly opened song and a finished one both report Stopped; only the finished one
            // has a reader position past 0.
            if (on && (output == null || reader.Position > 0 && output.PlaybackState == PlaybackState.Stopped))
            {
                if (output != null) index++;      // the song is over: the next, round the list
                Open();
            }
            // Set on every pass, so a change lands within about 50 ms: volume 50 while ducked
            // gives 0.5 × 1/3 ≈ 0.167.
            if (reader != null) reader.Volume = volume / 100f * (duck && cfg.DuckDuringDialogue ? 1 / 3f : 1);
            if (output != null && on != (output.PlaybackState == PlaybackState.Playing))
            {
                if (!on) output.Pause();
                else
                {
                    output.Play();
                    // Called on each resume, so the title is shown again after any pause, not only
                    // for a new song.
                    ShowTitle();
                }
            }
            Thread.Sleep(50);
        }
        Close();
    }

    // Why the music must not play now, or null when it may.
    string Why()
    {
        int now = Environment.TickCount;
        var key = Input.PauseKeyDown();
        if (key != null) { pauseKey = key; pauseKeyAt = now; }
        if (!want) return "off air";
        if (songs.Count == 0) return "no songs";
        if (userPaused) return "play/pause";
        if (now - beat > 500) return "game not ticking";
        if (cfg.PauseOnAltTab && !Input.GameFocused()) return "Alt+Tab";
        // Holds the music for 1000 ms after the last press. The key is read before the early
        // returns, so presses count even off air.
        if (pauseKey != null && now - pauseKeyAt < 1000) return pauseKey;
        return null;
    }

    // Opens the current song; one that cannot be opened is logged and left out.
    void Open()
    {
        Close();
        while (songs.Count > 0)
        {
            // Wraps an index pushed past the end by index++ or by removing the last song: with 3
            // songs and index 2, index++ gives 3, and 3 % 3 = 0.
            index %= songs.Count;
            try
            {
                reader = new AudioFileReader(songs[index]);
                output = new WaveOutEvent();
                output.Init(reader);
                return;
            }
            catch (Exception ex)
            {
                log("media: cannot play " + songs[index] + ": " + ex.Message);
                Close();
                songs.RemoveAt(index);
            }
        }
    }

    void Close()
    {
        if (output != null) output.Dispose();
        if (reader != null) reader.Dispose();
        output = null;
        reader = null;
    }

    void ShowTitle()
    {
        if (!cfg.ShowSongNames) return;
        var png = title(Title());
        if (png == null) return;
        bannerPath = png;
        bannerVersion++;
    }

    string Title() { return Path.GetFileNameWithoutExtension(songs[index]); }
}
