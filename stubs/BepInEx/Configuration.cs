// Stand-in for BepInEx (the plug-in host): settings files (.cfg text) and their entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description) { Description = description; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        internal string Serialized => Format(BoxedValue);
        internal static string Format(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
        internal static object Parse(Type t, string s) => t.IsEnum ? Enum.Parse(t, s, true) : Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public override Type SettingType => typeof(T);
        public T Value
        {
            get => value;
            // Only the equality check and saving happen here; BepInEx also clamps the value to the
            // description's acceptable values and raises SettingChanged on the entry and on its
            // ConfigFile.
            set { if (Equals(this.value, value)) return; this.value = value; if (ConfigFile.SaveOnConfigSet) ConfigFile.Save(); }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal ConfigEntry(T defaultValue, T value) { DefaultValue = defaultValue; this.value = value; }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Entries read from the file that nothing bound yet; kept when saving.
        readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();
        readonly BepInPlugin owner;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath); owner = ownerMetadata;
            if (!File.Exists(ConfigFilePath)) { if (saveOnInit) Save(); return; }
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim(); int eq = line.IndexOf('=');
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                else if (eq > 0) orphans[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A key already bound with another type gets a second entry here, whereas BepInEx
            // casts the existing entry to ConfigEntry<T>, which throws.
            if (entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key) is ConfigEntry<T> bound) return bound;
            T value = defaultValue;
            if (orphans.Remove((section, key), out var text))
                try { value = (T)ConfigEntryBase.Parse(typeof(T), text); } catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException) { }
            var entry = new ConfigEntry<T>(defaultValue, value) { ConfigFile = this, Definition = new ConfigDefinition(section, key), Description = new ConfigDescription(description) };
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var all = entries.Select(e => (e.Definition.Section, e.Definition.Key, Entry: e, Text: e.Serialized))
                .Concat(orphans.Select(o => (o.Key.Item1, o.Key.Item2, Entry: (ConfigEntryBase)null, Text: o.Value)));
            var w = new StringBuilder();
            if (owner != null) w.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n\n");
            foreach (var section in all.GroupBy(x => x.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                w.Append($"[{section.Key}]\n\n");
                foreach (var x in section)
                {
                    if (x.Entry != null)
                    {
                        foreach (var line in x.Entry.Description.Description.Split('\n')) w.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                        w.Append($"# Setting type: {x.Entry.SettingType.Name}\n# Default value: {ConfigEntryBase.Format(x.Entry.DefaultValue)}\n");
                        if (x.Entry.SettingType.IsEnum) w.Append($"# Acceptable values: {string.Join(", ", Enum.GetNames(x.Entry.SettingType))}\n");
                    }
                    w.Append($"{x.Item2} = {x.Text}\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, w.ToString());
        }
    }
}
