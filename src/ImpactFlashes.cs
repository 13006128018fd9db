/*
 * Start turns each FFW_IMPACT_FLASH node into a FlashDef. LateUpdate then polls each def's
 * BDArmory pool and, once per new explosion, fires the flash, the sparkles and the TachyonHit
 * riders before animating the live flashes. Flashes are pooled: Spawn reuses an idle Flash or
 * builds a new one, up to 64, all sharing a single quad mesh. LateUpdate fades each flash and
 * retires it when done, and OnDestroy frees the objects, their materials and the quad.
 */
using System.Collections.Generic;
using FarFutureWeaponry.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace FarFutureWeaponry
{
    // Impact flashes and sparkles when other mods' explosions go off. FFW_IMPACT_FLASH configs list the
    // explosion types that want this (name, flash size, duration, colour, light, slow/rust/damage riders,
    // sparkle count). BDArmory's explosion pools are checked every frame; each new explosion of one of
    // those types gets a flash painted over it, plus whatever else the config asks for.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class ImpactFlashes : MonoBehaviour
    {
        /// <summary>
        /// One watched explosion type as read from config. Values missing from the node keep these
        /// defaults, so SlowFactor 1 means no slowdown, and zero Rust, Damage or Sparkles leave
        /// those riders off.
        /// </summary>
        sealed class FlashDef
        {
            public string Explosion;
            public Color Color;
            public float Size = 6, Duration = 0.5f, LightRange = 40, LightIntensity = 4;
            public float SlowFactor = 1, SlowSeconds, Rust, Damage;
            public int Sparkles;
            /// <summary>
            /// Maps each pooled explosion object to the start time already handled. Pools reuse
            /// objects, so a different start time on the same object marks a fresh explosion.
            /// </summary>
            public readonly Dictionary<GameObject, float> Seen = new Dictionary<GameObject, float>();
        }

        sealed class Flash
        {
            public GameObject Go;
            public Transform T;
            public Material Mat;
            public Light Light;
            public FlashDef Def;
            /// <summary>
            /// Stored through Visuals.ToFrame and turned back with FromFrame every frame, so the
            /// flash is placed from that frame rather than from a fixed world position.
            /// </summary>
            public Vector3d Where;
            public float Start;
            public bool Busy;
        }

        readonly List<FlashDef> defs = new List<FlashDef>();
        readonly List<Flash> flashes = new List<Flash>();
        Mesh quad;

        void Start()
        {
            Bda.Init();
            foreach (var node in GameDatabase.Instance.GetConfigNodes("FFW_IMPACT_FLASH"))
            {
                var d = new FlashDef();
                d.Explosion = node.GetValue("explosion");
                if (string.IsNullOrEmpty(d.Explosion)) continue;
                d.Color = Visuals.ToColor(Rgba.Parse(node.GetValue("color"), new Rgba(1, 1, 1, 1)));
                node.TryGetValue("size", ref d.Size);
                node.TryGetValue("duration", ref d.Duration);
                node.TryGetValue("lightRange", ref d.LightRange);
                node.TryGetValue("lightIntensity", ref d.LightIntensity);
                node.TryGetValue("slowFactor", ref d.SlowFactor);
                node.TryGetValue("slowSeconds", ref d.SlowSeconds);
                node.TryGetValue("rust", ref d.Rust);
                node.TryGetValue("damage", ref d.Damage);
                node.TryGetValue("sparkles", ref d.Sparkles);
                defs.Add(d);
            }
            // Without readable pools nothing could be detected, so the defs are dropped and
            // LateUpdate returns at once.
            if (defs.Count > 0 && !Bda.ExplosionsReadable)
            {
                Log.Warn("Impact flashes are off: BDArmory's explosion pools couldn't be read.");
                defs.Clear();
            }
            Log.Info(string.Format("Impact flashes: {0} weapon explosion type(s) watched.", defs.Count));
        }

        void LateUpdate()
        {
            if (defs.Count == 0) return;
            float now = Time.time;

            for (int i = 0; i < defs.Count; i++)
            {
                var d = defs[i];
                var pool = Bda.ExplosionPool(d.Explosion);
                if (pool == null) continue;
                for (int k = 0; k < pool.Count; k++)
                {
                    var go = pool[k] as GameObject;
                    if (!Bda.ReadExplosion(go, out float startTime, out Vector3 pos)) continue;
                    if (d.Seen.TryGetValue(go, out float seen) && seen == startTime) continue;
                    d.Seen[go] = startTime;
                    // The explosion is marked seen before this check, so one found late is skipped
                    // for good. With Duration 0.5, an explosion more than 0.25 s old gets no
                    // flash, sparkles or riders.
                    if (now - startTime >= d.Duration * 0.5f) continue;
                    if (d.Size > 0) Spawn(d, pos, now);
                    if (d.Sparkles > 0) Visuals.Sparkle(pos, d.Sparkles, d.Color);
                    // Riders are applied only when one of them would change something, and the hit
                    // part is read from the explosion object.
                    if (d.SlowFactor < 1 || d.Rust > 0 || d.Damage > 0)
                        TachyonHit.Apply(Bda.ExplosionHitPart(go), d.SlowFactor, d.SlowSeconds, d.Rust, 0, d.Damage);
                }
            }

            var cam = Visuals.Camera;
            for (int i = 0; i < flashes.Count; i++)
            {
                var f = flashes[i];
                if (!f.Busy) continue;
                // While Chrono is active, the start is pushed forward by the slowed share of each
                // frame, so the flash ages at the local speed. At speed 0.25, a 0.5 s flash lasts
                // 2 s of real time.
                if (Chrono.Active) f.Start += Time.deltaTime * (1 - Chrono.SpeedAt(Visuals.FromFrame(f.Where)));
                float age = now - f.Start;
                float dur = f.Def.Duration;
                float k = FxCurves.Flash(age, dur);
                // A finished flash is hidden but stays in the list with Busy false, so Spawn can
                // reuse it.
                if (age >= dur) { f.Busy = false; f.Go.SetActive(false); continue; }
                f.T.position = Visuals.FromFrame(f.Where);
                if (cam != null) f.T.rotation = cam.transform.rotation;        // a flat quad facing the camera
                f.T.localScale = Vector3.one * (f.Def.Size * FxCurves.FlashSize(age, dur));
                var c = f.Def.Color;
                // The alpha is the configured alpha scaled by the curve and halved, so alpha 1 at
                // k 0.8 gives 0.4.
                f.Mat.SetColor("_TintColor", new Color(c.r, c.g, c.b, c.a * k * 0.5f));
                f.Light.intensity = f.Def.LightIntensity * k;
            }
        }

        void Spawn(FlashDef d, Vector3 pos, float now)
        {
            Flash f = null;
            for (int i = 0; i < flashes.Count; i++) if (!flashes[i].Busy) { f = flashes[i]; break; }
            if (f == null)
            {
                // With 64 flashes live, a new one is simply not shown; its sparkles and riders
                // still run in LateUpdate.
                if (flashes.Count >= 64) return;       // enough flashes on at once
                // One quad mesh is shared by every flash; it is made on first need and destroyed
                // in OnDestroy.
                if (quad == null) quad = Visuals.Quad();
                var go = new GameObject("FFW impact flash");
                var mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = quad;
                var mr = go.AddComponent<MeshRenderer>();
                // Each flash gets its own material because LateUpdate sets the tint per flash.
                var mat = Visuals.Additive(Visuals.Glow, Color.white);
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                var lt = go.AddComponent<Light>();
                lt.type = LightType.Point;
                lt.shadows = LightShadows.None;
                f = new Flash { Go = go, T = go.transform, Mat = mat, Light = lt };
                flashes.Add(f);
            }
            f.Def = d;
            f.Where = Visuals.ToFrame(pos);
            f.Start = now;
            f.Busy = true;
            f.Light.color = d.Color;
            f.Light.range = d.LightRange;
            // Spawn runs inside LateUpdate before the animation loop, so intensity, scale and
            // facing are set from the curve in the same frame.
            f.Light.intensity = 0;
            f.T.position = pos;
            f.Go.SetActive(true);
        }

        void OnDestroy()
        {
            foreach (var f in flashes)
            {
                if (f.Go != null) Destroy(f.Go);
                if (f.Mat != null) Destroy(f.Mat);
            }
            flashes.Clear();
            if (quad != null) Destroy(quad);
        }
    }
}
