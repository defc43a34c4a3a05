// Stand-in for Unity (UnityEngine): plain physics on axis-aligned collider bounds, layers and keys, written
// for this project's tests and example. It is not the real engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct LayerMask
    {
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            // These layer names, including those from 8 up, are fixed in this stub, unlike Unity,
            // which reads the names of layers 8 and up from the project's tag manager settings.
            var fixedLayers = new[] { (0, "Default"), (1, "TransparentFX"), (2, "Ignore Raycast"), (4, "Water"), (5, "UI"),
                (8, "effect"), (9, "character"), (10, "piece"), (11, "terrain"), (12, "item"), (13, "ghost"),
                (14, "character_trigger"), (15, "static_solid"), (16, "piece_nonsolid"), (17, "character_ghost"),
                (18, "hitbox"), (19, "skybox"), (20, "Default_small"), (21, "WaterVolume"), (22, "weapon"),
                (23, "blocker"), (24, "pathblocker"), (25, "viewblock"), (26, "character_net"), (27, "character_noenv"),
                (28, "vehicle"), (29, "smoke") };
            foreach (var (layer, name) in fixedLayers) names[layer] = name;
        }
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames) { int layer = NameToLayer(n); if (layer >= 0) mask |= 1 << layer; }
            return mask;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0 = 323, Mouse1, Mouse2
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    [Flags] public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16,
        FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public class Collision
    {
        public Collider collider;
    }

    public class PhysicsMaterial : Object { }

    public abstract class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public PhysicsMaterial sharedMaterial;
        public float contactOffset = 0.01f;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => BoundsAt(transform.position, transform.rotation, transform.lossyScale);
        protected abstract Bounds LocalBounds();
        internal virtual Bounds BoundsAt(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            var local = LocalBounds();
            var result = new Bounds(position + rotation * Vector3.Scale(scale, local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = local.center + Vector3.Scale(local.extents, new Vector3(i % 2 * 2 - 1, i / 2 % 2 * 2 - 1, i / 4 * 2 - 1));
                result.Encapsulate(position + rotation * Vector3.Scale(scale, corner));
            }
            return result;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        protected override Bounds LocalBounds() => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        protected override Bounds LocalBounds() => new Bounds(center, Vector3.one * radius * 2f);
        internal override Bounds BoundsAt(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            float s = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            return new Bounds(position + rotation * Vector3.Scale(scale, center), Vector3.one * radius * 2f * s);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        protected override Bounds LocalBounds() => sharedMesh ? sharedMesh.bounds : new Bounds();
    }

    public class WheelCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, motorTorque, brakeTorque, steerAngle;
        public bool isGrounded { get; internal set; }
        protected override Bounds LocalBounds() => new Bounds(center, Vector3.one * radius * 2f);
        /// <summary>
        /// The pose here has no suspension travel and no wheel spin, unlike Unity, where both
        /// change the returned pose.
        /// </summary>
        public void GetWorldPose(out Vector3 pos, out Quaternion quat)
        {
            pos = transform.TransformPoint(center);
            quat = transform.rotation * Quaternion.Euler(0f, steerAngle, 0f);
        }
        internal Vector3 Forward => transform.rotation * Quaternion.Euler(0f, steerAngle, 0f) * Vector3.forward;
    }

    public class Rigidbody : Component
    {
        public float mass = 1f, linearDamping, angularDamping = 0.05f, maxAngularVelocity = 7f, maxDepenetrationVelocity = 10f;
        public bool useGravity = true, isKinematic;
        /// <summary>
        /// centerOfMass stays at the local origin unless it is set, unlike Unity, which computes it
        /// from the attached colliders.
        /// </summary>
        public Vector3 linearVelocity, angularVelocity, centerOfMass;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public RigidbodyConstraints constraints;
        public int solverIterations = 6, solverVelocityIterations = 1;
        Vector3 force, acceleration, torque, angularAcceleration;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        /// <summary>
        /// Empty in this stub, which has no sleeping bodies to wake.
        /// </summary>
        public void WakeUp() { }
        /// <summary>
        /// Sets the position at once, unlike Unity, which applies it during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => position = p;
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: force += f; break;
                case ForceMode.Acceleration: acceleration += f; break;
                case ForceMode.Impulse: linearVelocity += f / mass; break;
                default: linearVelocity += f; break;
            }
        }
        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: torque += t; break;
                case ForceMode.Acceleration: angularAcceleration += t; break;
                case ForceMode.Impulse: angularVelocity += Inertia(t); break;
                default: angularVelocity += t; break;
            }
        }
        public void AddForceAtPosition(Vector3 f, Vector3 worldPoint, ForceMode mode = ForceMode.Force)
        {
            AddForce(f, mode);
            AddTorque(Vector3.Cross(worldPoint - worldCenterOfMass, f), mode);
        }

        IEnumerable<Collider> Colliders() => GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger);

        // Torque to angular acceleration, with a box inertia from the body's collider bounds in its own space.
        Vector3 Inertia(Vector3 worldTorque)
        {
            var local = new Bounds(centerOfMass, Vector3.one * 0.5f);
            foreach (var c in Colliders())
            {
                var b = c.bounds;
                local.Encapsulate(transform.InverseTransformPoint(b.min));
                local.Encapsulate(transform.InverseTransformPoint(b.max));
            }
            var s = local.size;
            var inertia = new Vector3(s.y * s.y + s.z * s.z, s.x * s.x + s.z * s.z, s.x * s.x + s.y * s.y) * (mass / 12f);
            var t = Quaternion.Inverse(rotation) * worldTorque;
            return rotation * new Vector3(t.x / inertia.x, t.y / inertia.y, t.z / inertia.z);
        }

        /// <summary>
        /// Bodies here meet only colliders without a rigidbody and are only pushed upward, unlike
        /// Unity, which resolves contacts between bodies and in every direction; interpolation,
        /// collision detection mode and solver iterations are never read.
        /// </summary>
        internal void Step(float dt, List<Collider> statics)
        {
            if (isKinematic || !gameObject.activeInHierarchy) { force = acceleration = torque = angularAcceleration = Vector3.zero; return; }
            var wheels = GetComponentsInChildren<WheelCollider>().Where(w => w.enabled).ToList();
            foreach (var w in wheels)
            {
                var b = w.bounds; b.Expand(0.04f);
                w.isGrounded = statics.Any(s => s.bounds.Intersects(b) && !Physics.Ignored(w, s));
                if (!w.isGrounded) continue;
                var forward = Vector3.ProjectOnPlane(w.Forward, Vector3.up).normalized;
                var at = WheelPoint(w);
                AddForceAtPosition(forward * (w.motorTorque / Mathf.Max(w.radius, 0.01f)), at);
                float speed = Vector3.Dot(GetPointVelocity(at), forward);
                if (w.brakeTorque > 0f && Mathf.Abs(speed) > 0f)
                    AddForceAtPosition(-forward * Mathf.Sign(speed) * Mathf.Min(w.brakeTorque / Mathf.Max(w.radius, 0.01f), Mathf.Abs(speed) * mass / wheels.Count / dt), at);
            }
            linearVelocity += ((useGravity ? Physics.gravity : Vector3.zero) + force / mass + acceleration) * dt;
            angularVelocity += (Inertia(torque) + angularAcceleration) * dt;
            force = acceleration = torque = angularAcceleration = Vector3.zero;
            // Grip: each grounded wheel takes away the sideways speed of its point by an impulse there.
            foreach (var w in wheels.Where(w => w.isGrounded))
            {
                var at = WheelPoint(w);
                var side = Vector3.Cross(Vector3.up, Vector3.ProjectOnPlane(w.Forward, Vector3.up)).normalized;
                var arm = at - worldCenterOfMass;
                float resistance = 1f / mass + Vector3.Dot(Vector3.Cross(Inertia(Vector3.Cross(arm, side)), arm), side);
                var impulse = side * (-Vector3.Dot(GetPointVelocity(at), side) / resistance);
                linearVelocity += impulse / mass;
                angularVelocity += Inertia(Vector3.Cross(arm, impulse));
            }
            linearVelocity *= 1f / (1f + linearDamping * dt);
            angularVelocity *= 1f / (1f + angularDamping * dt);
            if (angularVelocity.magnitude > maxAngularVelocity) angularVelocity = angularVelocity.normalized * maxAngularVelocity;
            // Only the rotation flags take effect here; the FreezePosition flags are ignored,
            // unlike Unity, which holds those axes still.
            if ((constraints & RigidbodyConstraints.FreezeRotationX) != 0) angularVelocity.x = 0f;
            if ((constraints & RigidbodyConstraints.FreezeRotationY) != 0) angularVelocity.y = 0f;
            if ((constraints & RigidbodyConstraints.FreezeRotationZ) != 0) angularVelocity.z = 0f;
            position += linearVelocity * dt;
            if (angularVelocity.sqrMagnitude > 0f)
                rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity.normalized) * rotation;
            // A body that sinks into a collider without a rigidbody is pushed back up and loses its downward speed.
            float lift = 0f;
            foreach (var mine in Colliders())
            {
                var b = mine.bounds;
                foreach (var s in statics)
                    if (s.bounds.Intersects(b) && !Physics.Ignored(mine, s)) lift = Mathf.Max(lift, s.bounds.max.y - b.min.y);
            }
            if (lift > 0f) { position += Vector3.up * lift; if (linearVelocity.y < 0f) linearVelocity.y = 0f; }
            foreach (var joint in GetComponents<ConfigurableJoint>()) joint.Hold(this);
        }

        // A wheel pushes at its own place, at the height of the centre of mass.
        Vector3 WheelPoint(WheelCollider w)
        {
            var at = w.transform.TransformPoint(w.center);
            at.y = worldCenterOfMass.y;
            return at;
        }
    }

    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum JointProjectionMode { None, PositionAndRotation }
    public struct SoftJointLimit { public float limit, bounciness, contactDistance; }
    public struct SoftJointLimitSpring { public float spring, damper; }

    public class Joint : Component
    {
        public Rigidbody connectedBody;
        public Vector3 anchor, connectedAnchor;
        public bool autoConfigureConnectedAnchor = true, enableCollision, enablePreprocessing = true;
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion, yMotion, zMotion, angularXMotion, angularYMotion, angularZMotion;
        public SoftJointLimit linearLimit;
        public SoftJointLimitSpring linearLimitSpring;
        public JointProjectionMode projectionMode;
        public float projectionDistance = 0.1f;

        // Three Limited linear motions keep the anchor within linearLimit.limit of the connected body's point:
        // a body past it is moved back and loses its speed away from that point.
        internal void Hold(Rigidbody body)
        {
            // Only the case of all three linear motions Limited is handled in this stub; Locked
            // linear motions, angular motions, limit springs and projection are ignored, unlike
            // Unity, which enforces them.
            if (!connectedBody || xMotion != ConfigurableJointMotion.Limited || yMotion != ConfigurableJointMotion.Limited || zMotion != ConfigurableJointMotion.Limited) return;
            var away = transform.TransformPoint(anchor) - connectedBody.transform.TransformPoint(connectedAnchor);
            if (away.magnitude <= linearLimit.limit) return;
            var outward = away.normalized;
            body.position -= outward * (away.magnitude - linearLimit.limit);
            float speed = Vector3.Dot(body.linearVelocity, outward);
            if (speed > 0f) body.linearVelocity -= outward * speed;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers = true;
        internal static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) { ignored.Add((a, b)); ignored.Add((b, a)); }
            else { ignored.Remove((a, b)); ignored.Remove((b, a)); }
        }
        internal static bool Ignored(Collider a, Collider b) => ignored.Contains((a, b));

        static List<Collider> Live(int mask, QueryTriggerInteraction query) => Engine.Live().SelectMany(g => g.components)
            .OfType<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 &&
                (!c.isTrigger || query == QueryTriggerInteraction.Collide || query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers)).ToList();

        internal static void Step(float dt)
        {
            var statics = Live(~0, QueryTriggerInteraction.Ignore).Where(c => !c.attachedRigidbody).ToList();
            foreach (var body in Engine.Live().SelectMany(g => g.components).OfType<Rigidbody>().ToList()) body.Step(dt, statics);
        }

        // Slab test of a ray against a box; false when the origin is inside or the box is missed.
        static bool Enter(Bounds box, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            if (box.Contains(origin)) return false;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Mathf.Abs(dir[axis]) < 1e-8f)
                {
                    if (origin[axis] < box.min[axis] || origin[axis] > box.max[axis]) return false;
                    continue;
                }
                float a = (box.min[axis] - origin[axis]) / dir[axis], b = (box.max[axis] - origin[axis]) / dir[axis];
                if (a > b) { var swap = a; a = b; b = swap; }
                if (a > near) { near = a; normal = Vector3.zero; normal[axis] = -Mathf.Sign(dir[axis]); }
                far = Mathf.Min(far, b);
            }
            distance = near;
            return near <= far && near >= 0f;
        }

        static RaycastHit[] Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction query, bool initialOverlaps)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Live(mask, query))
            {
                // Colliders are tested by their world bounding boxes, and a sphere cast by a box
                // grown by the radius on each side, unlike Unity, which tests the real shapes.
                var box = c.bounds; var grown = box; grown.Expand(radius * 2f);
                if (radius > 0f && grown.Contains(origin))
                {
                    // Unity returns a zero point for colliders that overlap at the start of a
                    // sphere cast; this stub gives the closest point on the box.
                    if (initialOverlaps) hits.Add(new RaycastHit { collider = c, distance = 0f, point = box.ClosestPoint(origin), normal = -dir });
                    continue;
                }
                if (Enter(grown, origin, dir, out var d, out var n) && d <= maxDistance + 1e-4f)
                    hits.Add(new RaycastHit { collider = c, distance = d, normal = n, point = box.ClosestPoint(origin + dir * d) });
            }
            return hits.ToArray();
        }

        static bool Nearest(RaycastHit[] hits, out RaycastHit hit)
        {
            hit = default;
            if (hits.Length == 0) return false;
            hit = hits.OrderBy(h => h.distance).First();
            return true;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
            => Nearest(RaycastAll(origin, direction, maxDistance, layerMask), out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
            => Nearest(Cast(origin, radius, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal, false), out hitInfo);

        /// <summary>
        /// The test uses the collider's bounding box, not its real shape as in Unity.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Live(layerMask, queryTriggerInteraction).Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
        public static bool CheckSphere(Vector3 position, float radius, int layerMask)
            => OverlapSphere(position, radius, layerMask).Length > 0;
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // The query is the axis-aligned box around the rotated box, so it can report colliders
            // near its corners that Unity's oriented test would not.
            var query = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                query.Encapsulate(center + orientation * Vector3.Scale(halfExtents, new Vector3(i % 2 * 2 - 1, i / 2 % 2 * 2 - 1, i / 4 * 2 - 1)));
            return Live(layerMask, queryTriggerInteraction).Where(c => c.bounds.Intersects(query)).ToArray();
        }

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            // Penetration here comes from bounding boxes and is always along a world axis, unlike
            // Unity, which computes it from the shapes themselves.
            var a = colliderA.BoundsAt(positionA, rotationA, colliderA.transform.lossyScale);
            var b = colliderB.BoundsAt(positionB, rotationB, colliderB.transform.lossyScale);
            direction = Vector3.zero; distance = 0f;
            float best = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float up = b.max[axis] - a.min[axis], down = a.max[axis] - b.min[axis];
                if (up <= 0f || down <= 0f) { direction = Vector3.zero; distance = 0f; return false; }
                if (Mathf.Min(up, down) < best)
                {
                    best = Mathf.Min(up, down);
                    direction = Vector3.zero; direction[axis] = up < down ? 1f : -1f;
                }
            }
            distance = best;
            return true;
        }
    }
}
