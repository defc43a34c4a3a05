/*
 * Simulates an anchor weight that hangs from a networked balloon. The weight is its own rigidbody,
 * the rope is drawn as a sagging line, and a joint limits the rope's length once the weight
 * catches on world geometry. BalloonAnchorState holds the mode machine and rope length.
 * BalloonAnchor drives it with physics on the network owner and writes the results into the ZDO
 * under prefixed keys; other clients read those keys every frame and place the weight from them. A
 * key press sends a toggle RPC, which only the owner acts on. BalloonAnchorContact forwards the
 * weight's collisions, and BalloonAnchorVisual builds shared meshes from eight-sided cylinders.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class BalloonAnchor : MonoBehaviour
{
    /// <summary>
    /// Every synced value is stored under this prefix plus a field name, so changing it makes
    /// existing ZDOs read back their defaults.
    /// </summary>
    private const string Prefix = "VV.Balloon.Anchor.";
    private const string ToggleRpc = "VV_BalloonAnchor";
    /// <summary>
    /// Mount is the rope point in the balloon's local space. Eye is the offset from the weight's
    /// origin to its rope eye, so a stowed weight sits at TransformPoint(Mount) - Eye and the two
    /// rope ends meet.
    /// </summary>
    internal static readonly Vector3 Mount = new Vector3(2.32f, .75f, -1.15f);
    internal static readonly Vector3 Eye   = new Vector3(0f, .46f, 0f);
    private readonly BalloonAnchorState state = new BalloonAnchorState();
    private ZNetView view;
    private BalloonFlight flight;
    private Rigidbody balloon;
    private Rigidbody weight;
    private SphereCollider hitbox;
    private ConfigurableJoint tether;
    private GameObject weightObject;
    private LineRenderer rope;
    private Transform targetTransform;
    private Collider targetCollider;
    private ZDOID targetId = ZDOID.None;
    /// <summary>
    /// targetLocal is the pinned point in the target's local space, so the pin follows a moving
    /// target. previousMount is the last tick's mount point, used by retracting. sweepFrom is where
    /// the previous sweep ended.
    /// </summary>
    private Vector3 targetLocal, pinnedPosition, previousMount, sweepFrom;
    /// <summary>
    /// trackLocalTarget marks a latch on a collider that has no network id. targetTerrain marks a
    /// terrain latch, which is not treated as lost when its collider disappears.
    /// </summary>
    private bool owner, initialized, toggleHeld, trackLocalTarget, targetTerrain;
    /// <summary>
    /// lastToggle starts at -10 so the first toggle passes the 0.4 second debounce.
    /// </summary>
    private float lastToggle = -10f, nextSync, nextPlayerIgnore;
    private long noticePeer;
    /// <summary>
    /// Layers the weight can hit and latch on; the mask is recomputed on each access.
    /// </summary>
    internal static int WorldMask => LayerMask.GetMask("terrain","piece","Default","Default_small","static_solid","vehicle","item");
    internal BalloonAnchorMode Mode => state.Mode;
    internal float RopeLength => state.RopeLength;
    private Vector3 RopeStart => transform.TransformPoint(Mount);
    private Vector3 RopeEnd => weight.position + Eye;
    private void Start()
    {
        // A valid ZNetView and BalloonFlight are required; without them the component disables
        // itself and initialized stays false, so the update methods return early.
        view = GetComponent<ZNetView>(); flight = GetComponent<BalloonFlight>(); balloon = GetComponent<Rigidbody>();
        if (!view || !view.IsValid() || !flight)
        {
            enabled = false;
            return;
        }
        // The weight is a separate root object rather than a child, so the balloon's transform
        // does not carry it; OnDestroy removes it.
        weightObject = new GameObject("Hrafn_Anchor_" + view.GetZDO().m_uid);
        weightObject.layer = LayerMask.NameToLayer("piece");
        weightObject.transform.position = RopeStart - Eye;
        weight = weightObject.AddComponent<Rigidbody>();
        // The weight starts kinematic without gravity; SetFalling makes it a gravity body only
        // while dropping.
        weight.mass = 45f; weight.useGravity = false; weight.isKinematic = true;
        weight.constraints = RigidbodyConstraints.FreezeRotation; weight.linearDamping = .18f;
        weight.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        hitbox = weightObject.AddComponent<SphereCollider>();
        // The hitbox stays off until the weight falls, so a stowed or latched weight does not
        // collide with the world.
        hitbox.radius = .24f; hitbox.center = new Vector3(0f, -.08f, 0f); hitbox.enabled = false;
        weightObject.AddComponent<BalloonAnchorContact>().Anchor = this;
        // Visuals and the rope are built only when a graphics device exists; in a headless run
        // rope stays null and LateUpdate does nothing.
        if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            BalloonAnchorVisual.Build(weightObject);
            BalloonAnchorVisual.BuildMount(gameObject);
            GameObject ropeObject = new GameObject("Hrafn_Anchor_Rope");
            ropeObject.transform.SetParent(transform, false);
            rope = ropeObject.AddComponent<LineRenderer>();
            // 13 points give the sag curve 12 segments.
            rope.useWorldSpace = true; rope.positionCount = 13; rope.startWidth = rope.endWidth = .045f;
            rope.numCapVertices = 3; rope.generateLightingData = true; rope.textureMode = LineTextureMode.Tile;
            rope.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            if (BalloonModel.Materials.TryGetValue("Hemp rope", out Material mat)) rope.sharedMaterial = mat;
        }
        view.Register<ZDOID>(ToggleRpc, OnToggle);
        // CheckOwner is called only after initialized is set, because it returns early while
        // initialized is false.
        initialized = true; previousMount = RopeStart; CheckOwner();
    }
    /// <summary>
    /// Missing keys fall back to the shortest rope and a spot just under the mount. Restore maps
    /// out-of-range modes and clamps the length.
    /// </summary>
    private void ReadState()
    {
        ZDO z = view.GetZDO();
        state.Restore(z.GetInt(Prefix + "Mode"), z.GetFloat(Prefix + "Length", .15f));
        pinnedPosition = z.GetVec3(Prefix + "Position", RopeStart - Eye);
        targetId = z.GetZDOID(Prefix + "Target"); targetLocal = z.GetVec3(Prefix + "Local", Vector3.zero);
        targetTerrain = z.GetBool(Prefix + "Terrain");
    }
    /// <summary>
    /// Acts only when ownership changes, and drops any joint first. A new owner rebuilds from the
    /// ZDO. If the balloon has never been initialized, it is marked and the anchor drops at once.
    /// Otherwise the stored mode resumes: a falling weight gets its stored velocity back, and a
    /// latched one rebinds and rejoins its target. A client that loses ownership makes the weight
    /// kinematic again.
    /// </summary>
    private void CheckOwner()
    {
        if (!initialized || !view.IsValid()) return;
        bool now = view.IsOwner(); if (now == owner) return; owner = now; RemoveTether();
        if (owner)
        {
            ReadState(); weight.position = pinnedPosition; targetTransform = null; targetCollider = null;
            trackLocalTarget = false; previousMount = RopeStart;
            if (!view.GetZDO().GetBool(Prefix + "Initialized"))
            {
                view.GetZDO().Set(Prefix + "Initialized", true); state.Stow(); BeginDrop();
            }
            else
            {
                SetFalling(state.Mode == BalloonAnchorMode.Dropping);
                if (state.Mode == BalloonAnchorMode.Dropping) weight.linearVelocity = view.GetZDO().GetVec3(Prefix + "Velocity", Vector3.zero);
                if (state.Mode == BalloonAnchorMode.Latched) { ResolveTarget(); CreateTether(); }
            }
            // Resetting sweepFrom keeps the first sweep from spanning the jump to pinnedPosition.
            sweepFrom = weight.position;
        }
        else
            SetFalling(false);
    }
    /// <summary>
    /// The detection mode is lowered to speculative before the body turns kinematic, and raised to
    /// dynamic only after it stops being kinematic, because kinematic bodies do not support
    /// continuous dynamic detection.
    /// </summary>
    private void SetFalling(bool falling)
    {
        hitbox.enabled = falling; if (!falling) weight.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        weight.isKinematic = !falling; weight.useGravity = falling;
        if (falling) weight.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        if (falling) sweepFrom = weight.position;
        // A collider loses its ignore pairs when it is disabled, so they are registered each time
        // the hitbox turns on, and the players' refresh runs on the next tick.
        if (falling) { nextPlayerIgnore = 0f; foreach (Collider vehicleCollider in GetComponentsInChildren<Collider>()) Physics.IgnoreCollision(hitbox, vehicleCollider); }
    }
    /// <summary>
    /// Proceeds only from Stowed, since Drop refuses other modes. Clears the target, starts the
    /// weight 0.1 below its stowed spot with the balloon's velocity at the mount so it leaves
    /// moving with the balloon, and publishes at once.
    /// </summary>
    private void BeginDrop()
    {
        if (!state.Drop(.15f)) return;
        targetId = ZDOID.None; targetTransform = null; targetCollider = null; trackLocalTarget = false; targetTerrain = false;
        weight.position = RopeStart - Eye - Vector3.up * .1f;
        weight.rotation = Quaternion.identity; SetFalling(true);
        weight.linearVelocity = balloon.GetPointVelocity(RopeStart); weight.WakeUp(); Publish(true);
    }
    /// <summary>
    /// Proceeds only from Dropping or Latched. Resetting previousMount means the first retract tick
    /// adds no mount motion.
    /// </summary>
    private void BeginRetrieve()
    {
        if (!state.Retrieve()) return; RemoveTether(); SetFalling(false);
        targetId = ZDOID.None; targetTransform = null; targetCollider = null; trackLocalTarget = false;
        previousMount = RopeStart; Publish(true);
    }
    /// <summary>
    /// Owner only. Stows without a retract animation; the weight snaps under the mount on the next
    /// FixedUpdate.
    /// </summary>
    public void ResetForRecall()
    {
        if (!initialized || !view.IsOwner()) return;
        RemoveTether();
        SetFalling(false);
        state.Stow();
        targetId = ZDOID.None;
        targetTransform = null;
        targetCollider = null;
        trackLocalTarget = false;
        Publish(true);
    }
    public void DropAfterRecall()
    {
        if (!initialized || !view.IsOwner()) return;
        // The weight is placed under the current mount before BeginDrop, which has no effect
        // unless the state is Stowed.
        weight.position = RopeStart - Eye;
        previousMount = RopeStart;
        BeginDrop();
    }
    private void Update()
    {
        if (!initialized || !view.IsValid()) return; CheckOwner();
        // Any client may press the key. The request is allowed when AttachedSeat returns 0 for the
        // player, or when the player is the creator, is not attached and is within 4.5 units. It
        // carries the player's ZDO id, and the owner decides in OnToggle.
        if (BepInExPlugin.Pressed(BepInExPlugin.BalloonAnchorKey.Value, ref toggleHeld))
        {
            Player player = Player.m_localPlayer;
            if (player && !BepInExPlugin.InputBlocked() && (flight.AttachedSeat(player) == 0 || flight.Creator == player.GetPlayerID() && (!player.IsAttached() && Vector3.Distance(player.transform.position, transform.position) < 4.5f)))
            {
                ZNetView playerView = player.GetComponent<ZNetView>();
                if (playerView && playerView.IsValid()) view.InvokeRPC(ToggleRpc, playerView.GetZDO().m_uid);
            }
        }
        // Non-owners simulate nothing. While dropping or retracting they ease toward the stored
        // position by 1 - e^(-18·dt), about 26% of the gap per frame at 60 fps, because the stored
        // value only changes every 0.1 second sync.
        if (!owner)
        {
            ReadState(); Vector3 expected = state.Mode == BalloonAnchorMode.Stowed ? RopeStart - Eye : pinnedPosition;
            if (state.Mode == BalloonAnchorMode.Latched)
            {
                ResolveTarget();
                if (targetTransform) expected = targetTransform.TransformPoint(targetLocal);
            }
            weight.position = state.Mode == BalloonAnchorMode.Dropping || state.Mode == BalloonAnchorMode.Retracting ? Vector3.Lerp(weight.position, expected, 1f - Mathf.Exp(-18f * Time.deltaTime)) : expected;
        }
    }
    /// <summary>
    /// Runs on every receiver, but only the owner acts. It checks permission, ignores toggles
    /// within 0.4 s and remembers the sender for the latch notice. Stowed drops; other modes
    /// retrieve, and a Retracting anchor stays as it is because Retrieve refuses.
    /// </summary>
    private void OnToggle(long sender, ZDOID player)
    {
        CheckOwner(); if (!owner || !flight.CanOperateAnchor(sender, player) || Time.time - lastToggle < .4f) return;
        lastToggle = Time.time; noticePeer = sender;
        if (state.Mode == BalloonAnchorMode.Stowed) BeginDrop(); else BeginRetrieve();
        view.InvokeRPC(sender, "VV_BalloonNotice", StatusText());
    }
    /// <summary>
    /// Owner-only physics step. The mode blocks run in order, so a mode set by one block is handled
    /// by later blocks in the same tick.
    /// </summary>
    private void FixedUpdate()
    {
        if (!initialized || !view.IsValid()) return; CheckOwner(); if (!owner) return;
        if (Time.time >= nextPlayerIgnore)
        {
            // Player colliders are re-ignored once a second, so players loaded after the drop do
            // not collide with the weight.
            nextPlayerIgnore = Time.time + 1f;
            foreach (Player player in Player.GetAllPlayers()) foreach (Collider collider in player.GetComponentsInChildren<Collider>()) Physics.IgnoreCollision(hitbox, collider);
        }
        if (state.Mode == BalloonAnchorMode.Dropping)
        {
            // The sphere is swept along the path the body moved since the last tick, so a fast
            // weight that passed through a surface still latches at the nearest valid hit. For
            // example, a travel of 3 down with a hit at distance 1.8 places the weight 1.8 below
            // sweepFrom.
            Vector3 travel = weight.position - sweepFrom;
            if (travel.sqrMagnitude > .00001f)
            {
                RaycastHit[] hits = Physics.SphereCastAll(sweepFrom + hitbox.center, hitbox.radius, travel.normalized, travel.magnitude, WorldMask, QueryTriggerInteraction.Ignore);
                RaycastHit nearest = default; float nearestDistance = float.MaxValue;
                foreach (RaycastHit hit in hits) if (CanLatch(hit.collider) && hit.distance < nearestDistance) { nearest = hit; nearestDistance = hit.distance; }
                if (nearestDistance < float.MaxValue) { weight.position = sweepFrom + travel.normalized * nearestDistance; Touch(nearest.collider); }
            }
            sweepFrom = weight.position;
            // While falling the rope only pays out, never shortens. After 45 s of falling or 600
            // units of rope the anchor is pulled back.
            state.PayOut(Vector3.Distance(RopeStart, RopeEnd), Time.fixedDeltaTime);
            if (state.FallTime > 45f || state.RopeLength > 600f) BeginRetrieve();
        }
        if (state.Mode == BalloonAnchorMode.Latched)
        {
            ResolveTarget();
            // A latch is lost when the networked target's ZDO is gone, or when a local non-terrain
            // target's collider is destroyed; the weight then falls again from rest.
            bool lost = targetId != ZDOID.None ? ZDOMan.instance.GetZDO(targetId) == null : trackLocalTarget && !targetCollider && !targetTerrain;
            if (lost)
            {
                RemoveTether(); state.Unlatch(); targetId = ZDOID.None; targetTransform = null; targetCollider = null; trackLocalTarget = false;
                SetFalling(true); weight.linearVelocity = Vector3.zero; Publish(true);
            }
            else
            {
                // Re-pinning every tick makes the weight follow a moving target, and the joint
                // then drags the balloon along with it.
                if (targetTransform) pinnedPosition = targetTransform.TransformPoint(targetLocal);
                weight.MovePosition(pinnedPosition); CreateTether();
            }
        }
        if (state.Mode == BalloonAnchorMode.Retracting)
        {
            // The weight first moves with the mount's displacement since the last tick, then
            // closes at 12 units per second. Rope length tracks the distance, and the anchor stows
            // below 0.16.
            Vector3 advanced = weight.position + (RopeStart - previousMount);
            weight.position = Vector3.MoveTowards(advanced, RopeStart - Eye, 12f * Time.fixedDeltaTime);
            state.Reel(Vector3.Distance(RopeStart, RopeEnd));
            if (Vector3.Distance(RopeStart, RopeEnd) < .16f) { state.Stow(); Publish(true); }
        }
        // previousMount records this tick's mount for the next retract step, and Publish(false)
        // sends a throttled update every tick.
        if (state.Mode == BalloonAnchorMode.Stowed) weight.position = RopeStart - Eye; previousMount = RopeStart; Publish(false);
    }
    /// <summary>
    /// Accepts solid colliders on WorldMask layers that are not the balloon's own and do not belong
    /// to a Character.
    /// </summary>
    private bool CanLatch(Collider collider) => collider && collider != hitbox && !collider.isTrigger && (WorldMask & (1 << collider.gameObject.layer)) != 0 && !collider.transform.IsChildOf(transform) && !collider.GetComponentInParent<Character>();
    /// <summary>
    /// Called from the sweep and from collisions. It latches only for the owner while Dropping, so
    /// repeated collision calls after a latch do nothing. A collider whose parents hold a valid
    /// ZNetView is stored by ZDO id; otherwise the collider's own transform is used.
    /// </summary>
    internal void Touch(Collider collider)
    {
        if (!owner || !CanLatch(collider) || !state.Latch(Vector3.Distance(RopeStart, RopeEnd))) return;
        weight.linearVelocity = Vector3.zero; weight.angularVelocity = Vector3.zero; SetFalling(false);
        pinnedPosition = weight.position; targetCollider = collider; trackLocalTarget = true;
        targetTerrain = collider.GetComponentInParent<Heightmap>() != null;
        ZNetView netView = collider.GetComponentInParent<ZNetView>();
        if (netView && netView.IsValid()) { targetId = netView.GetZDO().m_uid; targetTransform = netView.transform; }
        else { targetId = ZDOID.None; targetTransform = collider.transform; }
        targetLocal = targetTransform.InverseTransformPoint(pinnedPosition); CreateTether(); Publish(true);
        // The notice goes to the last toggler. noticePeer stays 0 until a toggle arrives, so the
        // first automatic drop sends none.
        if (noticePeer != 0) view.InvokeRPC(noticePeer, "VV_BalloonNotice", "Якорь закреплён. Верёвка: " + state.RopeLength.ToString("0.0") + " м");
    }
    /// <summary>
    /// The networked target's transform is null unless its instance is loaded. For an owner latched
    /// with neither an id nor local tracking, as after ReadState on a new owner, it searches around
    /// the pin for a collider to rebind to.
    /// </summary>
    private void ResolveTarget()
    {
        if (targetId != ZDOID.None) { GameObject target = ZNetScene.instance ? ZNetScene.instance.FindInstance(targetId) : null; targetTransform = target ? target.transform : null; }
        if (owner && !targetTransform && !trackLocalTarget && targetId == ZDOID.None && state.Mode == BalloonAnchorMode.Latched)
        {
            foreach (Collider collider in Physics.OverlapSphere(pinnedPosition + hitbox.center, hitbox.radius + .1f, WorldMask, QueryTriggerInteraction.Ignore))
                if (CanLatch(collider)) { targetCollider = collider; trackLocalTarget = true; targetTransform = collider.transform; targetLocal = targetTransform.InverseTransformPoint(pinnedPosition); return; }
        }
    }
    /// <summary>
    /// The joint sits on the balloon and is connected to the weight. It caps the distance from
    /// Mount to Eye at the rope length with no spring, so the rope is slack until taut. It is built
    /// once per latch, and its length is fixed when it is created.
    /// </summary>
    private void CreateTether()
    {
        if (tether || !owner || state.Mode != BalloonAnchorMode.Latched) return;
        tether = gameObject.AddComponent<ConfigurableJoint>();
        tether.autoConfigureConnectedAnchor = false; tether.connectedBody = weight; tether.anchor = Mount; tether.connectedAnchor = Eye;
        tether.xMotion = tether.yMotion = tether.zMotion = ConfigurableJointMotion.Limited;
        tether.angularXMotion = tether.angularYMotion = tether.angularZMotion = ConfigurableJointMotion.Free;
        tether.linearLimit = new SoftJointLimit { limit = state.RopeLength, contactDistance = .02f };
        tether.linearLimitSpring = new SoftJointLimitSpring { spring = 0f, damper = 0f };
        tether.projectionMode = JointProjectionMode.PositionAndRotation; tether.projectionDistance = .1f; tether.enableCollision = false;
        tether.enablePreprocessing = true; balloon.WakeUp();
    }
    private void RemoveTether()
    {
        // Destroy takes effect at the end of the frame, so the axes are freed first to stop the
        // joint from pulling in the meantime.
        if (!tether) return; tether.xMotion = tether.yMotion = tether.zMotion = ConfigurableJointMotion.Free;
        Destroy(tether); tether = null;
    }
    private void Publish(bool force)
    {
        // Unforced writes go out at most once per 0.1 s. Mode changes force a write so other
        // clients see them without delay.
        if (!owner || !view.IsValid() || !force && Time.time < nextSync) return; nextSync = Time.time + .1f;
        ZDO z = view.GetZDO();
        z.Set(Prefix + "Position", weight.position);
        z.Set(Prefix + "Velocity", weight.isKinematic ? Vector3.zero : weight.linearVelocity);
        z.Set(Prefix + "Length", state.RopeLength);
        z.Set(Prefix + "Target", targetId);
        z.Set(Prefix + "Local", targetLocal);
        z.Set(Prefix + "Terrain", targetTerrain);
        z.Set(Prefix + "Mode", (int)state.Mode);
    }
    private void LateUpdate()
    {
        // The rope sags in a sine shape with sag = min(3, 0.55·√(slack·distance)). For example, a
        // 10 rope over a distance of 9 gives √9·0.55 = 1.65, and a taut rope is drawn straight.
        if (!rope || !weight) return; Vector3 start = RopeStart, end = RopeEnd; float currentDistance = Vector3.Distance(start, end);
        float slack = Mathf.Max(0f, state.RopeLength - currentDistance);
        float sag = Mathf.Min(3f, Mathf.Sqrt(slack * Mathf.Max(currentDistance, .1f)) * .55f);
        for (int index = 0; index < rope.positionCount; index++)
        {
            float t = index / (float)(rope.positionCount - 1);
            rope.SetPosition(index, Vector3.Lerp(start, end, t) - Vector3.up * (Mathf.Sin(t * Mathf.PI) * sag));
        }
    }
    internal string StatusText()
    {
        string mode = state.Mode == BalloonAnchorMode.Latched ? "закреплён" : state.Mode == BalloonAnchorMode.Dropping ? "опускается" : state.Mode == BalloonAnchorMode.Retracting ? "поднимается" : "поднят";
        return "Якорь [" + BepInExPlugin.BalloonAnchorKey.Value + "]: " + mode;
    }
    private void OnDestroy() { RemoveTether(); if (weightObject) Destroy(weightObject); }
}

/// <summary>
/// OnCollisionStay gives a contact that did not latch on entry another chance on each physics step.
/// </summary>
public sealed class BalloonAnchorContact : MonoBehaviour
{
    internal BalloonAnchor Anchor;
    private void OnCollisionEnter(Collision collision) { if (Anchor) Anchor.Touch(collision.collider); }
    private void OnCollisionStay(Collision collision) { if (Anchor) Anchor.Touch(collision.collider); }
}

/// <summary>
/// Transitions are Stowed→Dropping, Dropping→Latched, Latched→Dropping, Dropping or
/// Latched→Retracting, and any mode→Stowed. The guarded methods ignore calls made from other modes.
/// </summary>
internal sealed class BalloonAnchorState
{
    internal BalloonAnchorMode Mode { get; private set; } = BalloonAnchorMode.Stowed;
    internal float RopeLength { get; private set; }
    internal float FallTime { get; private set; }

    private static float Length(float value)
    {
        // Non-finite values become 0.15, and others are clamped to [0.15, 1000]; for example 1200
        // becomes 1000 and -3 becomes 0.15.
        if (float.IsNaN(value) || float.IsInfinity(value)) return .15f;
        return Math.Max(.15f, Math.Min(1000f, value));
    }
    internal void Restore(int mode, float length)
    {
        // Modes outside 0..3 fall back to the enum's 0 value. FallTime is not stored, so a new
        // owner's fall timeout starts over.
        Mode = (BalloonAnchorMode)(mode >= 0 && mode <= 3 ? mode : 0); RopeLength = Length(length); FallTime = 0f;
    }
    internal bool Drop(float distance)
    {
        if (Mode != BalloonAnchorMode.Stowed) return false;
        Mode = BalloonAnchorMode.Dropping; RopeLength = Length(distance); FallTime = 0f; return true;
    }
    internal void PayOut(float distance, float dt)
    { if (Mode == BalloonAnchorMode.Dropping) { RopeLength = Math.Max(RopeLength, Length(distance)); FallTime += Math.Max(0f, dt); } }
    internal bool Latch(float distance)
    { if (Mode != BalloonAnchorMode.Dropping) return false; RopeLength = Math.Max(RopeLength, Length(distance)); Mode = BalloonAnchorMode.Latched; return true; }
    internal bool Retrieve()
    { if (Mode != BalloonAnchorMode.Dropping && Mode != BalloonAnchorMode.Latched) return false; Mode = BalloonAnchorMode.Retracting; return true; }
    internal void Reel(float distance)
    { if (Mode == BalloonAnchorMode.Retracting) RopeLength = Length(distance); }
    internal void Unlatch()
    { if (Mode == BalloonAnchorMode.Latched) { Mode = BalloonAnchorMode.Dropping; FallTime = 0f; } }
    internal void Stow()
    { Mode = BalloonAnchorMode.Stowed; RopeLength = .15f; FallTime = 0f; }
}

internal static class BalloonAnchorVisual
{
    /// <summary>
    /// Each mesh is built once and shared by every anchor.
    /// </summary>
    private static Mesh mesh;
    private static Mesh bracket;
    internal static void BuildMount(GameObject root)
    {
        if (!bracket)
        {
            List<Vector3> vertices = new List<Vector3>(); List<int> triangles = new List<int>();
            // Two struts of different radius meet at Mount, so the rope starts at the bracket's
            // tip.
            Cylinder(vertices, triangles, new Vector3(1.77f, .91f, -1.15f), BalloonAnchor.Mount, .055f);
            Cylinder(vertices, triangles, new Vector3(1.77f, .40f, -1.15f), BalloonAnchor.Mount, .042f);
            bracket = new Mesh { name = "Hrafn_anchor_bracket" };
            bracket.SetVertices(vertices); bracket.SetTriangles(triangles, 0); bracket.RecalculateNormals(); bracket.RecalculateBounds(); BalloonModel.Own(bracket);
        }
        GameObject mount = new GameObject("Hrafn_anchor_bracket"); mount.transform.SetParent(root.transform, false);
        mount.AddComponent<MeshFilter>().sharedMesh = bracket; MeshRenderer renderer = mount.AddComponent<MeshRenderer>();
        if (BalloonModel.Materials.TryGetValue("Forged iron", out Material material))
            renderer.sharedMaterial = material;
    }
    internal static void Build(GameObject root)
    {
        if (!mesh)
        {
            List<Vector3> vertices = new List<Vector3>(); List<int> triangles = new List<int>();
            // Shank first, then twelve short segments at 30° steps that trace a ring of radius
            // 0.12 around y 0.36, then a crossbar and four three-segment arms 90° apart.
            Cylinder(vertices, triangles, new Vector3(0f, -.26f, 0f), new Vector3(0f, .33f, 0f), .065f);
            for (int index = 0; index < 12; index++)
            {
                float angle = index * Mathf.PI / 6f, next = (index + 1) * Mathf.PI / 6f;
                Cylinder(vertices, triangles, new Vector3(Mathf.Cos(angle) * .12f, .36f + Mathf.Sin(angle) * .12f, 0f), new Vector3(Mathf.Cos(next) * .12f, .36f + Mathf.Sin(next) * .12f, 0f), .032f);
            }
            Cylinder(vertices, triangles, new Vector3(-.28f, .20f, 0f), new Vector3(.28f, .20f, 0f), .045f);
            for (int arm = 0; arm < 4; arm++)
            {
                Vector3 outward = new Vector3(Mathf.Cos(arm * Mathf.PI / 2f), 0f, Mathf.Sin(arm * Mathf.PI / 2f));
                Cylinder(vertices, triangles, Vector3.down * .24f, outward * .26f - Vector3.up * .16f, .055f);
                Cylinder(vertices, triangles, outward * .26f - Vector3.up * .16f, outward * .36f + Vector3.up * .03f, .070f);
                Cylinder(vertices, triangles, outward * .36f + Vector3.up * .03f, outward * .26f + Vector3.up * .11f, .065f);
            }
            mesh = new Mesh { name = "Hrafn_forged_anchor" };
            mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds(); BalloonModel.Own(mesh);
        }
        root.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = root.AddComponent<MeshRenderer>();
        if (BalloonModel.Materials.TryGetValue("Forged iron", out Material material))
            renderer.sharedMaterial = material;
    }
    /// <summary>
    /// Each call appends an eight-sided tube: two rings of 8 vertices, 16 side triangles and two
    /// caps of 6 fan triangles. When the axis is near vertical, its cross product with up is too
    /// small, so right is used instead; for example, an axis of (0,1,0) gives a zero vector.
    /// </summary>
    private static void Cylinder(List<Vector3> vertices, List<int> triangles, Vector3 a, Vector3 b, float radius)
    {
        Vector3 axis = (b - a).normalized; Vector3 sideA = Vector3.Cross(axis, Vector3.up);
        if (sideA.sqrMagnitude < .01f) sideA = Vector3.Cross(axis, Vector3.right);
        sideA.Normalize(); Vector3 sideB = Vector3.Cross(axis, sideA); int first = vertices.Count;
        for (int ring = 0; ring < 2; ring++) for (int step = 0; step < 8; step++)
                vertices.Add((ring == 0 ? a : b) + radius * (Mathf.Cos(step * Mathf.PI / 4f) * sideA + Mathf.Sin(step * Mathf.PI / 4f) * sideB));
        for (int step = 0; step < 8; step++)
        {
            int next = (step + 1) % 8;
            triangles.AddRange(new[] { first + step, first + next, first + next + 8, first + step, first + next + 8, first + step + 8 });
            if (step > 0 && step < 7) triangles.AddRange(new[] { first, first + step + 1, first + step, first + 8, first + step + 8, first + step + 9 });
        }
    }
}
