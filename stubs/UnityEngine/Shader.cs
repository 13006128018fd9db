// Stand-in for Unity's Shader: a named shader whose declared properties follow from its name; property ids by name.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        readonly HashSet<int> declared = new HashSet<int>();

        /// <summary>A shader of that name; its properties are taken from the name (see Declare).</summary>
        internal Shader(string name)
        {
            this.name = name;
            // Particle shaders tint through _TintColor; the others have a main colour.
            if (name.IndexOf("Particles", StringComparison.Ordinal) >= 0) Declare("_MainTex", "_TintColor");
            else Declare("_MainTex", "_Color");
            if (name.IndexOf("Emissive", StringComparison.Ordinal) >= 0) Declare("_Emissive", "_EmissiveColor");
            if (name.IndexOf("Bumped", StringComparison.Ordinal) >= 0) Declare("_BumpMap");
            if (name.IndexOf("Specular", StringComparison.Ordinal) >= 0) Declare("_SpecColor", "_Shininess");
            if (name.StartsWith("Waterfall", StringComparison.Ordinal)) Declare("_SpeedX", "_SpeedY", "_Speed", "_DetailSpeedX", "_DetailSpeedY");
        }

        /// <summary>Adds properties this shader declares (also how other stand-ins describe a shader of their own).</summary>
        internal void Declare(params string[] properties)
        {
            foreach (string p in properties) declared.Add(PropertyToID(p));
        }

        internal bool Declares(int id) { return declared.Contains(id); }

        /// <summary>Every shader is supported: nothing is drawn.</summary>
        public bool isSupported { get { return true; } }

        /// <summary>The shader of that name, the same object for every call.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!found.TryGetValue(name, out Shader s) || s == null)
            {
                s = new Shader(name);
                found[name] = s;
            }
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id))
            {
                id = idNames.Count;
                idNames.Add(name);
                ids[name] = id;
            }
            return id;
        }

        internal static string IdToName(int id) { return id >= 0 && id < idNames.Count ? idNames[id] : "#" + id; }
    }
}
