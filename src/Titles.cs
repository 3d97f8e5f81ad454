using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// The track titles, drawn as PNG banners for the HUD. One per title, capped
/// per session; the folder is emptied at start.
/// </summary>
internal class Titles {
	private const int MAX = 120;
	private readonly string dir;
	private readonly Action<string> log;
	private readonly Dictionary<string, string> map = new Dictionary<string, string>();
	private readonly object gate = new object();   // the media side and the key handler both get here
	private bool capLogged;

	public Titles(string dir, Action<string> log) {
		this.dir = dir;
		this.log = log;
		Directory.CreateDirectory(dir);
		// Clearing at start keeps old files out of this session's numbering.
		foreach (string n in Directory.GetFiles(dir, "*.png"))
			try { File.Delete(n); } catch (Exception) { }
	}

	/// <summary>
	/// Titles are cached by text. Null is returned when the cap is reached or rendering fails, and
	/// a failed text is not stored, so it is tried again.
	/// </summary>
	public string Get(string text) {
		lock (gate) {
			string png;
			if (map.TryGetValue(text, out png)) return png;
			if (map.Count >= MAX) {
				if (!capLogged) log("titles: " + MAX + " shown this session, no more until the game restarts");
				capLogged = true;
				return null;
			}
			// Entries are never removed, so the names stay unique: the fifth title becomes t5.png.
			png = Path.Combine(dir, "t" + (map.Count + 1) + ".png");
			try { Banner.Render(text, png); }
			catch (Exception e) { log("title render failed: " + e.Message); return null; }
			map[text] = png;
			return png;
		}
	}
}
