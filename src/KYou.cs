using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using GTA;
using GTA.Native;
using GTA.UI;

/// <summary>
/// SHVDN side of K-YOU. Watches the player's vehicle radio and plays our own
/// stream while K-YOU is tuned in.
/// </summary>
public class KYou : Script {
	public const string VERSION = "1.0.1";
	private const string STATION = "RADIO_19_USER";   // "K-YOU", our own slot
	private const int BANNER_MS = 3500;
	private const int BANNER_FADE_MS = 1000;
	private const int HINT_AFTER_MS = 8000;           // after the game has settled
	private const int BANNER_WAIT_MAX_MS = 8000;      // a wheel title waits this long
	private const int ENGINE_WAIT_MS = 8000;          // in a vehicle all this time and no engine: give up on holding it
	private const int AUTOTUNE_HOLD_MS = 4000;        // hold the station page this long, then leave the player in charge
	private const int AUTOTUNE_RETRY_MS = 900;        // give the game a moment to finish tuning and restarting the sound
	private const int INPUT_VEH_NEXT_RADIO = 81;      // control IDs, see Controls in the wiki
	private const int INPUT_VEH_PREV_RADIO = 82;
	private const int INPUT_VEH_NEXT_RADIO_TRACK = 83;
	private const int INPUT_VEH_PREV_RADIO_TRACK = 84;
	private const int INPUT_VEH_RADIO_WHEEL = 85;
	private const int HUD_RADIO_STATIONS = 16;

	private static readonly Hash GET_PLAYER_RADIO_STATION_NAME = (Hash)0xF6D733C32076AD03;
	private static readonly Hash GET_NUM_UNLOCKED_RADIO_STATIONS = (Hash)0xF1620ECB50E01DE7;
	private static readonly Hash GET_RADIO_STATION_NAME = (Hash)0xB28ECA15046CA8B9;
	private static readonly Hash SET_VEH_RADIO_STATION = (Hash)0x1B9C0099CB942AC6;
	private static readonly Hash SET_RADIO_STATION_MUSIC_ONLY = (Hash)0x774BD811F656A122;
	private static readonly Hash DOES_PLAYER_VEH_HAVE_RADIO = (Hash)0x109697E2FFBAC8A1;
	private static readonly Hash IS_PAUSE_MENU_ACTIVE = (Hash)0xB0034A223497FFCB;
	private static readonly Hash GET_IS_LOADING_SCREEN_ACTIVE = (Hash)0x10D0A8F259E93EC9;
	private static readonly Hash IS_CUTSCENE_PLAYING = (Hash)0xD3C2E180A40F031E;
	private static readonly Hash IS_PLAYER_SWITCH_IN_PROGRESS = (Hash)0xD9D2CFFF49FAB35F;
	private static readonly Hash IS_SCREEN_FADED_OUT = (Hash)0xB16FCE9DDC7BA182;
	private static readonly Hash IS_MOBILE_PHONE_CALL_ONGOING = (Hash)0x7497D2CE2C30D24C;
	private static readonly Hash IS_SCRIPTED_CONVERSATION_ONGOING = (Hash)0x16754C556D2EDE3D;
	private static readonly Hash IS_ANY_SPEECH_PLAYING = (Hash)0x729072355FA39EC9;
	private static readonly Hash PLAYER_PED_ID = (Hash)0xD80958FC74E988A6;
	private static readonly Hash PLAYER_ID = (Hash)0x4F8644AF03D0E0D6;
	private static readonly Hash IS_PLAYER_PLAYING = (Hash)0x5E9564D8246B909A;
	private static readonly Hash IS_PED_IN_ANY_VEHICLE = (Hash)0x997ABD671D25CA0B;
	private static readonly Hash GET_VEHICLE_PED_IS_IN = (Hash)0x9A9112A0FE9A4713;
	private static readonly Hash GET_IS_VEHICLE_ENGINE_RUNNING = (Hash)0xAE31E7DF9B5B132E;
	private static readonly Hash IS_CONTROL_JUST_PRESSED = (Hash)0x580417101DDB492F;
	private static readonly Hash IS_CONTROL_PRESSED = (Hash)0xF3A21BCD95725A4A;
	private static readonly Hash IS_HUD_COMPONENT_ACTIVE = (Hash)0xBC4C9EA5391ECC0D;
	private static readonly Hash GET_FILENAME_FOR_AUDIO_CONVERSATION = (Hash)0x7B5280EBA9840C72;
	private static readonly Hash BEGIN_TEXT_COMMAND_THEFEED_POST = (Hash)0x202709F4C58A0424;
	private static readonly Hash ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME = (Hash)0x6C188BE134E074AA;
	private static readonly Hash END_TEXT_COMMAND_THEFEED_POST_TICKER = (Hash)0x2ED7843F8F801023;

