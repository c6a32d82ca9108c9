/*
 * Keeps teleport places in memory, keyed by save name and then by normalised world name, and turns
 * them to and from JSON text. Use picks the current save, so For, Save, Delete, Teleported and the
 * rest all act on that save's data, creating empty entries as they go; ToJson and SaveNames leave
 * empty entries out. FromJson builds a store from a file, counting bad pieces in Unreadable
 * instead of failing. A version 1 file's places wait in legacy until the next Use merges them into
 * the save chosen then.
 */
using System;
using System.Collections.Generic;

namespace CalviRio.PlanetCrafterTeleport
{
    // Everything the tree remembers, in one place.
    //
    // Places are remembered per save and, within a save, per world. This class does
    // not so much as mention Unity, so none of it can hurt the save.
    internal sealed class PlaceStore
    {
        // How many deliberate actions stay in the recent list.
        public const int RecentMax = 5;
        /// <summary>
        /// Per-world cap on Saved: Save, Import, MergeInto and Read stop adding at this count, and
        /// Undo refuses a Saved restore once it is reached.
        /// </summary>
        public const int SavedMax = 500;       // a ceiling, not a target
        public const int NameMax = 60;
        public const int NamesShown = 5;       // how many names a message lists
        public const int NoteMax = 80;
        /// <summary>
        /// Written as "v" by ToJson; FromJson requires a saves object for versions 2 up to this
        /// one.
        /// </summary>
        public const int FileVersion = 4;
        /// <summary>
        /// Usable rejects any coordinate whose absolute value is above this, so 1e6 passes and
        /// 1000001 does not.
        /// </summary>
        public const double CoordMax = 1e6;

        // Places read from a file that kept them outside any save; they move to the
        // first save that is used.
        Dictionary<string, PlanetPlaces> legacy;

