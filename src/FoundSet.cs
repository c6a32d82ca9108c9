/*
 * Holds a shared list of place ids, each with its planet, and turns a set of ticked places into a
 * short code or link and back again. Read unpacks a deflated JSON description. It requires version
 * 1, one planet index per id within Worlds, and a stored hash equal to HashOf of the ids. CodeOf
 * packs one bit per id and keeps the shorter of the raw and deflated base64url forms. TryRead
 * accepts only codes that carry this list's key and hash, and turns their bits back into indexes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace CalviRio.PlanetCrafterTeleport
{
    // <origin><url>#foundset=<key>.<hash>.<z|b><payload>: one bit per id, in
    // the list's order, packed exactly; the payload is deflated only when that
    // is shorter. The hash is the 32-bit FNV-1a of the ids joined with "\n",
    // written in base 36.
    internal sealed class FoundSet
    {
        public const string Origin = "https://calvirio.example";
        private static readonly Regex Link = new Regex(@"(?:^|[#&?\s])foundset=([^&\s#]+)", RegexOptions.CultureInvariant);
        /// <summary>
        /// The key is greedy and neither the hash nor the payload can hold a dot, so the split
        /// falls at the last two dots and a key may itself contain dots.
        /// </summary>
        private static readonly Regex Parts = new Regex(@"^(.+)\.([0-9a-z]{1,8})\.([zb])([A-Za-z0-9_-]*)$", RegexOptions.CultureInvariant);

        public string Key = "", Url = "", Map = "", Hash = "";
        public readonly List<string> Worlds = new List<string>();
        public readonly List<string> Ids = new List<string>();
        public readonly List<int> WorldIndex = new List<int>();

        public static bool LooksLikeLink(string text)
        { return text != null && text.IndexOf("foundset=", StringComparison.Ordinal) >= 0; }

        public static FoundSet Read(byte[] deflated)
        {
            Dictionary<string, object> o = MiniJson.O(MiniJson.Parse(
                Encoding.UTF8.GetString(SpotSet.Inflate(deflated, 4 * 1024 * 1024))));
            if (o == null || MiniJson.N(MiniJson.Get(o, "v"), double.NaN) != 1) throw new FormatException("not a v1 found set");
            var s = new FoundSet
            {
                Key = MiniJson.S(MiniJson.Get(o, "key"), ""),
                Url = MiniJson.S(MiniJson.Get(o, "url"), ""),
                Map = MiniJson.S(MiniJson.Get(o, "map"), ""),
                Hash = MiniJson.S(MiniJson.Get(o, "hash"), ""),
            };
            foreach (object v in MiniJson.A(MiniJson.Get(o, "worlds")) ?? new List<object>()) s.Worlds.Add(MiniJson.S(v, ""));
            foreach (object v in MiniJson.A(MiniJson.Get(o, "ids")) ?? new List<object>()) s.Ids.Add(MiniJson.S(v, ""));
            // Each entry of WorldIndex is the index of its id's planet in Worlds, and it must lie
            // within Worlds.
            foreach (object v in MiniJson.A(MiniJson.Get(o, "w")) ?? new List<object>()) s.WorldIndex.Add((int)MiniJson.N(v, double.NaN));
            // An empty list, a count mismatch or a planet index outside Worlds is refused as one
            // damaged set.
            if (s.Ids.Count == 0 || s.WorldIndex.Count != s.Ids.Count
                || s.WorldIndex.Exists(delegate(int i) { return i < 0 || i >= s.Worlds.Count; })) throw new FormatException("a found set without its planets");
            // A list whose ids do not give its hash is refused.
            if (HashOf(s.Ids) != s.Hash) throw new FormatException("the packed hash is not the hash of the packed ids");
            return s;
        }

        public static string HashOf(List<string> ids)
        {
            uint h = 2166136261;                      // FNV-1a offset basis
            string joined = string.Join("\n", ids.ToArray());
            // Each UTF-16 character is xored in whole, and under unchecked the product wraps
            // modulo 2^32.
            for (int i = 0; i < joined.Length; i++) unchecked { h = (h ^ joined[i]) * 16777619u; }
            return Base36(h);
        }

        private static string Base36(uint v)
        {
            if (v == 0) return "0";
            const string digits = "0123456789abcdefghijklmnopqrstuvwxyz";
            var sb = new StringBuilder();
            // Digits are prepended, so the most significant comes first: 71 = 1 * 36 + 35 gives
            // 1z.
            for (; v > 0; v /= 36) sb.Insert(0, digits[(int)(v % 36)]);
            return sb.ToString();
        }

        // Accepts a link or any text holding foundset=<code>. Only this list's
        // key and hash are accepted; another list's would tick the wrong places.
        public bool TryRead(string text, out List<int> ticked, out string reason)
        {
            ticked = new List<int>();
            reason = null;
            Match m = text == null ? null : Link.Match(text.Trim());
            if (m == null || !m.Success) { reason = L.T("found.notLink"); return false; }
            string code = m.Groups[1].Value;
            // If unescaping throws, the code is parsed as written.
            try { code = Uri.UnescapeDataString(code); } catch (Exception) { }
            Match p = Parts.Match(code);
            if (!p.Success) { reason = L.T("found.damaged"); return false; }
            if (p.Groups[1].Value != Key) { reason = L.T("found.otherList"); return false; }
            if (p.Groups[2].Value != Hash) { reason = L.T("found.otherHash"); return false; }
            byte[] packed;
            try
            {
                packed = SpotSet.Unbase64Url(p.Groups[4].Value);
                if (p.Groups[3].Value == "z") packed = SpotSet.Inflate(packed, 256 * 1024);
            }
            catch (Exception) { reason = L.T("found.damaged"); return false; }
            // A payload longer than the bits need is damaged. A shorter one is fine, since CodeOf
            // drops trailing zero bytes and missing bytes read as unticked.
            if (packed.Length > (Ids.Count + 7) / 8) { reason = L.T("found.damaged"); return false; }
            // Bit i lives in byte i / 8 at position i % 8, lowest bit first: ticking ids 0 and 9
            // gives the bytes 0x01 and 0x02.
            for (int i = 0; i < Ids.Count; i++) if (i >> 3 < packed.Length && (packed[i >> 3] & (1 << (i & 7))) != 0) ticked.Add(i);
            return true;
        }

        public string CodeOf(Func<int, bool> on)
        {
            var raw = new byte[(Ids.Count + 7) / 8];
            int rawBytes = 0;
            for (int i = 0; i < Ids.Count; i++)
            {
                if (!on(i)) continue;
                raw[i >> 3] |= (byte)(1 << (i & 7));
                // rawBytes ends just past the last byte holding a set bit, so trailing unticked
                // ids add nothing to the code.
                rawBytes = (i >> 3) + 1;
            }
            var shown = new byte[rawBytes];
            Array.Copy(raw, shown, rawBytes);
            string b64 = "b" + SpotSet.Base64Url(shown), z64 = null;
            // With nothing ticked, the payload is a bare b and no deflated form is tried.
            if (rawBytes > 0) z64 = "z" + SpotSet.Base64Url(SpotSet.Deflate(shown));
            // The deflated form wins only when it is strictly shorter, so a tie keeps the raw
            // form.
            string payload = z64 != null && z64.Length < b64.Length ? z64 : b64;
            return Key + "." + Hash + "." + payload;
        }

        /// <summary>
        /// The code follows a #, so it sits in the link's fragment.
        /// </summary>
        public string LinkOf(Func<int, bool> on) { return Origin + Url + "#foundset=" + CodeOf(on); }
    }
}
