using System;
using System.Collections.Generic;

namespace CalviRio.PlanetCrafterTeleport
{
    // One setting as the settings screen, a reset and an export see it: its id, section, default
    // and the config entry behind it, all in the config file's string form.
    internal sealed class Pref
    {
        private readonly Func<string> get;
        private readonly Action<string> set;
        public readonly string Id, Section, Default;

        public Pref(string section, string key, string def, Func<string> get, Action<string> set)
        {
            Section = section; Id = section + "." + key; Default = def ?? ""; this.get = get; this.set = set;
        }

        public string Get() { return get() ?? ""; }
        public void Set(string value) { set(value); }
    }

    // Every setting in the order Plugin.Awake binds them.
    internal sealed class Prefs
    {
        // The sections a player changes on purpose; State is the mod's own bookkeeping.
        private static readonly string[] Chosen = { "Controls", "Appearance", "Behaviour" };

        // The settings whose default changed in 0.3.2 (config version 2), with that default.
        private static readonly string[][] NewDefaults =
        {
            new[] { "Appearance.Rows", "Compact" },
            new[] { "Behaviour.RowClick", "Teleport" }
        };

        private readonly List<Pref> all = new List<Pref>();
        public IReadOnlyList<Pref> All { get { return all; } }

        public void Add(string section, string key, string def, Func<string> get, Action<string> set)
        {
            all.Add(new Pref(section, key, def, get, set));
        }

        public Pref Find(string id) { return all.Find(p => p.Id == id); }

        // Each setting of the section (null: every section) back to its default; how many changed.
        public int Reset(string section)
        {
            int changed = 0;
            foreach (Pref p in all)
                if ((section == null || p.Section == section) && Change(p, p.Default)) changed++;
            return changed;
        }

        public Dictionary<string, string> Snapshot()
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (Pref p in all)
                if (Array.IndexOf(Chosen, p.Section) >= 0) values[p.Id] = p.Get();
            return values;
        }

        // Only the ids a snapshot holds are taken, so a file cannot reach the mod's own state.
        public int Apply(Dictionary<string, string> values)
        {
            int changed = 0;
            foreach (Pref p in all)
                if (Array.IndexOf(Chosen, p.Section) >= 0 && values.TryGetValue(p.Id, out string v) && Change(p, v)) changed++;
            return changed;
        }

        // Counts only a value that really moved: a range or list may refuse it.
        private static bool Change(Pref p, string value)
        {
            string was = p.Get();
            if (was == value) return false;
            p.Set(value);
            return p.Get() != was;
        }

        // A config from before version 2 is moved onto this version's defaults. One line per
        // setting that changed; a config already at those values gives none.
        public static List<string> Migrate(int version, Func<string, string> get, Action<string, string> set)
        {
            var lines = new List<string>();
            if (version >= 2) return lines;
            foreach (string[] d in NewDefaults)
            {
                string was = get(d[0]);
                if (was == null || was == d[1]) continue;
                set(d[0], d[1]);
                lines.Add(d[0] + " is now " + d[1] + ", this version's default (was " + was + ").");
            }
            return lines;
        }
    }
}
