using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace CalviRio.PlanetCrafterTeleport
{
    // A dated copy of the places file, so a surprise is one manual rename from
    // being undone. Only the newest copies are kept.
    internal sealed class Backups
    {
        public const int Keep = 10;
        /// <summary>
        /// Group 1 is the stamp, group 2 the optional same-second counter (at most nine digits, so
        /// it fits an int; a longer run is the slug's) and group 3 the slug.
        /// Take must write names this accepts, because a name it rejects is neither listed nor
        /// pruned.
        /// </summary>
        private static readonly Regex Name = new Regex(@"^places-(\d{8}-\d{6})(?:-(\d{1,9}))?-([a-z0-9-]+)\.json$", RegexOptions.CultureInvariant);

        private readonly string dir;
        private readonly Func<DateTime> now;

        public Backups(string dir, Func<DateTime> now = null)
        {
            this.dir = dir;
            // A supplied clock replaces local time in the stamp.
            this.now = now ?? delegate { return DateTime.Now; };
        }

        public string Folder { get { return dir; } }

        // A reason typed as free text might contain anything, so what reaches a
        // filename is a slug, not that text.
        public static string Slug(string reason)
        {
            string s = Regex.Replace((reason ?? "").ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
            // Text that leaves nothing after stripping becomes "manual". For example, "Before
            // Import!" becomes "before-import". Longer slugs are cut to 40 characters.
            return s.Length == 0 ? "manual" : s.Length <= 40 ? s : s.Substring(0, 40);
        }

        // Writes the copy safely and prunes, never failing the caller over it.
        // A `-2` keeps two backups taken in one second two files.
        public string Take(string json, string reason, out string path)
        {
            path = null;
            try
            {
                Directory.CreateDirectory(dir);
                string stamp = now().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                string slug = Slug(reason);
                // A slug that starts with a digit always carries the counter, 1 for the first copy,
                // so List never reads the slug's digits as the counter.
                path = Path.Combine(dir, "places-" + stamp + (char.IsDigit(slug[0]) ? "-1-" : "-") + slug + ".json");
                // A second copy in the same second becomes places-<stamp>-2-<slug>.json, a third
                // -3, and so on.
                for (int n = 2; File.Exists(path); n++) path = Path.Combine(dir, "places-" + stamp + "-" + n + "-" + slug + ".json");
                // The copy is written under a .tmp name and then renamed, so a half-written file
                // never carries a name that List accepts.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, json ?? "");
                File.Move(tmp, path);

                Prune(path);
                return null;
            }
            catch (Exception e)
            {
                path = null;
                // The EXCEPTION'S TYPE, never its message: a message can carry the
                // folder, a path or a save name, and this is written into a log a
                // player is asked to send.
                return e.GetType().Name;
            }
        }

        // Deleted after the new one, so a failure here cannot lose it;
        // whatever is no longer named places-*.json is never touched.
        private void Prune(string keepThis)
        {
            List<BackupInfo> all = List();
            // List is newest first, so indices from Keep onward are the oldest. The file just
            // written is skipped even if it sorts past Keep.
            for (int i = Keep; i < all.Count; i++)
            {
                if (string.Equals(all[i].Path, keepThis, StringComparison.OrdinalIgnoreCase)) continue;
                try { File.Delete(all[i].Path); } catch (Exception) { }
            }
        }

        // Newest first. Whatever does not match the shape is a file a player put
        // in the folder, and is not offered.
        public List<BackupInfo> List()
        {
            var found = new List<BackupInfo>();
            // A folder that does not exist yet yields an empty list, not an error.
            if (!Directory.Exists(dir)) return found;
            foreach (string path in Directory.GetFiles(dir, "places-*.json"))
            {
                Match m = Name.Match(Path.GetFileName(path));
                DateTime when;
                if (!m.Success || !DateTime.TryParseExact(m.Groups[1].Value, "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out when)) continue;
                long size = 0;
                try { size = new FileInfo(path).Length; } catch (Exception) { }
                // A same-second collision's "-2" orders it just after the first
                // file of that second.
                found.Add(new BackupInfo { Path = path, Reason = m.Groups[3].Value,
                    When = when.AddTicks(m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0), Bytes = size });
            }
            found.Sort(delegate(BackupInfo a, BackupInfo b)
            {
                if (a.When != b.When) return b.When.CompareTo(a.When);
                // Two names can differ only by case or character set; comparing
                // them culture-aware then is not a deterministic order to rely on.
                return string.CompareOrdinal(b.Path, a.Path);
            });
            return found;
        }
    }
}
