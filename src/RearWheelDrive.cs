/*
 * Drives a wheeled vehicle for the creator seated at attachpoint_driver. Update gathers steering,
 * throttle, brake, flip and light input and mirrors the shared light flag and wheel poses.
 * FixedUpdate, on the owner only, feeds the same input to VehicleWaterDrive and to the
 * WheelColliders.
 */
using System.Collections.Generic;
using UnityEngine;
public class RearWheelDrive : MonoBehaviour
{
    public float maxAngle = 30f;
    public float maxTorque = 150f;
    public WheelCollider[] wheels;
    public GameObject wheelShape;
    private Rigidbody body;
    private ZNetView view;
    private Transform driverSeat, headlights;
    private float steer, throttle;
    private bool brake, flipHeld, lightsHeld;
    private readonly VehicleWaterDrive waterDrive = new VehicleWaterDrive();
    private readonly List<Transform> wheelVisuals = new List<Transform>();
    public bool InWater { get { return waterDrive.InWater; } }
    public void Start()
    {
        body = GetComponent<Rigidbody>();
        view = GetComponent<ZNetView>();
        if (!body || !view) { enabled = false; return; }
        // Lowers the centre of mass to 0.04 above the pivot.
        body.centerOfMass = new Vector3(0f, 0.04f, 0f);
        wheels = GetComponentsInChildren<WheelCollider>();
        driverSeat = transform.Find("attachpoint_driver");
        headlights = transform.Find("Headlights");
        foreach (var wheel in wheels)
        {
            Transform visual = null;
            if (wheelShape)
            {
                var clone = Object.Instantiate(wheelShape, wheel.transform, false);
                var renderer = clone.GetComponentInChildren<MeshRenderer>();
                if (renderer) renderer.enabled = true;
                visual = clone.transform;
            }
            // Kept index-aligned with wheels. The entry is null when no wheelShape is set, and the
            // pose loop skips it.
            wheelVisuals.Add(visual);
        }
    }
    public bool IsLocalDriver()
    {
        var player = Player.m_localPlayer;
        // Driving needs the local player seated at the driver point and being the vehicle's
        // creator.
        return player && view && view.IsValid() && player.IsAttached()
            && player.GetAttachPoint() == driverSeat
            && view.GetZDO().GetLong(BepInExPlugin.CreatorKey, 0L) == player.GetPlayerID();
    }
    internal void SetMovementInput(Vector3 movement)
    {
        // For example, a movement of (0.5, 0, 2) gives steer 0.5 and throttle 1.
        steer = Mathf.Clamp(movement.x, -1f, 1f);
        throttle = Mathf.Clamp(movement.z, -1f, 1f);
    }
    public void Update()
    {
        if (!view || !view.IsValid()) return;
        // Input is zeroed whenever this client isn't driving.
        if (!IsLocalDriver() || BepInExPlugin.InputBlocked()) SetMovementInput(Vector3.zero);
        // Cleared every frame and set only while the brake key is held.
        brake = false;
        var flip = BepInExPlugin.Pressed(BepInExPlugin.FlipKey.Value, ref flipHeld);
        var light = BepInExPlugin.Pressed(BepInExPlugin.LightKey.Value, ref lightsHeld);
        if (IsLocalDriver())
        {
            // Taking ownership makes this client's physics and ZDO writes the ones that count.
            if (!view.IsOwner()) view.ClaimOwnership();
            if (!BepInExPlugin.InputBlocked())
            {
                brake = ZInput.GetKey(BepInExPlugin.BrakeKey.Value, true);
                if (flip) { // lift before turning upright to avoid embedding in terrain
                    body.position += Vector3.up * .5f;
                    body.rotation = Quaternion.Euler(0f, body.rotation.eulerAngles.y, 0f);
                    body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                // Toggles the shared flag. Every client applies it on the next line.
                if (light) view.GetZDO().Set(BepInExPlugin.LightsKey, !view.GetZDO().GetBool(BepInExPlugin.LightsKey, false));
            }
        }
        if (headlights) headlights.gameObject.SetActive(view.GetZDO().GetBool(BepInExPlugin.LightsKey, false));
        for (int i = 0; i < wheels.Length; i++)
        {
            var visual = wheelVisuals[i];
            if (!visual) continue;
            wheels[i].GetWorldPose(out var position, out var rotation);
            visual.SetPositionAndRotation(position, rotation);
            // With more than one child, the first child is treated as the physics proxy.
            var proxy = wheels[i].transform.childCount > 1 ? wheels[i].transform.GetChild(0) : null;
            if (proxy && proxy != visual) proxy.position = position; // keep procedural physics proxy centred on tyre
        }
    }
    private void FixedUpdate()
    {
        if (!body || !view || !view.IsValid() || wheels == null) return;
        bool owner = view.IsOwner();
        bool local = owner && IsLocalDriver() && !BepInExPlugin.InputBlocked();
        // Only the owner steps water physics. A non-driving owner steps with local false.
        if (owner && !body.isKinematic) waterDrive.Step(body, local, throttle, steer, brake);
        foreach (var wheel in wheels)
        {
            // Throttle 0.5 gives 75 torque. Braking cuts motor torque and applies the full 150 as
            // brake torque.
            wheel.motorTorque = local && !brake ? maxTorque * throttle : 0f;
            wheel.brakeTorque = local && brake ? maxTorque : 0f;
            // Only wheels ahead of the pivot (positive local z) steer, up to ±30°.
            wheel.steerAngle = local && wheel.transform.localPosition.z > 0 ? maxAngle * steer : 0f;
        }
    }
    public bool IsOnGround() { if (wheels == null) return false; foreach (var w in wheels) if (w && w.isGrounded) return true; return false; }
}
