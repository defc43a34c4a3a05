// Unity stand-in (plain): AssetBundle reads this stand-in's bundle format, plain JSON:
// { "assets": { "<asset path>": <object> } }, <object> = { "name", "position":[x,y,z], "euler":[x,y,z], "layer",
// "active", "components":[{ "type", "fields":{ "<field>": value } }], "children":[<object>...] }.
// Values: numbers, bools, strings, enum names, [x,y,z] vectors, {"box":{"center","size"}} meshes,
// {"ref":"<object name>"} references to an object of the same asset (GameObject, Transform or its component).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        JObject assets;
        readonly Dictionary<string, GameObject> loaded = new Dictionary<string, GameObject>();

        /// <summary>
        /// Reads the JSON layout described above, not Unity's binary bundle format; data that fails
        /// to parse or has no "assets" object gives null.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            try
            {
                if (JObject.Parse(Encoding.UTF8.GetString(binary))["assets"] is JObject assets)
                    return new AssetBundle { assets = assets, name = "AssetBundle" };
            }
            catch (Exception) { }
            return null;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!loaded.TryGetValue(name, out var root))
            {
                if (!(assets?[name] is JObject node)) return null;
                var objects = new Dictionary<string, GameObject>();
                var refs = new List<Action>();
                root = Build(node, null, objects, refs);
                foreach (var resolve in refs) resolve();
                loaded[name] = root;
            }
            return typeof(T) == typeof(GameObject) || typeof(T) == typeof(Object) ? root as T : root.GetComponent(typeof(T)) as T;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var root in loaded.Values) if (root) Destroy(root);
            loaded.Clear();
            assets = null;
            Destroy(this);
        }

        static GameObject Build(JObject node, Transform parent, Dictionary<string, GameObject> objects, List<Action> refs)
        {
            string name = (string)node["name"] ?? "GameObject";
            GameObject go;
            if (parent == null) go = GameObject.NewAsset(name);
            else { go = new GameObject(name); go.transform.SetParent(parent, false); }
            if (!objects.ContainsKey(name)) objects[name] = go;
            go.transform.localPosition = Vec(node["position"]);
            go.transform.localRotation = Quaternion.Euler(Vec(node["euler"]));
            if (node["layer"] != null) go.layer = LayerMask.NameToLayer((string)node["layer"]);
            foreach (JObject spec in node["components"] ?? new JArray())
            {
                string typeName = (string)spec["type"];
                Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null)
                    ?? throw new InvalidOperationException("AssetBundle: unknown component type " + typeName);
                Component component = go.GetComponent(type);
                if (component == null) component = go.AddComponent(type);
                foreach (var field in (JObject)spec["fields"] ?? new JObject())
                    SetField(component, field.Key, field.Value, objects, refs);
            }
            foreach (JObject child in node["children"] ?? new JArray()) Build(child, go.transform, objects, refs);
            if (node["active"] != null && !(bool)node["active"]) go.SetActive(false);
            return go;
        }

        static void SetField(Component target, string member, JToken value, Dictionary<string, GameObject> objects, List<Action> refs)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(member, flags);
                PropertyInfo property = field == null ? type.GetProperty(member, flags) : null;
                if (field == null && (property == null || !property.CanWrite)) continue;
                Type valueType = field != null ? field.FieldType : property.PropertyType;
                Action<object> set = v => { if (field != null) field.SetValue(target, v); else property.SetValue(target, v); };
                if (value is JObject o && o["ref"] != null)
                    refs.Add(() => set(Reference(objects, (string)o["ref"], valueType)));
                else set(Convert(value, valueType));
                return;
            }
            throw new InvalidOperationException("AssetBundle: no field " + member + " on " + target.GetType().Name);
        }

        static object Reference(Dictionary<string, GameObject> objects, string name, Type type)
        {
            if (!objects.TryGetValue(name, out var go)) throw new InvalidOperationException("AssetBundle: no object " + name);
            if (type == typeof(GameObject)) return go;
            return type == typeof(Transform) ? go.transform : go.GetComponent(type);
        }

        static object Convert(JToken value, Type type)
        {
            if (type == typeof(Vector3)) return Vec(value);
            if (type.IsEnum) return Enum.Parse(type, (string)value);
            if (type == typeof(Mesh) && value["box"] is JObject box) return Box(Vec(box["center"]), Vec(box["size"]));
            return value.ToObject(type);
        }

        static Vector3 Vec(JToken value)
            => value is JArray a ? new Vector3((float)a[0], (float)a[1], (float)a[2]) : Vector3.zero;

        static Mesh Box(Vector3 center, Vector3 size)
        {
            var vertices = new Vector3[8];
            for (int i = 0; i < 8; i++)
                vertices[i] = center + new Vector3(((i & 1) - 0.5f) * size.x, (((i >> 1) & 1) - 0.5f) * size.y, (((i >> 2) & 1) - 0.5f) * size.z);
            // Faces wound clockwise seen from outside (Unity's front face): -x, +x, -y, +y, -z, +z.
            int[] triangles = { 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6 };
            var mesh = new Mesh { name = "Box", vertices = vertices, triangles = triangles };
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
