// BepInEx stand-in (plain): a .cfg settings file with bound, typed entries, in BepInEx's text format.
namespace BepInEx.Configuration;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public string Section { get; }
    public string Key { get; }
    /// <summary>
    /// No check is made here; BepInEx throws for a null section or key, leading or trailing
    /// whitespace, or characters such as '=', '[' or a newline.
    /// </summary>
    public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => (Section, Key).GetHashCode();
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription
{
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    /// <summary>
    /// The tags are dropped here; BepInEx keeps them in the description's Tags.
    /// </summary>
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        Description = description ?? ""; AcceptableValues = acceptableValues;
    }
    public static ConfigDescription Empty { get; } = new ConfigDescription("");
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
    /// <summary>
    /// The bounds are not checked here; BepInEx throws an ArgumentException when the minimum is
    /// above the maximum.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
    public override object Clamp(object value) =>
        MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    public override string ToDescriptionString() =>
        "# Acceptable value range: From " + TomlText.Write(MinValue) + " to " + TomlText.Write(MaxValue);
}

internal static class TomlText
{
    public static string Write(object value) =>
        value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    public static object Read(string text, Type type) =>
        type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
}

public abstract class ConfigEntryBase
{
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
    {
        ConfigFile = file; Definition = definition; SettingType = settingType;
        Description = description ?? ConfigDescription.Empty;
        DefaultValue = ClampValue(defaultValue);
    }

    protected object ClampValue(object value) => Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);
    public string GetSerializedValue() => TomlText.Write(BoxedValue);

    public void SetSerializedValue(string value)
    {
        try { BoxedValue = TomlText.Read(value, SettingType); }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
        { Logging.Logger.Write("[Warning:BepInEx] Config value of setting \"" + Definition + "\" could not be parsed and will be ignored: " + value); }
    }

    internal void WriteDescription(StringBuilder text)
    {
        if (Description.Description.Length > 0) text.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
        text.AppendLine("# Setting type: " + SettingType.Name);
        text.AppendLine("# Default value: " + TomlText.Write(DefaultValue));
        if (Description.AcceptableValues != null) text.AppendLine(Description.AcceptableValues.ToDescriptionString());
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T typed;
    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(file, definition, typeof(T), defaultValue, description) { typed = (T)DefaultValue; }

    public T Value
    {
        get => typed;
        set
        {
            value = (T)ClampValue(value);
            if (Equals(typed, value)) return;
            typed = value;
            ConfigFile.OnSettingChanged();
        }
    }

    public override object BoxedValue { get => Value; set => Value = (T)value; }
}

public class ConfigFile
{
    readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
    readonly BepInPlugin owner;
    bool loading;

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

    public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        ConfigFilePath = Path.GetFullPath(configPath); owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    /// <summary>
    /// No ConfigReloaded event is raised afterwards here, unlike BepInEx.
    /// </summary>
    public void Reload()
    {
        OrphanedEntries.Clear();
        loading = true;
        try
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                var parts = line.Split(new[] { '=' }, 2);
                if (parts.Length != 2) continue;
                var definition = new ConfigDefinition(section, parts[0].Trim());
                if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(parts[1].Trim());
                else OrphanedEntries[definition] = parts[1].Trim();
            }
        }
        finally { loading = false; }
    }

    public void Save()
    {
        var text = new StringBuilder();
        if (owner != null)
            text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version)
                .AppendLine("## Plugin GUID: " + owner.GUID).AppendLine();
        var all = entries.Keys.Select(d => (d, entries[d], (string)null))
            .Concat(OrphanedEntries.Select(o => (o.Key, (ConfigEntryBase)null, o.Value)));
        foreach (var section in all.GroupBy(x => x.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            text.AppendLine("[" + section.Key + "]");
            foreach (var (definition, entry, orphan) in section.OrderBy(x => x.Item1.Key, StringComparer.Ordinal))
            {
                text.AppendLine();
                entry?.WriteDescription(text);
                text.AppendLine(definition.Key + " = " + (entry != null ? entry.GetSerializedValue() : orphan));
            }
            text.AppendLine();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    /// <summary>
    /// No check that T can be written to the file is made here; BepInEx throws an ArgumentException
    /// for a type its TOML converter does not support.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        var definition = new ConfigDefinition(section, key);
        if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
        var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
        loading = true;
        try { if (OrphanedEntries.TryGetValue(definition, out var text)) entry.SetSerializedValue(text); }
        finally { loading = false; }
        OrphanedEntries.Remove(definition);
        entries[definition] = entry;
        if (SaveOnConfigSet) Save();
        return entry;
    }

    /// <summary>
    /// BepInEx also raises a SettingChanged event on a change; this stub has no such event.
    /// </summary>
    internal void OnSettingChanged() { if (SaveOnConfigSet && !loading) Save(); }
}
