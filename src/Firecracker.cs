/*
 * Makes a short-lived explosion effect at a given point. Bang builds a GameObject that carries a
 * Firecracker, one flash quad, a point light, three smoke quads and an audio source, fires two
 * Sparkle bursts and plays a crack sound. LateUpdate then animates everything once per frame and
 * destroys the object after Life seconds. The mesh, the crack clip and the two template materials
 * are static and built lazily on first use, so every bang shares them. Each quad gets its own copy
 * of its material, which OnDestroy frees.
 */
using System.Collections.Generic;
using UnityEngine;
namespace FarFutureWeaponry
{
    // A small bang at a point in a ship's own frame: a flash, a brief light, sparks and a few puffs of
    // pale smoke.
    internal sealed class Firecracker : MonoBehaviour
    {
        /// <summary>
        /// Cached across all bangs; Crack() fills this on its first call and returns it afterwards.
        /// </summary>
        private static AudioClip crack;
        private static Mesh quad;
        private static Material flashMat, smokeMat;

        /// <summary>
        /// Lifetime in seconds after which LateUpdate destroys the object; the smoke progress also
        /// runs over this span.
        /// </summary>
        private const float Life = 1.6f;

        /// <summary>
        /// Position saved by Visuals.ToFrame and turned back into a world position by
        /// Visuals.FromFrame on every LateUpdate, instead of being kept as a fixed world point.
        /// </summary>
        private Vector3d where;
        private float start;
        private float size;
        private Transform flash;
        private Light light;
        private Material flashInst;
        /// <summary>
        /// Per puff: its transform, its own material copy, a drift direction, and a growth factor
        /// (rise) used to scale it over time.
        /// </summary>
        private readonly List<(Transform t, Material m, Vector3 dir, float rise)> puffs = new List<(Transform, Material, Vector3, float)>();

        public static void Bang(Vector3 at, float size)
        {
            GameObject go = new GameObject("FFW firecracker");
            Firecracker f = go.AddComponent<Firecracker>();
            f.where = Visuals.ToFrame(at);
            f.start = Time.time;
            f.size = size;
            go.transform.position = at;

            // The quad must exist before Piece runs, because Piece assigns it as the shared mesh.
            if (quad == null) quad = Visuals.Quad();
            if (flashMat == null) flashMat = Visuals.Additive(Visuals.Glow, new Color(1f, 0.85f, 0.6f, 1f));
            if (smokeMat == null) smokeMat = Visuals.AlphaBlended(Visuals.Glow, new Color(0.25f, 0.24f, 0.23f, 0.5f));

            // Each piece gets its own material, so fading this bang's tint never changes the
            // shared template or any other bang.
            f.flash = Piece(go.transform, flashMat, out f.flashInst);
            f.light = go.AddComponent<Light>();
            f.light.type = LightType.Point;
            f.light.color = new Color(1f, 0.75f, 0.45f);
            // The range grows with size, e.g. size 1 gives 12 + 8 = 20.
            f.light.range = 12f + size * 8f;
            f.light.intensity = 6f;

            for (int i = 0; i < 3; i++)
            {
                Material m;
                Transform t = Piece(go.transform, smokeMat, out m);
                // The drift is a random point within radius 0.8, biased 0.3 upward; the growth
                // factor is random between 1.2 and 2.2.
                f.puffs.Add((t, m, Random.insideUnitSphere * 0.8f + Vector3.up * 0.3f, Random.Range(1.2f, 2.2f)));
            }

            Visuals.Sparkle(at, 18, new Color(1f, 0.7f, 0.3f), 0.12f * size + 0.05f, 10f + 6f * size);
            Visuals.Sparkle(at, 6, Color.white, 0.2f * size, 4f);

            AudioSource src = go.AddComponent<AudioSource>();
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 8f;
            src.maxDistance = 2000f;
            src.dopplerLevel = 0f;
            src.playOnAwake = false;
            // A random pitch between 0.85 and 1.2 keeps repeated bangs from sounding identical.
            src.pitch = Random.Range(0.85f, 1.2f);
            src.volume = GameSettings.SHIP_VOLUME;
            src.PlayOneShot(Crack());
        }

