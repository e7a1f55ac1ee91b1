// Stand-in for BepInEx.Configuration: a ConfigFile binds typed entries by section and key, loads their values from
// its .cfg file (INI style: [Section] then "Key = value") and writes the file back when an entry is bound or set;
// AcceptableValueRange clamps values; KeyboardShortcut reads the stand-in Input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new();
        private readonly Dictionary<(string, string), string> stored = new();
        public string ConfigFilePath { get; }
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            if (saveOnInit) Save();
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (stored.TryGetValue((section, key), out string text)) try { entry.SetSerializedValue(text); } catch (FormatException) { }
            entries[(section, key)] = entry;
            Save();
            return entry;
        }
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (line.Length > 0 && !line.StartsWith("#") && line.IndexOf('=') is int eq && eq > 0)
                {
                    string key = line[..eq].Trim(), value = line[(eq + 1)..].Trim();
                    stored[(section, key)] = value;
                    if (entries.TryGetValue((section, key), out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                }
            }
        }
        public void Save()
        {
            foreach (var e in entries.Values) stored[(e.Section, e.Key)] = e.GetSerializedValue();
            var text = new StringBuilder();
            foreach (var group in stored.GroupBy(p => p.Key.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var pair in group)
                {
                    if (entries.TryGetValue(pair.Key, out ConfigEntryBase e))
                    {
                        if (e.Description.Description.Length > 0) text.Append("## ").AppendLine(e.Description.Description);
                        text.Append("# Setting type: ").AppendLine(e.SettingType.Name).Append("# Default value: ").AppendLine(e.Serialize(e.DefaultValue));
                        if (e.Description.AcceptableValues != null) text.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    }
                    text.Append(pair.Key.Item2).Append(" = ").AppendLine(pair.Value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description) { ConfigFile = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description; }
        public string GetSerializedValue() => Serialize(BoxedValue);
        /// <summary>
        /// Text that doesn't parse throws here: Enum.Parse gives ArgumentException and
        /// Convert.ChangeType gives FormatException or InvalidCastException. Bind catches only
        /// FormatException, and Reload catches nothing. BepInEx's SetSerializedValue catches the
        /// error, logs a warning and keeps the current value.
        /// </summary>
        public void SetSerializedValue(string text) => BoxedValue = Deserialize(text.Trim());
        internal string Serialize(object value) => value switch
        {
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            _ => value?.ToString() ?? ""
        };
        private object Deserialize(string text)
        {
            Type t = SettingType;
            if (t == typeof(string)) return text;
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;
        /// <summary>
        /// Nothing here checks that the acceptable values are for T, so a range of another type
        /// fails on the first Clamp with a cast or compare error. BepInEx's entry constructor
        /// throws ArgumentException as soon as the types differ.
        /// </summary>
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description) : base(file, section, key, defaultValue, description) { value = Clamp(defaultValue); }
        public override Type SettingType => typeof(T);
        public T Value
        {
            get => value;
            set
            {
                T v = Clamp(value);
                if (Equals(v, this.value)) return;
                this.value = v;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        private T Clamp(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description ?? ""; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => FormattableString.Invariant($"# Acceptable value range: From {MinValue} to {MaxValue}");
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();
        private readonly KeyCode[] modifiers;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; this.modifiers = modifiers ?? Array.Empty<KeyCode>(); }
        /// <summary>
        /// Other held keys are ignored here. BepInEx's IsDown also returns false while a modifier
        /// key that is not part of the shortcut is held.
        /// </summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        internal static KeyboardShortcut Deserialize(string text)
        {
            // Names match ignoring case, and names that don't parse are dropped, so "Foo + F1"
            // gives F1 alone with no modifiers. BepInEx logs an error and returns an empty
            // shortcut when any name fails to parse.
            KeyCode[] keys = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(k => Enum.TryParse(k, true, out KeyCode c) ? c : KeyCode.None).Where(c => c != KeyCode.None).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
