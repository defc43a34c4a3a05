/*
 * Picks a spot near the player where the balloon prefab's colliders would fit without overlapping
 * anything. Find walks 21 candidates, nearer distances first, with angles fanning out from
 * straight ahead. Each candidate needs a roughly level 3x3 ground sample from Ground before Clear
 * tests the posed hull against nearby geometry at three small lifts. Solid filters colliders for
 * both tests, skipping triggers, disabled colliders and anything belonging to the ignored object.
 */
using UnityEngine;

/// <summary>
/// Searches exterior clearings for one whole-hull envelope placement.
/// </summary>
internal static class BalloonPlacement
{
    internal static bool Find(Player player, GameObject prefab, GameObject ignore, out Vector3 position)
    {
        position = Vector3.zero;
        if (!player || !prefab) return false;
        // Only the player's yaw is used, so the hull stays upright.
        Quaternion heading = Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f);
        Collider[] hull = prefab.GetComponentsInChildren<Collider>(true);
        int mask = LayerMask.GetMask("terrain", "Default", "Default_small", "static_solid", "piece", "vehicle", "character", "character_net");
        float[] distances = new float[] { 6f, 8f, 10f };
        float[] angles = new float[] { 0f, -25f, 25f, -50f, 50f, -90f, 90f };
        foreach (float distance in distances)
        {
            foreach (float angle in angles)
            {
                // Candidates fan out from the player's facing, e.g. distance 8 at angle -25 is 8
                // ahead turned 25 degrees left.
                Vector3 point = player.transform.position + Quaternion.Euler(0f, player.transform.eulerAngles.y + angle, 0f) * Vector3.forward * distance;
                float lowest = float.MaxValue;
                float highest = float.MinValue;
                bool flatGround = true;
                // Nine footprint samples, 1.8 apart across and 1.85 along the heading; the break
                // only leaves the z loop, and the x condition ends the rest.
                for (int x = -1; x <= 1 && flatGround; x++)
                for (int z = -1; z <= 1; z++)
                {
                    float height;
                    Vector3 footprint = point + heading * new Vector3(x * 1.8f, 0f, z * 1.85f);
                    if (!Ground(footprint, ignore, mask, out height)) { flatGround = false; break; }
                    lowest = Mathf.Min(lowest, height);
                    highest = Mathf.Max(highest, height);
                }
                // Footprints spanning more than 1.5 in height are skipped; with heights 10.0 to
                // 11.2 the base goes to 11.62 and lifts try 11.62, 11.82 and 12.02.
                if (!flatGround || highest - lowest > 1.5f) continue;
                point.y = highest + 0.42f;
                for (int lift = 0; lift < 3; lift++)
                {
                    Vector3 candidate = point + Vector3.up * (lift * 0.2f);
                    if (!Clear(prefab, hull, ignore, candidate, heading, mask)) continue;
                    position = candidate;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Casts from 4 above down 16, reaching 12 below, and keeps the nearest hit that is solid, not
    /// on a character and no steeper than 60 degrees (normal y at least 0.5); RaycastAll returns
    /// hits in no set order, so the nearest is tracked.
    /// </summary>
    private static bool Ground(Vector3 point, GameObject ignore, int mask, out float height)
    {
        height = 0f;
        float nearest = float.MaxValue;
        bool found = false;
        foreach (RaycastHit hit in Physics.RaycastAll(point + Vector3.up * 4f, Vector3.down, 16f, mask, QueryTriggerInteraction.Ignore))
        {
            if (!Solid(hit.collider, ignore) || hit.collider.GetComponentInParent<Character>() || hit.normal.y < 0.5f || hit.distance >= nearest) continue;
            height = hit.point.y;
            nearest = hit.distance;
            found = true;
        }
        return found;
    }

    /// <summary>
    /// Also ignores colliders whose anchor contact points at the ignored object.
    /// </summary>
    private static bool Solid(Collider collider, GameObject ignore)
    {
        if (!collider || !collider.enabled || collider.isTrigger) return false;
        if (ignore && collider.transform.IsChildOf(ignore.transform)) return false;
        BalloonAnchorContact anchor = collider.GetComponent<BalloonAnchorContact>();
        return !ignore || !anchor || !anchor.Anchor || anchor.Anchor.gameObject != ignore;
    }

    private static bool Clear(GameObject prefab, Collider[] hull, GameObject ignore, Vector3 position, Quaternion rotation, int mask)
    {
        // The query box spans 6 by 6 around the candidate and from 0.3 below to 9.6 above it.
        Collider[] nearby = Physics.OverlapBox(position + Vector3.up * 4.65f, new Vector3(3f, 4.95f, 3f), rotation, mask, QueryTriggerInteraction.Ignore);
        foreach (Collider other in nearby)
        {
            if (!Solid(other, ignore) || other.transform.IsChildOf(prefab.transform)) continue;
            foreach (Collider part in hull)
            {
                if (!part.enabled || part.isTrigger) continue;
                // Each prefab collider is posed as if the prefab root stood at the candidate with
                // the given rotation.
                Vector3 shiftedPosition = position + rotation * prefab.transform.InverseTransformPoint(part.transform.position);
                Quaternion shiftedRotation = rotation * Quaternion.Inverse(prefab.transform.rotation) * part.transform.rotation;
                Vector3 exitPath;
                float depth;
                // Penetration of 0.015 or less is tolerated.
                if (Physics.ComputePenetration(part, shiftedPosition, shiftedRotation, other, other.transform.position, other.transform.rotation, out exitPath, out depth) && depth > 0.015f)
                    return false;
            }
        }
        return true;
    }
}