	private readonly string logPath;
	private readonly Config cfg;
	private readonly Titles titles;
	private readonly Media media;
	private readonly Dictionary<string, CustomSprite> sprites = new Dictionary<string, CustomSprite>();
	private readonly HashSet<Keys> held = new HashSet<Keys>();
	private readonly int silentWritten;
	private bool first = true;
	private bool hintDone;
	private bool tuned;
	private bool lastWant;
	private bool lastInVeh;
	private bool sticky;                              // last time we got out, the station was ours
	private bool cfgDirty;
	private string vehStation = "";                   // station of the vehicle we are in
	private bool wheel;
	private bool autoTune;                            // hold <this vehicle's> radio on K-YOU for a while after sitting in
	private bool autoTuneSet;
	private int startedAt;
	private int tunedAt;
	private int enteredAt;
	private int engineAt;
	private int autoTunedAt;
	private int bannerStart;
	private int bannerSeen;
	private int bannerQueued;
	private CustomSprite banner;
	private string lastFlags = "";
	private readonly object logLock = new object();

	public KYou() {
		logPath = Path.Combine(BaseDirectory, "K-YOU.log");
		try {
			// The log is moved aside past 512 KiB, replacing any earlier old log.
			if (File.Exists(logPath) && new FileInfo(logPath).Length > 512 * 1024) {
				File.Copy(logPath, Path.Combine(BaseDirectory, "K-YOU.old.log"), true);
				File.Delete(logPath);
			}
		} catch (Exception) { }
		Log("=== K-YOU " + VERSION + " for GTA V (SelviVel). SHVDN " +
			typeof(Script).Assembly.GetName().Version + ", CLR " + Environment.Version);
		cfg = Config.Load(Path.Combine(BaseDirectory, "K-YOU.ini"), Log);
		titles = new Titles(Path.Combine(BaseDirectory, "K-YOU"), Log);
		silentWritten = SilentTracks.Ensure(Log);
		media = new Media(Log, cfg, titles.Get);
		media.Start();

		Interval = 0;   // every frame: we draw text and poll the controller
		Tick += OnTick;
		KeyDown += OnKeyDown;
		KeyUp += OnKeyUp;
		Aborted += OnAborted;
	}

