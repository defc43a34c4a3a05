// Valheim stand-in (plain): the third-person camera behind the local player, pulled in to the first hit.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f, m_height = 1.7f, m_raycastWidth = 0.35f, m_nearClipPlaneMin = 0.02f, m_nearClipPlaneMax = 0.5f;
    int m_blockCameraMask;
    public float m_actualDistance { get; private set; }
    public float m_nearClipPlane { get; private set; }

    void Awake()
    {
        instance = this;
        m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    }
    void OnDestroy() { if (instance == this) instance = null; }

    void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        // The camera always sits straight behind the player's facing in this stub, while the
        // game's camera follows mouse look and zoom.
        Vector3 eye = player.transform.position + Vector3.up * m_height, back = -player.transform.forward;
        float distance = m_distance;
        if (RayTest(eye, back, out float hit)) distance = Mathf.Min(distance, hit);
        if (RayTestPoint(eye, back, out hit)) distance = Mathf.Min(distance, hit);
        m_actualDistance = distance;
        transform.SetPositionAndRotation(eye + back * distance, player.transform.rotation);
        UpdateNearClipping();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RayTest(Vector3 origin, Vector3 direction, out float distance)
    {
        distance = m_distance;
        if (!Physics.SphereCast(origin, m_raycastWidth, direction, out RaycastHit hit, m_distance, m_blockCameraMask)) return false;
        distance = hit.distance;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RayTestPoint(Vector3 origin, Vector3 direction, out float distance)
    {
        distance = m_distance;
        if (!Physics.Raycast(origin, direction, out RaycastHit hit, m_distance, m_blockCameraMask)) return false;
        distance = hit.distance;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateNearClipping() =>
        m_nearClipPlane = Physics.CheckSphere(transform.position, m_nearClipPlaneMax, m_blockCameraMask) ? m_nearClipPlaneMin : m_nearClipPlaneMax;
}
