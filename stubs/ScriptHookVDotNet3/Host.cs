// Stand-in for GTA V with ScriptHookVDotNet: run in a game folder, it loads the scripts in scripts/ and plays the game's
// part from lines typed on standard input (see README.md). No game logic: natives answer what they were told.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using GTA.Native;
using GTA.UI;

namespace GTA
{
    static class Host
    {
        // The user32 stand-in that the scripts beside it load.
        [DllImport("scripts/libuser32.so")] static extern void PressKey(int key);
        [DllImport("scripts/libuser32.so")] static extern void SetGameFocus(int focused);

        static readonly List<Script> scripts = new List<Script>();
        static readonly Dictionary<Script, int> lastTick = new Dictionary<Script, int>();
        static HashSet<CustomSprite> shown = new HashSet<CustomSprite>();

        static void Main()
        {
            // Only compiled .dll files are loaded, unlike ScriptHookVDotNet, which also compiles
            // .cs and .vb scripts from scripts/.
            foreach (var dll in Directory.GetFiles("scripts", "*.dll"))
            {
                var types = Assembly.LoadFrom(dll).GetTypes();
                foreach (var f in types.SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
                    if (f.FieldType == typeof(Hash)) Function.Names[(Hash)f.GetValue(null)] = f.Name;
                foreach (var t in types.Where(t => t.IsSubclassOf(typeof(Script)) && !t.IsAbstract))
                {
                    Console.WriteLine("loaded script " + t.Name + " from " + dll);
                    scripts.Add((Script)Activator.CreateInstance(t));
                }
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int eq = Array.IndexOf(words, "=");
                if (words.Length == 0) continue;
                if (eq > 0) Function.Answers[string.Join(" ", words, 0, eq)] = string.Join(" ", words, eq + 1, words.Length - eq - 1);
                else if (words[0] == "wait" && words.Length == 2) Run(int.Parse(words[1]));
                else if (words[0] == "key" && words.Length == 2) foreach (var s in scripts) s.RaiseKey((Keys)Enum.Parse(typeof(Keys), words[1], true));
                else if (words[0] == "press" && words.Length == 2) PressKey(int.Parse(words[1]));
                else if (words[0] == "focus" && words.Length == 2) SetGameFocus(int.Parse(words[1]));
                else Console.WriteLine("? " + line);
            }
            foreach (var s in scripts) s.RaiseAborted();
        }

        // Runs the game for ms milliseconds: about 60 frames a second, each script ticking every frame or every Interval ms.
        static void Run(int ms)
        {
            int start = Environment.TickCount;
            while (Environment.TickCount - start < ms)
            {
                int now = Environment.TickCount;
                foreach (var s in scripts)
                {
                    int last;
                    if (s.Interval > 0 && lastTick.TryGetValue(s, out last) && now - last < s.Interval) continue;
                    lastTick[s] = now;
                    s.RaiseTick();
                }
                foreach (var c in CustomSprite.Drawn.Except(shown)) Console.WriteLine("sprite drawn: " + c.File);
                foreach (var c in shown.Except(CustomSprite.Drawn)) Console.WriteLine("sprite gone: " + c.File);
                shown = new HashSet<CustomSprite>(CustomSprite.Drawn);
                CustomSprite.Drawn.Clear();
                Thread.Sleep(16);
            }
        }
    }
}