	private void Log(string s) {
		// Tick thread and KeyDown thread both write.
		lock (logLock) {
			try { File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + s + Environment.NewLine); }
			catch (Exception) { }
		}
	}

	private static bool B(Hash h) { return Function.Call<bool>(h); }
	private static int I(bool b) { return b ? 1 : 0; }

	private void OnTick(object sender, EventArgs e) {
		// Heartbeat and DrawBanner sit outside the try, so they run every tick even when Step
		// throws.
		media.Heartbeat();
		try { Step(); }
		catch (Exception x) { Log("tick error: " + x); }
		DrawBanner();
	}

	private void Step() {
		// Differences are taken by subtraction, which stays correct across the int wrap-around of
		// TickCount.
		int now = Environment.TickCount;

		if (first) {
			first = false;
			startedAt = now;
			Log("game " + Game.FileVersion + "; wheel name of " + STATION + " = '" +
				Function.Call<string>(GET_FILENAME_FOR_AUDIO_CONVERSATION, STATION) +
				"'; stations: " + StationList());
			// Applied on the first tick and again on every tune-in.
			Function.Call(SET_RADIO_STATION_MUSIC_ONLY, STATION, true);
		}

		int ped = Function.Call<int>(PLAYER_PED_ID);
		bool inVeh = Function.Call<bool>(IS_PED_IN_ANY_VEHICLE, ped, false);
		string station = inVeh ? (Function.Call<string>(GET_PLAYER_RADIO_STATION_NAME) ?? "") : "";
		bool hasRadio = inVeh && B(DOES_PLAYER_VEH_HAVE_RADIO);

		bool pauseMenu = B(IS_PAUSE_MENU_ACTIVE);
		bool loading = B(GET_IS_LOADING_SCREEN_ACTIVE);
		bool cutscene = B(IS_CUTSCENE_PLAYING);
		bool switching = B(IS_PLAYER_SWITCH_IN_PROGRESS);
		bool faded = B(IS_SCREEN_FADED_OUT);
		bool down = !Function.Call<bool>(IS_PLAYER_PLAYING, Function.Call<int>(PLAYER_ID));
		bool phone = B(IS_MOBILE_PHONE_CALL_ONGOING);
		bool conversation = B(IS_SCRIPTED_CONVERSATION_ONGOING);
		bool speech = Function.Call<bool>(IS_ANY_SPEECH_PLAYING, ped);
		// The game draws the radio-wheel HUD even with it switched off; holding
		// the wheel key is the clean signal.
		wheel = inVeh && Function.Call<bool>(IS_CONTROL_PRESSED, 0, INPUT_VEH_RADIO_WHEEL);
		bool wheelHud = Function.Call<bool>(IS_HUD_COMPONENT_ACTIVE, HUD_RADIO_STATIONS);
		bool choosing = wheel || inVeh && (Function.Call<bool>(IS_CONTROL_PRESSED, 0, INPUT_VEH_NEXT_RADIO) ||
			Function.Call<bool>(IS_CONTROL_PRESSED, 0, INPUT_VEH_PREV_RADIO));
		// 0 stands for no vehicle. It is only passed on while inVeh is true.
		int veh = inVeh ? Function.Call<int>(GET_VEHICLE_PED_IS_IN, ped, false) : 0;
		bool engine = inVeh && Function.Call<bool>(GET_IS_VEHICLE_ENGINE_RUNNING, veh);

		Hints(now, loading || cutscene || switching || faded || down);
		// Must run before the settled test below, so that enteredAt and engineAt already describe
		// this tick's entry into a vehicle.
		AutoTune(now, inVeh, station, hasRadio, veh, engine, choosing);

		bool tunedNow = inVeh && station == STATION;
		// Only on the edge into K-YOU: tunedAt restarts the tune-in wait, and music-only is
		// applied again.
		if (tunedNow && !tuned) {
			tunedAt = now;
			Function.Call(SET_RADIO_STATION_MUSIC_ONLY, STATION, true);
			// Saved at once, so the first-use hint never comes back.
			if (!cfg.UsedBefore) { cfg.UsedBefore = true; cfg.Save(); }
		}
		tuned = tunedNow;

		// Hold off for a few seconds after the engine starts, so a quick
		// get-out-and-look-back does not start and stop the stream. With no
		// engine, wait a while before starting.
		bool settled = engineAt != 0 ? now - engineAt >= cfg.TuneInDelayMs : now - enteredAt >= ENGINE_WAIT_MS;
		// Tuning in also restarts the TuneInDelayMs wait through tunedAt, so both the engine wait
		// and the tune-in wait must pass.
		bool want = tuned && settled &&
			!pauseMenu && !loading && !cutscene && !switching && !faded && !down &&
			now - tunedAt >= cfg.TuneInDelayMs;
		media.SetWant(want);
		media.SetDuck(phone || conversation);

		// Direct controller keys. Applied to our player only, the game's own
		// radio wheel is untouched and stays for other stations.
		if (want) {
			if (Function.Call<bool>(IS_CONTROL_JUST_PRESSED, 0, INPUT_VEH_NEXT_RADIO_TRACK)) {
				Log("key: next (game control)");
				media.Send(Cmd.Next);
			}
			if (Function.Call<bool>(IS_CONTROL_JUST_PRESSED, 0, INPUT_VEH_PREV_RADIO_TRACK)) {
				Log("key: previous (game control)");
				media.Send(Cmd.Previous);
			}
		}

		string flags = "veh=" + I(inVeh) + " station=" + (station == "" ? "-" : station) +
			" radio=" + I(hasRadio) + " pause=" + I(pauseMenu) + " load=" + I(loading) +
			" cut=" + I(cutscene) + " switch=" + I(switching) + " fadedOut=" + I(faded) +
			" down=" + I(down) + " phone=" + I(phone) + " conversation=" + I(conversation) +
			" speech=" + I(speech) + " wheel=" + I(wheel) + " wheelHud=" + I(wheelHud) +
			" engine=" + I(engine);
		if (flags != lastFlags) { Log("STATE " + flags); lastFlags = flags; }

		if (want != lastWant) {
			Log(want ? "ON AIR (tuned to K-YOU)" : "off air");
			lastWant = want;
			// Going off air is where a volume change gets written.
			if (!want && cfgDirty) { cfg.Save(); cfgDirty = false; }
		}

		// Track titles shown when the player tunes in.
		if (want && media.BannerVersion != bannerSeen) {
			// Recorded even when no PNG exists, so a failed title is not retried every frame.
			bannerSeen = media.BannerVersion;
			string png = media.BannerPath;
			if (png != null) ShowBanner(png);
		}
	}

	private string StationList() {
		List<string> names = new List<string>();
		int n = Function.Call<int>(GET_NUM_UNLOCKED_RADIO_STATIONS);
		for (int i = 0; i < n; i++) names.Add(Function.Call<string>(GET_RADIO_STATION_NAME, i) ?? "?");
		return n + " [" + string.Join(" ", names.ToArray()) + "]";
	}

	private bool SelfRadioListed() {
		int n = Function.Call<int>(GET_NUM_UNLOCKED_RADIO_STATIONS);
		for (int i = 0; i < n; i++)
			if (Function.Call<string>(GET_RADIO_STATION_NAME, i) == STATION) return true;
		return false;
	}

	private void Hints(int now, bool busy) {
		// Shown once per start, after 8 s, and put off while the game is loading, fading or in a
		// cutscene.
		if (hintDone || busy || now - startedAt < HINT_AFTER_MS) return;
		hintDone = true;
		bool listed = SelfRadioListed();
		Log("hint: Self Radio on the wheel=" + I(listed) + ", silent tracks written this start=" + silentWritten + ", used before=" + I(cfg.UsedBefore));
		if (!listed) {
			Feed("K-YOU: Settings > Audio > Perform Quick Scan for Music, then pick K-YOU on the radio wheel.");
		} else if (!cfg.UsedBefore) {
			Feed("K-YOU is ready: in a vehicle, open the radio wheel and pick K-YOU.");
		}
	}

	private void Feed(string text) {
		Function.Call(BEGIN_TEXT_COMMAND_THEFEED_POST, "STRING");
		Function.Call(ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
		Function.Call(END_TEXT_COMMAND_THEFEED_POST_TICKER, false, true);
		Log("feed: " + text);
	}

	// Called every tick, in a vehicle or not.
	private void AutoTune(int now, bool inVeh, string st, bool hasRadio, int veh, bool engine, bool choosing) {
		// Entering: the setting decides; 1 follows the car we just came out
		// of.
		if (inVeh && !lastInVeh) {
			enteredAt = now;
			engineAt = 0;
			autoTunedAt = 0;
			autoTuneSet = false;
			// 2 always holds the station, 1 holds it only if we left the last vehicle on K-YOU,
			// and any other value never does.
			autoTune = cfg.AutoTuneOnEnter == 2 ||
				(cfg.AutoTuneOnEnter == 1 && sticky);
		}
		// Checked before vehStation is touched. On the exit tick st is already empty, and
		// vehStation still holds the last station heard inside the vehicle.
		if (!inVeh && lastInVeh) sticky = vehStation == STATION;
		if (inVeh) vehStation = st;
		lastInVeh = inVeh;
		if (!inVeh) return;

		// Remembered even after the engine turns off, so a quick engine cycle
		// does not look like the player taking K-YOU off.
		if (engine && engineAt == 0) {
			engineAt = now;
			// Only logged when the engine starts noticeably later than the entry itself.
			if (now - enteredAt > 100)
				Log("engine running, " + (now - enteredAt) + " ms after getting in (" +
					(st == "" ? "radio off" : st) + ")");
		}

		// The player is deciding: stop fighting him, and do not retune just
		// because he opened the wheel to pick someone else.
		if (!autoTune) return;
		if (choosing) { autoTune = false; Log("auto-tune: done, the player picks the station"); return; }

		// Stop once this long after the engine starts, or after a while with
		// no engine at all.
		bool gaveUp = engineAt != 0
			? now - engineAt > AUTOTUNE_HOLD_MS
			: now - enteredAt > ENGINE_WAIT_MS;
		// A vehicle still reporting no radio 2 s after entry ends the hold.
		if (gaveUp || (!hasRadio && now - enteredAt > 2000)) {
			autoTune = false;
			return;
		}

		// Wait for the game to have decided what it wants and for the sound to
		// be settled, then put ours back if it walked away.
		if (!hasRadio || now - enteredAt < 700 || now - autoTunedAt < AUTOTUNE_RETRY_MS) return;
		// If it already reads K-YOU, it is still set once while the engine is off and we have not
		// set it yet. After that, a match needs nothing.
		if (st == STATION) {
			if (autoTuneSet || engine) return;
		}

		Function.Call(SET_VEH_RADIO_STATION, veh, STATION);
		Log("auto-tune: " + (st == "" ? "radio off" : st) + (engine ? "" : " (engine off)") + " -> K-YOU" + (autoTuneSet ? " again" : ""));
		autoTuneSet = true;
		autoTunedAt = now;
	}

	private void ShowBanner(string png) {
		CustomSprite s;
		if (!sprites.TryGetValue(png, out s)) {
			// in 1280x720 space
			s = new CustomSprite(png, new System.Drawing.SizeF(800f, 50f),
				new System.Drawing.PointF(640f, 105f), System.Drawing.Color.White, 0f, true);
			sprites[png] = s;
		}
		banner = s;
		bannerStart = bannerQueued = Environment.TickCount;
	}

	private void DrawBanner() {
		if (banner == null) return;
		// The player is in the wheel: hold the title, capped at eight seconds.
		if (wheel && Environment.TickCount - bannerQueued < BANNER_WAIT_MAX_MS) {
			bannerStart = Environment.TickCount;
			return;
		}
		int age = Environment.TickCount - bannerStart;
		// lastWant was set by Step earlier this tick, so the title disappears on the same frame we
		// go off air.
		if (age > BANNER_MS || !lastWant) { banner = null; return; }
		// Opaque for the first 2500 ms, then fading over 1000 ms. At age 3000, a = 255 * 500 /
		// 1000 = 127.
		int a = age < BANNER_MS - BANNER_FADE_MS ? 255 : 255 * (BANNER_MS - age) / BANNER_FADE_MS;
		// Keeps alpha within 0..255 whatever age comes out.
		banner.Color = System.Drawing.Color.FromArgb(Math.Max(0, Math.Min(255, a)), 255, 255, 255);
		banner.Draw();
	}

	private void OnKeyDown(object sender, KeyEventArgs e) {
		// Added for every key, even off air, so an autorepeated KeyDown is recognised by
		// HashSet.Add returning false.
		bool repeat = !held.Add(e.KeyCode);
		if (!lastWant || e.KeyCode == Keys.None) return;
		if (e.KeyCode == cfg.PlayPause) {
			if (!repeat) {
				Log("key: play/pause");
				media.Send(Cmd.PlayPause);
			}
		} else if (e.KeyCode == cfg.VolumeUp || e.KeyCode == cfg.VolumeDown) {
			// Steps of 10, clamped to 0..100. At 95, up gives 100 and a further up leaves it
			// unchanged.
			int nv = Math.Max(0, Math.Min(100, cfg.Volume + (e.KeyCode == cfg.VolumeUp ? 10 : -10)));
			if (nv != cfg.Volume) {
				cfg.Volume = nv;
				media.SetVolume(nv);
				// Saved later, when going off air or on abort, not on every key press.
				cfgDirty = true;
				Log("key: volume " + nv + "%");
			}
			// The banner shows even at a limit. It is skipped when Titles returns null.
			string path = titles.Get("K-YOU  " + nv + "%");
			if (path != null) ShowBanner(path);
		}
	}

	private void OnKeyUp(object sender, KeyEventArgs e) { held.Remove(e.KeyCode); }

	private void OnAborted(object sender, EventArgs e) {
		Log("script stopping (reload or game exit)");
		media.Stop();
		if (cfgDirty) cfg.Save();
	}
}
