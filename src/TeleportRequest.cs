using System;
using System.Globalization;

namespace CalviRio.PlanetCrafterTeleport
{
    /// <summary>A /tp line parsed into a spot: three coordinates, or "x ~ z" when
    /// the height is left to be found.</summary>
    internal readonly struct TeleportRequest
    {
        public readonly float X;
        public readonly float Y;
        public readonly float Z;

        /// <summary>True for "/tp x ~ z": the height was not given.</summary>
        public readonly bool AutomaticHeight;

        /// <summary>An optional label for the destination; null for a parsed /tp line.</summary>
        public readonly string Away;

        public TeleportRequest(float x, float y, float z, bool automaticHeight, string away = null)
        {
            X = x; Y = y; Z = z; AutomaticHeight = automaticHeight; Away = away;
        }

        /// <summary>Accepts "/tp x y z": the command word, then three values that are
        /// each a plain number, or "~" for the height only, separated by whitespace.</summary>
        public static bool TryParse(string text, out TeleportRequest request)
            => Parse(text, out request, out _);

        /// <summary>The same decision as TryParse, returning the reason a line was
        /// refused, or null when it was accepted.</summary>
        public static string Explain(string text)
        {
            Parse(text, out _, out string reason);
            return reason;
        }

        /// <summary>Parses a /tp line. Each refusal gets its own sentence in reason.</summary>
        public static bool Parse(string text, out TeleportRequest request, out string reason)
        {
            request = default;
            reason = null;
            if (text == null || text.Trim().Length == 0) { reason = L.T("tp.pasteFirst"); return false; }
            // Length is measured before trimming, so surrounding whitespace counts toward the 256.
            if (text.Length > 256) { reason = L.T("tp.tooLong"); return false; }
            text = text.Trim();
            // Checked after trimming, so a trailing newline from a copied line is accepted.
            if (text.IndexOf('\n') >= 0 || text.IndexOf('\r') >= 0) { reason = L.T("tp.oneLine"); return false; }
            var parts = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Never empty here, since a blank line was refused above. The match is exact, so "/TP"
            // is refused.
            if (parts[0] != "/tp") { reason = L.T("tp.startsWith"); return false; }
            if (parts.Length != 4) { reason = L.T("tp.threeValues"); return false; }
            // "~" is only legal as the height.
            if (parts[1] == "~" || parts[3] == "~") { reason = L.T("tp.tildeHeight"); return false; }
            // The tilde check runs first, so "/tp ~ 31 795" gets the tilde sentence, not the
            // plain-number one.
            if (!Coordinate(parts[1], out float x, ref reason)) return false;
            if (!Coordinate(parts[3], out float z, ref reason)) return false;
            // Only a lone "~" means automatic; "~5" goes to Coordinate and is refused as not a
            // plain number.
            bool automatic = parts[2] == "~";
            // Stays 0 for an automatic height; readers must check AutomaticHeight before using Y.
            float y = 0f;
            if (!automatic && !Coordinate(parts[2], out y, ref reason)) return false;
            request = new(x, y, z, automatic);
            return true;
        }

        /// <summary>
        /// The bound is inclusive: -1000000 passes, 1000000.5 does not.
        /// </summary>
        private static bool Coordinate(string value, out float number, ref string reason)
        {
            // No exponent, thousands separator or inner whitespace is allowed, so "1e3" and
            // "1,000" are refused; a leading + or - is accepted.
            if (!float.TryParse(value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out number) || float.IsNaN(number) || float.IsInfinity(number))
            {
                reason ??= L.T("tp.plainNumbers");
                return false;
            }
            // Refuse points far outside any world.
            if (Math.Abs(number) > 1e6f) { reason ??= L.T("tp.outside"); return false; }
            return true;
        }
    }
}
