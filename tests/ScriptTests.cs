/*
 * Builds a throwaway game folder with the host executable, K-YOU.dll, NAudio, libwinmm.so and
 * libuser32.so. It runs the host under mono and feeds it answer and command lines. Play returns
 * K-YOU.log and keeps the host's output and the saved ini for the assertions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// K-YOU as the game runs it: the host stand-in in a game folder laid out as `make run` does, fed typed lines.
public class ScriptTests
{
    const string InCar = "IS_PLAYER_PLAYING = 1\nIS_PED_IN_ANY_VEHICLE = 1\nGET_VEHICLE_PED_IS_IN = 7\n" +
        "DOES_PLAYER_VEH_HAVE_RADIO = 1\nGET_IS_VEHICLE_ENGINE_RUNNING = 1\n";

    string scripts, output, settings;

    string Play(string ini, string lines)
    {
        var bin = Path.GetDirectoryName(typeof(ScriptTests).Assembly.Location);
        var game = Path.Combine(Path.GetTempPath(), "kyou-" + Guid.NewGuid());
        scripts = Directory.CreateDirectory(Path.Combine(game, "scripts")).FullName;
        File.Copy(Path.Combine(bin, "ScriptHookVDotNet3.exe"), Path.Combine(game, "ScriptHookVDotNet3.exe"));
        foreach (var f in new[] { "K-YOU.dll", "NAudio.dll", "libwinmm.so", "libuser32.so" })
            File.Copy(Path.Combine(bin, f), Path.Combine(scripts, f));
        if (ini != null) File.WriteAllText(Path.Combine(scripts, "K-YOU.ini"), ini);
        var start = new ProcessStartInfo("mono", "ScriptHookVDotNet3.exe")
            { WorkingDirectory = game, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        using (var host = Process.Start(start))
        {
            // The host answers "? sync" once it has run the lines; the files are read before it stops.
            host.StandardInput.Write(lines + "sync\n");
            host.StandardInput.Flush();
            string line;
            while ((line = host.StandardOutput.ReadLine()) != null && line != "? sync") output += line + "\n";
            // Read before standard input closes, while the host and script are still running.
            settings = File.ReadAllText(Path.Combine(scripts, "K-YOU.ini"));
            var log = File.ReadAllText(Path.Combine(scripts, "K-YOU.log"));
            host.StandardInput.Close();
            host.WaitForExit();
            return log;
        }
    }

    static TimeSpan At(string log, string what)
    {
        // Each log line starts with a 12-character time that TimeSpan.Parse reads.
        return TimeSpan.Parse(log.Split('\n').First(l => l.Contains(what)).Substring(0, 12));
    }

    [Fact]
    public void OnAirWhenTunedInAndVolumeKeySaved()
    {
        // The semicolon key is expected to lower the volume from 100 to 90 percent, and leaving
        // the car is expected to take K-YOU off air.
        var log = Play(null, InCar + "GET_PLAYER_RADIO_STATION_NAME = RADIO_19_USER\nwait 1500\nkey OemSemicolon\nwait 200\n" +
            "IS_PED_IN_ANY_VEHICLE = 0\nwait 200\n");
        // Tune-in is expected 500 to 1000 ms after the script sees the vehicle.
        Assert.InRange((At(log, "ON AIR") - At(log, "STATE veh=1")).TotalMilliseconds, 500, 1000);
        Assert.True(At(log, "key: volume 90%") < At(log, "off air"));
        Assert.Contains("Volume=90", settings);
        Assert.Contains("sprite drawn: " + Path.Combine(scripts, "K-YOU"), output);
    }

    [Fact]
    public void AutoTuneOnEnterPutsTheCarOnKYou()
    {
        var log = Play("AutoTuneOnEnter=2\n", InCar + "GET_PLAYER_RADIO_STATION_NAME = RADIO_01_CLASS_ROCK\nwait 1200\n");
        // 7 is the vehicle handle that InCar made GET_VEHICLE_PED_IS_IN return; the host prints
        // each void native call.
        Assert.Contains("SET_VEH_RADIO_STATION 7 RADIO_19_USER", output);
        Assert.Contains("auto-tune: RADIO_01_CLASS_ROCK -> K-YOU", log);
    }
}