        /// <summary>
        /// Normalises a world key: null becomes empty and " Prime " becomes "prime", so lookups
        /// ignore surrounding spaces and case.
        /// </summary>
        public static string WorldOf(string planetId)
        {
            return (planetId ?? "").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Keyed by trimmed save name with ordinal comparison; the empty string is a valid key for
        /// a game without a name.
        /// </summary>
        readonly Dictionary<string, SaveData> saves =
            new Dictionary<string, SaveData>(StringComparer.Ordinal);

        public string Current { get; private set; } = "";
        /// <summary>
        /// Version read by FromJson; it stays 0 for a store built with new or from blank text.
        /// </summary>
        public int ReadVersion { get; private set; }
        /// <summary>
        /// Count of entries FromJson dropped, such as rows with bad coordinates, rows over a list's
        /// cap or values of the wrong JSON type.
        /// </summary>
        public int Unreadable { get; private set; }

        // The data for the save in hand, made the moment it is asked for.
        SaveData Data
        {
            // Merely reading this adds an empty SaveData under Current, so entries can exist with
            // nothing in them; SaveNames and ToJson leave those out.
            get { SaveData data; if (!saves.TryGetValue(Current, out data)) saves[Current] = data = new SaveData(); return data; }
        }

        // Which save the rest refers to, and its seed (0 when it is not known yet).
        //
        // Returns what it did, as words, or null when there is nothing to say.
        public string Use(string save, uint seed, Func<string, bool> saveExists)
        {
            // Trimmed so " My Game" and "My Game" share one entry.
            save = (save ?? "").Trim();
            string did = null;

            // Two saves under one name: the earlier one is somebody else's game.
            SaveData held;
            // Only a nonzero seed on both sides can prove a clash; 0 means unknown and never
            // splits. Example: the held entry has seed 7 and the game reports 9, so the held data
            // moves under an aside name built from the save name and seed 7.
            if (seed != 0u && saves.TryGetValue(save, out held) &&
                held.Seed != 0u && held.Seed != seed)
            {
                // Set aside, not thrown away: either game still remembers the place.
                // The seed goes in too.
                var kept = L.T("store.asideName", save, held.Seed);
                // If that aside name is taken, " 2", then " 3" and so on is appended until a free
                // key is found.
                for (int n = 2; saves.ContainsKey(kept); n++)
                    kept = L.T("store.asideName", save, held.Seed) + " " + n;
                saves[kept] = held;
                saves.Remove(save);
                did = L.T("store.newWorld", save, kept);
            }

            // A game renamed, found again: its places were kept under the name it had;
            // follow them to the new one, but only when exactly one save matches.
            if (!saves.ContainsKey(save) && seed != 0u && saveExists != null)
            {
                // A candidate must have a non-empty key, carry the same seed and name a save that
                // saveExists reports gone; two or more candidates leave everything where it is.
                string stray = null;
                var found = 0;
                foreach (var kvp in saves)
                    if (kvp.Key.Length > 0 && kvp.Key != save &&
                        kvp.Value.Seed == seed && !saveExists(kvp.Key))
                    { stray = kvp.Key; found++; }
                if (found == 1)
                {
                    // The data object moves under the new key and the old key is removed, so it
                    // cannot be followed again.
                    saves[save] = saves[stray];
                    saves.Remove(stray);
                    did = (did == null ? "" : did + " ") + L.T("store.followedRename", stray);
                }
            }

            // Current changes only here, after any split or rename, so Data finds or creates the
            // entry under the final name.
            Current = save;
            var data = Data;
            // A 0 seed leaves any stored seed as it was.
            if (seed != 0u) data.Seed = seed;

            // What an older file kept outside any save moves to this one. Moved, not
            // copied, and onto whatever is already here.
            if (legacy != null)
            {
                foreach (var kvp in legacy)
                    MergeInto(data, kvp.Key, kvp.Value);
                // Cleared so the merge happens once; later ToJson calls write no legacy section.
                legacy = null;
                did = L.T("store.legacyMoved",
                          save.Length > 0 ? save : L.T("store.thisGame"));
            }
            return did;
        }

        /// <summary>
        /// Folds one world's places from a legacy set into a save. With no such world there, the
        /// PlanetPlaces object is adopted whole; otherwise saved places are added unless their name
        /// already exists case-insensitively or the list is at SavedMax, visited pins are unioned,
        /// and notes are added only for pins that have none, so existing notes win.
        /// </summary>
        static void MergeInto(SaveData data, string world, PlanetPlaces from)
        {
            PlanetPlaces into;
            if (!data.Planets.TryGetValue(world, out into)) { data.Planets[world] = from; return; }

            // Saved: one game, so one name is one spot.
            foreach (var p in from.Saved)
                if (!into.Saved.Exists(q => SameName(q, p.Name)) && into.Saved.Count < SavedMax)
                    into.Saved.Add(p);

            into.Visited.UnionWith(from.Visited);
            foreach (var n in from.Notes)
                if (!into.Notes.ContainsKey(n.Key)) into.Notes[n.Key] = n.Value;
        }

        // Where a world keeps its places in the save in hand, made the first time
        // anything asks.
        public PlanetPlaces For(string world)
        {
            // Normalised here so callers may pass raw planet ids.
            world = WorldOf(world);
            var planets = Data.Planets;
            PlanetPlaces places;
            if (!planets.TryGetValue(world, out places)) planets[world] = places = new PlanetPlaces();
            return places;
        }

        public IEnumerable<string> Worlds
        {
            // Keys are already-normalised world names of the current save only.
            get { return Data.Planets.Keys; }
        }

        // Where the player stood before the last teleport.
        public void Teleported(string world, float x, float y, float z, string name = null)
        {
            // One back spot per save; each teleport replaces it. Coordinates keep two decimals,
            // finer than the one decimal Round keeps for places.
            Data.Back = new BackSpot
            {
                World = WorldOf(world),
                X = (float)Math.Round(x, 2),
                Y = (float)Math.Round(y, 2),
                Z = (float)Math.Round(z, 2),
                Name = SpotSet.Clean(name ?? "", NameMax)
            };
        }

        // The spot to go back to, only on the world it was left on.
        public BackSpot Back(string world)
        {
            var data = Data;
            // Asking from another world discards the stored spot for good, not just for this call.
            if (data.Back != null && data.Back.World != WorldOf(world)) data.Back = null;
            return data.Back;
        }

        static bool SameName(Place p, string name)
        {
            // Case-insensitive ordinal, so "Base" and "BASE" count as one name wherever this is
            // used.
            return string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase);
        }

