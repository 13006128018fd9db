// Stand-in for KSP's PartLoader and AvailablePart: PART nodes of the game database compiled into part prefabs.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>A loaded part: its names, its url in GameData and its prefab (an inactive Part that vessels copy).</summary>
public partial class AvailablePart
{
    public string name;
    public string title;
    public string partUrl;
    public Part partPrefab;
    /// <summary>The part's look for the editor's icons: an inactive copy of the prefab's model.</summary>
    public GameObject iconPrefab;
}

public partial class PartLoader
{
    public static List<AvailablePart> LoadedPartsList { get; } = new List<AvailablePart>();

    public static AvailablePart getPartInfoByName(string partName)
    {
        return LoadedPartsList.Find(p => p.name == partName);
    }

    /// <summary>
    /// Compiles every PART node of the game database (after any patches) into a prefab, replacing the parts
    /// loaded before: the Part's own fields from the node's values, modules from MODULE nodes by class name
    /// (found in the loaded assemblies or the game) with their [KSPField]s loaded, resources from RESOURCE nodes,
    /// and, as the art is missing, a placeholder model. The EVA kerbal's part (kerbalEVA, with KerbalEVA) is the
    /// game's own, made here unless the data has one.
    /// </summary>
    public static void LoadParts()
    {
        LoadedPartsList.Clear();
        foreach (UrlDir.UrlConfig url in GameDatabase.Instance.GetConfigs("PART"))
        {
            string partName = url.config.GetValue("name");
            if (string.IsNullOrEmpty(partName))
            {
                Debug.LogWarning("[PartLoader] PART without a name in " + url.url);
                continue;
            }
            LoadedPartsList.Add(Compile(url.config, partName, url.url));
        }
        if (getPartInfoByName("kerbalEVA") == null)
        {
            ConfigNode eva = ConfigNode.Parse("PART { name = kerbalEVA  title = Kerbal  mass = 0.094  crashTolerance = 20\n MODULE { name = KerbalEVA } }").nodes[0];
            LoadedPartsList.Add(Compile(eva, "kerbalEVA", ""));
        }
        Debug.Log("[PartLoader] " + LoadedPartsList.Count + " part(s) compiled.");
    }

    private static AvailablePart Compile(ConfigNode node, string partName, string partUrl)
    {
        var info = new AvailablePart
        {
            name = partName,
            title = node.GetValue("title") ?? partName,
            partUrl = partUrl,
        };

        // A prefab sleeps: inactive, so its scripts don't wake, and kept across scenes.
        var go = new GameObject(partName);
        go.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(go);
        Part part = go.AddComponent<Part>();
        part.partInfo = info;
        info.partPrefab = part;
        LoadPartFields(part, node);

        GameObject model = PlaceholderModel();
        model.transform.SetParent(go.transform, false);
        part.placeholderModel = true;
        PlaceholderPieces(node, model.transform);

        foreach (ConfigNode m in node.GetNodes("MODULE"))
        {
            string className = m.GetValue("name");
            Type type = className != null ? AssemblyLoader.GetClassByName(className) : null;
            if (type == null || !typeof(PartModule).IsAssignableFrom(type))
            {
                Debug.LogWarning("[PartLoader] " + partName + ": no module class " + className + ".");
                continue;
            }
            ((PartModule)go.AddComponent(type)).Load(m);
        }

        foreach (ConfigNode r in node.GetNodes("RESOURCE"))
        {
            double amount = 0, max = 0;
            r.TryGetValue("amount", ref amount);
            r.TryGetValue("maxAmount", ref max);
            part.Resources.Add(part, r.GetValue("name"), amount, max);
        }

        info.iconPrefab = UnityEngine.Object.Instantiate(model);
        info.iconPrefab.name = partName + " icon";
        info.iconPrefab.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(info.iconPrefab);
        foreach (Collider c in info.iconPrefab.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
        return info;
    }

    /// <summary>Sets the Part's public fields (mass, maxTemp, CrewCapacity...) from the PART node's values of the same name.</summary>
    private static void LoadPartFields(Part part, ConfigNode node)
    {
        foreach (ConfigNode.Value v in node.values)
        {
            if (v.name == "name") continue;
            FieldInfo f = typeof(Part).GetField(v.name, BindingFlags.Public | BindingFlags.Instance);
            if (f == null || f.IsInitOnly) continue;
            if (ConfigNode.TryParseValue(v.value, f.FieldType, out object value)) f.SetValue(part, value);
            else Debug.LogWarning("[PartLoader] " + part.name + ": can't read " + v.name + " = " + v.value);
        }
    }

    /// <summary>Blank art for a missing model: a child "model" holding a unit cube (mesh, renderer, box collider).</summary>
    private static GameObject PlaceholderModel()
    {
        var model = new GameObject("model");
        GameObject cube = CubePiece("cube", "placeholder");
        cube.transform.SetParent(model.transform, false);
        cube.AddComponent<BoxCollider>().size = Vector3.one;
        return model;
    }

    /// <summary>A placeholder piece: a unit cube mesh and its renderer, with a material of that name (and shader).</summary>
    private static GameObject CubePiece(string name, string materialName, string shader = null)
    {
        var piece = new GameObject(name);
        piece.AddComponent<MeshFilter>().sharedMesh = CubeMesh();
        piece.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find(shader ?? "KSP/Emissive/Diffuse")) { name = materialName };
        return piece;
    }

    internal static Mesh CubeMesh()
    {
        var verts = new List<Vector3>();
        var tris = new List<int>();
        Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        foreach (Vector3 n in axes)
        {
            // two axes across the face, so that (u x v) points out along n
            Vector3 u = new Vector3(n.y, n.z, n.x);
            Vector3 v = Vector3.Cross(n, u);
            int b = verts.Count;
            verts.Add((n - u - v) * 0.5f);
            verts.Add((n - u + v) * 0.5f);
            verts.Add((n + u + v) * 0.5f);
            verts.Add((n + u - v) * 0.5f);
            tris.AddRange(new[] { b, b + 2, b + 1, b, b + 3, b + 2 });
        }
        var mesh = new Mesh { name = "placeholder cube" };
        mesh.SetVertices(verts);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
