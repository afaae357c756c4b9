// Stand-in for ScriptHookVDotNet's ScriptSettings: ini files read and written by section and key.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace GTA
{
    public sealed class ScriptSettings
    {
        readonly string path;
        readonly Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        ScriptSettings(string path) { this.path = path; }

        public static ScriptSettings Load(string filename)
        {
            var s = new ScriptSettings(filename);
            if (!File.Exists(filename)) return s;
            string section = "";
            foreach (var raw in File.ReadAllLines(filename))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("//")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) s.Section(section)[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return s;
        }

        Dictionary<string, string> Section(string name)
        {
            if (!sections.TryGetValue(name, out var d)) sections[name] = d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return d;
        }

        public T GetValue<T>(string section, string name, T defaultvalue)
        {
            if (!sections.TryGetValue(section, out var d) || !d.TryGetValue(name, out var text)) return defaultvalue;
            try
            {
                if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), text, true);
                return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException) { return defaultvalue; }
        }

        public void SetValue<T>(string section, string name, T value) => Section(section)[name] = Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Write errors from File.WriteAllLines are thrown, and true is returned otherwise, whereas
        /// ScriptHookVDotNet's Save catches a failed write and returns false.
        /// </summary>
        public bool Save()
        {
            var lines = sections.SelectMany(s => new[] { "[" + s.Key + "]" }.Concat(s.Value.Select(kv => kv.Key + "=" + kv.Value)).Concat(new[] { "" }));
            File.WriteAllLines(path, lines);
            return true;
        }
    }
}
