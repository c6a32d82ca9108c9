using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace CalviRio.PlanetCrafterTeleport
{
    // One spot from a map link, before it becomes a saved place. An empty World means the planet
    // the player is on.
    internal sealed class MapSpot
    {
        public string World = "";
        public string Name = "";
        public float X;
        public float Z;
        public string Colour = "";
        public string Group = "";
        // The map place the spot was made from, or empty.
        public string Pin = "";
    }

    // <origin><url>#spots=<version>.<z|b><payload>: the map's "Send to game" link. The payload is
    // the UTF-8 JSON {"label":…, "spots":[{"w","n","x","z","c","g","pin"}, …]} in URL-safe base64
    // without padding, raw-deflated first when the prefix is "z". One link may carry found marks
    // too: #spots=…&foundset=…. This class also holds the text helpers both kinds of link use.
    internal static class SpotSet
    {
        public const int Version = 1;
        // Room for a few thousand spots; anything bigger is not something the map makes.
        public const int PayloadMax = 1024 * 1024;
        private static readonly Regex Link = new Regex(@"(?:^|[#&?\s])spots=([^&\s#]+)", RegexOptions.CultureInvariant);
        private static readonly Regex Parts = new Regex(@"^([0-9]{1,6})\.([zb])([A-Za-z0-9_-]*)$", RegexOptions.CultureInvariant);

        // The one cleaner of names and notes: no control characters, line breaks or tabs, runs of
        // white space as one space, trimmed, cut to max characters.
        public static string Clean(string text, int max)
        {
            if (string.IsNullOrEmpty(text) || max <= 0) return "";
            var sb = new StringBuilder(text.Length);
            bool space = false;
            foreach (char c in text)
            {
                // Line breaks and tabs are white space and become one space; other control
                // characters are dropped.
                if (char.IsWhiteSpace(c)) { space = sb.Length > 0; continue; }
                if (char.IsControl(c)) continue;
                if (space) { sb.Append(' '); space = false; }
                sb.Append(c);
            }
            if (sb.Length > max)
            {
                sb.Length = max;
                // A cut must not leave half of a surrogate pair, nor a space, at the end.
                if (char.IsHighSurrogate(sb[sb.Length - 1])) sb.Length--;
                while (sb.Length > 0 && sb[sb.Length - 1] == ' ') sb.Length--;
            }
            return sb.ToString();
        }

        public static string Base64Url(byte[] data)
        {
            return Convert.ToBase64String(data ?? new byte[0]).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        // Throws FormatException for any character outside the URL-safe alphabet or an
        // impossible length.
        public static byte[] Unbase64Url(string text)
        {
            text = text ?? "";
            foreach (char c in text)
                if (!(c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '-' || c == '_'))
                    throw new FormatException("not URL-safe base64");
            if (text.Length % 4 == 1) throw new FormatException("not URL-safe base64");
            string b64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(b64 + new string('=', (4 - b64.Length % 4) % 4));
        }

        // Raw deflate, no zlib or gzip header, as the map writes it.
        public static byte[] Deflate(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, true))
                    deflate.Write(data, 0, data.Length);
                return output.ToArray();
            }
        }

        // Refuses, with FormatException, damaged data and output past limit bytes, so a small
        // paste cannot unpack into something huge.
        public static byte[] Inflate(byte[] data, int limit)
        {
            if (data == null) throw new FormatException("no deflated data");
            try
            {
                using (var input = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    var buffer = new byte[8192];
                    int n;
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (output.Length + n > limit) throw new FormatException("deflated data unpacks past " + limit + " bytes");
                        output.Write(buffer, 0, n);
                    }
                    return output.ToArray();
                }
            }
            catch (InvalidDataException e) { throw new FormatException("damaged deflated data", e); }
        }

        public static bool LooksLikeLink(string text)
        {
            return text != null && Link.IsMatch(text);
        }

        // Reads the spots of a link (or of any text holding spots=<code>). A spot without a name
        // is named "Spot"; a spot with no usable position damages the whole link, since the map
        // never makes one.
        public static bool TryRead(string text, out List<MapSpot> spots, out string label, out string why)
        {
            spots = new List<MapSpot>();
            label = "";
            why = null;
            Match m = text == null ? null : Link.Match(text.Trim());
            if (m == null || !m.Success) { why = L.T("link.notSpots"); return false; }
            string code = m.Groups[1].Value;
            // If unescaping fails, the raw code is kept.
            try { code = Uri.UnescapeDataString(code); } catch (Exception) { }
            Match p = Parts.Match(code);
            if (!p.Success) { why = L.T("link.damaged"); return false; }
            int version = int.Parse(p.Groups[1].Value);
            if (version > Version) { why = L.T("link.newer"); return false; }
            if (version < 1) { why = L.T("link.damaged"); return false; }

            Dictionary<string, object> root;
            try
            {
                byte[] packed = Unbase64Url(p.Groups[3].Value);
                if (p.Groups[2].Value == "z") packed = Inflate(packed, PayloadMax);
                else if (packed.Length > PayloadMax) throw new FormatException("payload too big");
                // Strict UTF-8: a damaged byte refuses the link instead of becoming a '?'.
                root = MiniJson.O(MiniJson.Parse(new UTF8Encoding(false, true).GetString(packed)));
            }
            catch (Exception) { why = L.T("link.damaged"); return false; }
            var rows = MiniJson.A(MiniJson.Get(root, "spots"));
            if (root == null || rows == null) { why = L.T("link.damaged"); return false; }

            foreach (object item in rows)
            {
                var row = MiniJson.O(item);
                double x = MiniJson.N(MiniJson.Get(row, "x"), double.NaN);
                double z = MiniJson.N(MiniJson.Get(row, "z"), double.NaN);
                if (row == null || !PlaceStore.Usable(x) || !PlaceStore.Usable(z)) { spots.Clear(); why = L.T("link.damaged"); return false; }
                string name = Clean(MiniJson.S(MiniJson.Get(row, "n"), ""), PlaceStore.NameMax);
                spots.Add(new MapSpot
                {
                    World = PlaceStore.WorldOf(Clean(MiniJson.S(MiniJson.Get(row, "w"), ""), PlaceStore.NameMax)),
                    Name = name.Length > 0 ? name : L.T("link.spot"),
                    X = (float)x,
                    Z = (float)z,
                    Colour = Clean(MiniJson.S(MiniJson.Get(row, "c"), ""), 20),
                    Group = Clean(MiniJson.S(MiniJson.Get(row, "g"), ""), PlaceStore.NameMax),
                    Pin = Clean(MiniJson.S(MiniJson.Get(row, "pin"), ""), 100)
                });
            }
            if (spots.Count == 0) { why = L.T("link.noSpots"); return false; }
            label = Clean(MiniJson.S(MiniJson.Get(root, "label"), ""), PlaceStore.NameMax);
            return true;
        }
    }
}
