// BepInEx stand-in (plain): the plug-in attribute, plug-in base class, plug-in info and paths.
namespace BepInEx;

using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public string GUID { get; }
    public string Name { get; }
    public System.Version Version { get; }
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID; this.Name = Name;
        this.Version = System.Version.TryParse(Version, out var v) ? v : null;
    }
}

public class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }
    public BaseUnityPlugin Instance { get; internal set; }
    public string Location { get; internal set; }
}

public static class Paths
{
    /// <summary>
    /// Rooted at the process's current directory here; BepInEx roots it in the game's folder.
    /// </summary>
    public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
}

public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
{
    public PluginInfo Info { get; }
    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }

    protected BaseUnityPlugin()
    {
        var meta = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no [BepInPlugin] attribute.");
        Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
        Logger = new ManualLogSource(meta.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
    }
}
