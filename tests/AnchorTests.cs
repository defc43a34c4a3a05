/*
 * Exercises the balloon anchor in a scripted World and checks its state machine directly.
 * World.Run takes text commands such as press, wait, goto, wind and use, and each test builds its
 * own World and disposes it through using. The end-to-end tests start by pressing Pause, which
 * spawns the balloon. They then read back the BalloonAnchor component, the free-standing anchor
 * weight and the balloon's joint, flame, light and camera. AnchorStateTests needs no World and
 * checks which transitions BalloonAnchorState accepts in each mode and how it clamps restored
 * values.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class AnchorTests
{
    /// <summary>
    /// Single throws unless exactly one anchor exists, so every test here relies on having one
    /// balloon in its World.
    /// </summary>
    static BalloonAnchor Anchor => World.All<BalloonAnchor>().Single();
    /// <summary>
    /// The weight is looked up among scene roots, not under the balloon, so it moves independently
    /// of the balloon's transform.
    /// </summary>
    static Transform Weight => Engine.Roots().Single(g => g.name.StartsWith("Hrafn_Anchor_")).transform;
    /// <summary>
    /// Measured rope: the distance from the mount point, converted from balloon-local to world
    /// space, to the weight's position shifted by Eye.
    /// </summary>
    static float Rope(BalloonAnchor a) => Vector3.Distance(a.transform.TransformPoint(BalloonAnchor.Mount), Weight.position + BalloonAnchor.Eye);

    [Fact]
    public void AnchorDropsLatchesReelsAndDropsAgain()
    {
        using var world = new World();
        // Pause spawns the balloon, and 150 wait steps pass before the pilot seat is looked at and
        // the latched message is expected.
        world.Run("press Pause", "wait 150", "look balloon_seat_0");
        var anchor = Anchor;
        Assert.True(world.Said("Якорь [F10]: закреплён"));
        // The latched length must match both the measured distance, to two decimals, and the
        // joint's linear limit, so the joint is what holds the rope.
        Assert.Equal(Rope(anchor), anchor.RopeLength, 2);
        Assert.Equal(anchor.RopeLength, anchor.GetComponent<ConfigurableJoint>().linearLimit.limit);
        world.Run("wind 2 0", "wait 300", "wind 0 0");
        // Under wind the rope may slacken by up to a metre, but it may never stretch more than
        // 0.01 past its length.
        Assert.InRange(Rope(anchor), anchor.RopeLength - 1f, anchor.RopeLength + 0.01f);

        // F10 beside the basket starts retracting the anchor.
        world.Run("goto 0 0 3", "press F10");
        Assert.True(world.Said("Якорь [F10]: поднимается"));
        world.Run("wait 100");
        Assert.Equal(BalloonAnchorMode.Stowed, anchor.Mode);
        // Stowed means the rope is under 0.16, which agrees with the 0.15 stowed length in
        // AnchorStateTests, and the joint has been removed.
        Assert.True(Rope(anchor) < 0.16f);
        Assert.False(anchor.GetComponent<ConfigurableJoint>());
        // A second F10 drops the anchor again, and the latch message prints the rope length with
        // one decimal.
        world.Run("press F10");
        Assert.True(world.Said("Якорь [F10]: опускается"));
        world.Run("wait 100");
        Assert.Equal(BalloonAnchorMode.Latched, anchor.Mode);
        Assert.True(world.Said("Якорь закреплён. Верёвка: " + anchor.RopeLength.ToString("0.0") + " м"));

        // A passenger's key does nothing; the pilot's reels in.
        world.Run("goto 0 0 7", "use balloon_seat_1", "wait 5", "press F10", "wait 5");
        // The mode is still Latched after the passenger's key press.
        Assert.Equal(BalloonAnchorMode.Latched, anchor.Mode);
        // After standing up with Space, the host takes pilot seat 0, and the same key now changes
        // the mode.
        world.Run("press Space", "wait 210", "use balloon_seat_0", "wait 5", "press F10", "wait 5");
        Assert.NotEqual(BalloonAnchorMode.Latched, anchor.Mode);
    }

    [Fact]
    public void RecallStowsAndDropsAtTheNewSpot()
    {
        using var world = new World();
        // Recall happens while the anchor is latched: a second Pause at (100, 0, 0) moves the
        // balloon there.
        world.Run("press Pause", "wait 150", "goto 100 0 0", "press Pause");
        var anchor = Anchor;
        // Right after recall the anchor is dropping, so the old latch is not kept.
        Assert.Equal(BalloonAnchorMode.Dropping, anchor.Mode);
        world.Run("wait 100");
        Assert.Equal(BalloonAnchorMode.Latched, anchor.Mode);
        // The weight ends within 4 m of the balloon, so it came along rather than staying at the
        // first spot.
        Assert.True(Vector3.Distance(Weight.position, anchor.transform.position) < 4f);
    }

    [Fact]
    public void OverAVoidTheAnchorGivesUpAndReelsIn()
    {
        using var world = new World();
        // The anchor is raised first, so the next F10 drops it with no Ground beneath.
        world.Run("press Pause", "wait 150", "goto 0 0 3", "press F10", "wait 100");
        Object.Destroy(Engine.Roots().Single(g => g.name == "Ground"));
        world.Run("press F10", "wait 100");
        var anchor = Anchor;
        // With nothing to latch onto, it is still falling after 100 steps.
        Assert.Equal(BalloonAnchorMode.Dropping, anchor.Mode);
        world.Run("wait 2300");
        // After 2300 more steps it has left Dropping without ever latching.
        Assert.NotEqual(BalloonAnchorMode.Dropping, anchor.Mode);
        Assert.NotEqual(BalloonAnchorMode.Latched, anchor.Mode);
    }

    [Fact]
    public void BurnerFlameGlowAndEmbersFollowTheHeat()
    {
        using var world = new World();
        // Wind is set and the host takes the pilot seat before any burner readings are sampled.
        world.Run("press Pause", "wait 50", "wind 2 0", "goto 0 0 7", "use balloon_seat_0", "wait 5");
        var balloon = Anchor.transform;
        var flames = balloon.GetComponentsInChildren<MeshRenderer>().Where(r => r.name.StartsWith("Hrafn_flame_")).ToArray();
        var glow = balloon.GetComponentInChildren<Light>();
        var embers = balloon.GetComponentInChildren<ParticleSystem>();
        Assert.NotEmpty(flames);
        // Baselines before heating: flame height, light intensity and range, and ember rate.
        float height = flames[0].transform.localScale.y, intensity = glow.intensity, range = glow.range, rate = embers.emission.rateOverTime.constant;
        world.Run("hold PageUp 200");
        // The test takes the light range as 3 + 4 × heat, so a range of 6.6 gives a heat of 0.9.
        float heat = (glow.range - 3f) / 4f;
        Assert.True(heat > 0.8f);
        Assert.True(flames[0].transform.localScale.y > height && glow.intensity > intensity && glow.range > range);
        var scale = flames[0].transform.localScale;
        // The flame's y/x ratio must equal FlameHeight(heat) / 0.51 divided by 0.55 + 0.65 × heat.
        // A ratio cancels any scale the two axes share.
        Assert.Equal(BalloonMotion.FlameHeight(heat) / 0.51f / (0.55f + 0.65f * heat), scale.y / scale.x, 3);
        // The ember rate grows with heat squared: at heat 0.9 it is 2 + 34 × 0.81 = 29.54.
        Assert.Equal(2f + 34f * heat * heat, embers.emission.rateOverTime.constant, 3);
        Assert.True(embers.emission.rateOverTime.constant > rate);
        // Ember drift along x stays at 0.7 under the wind of 2 0 set above.
        Assert.Equal(0.7f, embers.velocityOverLifetime.x.constant, 3);
    }

    [Fact]
    public void CameraSeesThroughTheBalloonButNotAWall()
    {
        using var world = new World();
        world.Run("press Pause", "wait 50", "goto 0 5 12", "wait 2");
        // From (0, 5, 12), with only the balloon nearby, the camera keeps its full 4 m, so the
        // balloon does not pull it in.
        Assert.Equal(4f, GameCamera.instance.m_actualDistance);
        // A box on the piece layer between the camera and the player must bring the distance below
        // 3.
        var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("piece") };
        wall.transform.position = new Vector3(0, 7, 9);
        wall.AddComponent<BoxCollider>().size = new Vector3(4, 4, 0.5f);
        world.Run("wait 2");
        Assert.True(GameCamera.instance.m_actualDistance < 3f);
    }
}

public class AnchorStateTests
{
    [Fact]
    public void TransitionsOnlyFromTheirModes()
    {
        var state = new BalloonAnchorState();
        // A new state is stowed: it can neither latch nor be retrieved, and Drop succeeds only
        // once.
        Assert.False(state.Latch(5f));
        Assert.False(state.Retrieve());
        Assert.True(state.Drop(1f));
        Assert.False(state.Drop(1f));
        // PayOut sets the rope to 3 while dropping. Latch(2f) leaves it at 3, and PayOut after
        // latching changes nothing.
        state.PayOut(3f, 0.5f);
        Assert.Equal(3f, state.RopeLength);
        Assert.True(state.Latch(2f));
        Assert.Equal(3f, state.RopeLength);
        state.PayOut(9f, 1f);
        Assert.Equal(3f, state.RopeLength);
        // Unlatching a latched anchor returns it to Dropping, with the fall timer reset to 0.
        state.Unlatch();
        Assert.Equal(BalloonAnchorMode.Dropping, state.Mode);
        Assert.Equal(0f, state.FallTime);
        // Retrieve works from Dropping and Reel shortens the rope to 2. Unlatch then leaves a
        // retracting anchor retracting.
        Assert.True(state.Retrieve());
        state.Reel(2f);
        Assert.Equal(2f, state.RopeLength);
        state.Unlatch();
        Assert.Equal(BalloonAnchorMode.Retracting, state.Mode);
        // Stow sets the rope to the 0.15 stowed length.
        state.Stow();
        Assert.Equal(0.15f, state.RopeLength);
    }

    [Fact]
    public void RestoreAndLengthsAreSanitised()
    {
        var state = new BalloonAnchorState();
        // Restore maps the mode number and keeps the length in [0.15, 1000]. Unknown mode 7
        // becomes Stowed and mode 2 is Latched. NaN and infinity fall back to 0.15, 5000 is capped
        // at 1000, and 0.01 rises to 0.15.
        state.Restore(7, float.NaN);
        Assert.Equal(BalloonAnchorMode.Stowed, state.Mode);
        Assert.Equal(0.15f, state.RopeLength);
        state.Restore(2, float.PositiveInfinity);
        Assert.Equal(BalloonAnchorMode.Latched, state.Mode);
        Assert.Equal(0.15f, state.RopeLength);
        state.Restore(3, 5000f);
        Assert.Equal(1000f, state.RopeLength);
        state.Restore(1, 0.01f);
        Assert.Equal(0.15f, state.RopeLength);
    }
}
