using System.Collections.Generic;
using UnityEngine;

namespace FarFutureWeaponry
{
    // rust on a part, for any weapon which rusts what it hits. it is a PartModule in its own right,
    // rather than work done inside each weapon: it carries the rust value and shows it, and any
    // weapon which wants to rust something just names this.
    //
    // with the rust shader it is drawn as one overlay per part; without it the part's own
    // materials are tinted instead
    public class ModuleFFWRust : PartModule
    {
        // persisted, so a part which loads afterwards is still rusted
        [KSPField(isPersistant = true)] public float rust = 0f;

        private PartOverlay overlay;          // shader path
        /// <summary>
        /// the starting colours are kept so each tint multiplies the original, not the last tint: a
        /// red of 0.8 at a tint of 0.5 is 0.4 however often it is redrawn
        /// </summary>
        private readonly List<(Material Mat, Color Color, float Shine, bool HadShine)> originals
            = new List<(Material, Color, float, bool)>();   // colour fallback, for shaderless builds
        /// <summary>
        /// -1 is at least 1 away from any rust in 0..1, so the first Show always draws
        /// </summary>
        private float shown = -1f;
        private bool pending;                 // over this frame's budget: built on a later Update

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int ShineId = Shader.PropertyToID("_Shininess");
        private static readonly int RustId = Shader.PropertyToID("_Rust");
        private static readonly int ScaleId = Shader.PropertyToID("_Scale");
        private static readonly int SeedId = Shader.PropertyToID("_Seed");

        // a salvo can rust hundreds of parts at once, so overlays are built at most
        // OverlaysPerFrame a frame; the rust is already saved, and a part over the budget gets its
        // overlay on a later frame.
        private const int OverlaysPerFrame = 25;
        /// <summary>
        /// shared by every part: the frame the budget was last reset in, and how much of it that
        /// frame has used
        /// </summary>
        private static int budgetFrame = -1;
        private static int budgetUsed;

        // adds rust straight on, clamped to full: for rust arriving a little at a time
        public static void AddRustLinear(Part p, float amount)
        {
            ModuleFFWRust r = p.FindModuleImplementing<ModuleFFWRust>();
            // zero or negative amounts, and parts without this module, are ignored
            if (r == null || amount <= 0f) return;
            // 0.95 + 0.1 gives 1, never more
            r.rust = Mathf.Clamp01(r.rust + amount);
            r.Show();
        }

        // a hit's rust, combined with what the part already has by Core.Rust.Add
        public static void AddRust(Part p, float amount)
        {
            ModuleFFWRust r = p.FindModuleImplementing<ModuleFFWRust>();
            if (r == null) return;
            // unlike AddRustLinear, no clamp here; the combined value is whatever Core.Rust.Add
            // returns
            r.rust = (float)Core.Rust.Add(r.rust, amount);
            r.Show();
        }

        public override void OnStart(PartModule.StartState state)
        {
            // rust of 0.001 or less on load is left undrawn
            if (rust > 0.001f) Show();
        }

        // consumes one of this frame's overlay budget, restarting it when a new frame begins
        private static bool TakeBudget()
        {
            if (Time.frameCount != budgetFrame) { budgetFrame = Time.frameCount; budgetUsed = 0; }
            // post-increment: the 25th call of a frame still gets true, the 26th and later false;
            // the count is reset by the first call in the next frame
            return budgetUsed++ < OverlaysPerFrame;
        }

        // retries a deferred overlay from this part's own Update
        private void Update()
        {
            if (pending) Show();
        }

        private void Show()
        {
            // nothing to do until the rust has changed noticeably
            if (Mathf.Abs(rust - shown) < 0.002f) return;
            shown = rust;
            FfwShaders.Load();
            if (FfwShaders.Rust != null)
            {
                if (overlay == null)
                {
                    // building is rationed per frame; a part over the budget is retried from its
                    // own Update
                    if (!TakeBudget()) { shown = -1f; pending = true; return; }
                    pending = false;
                    overlay = new PartOverlay(part, FfwShaders.Rust, "FFW rust", followSource: true);
                    // the noise scale, and a seed per part, so neighbouring parts do not rust alike
                    overlay.Block.SetVector(ScaleId, new Vector4(1f, 1f, 1f, 0.4f));
                    // the seed comes from the part's persistentId alone, so a part rusts the same
                    // pattern each time; an id of 1000 gives 3 * 0.37 = 1.11
                    overlay.Block.SetFloat(SeedId, (part.persistentId % 997) * 0.37f);
                }
                // the noise shape and coverage are the shader's, so the colour path below has no
                // knowledge of either to get out of step with
                overlay.Block.SetFloat(RustId, rust);
                overlay.Apply();
                return;
            }
            // the materials are gathered once. if none has a _Color, the list stays empty and the
            // scan and log run again on every noticeable change
            if (originals.Count == 0)
            {
                // without the shader the part's own materials are tinted; their starting colours
                // and shine are kept the first time
                Log.Info($"{part.partInfo.title} on {vessel?.vesselName}: rusting (no rust " +
                         $"shader: colour tint).");
                // particle, line and trail renderers are left alone
                foreach (Renderer r in part.FindModelComponents<Renderer>())
                {
                    if (r == null || r is ParticleSystemRenderer
                        || r is LineRenderer || r is TrailRenderer) continue;
                    // Renderer.materials hands this renderer its own instances, so the tint does
                    // not spread to other parts sharing a material
                    foreach (Material m in r.materials)
                    {
                        if (m != null && m.HasProperty(ColorId))
                            originals.Add((m, m.GetColor(ColorId),
                                           m.HasProperty(ShineId) ? m.GetFloat(ShineId) : 0f,
                                           m.HasProperty(ShineId)));
                    }
                }
            }
            Core.Rust.Tint(rust, out double tr, out double tg, out double tb);
            // the shine drops with the rust on its own curve
            float sheen = (float)Core.Rust.Shine(rust);
            foreach (var m in originals)
            {
                if (m.Mat == null) continue;
                // alpha is kept from the original
                m.Mat.SetColor(ColorId, new Color(m.Color.r * (float)tr, m.Color.g * (float)tg,
                               m.Color.b * (float)tb, m.Color.a));
                // only materials which had a _Shininess are given one
                if (m.HadShine) m.Mat.SetFloat(ShineId, m.Shine * sheen);
            }
        }

        // the overlay goes with the part
        private void OnDestroy()
        {
            overlay?.Destroy();
        }
    }
}
