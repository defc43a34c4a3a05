using UnityEngine;

/// <summary>
/// Water hull. Each pontoon is tested against the game's Floating water
/// surface; lift comes from actual immersion. Buoyancy and its damping act
/// vertically; horizontal glide, steering and roll recovery scale with
/// immersion.
/// </summary>
public sealed class VehicleWaterDrive
{
    private readonly Vector3[] pontoons = {
        new Vector3(-0.85f, -1.20f,  2.6f), new Vector3(0.85f, -1.20f,  2.6f),
        new Vector3(-0.85f, -1.20f, -2.6f), new Vector3(0.85f, -1.20f, -2.6f)
    };
    public bool InWater { get; private set; }
    public float Immersion { get; private set; }

    public void Step(Rigidbody body, bool driving, float throttle, float steer, bool brake)
    {
        Immersion = 0f;
        // Existing Valheim water surface instead of a guessed ocean plane.
        // Using one point per pontoon lets a vehicle gradually tilt as it
        // leaves one bank while another still has buoyancy.
        foreach (Vector3 local in pontoons)
        {
            Vector3 point = body.transform.TransformPoint(local);
            float surface = Floating.GetLiquidLevel(point, 1f, LiquidType.Water);
            // A level below -9999 counts as no water here; points above the surface add nothing.
            if (surface < -9999f || surface <= point.y) continue;
            float depth = surface - point.y;
            // Each pontoon contributes at most 0.25, so Immersion runs from 0 to 1 and reaches
            // full at 0.3 depth.
            Immersion += Mathf.Clamp01(depth / 0.3f) * 0.25f;
            // A little positive damping keeps the hull on the surface without
            // becoming a spring.
            float lift = Mathf.Clamp(depth * 30f - body.GetPointVelocity(point).y * 3f, 0f, 35f);
            body.AddForceAtPosition(Vector3.up * (body.mass * lift * 0.25f), point);
        }
        InWater = Immersion > 0.05f;
        if (!InWater) return;
        body.WakeUp();

        // Horizontal motion gets only a small constant speed bleed, or a
        // stronger one while braking.
        Vector3 forward = Vector3.ProjectOnPlane(body.transform.forward, Vector3.up).normalized;
        Vector3 side = Vector3.Cross(Vector3.up, forward);
        float forwardSpeed = Vector3.Dot(body.linearVelocity, forward);
        float sideSpeed = Vector3.Dot(body.linearVelocity, side);
        // Steering on water is refused once the car tilts more than about 72 degrees from upright,
        // so a capsized hull cannot be driven.
        bool controlsWater = driving && Vector3.Dot(body.transform.up, Vector3.up) > 0.3f;
        float assist = controlsWater && !brake ? throttle * 3.2f : 0f;
        float drag = brake && controlsWater ? 2.5f : 0.4f;
        Vector3 glide = forward * (assist - forwardSpeed * drag) - side * (sideSpeed * 2f);
        body.AddForce(glide * Immersion, ForceMode.Acceleration);

        // Steering is inverted while reversing, like a wheeled car backing up.
        float targetTurn = controlsWater && !brake ? steer * 0.65f * (throttle < -0.1f ? -1f : 1f) : 0f;
        Vector3 angular = body.angularVelocity;
        float upAngle;
        Vector3 upAxis;
        Quaternion.FromToRotation(body.transform.up, Vector3.up).ToAngleAxis(out upAngle, out upAxis);
        if (upAngle > 180f) upAngle -= 360f; // shortest roll recovery
        Vector3 roll = Mathf.Abs(upAngle) < 0.01f ? Vector3.zero : upAxis.normalized * Mathf.Clamp(upAngle * Mathf.Deg2Rad * 60f, -60f, 60f);
        // Pitch and roll rates are damped hard while yaw is pulled toward the target turn rate.
        Vector3 torque = new Vector3(-angular.x * 12f, (targetTurn - angular.y) * 3f, -angular.z * 12f) + roll;
        body.AddTorque(torque * Immersion, ForceMode.Acceleration);
    }
}
