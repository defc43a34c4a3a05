/*
 * Checks VehicleWaterDrive on an 800 kg hull without gravity, so only drive forces can change its
 * velocity. Each test sets the static Floating.s_waterLevel and resets it to -10000 afterwards, so
 * other tests start with no water.
 */
using UnityEngine;
using Xunit;

public class WaterDriveTests
{
    static Rigidbody Hull(Quaternion rotation)
    {
        // Clears engine state left by earlier tests before the new body is made.
        Engine.Reset();
        var body = new GameObject("Hull").AddComponent<Rigidbody>();
        body.mass = 800f; body.useGravity = false; body.rotation = rotation;
        return body;
    }

    [Fact]
    public void NoWaterGivesNoForce()
    {
        Floating.s_waterLevel = -10000f;
        var body = Hull(Quaternion.identity);
        var drive = new VehicleWaterDrive();
        drive.Step(body, true, 1f, 1f, false);
        Engine.Frame();
        Assert.False(drive.InWater);
        Assert.Equal(Vector3.zero, body.linearVelocity);
        Assert.Equal(Vector3.zero, body.angularVelocity);
    }

    [Fact]
    public void ImmersionAddsUpPerPontoon()
    {
        var body = Hull(Quaternion.identity);
        var drive = new VehicleWaterDrive();
        // With the water 0.15 above -1.2 on the level hull, the expected immersion is 0.5.
        Floating.s_waterLevel = -1.2f + 0.15f;
        drive.Step(body, false, 0f, 0f, false);
        Assert.Equal(0.5f, drive.Immersion, 3);
        // Tilted 30 degrees about z, the low pontoons sit at y -1.46 and the high ones at -0.61.
        body.rotation = Quaternion.Euler(0, 0, 30);
        // This level lies above the low pontoons and below the high ones, and the immersion again
        // comes out at 0.5.
        Floating.s_waterLevel = -1.1f;
        drive.Step(body, false, 0f, 0f, false);
        Assert.Equal(0.5f, drive.Immersion, 3);
        Floating.s_waterLevel = -10000f;
    }

    [Fact]
    public void CapsizedHullTakesNoSteering()
    {
        foreach (var (rotation, steers) in new[] { (Quaternion.identity, true), (Quaternion.Euler(0, 0, 180), false) })
        {
            var body = Hull(rotation);
            var drive = new VehicleWaterDrive();
            // Puts the water 0.3 above the hull point at local y -1.2 after rotation, so the
            // upright and the flipped hull are equally deep and only their orientation differs.
            Floating.s_waterLevel = body.transform.TransformPoint(new Vector3(0, -1.2f, 0)).y + 0.3f;
            drive.Step(body, true, 1f, 1f, false);
            Engine.Frame();
            Assert.Equal(steers, Mathf.Abs(body.angularVelocity.y) > 0.01f);
            Assert.Equal(steers, Vector3.Dot(body.linearVelocity, Vector3.forward) > 0.01f);
        }
        Floating.s_waterLevel = -10000f;
    }
}
