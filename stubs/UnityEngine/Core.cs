// Stand-in for Unity (UnityEngine): a plain object model, lifecycle and frame loop written for this
// project's tests and example. It is not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string objectName = "";
        internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        /// <summary>
        /// Gives the short type name, as in "Ground (GameObject)"; Unity gives the full one, as in
        /// "Ground (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";
        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Outside Engine.Frame this destroys at once; Unity always defers destruction until after
        /// the current update loop.
        /// </summary>
        public static void Destroy(Object obj) { if (obj) Engine.Destroy(obj); }
        /// <summary>
        /// The delay is ignored and destruction follows as in Destroy(obj); Unity waits the given
        /// seconds first.
        /// </summary>
        public static void Destroy(Object obj, float delay) => Destroy(obj);
        /// <summary>
        /// Does nothing here; Unity moves the object to a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        public static T Instantiate<T>(T original) where T : Object => Engine.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object
            => Engine.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Engine.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => Engine.Clone(original, parent, true, position, rotation);
        /// <summary>
        /// sortMode is ignored, so InstanceID gives no ordering here, unlike Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => Engine.Live().SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public enum FindObjectsSortMode { None, InstanceID }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    /// <summary>
    /// Only one required type is held here; Unity's attribute also takes two or three types in one
    /// use.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool asset, activeFlag = true;
        public int layer;
        public Transform transform { get; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = new Transform(); transform.owner = this; components.Add(transform);
            Engine.objects.Add(this);
            foreach (var type in types) AddComponent(type);
        }
        internal static GameObject NewAsset(string name) => new GameObject(name) { asset = true };
        public GameObject gameObject => this;
        public bool activeSelf => activeFlag;
        public bool activeInHierarchy => activeFlag && !destroyed &&
            (transform.parent is null ? !asset : transform.parent.owner.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (value == activeFlag) return;
            bool was = activeInHierarchy; activeFlag = value;
            Engine.ActivationChanged(this, was);
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(need.m_Type0) is null) AddComponent(need.m_Type0);
            var component = (Component)Activator.CreateInstance(type, true);
            component.owner = this; components.Add(component);
            if (activeInHierarchy && component is Behaviour behaviour) Engine.Wake(behaviour);
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.owner.activeInHierarchy && !t.owner.asset) return;
                found.AddRange(t.owner.components.OfType<T>());
                foreach (var child in t.children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
        /// <summary>
        /// includeInactive is ignored and inactive objects are searched too; Unity skips inactive
        /// objects unless includeInactive is true.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t is object; t = t.parent)
            {
                var found = t.owner.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool enabledFlag = true;
        internal bool awake, started;
        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (value == enabledFlag) return;
                enabledFlag = value;
                if (awake && owner.activeInHierarchy) Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabledFlag && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Starts and runs the first step even when the object is inactive, and the next frame ends
        /// it; Unity refuses, logs an error and returns null for an inactive object.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = this };
            coroutine.stack.Push(routine);
            Engine.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        object waitingOn;
        /// <summary>
        /// A yielded value that is not an AsyncOperation, Coroutine or IEnumerator is never waited
        /// on: the routine resumes at the next frame's coroutine pass, after Update; Unity's yield
        /// instructions such as WaitForSeconds or WaitForEndOfFrame keep their own timing.
        /// </summary>
        internal bool Ready() => waitingOn switch
        {
            AsyncOperation operation => operation.isDone,
            Coroutine other => other.done,
            _ => true
        };
        internal void Step()
        {
            while (!done && stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Engine.Report(owner, "coroutine", e); done = true; return; }
                if (!more) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                waitingOn = top.Current;
                return;
            }
            done = true;
        }
    }

    public class AsyncOperation
    {
        /// <summary>
        /// Always true here, so a yielded operation resumes the next frame; Unity's turns true only
        /// when the work completes.
        /// </summary>
        public virtual bool isDone => true;
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        internal Transform() { }

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform is null ? this : parentTransform.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (newParent == parentTransform) return;
            Vector3 p = position; Quaternion r = rotation; Vector3 s = lossyScale;
            bool was = owner.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = p; rotation = r;
                var ps = newParent is null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
            }
            Engine.ActivationChanged(owner, was);
        }
        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 lossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform is null ? local : parentTransform.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (parentTransform is object) point = parentTransform.InverseTransformPoint(point);
            var v = Quaternion.Inverse(localRotation) * (point - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t is null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform other)
        {
            for (var t = this; t is object; t = t.parentTransform) if (ReferenceEquals(t, other)) return true;
            return false;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// A fixed step here, matching Engine.Frame's advance of Time.time; Unity measures each
        /// frame's real duration.
        /// </summary>
        public static float deltaTime => 0.02f;
        public static float fixedDeltaTime => 0.02f;
        /// <summary>
        /// Equals game time here; Unity counts real seconds since startup.
        /// </summary>
        public static float realtimeSinceStartup => time;
        /// <summary>
        /// Stored but never applied by Engine.Frame; Unity scales time and deltaTime by it.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
    }

    public static class Application
    {
        /// <summary>
        /// A fixed string here; Unity reports the running engine's version.
        /// </summary>
        public static string unityVersion => "2022.3.62f1";
    }

    /// <summary>The engine's loop, for the host (example/) and tests only.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static bool inFrame;

        public static IEnumerable<GameObject> Roots() =>
            objects.Where(g => !g.destroyed && !g.asset && g.transform.parent is null).ToList();
        internal static IEnumerable<GameObject> Live() => objects.Where(g => g.activeInHierarchy).ToList();

        public static void Frame(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                Time.time += 0.02f;
                inFrame = true;
                try
                {
                    // FixedUpdate and the physics step run exactly once per frame here; Unity runs
                    // them zero or more times per frame to keep pace with fixedDeltaTime.
                    Broadcast("FixedUpdate");
                    Physics.Step(Time.fixedDeltaTime);
                    Broadcast("Update");
                    foreach (var c in coroutines.ToList())
                        if (!c.done && (!c.owner || !c.owner.gameObject.activeInHierarchy)) c.done = true;
                        else if (!c.done && c.Ready()) c.Step();
                    coroutines.RemoveAll(c => c.done);
                    Broadcast("LateUpdate");
                }
                finally { inFrame = false; }
                foreach (var o in pendingDestroy.ToList()) DestroyNow(o);
                pendingDestroy.Clear();
            }
        }

        public static void Reset()
        {
            foreach (var g in objects.Where(g => !g.destroyed && g.transform.parent is null).ToList()) DestroyNow(g);
            objects.Clear(); coroutines.Clear(); pendingDestroy.Clear();
            Physics.ignored.Clear();
        }

        static IEnumerable<Behaviour> Running() => Live().SelectMany(g => g.components).OfType<Behaviour>()
            .Where(b => b.enabled && b.awake && !b.destroyed).ToList();

        static void Broadcast(string message)
        {
            foreach (var b in Running().Where(b => !b.started)) { b.started = true; Send(b, "Start"); }
            foreach (var b in Running()) if (b.isActiveAndEnabled) Send(b, message);
        }

        internal static void Send(Behaviour target, string message)
        {
            if (!(target is MonoBehaviour)) return;
            var type = target.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Report(target, message, e.InnerException); }
        }

        internal static void Report(Object target, string where, Exception e) =>
            System.Console.Error.WriteLine("Exception in " + target?.GetType().Name + "." + where + ": " + e);

        internal static void Wake(Behaviour b)
        {
            if (!b.awake) { b.awake = true; Send(b, "Awake"); }
            if (b.enabled && !b.destroyed && b.owner.activeInHierarchy) Send(b, "OnEnable");
        }

        static IEnumerable<GameObject> Tree(GameObject root)
        {
            yield return root;
            foreach (var child in root.transform.children.ToList())
                foreach (var g in Tree(child.owner)) yield return g;
        }

        internal static void ActivationChanged(GameObject root, bool wasActive)
        {
            bool now = root.activeInHierarchy;
            if (now == wasActive) return;
            foreach (var g in Tree(root))
                if (g.activeInHierarchy == now)
                    foreach (var b in g.components.OfType<Behaviour>().ToList())
                        if (now) Wake(b);
                        else if (b.awake && b.enabled) Send(b, "OnDisable");
        }

        internal static void Destroy(Object o)
        {
            if (inFrame) { if (!pendingDestroy.Contains(o)) pendingDestroy.Add(o); }
            else DestroyNow(o);
        }

        static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            switch (o)
            {
                case GameObject g:
                    foreach (var part in Tree(g).ToList())
                        foreach (var c in part.components.ToList()) if (!(c is Transform)) DestroyNow(c);
                    g.transform.parent?.children.Remove(g.transform);
                    foreach (var part in Tree(g).ToList()) { part.destroyed = true; part.transform.destroyed = true; objects.Remove(part); }
                    break;
                case Transform t: DestroyNow(t.owner); break;
                case Component c:
                    if (c is Behaviour b && b.awake)
                    {
                        if (b.enabled && c.owner.activeInHierarchy) Send(b, "OnDisable");
                        Send(b, "OnDestroy");
                    }
                    c.destroyed = true; c.owner.components.Remove(c);
                    break;
                default: o.destroyed = true; break;
            }
        }

        internal static T Clone<T>(T original, Transform parent, bool stays, Vector3? position, Quaternion? rotation) where T : Object
        {
            var source = original is Component sc ? sc.gameObject : original as GameObject;
            if (source is null) throw new ArgumentException("Only GameObjects and components can be instantiated.");
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            GameObject Build(GameObject from, Transform into)
            {
                var to = new GameObject(from.name) { layer = from.layer, activeFlag = into is null ? false : from.activeFlag };
                if (into is object) to.transform.SetParent(into, false);
                to.transform.localPosition = from.transform.localPosition;
                to.transform.localRotation = from.transform.localRotation;
                to.transform.localScale = from.transform.localScale;
                map[from] = to; map[from.transform] = to.transform;
                foreach (var c in from.components)
                {
                    if (c is Transform) continue;
                    var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                    copy.owner = to; to.components.Add(copy);
                    map[c] = copy; pairs.Add((c, copy));
                }
                foreach (var child in from.transform.children) Build(child.owner, to.transform);
                return to;
            }
            var clone = Build(source, null);
            clone.name = source.name + "(Clone)";
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            if (parent is object) clone.transform.SetParent(parent, false);
            if (position.HasValue) { clone.transform.position = position.Value; clone.transform.rotation = rotation.Value; }
            else if (stays && parent is object)
            {
                clone.transform.position = source.transform.position;
                clone.transform.rotation = source.transform.rotation;
            }
            clone.SetActive(source.activeFlag);
            return (T)map[original];
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour fb) ((Behaviour)to).enabled = fb.enabled;
            bool script = from is MonoBehaviour;
            for (var t = from.GetType(); t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && (!script || f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized)
                        f.SetValue(to, CopyValue(f.GetValue(from), map, 0));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _: return value;
                case Array array:
                    var copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                    return copy;
            }
            var type = value.GetType();
            if (depth > 8 || type.IsPrimitive || type.IsEnum) return value;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value) list.Add(CopyValue(item, map, depth + 1));
                return list;
            }
            // A field holding a reference of a type not marked Serializable ends up sharing the
            // original's object here; Unity does not copy such a field, so a clone keeps the value
            // its own initialisation gives.
            if (!type.IsValueType && !type.IsSerializable) return value;
            var result = type.IsValueType ? value : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                f.SetValue(result, CopyValue(f.GetValue(value), map, depth + 1));
            return result;
        }
    }
}
