using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CalviRio.PlanetCrafterTeleport
{
    // The mod's own small JSON reader and writer. Objects come back as Dictionary<string, object>
    // with ordinal keys, arrays as List<object>, numbers as double; the places file, the exports,
    // the map data and the links all go through here.
    internal static class MiniJson
    {
        // Deeper nesting is refused rather than risking the stack on a hostile paste.
        private const int DepthMax = 128;

        public static object Parse(string text)
        {
            if (text == null) throw new FormatException("no JSON text");
            var r = new Reader(text);
            r.Space();
            object value = r.Value(0);
            r.Space();
            // One value and nothing after it: "1 2" or "{} x" is not one JSON value.
            if (r.At < text.Length) throw r.Bad("text after the value");
            return value;
        }

        public static string Write(object value)
        {
            var sb = new StringBuilder();
            Write(sb, value, 0);
            return sb.ToString();
        }

        public static Dictionary<string, object> O(object value) { return value as Dictionary<string, object>; }
        public static List<object> A(object value) { return value as List<object>; }
        public static string S(object value, string fallback) { return value as string ?? fallback; }

        public static double N(object value, double fallback)
        {
            // Parse gives only doubles; the other kinds are values built in memory before writing.
            if (value is double d) return d;
            if (value is float f) return f;
            if (value is int i) return i;
            if (value is long l) return l;
            return fallback;
        }

        public static object Get(Dictionary<string, object> obj, string key)
        {
            object value;
            return obj != null && key != null && obj.TryGetValue(key, out value) ? value : null;
        }

        private static void Write(StringBuilder sb, object value, int depth)
        {
            if (depth > DepthMax) throw new ArgumentException("nested too deep to write");
            if (value == null) { sb.Append("null"); return; }
            if (value is string s) { Quote(sb, s); return; }
            if (value is bool b) { sb.Append(b ? "true" : "false"); return; }
            // The shortest text that reads back as the same number: 12.3f is written 12.3, not
            // 12.300000190734863. JSON has no NaN or infinity, so those are written as null.
            if (value is float f) { sb.Append(float.IsFinite(f) ? f.ToString("R", CultureInfo.InvariantCulture) : "null"); return; }
            if (value is double d) { sb.Append(double.IsFinite(d) ? d.ToString("R", CultureInfo.InvariantCulture) : "null"); return; }
            if (value is int || value is long || value is uint || value is short || value is byte)
            { sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); return; }
            if (value is IDictionary map)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry e in map)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Quote(sb, Convert.ToString(e.Key, CultureInfo.InvariantCulture));
                    sb.Append(':');
                    Write(sb, e.Value, depth + 1);
                }
                sb.Append('}');
                return;
            }
            if (value is IEnumerable list)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, item, depth + 1);
                }
                sb.Append(']');
                return;
            }
            throw new ArgumentException("no JSON form for " + value.GetType().Name);
        }

        private static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        // Other control characters may not appear raw inside a JSON string.
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        private sealed class Reader
        {
            private readonly string t;
            public int At;

            public Reader(string text) { t = text; }

            public FormatException Bad(string what) { return new FormatException("JSON: " + what + " at " + At); }

            public void Space()
            {
                while (At < t.Length && (t[At] == ' ' || t[At] == '\t' || t[At] == '\n' || t[At] == '\r')) At++;
            }

            public object Value(int depth)
            {
                if (depth > DepthMax) throw Bad("nested too deep");
                if (At >= t.Length) throw Bad("the text ends before a value");
                char c = t[At];
                if (c == '{') return Obj(depth);
                if (c == '[') return Arr(depth);
                if (c == '"') return Str();
                if (c == '-' || (c >= '0' && c <= '9')) return Num();
                if (Word("true")) return true;
                if (Word("false")) return false;
                if (Word("null")) return null;
                throw Bad("no value");
            }

            private bool Word(string w)
            {
                if (string.CompareOrdinal(t, At, w, 0, w.Length) != 0) return false;
                At += w.Length;
                return true;
            }

            private Dictionary<string, object> Obj(int depth)
            {
                var o = new Dictionary<string, object>(StringComparer.Ordinal);
                At++;
                Space();
                if (At < t.Length && t[At] == '}') { At++; return o; }
                while (true)
                {
                    Space();
                    if (At >= t.Length || t[At] != '"') throw Bad("a key must be a string");
                    string key = Str();
                    Space();
                    if (At >= t.Length || t[At] != ':') throw Bad("':' expected");
                    At++;
                    Space();
                    // A repeated key keeps its last value.
                    o[key] = Value(depth + 1);
                    Space();
                    if (At < t.Length && t[At] == ',') { At++; continue; }
                    if (At < t.Length && t[At] == '}') { At++; return o; }
                    throw Bad("',' or '}' expected");
                }
            }

            private List<object> Arr(int depth)
            {
                var a = new List<object>();
                At++;
                Space();
                if (At < t.Length && t[At] == ']') { At++; return a; }
                while (true)
                {
                    Space();
                    a.Add(Value(depth + 1));
                    Space();
                    if (At < t.Length && t[At] == ',') { At++; continue; }
                    if (At < t.Length && t[At] == ']') { At++; return a; }
                    throw Bad("',' or ']' expected");
                }
            }

            private string Str()
            {
                var sb = new StringBuilder();
                At++;
                while (true)
                {
                    if (At >= t.Length) throw Bad("the text ends inside a string");
                    char c = t[At++];
                    if (c == '"') return sb.ToString();
                    if (c < ' ') throw Bad("a raw control character in a string");
                    if (c != '\\') { sb.Append(c); continue; }
                    if (At >= t.Length) throw Bad("the text ends inside an escape");
                    char e = t[At++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            int code;
                            if (At + 4 > t.Length || !int.TryParse(t.Substring(At, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                                throw Bad("a broken \\u escape");
                            sb.Append((char)code);
                            At += 4;
                            break;
                        default: throw Bad("an unknown escape");
                    }
                }
            }

            // JSON's own number grammar, stricter than double.Parse: no "+1", ".5", "01" or "1.".
            private double Num()
            {
                int start = At;
                if (t[At] == '-') At++;
                if (At < t.Length && t[At] == '0') At++;
                else if (!Digits()) throw Bad("a broken number");
                if (At < t.Length && t[At] == '.') { At++; if (!Digits()) throw Bad("a broken number"); }
                if (At < t.Length && (t[At] == 'e' || t[At] == 'E'))
                {
                    At++;
                    if (At < t.Length && (t[At] == '+' || t[At] == '-')) At++;
                    if (!Digits()) throw Bad("a broken number");
                }
                return double.Parse(t.Substring(start, At - start), NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            private bool Digits()
            {
                int from = At;
                while (At < t.Length && t[At] >= '0' && t[At] <= '9') At++;
                return At > from;
            }
        }
    }
}