        public Place Save(string world, string name, float x, float y, float z)
        {
            var saved = For(world).Saved;
            // Returns null when the world already holds SavedMax places.
            if (saved.Count >= SavedMax) return null;
            name = SpotSet.Clean(name, NameMax);
            // A blank name gets the default message with the next count, so with 3 places saved it
            // gets number 4.
            if (name.Length == 0) name = L.T("place.default", saved.Count + 1);

            var unique = name;
            // With "Base" and "Base 2" taken, "Base 2" is tried and then "Base 3" is used;
            // numbering starts at 2.
            for (int n = 2; saved.Exists(p => SameName(p, unique)); n++)
                unique = name + " " + n;

            var place = new Place { Name = unique, X = Round(x), Y = Round(y), Z = Round(z) };
            saved.Add(place);
            return place;
        }

        public bool Remove(string world, Place place)
        {
            return Delete(world, place) != null;
        }

        /// <summary>
        /// Looks in Saved first and then in Recent, as found by IndexOf, and records which list and
        /// which position so Undo can put the place back; returns null when the place is in
        /// neither.
        /// </summary>
        public Removed Delete(string world, Place place)
        {
            var planet = For(world);
            var index = planet.Saved.IndexOf(place);
            if (index >= 0)
            {
                planet.Saved.RemoveAt(index);
                return new Removed { World = WorldOf(world), Place = place, Index = index };
            }
            index = planet.Recent.IndexOf(place);
            if (index >= 0)
            {
                planet.Recent.RemoveAt(index);
                return new Removed { World = WorldOf(world), Place = place, Index = index, Recent = true };
            }
            return null;
        }

        public bool Undo(Removed removed)
        {
            if (removed == null || removed.Place == null) return false;
            var list = removed.Recent ? For(removed.World).Recent : For(removed.World).Saved;
            // A place already back counts as success, so a repeated undo does nothing.
            if (list.Contains(removed.Place)) return true;
            // Saved restores are refused if another place took the name meanwhile or the list is
            // full; Recent restores have no such checks.
            if (!removed.Recent &&
                (list.Exists(p => SameName(p, removed.Place.Name)) || list.Count >= SavedMax))
                return false;
            // The index is clamped to the list as it is now: removed at 4 from a list that now
            // holds 2, the place lands at position 2, the end.
            list.Insert(Math.Min(Math.Max(removed.Index, 0), list.Count), removed.Place);
            return true;
        }

        /// <summary>
        /// Returns the name actually given, numbered if another place uses it; the place itself is
        /// skipped in the check, so renaming "Base" to "base" keeps "base". A blank name or null
        /// place returns null and changes nothing.
        /// </summary>
        public string Rename(string world, Place place, string name)
        {
            name = SpotSet.Clean(name, NameMax);
            if (name.Length == 0 || place == null) return null;
            var saved = For(world).Saved;
            var unique = name;
            for (int n = 2; saved.Exists(p => !ReferenceEquals(p, place) && SameName(p, unique)); n++)
                unique = name + " " + n;
            place.Name = unique;
            return unique;
        }

        // A note on a pin of the world, not on a saved place.
        public string SetNote(string world, string pin, string note)
        {
            // Cleaned first, so a note that cleans to nothing removes the pin's entry.
            note = SpotSet.Clean(note, NoteMax);
            // Without a pin nothing is stored and empty text is returned.
            if (string.IsNullOrEmpty(pin)) return "";
            var notes = For(world).Notes;
            if (note.Length == 0) notes.Remove(pin);
            else notes[pin] = note;
            return note;
        }

        /// <summary>
        /// Stores the cleaned note on the place itself and returns it; a null place gets empty
        /// text.
        /// </summary>
        public static string SetNote(Place place, string note)
        {
            if (place == null) return "";
            return place.Note = SpotSet.Clean(note, NoteMax);
        }

        public string NoteOf(string world, string pin)
        {
            string note;
            // A missing pin or no stored note both give empty text, never null; For may still
            // create an empty world entry here.
            if (string.IsNullOrEmpty(pin) || !For(world).Notes.TryGetValue(pin, out note)) return "";
            return note;
        }

        /// <summary>
        /// Each Clear method returns how many entries it removed, 0 when the list was already
        /// empty.
        /// </summary>
        public int ClearFound(string world)
        {
            var visited = For(world).Visited;
            var count = visited.Count;
            visited.Clear();
            return count;
        }

        public int ClearRecent(string world)
        {
            var recent = For(world).Recent;
            var count = recent.Count;
            recent.Clear();
            return count;
        }

        public int ClearSaved(string world)
        {
            var saved = For(world).Saved;
            var count = saved.Count;
            saved.Clear();
            return count;
        }

