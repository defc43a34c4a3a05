// Valheim stand-in (plain): networking with one local peer (ZDOID, ZDO, ZDOMan, ZPackage, ZNetScene, ZNetView, ZSyncTransform).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0, 0);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID o && this == o;
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }
    public ZDOID m_uid;
    readonly ZDOMan m_man;
    readonly string m_prefab;
    readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    long m_owner;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    internal bool m_valid = true;

    internal ZDO(ZDOMan man, ZDOID uid, Vector3 position, string prefab) { m_man = man; m_uid = uid; m_position = position; m_prefab = prefab; }
    public string GetPrefabName() => m_prefab;
    public bool IsValid() => m_valid;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == m_man.GetSessionID();
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, string value) => m_values[name] = value;
    public void Set(string name, Vector3 value) => m_values[name] = value;
    public void Set(string name, ZDOID value) => m_values[name] = value;
    T Get<T>(string name, T defaultValue) => m_values.TryGetValue(name, out var v) && v is T t ? t : defaultValue;
    public long GetLong(string name, long defaultValue = 0) => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name, defaultValue);
    public ZDOID GetZDOID(string name) => Get(name, ZDOID.None);
}

public class ZDOMan
{
    public static ZDOMan instance;
    readonly long m_sessionID;
    uint m_nextUid = 1;
    readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long localPeerId) { m_sessionID = localPeerId; instance = this; }
    public long GetSessionID() => m_sessionID;
    public ZDO CreateNewZDO(Vector3 position, string prefab)
    {
        var zdo = new ZDO(this, new ZDOID(m_sessionID, m_nextUid++), position, prefab);
        zdo.SetOwner(m_sessionID);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out var zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) { zdo.m_valid = false; m_objects.Remove(zdo.m_uid); }

    static (int, int) Sector(ZDO zdo) => (Mathf.FloorToInt(zdo.GetPosition().x / 64f), Mathf.FloorToInt(zdo.GetPosition().z / 64f));
    // One 64 m sector per call, in a fixed order; true once every sector has been visited.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        var sectors = m_objects.Values.Select(Sector).Distinct().OrderBy(s => s.Item1).ThenBy(s => s.Item2).ToList();
        if (index < sectors.Count)
        {
            var sector = sectors[index++];
            zdos.AddRange(m_objects.Values.Where(z => z.GetPrefabName() == prefab && Sector(z) == sector));
        }
        return index >= sectors.Count;
    }
}

public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_stream.Write(data, 0, data.Length); m_stream.Position = 0; }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }
    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal static readonly Dictionary<ZDOID, ZNetView> s_instances = new Dictionary<ZDOID, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public GameObject FindInstance(ZDOID id) => s_instances.TryGetValue(id, out var view) && view && view.IsValid() ? view.gameObject : null;
    public void Destroy(GameObject go)
    {
        foreach (var container in go.GetComponentsInChildren<Container>()) container.OnDestroyed();
        var view = go.GetComponent<ZNetView>();
        if (view && view.IsValid() && view.GetZDO().IsOwner()) ZDOMan.instance.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    public bool m_persistent;
    public ZDO.ObjectType m_type;
    public bool m_distant;
    ZDO m_zdo;
    readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    void Awake()
    {
        if (ZDOMan.instance == null) return;
        // Every view gets a fresh ZDO on Awake in this stub, while the game binds a view spawned
        // for an existing ZDO to that ZDO.
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.Replace("(Clone)", ""));
        m_zdo.SetRotation(transform.rotation);
        ZNetScene.s_instances[m_zdo.m_uid] = this;
    }
    void OnDestroy() { if (m_zdo != null && ZNetScene.s_instances.TryGetValue(m_zdo.m_uid, out var v) && v == this) ZNetScene.s_instances.Remove(m_zdo.m_uid); }
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.instance.GetSessionID()); }

    public void Register(string name, Action<long> f) => m_functions[name] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, a) => f(s, (T)a[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (s, a) => f(s, (T)a[0], (U)a[1]);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]);
    public void InvokeRPC(string method, params object[] args) => InvokeRPC(Everybody, method, args);
    // One local peer: the call runs at once, sent by the local peer; another target reaches nobody.
    public void InvokeRPC(long targetPeer, string method, params object[] args)
    {
        var self = ZDOMan.instance.GetSessionID();
        if ((targetPeer == Everybody || targetPeer == self) && m_functions.TryGetValue(method, out var f)) f(self, args);
    }
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true, m_syncRotation = true, m_syncBodyVelocity;
    ZNetView m_nview;
    void Awake() => m_nview = GetComponent<ZNetView>();
    /// <summary>
    /// m_syncBodyVelocity is never read here, while the game also syncs a rigidbody's velocity when
    /// that flag is set.
    /// </summary>
    void LateUpdate()
    {
        if (!m_nview || !m_nview.IsOwner()) return;
        if (m_syncPosition) m_nview.GetZDO().SetPosition(transform.position);
        if (m_syncRotation) m_nview.GetZDO().SetRotation(transform.rotation);
    }
}
