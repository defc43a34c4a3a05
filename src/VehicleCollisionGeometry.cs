/*
 * Replaces the car's col_back body collider with three convex mesh colliders cut along local z.
 * Rear ends at the boot's front edge, Cabin runs up to the bonnet's rear edge, and Front covers
 * the rest. Each triangle is clipped against the section's z planes and fan-triangulated into a
 * new mesh. Generated meshes are tracked so Release can destroy them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

internal static class VehicleCollisionGeometry
{
    static readonly List<Mesh> generated = new List<Mesh>();
    internal static Bounds GetPartBounds(Transform root, string part)
    {
        bool found = false; Bounds b = default(Bounds);
        foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf.name != part || !mf.sharedMesh) continue;
            var r = mf.GetComponent<Renderer>(); if (!r || !r.enabled) continue;
            // Ignore disabled spare body shells.
            bool active = true; for (var parent = mf.transform; parent && parent != root; parent = parent.parent) if (!parent.gameObject.activeSelf) { active = false; break; }
            if (!active) continue;
            foreach (var v in mf.sharedMesh.vertices)
            {
                // Maps the mesh vertex to world space and then into root space.
                var local = root.InverseTransformPoint(mf.transform.TransformPoint(v));
                if (!found) { b = new Bounds(local, Vector3.zero); found = true; }
                else b.Encapsulate(local);
            }
        }
        if (!found) throw new InvalidOperationException("Original car mesh not found: " + part);
        return b;
    }

    internal static void Apply(GameObject car)
    {
        var boot = GetPartBounds(car.transform, "boot_ok");
        var hood = GetPartBounds(car.transform, "bonnet_ok");
        MeshCollider original = null;
        foreach (var mc in car.GetComponentsInChildren<MeshCollider>(true))
            if (mc.enabled && mc.name == "col_back") { original = mc; break; }
        if (!original || !original.sharedMesh) throw new InvalidOperationException("Original body collision mesh is missing.");
        var points = original.sharedMesh.vertices;
        for (int i = 0; i < points.Length; i++)
            points[i] = car.transform.InverseTransformPoint(original.transform.TransformPoint(points[i]));
        var faces = original.sharedMesh.triangles;
        // For example, boot.max.z of -1 and hood.min.z of 1.2 give Rear at z ≤ -1, Cabin from -1
        // to 1.2, and Front at z ≥ 1.2.
        AddSection(car, original, points, faces, "Rear", float.NegativeInfinity, boot.max.z);
        AddSection(car, original, points, faces, "Cabin", boot.max.z, hood.min.z);
        AddSection(car, original, points, faces, "Front", hood.min.z, float.PositiveInfinity);
        // The three new sections take over from the original collider.
        original.enabled = false;
    }
    static void AddSection(GameObject car, MeshCollider original, Vector3[] points, int[] faces, string name, float minimum, float maximum)
    {
        List<Vector3> vertices; List<int> triangles;
        BuildSectionData(points, faces, minimum, maximum, out vertices, out triangles);
        // Fewer than 12 indices means fewer than four triangles, and that throws.
        if (triangles.Count < 12) throw new InvalidOperationException("Body collision section is empty: " + name);

        var mesh = new Mesh { name = "VehicleCollision_" + name };
        mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds(); generated.Add(mesh);
        var go = new GameObject("VehicleBody_" + name);
        go.layer = original.gameObject.layer;
        // Uses an identity local transform under the car, which matches the car-space vertices.
        go.transform.SetParent(car.transform, false);
        var collider = go.AddComponent<MeshCollider>();
        collider.sharedMaterial = original.sharedMaterial;
        // A convex MeshCollider uses the hull of the section's points.
        collider.convex = true;
        collider.sharedMesh = mesh;
        collider.contactOffset = original.contactOffset;
    }
    // One vertex buffer per section preserves every valid clipped polygon.
    internal static void BuildSectionData(Vector3[] points, int[] faces, float minimum, float maximum, out List<Vector3> vertices, out List<int> triangles)
    {
        vertices = new List<Vector3>(); triangles = new List<int>();
        for (int i = 0; i < faces.Length; i += 3)
        {
            List<Vector3> poly = new List<Vector3> { points[faces[i]], points[faces[i + 1]], points[faces[i + 2]] };
            // An infinite bound means that side is not clipped.
            if (!float.IsNegativeInfinity(minimum)) poly = Clip(poly, minimum, true);
            if (!float.IsPositiveInfinity(maximum)) poly = Clip(poly, maximum, false);
            // Triangles lying wholly outside the section are dropped.
            if (poly.Count < 3) continue;
            int first = vertices.Count;
            vertices.AddRange(poly);
            // Fan triangulation. A triangle clipped by two planes has up to five vertices, giving
            // three triangles.
            for (int v = 1; v + 1 < poly.Count; v++)
            {
                // Skips near-zero-area fan triangles. Their vertices are still added but go
                // unreferenced.
                if (Vector3.Cross(poly[v] - poly[0], poly[v + 1] - poly[0]).sqrMagnitude < 1e-12f) continue;
                triangles.Add(first);
                triangles.Add(first + v);
                triangles.Add(first + v + 1);
            }
        }
    }
    static List<Vector3> Clip(List<Vector3> input, float plane, bool above)
    {
        List<Vector3> result = new List<Vector3>();
        if (input.Count == 0) return result;
        // Starting from the last vertex makes the closing edge from last to first get clipped too.
        Vector3 previous = input[input.Count - 1]; bool previousInside = above ? previous.z >= plane : previous.z <= plane;
        foreach (Vector3 current in input)
        {
            bool inside = above ? current.z >= plane : current.z <= plane;
            if (inside != previousInside)
            {
                // The inside states differ, so the two z values differ and the division is
                // defined. For example, z of 0 and 2 with the plane at 1 give t = 0.5.
                float t = (plane - previous.z) / (current.z - previous.z);
                result.Add(Vector3.LerpUnclamped(previous, current, t));
            }
            // The crossing point is added before an inside vertex, which keeps the polygon's
            // order.
            if (inside) result.Add(current);
            previous = current; previousInside = inside;
        }
        return result;
    }
    internal static void Release()
    {
        // Destroys each generated mesh that still exists, then forgets them all.
        foreach (var mesh in generated) if (mesh) UnityEngine.Object.Destroy(mesh);
        generated.Clear();
    }
}
