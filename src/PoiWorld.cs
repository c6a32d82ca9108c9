using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace CalviRio.PlanetCrafterTeleport
{
    // The kinds of row the places tree makes; Note is a line of text (no match, tick a layer, the
    // nearest N of M).
    internal enum RowKind { Nearest, Found, Group, Layer, Place, More, Note }

    // One layer of the map: its places share a name, a group and whether they can be marked found.
    internal sealed class PoiCat
    {
        public string Key = "", Name = "", Group = "";
        public int Count;
        public bool Findable;
        // Ticked when the tree is first made.
        public bool Ticked;
    }

    // One place of the map. X, Y, Z is where the map shows it; LX, LY, LZ is the checked landing
    // beside it, when there is one.
    internal sealed class Poi
    {
        public string Id = "", Name = "";
        public int Cat;
        public float X, Y, Z;
        public bool HasLanding;
        public float LX, LY, LZ;

        // A checked landing keeps its exact height; nothing is left to find.
        public TeleportRequest Landing
        {
            get { return new TeleportRequest(LX, LY, LZ, false); }
        }

        public float Distance2D(float x, float z)
        {
            float dx = X - x, dz = Z - z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }

    // One world's places from the mod's map data (the embedded pois-<world>.json.z):
    // {"v":1, "map", "build", "cats":[{"key","name","group","findable","on"}],
    //  "pins":[{"id","cat","n","p":[x,y,z],"l":[x,y,z]}]}, "l" only where a landing was checked.
    internal sealed class PoiWorld
    {
        public const int MapMin = 9;    // the log line shows the first nine characters of the map id

        public string Map = "", Build = "";
        public readonly List<Poi> Pins = new List<Poi>();
        public readonly List<PoiCat> Cats = new List<PoiCat>();
        public readonly Dictionary<string, Poi> ById = new Dictionary<string, Poi>(StringComparer.Ordinal);

        // Throws FormatException for anything but a whole version-1 list: a half-read list would
        // show places that are not there.
        public static PoiWorld Read(byte[] deflated)
        {
            string text;
            try { text = new UTF8Encoding(false, true).GetString(SpotSet.Inflate(deflated, 4 * 1024 * 1024)); }
            catch (DecoderFallbackException e) { throw new FormatException("a places list that is not UTF-8", e); }
            Dictionary<string, object> o = MiniJson.O(MiniJson.Parse(text));
            if (o == null || MiniJson.N(MiniJson.Get(o, "v"), double.NaN) != 1) throw new FormatException("not a v1 places list");
            var pw = new PoiWorld
            {
                Map = MiniJson.S(MiniJson.Get(o, "map"), ""),
                Build = MiniJson.S(MiniJson.Get(o, "build"), "")
            };
            if (pw.Map.Length < MapMin) throw new FormatException("a places list without its map id");

            var catIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            List<object> cats = MiniJson.A(MiniJson.Get(o, "cats"));
            if (cats == null || cats.Count == 0) throw new FormatException("a places list without layers");
            foreach (object item in cats)
            {
                var c = MiniJson.O(item);
                string key = MiniJson.S(MiniJson.Get(c, "key"), "");
                if (key.Length == 0 || catIndex.ContainsKey(key)) throw new FormatException("a layer without its own key");
                catIndex[key] = pw.Cats.Count;
                pw.Cats.Add(new PoiCat
                {
                    Key = key,
                    Name = SpotSet.Clean(MiniJson.S(MiniJson.Get(c, "name"), key), PlaceStore.NameMax),
                    Group = SpotSet.Clean(MiniJson.S(MiniJson.Get(c, "group"), ""), PlaceStore.NameMax),
                    Findable = MiniJson.Get(c, "findable") is bool f && f,
                    Ticked = MiniJson.Get(c, "on") is bool on && on
                });
            }

            List<object> pins = MiniJson.A(MiniJson.Get(o, "pins"));
            if (pins == null) throw new FormatException("a places list without places");
            var counts = new int[pw.Cats.Count];
            foreach (object item in pins)
            {
                var p = MiniJson.O(item);
                string id = MiniJson.S(MiniJson.Get(p, "id"), "");
                int cat;
                float[] at = Point(MiniJson.Get(p, "p"));
                if (id.Length == 0 || pw.ById.ContainsKey(id) || at == null
                    || !catIndex.TryGetValue(MiniJson.S(MiniJson.Get(p, "cat"), ""), out cat))
                    throw new FormatException("a place without its id, layer or position");
                var poi = new Poi { Id = id, Cat = cat, X = at[0], Y = at[1], Z = at[2] };
                counts[cat]++;
                // A place the map leaves unnamed is called after its layer, numbered within it.
                string name = SpotSet.Clean(MiniJson.S(MiniJson.Get(p, "n"), ""), PlaceStore.NameMax);
                poi.Name = name.Length > 0 ? name : pw.Cats[cat].Name + " " + counts[cat];
                object rawLanding = MiniJson.Get(p, "l");
                if (rawLanding != null)
                {
                    float[] l = Point(rawLanding);
                    if (l == null) throw new FormatException("a landing that is not a point");
                    poi.HasLanding = true; poi.LX = l[0]; poi.LY = l[1]; poi.LZ = l[2];
                }
                pw.Pins.Add(poi);
                pw.ById[id] = poi;
            }
            for (int i = 0; i < counts.Length; i++) pw.Cats[i].Count = counts[i];
            return pw;
        }

        // [x, y, z], each a finite number inside the world's bounds, or null.
        private static float[] Point(object raw)
        {
            List<object> a = MiniJson.A(raw);
            if (a == null || a.Count != 3) return null;
            var v = new float[3];
            for (int i = 0; i < 3; i++)
            {
                double d = MiniJson.N(a[i], double.NaN);
                if (!PlaceStore.Usable(d)) return null;
                v[i] = (float)d;
            }
            return v;
        }

        // The name a place is shown and saved under.
        public string NameOf(Poi poi)
        {
            return poi == null ? "" : poi.Name;
        }

        // The nearest place within `within` metres across, or null; the first listed wins a tie.
        public Poi Closest(float x, float z, float within)
        {
            Poi best = null;
            float bestD = within;
            foreach (Poi p in Pins)
            {
                float d = p.Distance2D(x, z);
                if (d < bestD || best == null && d <= bestD) { best = p; bestD = d; }
            }
            return best;
        }

        public HashSet<int> StartLayers()
        {
            var on = new HashSet<int>();
            for (int i = 0; i < Cats.Count; i++) if (Cats[i].Ticked) on.Add(i);
            return on;
        }

        // Places of the given layers (null: every layer) whose name holds the search text, ignoring
        // case; leaveOut drops ids, only (when given) keeps just its ids. Nearest first, or by name
        // when byName is set; at most cap of them, with total the count of every match.
        public List<Poi> Query(HashSet<int> layers, string find, float x, float z, int cap,
                               HashSet<string> leaveOut, out int total, bool byName = false, HashSet<string> only = null)
        {
            string q = (find ?? "").Trim();
            var hits = new List<Poi>();
            foreach (Poi p in Pins)
            {
                if (layers != null && !layers.Contains(p.Cat)) continue;
                if (leaveOut != null && leaveOut.Contains(p.Id)) continue;
                if (only != null && !only.Contains(p.Id)) continue;
                if (q.Length > 0 && p.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                hits.Add(p);
            }
            total = hits.Count;
            // Every tie is broken down to the id, so the same spot always gives the same rows.
            Comparison<Poi> near = (a, b) => a.Distance2D(x, z).CompareTo(b.Distance2D(x, z));
            Comparison<Poi> named = (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            hits.Sort((a, b) =>
            {
                int c = byName ? named(a, b) : near(a, b);
                if (c == 0) c = byName ? near(a, b) : named(a, b);
                return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id);
            });
            if (hits.Count > Math.Max(cap, 0)) hits.RemoveRange(Math.Max(cap, 0), hits.Count - Math.Max(cap, 0));
            return hits;
        }

        // One layer's places, as Query gives them; left is the count of every match.
        public List<Poi> InLayer(int cat, float x, float z, int cap, HashSet<string> leaveOut, out int left,
                                 bool byName = false, HashSet<string> only = null)
        {
            return Query(new HashSet<int> { cat }, "", x, z, cap, leaveOut, out left, byName, only);
        }

        // How many places of one layer are in the found set.
        public int VisitedIn(int cat, HashSet<string> found)
        {
            int n = 0;
            if (found == null) return n;
            foreach (Poi p in Pins) if (p.Cat == cat && found.Contains(p.Id)) n++;
            return n;
        }
    }

    // A row's meta line: "Caves · 120 m" with a tail such as "14 m below you".
    internal static class RowMeta
    {
        public const string Dot = " · ";

        // Words that put a place under the surface, where the height says more than the distance.
        private static readonly Regex Below = new Regex(@"\b(cave|cavern|tunnel|underground|grotto|mine shaft)",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        // The non-empty parts, joined by a middle dot.
        public static string Join(string a, string b)
        {
            if (string.IsNullOrEmpty(a)) return b ?? "";
            if (string.IsNullOrEmpty(b)) return a;
            return a + Dot + b;
        }

        // The meta with its tail when both fit in avail, else the meta alone: the distance matters
        // more than the height.
        public static string Fit(string meta, string tail, Func<string, float> measure, float avail)
        {
            string both = Join(meta, tail);
            if (string.IsNullOrEmpty(tail) || measure == null) return meta ?? "";
            return measure(both) <= avail ? both : meta ?? "";
        }

        // Whether "N m above/below you" is worth showing, for a place d metres away across and u
        // metres up. A few metres is the lie of the land; underground any real difference counts,
        // since the way in is not where the map shows the place. Otherwise the height shows when
        // it is large, or large for how near the place is.
        public static bool ShowsHeight(float d, float u, bool underground)
        {
            float h = Math.Abs(u);
            if (float.IsNaN(h) || h < 3f) return false;
            return underground || h >= 10f || h >= d * 0.5f;
        }

        // A place's own name or its layer's name says it lies under the surface.
        public static bool Underground(string name, string catName)
        {
            return Below.IsMatch(name ?? "") || Below.IsMatch(catName ?? "");
        }
    }
}
