// Stand-in for Unity's MaterialPropertyBlock: per-renderer property values laid over the materials.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public sealed partial class MaterialPropertyBlock
    {
        readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();   // colours and vectors
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();

        public bool isEmpty { get { return vectors.Count == 0 && floats.Count == 0; } }

        public void SetColor(int nameID, Color value) { vectors[nameID] = value; }
        public void SetVector(int nameID, Vector4 value) { vectors[nameID] = value; }
        public void SetFloat(int nameID, float value) { floats[nameID] = value; }

        public Color GetColor(int nameID) { return vectors.TryGetValue(nameID, out Vector4 v) ? (Color)v : new Color(0f, 0f, 0f, 0f); }
        public Vector4 GetVector(int nameID) { return vectors.TryGetValue(nameID, out Vector4 v) ? v : Vector4.zero; }

        public void Clear()
        {
            vectors.Clear();
            floats.Clear();
        }

        /// <summary>Replaces this block's values with a copy of another's.</summary>
        internal void CopyFrom(MaterialPropertyBlock source)
        {
            Clear();
            foreach (KeyValuePair<int, Vector4> kv in source.vectors) vectors[kv.Key] = kv.Value;
            foreach (KeyValuePair<int, float> kv in source.floats) floats[kv.Key] = kv.Value;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<int, Vector4> kv in vectors) sb.Append(sb.Length > 0 ? " " : "").Append(Shader.IdToName(kv.Key)).Append('=').Append(Format(kv.Value));
            foreach (KeyValuePair<int, float> kv in floats) sb.Append(sb.Length > 0 ? " " : "").Append(Shader.IdToName(kv.Key)).Append('=').Append(Format(kv.Value));
            return sb.ToString();
        }

        static string Format(float f) { return Material.Format(f); }

        static string Format(Vector4 v) { return Material.Format(v); }
    }
}
