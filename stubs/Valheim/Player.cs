// Valheim stand-in (plain): characters, the local player, chairs and HUD messages.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour { }

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    public long m_playerID;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public bool m_autoRun;
    public bool m_dead, m_teleporting, m_encumbered;
    public Vector3 m_moveDir;
    public bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold, m_block, m_blockHold, m_jump, m_crouch, m_run, m_dodge;
    bool m_attached;
    Transform m_attachPoint;
    Vector3 m_detachOffset;

    void Awake() => s_players.Add(this);
    void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
    public bool IsEncumbered() => m_encumbered;

    /// <summary>
    /// Only the attach point and detach offset are kept in this stub; the game also plays
    /// attachAnimation, hides weapons when asked and turns off collisions with colliderRoot.
    /// </summary>
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true; m_attachPoint = attachPoint; m_detachOffset = detachOffset;
        UpdateAttach();
    }
    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint) transform.position = m_attachPoint.position + m_attachPoint.rotation * m_detachOffset;
        transform.rotation = Quaternion.Euler(0, transform.eulerAngles.y, 0);
        m_attached = false; m_attachPoint = null;
    }
    public bool IsAttached() => m_attached;
    public Transform GetAttachPoint() => m_attachPoint;
    void UpdateAttach()
    {
        if (!m_attached) return;
        if (!m_attachPoint) { AttachStop(); return; }
        transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
    }
    void FixedUpdate() => UpdateAttach();
    void LateUpdate() => UpdateAttach();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir; m_attack = attack; m_attackHold = attackHold; m_secondaryAttack = secondaryAttack;
        m_secondaryAttackHold = secondaryAttackHold; m_block = block; m_blockHold = blockHold; m_jump = jump;
        m_crouch = crouch; m_run = run; m_dodge = dodge;
        if (autoRun) m_autoRun = !m_autoRun;
        if (jump && IsAttached()) AttachStop();
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0)
    {
        if (this == m_localPlayer) MessageHud.RaiseShown(type, msg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        // Only the custom data is written in this stub, while the game's Player.Save also writes
        // skills, inventory, known recipes and more.
        pkg.Write(m_customData.Count);
        foreach (var pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
    }
}

public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0, 0.5f, 0);
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;

    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";
    public bool IsInUse() => Player.GetAllPlayers().Exists(p => p.IsAttached() && p.GetAttachPoint() == m_attachPoint);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player player) || !m_attachPoint ||
            Vector3.Distance(player.transform.position, m_attachPoint.position) > m_useDistance) return false;
        if (IsInUse()) { player.Message(MessageHud.MessageType.Center, "$msg_blocked"); return false; }
        player.AttachStart(m_attachPoint, null, false, false, m_inShip, m_attachAnimation, m_detachOffset);
        return false;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static event Action<MessageType, string> Shown;
    internal static void RaiseShown(MessageType type, string msg) => Shown?.Invoke(type, msg);
}
