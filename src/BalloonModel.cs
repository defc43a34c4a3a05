/*
 * Reads a versioned binary balloon description from an embedded resource and turns it into
 * materials, textures, meshes, colliders and anchor children under a given root. Build consumes
 * the stream strictly in order: header, materials, meshes with one submesh per material, anchors,
 * then box hulls. It fails if bytes remain or the anchor count is not five. Every read goes
 * through Count, Float, Vector or Text, which bound counts and reject non-finite or huge values
 * before anything is allocated from them. Created Unity objects go into a shared list so Release
 * can destroy them, and the Anchors and Materials maps stay readable until then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Safely expands a pre-triangulated balloon resource into Unity assets.
/// </summary>
internal static class BalloonModel
{
    internal const string ResourceName = "ValheimVehicle.Assets.HrafnBalloon.bin";
    /// <summary>
    /// Every mesh, material and texture created here or passed to Own; Release destroys them all
    /// and empties the list.
    /// </summary>
    private static readonly List<UnityEngine.Object> resources = new List<UnityEngine.Object>();
    /// <summary>
    /// Anchor name to bounds, read at the end of Build and cleared before each fill, so a second
    /// Build replaces rather than appends; a repeated name within one resource throws through Add.
    /// </summary>
    internal static readonly Dictionary<string, Bounds> Anchors = new Dictionary<string, Bounds>();
    /// <summary>
    /// Materials by name; a later material with the same name overwrites the earlier entry. Filled
    /// only when a graphics device exists.
    /// </summary>
    internal static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();
    /// <summary>
    /// Lets other code hand an object over to Release's cleanup.
    /// </summary>
    internal static void Own(UnityEngine.Object resource) { resources.Add(resource); }
    internal static void Build(GameObject root)
    {
        // With no graphics device, geometry and colliders are still built but materials, textures
        // and renderers are skipped.
        bool renderAssets = SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
        Shader shader = Shader.Find("Standard");
        // Fallback scans the vehicle prefab's renderers for a supported shader exposing _MainTex
        // and _Color; the loops don't stop early, so the last match wins.
        if (!shader || !shader.isSupported)
        {
            Renderer[] renderers = BepInExPlugin.VehiclePrefab.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material && material.shader && material.shader.isSupported && material.HasProperty("_MainTex") && material.HasProperty("_Color"))
                    {
                        shader = material.shader;
                    }
                }
            }
        }
        // A missing shader is fatal only when rendering.
        if (renderAssets && (!shader || !shader.isSupported)) throw new InvalidOperationException("Balloon color shader unavailable.");

        using Stream input = typeof(BalloonModel).Assembly.GetManifestResourceStream(ResourceName);
        if (input == null) throw new InvalidDataException("Embedded balloon mesh is missing.");
        using BinaryReader reader = new BinaryReader(input);
        // The header is the four ASCII bytes VVBL followed by format version 1 as a little-endian
        // int.
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "VVBL" || reader.ReadInt32() != 1) throw new InvalidDataException("Unsupported balloon mesh format.");

        int materialCount = Count(reader, 64);
        Material[] materialsSource = new Material[materialCount];
        float[] emission = new float[materialCount];
        for (int i = 0; i < materialCount; i++)
        {
            string name = Text(reader);
            Color color = new Color(Float(reader), Float(reader), Float(reader), Float(reader));
            float roughness = Float(reader);
            float metallic = Float(reader);
            emission[i] = Float(reader);
            // Texture bytes are read even when not rendering so the stream stays aligned with the
            // next record; at most 4 MiB each.
            int textureBytes = Count(reader, 4 * 1024 * 1024);
            byte[] texture = reader.ReadBytes(textureBytes);
            if (texture.Length != textureBytes) throw new EndOfStreamException();
            if (!renderAssets) continue;
            Material material = new Material(shader);
            resources.Add(material);
            materialsSource[i] = material;
            material.name = name;
            material.color = color;
            Materials[name] = material;
            // Roughness is inverted into smoothness, e.g. roughness 0.3 gives 0.7.
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 1f - roughness);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
            // Zero texture bytes means color only; LoadImage decodes the bytes and replaces the
            // 2x2 placeholder size.
            if (textureBytes > 0)
            {
                Texture2D image = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                resources.Add(image);
                if (!image.LoadImage(texture)) throw new InvalidDataException("Bad balloon texture.");
                image.name = material.name;
                image.filterMode = FilterMode.Point;
                image.wrapMode = TextureWrapMode.Repeat;
                material.mainTexture = image;
            }
            // Emission scales all four color channels, e.g. emission 2 on (0.5, 0.2, 0, 1) gives
            // (1, 0.4, 0, 2).
            if (emission[i] > 0f)
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", material.color * emission[i]);
            }
            // A _Cull value of 0 turns face culling off, so back faces are drawn too.
            if (material.HasProperty("_Cull")) material.SetInt("_Cull", 0);
        }

        int meshCount = Count(reader, 32);
        for (int mesh = 0; mesh < meshCount; mesh++)
        {
            string name = Text(reader);
            int vertexCount = Count(reader, 250000);
            Vector3[] vertices = new Vector3[vertexCount];
            Vector3[] normals = new Vector3[vertexCount];
            Vector2[] uv = new Vector2[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                vertices[i] = Vector(reader);
                normals[i] = Vector(reader);
                uv[i] = new Vector2(Float(reader), Float(reader));
            }

            Mesh built = new Mesh();
            resources.Add(built);
            built.name = name;
            // 32-bit indices are needed because up to 250000 vertices exceed the 65535 reachable
            // with 16-bit ones.
            built.indexFormat = IndexFormat.UInt32;
            built.vertices = vertices;
            built.normals = normals;
            built.uv = uv;
            int submeshCount = Count(reader, 64);
            // Submesh i is drawn with material i, so both lists must have the same length.
            if (submeshCount != materialCount) throw new InvalidDataException("Balloon material count mismatch.");
            built.subMeshCount = submeshCount;
            for (int sub = 0; sub < submeshCount; sub++)
            {
                int[] triangles = new int[Count(reader, 250000 * 3)];
                // Triangle lists come in index triples, and each index is range-checked against
                // this mesh's own vertices.
                if (triangles.Length % 3 != 0) throw new InvalidDataException("Invalid triangle list.");
                for (int i = 0; i < triangles.Length; i++)
                {
                    triangles[i] = reader.ReadInt32();
                    if (triangles[i] < 0 || triangles[i] >= vertexCount) throw new InvalidDataException("Balloon vertex index out of range.");
                }
                // Emissive submeshes of Burner_and_helm become separate flame objects through
                // Flame and are left empty here; without a graphics device they are simply
                // dropped.
                if (name == "Burner_and_helm" && emission[sub] > 0f && triangles.Length > 0)
                {
                    if (renderAssets) Flame(root, materialsSource[sub], vertices, normals, uv, triangles, sub);
                    built.SetTriangles(new int[0], sub);
                }
                else built.SetTriangles(triangles, sub);
            }
            built.RecalculateBounds();

            GameObject part = Child(root, name);
            part.AddComponent<MeshFilter>().sharedMesh = built;
            // The collision envelope is physics only: a convex collider and no renderer.
            if (name == "Envelope_collision")
            {
                MeshCollider envelope = part.AddComponent<MeshCollider>();
                envelope.sharedMesh = built;
                envelope.convex = true;
            }
            else if (renderAssets)
            {
                MeshRenderer renderer = part.AddComponent<MeshRenderer>();
                // The renderer gets the full material array, matching the submesh order checked
                // above.
                renderer.sharedMaterials = materialsSource;
                renderer.shadowCastingMode = ShadowCastingMode.TwoSided;
            }
        }

        Anchors.Clear();
        int anchors = Count(reader, 16);
        for (int i = 0; i < anchors; i++)
        {
            string name = Text(reader);
            // Each anchor stores center then size; a child is placed at the center.
            Bounds bounds = new Bounds(Vector(reader), Vector(reader));
            Anchors.Add(name, bounds);
            Child(root, name).transform.localPosition = bounds.center;
        }

        int hulls = Count(reader, 64);
        for (int i = 0; i < hulls; i++)
        {
            // Hull children are numbered by read order, so names stay distinct even if stored
            // names repeat.
            GameObject hull = Child(root, "Hull_" + i + "_" + Text(reader));
            BoxCollider box = hull.AddComponent<BoxCollider>();
            box.center = Vector(reader);
            box.size = Vector(reader);
        }
        // Leftover bytes or any anchor count other than five reject the resource.
        if (input.Position != input.Length || Anchors.Count != 5) throw new InvalidDataException("Incomplete balloon geometry.");
    }

    /// <summary>
    /// Copies one triangle list into a standalone mesh with one vertex per index, shifted so its
    /// origin sits at the burner point (0, 2.85, 0), then places the child there so world positions
    /// are unchanged: a vertex at y 3.5 is stored as 0.65 and lands back at 3.5.
    /// </summary>
    private static void Flame(GameObject root, Material material, Vector3[] vertices, Vector3[] normals, Vector2[] uv, int[] source, int index)
    {
        Vector3 anchor = new Vector3(0f, 2.85f, 0f);
        Vector3[] flameVertices = new Vector3[source.Length];
        Vector3[] flameNormals = new Vector3[source.Length];
        Vector2[] flameUv = new Vector2[source.Length];
        int[] flameTriangles = new int[source.Length];
        for (int i = 0; i < source.Length; i++)
        {
            flameVertices[i] = vertices[source[i]] - anchor;
            flameNormals[i] = normals[source[i]];
            flameUv[i] = uv[source[i]];
            // Indices run 0, 1, 2 and so on, since each corner now has its own vertex.
            flameTriangles[i] = i;
        }
        Mesh mesh = new Mesh();
        Own(mesh);
        mesh.name = "Hrafn_flame_" + index;
        // One vertex per index may pass the 65535 limit of 16-bit indices.
        mesh.indexFormat = IndexFormat.UInt32;
        mesh.vertices = flameVertices;
        mesh.normals = flameNormals;
        mesh.uv = flameUv;
        mesh.triangles = flameTriangles;
        mesh.RecalculateBounds();
        GameObject part = Child(root, mesh.name);
        part.transform.localPosition = anchor;
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    /// <summary>
    /// Creates an empty child at the root's local origin on the piece layer.
    /// </summary>
    private static GameObject Child(GameObject root, string name)
    {
        GameObject part = new GameObject(name);
        part.transform.SetParent(root.transform, false);
        part.layer = LayerMask.NameToLayer("piece");
        return part;
    }
    /// <summary>
    /// Reads an int and rejects negatives or anything over the cap, which bounds every array sized
    /// from it.
    /// </summary>
    private static int Count(BinaryReader reader, int limit)
    { int count = reader.ReadInt32(); if (count < 0 || count > limit) throw new InvalidDataException("Balloon resource count exceeds limit."); return count; }
    /// <summary>
    /// Rejects NaN, infinities and any magnitude above 10000.
    /// </summary>
    private static float Float(BinaryReader reader)
    { float value = reader.ReadSingle(); if (float.IsNaN(value) || float.IsInfinity(value) || Math.Abs(value) > 10000f) throw new InvalidDataException("Invalid balloon coordinate."); return value; }
    private static Vector3 Vector(BinaryReader r)
    { return new Vector3(Float(r), Float(r), Float(r)); }
    /// <summary>
    /// Length-prefixed UTF-8 of at most 256 bytes; a short read throws.
    /// </summary>
    private static string Text(BinaryReader r)
    { int length = Count(r, 256); byte[] value = r.ReadBytes(length); if (value.Length != length) throw new EndOfStreamException(); return Encoding.UTF8.GetString(value); }
    /// <summary>
    /// Destroys every owned object still alive and clears the list and both maps, so Build can run
    /// afresh.
    /// </summary>
    internal static void Release()
    {
        foreach (UnityEngine.Object resource in resources)
        {
            if (resource) UnityEngine.Object.Destroy(resource);
        }
        resources.Clear();
        Anchors.Clear();
        Materials.Clear();
    }
}
