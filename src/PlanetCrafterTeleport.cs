using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using SpaceCraft;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CalviRio.PlanetCrafterTeleport
{
    // Holds the player still while the mod's own screen is up: the window handler's open-window
    // field is set to a marker so the game treats a window as open, and the game's input actions
    // are switched off (and re-checked every frame) until the hold ends. Every failure here keeps
    // the old behaviour. If the field is not found in this build, the hold is simply not offered.
    internal sealed class InputHold
    {
        /// <summary>
        /// The marker written into the open-window field. Check and End compare against it to tell
        /// the mod's hold from a game window.
        /// </summary>
        private const int Marker = 12;

        private static readonly FieldInfo OpenedUi = typeof(WindowsHandler).GetField(
            "_openedUi", BindingFlags.NonPublic | BindingFlags.Instance);

        private readonly ManualLogSource log;
        private WindowsHandler windows;
        private PlayerMainController player;
        private bool markerSet;
        private bool cursorWasLocked;
        private readonly List<InputAction> disabled = new List<InputAction>();
        public InputHold(ManualLogSource log) { this.log = log; }

        public bool Active { get; private set; }

        // The player the hold was started for. Only meaningful while Active.
        public PlayerMainController Player { get { return player; } }

        public static bool Available
        {
            // SetValue with a DataConfig.UiType would fail on a field of another type, so both the
            // name and the type must match.
            get { return OpenedUi != null && OpenedUi.FieldType == typeof(DataConfig.UiType); }
        }

        public bool Begin(PlayerMainController who)
        {
            // A second Begin while held changes nothing, and the cursor state saved by the first
            // Begin stays.
            if (Active) return true;
            var h = SafeManager<WindowsHandler>();
            if (h == null || who == null || !Available)
            {
                if (!Available) log.LogWarning("Input hold unavailable: WindowsHandler._openedUi not found in this build.");
                return false;
            }
            windows = h;
            player = who;
            try
            {
                // Remember the cursor lock so it can be put back when the hold ends.
                cursorWasLocked = Cursor.lockState == CursorLockMode.Locked;
                // The cursor state is read before it is unlocked below, or it would always read as
                // unlocked. If SetValue throws, markerSet and Active stay false, so nothing is
                // undone.
                OpenedUi.SetValue(windows, (DataConfig.UiType)Marker);
                markerSet = true;
                // Active is set before Keep so that, if Keep or the cursor change throws, End in
                // the catch re-enables whatever was already switched off.
                Active = true;
                Keep();
                SetCursorLocked(false);
            }
            catch (Exception e)
            {
                log.LogWarning("Input hold could not start (" + e.GetType().Name + "); undone.");
                if (Active) End("the hold could not start");
                windows = null;
                player = null;
                return false;
            }
            log.LogInfo("Input held: " + disabled.Count + " game actions off.");
            return true;
        }

        // Called once per frame while held.
        public string Check()
        {
            if (!Active) return null;
            var h = SafeManager<WindowsHandler>();
            // The second test uses Unity's overloaded bool, which also catches a destroyed player.
            // A different handler instance means the scene was rebuilt since Begin.
            if (h == null || h != windows || player == null || !player) return "the world changed";
            DataConfig.UiType at;
            try { at = h.GetOpenedUi(); }
            catch (Exception) { return "the window handler went away"; }
            if (at != (DataConfig.UiType)Marker)
            {
                // Something else took the screen; leave the open-window field to it.
                markerSet = false;
                return "a game window opened (" + at + ")";
            }
            // Runs every frame because the game can switch its actions back on while the hold is
            // up.
            Keep();
            return null;
        }

        private void Keep()
        {
            foreach (var asset in GameInputAssets())
                foreach (var map in asset.actionMaps)
                    foreach (var a in map.actions)
                        if (a.enabled) { a.Disable(); if (!disabled.Contains(a)) disabled.Add(a); }
        }

        // The actions the player's movement and window input come from: the player's own input map
        // and the window handler's gamepad map.
        private IEnumerable<InputActionAsset> GameInputAssets()
        {
            var found = new List<InputActionAsset>();
            try
            {
                var d = player != null ? player.GetComponent<PlayerInputDispatcher>() : null;
                if (d != null && d.inputMap != null) found.Add(d.inputMap);
                var g = SafeManager<WindowsGamepadHandler>();
                if (g != null && g.InputMap != null && !found.Contains(g.InputMap)) found.Add(g.InputMap);
            }
            catch (Exception e) { log.LogWarning("Game input lookup failed: " + e.GetType().Name); }
            return found;
        }

        // Switch the game's keys back on. Called when the hold ends, including when that is because
        // the world changed and the player is gone.
        public void End(string why)
        {
            if (!Active) return;
            // Cleared first, so a second End, or a Check during this one, does nothing.
            Active = false;
            // Read while windows is still set; it is cleared further down.
            var game = GameWindowActions();
            try
            {
                // The field is reset only while it still holds the mod's marker, so a value the
                // game wrote is never overwritten. The second windows test catches a destroyed
                // handler.
                if (markerSet && windows != null && windows && windows.GetOpenedUi() == (DataConfig.UiType)Marker)
                    OpenedUi.SetValue(windows, (DataConfig.UiType)0);
            }
            catch (Exception e) { log.LogWarning("Input hold marker cleanup: " + e.GetType().Name); }
            markerSet = false;

            int back = 0, left = 0;
            foreach (var a in disabled)
            {
                // A window the game opened while the mod held keeps those keys off; they are left
                // to the game.
                if (game.Contains(a)) { left++; continue; }
                try { a.Enable(); back++; }
                catch (Exception e) { log.LogWarning("Could not switch a game key back on: " + e.GetType().Name); }
            }
            if (left > 0) log.LogInfo("Input: " + left + " game actions left to the game's open window.");
            // Actions left to the game window are dropped as well; the mod never turns them back
            // on later.
            disabled.Clear();

            try
            {
                // Do not lock the cursor under a game window the mod did not open.
                bool otherWindow = windows != null && windows && windows.GetHasUiOpen();
                if (cursorWasLocked && !otherWindow) SetCursorLocked(true);
            }
            catch (Exception e) { log.LogWarning("Input hold cursor restore: " + e.GetType().Name); }
            windows = null;
            player = null;
            // Drops IMGUI keyboard focus, so no field of the mod's screen keeps taking keys after
            // the release.
            GUIUtility.keyboardControl = 0;
            log.LogInfo("Input released (" + why + "); " + back + " game actions back on.");
        }

        private HashSet<InputAction> GameWindowActions()
        {
            var set = new HashSet<InputAction>();
            try
            {
                if (windows == null || !windows) return set;
                var ui = windows.GetOpenedUi();
                // With no window open, or only the mod's marker, there is nothing to leave to the
                // game.
                if (ui == (DataConfig.UiType)0 || ui == (DataConfig.UiType)Marker) return set;
                var g = SafeManager<WindowsGamepadHandler>();
                if (g == null || g.InputMap == null) return set;
                // The gamepad map's first two maps belong to the open game window.
                var maps = g.InputMap.actionMaps;
                // Takes at most the first two maps, and fewer if the asset has fewer.
                for (int i = 0; i < maps.Count && i < 2; i++)
                    foreach (var a in maps[i].actions) set.Add(a);
            }
            catch (Exception e) { log.LogWarning("Game window input lookup failed: " + e.GetType().Name); }
            return set;
        }

        // The game's own cursor state manager, with the raw setting as the fallback.
        private static void SetCursorLocked(bool locked)
        {
            try { CursorStateManager.SetLockCursorStatus(locked); }
            catch (Exception)
            {
                Cursor.lockState = locked ? CursorLockMode.Locked : CursorLockMode.None;
                Cursor.visible = !locked;
            }
        }

        public static T SafeManager<T>() where T : UnityEngine.MonoBehaviour
        {
            try
            {
                var m = Managers.GetManager<T>();
                // A destroyed manager counts as absent, and so does any exception from the lookup.
                return (m != null && m) ? m : null;
            }
            catch (Exception) { return null; }
        }

    }

    // One binding of the game's input maps.
    internal sealed class GameBinding
    {
        public string Map = "";      // action map name
        public string Action = "";   // action name within that map
        public string Path = "";     // binding path, e.g. "<Keyboard>/q" or "<Gamepad>/leftTrigger"
    }

    // That a binding clashes with one the mod or the game uses.
    internal sealed class Clash
    {
        public bool Game;            // the other owner is the game's own action
        public string Ours = "";     // our action id
        public string With = "";
        public string Path = "";
    }

    internal static class KeyCheck
    {
        public const string PlayMap = "PlayerMovable";

        public static string Norm(string path)
        {
            // Null gives ""; "<Keyboard>/ Q " becomes "<keyboard>/q", with every space removed,
            // not only the ends.
            return (path ?? "").Trim().Replace(" ", "").ToLowerInvariant();
        }

        public static bool Empty(string path)
        {
            return Norm(path).Length == 0;
        }

        // True when the two reach the same press: the same device and control, or the same gamepad
        // control on two gamepad device families (<Gamepad>, <XInputController>, <DualShockGamepad>
        // and the rest report the same buttons). Paths with "{" are not checked.
        public static bool Overlap(string a, string b)
        {
            a = Norm(a);
            b = Norm(b);
            if (a.Length == 0 || b.Length == 0 || a.IndexOf('{') >= 0 || b.IndexOf('{') >= 0
                || a.IndexOf('/') < 0 || b.IndexOf('/') < 0) return false;
            // The "/" after the prefix makes "<keyboard>/dpad" overlap "<keyboard>/dpad/up" but
            // keeps "<keyboard>/a" from overlapping "<keyboard>/alt".
            if (a == b || b.StartsWith(a + "/", StringComparison.Ordinal) || a.StartsWith(b + "/", StringComparison.Ordinal))
                return true;
            // The control part keeps its leading slash: "<xinputcontroller>/buttonsouth" gives
            // "/buttonsouth", equal to that of "<gamepad>/buttonsouth". A keyboard path never
            // matches a pad path here, since both must be pads.
            var ca = a.Substring(a.IndexOf('/'));
            var cb = b.Substring(b.IndexOf('/'));
            return IsPad(a) && IsPad(b) && (ca == cb || cb.StartsWith(ca + "/", StringComparison.Ordinal)
                || ca.StartsWith(cb + "/", StringComparison.Ordinal));
        }

        public static bool IsPad(string path)
        {
            var h = Norm(path);
            return h.StartsWith("<gamepad>", StringComparison.Ordinal)
                || h.StartsWith("<xinputcontroller>", StringComparison.Ordinal)
                || h.StartsWith("<dualshockgamepad>", StringComparison.Ordinal)
                || h.StartsWith("<dualsensegamepad>", StringComparison.Ordinal)
                || h.StartsWith("<switchprocontrollerhid>", StringComparison.Ordinal);
        }

        // Our actions against each other and against the game's action map PlayerMovable.
        public static List<Clash> Find(IList<KeyValuePair<string, string>> ours, IList<GameBinding> game)
        {
            var r = new List<Clash>();
            for (int i = 0; i < ours.Count; i++)
            {
                if (Empty(ours[i].Value)) continue;
                for (int j = i + 1; j < ours.Count; j++)
                    if (Overlap(ours[i].Value, ours[j].Value))
                    {
                        // Each pair is recorded from both sides, so each of the two actions sees
                        // its own clash.
                        r.Add(new Clash { Ours = ours[i].Key, With = ours[j].Key, Path = ours[i].Value });
                        r.Add(new Clash { Ours = ours[j].Key, With = ours[i].Key, Path = ours[j].Value });
                    }
                if (game == null) continue;
                // Reset for each of our actions, so one of them reports a given game action once,
                // however many of that action's bindings overlap.
                var hit = new HashSet<string>(StringComparer.Ordinal);
                foreach (var g in game)
                    if (g.Map == PlayMap && Overlap(ours[i].Value, g.Path) && hit.Add(g.Action))
                        r.Add(new Clash { Ours = ours[i].Key, With = g.Action, Path = g.Path, Game = true });
            }
            return r;
        }

        // Whether to refuse a capture or preset, and against what: our own action wins over the
        // game's, when one sentence can say only one.
        public static Clash Refuse(string action, string path, IList<KeyValuePair<string, string>> ours,
                                   IList<GameBinding> game)
        {
            if (Empty(path)) return null;
            // The candidate goes first and the action's current binding is left out, since the new
            // path replaces it.
            var next = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(action, path) };
            foreach (var t in ours)
                if (t.Key != action) next.Add(t);
            Clash gameClash = null;
            foreach (var c in Find(next, game))
                if (c.Ours == action && !c.Game) return c;
                else if (c.Ours == action && c.Game && gameClash == null) gameClash = c;
            return gameClash;
        }

        // A camel-case id split into words ("dpadUp" -> "dpad up").
        public static string Words(string action)
        {
            if (string.IsNullOrEmpty(action)) return "";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < action.Length; i++)
            {
                char c = action[i];
                // Only a capital that follows a non-capital starts a new word, and it is lowered:
                // "leftStickPress" becomes "left stick press".
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(action[i - 1])) sb.Append(' ').Append(char.ToLowerInvariant(c));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // A key or button as a player reads it. The gamepad names follow the button positions,
        // with the PlayStation set given its own names.
        public static string Label(string path, bool playStation = false)
        {
            var h = Norm(path);
            if (h.Length == 0) return L.T("key.none");
            int s = h.IndexOf('/');
            // Everything after the first slash, so "<gamepad>/dpad/up" gives "dpad/up". A path
            // without a slash is used whole.
            var c = s >= 0 ? h.Substring(s + 1) : h;
            if (IsPad(h))
            {
                switch (c)
                {
                    case "buttonsouth": return playStation ? "Cross" : "A";
                    case "buttoneast": return playStation ? "Circle" : "B";
                    case "buttonwest": return playStation ? "Square" : "X";
                    case "buttonnorth": return playStation ? "Triangle" : "Y";
                    case "leftshoulder": return playStation ? "L1" : "LB";
                    case "rightshoulder": return playStation ? "R1" : "RB";
                    case "lefttrigger": return playStation ? "L2" : "LT";
                    case "righttrigger": return playStation ? "R2" : "RT";
                    case "leftstickpress": return playStation ? "L3" : "LS";
                    case "rightstickpress": return playStation ? "R3" : "RS";
                    case "select": return playStation ? "Share" : "View";
                    case "start": return playStation ? "Options" : "Menu";
                    case "dpad/up": return L.T("key.dpadUp");
                    case "dpad/down": return L.T("key.dpadDown");
                    case "dpad/left": return L.T("key.dpadLeft");
                    case "dpad/right": return L.T("key.dpadRight");
                    // An unnamed pad control is shown in its normalized form.
                    default: return c;
                }
            }
            switch (c)
            {
                case "escape": return "Esc";
                case "enter": return "Enter";
                case "numpadenter": return "Num Enter";
                case "backquote": return "`";
                case "space": return L.T("key.space");
                case "tab": return "Tab";
                case "backspace": return "Backspace";
                case "shift": case "leftshift": return "Shift";
                case "leftctrl": case "ctrl": return "Ctrl";
                case "alt": case "leftalt": return "Alt";
                case "pageup": return "Page Up";
                case "pagedown": return "Page Down";
                case "insert": return "Insert";
                case "delete": return "Delete";
                case "home": return "Home";
                case "end": return "End";
                default:
                    // Single-character numpad keys only: "numpad5" becomes "Num 5". Longer names
                    // fall through to the upper-casing below.
                    if (c.StartsWith("numpad", StringComparison.Ordinal) && c.Length == 7) return "Num " + c.Substring(6);
                    // "digit7" becomes "7".
                    if (c.StartsWith("digit", StringComparison.Ordinal) && c.Length == 6) return c.Substring(5);
                    // For example, "f5" becomes "F5".
                    return c.ToUpperInvariant();
            }
        }
    }

    // The place file with its backups and exports, behind one value.
    internal sealed class Library
    {
        private readonly PlaceFile file;
        private readonly Backups backups;
        private readonly Action<string> log;
        private readonly Func<DateTime> now;
        private PlaceStore store;
        private string loadNote;
        private string blocked;     // set once a pre-migration backup fails: never overwrite an old file
        private string boundSave;    // what Bind last selected, so a restored copy is re-bound the same way
        private uint boundSeed;
        private Func<string, bool> boundExists;

        public readonly Prefs Prefs;
        public readonly string DataDir;
        public readonly string ExportsDir;

        public Library(string placesPath, string dataDir, Prefs prefs, Action<string> log,
                        Func<DateTime> now = null)
        {
            // A null log becomes a no-op, so calls never test for null.
            this.log = log ?? delegate { };
            // now can be passed in; it dates backups and export names, with local time as the
            // default.
            this.now = now ?? delegate { return DateTime.Now; };
            file = new PlaceFile(placesPath, this.log);
            DataDir = dataDir;
            ExportsDir = Path.Combine(dataDir, "exports");
            backups = new Backups(Path.Combine(dataDir, "backups"), this.now);
            Prefs = prefs ?? new Prefs();
            PlacesPath = placesPath;
        }

        public string PlacesPath { get; private set; }
        public string BackupsDir { get { return backups.Folder; } }

        public PlaceStore Store { get { Ensure(); return store; } }

        private void Ensure()
        {
            if (store != null) return;
            store = file.Load();
            loadNote = file.Note;
            // The first write of an old file is a migration, so it is copied first into the rolling
            // backups; a failed copy keeps the old file untouched and blocks writing all session,
            // because saving in the meantime would overwrite the only copy.
            if (file.LastText != null && store.ReadVersion < PlaceStore.FileVersion)
            {
                string err = backups.Take(file.LastText, "before-migration", out string made);
                if (err != null)
                {
                    blocked = L.T("lib.migrationBackupFailed", err);
                    loadNote = (loadNote != null ? loadNote + " " : "") + blocked;
                    log("Migration backup failed (" + err + "): nothing will be written this session.");
                }
                else log("Places file v" + store.ReadVersion + " backed up before its first v"
                    + PlaceStore.FileVersion + " write: " + Path.GetFileName(made));
            }
        }

        // A one-line note about the load (an older file was upgraded, or the file had to be
        // replaced because it was unreadable); handed to the UI once, when it first opens.
        public string TakeLoadNote() { Ensure(); var n = loadNote; loadNote = null; return n; }

        // Write the store; returns the error text, null on success.
        public string Save() { Ensure(); return blocked ?? file.Save(store); }

        // Point the library at this world this session; see PlaceStore.Use for the ref check.
        // Returns the name when the current save was new (so the store is written), else null.
        // saveFailed reports a write failure.
        public string Bind(string save, uint seed, Func<string, bool> exists, out string saveFailed)
        {
            Ensure();
            saveFailed = null;
            // Kept so that Restore can bind the restored store to the same world.
            boundSave = save;
            boundSeed = seed;
            boundExists = exists;
            var fresh = store.Use(save, seed, exists);
            // Only a newly seen save is written at bind time.
            if (fresh != null) saveFailed = Save();
            return fresh;
        }

        public string CurrentSave { get { return Store.Current; } }

        // Remove one entry from a planet's library, recorded for Undo. saveFailed is filled
        // independently of the result.
        public Removed Delete(string world, Place place, out string saveFailed)
        {
            var r = Store.Delete(world, place);
            // Written only when something was removed.
            saveFailed = r != null ? Save() : null;
            return r;
        }

        public bool Undo(Removed removed, out string saveFailed)
        {
            var ok = Store.Undo(removed);
            // Written only when the undo took effect.
            saveFailed = ok ? Save() : null;
            return ok;
        }

        public enum Bulk { Found, Recent, Saved }

        public int CountOf(Bulk what, string world)
        {
            var p = Store.For(world);
            switch (what)
            {
                case Bulk.Recent: return p.Recent.Count;
                case Bulk.Found: return p.Visited.Count;
                default: return p.Saved.Count;
            }
        }

        // Clear one list for one planet, with a backup first. Returns the error text; cleared is
        // how many entries went.
        public string Clear(Bulk what, string world, out int cleared)
        {
            cleared = 0;
            // An empty list takes no backup and writes nothing.
            if (CountOf(what, world) == 0) return null;
            var backup = Backup("before-clear-" + what.ToString().ToLowerInvariant());
            // A failed backup stops the clear before anything changes.
            if (backup != null) return backup;
            switch (what)
            {
                case Bulk.Recent: cleared = store.ClearRecent(world); break;
                case Bulk.Found: cleared = store.ClearFound(world); break;
                default: cleared = store.ClearSaved(world); break;
            }
            return Save();
        }

        // A rolling backup of the current file before a destructive change.
        // Returns the error text; null on success.
        private string Backup(string reason)
        {
            Ensure();
            // Snapshots the store in memory, unsaved changes included, not the file on disk.
            string err = backups.Take(store.ToJson(), reason, out _);
            return err != null ? L.T("lib.backupFailed", err) : null;
        }

        public List<BackupInfo> ListBackups() { return backups.List(); }

        // Restore one backup as the live file (after taking a backup of the current one). Returns
        // the error text; summary is the one-line result for the feedback.
        public string Restore(BackupInfo backup, out string summary)
        {
            summary = null;
            PlaceStore loaded;
            // The backup is parsed before anything else, so an unreadable one changes nothing.
            try { loaded = PlaceStore.FromJson(File.ReadAllText(backup.Path)); }
            catch (Exception e)
            {
                log("Backup unreadable (" + e.GetType().Name + ").");
                return L.T("lib.backupUnreadable");
            }
            if (loaded.ReadVersion > PlaceStore.FileVersion) return L.T("lib.backupNewer");
            var made = Backup("before-restore");
            if (made != null) return made;
            // The store is replaced only after the current one is backed up.
            store = loaded;
            if (boundSave != null) store.Use(boundSave, boundSeed, boundExists);
            summary = Summary(store);
            return Save();
        }

        public static string Summary(PlaceStore s)
        {
            int saves = 0, entries = 0, found = 0;
            foreach (var n in s.SaveNames)
            {
                var sv = s.SaveOf(n);
                // Saves with nothing in them are not counted.
                if (sv == null || sv.Empty) continue;
                saves++;
                foreach (var p in sv.Planets.Values)
                {
                    entries += p.Saved.Count;
                    found += p.Visited.Count;
                }
            }
            return L.T("lib.summary", saves, entries, found);
        }

        // Write the current library/finds/settings to a self-contained file in the exports folder.
        // Returns the error text (null on success); path is the written file when one was made.
        public string Export(string modVersion, bool withSettings, out string path)
        {
            path = null;
            Ensure();
            try
            {
                Directory.CreateDirectory(ExportsDir);
                // The file name uses local time to the second. A second export within the same
                // second gets "-2", then "-3", and so on.
                var stamp = now().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                var baseName = "CalviRio-Teleport-PlanetCrafter-" + stamp;
                path = Path.Combine(ExportsDir, baseName + ".json");
                for (int n = 2; File.Exists(path); n++) path = Path.Combine(ExportsDir, baseName + "-" + n + ".json");
                // The time written inside the file is UTC, while the name carries local time.
                File.WriteAllText(path, Transfer.Export(store, modVersion, now().ToUniversalTime(),
                    withSettings ? Prefs.Snapshot() : null));
                return null;
            }
            catch (Exception e)
            {
                log("Export not written: " + e.GetType().Name);
                path = null;
                return L.T("lib.exportFailed", e.GetType().Name);
            }
        }

        // Exports in the exports folder, newest first.
        public List<string> ImportCandidates()
        {
            var all = new List<string>();
            try
            {
                if (Directory.Exists(ExportsDir)) all.AddRange(Directory.GetFiles(ExportsDir, "*.json"));
                all.Sort(delegate(string a, string b)
                {
                    // Newest first by last write time. On failure the list can be empty or
                    // unsorted.
                    return File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a));
                });
            }
            catch (Exception e) { log("Exports folder unreadable: " + e.GetType().Name); }
            return all;
        }

        // Read and classify a chosen export; throws FormatException with a readable message.
        public ExportFile ReadImport(string path)
        {
            string text;
            try { text = File.ReadAllText(path); }
            catch (Exception) { throw new FormatException(L.T("xfer.cantOpen")); }
            return Transfer.Read(text);
        }

        public ImportPlan Preview(ExportFile from, string sourceSave, string destSave)
        {
            return Transfer.Plan(from, sourceSave, Store, destSave);
        }

        // Apply a chosen plan after a backup.
        public string Import(ImportPlan plan, bool replace, ExportFile from, bool applySettings,
                             out int settingsChanged)
        {
            settingsChanged = 0;
            var backup = Backup(replace ? "before-import-replace" : "before-import");
            // A failed backup stops the import before the plan is applied.
            if (backup != null) return backup;
            Transfer.Apply(plan, store, replace);
            // Settings are applied only when they are asked for and present in the file.
            if (applySettings && from != null && from.Settings != null)
                settingsChanged = Prefs.Apply(from.Settings);
            return Save();
        }

        // Back to defaults, one section (or all). Returns how many settings changed; Save is the
        // caller's.
        public int ResetPrefs(string section) { return Prefs.Reset(section); }
    }

    // Where the ground under a point is: level ground is straightforward, a slope has to be
    // measured across its steepest direction.
    internal static class LandingGeometry
    {
        // The pivot height for a capsule resting on this spot. normalY is the surface normal's
        // vertical component (1.0 = flat ground), floor the height of the ground below, height
        // and radius and centerOffsetY the capsule's size. On a slope the capsule's lowest sphere
        // rests higher as the slope steepens. skin (at least 0.03) is added above the rest so the
        // capsule never starts inside the ground. False when the numbers do not make sense for
        // such a capsule.
        public static bool TryPivotY(float floor, float normalY, float height, float radius,
                                     float centerOffsetY, float skin, out float pivot)
        {
            pivot = 0f;
            if (!Finite(floor) || !Finite(normalY) || !Finite(height) || !Finite(radius)
                || !Finite(centerOffsetY) || !Finite(skin))
                return false;
            // normalY may exceed 1 by up to 0.001 so that rounding in a unit normal is still
            // accepted. A capsule shorter than its two end spheres, or a negative skin, is
            // refused.
            if (normalY <= 0f || normalY > 1.001f || radius <= 0f || height < radius * 2f
                || skin < 0f)
                return false;
            // The rest point of the capsule's lowest sphere on a slope.
            var offset = radius / normalY - radius;
            // For example, floor 10, height 2, centerOffsetY 1, flat ground and skin 0.01 give 10
            // + 1 - 1 + 0 + 0.03 = 10.03, because skin below 0.03 is raised to 0.03.
            pivot = floor + height / 2f - centerOffsetY + offset + Math.Max(skin, 0.03f);
            return Finite(pivot);
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

}
