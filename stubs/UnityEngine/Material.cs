// Stand-in for Unity's Material: a shader and the property values set on it.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public partial class Material : Object
    {
        Shader ownShader;
        Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();   // colours and vectors
        Dictionary<int, float> floats = new Dictionary<int, float>();
        Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        Dictionary<int, Vector4> textureST = new Dictionary<int, Vector4>(); // scale xy, offset zw

        static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        static readonly int ColorId = Shader.PropertyToID("_Color");

        public Material(Shader shader)
        {
            ownShader = shader;
        }

        /// <summary>A copy of another material: its shader, name and every value set on it.</summary>
        public Material(Material source)
        {
            ownShader = source.ownShader;
            name = source.name;
            CopyValues(source);
        }

        void CopyValues(Material source)
        {
            vectors = new Dictionary<int, Vector4>(source.vectors);
            floats = new Dictionary<int, float>(source.floats);
            textures = new Dictionary<int, Texture>(source.textures);
            textureST = new Dictionary<int, Vector4>(source.textureST);
        }

        internal override Object CloneObject()
        {
            Material copy = (Material)base.CloneObject();
            copy.CopyValues(this);
            return copy;
        }

        public Shader shader
        {
            get { return ownShader; }
        }

        public Color color
        {
            get { return GetColor(ColorId); }
            set { SetColor(ColorId, value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture(MainTexId); }
            set { SetTexture(MainTexId, value); }
        }

        public Vector2 mainTextureScale
        {
            get { return GetTextureScale(MainTexId); }
        }

        public Vector2 mainTextureOffset
        {
            get { return GetTextureOffset(MainTexId); }
        }

        /// <summary>Whether the shader declares the property (values set on others are kept but not "had").</summary>
        public bool HasProperty(int nameID) { return ownShader != null && ownShader.Declares(nameID); }
        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }

        public void SetColor(int nameID, Color value) { vectors[nameID] = value; }
        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }

        public Color GetColor(int nameID)
        {
            return vectors.TryGetValue(nameID, out Vector4 v) ? (Color)v : DefaultColor(nameID);
        }

        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }

        public void SetVector(int nameID, Vector4 value) { vectors[nameID] = value; }

        public Vector4 GetVector(int nameID)
        {
            return vectors.TryGetValue(nameID, out Vector4 v) ? v : (Vector4)DefaultColor(nameID);
        }

        public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }

        public void SetFloat(int nameID, float value) { floats[nameID] = value; }
        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }

        public float GetFloat(int nameID)
        {
            if (floats.TryGetValue(nameID, out float f)) return f;
            return Shader.IdToName(nameID) == "_Shininess" ? 0.078125f : 0f;
        }

        public void SetTexture(int nameID, Texture value) { textures[nameID] = value; }
        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }

        public Texture GetTexture(int nameID) { return textures.TryGetValue(nameID, out Texture t) ? t : null; }

        public void SetTextureScale(string name, Vector2 value) { SetTextureScale(Shader.PropertyToID(name), value); }

        void SetTextureScale(int nameID, Vector2 value)
        {
            Vector4 st = TextureST(nameID);
            textureST[nameID] = new Vector4(value.x, value.y, st.z, st.w);
        }

        public void SetTextureOffset(string name, Vector2 value) { SetTextureOffset(Shader.PropertyToID(name), value); }

        void SetTextureOffset(int nameID, Vector2 value)
        {
            Vector4 st = TextureST(nameID);
            textureST[nameID] = new Vector4(st.x, st.y, value.x, value.y);
        }

        Vector2 GetTextureScale(int nameID)
        {
            Vector4 st = TextureST(nameID);
            return new Vector2(st.x, st.y);
        }

        Vector2 GetTextureOffset(int nameID)
        {
            Vector4 st = TextureST(nameID);
            return new Vector2(st.z, st.w);
        }

        Vector4 TextureST(int nameID)
        {
            return textureST.TryGetValue(nameID, out Vector4 st) ? st : new Vector4(1f, 1f, 0f, 0f);
        }

        /// <summary>The shader defaults of the colours the mod reads before setting them.</summary>
        static Color DefaultColor(int nameID)
        {
            switch (Shader.IdToName(nameID))
            {
                case "_Color": return Color.white;
                case "_TintColor": return new Color(0.5f, 0.5f, 0.5f, 0.5f);
                case "_SpecColor": return new Color(0.5f, 0.5f, 0.5f, 1f);
                default: return new Color(0f, 0f, 0f, 0f);
            }
        }

        /// <summary>The name, the shader and every value set on the material (what a host prints).</summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(name).Append(" (").Append(ownShader != null ? ownShader.name : "no shader").Append(")");
            foreach (KeyValuePair<int, Vector4> kv in vectors) sb.Append(' ').Append(Shader.IdToName(kv.Key)).Append('=').Append(Format(kv.Value));
            foreach (KeyValuePair<int, float> kv in floats) sb.Append(' ').Append(Shader.IdToName(kv.Key)).Append('=').Append(Format(kv.Value));
            foreach (KeyValuePair<int, Texture> kv in textures) sb.Append(' ').Append(Shader.IdToName(kv.Key)).Append('=').Append(kv.Value != null ? kv.Value.name : "null");
            foreach (KeyValuePair<int, Vector4> kv in textureST) sb.Append(' ').Append(Shader.IdToName(kv.Key)).Append("_ST=").Append(Format(kv.Value));
            return sb.ToString();
        }

        internal static string Format(float f) { return f.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }

        internal static string Format(Vector4 v) { return "(" + Format(v.x) + ", " + Format(v.y) + ", " + Format(v.z) + ", " + Format(v.w) + ")"; }
    }
}