        private static Transform Piece(Transform parent, Material shared, out Material inst)
        {
            GameObject go = new GameObject("quad");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = quad;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            // This copy belongs to the Firecracker that owns the parent and is destroyed in its
            // OnDestroy.
            inst = new Material(shared);
            r.sharedMaterial = inst;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go.transform;
        }

        // A fast decaying burst of noise that gets duller as it fades.
        private static AudioClip Crack()
        {
            if (crack != null) return crack;
            const int rate = 44100;
            // 0.35 s at 44100 Hz gives 15435 mono samples.
            float[] samples = new float[(int)(rate * 0.35f)];
            // A fixed seed means the clip is the same each time it is generated.
            System.Random rng = new System.Random(7);
            float lp = 0f;
            for (int i = 0; i < samples.Length; i++)
            {
                float t = i / (float)rate;
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                // One-pole low-pass filter whose coefficient slides from 0.9 at the start to 0.08
                // by 0.12 s, then stays there.
                lp += (noise - lp) * Mathf.Lerp(0.9f, 0.08f, Mathf.Clamp01(t / 0.12f));
                // Linear attack over 0.8 ms, then exponential decay with a 45 ms time constant; by
                // 0.35 s the envelope has fallen to about exp(-7.8).
                float env = Mathf.Min(1f, t / 0.0008f) * Mathf.Exp(-t / 0.045f);
                samples[i] = Mathf.Clamp(lp * env * 1.6f, -1f, 1f);
            }
            crack = AudioClip.Create("FFW crack", samples.Length, 1, rate, false);
            crack.SetData(samples, 0);
            // Stops the cached clip from being unloaded as unused while the static field still
            // refers to it.
            crack.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return crack;
        }

        private void LateUpdate()
        {
            float life = Time.time - start;
            if (life > Life)
            {
                Destroy(gameObject);
                return;
            }
            transform.position = Visuals.FromFrame(where);
            Camera cam = Visuals.Camera;
            // Quads are turned to match the camera's rotation so they face it; the identity
            // rotation is used when there is no camera.
            Quaternion face = cam != null ? cam.transform.rotation : Quaternion.identity;

            // Flash: a quick swell.
            float pf = Mathf.Clamp01(life / 0.18f);
            flash.rotation = face;
            // Over the first 0.18 s the flash grows from 2.6 to 3.4 times size.
            flash.localScale = Vector3.one * size * Mathf.Lerp(2.6f, 3.4f, pf);
            // The tint is scaled by (1 - pf)², alpha included. At life 0.09 s, pf is 0.5 and the
            // brightness 0.25; at 0.18 s it is zero.
            flashInst.SetColor("_TintColor", new Color(1f, 0.85f, 0.6f, 1f) * (1f - pf) * (1f - pf));
            // The light falls linearly from 6 to 0 over the first 0.25 s.
            light.intensity = 6f * (1f - Mathf.Clamp01(life / 0.25f));

            // Smoke: each puff drifts off and swells until it thins away.
            foreach ((Transform t, Material m, Vector3 dir, float rise) in puffs)
            {
                // Every puff shares this progress. It is 0 until 0.05 s and reaches 1 at Life.
                float p = Mathf.Clamp01((life - 0.05f) / (Life - 0.05f));
                t.rotation = face;
                // The puff moves out along its drift direction, up to twice that vector times
                // size.
                t.localPosition = dir * size * p * 2f;
                // The scale runs from 0.6 × size to (0.6 + rise × 1.6) × size; with rise 2 that
                // ends at 3.8 × size.
                t.localScale = Vector3.one * size * (0.6f + rise * p * Life);
                // The alpha is zero for the first 0.05 s. It then follows sin(π√p) × 0.45, peaking
                // at p = 0.25 and back to zero at p = 1.
                float a = life < 0.05f ? 0f : Mathf.Sin(Mathf.PI * Mathf.Sqrt(p)) * 0.45f;
                m.SetColor("_TintColor", new Color(0.25f, 0.24f, 0.23f, a));
            }
        }

        /// <summary>
        /// Frees only the per-instance materials; the static mesh, clip and template materials stay
        /// for later bangs.
        /// </summary>
        private void OnDestroy()
        {
            if (flashInst != null) Destroy(flashInst);
            foreach ((Transform t, Material m, Vector3 dir, float rise) in puffs)
                if (m != null) Destroy(m);
        }
    }
}
