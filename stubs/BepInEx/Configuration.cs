// Stand-in for BepInEx's settings (BepInEx.Configuration: ConfigFile, ConfigEntry<T>,
// ConfigDescription, the acceptable-value rules and TomlTypeConverter): a plain .cfg file of
// [Section] blocks and "Key = value" lines, read when bound and written whole on every change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    internal interface IConfigEntry
    {
        void Write(StringBuilder file);
    }

    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), IConfigEntry> entries = new Dictionary<(string, string), IConfigEntry>();
        // Values read from the file for keys not bound yet; they are kept and written back.
        private readonly Dictionary<(string, string), string> unbound = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (File.Exists(path)) Read();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out IConfigEntry old))
                return old as ConfigEntry<T> ?? throw new ArgumentException(section + "." + key + " is already bound with another type.");
            AcceptableValueBase rule = configDescription?.AcceptableValues;
            if (rule != null && rule.ValueType != typeof(T)) throw new ArgumentException("The acceptable values of " + key + " are not of type " + typeof(T).Name + ".");
            var entry = new ConfigEntry<T>(this, key, defaultValue, configDescription ?? new ConfigDescription(null));
            // A value already in the file wins over the default; one that does not parse is dropped.
            if (unbound.TryGetValue((section, key), out string text))
            {
                unbound.Remove((section, key));
                entry.Load(text);
            }
            entries[(section, key)] = entry;
            Save();
            return entry;
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) unbound[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        // Sections and keys in ordinal order, so the file reads the same whatever the binding order.
        internal void Save()
        {
            var sections = new SortedDictionary<string, SortedDictionary<string, Action<StringBuilder>>>(StringComparer.Ordinal);
            SortedDictionary<string, Action<StringBuilder>> In(string section)
            {
                if (!sections.TryGetValue(section, out var keys)) sections[section] = keys = new SortedDictionary<string, Action<StringBuilder>>(StringComparer.Ordinal);
                return keys;
            }
            foreach (var e in entries) In(e.Key.Item1)[e.Key.Item2] = e.Value.Write;
            foreach (var u in unbound) In(u.Key.Item1)[u.Key.Item2] = sb => sb.Append(u.Key.Item2).Append(" = ").Append(u.Value).Append('\n').Append('\n');
            var file = new StringBuilder();
            foreach (var s in sections)
            {
                file.Append('[').Append(s.Key).Append("]\n\n");
                foreach (var write in s.Value.Values) write(file);
            }
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            File.WriteAllText(path, file.ToString(), new UTF8Encoding(false));
        }
    }

    public sealed class ConfigEntry<T> : IConfigEntry
    {
        private readonly ConfigFile file;
        private readonly string key;
        private T current;

        internal ConfigEntry(ConfigFile file, string key, T defaultValue, ConfigDescription description)
        {
            this.file = file;
            this.key = key;
            Description = description;
            DefaultValue = defaultValue;
            current = Fit(defaultValue);
        }

        public T DefaultValue { get; }
        public ConfigDescription Description { get; }

        // Fires after the new value is saved, and only when the value really changed.
        public event EventHandler SettingChanged;

        public T Value
        {
            get { return current; }
            set
            {
                T next = Fit(value);
                if (EqualityComparer<T>.Default.Equals(next, current)) return;
                current = next;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public string GetSerializedValue() { return TomlTypeConverter.ConvertToString(current, typeof(T)); }

        // Text that does not parse as a T leaves the value as it is.
        public void SetSerializedValue(string text)
        {
            object parsed;
            try { parsed = TomlTypeConverter.ConvertToValue(text, typeof(T)); }
            catch (FormatException) { return; }
            catch (OverflowException) { return; }
            Value = (T)parsed;
        }

        // The file's value on binding: taken through the rules without saving or telling anyone.
        internal void Load(string text)
        {
            try { current = Fit((T)TomlTypeConverter.ConvertToValue(text, typeof(T))); }
            catch (FormatException) { }
            catch (OverflowException) { }
        }

        // A range clamps; a list that does not hold the value gives the default.
        private T Fit(T v)
        {
            AcceptableValueBase rule = Description?.AcceptableValues;
            return rule == null || rule.IsValid(v) ? v : (T)rule.Fit(v, DefaultValue);
        }

        void IConfigEntry.Write(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Replace("\r", "").Split('\n'))
                    sb.Append("## ").Append(line).Append('\n');
            sb.Append("# Setting type: ").Append(typeof(T).Name).Append('\n');
            sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, typeof(T))).Append('\n');
            if (Description.AcceptableValues != null) sb.Append(Description.AcceptableValues.Describe()).Append('\n');
            sb.Append(key).Append(" = ").Append(GetSerializedValue()).Append("\n\n");
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // Tags are for setting managers; nothing here reads them.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal AcceptableValueBase(Type valueType) { ValueType = valueType; }

        internal Type ValueType { get; }

        internal abstract bool IsValid(object value);
        // The value to keep instead of one that is not valid.
        internal abstract object Fit(object value, object fallback);
        // The file's comment line for the rule.
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("The maximum is below the minimum.");
            min = minValue;
            max = maxValue;
        }

        private readonly T min, max;

        internal override bool IsValid(object value) { return value is T t && t.CompareTo(min) >= 0 && t.CompareTo(max) <= 0; }

        internal override object Fit(object value, object fallback)
        {
            if (!(value is T t)) return fallback;
            return t.CompareTo(min) < 0 ? min : t.CompareTo(max) > 0 ? max : t;
        }

        internal override string Describe()
        {
            return "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(min, typeof(T))
                + " to " + TomlTypeConverter.ConvertToString(max, typeof(T));
        }
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("The list of acceptable values is empty.");
            values = acceptableValues;
        }

        private readonly T[] values;

        internal override bool IsValid(object value) { return value is T t && Array.IndexOf(values, t) >= 0; }

        internal override object Fit(object value, object fallback) { return IsValid(value) ? value : fallback; }

        internal override string Describe()
        {
            var shown = new List<string>();
            foreach (T v in values) shown.Add(TomlTypeConverter.ConvertToString(v, typeof(T)));
            return "# Acceptable values: " + string.Join(", ", shown);
        }
    }

    // The file's text form of the setting types the plug-in uses. Numbers are in the invariant
    // culture; strings escape what would break a line.
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string))
                return ((string)value ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (valueType == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
            throw new NotSupportedException("No text form for " + valueType.Name + ".");
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value ?? "");
            string v = (value ?? "").Trim();
            if (valueType == typeof(bool))
            {
                if (string.Equals(v, "true", StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(v, "false", StringComparison.OrdinalIgnoreCase)) return false;
                throw new FormatException("Not a bool: " + value);
            }
            if (valueType == typeof(int)) return int.Parse(v, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (valueType == typeof(float)) return float.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture);
            throw new NotSupportedException("No text form for " + valueType.Name + ".");
        }

        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
