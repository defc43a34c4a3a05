/*
 * Makes a balloon seat hoverable and usable. Hover text asks the parent BalloonFlight whether the
 * seat is taken, and a local player's use asks that flight to seat them.
 */
using UnityEngine;
public sealed class BalloonSeat : MonoBehaviour, Hoverable, Interactable
{
    public int Index;
    /// <summary>
    /// Looked up on each access. A seat with no BalloonFlight above it still shows hover text but
    /// ignores use.
    /// </summary>
    BalloonFlight Flight => GetComponentInParent<BalloonFlight>();
    public string GetHoverName() => Index == 0 ? "Место пилота" : "Пассажирское место " + Index;
    public string GetHoverText()
    {
        var f = Flight;
        var anchor = f ? f.GetComponent<BalloonAnchor>() : null;
        // Seat 0 also lists the flight keys and, when present, the anchor status.
        return GetHoverName() + (f && f.SeatOccupied(Index) ? "\nЗанято" : "\n[<color=yellow><b>$KEY_Use</b></color>] Сесть")
            + (Index == 0 ? "\nWASD — полёт · Page Up / Down — высота" + (anchor ? "\n" + anchor.StatusText() : "") : "")
            + "\nПробел — встать";
    }
    public float GetHoverOffset() => 0f;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        var p = user as Player;
        var f = Flight;
        // Held-use repeats are ignored. Returning false reports no interaction either way.
        if (!hold && p == Player.m_localPlayer && f) f.RequestSeat(Index);
        return false;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
