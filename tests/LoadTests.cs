/*
 * Checks plugin startup in a fresh World: the log lines, the parts of the car and balloon
 * templates, and that the templates stay dormant. Starting the scene must then register each
 * prefab once. The second test reads the written config file through Key to check the one-time
 * migration of old control keys.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class LoadTests
{
    [Fact]
    public void PluginLoadsBothTemplatesAndRegistersThemOnce()
    {
        using var world = new World();
        // Startup must log the balloon-ready line, the car model line and the version line, with
        // no error lines.
        Assert.Contains(world.Host.Lines, l => l.StartsWith("[Info:Vehicle Mod] Hrafn balloon ready: "));
        Assert.True(world.Said("Original Greenwood model from 1.2.1 ready; Radio X available in vehicle."));
        Assert.True(world.Said("loaded for Valheim 0.220.5; Unity "));
        Assert.DoesNotContain(world.Host.Lines, l => l.StartsWith("[Error"));

        var car = BepInExPlugin.VehiclePrefab;
        // The enabled convex mesh colliders must be exactly Rear, Cabin and Front, in that order,
        // while the col_back collider stays off.
        Assert.Equal(new[] { "Rear", "Cabin", "Front" }, car.GetComponentsInChildren<MeshCollider>(true)
            .Where(c => c.enabled && c.convex).Select(c => c.name.Replace("VehicleBody_", "")));
        Assert.False(car.transform.Find("col_back").GetComponent<MeshCollider>().enabled);
        // Every chair in the car counts as being in a ship.
        Assert.All(car.GetComponentsInChildren<Chair>(true), seat => Assert.True(seat.m_inShip));
        Assert.NotNull(car.GetComponent<VehicleTrunk>());

        var balloon = BepInExPlugin.BalloonPrefab;
        Assert.NotNull(balloon.transform.Find("Burner_and_helm").GetComponent<MeshRenderer>());
        Assert.True(balloon.transform.Find("Envelope_collision").GetComponent<MeshCollider>().convex);
        // The balloon has four seats, each indexed by the number in its name and carrying a
        // trigger box.
        for (int i = 0; i < 4; i++)
        {
            var seat = balloon.transform.Find("balloon_seat_" + i);
            Assert.Equal(i, seat.GetComponent<BalloonSeat>().Index);
            Assert.True(seat.GetComponent<BoxCollider>().isTrigger);
        }
        Assert.NotNull(balloon.GetComponent<BalloonFlight>());
        Assert.NotNull(balloon.GetComponent<BalloonTrunk>());
        Assert.NotNull(balloon.GetComponent<BalloonAnchor>());
        Assert.NotNull(balloon.GetComponent<BalloonBurner>());
        // Neither template woke: no ZDO, no trunk child, no anchor weight.
        Assert.False(car.GetComponent<ZNetView>().IsValid());
        Assert.Null(car.GetComponent<VehicleTrunk>().Container);
        Assert.False(balloon.GetComponent<BalloonFlight>().Valid);
        Assert.DoesNotContain(Engine.Roots(), g => g.name.StartsWith("Hrafn_Anchor_"));

        // Starting the scene must add each template to ZNetScene exactly once, and the car's
        // impact effect must resolve to vfx_HitSparks.
        world.Host.StartScene();
        var prefabs = ZNetScene.instance.m_prefabs;
        Assert.Single(prefabs, p => p == car);
        Assert.Single(prefabs, p => p == balloon);
        Assert.Equal("vfx_HitSparks", car.GetComponent<ImpactEffect>().m_hitEffect.m_effectPrefabs.Single().m_prefab.name);
    }

    /// <summary>
    /// Returns the trimmed value of name in the given section, or an empty string if it is absent.
    /// The [^\[]*? part stops the search at the next section header.
    /// </summary>
    static string Key(string file, string section, string name) =>
        Regex.Match(File.ReadAllText(file), @"(?m)^\[" + section + @"\][^\[]*?^" + name + " = (.*)$").Groups[1].Value.Trim();

    [Fact]
    public void LegacyKeysMigrateOnceAndKeepChosenKeys()
    {
        // The old keys T, G and F become Home, End and Insert, and ControlsVersion 1 is written.
        using (var world = new World("[Controls]\nSpawn = T\nDespawn = G\nFlip = F\n"))
        {
            Assert.Equal("Home", Key(world.ConfigFile, "Controls", "Spawn"));
            Assert.Equal("End", Key(world.ConfigFile, "Controls", "Despawn"));
            Assert.Equal("Insert", Key(world.ConfigFile, "Controls", "Flip"));
            Assert.Equal("1", Key(world.ConfigFile, "Compatibility", "ControlsVersion"));
        }
        // A custom key such as K is left as chosen.
        using (var world = new World("[Controls]\nSpawn = K\n"))
            Assert.Equal("K", Key(world.ConfigFile, "Controls", "Spawn"));
        // With ControlsVersion already at 1, T is kept, so the migration runs only once.
        using (var world = new World("[Controls]\nSpawn = T\n\n[Compatibility]\nControlsVersion = 1\n"))
            Assert.Equal("T", Key(world.ConfigFile, "Controls", "Spawn"));
    }
}
