using System;
using System.Collections.Generic;
using System.Globalization;

namespace CalviRio.PlanetCrafterTeleport
{
    // Backup files a player moves between machines or saves:
    // {"format":"calvirio-teleport-export", "game":"planet-crafter", "schema":1, "mod":"0.3.3",
    //  "made":"2025-06-01T12:00:00Z", "places":{…the places file…}, "settings":{"Section.Key":"value"}}
    // with "settings" only when they were asked for.
    internal static class Transfer
    {
        public static string Export(PlaceStore store, string modVersion, DateTime madeUtc, Dictionary<string, string> settings)
        {
            var root = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["format"] = ExportFile.Format,
                ["game"] = ExportFile.Game,
                ["schema"] = ExportFile.Schema,
                ["mod"] = modVersion ?? "",
                ["made"] = madeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                // The places exactly as the places file holds them, so one reader serves both.
                ["places"] = MiniJson.Parse(store.ToJson())
            };
            if (settings != null)
            {
                var s = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (var kv in settings) s[kv.Key] = kv.Value ?? "";
                root["settings"] = s;
            }
            return MiniJson.Write(root);
        }

        // The file's contents, or a FormatException whose message is the sentence the panel shows.
        // Nothing here touches the live store, so a refused file changes nothing.
        public static ExportFile Read(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) throw Refuse("xfer.empty");
            Dictionary<string, object> root;
            try { root = MiniJson.O(MiniJson.Parse(text)); }
            catch (FormatException) { throw Refuse("xfer.damaged"); }
            if (root == null) throw Refuse("xfer.damaged");
            if (MiniJson.S(MiniJson.Get(root, "format"), "") != ExportFile.Format) throw Refuse("xfer.notOurs");
            if (MiniJson.S(MiniJson.Get(root, "game"), "") != ExportFile.Game) throw Refuse("xfer.otherGame");
            double schema = MiniJson.N(MiniJson.Get(root, "schema"), double.NaN);
            if (double.IsNaN(schema) || schema < 1 || schema != Math.Floor(schema)) throw Refuse("xfer.damaged");
            if (schema > ExportFile.Schema) throw Refuse("xfer.newer");

            var places = MiniJson.O(MiniJson.Get(root, "places"));
            if (places == null) throw Refuse("xfer.damaged");
            PlaceStore store;
            try { store = PlaceStore.FromJson(MiniJson.Write(places)); }
            catch (FormatException) { throw Refuse("xfer.damaged"); }
            if (store.ReadVersion > PlaceStore.FileVersion) throw Refuse("xfer.newer");
            // An export is written whole by the mod; rows it cannot read mean the file was damaged
            // since, and importing the rest would pass that off as the whole.
            if (store.Unreadable > 0) throw Refuse("xfer.damaged");
            bool any = false;
            foreach (string name in store.SaveNames) if (!store.SaveOf(name).Empty) any = true;
            if (!any) throw Refuse("xfer.noSaves");

