// Stand-in for ScriptHookVDotNet3's GTA, GTA.Native and GTA.UI: only the members K-YOU calls.
// There is no game: natives answer what the host was told (Host.cs), and sprites are only noted as drawn.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace GTA
{
    public abstract class Script
    {
        protected Script()
        {
            BaseDirectory = Path.GetDirectoryName(GetType().Assembly.Location);
        }

        public string BaseDirectory { get; }
        public int Interval { get; set; }

        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;
        public event EventHandler Aborted;

        internal void RaiseTick() { Tick?.Invoke(this, EventArgs.Empty); }
        /// <summary>
        /// KeyUp follows KeyDown at once here, with no held key in between.
        /// </summary>
        internal void RaiseKey(Keys key)
        {
            KeyDown?.Invoke(this, new KeyEventArgs(key));
            KeyUp?.Invoke(this, new KeyEventArgs(key));
        }
        internal void RaiseAborted() { Aborted?.Invoke(this, EventArgs.Empty); }
    }

    public static class Game
    {
        // No game file: the stand-in's own version.
        public static Version FileVersion { get { return typeof(Game).Assembly.GetName().Version; } }
    }
}

namespace GTA.Native
{
    /// <summary>
    /// Unlike ScriptHookVDotNet's Hash, this enum declares no natives; a value gets a name only
    /// when Host finds it in a script's static field.
    /// </summary>
    public enum Hash : ulong { }

    public class InputArgument
    {
        internal readonly object Value;
        InputArgument(object value) { Value = value; }

        public static implicit operator InputArgument(bool value) { return new InputArgument(value); }
        public static implicit operator InputArgument(int value) { return new InputArgument(value); }
        public static implicit operator InputArgument(string value) { return new InputArgument(value); }

        public override string ToString() { return Value is bool ? ((bool)Value ? "1" : "0") : "" + Value; }
    }

    public static class Function
    {
        // Answers set by the host: "NAME" for any arguments, "NAME args" for those only.
        internal static readonly Dictionary<string, string> Answers = new Dictionary<string, string>();
        internal static readonly Dictionary<Hash, string> Names = new Dictionary<Hash, string>();

        public static void Call(Hash hash, params InputArgument[] arguments)
        {
            Console.WriteLine(Line(hash, arguments));
        }

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            string answer;
            if (!Answers.TryGetValue(Line(hash, arguments), out answer) && !Answers.TryGetValue(Name(hash), out answer))
                return default(T);
            if (typeof(T) == typeof(bool)) return (T)(object)(answer == "1");
            return (T)Convert.ChangeType(answer, typeof(T));
        }

        static string Name(Hash hash)
        {
            string name;
            return Names.TryGetValue(hash, out name) ? name : "0x" + ((ulong)hash).ToString("X16");
        }

        static string Line(Hash hash, InputArgument[] arguments)
        {
            return string.Join(" ", new[] { Name(hash) }.Concat(arguments.Select(a => a.ToString())));
        }
    }
}

namespace GTA.UI
{
    public class CustomSprite
    {
        // Sprites drawn since the host last looked.
        internal static readonly HashSet<CustomSprite> Drawn = new HashSet<CustomSprite>();
        internal readonly string File;

        /// <summary>
        /// Size, position, rotation and centering are ignored here, while ScriptHookVDotNet's
        /// sprite uses them to place it on screen.
        /// </summary>
        public CustomSprite(string filename, SizeF size, PointF position, Color color, float rotation, bool centered)
        {
            File = filename;
            Color = color;
        }

        public Color Color { get; set; }

        public void Draw() { Drawn.Add(this); }
    }
}
