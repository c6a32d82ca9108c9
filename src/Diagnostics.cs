using System;
using System.Collections.Generic;
using System.Text;

namespace CalviRio.PlanetCrafterTeleport
{
    // The last few refusals and failures by message id, and a plain report a
    // player can send. No clipboard text, place names or positions go in.
    internal sealed class Diagnostics
    {
        public const int Keep = 8;
        private readonly List<string> recent = new List<string>();

        public void Note(string messageId, float atSeconds)
        {
            // Ids without a text entry are dropped, so only message ids, never free text, reach
            // the report.
            if (string.IsNullOrEmpty(messageId) || !L.Has(messageId)) return;
            // Seconds are rounded to even at halves. For example, 12.6 gives "@13s" and 12.5 gives
            // "@12s".
            recent.Add(messageId + " @" + Math.Round(atSeconds) + "s");
            // Beyond Keep, the oldest entry is dropped.
            if (recent.Count > Keep) recent.RemoveAt(0);
        }

        public IReadOnlyList<string> Recent { get { return recent; } }

        public string Text(IList<KeyValuePair<string, string>> facts)
        {
            var sb = new StringBuilder();
            sb.Append("CalviRio Teleport diagnostics\n");
            foreach (KeyValuePair<string, string> fact in facts)
                sb.Append(fact.Key).Append(": ").Append(Clean(fact.Value)).Append('\n');
            sb.Append("Recent refusals/failures: ").Append(recent.Count == 0 ? "none" : string.Join(", ", recent.ToArray())).Append('\n');
            sb.Append("(No clipboard text, place names or positions are included.)\n");
            return sb.ToString();
        }

        // One line per fact, and never a long one.
        private static string Clean(string value)
        {
            value = (value ?? "").Replace('\n', ' ').Replace('\r', ' ');
            return value.Length <= 200 ? value : value.Substring(0, 200);
        }
    }
}
