using System.Collections.Generic;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>The bubbles inside the caustic tank float up its front face at a trickle,
    /// each with its own pace, sway and swell, then pop at the surface. Gently: this is
    /// scenery, not a feature.</summary>
    public class ModuleFFWBubbles : PartModule
    {
        /// <summary>
        /// Every transform with this name becomes a bubble.
        /// </summary>
        [KSPField] public string transformName = "bubble";
        [KSPField] public float bottom = 0.13f;
        [KSPField] public float top = 0.39f;
        [KSPField] public float minSpeed = 0.03f;
        [KSPField] public float maxSpeed = 0.07f;
        [KSPField] public float wobble = 0.003f;

        private sealed class Bubble
        {
            public Transform T;
            public Vector3 Rest;
            public Vector3 Scale;
            public float Speed;
            public float Phase;
            public float Rate;
        }

        private readonly List<Bubble> bubbles = new List<Bubble>();

        public override void OnStart(StartState state)
        {
            foreach (var t in part.FindModelTransforms(transformName))
            {
                // The floor keeps the range positive when top is not above bottom.
                float span = Mathf.Max(0.01f, top - bottom);
                bubbles.Add(new Bubble
                {
                    T = t,
                    Rest = t.localPosition,
                    Scale = t.localScale,
                    Speed = Random.Range(minSpeed, maxSpeed),
                    Phase = Mathf.Clamp01((t.localPosition.y - bottom) / span) * span,
                    Rate = Random.Range(3f, 7f),
                });
            }
        }

        private void Update()
        {
            float span = Mathf.Max(0.01f, top - bottom);
            float now = Time.time;
            foreach (var b in bubbles)
            {
                if (b.T == null) continue;
                // Wraps into [0, span), so a bubble that reaches the top restarts at the bottom.
                float up = Mathf.Repeat(b.Phase + now * b.Speed, span);
                // The Phase term offsets each bubble's sway so they don't move in step.
                float a = now * b.Rate + b.Phase * 40f;
                b.T.localPosition = new Vector3(
                    b.Rest.x + Mathf.Sin(a) * wobble,
                    bottom + up,
                    b.Rest.z + Mathf.Cos(a * 0.7f) * wobble);

                // Gentle swell as it rises, and pops out (shrinks to nothing) at the top.
                float grow = Mathf.Lerp(0.7f, 1.15f, up / span);
                // Scale is zero at the bottom and reaches full over the first 0.01 m. It shrinks
                // to zero over the last 0.015 m, so a bubble at span - 0.0075 is at half size.
                float pop = Mathf.Clamp01((span - up) / 0.015f) * Mathf.Clamp01(up / 0.01f);
                b.T.localScale = b.Scale * (grow * pop);
            }
        }
    }
}
