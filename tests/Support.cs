/*
 * Gives each test a World with its own temporary config folder and a Host that runs text commands
 * and records the lines it prints. The constructor points Paths.ConfigPath at that folder and
 * writes the optional config before creating the Host, so the Host reads that config. Parallel
 * runs are turned off because tests share static state such as the config path, the local player,
 * platform prefs and the water level.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A fresh example world with its own config folder; the engine stand-in is static.</summary>
public sealed class World : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("vehiclemod").FullName;
    public Host Host;
    public string ConfigFile => Path.Combine(Folder, BepInExPlugin.PluginId + ".cfg");

    public World(string config = null)
    {
        Paths.ConfigPath = Folder;
        if (config != null) File.WriteAllText(ConfigFile, config);
        Host = new Host();
    }

    public World Run(params string[] commands) { foreach (var c in commands) Host.Run(c); return this; }
    /// <summary>
    /// Matches a substring against every line printed so far, so earlier output also counts.
    /// </summary>
    public bool Said(string text) => Host.Lines.Any(l => l.Contains(text));
    public static T[] All<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(UnityEngine.FindObjectsSortMode.None);
    /// <summary>
    /// SingleOrDefault throws if more than one car exists.
    /// </summary>
    public static RearWheelDrive Car => All<RearWheelDrive>().SingleOrDefault();
    public static ZDO Zdo(UnityEngine.Component c) => c.GetComponent<ZNetView>().GetZDO();

    /// <summary>Runs a command as another player, who becomes the local player for it.</summary>
    public void As(Player other, string command)
    {
        var local = Player.m_localPlayer;
        Player.m_localPlayer = other;
        // The finally block restores the local player even if the command throws.
        try { Host.Run(command); } finally { Player.m_localPlayer = local; }
    }
    public void Dispose() { Host.Dispose(); Directory.Delete(Folder, true); }
}