        // A name for a spot nobody named: near the nearest point of interest, or
        // the world and the coordinates.
        public static string AutoName(string world, float x, float z, Func<float, float, string> nearestPoi)
        {
            var poi = nearestPoi != null ? nearestPoi(x, z) : null;
            if (!string.IsNullOrEmpty(poi)) return L.T("place.autoNear", poi);
            // Example: world "prime", x 12.6 and z -3.4 give "Prime 13, -3"; an empty world leaves
            // just the numbers. Height plays no part.
            var w = WorldOf(world);
            return (w.Length > 0 ? char.ToUpperInvariant(w[0]) + w.Substring(1) + " " : "") +
                   (int)Math.Round(x) + ", " + (int)Math.Round(z);
        }

        /// <summary>
        /// Lists saves that hold anything, plus the current one even when empty, in the
        /// dictionary's enumeration order.
        /// </summary>
        public List<string> SaveNames
        {
            get
            {
                var names = new List<string>();
                foreach (var kvp in saves)
                    if (!kvp.Value.Empty || kvp.Key == Current) names.Add(kvp.Key);
                return names;
            }
        }

        public SaveData SaveOf(string save)
        {
            SaveData data;
            return saves.TryGetValue(save ?? "", out data) ? data : null;
        }

        /// <summary>
        /// Replaces any existing entry; a null save becomes the empty-name key and null data an
        /// empty SaveData.
        /// </summary>
        public void PutSave(string save, SaveData data)
        {
            saves[save ?? ""] = data ?? new SaveData();
        }

        public bool HasLegacy
        {
            get { return legacy != null; }
        }

        /// <summary>
        /// Newest first, at most RecentMax. Before inserting, any entry with the same name, or with
        /// Distance2D to (x, z) under 3 and a height within 3, is dropped, so revisiting one spot
        /// moves it to the top instead of duplicating it.
        /// </summary>
        public void AddRecent(string world, string name, float x, float y, float z)
        {
            var recent = For(world).Recent;
            recent.RemoveAll(p => SameName(p, name) || p.Distance2D(x, z) < 3f && Math.Abs(p.Y - y) < 3f);
            recent.Insert(0, new Place { Name = SpotSet.Clean(name, NameMax), X = Round(x), Y = Round(y), Z = Round(z) });
            // Trims the oldest entries from the tail.
            if (recent.Count > RecentMax) recent.RemoveRange(RecentMax, recent.Count - RecentMax);
        }

