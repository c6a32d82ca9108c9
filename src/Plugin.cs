/*
 * Runs a game mod that binds hotkeys and settings, tracks which save the player is in, and moves
 * the player to typed, copied or stored spots. Update polls five hotkeys each frame. While the
 * panel is open it passes presses on to the panel. Otherwise it rebinds the save about every 30
 * frames and handles Return, Places or the clipboard teleport. Every teleport path ends in the
 * Teleport coroutine: it sets the shared busy flag, waits for destination sectors, checks the
 * landing, moves the player, records Return and recent spots, and cleans up in finally. Notices
 * are held in message fields and drawn by OnGUI until their deadline, while the panel calls back
 * through IPanelHost.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using SpaceCraft;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CalviRio.PlanetCrafterTeleport
{
    /// <summary>
    /// The version here must match Version.
    /// </summary>
    [BepInPlugin("calvirio.planetcrafter.teleport", "CalviRio Teleport", "0.3.3")]
    public sealed class Plugin : BaseUnityPlugin, IPanelHost
    {
        /// <summary>
        /// Built in Awake from the keys dictionary entries. Tick must run each frame before Pressed
        /// is read, and OnDestroy disposes all five.
        /// </summary>
        HotKey teleportKey;
        HotKey panelKey;
        HotKey backKey;
        HotKey padPanelKey;
        HotKey padBackKey;
        Panel panel;
        /// <summary>
        /// True while a Teleport coroutine runs, from its first step to its finally block. Every
        /// entry point checks it and shows the preparing notice instead of starting a second
        /// teleport.
        /// </summary>
        bool busy;
        /// <summary>
        /// The notice OnGUI draws. messageBad picks the red accent bar, messageTip swaps the header
        /// text, and messageUntil is a realtime deadline after which nothing is drawn.
        /// </summary>
        string message;
        bool messageBad;
        bool messageTip;
        float messageUntil;
        /// <summary>
        /// Save name and world seed the place library was last bound to; BindSave compares against
        /// these to tell that the world changed.
        /// </summary>
        string boundSave;
        uint boundSeed;

        readonly Diagnostics diag = new Diagnostics();
        /// <summary>
        /// Maps each action name to its key setting. The five names filled in Awake are the ones
        /// Binding, SetBinding, KeyLabel and Diagnostics look up.
        /// </summary>
        readonly Dictionary<string, ConfigEntry<string>> keys = new Dictionary<string, ConfigEntry<string>>(StringComparer.Ordinal);
        Look look;
        /// <summary>
        /// Registry of every setting bound through Key or Bind, exposed as string getters and
        /// setters; used by migration, Look.Set and Diagnostics.
        /// </summary>
        Prefs prefs;
        ConfigEntry<int> textSize;
        ConfigEntry<int> opacity;
        ConfigEntry<string> side;
        ConfigEntry<string> rows;
        ConfigEntry<string> rowClick;
        ConfigEntry<bool> reducedMotion;
        ConfigEntry<bool> closeAfter;
        ConfigEntry<bool> sounds;
        ConfigEntry<bool> firstRunShown;
        ConfigEntry<int> configVersion;
        AudioSource audio;
        AudioClip okClip;
        AudioClip noClip;
        /// <summary>
        /// Set before each teleport starts. A teleport that came from the panel and landed reopens
        /// the panel after 0.6 s only when this is true.
        /// </summary>
        bool reopenAfter;

        void Awake()
        {
            // Must exist before the Key and Bind calls below, since both register each setting
            // into it.
            prefs = new Prefs();
            // Each Key call binds the config entry and also registers it in prefs under its
            // section and key.
            keys["Teleport"] = Key("Controls", "TeleportKey", "<Keyboard>/f7",
                "Teleport from the clipboard: reads one /tp x y z line you copied (from the CalviRio map's Copy teleport). Nothing valid copied: it opens a box to paste into. F7 is unbound in build 26411416's PlayerActions and unused by the Planet Crafter mods we checked.");
            keys["Places"] = Key("Controls", "PanelKey", "<Keyboard>/f3",
                "Opens and closes Places: Save here, your places, the map's places for this planet, Return, and Settings.");
            keys["Return"] = Key("Controls", "BackKey", "<Keyboard>/f10",
                "Return to previous spot: back to where you stood before your last teleport on this planet, through the same landing checks. Press it again to swap back (two spots, not a history).");
            keys["PadPlaces"] = Key("Controls", "PadPanelButton", "<Gamepad>/select",
                "Controller button that opens and closes Places. Default: View (Xbox) / Share (PlayStation), the one button the game leaves free while you play. Empty = none.");
            keys["PadReturn"] = Key("Controls", "PadReturnButton", "",
                "Controller button for Return to previous spot. Empty by default: every other button already does something in the game.");
            // The range or list goes into the ConfigDescription, which BepInEx uses to keep stored
            // values within it.
            textSize = Bind("Appearance", "TextSize", 100,
                "Text and panel size, in percent (70-160).", new AcceptableValueRange<int>(70, 160));
            side = Bind("Appearance", "Side", "Right",
                "Which side of the screen the panel opens on.", new AcceptableValueList<string>("Right", "Left"));
            rows = Bind("Appearance", "Rows", "Compact",
                "Row height: Compact (32 px at 1080p, the default) or Comfortable (44 px, two lines per place).", new AcceptableValueList<string>("Comfortable", "Compact"));
            opacity = Bind("Appearance", "BackgroundOpacity", 96,
                "How solid the panel's background is, in percent (85-100). Text and focus always stay solid.",
                new AcceptableValueRange<int>(Theme.MinOpacity, 100));
            reducedMotion = Bind("Appearance", "ReducedMotion", false,
                "No slide-in: the panel appears in place.", null);
            rowClick = Bind("Behaviour", "RowClick", "Teleport",
                "Clicking a place: Teleport (at once, the default; right-click selects it) or Select (then Teleport, or click it again). Enter / A always teleports.",
                new AcceptableValueList<string>("Select", "Teleport"));
            closeAfter = Bind("Behaviour", "CloseAfterTeleport", true,
                "Close Places after a teleport. Off: it opens again where you land.", null);
            sounds = Bind("Behaviour", "Sounds", false,
                "Short sounds for done and refused, always with the text line.", null);
            firstRunShown = Bind("State", "FirstRunShown", false,
                "The first-run tip has been shown. Settings > Behaviour shows it again.", null);
            // Bound through Config directly, not through Bind, so it is absent from prefs and
            // cannot be changed through Look.Set.
            configVersion = Config.Bind("State", "ConfigVersion", 0,
                "Which version's defaults this file has been moved onto (0.3.2 = 2). Leave it alone.");
            // Migrate gets the stored version plus read and write callbacks by id, and each line
            // it returns is logged. Through the null-conditional calls an unknown id reads as null
            // and a write to it does nothing.
            foreach (var heal in Prefs.Migrate(configVersion.Value,
                id => prefs.Find(id)?.Get(), (id, v) => prefs.Find(id)?.Set(v)))
                Logger.LogInfo("Settings: " + heal);
            // Raised only after the migration above, so a file below 2 migrates once; higher
            // values are left untouched.
            if (configVersion.Value < 2) configVersion.Value = 2;
            // Look gives the panel live readers rather than copied values, so a setting changed in
            // Settings or in the config file applies at its next read.
            look = new Look
            {
                TextSize = () => textSize.Value,
                Opacity = () => opacity.Value,
                Left = () => side.Value == "Left",
                Compact = () => rows.Value == "Compact",
                ReducedMotion = () => reducedMotion.Value,
                QuickTeleport = () => rowClick.Value == "Teleport",
                CloseAfter = () => closeAfter.Value,
                Sounds = () => sounds.Value,
                Set = (id, value) =>
                {
                    // Ids that prefs does not know are ignored.
                    Pref p = prefs.Find(id);
                    if (p != null) p.Set(value);
                }
            };
            // The first argument is the name the hotkey uses in its own log lines.
            teleportKey = new HotKey("Teleport", keys["Teleport"], Logger);
            panelKey = new HotKey("Panel", keys["Places"], Logger);
            backKey = new HotKey("Return", keys["Return"], Logger);
            padPanelKey = new HotKey("Panel (controller)", keys["PadPlaces"], Logger);
            padBackKey = new HotKey("Return (controller)", keys["PadReturn"], Logger);
            // The places file and folder both live in the BepInEx config directory; warnings from
            // the library go to this plugin's log.
            Library lib = new Library(Path.Combine(Paths.ConfigPath, "calvirio.planetcrafter.teleport.places.json"),
                Path.Combine(Paths.ConfigPath, "calvirio-teleport"), prefs,
                line => Logger.LogWarning(line), null);
            // Created last because it needs the library and this object as its host.
            panel = new Panel(Logger, lib, this, Path.Combine(Paths.CachePath, "calvirio-teleport"));
        }

        /// <summary>
        /// The getter maps a null value to "" and the setter stores null as "", so prefs never
        /// hands out null for a key.
        /// </summary>
        ConfigEntry<string> Key(string section, string key, string def, string about)
        {
            ConfigEntry<string> e = Config.Bind(section, key, def, about);
            prefs.Add(section, key, def, () => e.Value ?? "", v => e.Value = v ?? "");
            return e;
        }

        /// <summary>
        /// The default is stored as its TOML string, so prefs holds it in the same serialized form
        /// as the getter and setter, which use the entry's serialized value.
        /// </summary>
        ConfigEntry<T> Bind<T>(string section, string key, T def, string about, AcceptableValueBase range)
        {
            ConfigEntry<T> e = Config.Bind(section, key, def, new ConfigDescription(about, range));
            prefs.Add(section, key, TomlTypeConverter.ConvertToString(def, typeof(T)), e.GetSerializedValue, e.SetSerializedValue);
            return e;
        }

        void Update()
        {
            // Ticks come first; Pressed reads what this frame's tick saw.
            teleportKey.Tick();
            panelKey.Tick();
            backKey.Tick();
            padPanelKey.Tick();
            padBackKey.Tick();
            bool pressed = teleportKey.Pressed(out string pressedWhich);
            // The non-short-circuit | makes both Pressed calls run every frame, so both out
            // variables are assigned; with || the controller call would be skipped whenever the
            // keyboard key was down.
            bool panelPressed = panelKey.Pressed(out string panelUsed) | padPanelKey.Pressed(out string padUsed);
            bool backPressed = backKey.Pressed(out string backUsed) | padBackKey.Pressed(out string padBackUsed);
            // While the panel is open only Return is handled here. The teleport and panel keys
            // reach panel.Update as one combined flag, and nothing below runs.
            if (panel.Open)
            {
                if (backPressed)
                {
                    Logger.LogInfo("Return pressed in the panel (" + (backUsed ?? padBackUsed) + ").");
                    GoBack(true);
                    return;
                }
                panel.Update(pressed | panelPressed);
                return;
            }
            // Every 30th frame (frame 60 checks, frames 61 to 89 do not), and only when the player
            // can act, the save binding is rechecked; a change shows the ready notice once.
            if (Time.frameCount % 30 == 0 && TryContext(out _, out _, out _))
            {
                string said = BindSave(out bool changed);
                if (changed)
                {
                    Logger.LogInfo("Player is in a world: ready notice shown.");
                    // The first-run tip appears once per config. After that a short ready line
                    // shows for 10 s when binding had something to say, otherwise 4 s.
                    if (!firstRunShown.Value) FirstRunTip(said);
                    else Notice((said != null ? said + "\n" : "")
                        + L.T("ready.short", KeyLabel("Places"), KeyLabel("Teleport")), said != null ? 10f : 4f);
                }
            }
            if (backPressed)
            {
                // Presses seen while the game window is unfocused are dropped without a notice.
                if (!Application.isFocused) return;
                Logger.LogInfo("Return pressed (" + (backUsed ?? padBackUsed) + ").");
                GoBack(false);
                return;
            }
            if (panelPressed)
            {
                if (!Application.isFocused) return;
                Logger.LogInfo("Panel key pressed (" + (panelUsed ?? padUsed) + ").");
                OpenPanel(null, null, false);
                return;
            }
            if (!pressed) return;
            if (!Application.isFocused)
            {
                Logger.LogInfo("Key seen (" + pressedWhich + ") while the game is not focused: ignored.");
                return;
            }
            // The clipboard is not read while a teleport is running.
            if (busy)
            {
                Notice(L.T("tp.preparing"));
                return;
            }

            string text = null;
            try
            {
                // Reading the clipboard can throw; text then stays null and is handled like an
                // empty clipboard.
                text = GUIUtility.systemCopyBuffer;
            }
            catch (Exception error)
            {
                Logger.LogWarning("Clipboard unavailable: " + error.GetType().Name);
            }

            if (!TeleportRequest.TryParse(text, out TeleportRequest request))
            {
                Logger.LogInfo("Key pressed (" + pressedWhich + "): the clipboard is not one /tp command (" + Shape(text) + ").");
                // True for a link from either SpotSet or FoundSet.
                bool ours = SpotSet.LooksLikeLink(text) || FoundSet.LooksLikeLink(text);
                // A single line: non-null, at most 60000 characters, with no line break after
                // trimming, and either such a link or text starting with /tp. For example "/tp 1
                // 2" passes, while a two-line paste fails.
                bool oneLine = text != null && text.Length <= 60000 && text.Trim().IndexOf('\n') < 0
                    && (ours || text.TrimStart().StartsWith("/tp", StringComparison.Ordinal));
                // Blank gives paste.empty, a one-line /tp text that is not a link gets Explain's
                // reason, a link gets no note, and anything else gets paste.notOne. The panel is
                // prefilled with the trimmed text only for one-liners.
                string note = string.IsNullOrWhiteSpace(text) ? L.T("paste.empty")
                    : oneLine && !ours ? TeleportRequest.Explain(text.Trim())
                    : oneLine ? null
                    : L.T("paste.notOne");
                OpenPanel(oneLine ? text.Trim() : "", note, true);
                return;
            }
            // A valid command still needs a player who can act; blocked names the reason when
            // TryContext gives one.
            if (!TryContext(out PlayerMainController player, out PlanetData planet, out string blocked))
            {
                Logger.LogInfo("Key pressed (" + pressedWhich + "), command read, but no teleport: " + (blocked ?? "no active player or planet"));
                Refuse(blocked ?? L.T("tp.notInWorld"));
                return;
            }
            // Bound before teleporting, so Remember writes into this save's list.
            BindSave(out _);
            Logger.LogInfo("Key pressed (" + pressedWhich + "): teleport started.");
            // A clipboard teleport never reopens the panel, and it runs with fromPanel false.
            reopenAfter = false;
            StartCoroutine(Teleport(player, planet, request, Label(request), false));
        }

        string KeyLabel(string action)
        {
            // Labels use the PlayStation layout when the panel reports it. Before the panel exists
            // in Awake, they fall back to the other layout.
            return KeyCheck.Label(keys[action].Value, panel != null && panel.PlayStation);
        }

        void FirstRunTip(string said)
        {
            // The flag is saved before showing, so the tip is not repeated if showing fails.
            firstRunShown.Value = true;
            string pad = KeyCheck.Empty(keys["PadPlaces"].Value) ? "" : " " + L.T("tip.pad", KeyCheck.Label(keys["PadPlaces"].Value, panel.PlayStation));
            Notice((said != null ? said + "\n" : "") + L.T("tip.first", KeyLabel("Places"), KeyLabel("Teleport")) + pad, 14f);
            // Set after Notice because Notice clears it.
            messageTip = true;
        }

        /// <summary>
        /// Returns text worth showing after a rebind, or null. changed is true only when the save
        /// key or seed differs from the bound one.
        /// </summary>
        string BindSave(out bool changed)
        {
            changed = false;
            string save = null;
            uint seed = 0;
            try
            {
                // Each manager can be absent, and any exception is logged, leaving save null and
                // seed 0.
                save = Managers.GetManager<SavedDataHandler>()?.GetCurrentSaveFileName();
                JsonableGameState settings = Managers.GetManager<GameSettingsHandler>()?.GetCurrentGameSettings();
                if (settings != null) seed = settings.GetWorldSeed();
            }
            catch (Exception error)
            {
                Logger.LogWarning("Save name unavailable: " + error.GetType().Name);
            }
            // With no save name the key comes from the seed, e.g. seed 1234 gives "co-op 1234".
            if (string.IsNullOrEmpty(save)) save = "co-op " + seed;
            // Same name with the same seed, or with a seed that reads 0, counts as unchanged. A
            // seed that briefly reads 0 therefore never switches lists.
            if (save == boundSave && (seed == boundSeed || seed == 0)) return null;
            changed = true;
            // Recorded before the library is bound, so a Bind that throws is not retried every 30
            // frames for the same save.
            boundSave = save;
            boundSeed = seed;
            string result = null;
            try
            {
                // The final text runs kept load note, then bind result, then recovered note: with
                // "A", "B" and "C" the result is "A B C".
                string kept = panel.TakeLoadNote();
                string recovered;
                result = panel.Lib.Bind(save, seed, SaveExists, out recovered);
                Logger.LogInfo("Places: now this save's list" + (result != null ? " (" + result + ")" : "") + ".");
                if (recovered != null) result = (result != null ? result + " " : "") + recovered;
                if (kept != null) result = result != null ? kept + " " + result : kept;
            }
            catch (Exception error)
            {
                Logger.LogWarning("Places not bound to the save: " + error.GetType().Name);
            }
            return result;
        }

        /// <summary>
        /// Looks for name.json in the game's data folder. If the check itself throws, it answers
        /// true, so the save is treated as present.
        /// </summary>
        static bool SaveExists(string name)
        {
            try
            {
                return File.Exists(Path.Combine(Application.persistentDataPath, name + ".json"));
            }
            catch (Exception)
            {
                return true;
            }
        }

        public bool Busy { get { return busy; } }

        Look IPanelHost.Look { get { return look; } }

        public string Version { get { return "0.3.3"; } }

        /// <summary>
        /// An unknown action or a null value both give "".
        /// </summary>
        public string Binding(string action)
        {
            return keys.TryGetValue(action, out ConfigEntry<string> e) ? e.Value ?? "" : "";
        }

        /// <summary>
        /// Returns null on success and also for an unknown action, which changes nothing; otherwise
        /// it returns the refusal text and leaves the binding as it was.
        /// </summary>
        public string SetBinding(string action, string path)
        {
            if (!keys.TryGetValue(action, out ConfigEntry<string> e)) return null;
            // A snapshot of this mod's bindings, including the one being changed, is checked
            // together with the game's bindings.
            var mine = new List<KeyValuePair<string, string>>();
            foreach (var pair in keys) mine.Add(new KeyValuePair<string, string>(pair.Key, pair.Value.Value));
            Clash clash = KeyCheck.Refuse(action, path, mine, ((IPanelHost)this).GameBindings());
            if (clash != null)
            {
                Logger.LogInfo(action + " not set to " + path + ": " + (clash.Game ? "the game's " + clash.With : "our " + clash.With) + " has it.");
                return clash.Game ? L.T("bind.takenGame", KeyCheck.Words(clash.With)) : L.T("bind.taken", L.T("act." + clash.With));
            }
            // A null path is stored as "", which KeyCheck treats as no binding.
            e.Value = path ?? "";
            Logger.LogInfo(action + " is now " + (KeyCheck.Empty(path) ? "not set" : path) + ".");
            return null;
        }

        /// <summary>
        /// Collects bindings from the player's input dispatcher map and the gamepad handler's map,
        /// and adds a map held by both only once. Composite parents are skipped while their part
        /// bindings still count. effectivePath includes any overrides.
        /// </summary>
        List<GameBinding> IPanelHost.GameBindings()
        {
            var result = new List<GameBinding>();
            try
            {
                var maps = new List<InputActionAsset>();
                PlayerMainController player = Managers.GetManager<PlayersManager>()?.GetActivePlayerController();
                PlayerInputDispatcher dispatcher = player != null ? player.GetComponent<PlayerInputDispatcher>() : null;
                if (dispatcher != null && dispatcher.inputMap != null) maps.Add(dispatcher.inputMap);
                // The handler always exists (built in its start); an absent
                // dispatcher must not drop the controller map from the check.
                WindowsGamepadHandler pad = InputHold.SafeManager<WindowsGamepadHandler>();
                // The same asset is added only once when both sources hold it.
                if (pad != null && pad.InputMap != null && !maps.Contains(pad.InputMap)) maps.Add(pad.InputMap);
                foreach (InputActionAsset asset in maps)
                    foreach (InputActionMap map in asset.actionMaps)
                        foreach (InputAction action in map.actions)
                            foreach (InputBinding binding in action.bindings)
                                if (!binding.isComposite)
                                    result.Add(new GameBinding { Map = map.name, Action = action.name, Path = binding.effectivePath ?? "" });
            }
            catch (Exception error)
            {
                Logger.LogWarning("Game bindings unreadable: " + error.GetType().Name);
            }
            return result;
        }

        /// <summary>
        /// Lists the .json file names in the game's data folder except "Backup" in any letter case,
        /// sorted case-insensitively. On an error it returns what was gathered, possibly unsorted.
        /// </summary>
        public List<string> GameSaves()
        {
            var result = new List<string>();
            try
            {
                foreach (string file in Directory.GetFiles(Application.persistentDataPath, "*.json"))
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    if (!string.Equals(name, "Backup", StringComparison.OrdinalIgnoreCase)) result.Add(name);
                }
                result.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception error) { Logger.LogWarning("Save list unreadable: " + error.GetType().Name); }
            return result;
        }

        // Help > Diagnostics: everything readable without the game's secrets;
        // the places themselves only as counts. Nothing here is sent anywhere.
        public string Diagnostics()
        {
            var facts = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Mod", "CalviRio Teleport " + Version),
                new KeyValuePair<string, string>("Game", Application.version + " (tested build 26411416 / v2.104)"),
                new KeyValuePair<string, string>("Unity", Application.unityVersion),
                new KeyValuePair<string, string>("BepInEx", typeof(BaseUnityPlugin).Assembly.GetName().Version.ToString()),
                new KeyValuePair<string, string>("OS", SystemInfo.operatingSystem),
                new KeyValuePair<string, string>("Screen", Screen.width + "x" + Screen.height),
                new KeyValuePair<string, string>("Input hold available", InputHold.Available.ToString()),
                new KeyValuePair<string, string>("Destination far switches readable", FarSwitches.Available.ToString()),
                new KeyValuePair<string, string>("Panel font", "the game's own (as 0.2.6)"),
                new KeyValuePair<string, string>("Controller in use", panel.UsingPad ? (panel.PlayStation ? "PlayStation layout" : "yes") : "no")
            };
            facts.Add(new KeyValuePair<string, string>("Settings version", configVersion.Value.ToString()));
            foreach (var pair in keys) facts.Add(new KeyValuePair<string, string>("Key " + pair.Key,
                string.IsNullOrEmpty(pair.Value.Value) ? "none" : pair.Value.Value));
            // Only Appearance and Behaviour settings are listed here; controls come from keys
            // above, and State entries are left out apart from the settings version.
            foreach (Pref p in prefs.All)
                if (p.Section == "Appearance" || p.Section == "Behaviour") facts.Add(new KeyValuePair<string, string>(p.Id, p.Get()));
            // A save counts only when its data exists and is not empty; places, found marks and
            // notes are summed over all its planets.
            int saves = 0, places = 0, found = 0, notes = 0;
            foreach (string file in panel.Store.SaveNames)
            {
                SaveData data = panel.Store.SaveOf(file);
                if (data == null || data.Empty) continue;
                saves++;
                foreach (PlanetPlaces p in data.Planets.Values)
                {
                    places += p.Saved.Count;
                    found += p.Visited.Count;
                    notes += p.NoteCount;
                }
            }
            facts.Add(new KeyValuePair<string, string>("Data", saves + " saves, " + places + " places, " + found + " found marks, " + notes + " notes (counts only)"));
            facts.Add(new KeyValuePair<string, string>("Backups kept", panel.Lib.ListBackups().Count.ToString()));
            return diag.Text(facts);
        }

        /// <summary>
        /// The flag is cleared only for FirstRunTip to set it again, so the effect is to show the
        /// tip now.
        /// </summary>
        public void ReplayFirstRun()
        {
            firstRunShown.Value = false;
            FirstRunTip(null);
        }

        public void Opened(string line)
        {
            Logger.LogInfo(line);
        }

        // Only if Sounds is on, and never instead of the text line.
        public void Sound(bool ok)
        {
            if (!sounds.Value) return;
            try
            {
                // The AudioSource is created on first use: it is 2D (spatialBlend 0) and keeps
                // playing while the audio listener is paused.
                if (audio == null)
                {
                    audio = gameObject.AddComponent<AudioSource>();
                    audio.playOnAwake = false;
                    audio.spatialBlend = 0;
                    audio.ignoreListenerPause = true;
                }
                // Both clips are generated together, guarded by okClip alone. The done tone rises
                // from 660 to 990 Hz and the refused tone falls from 440 to 300 Hz.
                if (okClip == null) { okClip = Tone("pritavia-ok", 660, 990); noClip = Tone("pritavia-no", 440, 300); }
                audio.PlayOneShot(ok ? okClip : noClip, 0.35f);
            }
            catch (Exception error)
            {
                Logger.LogWarning("Sound unavailable: " + error.GetType().Name);
            }
        }

        /// <summary>
        /// Builds a mono 0.12 s clip: 44100 * 12 / 100 = 5292 samples. Phase is summed per sample,
        /// so the linear frequency glide has no jumps. The envelope rises over the first 5% (t*20
        /// reaches 1 at t = 0.05) and then falls as (1 - t)²; at t = 0.5 the amplitude is 0.25 *
        /// 0.5 = 0.125.
        /// </summary>
        static AudioClip Tone(string name, float from, float to)
        {
            const int rate = 44100, samples = rate * 12 / 100;
            var data = new float[samples];
            double phase = 0;
            for (int i = 0; i < samples; i++)
            {
                float t = (float)i / samples;
                phase += 2 * Math.PI * Mathf.Lerp(from, to, t) / rate;
                float envelope = Mathf.Min(1, t * 20f) * (1 - t) * (1 - t);
                data[i] = (float)Math.Sin(phase) * envelope * 0.5f;
            }
            var clip = AudioClip.Create(name, samples, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        public void GoBack()
        {
            GoBack(true);
        }

        void GoBack(bool fromPanel)
        {
            // The panel is hidden even when a busy teleport then blocks the Return.
            if (fromPanel) panel.Hide("return chosen");
            if (busy)
            {
                Notice(L.T("tp.preparing"));
                return;
            }
            // Reopening after landing is wanted only when Return came from the panel and
            // CloseAfterTeleport is off.
            reopenAfter = fromPanel && !closeAfter.Value;
            StartCoroutine(BackWhenFree(fromPanel));
        }

        /// <summary>
        /// Waits frame by frame, up to one realtime second, for TryContext to succeed; the first
        /// check comes only after one frame has passed.
        /// </summary>
        IEnumerator BackWhenFree(bool fromPanel)
        {
            float deadline = Time.realtimeSinceStartup + 1f;
            string context = null;
            while (Time.realtimeSinceStartup < deadline)
            {
                yield return null;
                // Another teleport may have started during the wait; it is not joined.
                if (busy)
                {
                    Notice(L.T("tp.preparing"));
                    yield break;
                }
                if (TryContext(out PlayerMainController player, out PlanetData planet, out context))
                {
                    BindSave(out _);
                    // One Return record per planet id; null means no teleport on this planet has
                    // been recorded.
                    BackSpot spot = panel.Store.Back(planet.id);
                    if (spot == null)
                    {
                        Logger.LogInfo("Return: nothing recorded on this planet.");
                        Refuse(L.T("return.nothing"), fromPanel);
                        yield break;
                    }
                    Logger.LogInfo("Return: teleport started.");
                    // back is true, so MovePlayer shows the return text and Remember adds no
                    // recent entry.
                    StartCoroutine(Teleport(player, planet, spot.Request, spot.Name, true, fromPanel));
                    yield break;
                }
            }
            // After the timeout, the last blocked reason is shown, or the generic not-in-world
            // text if there was none.
            Logger.LogInfo("Return: no teleport: " + (context ?? "no active player or planet"));
            Refuse(context ?? L.T("tp.notInWorld"), fromPanel);
        }

        static string Label(TeleportRequest r)
        {
            // Coordinates are rounded, and an automatic height shows as "~": X 12.6, automatic Y
            // and Z -3.4 give "13, ~, -3".
            return Mathf.RoundToInt(r.X) + ", " + (r.AutomaticHeight ? "~" : Mathf.RoundToInt(r.Y).ToString()) + ", " + Mathf.RoundToInt(r.Z);
        }

        void OpenPanel(string prefill, string note, bool noteBad)
        {
            // Neither the panel key nor a failed clipboard paste opens the panel during a
            // teleport.
            if (busy)
            {
                Notice(L.T("tp.preparing"));
                return;
            }
            if (!TryContext(out PlayerMainController player, out PlanetData planet, out string blocked))
            {
                Refuse(blocked ?? L.T("panel.notInWorld", KeyLabel("Places")));
                return;
            }
            // Any notice is cleared so it does not draw over the panel.
            message = null;
            string said = BindSave(out bool changed);
            // The binding note is used only when the caller gave none, and it is then shown as not
            // bad.
            if (note == null && said != null)
            {
                note = said;
                noteBad = false;
            }
            // A panel that fails to open is reported with the Teleport key named.
            if (!panel.Show(player, planet, prefill, note, noteBad)) Refuse(L.T("panel.cantOpen", KeyLabel("Teleport")));
        }

        void IPanelHost.Go(TeleportRequest request, string label)
        {
            // The refusal is shown inside the still-open panel instead of as a notice.
            if (busy)
            {
                panel.Refused(L.T("tp.preparing"));
                return;
            }
            panel.Hide("teleport chosen");
            // The panel reopens after landing only when CloseAfterTeleport is off.
            reopenAfter = !closeAfter.Value;
            StartCoroutine(TeleportWhenFree(request, label));
        }

        /// <summary>
        /// Same wait as BackWhenFree: up to one realtime second for a usable context, then the
        /// teleport runs with fromPanel true, so refusals go back to the panel.
        /// </summary>
        IEnumerator TeleportWhenFree(TeleportRequest request, string label)
        {
            float deadline = Time.realtimeSinceStartup + 1f;
            string context = null;
            while (Time.realtimeSinceStartup < deadline)
            {
                yield return null;
                if (busy)
                {
                    Notice(L.T("tp.preparing"));
                    yield break;
                }
                if (TryContext(out PlayerMainController player, out PlanetData planet, out context))
                {
                    BindSave(out _);
                    Logger.LogInfo("Panel: teleport started.");
                    StartCoroutine(Teleport(player, planet, request, label, false, true));
                    yield break;
                }
            }
            Logger.LogInfo("Panel: no teleport: " + (context ?? "no active player or planet"));
            Refuse(context ?? L.T("tp.notInWorld"), true);
        }

        /// <summary>
        /// Summarizes the clipboard for the log without its content: "/tp 1 2 3\n" gives "10 chars,
        /// 4 tokens, first /tp, has a line break". A null separator splits on whitespace.
        /// </summary>
        static string Shape(string text)
        {
            if (text == null) return "empty";
            string[] tokens = text.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string first = tokens.Length == 0 ? "none" : tokens[0] == "/tp" ? "/tp" : "other";
            return text.Length + " chars, " + tokens.Length + " tokens, first " + first
                + (text.IndexOf('\n') >= 0 ? ", has a line break" : "");
        }

        /// <summary>
        /// True only when the managers exist, no game window is open, and the active player is
        /// owned, spawned and allowed to move. blocked is set only for an open window or a player
        /// who cannot move; other failures leave it null so callers use their own text.
        /// </summary>
        static bool TryContext(out PlayerMainController player, out PlanetData planet, out string blocked)
        {
            player = null;
            planet = null;
            blocked = null;

            try
            {
                PlayersManager players = Managers.GetManager<PlayersManager>();
                PlanetLoader loader = Managers.GetManager<PlanetLoader>();
                WindowsHandler windows = Managers.GetManager<WindowsHandler>();
                if (players == null || loader == null) return false;
                if (windows != null && windows.GetHasUiOpen())
                {
                    blocked = L.T("tp.menuOpen");
                    return false;
                }
                player = players.GetActivePlayerController();
                planet = loader.GetCurrentPlanetData();
                if (player == null || planet == null || !player.IsOwner || !player.IsSpawned) return false;
                PlayerCanAct actions = player.GetPlayerCanAct();
                if (actions == null) return false;
                if (actions.GetCanMoveAfterStart() && actions.GetCanMove()) return true;
                blocked = L.T("tp.cantMove");
                return false;
            }
            catch (UnityEngine.MissingReferenceException)
            {
                return false;
            }
            catch (NullReferenceException)
            {
                return false;
            }
        }

        /// <summary>
        /// Checked during a teleport, so a switched player or planet, a lost context or a window
        /// opened mid-wait cancels it.
        /// </summary>
        static bool SameContext(PlayerMainController player, PlanetData planet)
        {
            return TryContext(out PlayerMainController active, out PlanetData current, out _) && active == player && current == planet;
        }

        /// <summary>
        /// Any exception becomes the tp.cantLoad refusal with a logged type name; a refusal from
        /// TryStart is passed on as why.
        /// </summary>
        bool TryStartSectors(PlayerMainController player, TeleportRequest request, out DestinationSectors sectors, out string why)
        {
            sectors = null;
            why = null;
            try
            {
                bool started = DestinationSectors.TryStart(player, request, out sectors, out string refused);
                if (!started) why = refused;
                return started;
            }
            catch (Exception error)
            {
                Logger.LogWarning("Destination streaming check failed: " + error.GetType().Name);
                why = L.T("tp.cantLoad");
                return false;
            }
        }

        /// <summary>
        /// Returns false with a reason when the rescan refuses or throws. Otherwise more tells the
        /// caller whether another wait-and-rescan pass is wanted.
        /// </summary>
        bool TryRescan(DestinationSectors sectors, TeleportRequest request, out bool more, out string why)
        {
            more = false;
            why = null;
            try
            {
                more = sectors.Rescan(request, out string refused);
                if (refused != null)
                {
                    why = refused;
                    return false;
                }
                return true;
            }
            catch (Exception error)
            {
                Logger.LogWarning("Destination streaming check failed: " + error.GetType().Name);
                why = L.T("tp.cantLoad");
                return false;
            }
        }

        /// <summary>
        /// Failures are only logged, and the teleport goes on without the woken objects.
        /// </summary>
        void WakeDestination(DestinationWake wake, TeleportRequest request)
        {
            try
            {
                int woken = wake.Wake(FarSwitches.Now(), request);
                if (woken > 0)
                    Logger.LogInfo("Destination: " + woken + " far-switched objects on for the landing check.");
            }
            catch (Exception error)
            {
                Logger.LogWarning("Destination far switches not prepared: " + error.GetType().Name);
            }
        }

        /// <summary>
        /// True with the landing point when TeleportSafety accepts. A refusal is logged with its
        /// id, the rounded target and the probe trace; an exception becomes tp.cantCheck.
        /// </summary>
        bool TryLand(PlayerMainController player, TeleportRequest request, out Vector3 landing, out string why)
        {
            landing = default(Vector3);
            why = null;
            try
            {
                // A collider moved this frame reaches physics queries only
                // after a sync; without it the hit list can miss an object
                // that is really there.
                Physics.SyncTransforms();
                bool resolved = TeleportSafety.TryResolve(player, request,
                    out landing, out string refused, out LandingProbe probe);
                if (!resolved)
                {
                    Logger.LogWarning("Landing refused (" + L.IdOf(refused) + ") at " + Label(request) + ": " + probe.Trace);
                    why = refused;
                }
                return resolved;
            }
            catch (Exception error)
            {
                Logger.LogWarning("Landing check failed: " + error.GetType().Name);
                why = L.T("tp.cantCheck");
                return false;
            }
        }

        /// <summary>
        /// Records the refusal id with its time for diagnostics and plays the refused sound. From
        /// the panel it tries to show the reason there, and falls back to a 6 s bad notice when
        /// that fails.
        /// </summary>
        void Refuse(string why, bool fromPanel = false)
        {
            diag.Note(L.IdOf(why), Time.realtimeSinceStartup);
            Sound(false);
            if (fromPanel && TryContext(out PlayerMainController player, out PlanetData planet, out _)
                && panel.Show(player, planet, null, why, true)) return;
            Notice(why, 6f, true);
        }

        /// <summary>
        /// Waits 0.6 realtime seconds, then opens the panel unless it is already open.
        /// </summary>
        IEnumerator ReopenSoon()
        {
            yield return new WaitForSecondsRealtime(0.6f);
            if (!panel.Open) OpenPanel(null, null, false);
        }

        /// <summary>
        /// Teleports keep the player's rotation. The done text appends away to the label, or uses
        /// the copied-spot text when there is no label. Returns false, with a 6 s bad notice, when
        /// placement throws.
        /// </summary>
        bool MovePlayer(PlayerMainController player, Vector3 landing, string label, string away, bool back)
        {
            try
            {
                player.SetPlayerPlacement(landing, player.transform.rotation, true);
                Managers.GetManager<MeshOccluderHandler>()?.SpeedUpProcess(5);
                Notice(back
                    ? (string.IsNullOrEmpty(label) ? L.T("return.done") : L.T("return.doneTo", label))
                    : L.T("tp.done", (string.IsNullOrEmpty(label) ? L.T("tp.copiedSpot") : label) + away));
                Sound(true);
                return true;
            }
            catch (Exception error)
            {
                Logger.LogWarning("Native teleport did not complete: " + error.GetType().Name);
                Notice(L.T("tp.incomplete"), 6f, true);
                diag.Note("tp.incomplete", Time.realtimeSinceStartup);
                return false;
            }
        }

        // Only a completed teleport reaches here; the Return record is what
        // turns the next teleport into two spots instead of a list.
        void Remember(PlanetData planet, string label, Vector3 landing, Vector3 from, string fromName, bool back)
        {
            try
            {
                PlaceStore store = panel.Store;
                store.Teleported(planet.id, from.x, from.y, from.z, fromName);
                if (!back)
                    store.AddRecent(planet.id, string.IsNullOrEmpty(label) ? L.T("recent.teleport") : label,
                        landing.x, landing.y, landing.z);
                string note = panel.Lib.Save();
                if (note != null) Notice(note, 8f, true);
            }
            catch (Exception error)
            {
                Logger.LogWarning("Recent not saved: " + error.GetType().Name);
            }
        }

        /// <summary>
        /// Default notice: 5 s, not bad.
        /// </summary>
        void Notice(string text)
        {
            Notice(text, 5f, false);
        }

        void Notice(string text, float seconds)
        {
            Notice(text, seconds, false);
        }

        /// <summary>
        /// Every notice clears messageTip, so a caller wanting the tip header sets it afterwards.
        /// </summary>
        void Notice(string text, float seconds, bool bad)
        {
            message = text;
            messageBad = bad;
            messageTip = false;
            messageUntil = Time.realtimeSinceStartup + seconds;
        }

        void OnGUI()
        {
            // The panel draws first, so the notice lies on top of it.
            panel.OnGUI();
            if (string.IsNullOrEmpty(message) || Time.realtimeSinceStartup > messageUntil) return;
            Theme theme = panel.Theme;
            theme.Build(look.TextSize(), look.Compact(), look.Opacity());
            float s = theme.S;
            // Width is 520 scaled, but at most the screen width minus 32 px; height is at least 64
            // scaled pixels.
            float width = Mathf.Min(Mathf.Round(520 * s), Screen.width - 32);
            GUIStyle wrap = theme.Wrap;
            wrap.font = theme.FontFor(message, false);
            float textWidth = width - theme.Px(70);
            float height = Mathf.Max(theme.Px(64), wrap.CalcHeight(new GUIContent(message), textWidth) + theme.Px(40));
            // Centered horizontally. The top offset scales with screen height, clamped: at 2160 px
            // it is 112, at 720 px it is 56 * 0.7, rounded to 39.
            var rect = new Rect((Screen.width - width) / 2f, Mathf.Round(56 * Mathf.Clamp(Screen.height / 1080f, 0.7f, 3f)), width, height);
            theme.Plate(rect, Theme.A(Theme.Panel, 0.97f), theme.Px(12));
            theme.Fill(new Rect(rect.x + theme.Px(12), rect.y, rect.width - theme.Px(24), Mathf.Max(2, theme.Px(2.5f))),
                messageBad ? Theme.Bad : Theme.Orange);
            // The mark texture is drawn only in Repaint events.
            if (theme.Mark != null && Event.current.type == EventType.Repaint)
            {
                GUI.DrawTexture(new Rect(rect.x + theme.Px(16), rect.y + theme.Px(16), theme.Px(32), theme.Px(32)),
                    theme.Mark, ScaleMode.ScaleToFit, true);
            }
            GUIStyle head = theme.Head;
            head.font = theme.FontFor("CALVIRIO TELEPORT", true);
            GUI.Label(new Rect(rect.x + theme.Px(60), rect.y + theme.Px(12), textWidth, theme.Px(16)),
                messageTip ? L.T("tip.head") : "CALVIRIO TELEPORT", head);
            GUI.Label(new Rect(rect.x + theme.Px(60), rect.y + theme.Px(30), textWidth, height - theme.Px(36)),
                message, wrap);
        }

        void OnDestroy()
        {
            // Null-conditional calls cover a destroy that happens before Awake has finished.
            panel?.Hide("the mod was unloaded");
            teleportKey?.Dispose();
            panelKey?.Dispose();
            backKey?.Dispose();
            padPanelKey?.Dispose();
            padBackKey?.Dispose();
        }

        /// <summary>
        /// Runs one teleport with busy held throughout. Any reason left in failure is shown once in
        /// finally, and the cleanup there depends on whether the player was moved.
        /// </summary>
        IEnumerator Teleport(PlayerMainController player, PlanetData planet, TeleportRequest request, string label, bool back, bool fromPanel = false)
        {
            busy = true;
            DestinationSectors sectors = null;
            DestinationWake wake = null;
            bool landed = false;
            bool moved = false;
            string failure = null;
            try
            {
                Notice(L.T("tp.preparing"), 15f);
                // If streaming cannot start, failure holds the reason and finally reports it.
                if (!TryStartSectors(player, request, out sectors, out failure)) yield break;
                // Sectors get 15 realtime seconds to become ready.
                float give = Time.realtimeSinceStartup + 15f;
                int streamedChecks = 0;
                // Each pass waits for readiness and rescans. At most 4 rescans that report more
                // are followed by another pass; after that the loop ends without rescanning.
                while (true)
                {
                    while (!sectors.Ready && SameContext(player, planet) && Time.realtimeSinceStartup < give) yield return null;
                    if (!SameContext(player, planet))
                    {
                        failure = L.T("tp.cancelled");
                        yield break;
                    }
                    // Not ready after 15 s: the refusal shows now, but busy stays true for up to
                    // 30 more seconds while loading goes on. The coroutine then ends with failure
                    // null, so no second refusal is shown.
                    if (!sectors.Ready)
                    {
                        Refuse(L.T("tp.stillLoading"), fromPanel);
                        float late = Time.realtimeSinceStartup + 30f;
                        while (!sectors.Ready && SameContext(player, planet) && Time.realtimeSinceStartup < late)
                            yield return null;
                        yield break;
                    }
                    if (streamedChecks < 4)
                    {
                        if (!TryRescan(sectors, request, out bool more, out failure)) yield break;
                        if (more)
                        {
                            streamedChecks++;
                            continue;
                        }
                    }
                    break;
                }
                // One more frame passes before waking and landing checks, and the context is
                // checked again after it.
                yield return null;
                if (!SameContext(player, planet))
                {
                    failure = L.T("tp.cancelled");
                    yield break;
                }
                // Created before the landing check so finally can keep or undo whatever it
                // switched on.
                wake = new DestinationWake();
                WakeDestination(wake, request);
                if (!TryLand(player, request, out Vector3 landing, out failure)) yield break;
                // The spot left and its name are taken before the move, for the Return record.
                Vector3 from = Panel.Feet(player);
                string fromName = panel.NameForSpot(PlaceStore.WorldOf(planet.id), from.x, from.z);
                // Set before the move, so even a failed MovePlayer keeps the woken objects and
                // does not release sectors.
                moved = true;
                if (MovePlayer(player, landing, label, request.Away, back))
                {
                    landed = true;
                    Remember(planet, label, landing, from, fromName, back);
                }
            }
            finally
            {
                // The nested try makes sure busy is cleared and the outcome reported even when
                // cleanup throws.
                try
                {
                    if (wake != null)
                    {
                        if (moved) wake.Keep();
                        else wake.Undo(Logger.LogWarning);
                    }
                    // Unused sectors are released only when the player never moved and is still in
                    // the same context.
                    if (!moved && sectors != null && SameContext(player, planet)) sectors.ReleaseUnused();
                }
                catch (Exception error)
                {
                    Logger.LogWarning("Destination cleanup was deferred: " + error.GetType().Name);
                }
                finally
                {
                    // Cleared first, so a panel shown by Refuse or ReopenSoon does not see a busy
                    // teleport.
                    busy = false;
                    if (failure != null) Refuse(failure, fromPanel);
                    else if (landed && fromPanel && reopenAfter) StartCoroutine(ReopenSoon());
                }
            }
        }
    }
}
