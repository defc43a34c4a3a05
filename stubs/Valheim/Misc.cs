// Valheim stand-in (plain): environment, input, pieces, effects, interfaces, version, preferences and Splatform's local user.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    Vector3 m_wind;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public void SetWind(Vector3 wind) => m_wind = wind;
    public Vector3 GetWindForce() => m_wind;
}

public enum LiquidType { Water, Tar, All }

public class Floating : MonoBehaviour
{
    public static float s_waterLevel = -10000f;
    /// <summary>
    /// Tar always gives -10000 and water one global level in this stub, while the game samples
    /// water and tar volumes at the point.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) =>
        type == LiquidType.Tar ? -10000f : s_waterLevel;
}

public class ZInput
{
    public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
    public static bool GetKey(KeyCode key, bool logWarning = true) => Held.Contains(key);
}

public class Heightmap : MonoBehaviour { }

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public void SetCreator(long uid, Splatform.PlatformUserID platformUserID)
    {
        var view = GetComponent<ZNetView>();
        if (view && view.IsOwner()) view.GetZDO().Set("creator", uid);
    }
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }
}

public class ImpactEffect : MonoBehaviour
{
    public EffectList m_hitEffect = new EffectList();
}

public class Version
{
    /// <summary>
    /// Returns a fixed string and ignores its argument, unlike the game, which can add a build hash
    /// when asked.
    /// </summary>
    public static string GetVersionString(bool includeMercurialHash = false) => "0.220.5";
}

public class PlatformPrefs
{
    static readonly Dictionary<string, float> s_floats = new Dictionary<string, float>();
    /// <summary>
    /// Values live only in memory here, unlike the game's preferences, which persist between
    /// sessions.
    /// </summary>
    public static float GetFloat(string key, float defaultValue) => s_floats.TryGetValue(key, out var v) ? v : defaultValue;
    public static void SetFloat(string key, float value) => s_floats[key] = value;
}

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_userID;
        public PlatformUserID(string id) => m_userID = id;
        public override string ToString() => m_userID;
    }
    public class UserProfile { public PlatformUserID PlatformUserID = new PlatformUserID("Local_0"); }
    public class DistributionPlatform { public readonly UserProfile LocalUser = new UserProfile(); }
    public static class PlatformManager { public static readonly DistributionPlatform DistributionPlatform = new DistributionPlatform(); }
}