        // Spots from a shared list. A spot whose name is already saved on its world is
        // skipped, as is one that finds its world full.
        public ImportResult Import(IEnumerable<MapSpot> spots, string fallbackWorld,
                                   Func<string, string, float[]> landingOf = null)
        {
            var result = new ImportResult();
            foreach (var s in spots)
            {
                // A spot with a blank world goes to fallbackWorld.
                var world = WorldOf(string.IsNullOrEmpty(s.World) ? fallbackWorld : s.World);
                var saved = For(world).Saved;
                // A duplicate name counts in Skipped and SkippedNames, a full world in Skipped and
                // NoRoomNames, so Describe can report the two apart.
                if (saved.Exists(p => SameName(p, s.Name)))
                {
                    result.Skipped++;
                    result.SkippedNames.Add(s.Name);
                }
                else if (saved.Count >= SavedMax)
                {
                    result.Skipped++;
                    result.NoRoomNames.Add(s.Name);
                }
                else
                {
                    // landingOf is asked only for spots with a pin; a non-null result gives x, y,
                    // z unrounded. Without one the place gets AutoHeight, rounded x and z, and Y
                    // left at 0.
                    var landing = !string.IsNullOrEmpty(s.Pin) && landingOf != null ? landingOf(world, s.Pin) : null;
                    Place place;
                    if (landing == null)
                        place = new Place
                        {
                            Name = s.Name, X = Round(s.X), Z = Round(s.Z), AutoHeight = true,
                            Colour = s.Colour, Group = s.Group, Pin = s.Pin
                        };
                    else
                        place = new Place
                        {
                            Name = s.Name, X = landing[0], Y = landing[1], Z = landing[2],
                            Colour = s.Colour, Group = s.Group, Pin = s.Pin
                        };
                    // Places added earlier in the same call count toward the name and SavedMax
                    // checks for later spots.
                    saved.Add(place);
                    result.Added++;
                    int count;
                    // TryGetValue leaves count at 0 for a world not yet seen.
                    result.AddedByWorld.TryGetValue(world, out count);
                    result.AddedByWorld[world] = count + 1;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds one message: the added count with a per-world breakdown named through title, or a
        /// nothing-added message chosen by whether anything was refused for room. Names already
        /// present are listed only when something was added; names refused for room are always
        /// listed.
        /// </summary>
        public static string Describe(ImportResult result, Func<string, string> title)
        {
            var parts = new List<string>();
            foreach (var kvp in result.AddedByWorld)
                parts.Add(title(kvp.Key) + " " + kvp.Value);

            var text = result.Added == 0
                ? (result.NoRoomNames.Count == 0 ? L.T("import.nothingNew") : L.T("import.nothingAdded"))
                : L.N("import.added", result.Added, string.Join(", ", parts.ToArray()));
            if (result.Added > 0 && result.SkippedNames.Count > 0)
                text = text + " " + L.T("import.alreadyHere", Names(result.SkippedNames));
            if (result.NoRoomNames.Count > 0)
                text = text + " " + L.T("import.noRoom", Names(result.NoRoomNames));
            return text;
        }

        static string Names(List<string> names)
        {
            // Up to NamesShown names are listed in full; beyond that one slot goes to the
            // remainder, so 7 names show the first 4 and a count of 3 more.
            var shown = names.Count <= NamesShown ? names : names.GetRange(0, NamesShown - 1);
            var text = string.Join(", ", shown.ToArray());
            if (names.Count <= shown.Count) return text;
            return L.T("names.andMore", text, names.Count - shown.Count);
        }

        static float Round(float v)
        {
            // One decimal: 12.34 becomes 12.3.
            return (float)Math.Round(v, 1);
        }

        public string ToJson()
        {
            var root = new Dictionary<string, object>(StringComparer.Ordinal) { ["v"] = FileVersion };
            var savesJson = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var kvp in saves)
            {
                // Empty saves are not written out, so entries created only by reading Data are
                // gone after the next load.
                if (kvp.Value.Empty) continue;
                var save = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["planets"] = PlanetsJson(kvp.Value.Planets)
                };
                // The seed is written only when known; a double holds every uint exactly, and
                // FromJson checks it is whole.
                if (kvp.Value.Seed != 0u) save["seed"] = (double)kvp.Value.Seed;
                var back = kvp.Value.Back;
                if (back != null)
                {
                    var b = new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["w"] = back.World, ["x"] = back.X, ["y"] = back.Y, ["z"] = back.Z
                    };
                    // An empty name is left out and reads back as empty.
                    if (back.Name.Length > 0) b["n"] = back.Name;
                    save["back"] = b;
                }
                savesJson[kvp.Key] = save;
            }
            root["saves"] = savesJson;
            // Legacy places are written only until Use merges them.
            if (legacy != null) root["legacy"] = PlanetsJson(legacy);
            return MiniJson.Write(root);
        }

