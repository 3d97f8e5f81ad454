/*
 * Reads and writes the settings file as key=value lines. Load starts from the field defaults,
 * writes the file if it is missing, and otherwise overrides each field whose key it finds. It then
 * logs the result. Save rebuilds the whole file from the current fields with its help text. Keys
 * are read by ParseKey and written by KeyName, so a saved key reads back as the same value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

internal class Config
{
    /// <summary>
    /// KeyName searches this table by value, so each Keys value must appear only once.
    /// </summary>
    static readonly Dictionary<string, Keys> Symbols = new Dictionary<string, Keys>
    {
        { "'", Keys.OemQuotes }, { ";", Keys.OemSemicolon }, { "\\", Keys.OemPipe },
        { "/", Keys.OemQuestion }, { "[", Keys.OemOpenBrackets }, { "]", Keys.OemCloseBrackets },
        { ",", Keys.Oemcomma }, { ".", Keys.OemPeriod }, { "-", Keys.OemMinus },
        { "=", Keys.Oemplus }, { "`", Keys.Oemtilde }
    };

    readonly string path;
    readonly Action<string> log;

    public Keys PlayPause = Keys.OemQuotes;
    public Keys VolumeDown = Keys.OemSemicolon;
    public Keys VolumeUp = Keys.OemPipe;
    public int TuneInDelayMs = 600;
    public bool ShowSongNames = true;
    public bool PauseOnAltTab = true;
    public int AutoTuneOnEnter = 1;
    public bool DuckDuringDialogue = true;
    public int Volume = 100;
    public bool UsedBefore;

    Config(string path, Action<string> log) { this.path = path; this.log = log; }

    public static Config Load(string path, Action<string> log)
    {
        var c = new Config(path, log);
        if (!File.Exists(path))
        {
            c.Save();                             // first launch: install the documented defaults
            log("settings: wrote defaults to " + path);
            return c;
        }
        // The set ignores case, so "volume=" counts as Volume in the check after the loop.
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            // Section headers are skipped, so a key works in any section. Unknown keys are
            // ignored. If a key repeats, its last line wins.
            if (line.Length == 0 || line[0] == ';' || line[0] == '#' || line[0] == '[') continue;
            var eq = line.IndexOf('=');
            // A line with no '=', or one that starts with '=', is skipped.
            if (eq <= 0) continue;
            var k = line.Substring(0, eq).Trim();
            var v = line.Substring(eq + 1).Trim();
            found.Add(k);
            switch (k.ToLowerInvariant())
            {
                case "playpause":         c.PlayPause = ParseKey(v, c.PlayPause); break;
                case "volumedown":        c.VolumeDown = ParseKey(v, c.VolumeDown); break;
                case "volumeup":          c.VolumeUp = ParseKey(v, c.VolumeUp); break;
                // A value that is not a number keeps the field's current value before clamping.
                case "tuneindelayms":     c.TuneInDelayMs = Clamp(Int(v, c.TuneInDelayMs), 0, 10000); break;
                // Any value other than "0", including an empty value, turns these options on.
                // UsedBefore is the opposite: only "1" turns it on.
                case "showsongnames":     c.ShowSongNames = v != "0"; break;
                case "pauseonalttab":     c.PauseOnAltTab = v != "0"; break;
                case "autotuneonenter":   c.AutoTuneOnEnter = Clamp(Int(v, c.AutoTuneOnEnter), 0, 2); break;
                case "duckduringdialogue":c.DuckDuringDialogue = v != "0"; break;
                // Rounds to the nearest 10, with halves going up. For example, 47 gives 52/10*10 =
                // 50, 44 gives 40, and 250 gives 250, which is then clamped to 100.
                case "volume":            c.Volume = Clamp((Int(v, c.Volume) + 5) / 10 * 10, 0, 100); break;   // steps of 10
                case "usedbefore":        c.UsedBefore = v == "1"; break;
            }
        }
        // Save writes every field, so this rewrite also replaces the user's file with normalized
        // values. Any unknown lines are dropped.
        if (!found.Contains("Volume") || !found.Contains("UsedBefore"))
            c.Save();                             // fill newly added keys with their defaults
        log(string.Format("settings: PlayPause={0} VolumeDown={1} VolumeUp={2} TuneInDelayMs={3} ShowSongNames={4} PauseOnAltTab={5} AutoTuneOnEnter={6} DuckDuringDialogue={7} Volume={8} UsedBefore={9}",
            KeyName(c.PlayPause), KeyName(c.VolumeDown), KeyName(c.VolumeUp),
            c.TuneInDelayMs, B(c.ShowSongNames), B(c.PauseOnAltTab), c.AutoTuneOnEnter, B(c.DuckDuringDialogue), c.Volume, B(c.UsedBefore)));
        return c;
    }

    public void Save()
    {
        var lines = new[]
        {
            "; K-YOU for GTA V (ExampleMaker) settings. Edit while the game is closed.",
            "",
            "[Keys]",
            "; Only active while you are on K-YOU in a vehicle.",
            "; Next / previous song are the game's own Self Radio keys: = and - unless you changed them in",
            ";   Settings > Key Bindings > Vehicle (Next Radio Track / Previous Radio Track).",
            "; A key: a letter, a digit, one of  ' ; \\ / [ ] , . - = `  , a name such as F12, NumPad0, End, Pause,",
            ";   or None. The defaults ' ; \\ are keys the game itself doesn't use.",
            "PlayPause=" + KeyName(PlayPause),
            "VolumeDown=" + KeyName(VolumeDown),
            "VolumeUp=" + KeyName(VolumeUp),
            "",
            "[Behaviour]",
            "; How long the radio must rest on K-YOU before the music starts (scrolling past it does nothing)",
            "TuneInDelayMs=" + TuneInDelayMs,
            "; Show the song name on screen when it changes",
            "ShowSongNames=" + B(ShowSongNames),
            "; Pause the music while the game is in the background (Alt+Tab)",
            "PauseOnAltTab=" + B(PauseOnAltTab),
            "; Getting into a vehicle: 0 = keep the station the game picks,",
            ";   1 = stay on K-YOU if you were on it in the last vehicle, 2 = always start on K-YOU",
            "AutoTuneOnEnter=" + AutoTuneOnEnter,
            "; Lower the music while characters talk or a phone call is on",
            "DuckDuringDialogue=" + B(DuckDuringDialogue),
            "; K-YOU volume in percent of the player's own volume (the volume keys change it in game)",
            "Volume=" + Volume,
            "",
            "[State]",
            "; 0 shows a short \"K-YOU is ready\" hint each session until you tune in once",
            "UsedBefore=" + B(UsedBefore),
            ""
        };
        // A failed write is logged rather than thrown, so Load still returns the settings it read.
        try { File.WriteAllLines(path, lines, new UTF8Encoding(false)); }
        catch (Exception ex) { log("settings: cannot write " + path + ": " + ex.Message); }
    }

    static Keys ParseKey(string v, Keys fallback)
    {
        Keys k;
        // Symbols are checked first, so "=" or "-" never reaches the enum parse below.
        if (Symbols.TryGetValue(v, out k)) return k;
        if (v.Length == 1 && char.IsLetterOrDigit(v[0]))
            return char.IsDigit(v[0]) ? Keys.D0 + (v[0] - '0') : (Keys)char.ToUpperInvariant(v[0]);
        // Accepts enum names in any case, such as "f12" or "none". Anything unrecognized keeps the
        // fallback.
        if (Enum.TryParse(v, true, out k)) return k;
        return fallback;
    }

    public static string KeyName(Keys k)
    {
        foreach (var kv in Symbols) if (kv.Value == k) return kv.Key;
        // Digit keys are written as "5" rather than the enum's "D5".
        if (k >= Keys.D0 && k <= Keys.D9) return "" + (char)('0' + (k - Keys.D0));
        return k.ToString();
    }

    static int Int(string v, int fallback) { int r; return int.TryParse(v, out r) ? r : fallback; }
    static int Clamp(int v, int lo, int hi) { return Math.Max(lo, Math.Min(hi, v)); }
    static string B(bool b) { return b ? "1" : "0"; }
}
