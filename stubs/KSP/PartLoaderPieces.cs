// Stand-in for KSP's PartLoader, its MODEL nodes: a part's further models, as placeholder pieces while the art is missing.
using UnityEngine;

public partial class PartLoader
{
    /// <summary>
    /// The PART's MODEL nodes after the first: each missing model stands as a transform named after its file, holding
    /// a unit cube (mesh and renderer, of the shader its shader value names), under the transform its parent value
    /// names (else the model), at its position, rotation (Euler degrees) and scale.
    /// </summary>
    private static void PlaceholderPieces(ConfigNode node, Transform model)
    {
        ConfigNode[] models = node.GetNodes("MODEL");
        for (int i = 1; i < models.Length; i++)
        {
            string url = models[i].GetValue("model") ?? "";
            string file = url.Substring(url.LastIndexOf('/') + 1);
            GameObject piece = CubePiece(file, file, models[i].GetValue("shader"));
            Vector3 position = Vector3.zero, rotation = Vector3.zero, scale = Vector3.one;
            models[i].TryGetValue("position", ref position);
            models[i].TryGetValue("rotation", ref rotation);
            models[i].TryGetValue("scale", ref scale);
            piece.transform.SetParent(Named(model, models[i].GetValue("parent")) ?? model, false);
            piece.transform.localPosition = position;
            piece.transform.localRotation = Quaternion.Euler(rotation);
            piece.transform.localScale = scale;
        }
    }

    private static Transform Named(Transform t, string name)
    {
        if (name == null || t.name == name) return name == null ? null : t;
        foreach (Transform c in t)
        {
            Transform found = Named(c, name);
            if (found != null) return found;
        }
        return null;
    }
}