        static Dictionary<string, object> PlanetsJson(Dictionary<string, PlanetPlaces> planets)
        {
            var json = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var kvp in planets)
            {
                if (kvp.Value.Empty) continue;
                var visited = new List<object>();
                foreach (var pin in kvp.Value.Visited) visited.Add(pin);
                // Sorted so the same set of pins writes the same text each time.
                visited.Sort((a, b) => string.CompareOrdinal((string)a, (string)b));
                var planet = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["saved"] = Rows(kvp.Value.Saved),
                    ["recent"] = Rows(kvp.Value.Recent),
                    ["visited"] = visited
                };
                if (kvp.Value.Notes.Count > 0)
                {
                    var notes = new Dictionary<string, object>(StringComparer.Ordinal);
                    foreach (var n in kvp.Value.Notes) notes[n.Key] = n.Value;
                    planet["notes"] = notes;
                }
                json[kvp.Key] = planet;
            }
            return json;
        }

        static List<object> Rows(List<Place> list)
        {
            var rows = new List<object>();
            foreach (var p in list)
            {
                var row = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["n"] = p.Name, ["x"] = p.X, ["z"] = p.Z
                };
                // Rows with AutoHeight write auto instead of y; Read then restores Y as 0.
                if (p.AutoHeight) row["auto"] = true;
                else row["y"] = p.Y;
                // Empty optional fields are omitted, and Read fills them back as empty strings.
                if (p.Colour.Length > 0) row["c"] = p.Colour;
                if (p.Group.Length > 0) row["g"] = p.Group;
                if (p.Pin.Length > 0) row["pin"] = p.Pin;
                if (p.Fav) row["fav"] = true;
                if (p.Note.Length > 0) row["note"] = p.Note;
                rows.Add(row);
            }
            return rows;
        }

        // Reads a places file. What cannot be read is counted in Unreadable and left
        // out; a file that is not a places file at all throws.
        public static PlaceStore FromJson(string json)
        {
            var store = new PlaceStore();
            // Blank text gives an empty store with ReadVersion 0.
            if (string.IsNullOrWhiteSpace(json)) return store;

            var root = MiniJson.O(MiniJson.Parse(json));
            if (root == null) throw new FormatException("the places file is not a JSON object");

            var rawVersion = MiniJson.Get(root, "v");
            // A missing v means version 1. Any other value must be a whole number from 1 to
            // int.MaxValue, so 2.5 or 0 throws.
            double version = rawVersion == null ? 1d : MiniJson.N(rawVersion, double.NaN);
            if (double.IsNaN(version) || version < 1d || version != Math.Floor(version) || version > int.MaxValue)
                throw new FormatException("the places file's version is not a whole number");
            store.ReadVersion = (int)version;

            var rawSaves = MiniJson.Get(root, "saves");
            var savesJson = MiniJson.O(rawSaves);
            // Versions 2 through FileVersion must have a saves object; version 1, or a newer
            // version without one, goes on to the planets path below.
            if (savesJson == null && store.ReadVersion >= 2 && store.ReadVersion <= FileVersion)
                throw new FormatException("a version " + store.ReadVersion + " places file without its saves");

            // A saves object is read whatever the version number says.
            if (savesJson != null)
            {
                foreach (var kvp in savesJson)
                {
                    var saveJson = MiniJson.O(kvp.Value);
                    if (saveJson == null) { store.Unreadable++; continue; }

                    var data = new SaveData();
                    store.ReadPlanets(MiniJson.Get(saveJson, "planets"), data.Planets);

                    var rawSeed = MiniJson.Get(saveJson, "seed");
                    double seed = MiniJson.N(rawSeed, double.NaN);
                    // A seed must be a whole number from 1 to uint.MaxValue; any other value
                    // present is counted unreadable and the save keeps seed 0.
                    if (!double.IsNaN(seed) && seed > 0d && seed <= uint.MaxValue && seed == Math.Floor(seed))
                        data.Seed = (uint)seed;
                    else if (rawSeed != null)
                        store.Unreadable++;

                    var rawBack = MiniJson.Get(saveJson, "back");
                    if (rawBack != null)
                    {
                        var back = MiniJson.O(rawBack);
                        double x = MiniJson.N(MiniJson.Get(back, "x"), double.NaN);
                        double y = MiniJson.N(MiniJson.Get(back, "y"), double.NaN);
                        double z = MiniJson.N(MiniJson.Get(back, "z"), double.NaN);
                        // The back spot is kept only if it is an object with three usable
                        // coordinates; otherwise it is counted unreadable and dropped.
                        if (back != null && Usable(x) && Usable(y) && Usable(z))
                            data.Back = new BackSpot
                            {
                                World = WorldOf(MiniJson.S(MiniJson.Get(back, "w"), "")),
                                X = (float)x,
                                Y = (float)y,
                                Z = (float)z,
                                Name = SpotSet.Clean(MiniJson.S(MiniJson.Get(back, "n"), ""), NameMax)
                            };
                        else
                            store.Unreadable++;
                    }
                    // A save whose planets were all unreadable is still stored, just empty.
                    store.saves[kvp.Key] = data;
                }

                var rawLegacy = MiniJson.Get(root, "legacy");
                if (rawLegacy != null)
                    store.ReadPlanets(rawLegacy, store.legacy = new Dictionary<string, PlanetPlaces>(StringComparer.Ordinal));
                return store;
            }

            // A version 1 file: its planets belong to no save yet.
            if (rawSaves != null) store.Unreadable++;
            // A saves value that is present but not an object was counted above; top-level planets
            // are then read and become legacy only if at least one world has content.
            var planets = new Dictionary<string, PlanetPlaces>(StringComparer.Ordinal);
            store.ReadPlanets(MiniJson.Get(root, "planets"), planets);
            foreach (var p in planets.Values)
                if (!p.Empty) { store.legacy = planets; break; }
            return store;
        }

        internal static bool Usable(double v)
        {
            // Rejects NaN, infinities and values beyond CoordMax in either direction.
            return !double.IsNaN(v) && !double.IsInfinity(v) && Math.Abs(v) <= CoordMax;
        }

        void ReadPlanets(object raw, Dictionary<string, PlanetPlaces> into)
        {
            if (raw == null) return;
            var planets = MiniJson.O(raw);
            // A planets value that is not an object is skipped whole and counted once.
            if (planets == null) { Unreadable++; return; }

            foreach (var kvp in planets)
            {
                var planetJson = MiniJson.O(kvp.Value);
                if (planetJson == null) { Unreadable++; continue; }

                // Keys are normalised, so two keys differing only in case or surrounding spaces
                // merge into one PlanetPlaces, their rows appended in turn.
                var world = WorldOf(kvp.Key);
                PlanetPlaces planet;
                if (!into.TryGetValue(world, out planet)) into[world] = planet = new PlanetPlaces();

                // Caps apply while reading: rows beyond SavedMax or RecentMax are counted
                // unreadable, not kept.
                Read(MiniJson.Get(planetJson, "saved"), planet.Saved, SavedMax);
                Read(MiniJson.Get(planetJson, "recent"), planet.Recent, RecentMax);

                var rawVisited = MiniJson.Get(planetJson, "visited");
                var visited = MiniJson.A(rawVisited);
                if (visited != null)
                {
                    foreach (var item in visited)
                    {
                        var pin = item as string;
                        // Only non-empty strings become visited pins; anything else counts once
                        // per item.
                        if (pin != null && pin.Length > 0) planet.Visited.Add(pin);
                        else Unreadable++;
                    }
                }
                else if (rawVisited != null)
                    Unreadable++;

                var rawNotes = MiniJson.Get(planetJson, "notes");
                var notes = MiniJson.O(rawNotes);
                if (notes != null)
                {
                    foreach (var n in notes)
                    {
                        var text = n.Value as string;
                        var note = text != null ? SpotSet.Clean(text, NoteMax) : null;
                        // A note is kept only if its key is non-empty and its text survives
                        // cleaning to NoteMax.
                        if (n.Key.Length > 0 && !string.IsNullOrEmpty(note)) planet.Notes[n.Key] = note;
                        else Unreadable++;
                    }
                }
                else if (rawNotes != null)
                    Unreadable++;
            }
        }

        /// <summary>
        /// Keeps each row that has usable x and z, and a usable y unless auto is set, while the
        /// list holds fewer than max; every other row counts in Unreadable.
        /// </summary>
        void Read(object raw, List<Place> into, int max)
        {
            if (raw == null) return;
            var rows = MiniJson.A(raw);
            if (rows == null) { Unreadable++; return; }

            foreach (var item in rows)
            {
                var row = MiniJson.O(item);
                if (row == null) { Unreadable++; continue; }

                double x = MiniJson.N(MiniJson.Get(row, "x"), double.NaN);
                double z = MiniJson.N(MiniJson.Get(row, "z"), double.NaN);
                double y = MiniJson.N(MiniJson.Get(row, "y"), double.NaN);
                var rawAuto = MiniJson.Get(row, "auto");
                // auto counts only as a JSON true; any other value means a real height is
                // required.
                bool auto = rawAuto is bool && (bool)rawAuto;
                if (!Usable(x) || !Usable(z) || (!auto && !Usable(y)) || into.Count >= max)
                {
                    Unreadable++;
                    continue;
                }

                var rawFav = MiniJson.Get(row, "fav");
                into.Add(new Place
                {
                    Name = SpotSet.Clean(MiniJson.S(MiniJson.Get(row, "n"), ""), NameMax),
                    X = (float)x,
                    Y = auto ? 0f : (float)y,
                    Z = (float)z,
                    AutoHeight = auto,
                    Colour = MiniJson.S(MiniJson.Get(row, "c"), ""),
                    Group = MiniJson.S(MiniJson.Get(row, "g"), ""),
                    Pin = MiniJson.S(MiniJson.Get(row, "pin"), ""),
                    Fav = rawFav is bool && (bool)rawFav,
                    Note = SpotSet.Clean(MiniJson.S(MiniJson.Get(row, "note"), ""), NoteMax)
                });
            }
        }
    }
}
