/*
 * Unit-checks the pure balloon rules in BalloonMotion: axis cleaning, step-limited approach,
 * burner target choice, lift, wind drag and the liveness threshold. It then checks that
 * BalloonPlacement refuses a slope, using a World whose ground is rebuilt from terrain columns.
 */
using UnityEngine;
using Xunit;

public class BalloonRulesTests
{
    [Fact]
    public void AxisTreatsNaNAndInfinityAsNoInput()
    {
        // Non-finite input counts as no input, and finite input is clamped to [-1, 1].
        Assert.Equal(0f, BalloonMotion.Axis(float.NaN));
        Assert.Equal(0f, BalloonMotion.Axis(float.PositiveInfinity));
        Assert.Equal(1f, BalloonMotion.Axis(2f));
        Assert.Equal(-1f, BalloonMotion.Axis(-3f));
    }

    [Fact]
    public void ApproachNeverOvershoots()
    {
        // Approach moves at most one step toward the target: 0.9 moving toward 1 by 0.3 stops at
        // 1, and a zero step leaves 0.4 unchanged.
        Assert.Equal(0.3f, BalloonMotion.Approach(0f, 1f, 0.3f), 5);
        Assert.Equal(1f, BalloonMotion.Approach(0.9f, 1f, 0.3f));
        Assert.Equal(0f, BalloonMotion.Approach(1f, 0f, 5f));
        Assert.Equal(0.4f, BalloonMotion.Approach(0.4f, 1f, 0f));
    }

    [Fact]
    public void BurnerTargetPrefersManualInputAndClampsHolding()
    {
        // A nonzero first argument wins whatever the others are: 1 gives 1 and -1 gives 0.12. With
        // it at 0, the second argument decides, clamped to [0.22, 0.8], and 2 gives 0.66.
        Assert.Equal(1f, BalloonMotion.BurnerTarget(1f, -100f, 5f));
        Assert.Equal(0.12f, BalloonMotion.BurnerTarget(-1f, 100f, -5f));
        Assert.Equal(0.66f, BalloonMotion.BurnerTarget(0f, 2f, 0f), 5);
        Assert.Equal(0.8f, BalloonMotion.BurnerTarget(0f, 100f, 0f));
        Assert.Equal(0.22f, BalloonMotion.BurnerTarget(0f, -100f, 0f));
    }

    [Fact]
    public void LiftDragAndLiveness()
    {
        // Worked values: VerticalAcceleration(3, 0) is 2.7 and (0.5, 0) is zero. WindDrag(5) is
        // 3.375, and the drag saturates at ±7.5 even for -1e9.
        Assert.Equal(0f, BalloonMotion.VerticalAcceleration(0.5f, 0f));
        Assert.Equal(2.7f, BalloonMotion.VerticalAcceleration(3f, 0f), 5);
        Assert.Equal(3.375f, BalloonMotion.WindDrag(5f), 4);
        Assert.Equal(7.5f, BalloonMotion.WindDrag(50f));
        Assert.Equal(-7.5f, BalloonMotion.WindDrag(-1e9f));
        // Live holds up to and including 1.6 against 1, and fails at 1.61.
        Assert.True(BalloonMotion.Live(1.6f, 1f));
        Assert.False(BalloonMotion.Live(1.61f, 1f));
    }

    static bool PlaceOnSlope(float rise)
    {
        using var world = new World();
        // Removing Ground leaves only the slope columns for placement to hit.
        Object.Destroy(System.Linq.Enumerable.First(Engine.Roots(), g => g.name == "Ground"));
        // Terrain columns whose tops rise along z by `rise` per metre.
        for (float x = -12f; x <= 12f; x += 0.6f)
            for (float z = -3f; z <= 13f; z += 0.6f)
            {
                var column = new GameObject("Slope") { layer = LayerMask.NameToLayer("terrain") };
                // Each column is 20 tall and centred 10 below rise × z, so its top sits at y =
                // rise × z; at z = 10 with rise 0.3 that top is at 3.
                column.transform.position = new Vector3(x, rise * z - 10f, z);
                column.AddComponent<BoxCollider>().size = new Vector3(0.6f, 20f, 0.6f);
            }
        world.Host.Player.transform.position = new Vector3(0, 2, 0);
        // The player stands at (0, 2, 0). The result is whether a spot was found; the out value is
        // discarded.
        return BalloonPlacement.Find(world.Host.Player, BepInExPlugin.BalloonPrefab, null, out _);
    }

    [Fact]
    public void PlacementRefusesASlopeSteeperThanTheFootprintAllows()
    {
        // A rise of 0.3 per metre is accepted and 0.5 is refused.
        Assert.True(PlaceOnSlope(0.3f));
        Assert.False(PlaceOnSlope(0.5f));
    }
}
