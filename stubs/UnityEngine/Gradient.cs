// Stand-in for Unity's Gradient and AnimationCurve: colour and value keys over time.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public partial class Gradient
    {
        GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get { return (GradientColorKey[])colors.Clone(); }
            set { colors = (GradientColorKey[])value.Clone(); }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get { return (GradientAlphaKey[])alphas.Clone(); }
            set { alphas = (GradientAlphaKey[])value.Clone(); }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public partial struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    public partial class AnimationCurve
    {
        readonly List<Keyframe> keyframes = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys)
        {
            keyframes.AddRange(keys);
            keyframes.Sort((a, b) => a.time.CompareTo(b.time));
        }

        /// <summary>A straight line from (timeStart, valueStart) to (timeEnd, valueEnd).</summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        }

        /// <summary>The value at time t, straight between keys and held flat beyond the ends.</summary>
        public float Evaluate(float t)
        {
            if (keyframes.Count == 0) return 0f;
            if (t <= keyframes[0].time) return keyframes[0].value;
            for (int i = 1; i < keyframes.Count; i++)
            {
                Keyframe a = keyframes[i - 1], b = keyframes[i];
                // The curve runs in straight lines between keys here. In Unity, keys made by
                // Keyframe(time, value) have flat tangents, so the curve eases between them; only
                // curves from Linear match.
                if (t <= b.time) return b.time > a.time ? Mathf.Lerp(a.value, b.value, (t - a.time) / (b.time - a.time)) : b.value;
            }
            return keyframes[keyframes.Count - 1].value;
        }
    }
}