            Dictionary<string, string> settings = null;
            object rawSettings = MiniJson.Get(root, "settings");
            if (rawSettings != null)
            {
                var s = MiniJson.O(rawSettings);
                if (s == null) throw Refuse("xfer.damaged");
                settings = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var kv in s)
                {
                    var value = kv.Value as string;
                    if (value == null) throw Refuse("xfer.damaged");
                    settings[kv.Key] = value;
                }
            }
            return new ExportFile
            {
                Store = store,
                Settings = settings,
                Mod = MiniJson.S(MiniJson.Get(root, "mod"), ""),
                Made = MiniJson.S(MiniJson.Get(root, "made"), "")
            };
        }

        private static FormatException Refuse(string key) { return new FormatException(L.T(key)); }

        // What importing one save of the file into one save here would do. Every place of the file's
        // save lands in exactly one list; nothing is changed yet.
        public static ImportPlan Plan(ExportFile file, string sourceSave, PlaceStore store, string destSave)
        {
            SaveData source = file == null || file.Store == null ? null : file.Store.SaveOf(sourceSave);
            if (source == null) throw Refuse("xfer.noSuchSave");
            SaveData dest = store.SaveOf(destSave);
            var plan = new ImportPlan
            {
                Source = source,
                SourceSave = sourceSave ?? "",
                DestSave = destSave ?? "",
                DestHasData = dest != null && !dest.Empty
            };
            foreach (var kv in source.Planets)
            {
                string world = kv.Key;
                PlanetPlaces theirs = kv.Value, yours = PlanetOf(dest, world, false);
                if (theirs.Empty) continue;
                plan.SourceWorlds.Add(world);
                plan.TheirPlaces += theirs.Saved.Count;
                plan.TheirFound += theirs.Visited.Count;

                // The names taken so far: this save's places, then each addition as it is planned.
                var taken = yours == null ? new List<Place>() : new List<Place>(yours.Saved);
                foreach (Place p in theirs.Saved)
                {
                    Place same = taken.Find(q => string.Equals(q.Name, p.Name, StringComparison.OrdinalIgnoreCase));
                    var entry = new KeyValuePair<string, Place>(world, p);
                    if (same != null && SameSpot(same, p))
                    {
                        plan.Duplicates.Add(entry);
                        // A place already here that the file marks as a favourite becomes one.
                        if (p.Fav && !same.Fav && yours != null && yours.Saved.Contains(same)) plan.NewFavs++;
                    }
                    else if (same != null) plan.Conflicts.Add(new ImportConflict { Yours = same, Theirs = p, World = world, Name = p.Name });
                    else if (taken.Count >= PlaceStore.SavedMax) plan.NoRoom.Add(entry);
                    else
                    {
                        plan.Additions.Add(entry);
                        taken.Add(p);
                        if (p.Fav) plan.NewFavs++;
                    }
                }
                foreach (string id in theirs.Visited)
                    if (yours == null || !yours.Visited.Contains(id)) plan.NewFound++;
                foreach (var n in theirs.Notes)
                    if (yours == null || !yours.Notes.ContainsKey(n.Key)) plan.NewNotes++;
            }
            return plan;
        }

        // Merge adds what the plan counts: its additions, the favourites, found marks and map notes
        // that are new; what is here stays. Replace makes the destination save hold the file's save
        // whole. Other saves are never touched.
        public static void Apply(ImportPlan plan, PlaceStore store, bool replace)
        {
            SaveData dest = store.SaveOf(plan.DestSave);
            if (replace)
            {
                SaveData copy = Copy(plan.Source);
                // The seed says which game a save belongs to: the file's could be another game's,
                // and would set these places aside the next time this save is played.
                copy.Seed = dest != null ? dest.Seed : 0u;
                store.PutSave(plan.DestSave, copy);
                return;
            }
            if (dest == null) store.PutSave(plan.DestSave, dest = new SaveData());
            foreach (var kv in plan.Additions)
            {
                PlanetPlaces yours = PlanetOf(dest, kv.Key, true);
                // The store may have changed since the plan was made: never a second name, never
                // past the limit.
                if (yours.Saved.Count >= PlaceStore.SavedMax
                    || yours.Saved.Exists(q => string.Equals(q.Name, kv.Value.Name, StringComparison.OrdinalIgnoreCase))) continue;
                yours.Saved.Add(Copy(kv.Value));
            }
            foreach (var kv in plan.Duplicates)
            {
                if (!kv.Value.Fav) continue;
                PlanetPlaces yours = PlanetOf(dest, kv.Key, true);
                Place same = yours.Saved.Find(q => string.Equals(q.Name, kv.Value.Name, StringComparison.OrdinalIgnoreCase));
                if (same != null) same.Fav = true;
            }
            foreach (var kv in plan.Source.Planets)
            {
                if (kv.Value.Visited.Count == 0 && kv.Value.Notes.Count == 0) continue;
                PlanetPlaces yours = PlanetOf(dest, kv.Key, true);
                yours.Visited.UnionWith(kv.Value.Visited);
                foreach (var n in kv.Value.Notes)
                    if (!yours.Notes.ContainsKey(n.Key)) yours.Notes[n.Key] = n.Value;
            }
        }

        // The same spot: one name may be saved twice only if it is one place. Coordinates are kept
        // to a tenth, so anything closer than half of that is the same.
        private static bool SameSpot(Place a, Place b)
        {
            return a.AutoHeight == b.AutoHeight && Math.Abs(a.X - b.X) < 0.05f && Math.Abs(a.Z - b.Z) < 0.05f
                && (a.AutoHeight || Math.Abs(a.Y - b.Y) < 0.05f);
        }

        private static PlanetPlaces PlanetOf(SaveData save, string world, bool make)
        {
            if (save == null) return null;
            world = PlaceStore.WorldOf(world);
            PlanetPlaces p;
            if (!save.Planets.TryGetValue(world, out p) && make) save.Planets[world] = p = new PlanetPlaces();
            return p;
        }

        // Deep copies, so the live store never shares a row with the file it came from.
        private static Place Copy(Place p)
        {
            return new Place
            {
                Name = p.Name, X = p.X, Y = p.Y, Z = p.Z, AutoHeight = p.AutoHeight,
                Colour = p.Colour, Fav = p.Fav, Pin = p.Pin, Group = p.Group, Note = p.Note
            };
        }

        private static SaveData Copy(SaveData s)
        {
            var copy = new SaveData { Seed = s.Seed };
            foreach (var kv in s.Planets)
            {
                var p = new PlanetPlaces();
                foreach (Place q in kv.Value.Saved) p.Saved.Add(Copy(q));
                foreach (Place q in kv.Value.Recent) p.Recent.Add(Copy(q));
                p.Visited.UnionWith(kv.Value.Visited);
                foreach (var n in kv.Value.Notes) p.Notes[n.Key] = n.Value;
                copy.Planets[kv.Key] = p;
            }
            if (s.Back != null)
                copy.Back = new BackSpot { World = s.Back.World, Name = s.Back.Name, X = s.Back.X, Y = s.Back.Y, Z = s.Back.Z };
            return copy;
        }
    }
}
