/*
 * Runs the weapon fields and short visual effects of the flight scene from one component that sets
 * itself as Instance. Detonation applies a warhead's direct effects (EMP, crew kill, glitch,
 * infection, part breaking and tachyon hits), then may create a Field with its sound, light,
 * sphere, ring and particles. Each physics step pulls, destroys, catches, rinses or cuts according
 * to the look Fields.At gives for the field's age. Each frame, Update moves effect start times
 * forward where Chrono reports slowed time, and LateUpdate draws everything and drops what has
 * expired. RefreshZones runs before both passes so the Chrono zones they read match this tick's
 * tachyon speeds, and Remove and OnDestroy free every GameObject, mesh and material made here.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using FarFutureWeaponry.Core;
using UnityEngine;

namespace FarFutureWeaponry
{
    // The field machinery. A live field pulls parts in, holds vessels in stasis, or destroys
    // what is inside it. Visuals go through Vfxr when it is installed, and otherwise through
    // the mesh, particle and material path below.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class FieldManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component, so a
        /// newer instance that has already taken over is left in place.
        /// </summary>
        public static FieldManager Instance { get; private set; }

        // Set whilst a scene change is under way, so a shattered hull is cleared rather than replayed.
        public static bool SceneChanging { get; private set; }

        /// <summary>
        /// Live fields. FixedUpdate walks this list backwards because it removes ended fields by
        /// index inside the loop.
        /// </summary>
        private readonly List<Field> fields = new List<Field>();
        /// <summary>
        /// Short effects. Each holds a Start time that Update pushes forward in slowed zones, and
        /// LateUpdate drops it once its age passes its own length.
        /// </summary>
        private readonly List<Flash> flashes = new List<Flash>();
        private readonly List<Ripple> ripples = new List<Ripple>();
        private readonly List<Wave> waves = new List<Wave>();
        private readonly List<Arcs> arcs = new List<Arcs>();
        /// <summary>
        /// Shatter effects whose field has gone but whose hull is not finished; LateUpdate ticks
        /// each one until Done and then drops it.
        /// </summary>
        private readonly List<ShatterFx> duds = new List<ShatterFx>();
        /// <summary>
        /// Scratch list that Bda.LiveExplosions refills in PauseBlasts: each entry pairs an
        /// explosion behaviour with the property that holds its age.
        /// </summary>
        private readonly List<(Behaviour, PropertyInfo)> live = new List<(Behaviour, PropertyInfo)>();
        /// <summary>
        /// Parts marked for destruction during a physics pass. They are exploded after the loop
        /// over v.parts, not while that list is being walked.
        /// </summary>
        private readonly List<Part> doomed = new List<Part>();
        private readonly List<PhaseLensFx> lenses = new List<PhaseLensFx>();
        /// <summary>
        /// Synthesised clips cached by key across instances; Clip rebuilds an entry whose clip
        /// Unity has destroyed.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        /// <summary>
        /// Sample rate used both to create every clip and to synthesise its samples, so the clip
        /// length in samples matches the duration FieldSound was asked for.
        /// </summary>
        private const int Rate = 44100;

        // Range of the point light a flash gets when VFX Reconfigured is missing.
        private const float FallbackLightRange = 250f;

        // How long before a tachyon field's end its closing sweep starts.
        private const float EndSweepSeconds = 0.7f;

        /// <summary>
        /// Phase lens lifetime and base radius. The radius LateUpdate sets grows from 0.6 to 1.2
        /// times this: 16.8 m at the start, 33.6 m at the end.
        /// </summary>
        private const float PhaseLensSeconds = 0.7f;
        private const float PhaseLensRadius = 28f;

        // Cached property ids: they are set every frame per wave and per lens.
        private static readonly int WaveId = Shader.PropertyToID("_Wave");
        private static readonly int WaveShapeId = Shader.PropertyToID("_WaveShape");
        private static readonly int WaveColourId = Shader.PropertyToID("_Color");
        private static readonly int PhaseLensId = Shader.PropertyToID("_Lens");

        /// <summary>
        /// One quad shared by every phase lens, built on first use and destroyed in OnDestroy; each
        /// lens gets its own material.
        /// </summary>
        private Mesh lensQuad;

        /// <summary>
        /// A phase flash: a small flash and a short lens distortion, or a ripple when the
        /// lens shader is missing.
        /// </summary>
        internal void PhaseFlash(Vector3 at, Color c)
        {
            // The flash part is shown whether or not the lens shader exists: radius 12 for 0.35 s.
            SmallFlash(at, c, 12f, 0.35f);
            // Loads the shaders before PhaseLens is read, so the null test below reflects whether
            // the shader is really missing.
            FfwShaders.Load();
            if (FfwShaders.PhaseLens == null)
            {
                // Without the lens shader, a shader-free ripple stands in.
                ripples.Add(new Ripple
                {
                    Where = Visuals.ToFrame(at), Start = Time.time, Seconds = 0.6f, Radius = 30f,
                });
                return;
            }
            // Built once. The four corners span -1 to 1 in x and y, and the two triangles 0-1-2
            // and 0-2-3 cover the square.
            if (lensQuad == null)
            {
                lensQuad = new Mesh { name = "FFW phase lens quad" };
                lensQuad.vertices = new[]
                {
                    new Vector3(-1f, -1f, 0f), new Vector3(1f, -1f, 0f), new Vector3(1f, 1f, 0f), new Vector3(-1f, 1f, 0f),
                };
                lensQuad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                // Huge bounds, so the quad is never culled.
                lensQuad.bounds = new Bounds(Vector3.zero, Vector3.one * 200000f);
            }

            // A fresh GameObject and material for each lens, so every lens carries its own _Lens
            // vector. LateUpdate destroys both once the lens's age reaches PhaseLensSeconds.
            var go = new GameObject("FFW phase lens");
            go.transform.position = at;
            go.AddComponent<MeshFilter>().sharedMesh = lensQuad;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(FfwShaders.PhaseLens);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // Position is stored through Visuals.ToFrame and read back each frame with
            // Visuals.FromFrame, as for every effect in this class.
            lenses.Add(new PhaseLensFx
            {
                Where = Visuals.ToFrame(at), Start = Time.time, Go = go, Mat = mr.sharedMaterial,
            });
        }

        /// <summary>
        /// A hop: a phase flash followed by a contracting ripple.
        /// </summary>
        internal void HopFlash(Vector3 at)
        {
            // The negative radius selects the contracting branch in LateUpdate: over 0.5 s the
            // ring radius shrinks from 45 × 1.4 = 63 m to 45 × 0.1 = 4.5 m.
            PhaseFlash(at, new Color(0.7f, 0.75f, 1f));
            ripples.Add(new Ripple
            {
                Where = Visuals.ToFrame(at), Start = Time.time, Seconds = 0.5f, Radius = -45f,
            });
        }

        /// <summary>
        /// Returns the cached clip for key, or calls make for mono samples and builds a
        /// one-channel, non-streamed clip of that many samples at Rate. The c != null test catches
        /// a clip Unity destroyed, which is then rebuilt and replaces the entry.
        /// </summary>
        private static AudioClip Clip(string key, Func<float[]> make)
        {
            if (clips.TryGetValue(key, out var c) && c != null) return c;
            var s = make();
            c = AudioClip.Create("FFW " + key, s.Length, 1, Rate, false);
            c.SetData(s, 0);
            // Keeps the clip from being unloaded by an unused-asset sweep while it sits in the
            // static cache with nothing else referencing it.
            c.hideFlags = HideFlags.DontUnloadUnusedAsset;
            clips[key] = c;
            return c;
        }

        /// <summary>
        /// Duration rounded to two decimals: Key("rumble", 3.0) gives "rumble:3.00", so fields
        /// whose durations round alike share one clip.
        /// </summary>
        private static string Key(string what, double seconds) => what + ":" + seconds.ToString("0.00");

        // The start sound for a field kind, cached by key; the rumble's key carries the duration.
        private static AudioClip StartSound(FieldSpec s)
        {
            // Tachyon, Rinse and Seismic each use one fixed clip. Every other kind gets a rumble
            // 0.3 s longer than its duration, cached per duration key.
            switch (s.Kind)
            {
                case FieldKind.Tachyon:
                    return Clip("tachyon-start",
                        () => FieldSound.Sweep(Rate, 0.9f, 1400, 140, 3));
                case FieldKind.Rinse:
                    return Clip("rinse",
                        () => FieldSound.Sweep(Rate, 2.2f, 700, 90, 6));
                case FieldKind.Seismic:
                    return Clip("seismic", () => FieldSound.Seismic(Rate, 4f, 7));
                default:
                    return Clip(Key("rumble", s.Duration),
                        () => FieldSound.Rumble(Rate, (float)s.Duration + 0.3f, true, 5));
            }
        }

        private static AudioClip EndSound() =>
            Clip("tachyon-end", () => FieldSound.Sweep(Rate, 0.7f, 140, 1500, 4));

        /// <summary>
        /// Builds a spec's clips ahead of use, so Detonation finds them in the cache; a tachyon
        /// spec also gets its end sweep. Kind None has no sound.
        /// </summary>
        internal static void Prepare(FieldSpec s)
        {
            if (s.Kind == FieldKind.None) return;
            StartSound(s);
            if (s.Kind == FieldKind.Tachyon) EndSound();
        }

        /// <summary>
        /// SceneChanging is static and stays true after the previous scene's switch, so each new
        /// instance resets it.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            SceneChanging = false;
            GameEvents.onGameSceneSwitchRequested.Add(OnSceneSwitch);
        }

        /// <summary>
        /// Hooks TimeStop up to RestVelocity once the integrations are initialised.
        /// </summary>
        private void Start()
        {
            Bda.Init();
            Vfxr.Init();
            TimeStop.RestVelocity = p => RestVelocity(p);
        }

        /// <summary>
        /// Remove reads this flag to clear an unfinished shatter effect instead of handing it to
        /// duds.
        /// </summary>
        private void OnSceneSwitch(GameEvents.FromToAction<GameScenes, GameScenes> fromTo) => SceneChanging = true;

        /// <summary>The ground's own velocity where it is, for a spawned body's launch.</summary>
        private static Vector3d RestVelocity(Vector3 pos)
        {
            // Surface velocity of the ground at pos from the body's rotation, or zero when there
            // is no body or inverseRotation is set, minus the Krakensbane frame velocity so it is
            // expressed in the current frame.
            var b = FlightGlobals.currentMainBody;
            Vector3d v = b == null || b.inverseRotation ? Vector3d.zero : b.getRFrmVel(pos);
            return v - Krakensbane.GetFrameVelocity();
        }

        /// <summary>A short flash at a point.</summary>
        internal void SmallFlash(Vector3 at, Color c, float radius, float seconds)
        {
            // Seconds is floored at 0.05 because LateUpdate divides by it and by 0.3 × it. The
            // core is 70% of the way from c to white, and a point light is made only when Vfxr is
            // absent.
            flashes.Add(new Flash
            {
                Where = Visuals.ToFrame(at),
                Start = Time.time,
                Seconds = Mathf.Max(0.05f, seconds),
                Radius = radius,
                Edge = c,
                Core = Color.Lerp(c, Color.white, 0.7f),
                Light = Vfxr.Present ? null : MakeLight(at, c),
            });
        }

        /// <summary>
        /// Runs a bomb's direct effects, its optional flash, and, unless the spec's kind is None,
        /// builds and registers a Field at where.
        /// </summary>
        internal void Detonation(ModuleFFWBomb bomb, FieldSpec spec, Vector3 where, string source)
        {
            // One timestamp shared by the flash and the field's Start.
            float now = Time.time;
            // Direct effects come first and run for every bomb, including those whose spec makes
            // no field.
            WarheadEffects(bomb, where);

            // Only with a positive radius and a colour string; an unparsable colour falls back to
            // white. The flash lasts at least 0.2 s.
            if (bomb.flashRadius > 0f && !string.IsNullOrEmpty(bomb.flashColor))
            {
                Color flashColor = Visuals.ToColor(Rgba.Parse(bomb.flashColor, new Rgba(1f, 1f, 1f, 1f)));
                flashes.Add(new Flash
                {
                    Where = Visuals.ToFrame(where),
                    Start = now,
                    Seconds = Mathf.Max(0.2f, bomb.flashSeconds),
                    Radius = bomb.flashRadius,
                    Edge = flashColor,
                    Core = Color.Lerp(flashColor, Color.white, 0.7f),
                    Light = Vfxr.Present ? null : MakeLight(where, flashColor),
                });
            }

            // Kind None ends here: no field, sound or visuals beyond the warhead effects and
            // flash.
            if (spec.Kind == FieldKind.None) return;

            var f = new Field
            {
                Spec = spec, Where = Visuals.ToFrame(where), Start = now, Source = source,
                Weapon = bomb.part.partInfo.title,
                BlastModel = bomb.blastModelPath, BlastSound = bomb.blastSoundPath,
            };
            // Colours per kind. Warp and Seismic get no SphereColour, as they get no sphere; the
            // default branch covers Tachyon and any other kind.
            switch (spec.Kind)
            {
                case FieldKind.Gravity:
                    f.Edge = new Color(0.75f, 0.8f, 1f);
                    f.Core = Color.white;
                    f.SphereColour = new Color(0.85f, 0.9f, 1f);
                    break;
                case FieldKind.Warp:
                    f.Edge = new Color(0.3f, 0.5f, 1f);
                    f.Core = new Color(0.9f, 0.95f, 1f);
                    break;
                case FieldKind.Rinse:
                    f.Edge = new Color(0.25f, 0.55f, 1f);
                    f.Core = new Color(0.8f, 0.9f, 1f);
                    f.SphereColour = new Color(0.12f, 0.45f, 1f);
                    break;
                case FieldKind.Seismic:
                    f.Edge = new Color(0.3f, 0.65f, 1f);
                    f.Core = Color.white;
                    break;
                default:
                    f.Edge = new Color(0.25f, 1f, 0.4f);
                    f.Core = new Color(0.85f, 1f, 0.85f);
                    f.SphereColour = new Color(0.25f, 1f, 0.4f);
                    break;
            }

            // Root object for the field. Sphere, ring and particles are parented to it, and Remove
            // destroys it 3 s later so their particles can fade.
            f.Go = new GameObject("FFW field " + spec.Kind);
            f.Go.transform.position = where;

            // MakeLight returns the Light, so GetComponent<Light> here gives back that same
            // component.
            if (!Vfxr.Present) f.Light = MakeLight(where, f.Edge).GetComponent<Light>();

            // Fully 3D sound with no Doppler. It is audible out to six times the field radius, so
            // a 500 m field reaches 3000 m, and the volume is read from the settings once, here.
            f.Audio = f.Go.AddComponent<AudioSource>();
            f.Audio.spatialBlend = 1f;
            f.Audio.dopplerLevel = 0f;
            f.Audio.rolloffMode = AudioRolloffMode.Logarithmic;
            f.Audio.minDistance = 30f;
            f.Audio.maxDistance = (float)spec.Radius * 6f;
            f.Audio.volume = GameSettings.SHIP_VOLUME;
            f.Audio.PlayOneShot(StartSound(spec));

            // Only these kinds get a sphere, which DrawSphere shows or hides each frame.
            if (spec.Kind == FieldKind.Tachyon ||
                spec.Kind == FieldKind.Gravity || spec.Kind == FieldKind.Rinse)
                MakeSphere(f);
            if (spec.Kind == FieldKind.Seismic)
            {
                // The ring's damage and thickness come from the bomb and are read later by Cut and
                // DrawRing.
                f.RingDamage = bomb.ringDamage;
                f.RingThickness = bomb.ringThickness;
                MakeRing(f);
            }

            // Inflowing air is drawn only for the pulling kinds.
            if (spec.Kind == FieldKind.Gravity || spec.Kind == FieldKind.Warp)
                f.Air = AirParticles(f);

            if (spec.Kind == FieldKind.Tachyon)
            {
                f.Shimmer = ShimmerParticles(f, false);
                f.NearShimmer = ShimmerParticles(f, true);
                // The bomb's own part is captured for shattering only when the bomb asks for it.
                if (bomb.shatter) f.Shatter = ShatterFx.Capture(bomb.part);
            }

            // Buildings are gathered once, at detonation, for warp fields with an inner radius and
            // for seismic fields. The squared test against 4r² keeps those within twice the
            // radius: 200 m for a 100 m field.
            if ((spec.Kind == FieldKind.Warp && spec.InnerRadius > 0) ||
                spec.Kind == FieldKind.Seismic)
            {
                f.Buildings = new List<DestructibleBuilding>();
                foreach (var b in FindObjectsOfType<DestructibleBuilding>())
                    if (b != null && (b.transform.position - where).sqrMagnitude < spec.Radius * spec.Radius * 4)
                        f.Buildings.Add(b);
            }

            fields.Add(f);
            Log.Info($"{spec.Kind} field from {f.Weapon}: radius {spec.Radius:0} m, {spec.Duration:0.#} s" +
                (Vfxr.Present ? "" : " (no VFX Reconfigured EffectsApi: no lens or flash)"));
        }

        // The rest of a warhead's payload, each effect off when its radius is zero.
        private void WarheadEffects(ModuleFFWBomb b, Vector3 at)
        {
            // Vessels are picked by their closest part, not their centre of mass.
            var near = new List<Vessel>();
            // The largest of the effect radii. When all are zero the scan is skipped, and every
            // block below that reads near has nothing to do.
            float reach = Mathf.Max(Mathf.Max(b.empRadius, b.krakenRadius),
                                    Mathf.Max(b.killCrewRadius, Mathf.Max(b.hitRadius, Mathf.Max(b.fleshRadius, b.breakRadius))));
            // Skips the bomb's own vessel and any vessel TimeStop holds; distance is to the
            // nearest part pivot.
            if (reach > 0f)
                foreach (var v in FlightGlobals.VesselsLoaded)
                    if (v != null && v != b.vessel && !TimeStop.Stopped(v) && ClosestPart(v, at) <= reach) near.Add(v);

            if (b.empRadius > 0f)
            {
                foreach (var v in near)
                    if (ClosestPart(v, at) <= b.empRadius)
                    {
                        if (b.antennaSeconds > 0f) Targets.Blackout(v, b.antennaSeconds);
                        // Takes from tanks in part order until the total is met. With a drain of
                        // 100 and tanks of 60 and 80, the first is emptied and 40 is taken from
                        // the second.
                        if (b.ecDrain > 0.0)
                        {
                            // Whatever each tank will give, up to the drain in total.
                            double drained = 0.0;
                            foreach (Part p in v.parts)
                            {
                                PartResource ec = p.Resources.Get("ElectricCharge");
                                // Once the total is reached, later parts are still visited but
                                // give nothing.
                                if (ec == null || drained >= b.ecDrain) continue;
                                double take = Math.Min(ec.amount, b.ecDrain - drained);
                                ec.amount -= take;
                                drained += take;
                            }
                            Log.Info($"{b.part.partInfo.title}: drained {drained:0} EC from {v.vesselName}.");
                        }
                    }
                // The EMP flash (0.6 × radius for 0.4 s) and seven arcs for 0.7 s are shown even
                // when no vessel was in range.
                var color = Visuals.ToColor(Rgba.Parse(b.arcColor, new Rgba(0.4f, 0.9f, 1f, 1f)));
                SmallFlash(at, color, b.empRadius * 0.6f, 0.4f);
                AddArcs(at, b.empRadius, 0.7f, color);
            }

            // Every vessel within the crew-kill radius loses its crew and gets a contour wave,
            // even when no one was aboard.
            if (b.killCrewRadius > 0f)
                foreach (var v in near)
                    if (ClosestPart(v, at) <= b.killCrewRadius)
                    {
                        int n = KillCrew(v);
                        if (n > 0) Log.Info($"{b.part.partInfo.title}: {n} Kerbal(s) aboard {v.vesselName} killed.");
                        ContourWave(v, at, Visuals.ToColor(Rgba.Parse(b.waveColor, new Rgba(1f, 0.1f, 0.1f, 1f))));
                    }

            // Only the single nearest vessel within the radius is glitched; on equal distances the
            // first in near is kept.
            if (b.krakenRadius > 0f)
            {
                Vessel target = null;
                float best = float.MaxValue;
                foreach (var v in near)
                {
                    float d = ClosestPart(v, at);
                    if (d <= b.krakenRadius && d < best) { best = d; target = v; }
                }
                if (target != null)
                {
                    FfwShaders.Load();
                    // The red contour wave stands in only when the glitch shader is missing.
                    if (FfwShaders.Glitch == null)
                        ContourWave(target, at, Visuals.ToColor(Rgba.Parse(b.waveColor, new Rgba(1f, 0.1f, 0.1f, 1f))));
                    KrakenGlitch.Start(target, at, 1.2f, b.krakenSeconds,
                        b.krakenDetach, b.krakenAngle, b.krakenShift);
                }
            }

            // As with the glitch, only the nearest vessel in range is infected, and it always gets
            // a contour wave.
            if (b.fleshRadius > 0f)
            {
                Vessel target = null;
                float best = float.MaxValue;
                foreach (var v in near)
                {
                    float d = ClosestPart(v, at);
                    if (d <= b.fleshRadius && d < best) { best = d; target = v; }
                }
                if (target != null)
                {
                    ContourWave(target, at, Visuals.ToColor(Rgba.Parse(b.waveColor, new Rgba(1f, 0.1f, 0.1f, 1f))));
                    FleshScenario.Infect(target, at);
                }
            }

            // Parts qualify when they are not the root, carry no crew, weigh less than breakMass
            // including resources, and have a solid collider within breakRadius. They are
            // collected first and then exploded.
            if (b.breakRadius > 0f)
            {
                var small = new List<Part>();
                foreach (var v in near)
                    foreach (Part p in v.parts)
                        if (p != null && p != v.rootPart && p.protoModuleCrew.Count <= 0 &&
                            p.mass + p.GetResourceMass() < b.breakMass &&
                            NearestOnPart(p, at) <= b.breakRadius)
                            small.Add(p);
                foreach (Part p in small)
                    if (p != null) p.explode();
                if (small.Count > 0)
                    Log.Info($"{b.part.partInfo.title}: broke {small.Count} small part(s) at the hit.");
            }

            // Skipped when the hit would do nothing: no slow, no rust and no damage.
            if (b.hitRadius > 0f && (b.slowFactor < 1f || b.rustAmount > 0f || b.hitDamage > 0f))
                foreach (var v in near)
                {
                    // Per vessel, the part whose pivot is nearest; squared distances are compared
                    // against hitRadius².
                    Part nearest = null;
                    float d = float.MaxValue;
                    foreach (Part p in v.parts)
                    {
                        if (p == null) continue;
                        float s = (p.transform.position - at).sqrMagnitude;
                        if (s < d) { d = s; nearest = p; }
                    }
                    // With a slow, rust is applied as a rate over the slow instead of at once:
                    // rustAmount 0.6 over 3 s gives 0 now and 0.2 per second.
                    if (nearest != null && d <= b.hitRadius * b.hitRadius)
                        TachyonHit.Apply(nearest, b.slowFactor, b.slowSeconds,
                            b.slowSeconds > 0f ? 0f : b.rustAmount,
                            b.slowSeconds > 0f ? b.rustAmount / b.slowSeconds : 0f,
                            b.hitDamage);
                }
        }

        // A wave that moves over the vessel's own parts when the wave shader ships, and
        // otherwise a tinted sphere that grows from the vessel's centre of mass.
        private void ContourWave(Vessel v, Vector3 at, Color colour)
        {
            // Wave sets Start and Colour; the branches below fill in its position, size, length
            // and overlays.
            var wave = new Wave { Start = Time.time, Colour = colour };
            FfwShaders.Load();
            if (FfwShaders.Wave != null)
            {
                // How far the farthest part is: the wave should clear the whole vessel.
                float reach = 0f;
                foreach (Part p in v.parts)
                    if (p != null) reach = Mathf.Max(reach, Vector3.Distance(p.transform.position, at) + 3f);
                wave.Where = Visuals.ToFrame(at);
                wave.Radius = reach;
                // About 12 m/s, clamped: a 24 m reach takes 2 s, 6 m takes 0.8 s and 60 m takes
                // 2.5 s.
                wave.Seconds = Mathf.Clamp(reach / 12f, 0.8f, 2.5f);
                // Anchored to the root part, so Origin follows the vessel as it moves; without a
                // root it stays at the frame position.
                if (v.rootPart != null)
                {
                    wave.Anchor = v.rootPart.transform;
                    wave.Local = wave.Anchor.InverseTransformPoint(at);
                }
                wave.Overlays = new List<PartOverlay>();
                // One overlay per part. Overlays that come back Empty are destroyed at once and
                // never stored.
                foreach (Part p in v.parts)
                {
                    if (p == null) continue;
                    var o = new PartOverlay(p, FfwShaders.Wave, "FFW contour wave", true);
                    if (o.Empty) o.Destroy(); else wave.Overlays.Add(o);
                }
            }
            else
            {
                // The sphere covers at least a 10 m vessel and spans 1.2 × that size. Overlays
                // stays null, which LateUpdate uses to choose the tint-sphere branch and end the
                // wave at k = 1.
                float r = Mathf.Max(10f, v.vesselSize.magnitude);
                wave.Where = Visuals.ToFrame(v.CoM);
                wave.Seconds = 0.9f;
                wave.Radius = r * 1.2f;
                if (v.rootPart != null)
                {
                    wave.Anchor = v.rootPart.transform;
                    wave.Local = wave.Anchor.InverseTransformPoint(v.CoM);
                }
            }
            waves.Add(wave);
        }

        // The nearest point on a part's enabled, solid colliders, or the part's position
        // when none of them count.
        private static float NearestOnPart(Part p, Vector3 at)
        {
            // Distance to the closest point of each qualifying collider's bounding box: zero when
            // at lies inside a box, and the part's pivot distance when no collider qualifies.
            float best = float.MaxValue;
            foreach (Collider c in p.GetComponentsInChildren<Collider>())
                if (c != null && c.enabled && !c.isTrigger && !Visuals.OnCamera(c))
                    best = Mathf.Min(best, Vector3.Distance(c.bounds.ClosestPoint(at), at));
            return best < float.MaxValue ? best : Vector3.Distance(p.transform.position, at);
        }

        /// <summary>
        /// Distance to the nearest part pivot. A vessel with no non-null parts gives float.MaxValue
        /// and so never falls in any radius.
        /// </summary>
        private static float ClosestPart(Vessel v, Vector3 at)
        {
            float best = float.MaxValue;
            foreach (Part p in v.parts)
                if (p != null) best = Mathf.Min(best, Vector3.Distance(p.transform.position, at));
            return best;
        }

        // Everyone aboard; a kerbal on EVA is exploded instead.
        private static int KillCrew(Vessel v)
        {
            // Returns how many died. An EVA vessel counts 1 only if it had a root part to explode.
            int n = 0;
            if (v.isEVA)
            {
                if (v.rootPart != null) { v.rootPart.explode(); n = 1; }
                return n;
            }
            foreach (Part p in v.parts)
            {
                if (p == null) continue;
                // Walks a copy, because RemoveCrewmember changes protoModuleCrew while the loop
                // runs.
                foreach (ProtoCrewMember c in new List<ProtoCrewMember>(p.protoModuleCrew))
                {
                    p.RemoveCrewmember(c);
                    c.Die();
                    n++;
                }
            }
            // So the vessel's crew list is rebuilt.
            if (n > 0)
            {
                v.CrewListSetDirty();
                GameEvents.onVesselCrewWasModified.Fire(v);
            }
            return n;
        }

        /// <summary>
        /// Seven lines of ten points each, sharing one material tinted at half alpha. The width is
        /// 2% of the radius with a 0.15 floor: a 30 m burst gives 0.6. Points are placed in
        /// LateUpdate.
        /// </summary>
        private void AddArcs(Vector3 at, float radius, float seconds, Color c)
        {
            var a = new Arcs { Where = Visuals.ToFrame(at), Start = Time.time, Seconds = seconds, Radius = radius,
                Lines = new LineRenderer[7] };
            a.Mat = Visuals.Additive(Visuals.Ribbon, new Color(c.r, c.g, c.b, 0.5f));
            for (int i = 0; i < a.Lines.Length; i++)
            {
                var go = new GameObject("FFW arc");
                var lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = a.Mat;
                lr.positionCount = 10;
                lr.useWorldSpace = true;
                lr.widthMultiplier = Mathf.Max(0.15f, radius * 0.02f);
                // White vertex colour: the tint comes from the material.
                lr.startColor = lr.endColor = Color.white;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                a.Lines[i] = lr;
            }
            arcs.Add(a);
        }

        /// <summary>
        /// Starts at zero intensity; LateUpdate sets brightness and position each frame, and the
        /// owner destroys the light's GameObject.
        /// </summary>
        private static Light MakeLight(Vector3 where, Color c)
        {
            var light = new GameObject("FFW flash light") { transform = { position = where } }
                .AddComponent<Light>();
            light.type = LightType.Point;
            light.color = c;
            light.intensity = 0;
            light.shadows = LightShadows.None;
            // The default 10 m range is far too short for a flash.
            light.range = FallbackLightRange;
            return light;
        }

        /// <summary>
        /// Marked dynamic because DrawRing rewrites vertices and colours every frame. The ring is a
        /// child of the field's root object.
        /// </summary>
        private void MakeRing(Field f)
        {
            f.RingMesh = new Mesh { name = "FFW seismic ring" };
            f.RingMesh.MarkDynamic();
            // Additive, so the vertex colours carry the glow.
            f.RingMat = Visuals.Additive(Visuals.White, new Color(0.5f, 0.5f, 0.5f, 0.5f));
            var go = new GameObject("FFW seismic ring");
            go.transform.SetParent(f.Go.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = f.RingMesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = f.RingMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            f.RingT = go.transform;
        }

        // Inner, mid and outer: a radial glow profile, so the band is a narrow glowing
        // loop rather than a filled disc.
        private static readonly float[] RingOffsets = { -1f, -0.2f, 0f, 0.2f, 1f };
        /// <summary>
        /// Alpha weight for each offset in RingOffsets: full at the centre loop, 0.6 either side,
        /// zero at both edges.
        /// </summary>
        private static readonly float[] RingGlow = { 0f, 0.6f, 1f, 0.6f, 0f };

        /// <summary>
        /// Buffers shared by every ring: 193 × 5 = 965 vertices and 192 × 4 × 6 = 4608 indices. The
        /// triangle table is built once and the vertex and colour arrays are refilled before each
        /// upload.
        /// </summary>
        private static Vector3[] ringV;
        private static Color[] ringC;
        private static int[] ringT;
        private const int RingSegments = 192;

        // The seismic ring as a mesh: an annulus lying across the local horizontal.
        private static void DrawRing(Field f, Vector3 centre, float radius, float alpha)
        {
            // Hides the ring below 0.5 m radius or at near-zero alpha.
            if (f.RingMesh == null) return;
            bool on = radius > 0.5f && alpha > 0.003f;
            f.RingT.gameObject.SetActive(on);
            if (!on) return;

            // Up points away from the body's centre, so the annulus lies flat on the local
            // horizontal.
            Vector3 up = (centre - FlightGlobals.currentMainBody.position).normalized;
            f.RingT.position = centre;
            f.RingT.rotation = Quaternion.FromToRotation(Vector3.up, up);

            // Half-width of the band, at least 4 m. Thickness 10 gives 12, so the band runs from
            // radius - 12 to radius + 12 with its glow peak at the radius.
            float spread = Mathf.Max(4f, f.RingThickness * 1.2f);
            int n = RingOffsets.Length;
            // Each pair of neighbouring segments and offsets makes a quad of two triangles.
            if (ringV == null)
            {
                ringV = new Vector3[(RingSegments + 1) * n];
                ringC = new Color[ringV.Length];
                ringT = new int[RingSegments * (n - 1) * 6];
                int k = 0;
                for (int seg = 0; seg < RingSegments; seg++)
                    for (int a = 0; a < n - 1; a++)
                    {
                        // p is the vertex at this segment and offset; q is the same offset one
                        // segment on.
                        int p = seg * n + a, q = (seg + 1) * n + a;
                        ringT[k++] = p; ringT[k++] = q; ringT[k++] = p + 1;
                        ringT[k++] = p + 1; ringT[k++] = q; ringT[k++] = q + 1;
                    }
            }
            var v = ringV; var c = ringC; var t = ringT;

            Color rim = new Color(0.35f, 0.7f, 1f);
            // Runs to RingSegments inclusive. The last column repeats angle 2π, so the ring closes
            // without indices wrapping to column 0.
            for (int seg = 0; seg <= RingSegments; seg++)
            {
                float th = 2f * Mathf.PI * seg / RingSegments;
                float co = Mathf.Cos(th), si = Mathf.Sin(th);
                // Not uniform: a band that is smooth all the way round looks like a hoop.
                float breathe = 0.85f + 0.15f * Mathf.Sin(th * 37f + Time.time * 23f);
                for (int a = 0; a < n; a++)
                {
                    // Inner vertices are clamped to the centre, so a ring smaller than its spread
                    // never turns inside out.
                    float r = Mathf.Max(0f, radius + RingOffsets[a] * spread);
                    v[seg * n + a] = new Vector3(co * r, 0f, si * r);
                    float alphaAt = RingGlow[a] * alpha * breathe;
                    // Offset index 2 is the centre loop, drawn 60% of the way towards white.
                    Color rimA = a == 2 ? Color.Lerp(rim, Color.white, 0.6f) : rim;
                    // Additive: the colour is weighted by the same alpha, so it fades out with it.
                    c[seg * n + a] = new Color(rimA.r * alphaAt, rimA.g * alphaAt, rimA.b * alphaAt, alphaAt);
                }
            }

            // A new mesh has no vertices, so the first call sets everything including triangles;
            // later calls only replace vertices and colours.
            if (f.RingMesh.vertexCount != v.Length)
            {
                // Only rebuild the triangles when the mesh is new.
                f.RingMesh.Clear();
                f.RingMesh.vertices = v; f.RingMesh.colors = c; f.RingMesh.triangles = t;
            }
            else
            {
                f.RingMesh.vertices = v; f.RingMesh.colors = c;
            }
            // Bounds follow the growing ring, so it is culled by its current size.
            f.RingMesh.RecalculateBounds();
        }

        private void MakeSphere(Field f)
        {
            // SphereNormals reuses the vertex array: DrawSphere treats positions as normals,
            // scales the object by r and divides the camera offset by r.
            f.Sphere = Visuals.Sphere(48, 24);
            var verts = f.Sphere.vertices;
            f.SphereNormals = verts;
            f.SphereColours = new Color[verts.Length];
            // Normal blending for the rinse sphere, so it shows as a blue wash; additive
            // for the gravity and stasis spheres.
            f.SphereMat = f.Spec.Kind == FieldKind.Rinse
                ? Visuals.AlphaBlended(Visuals.White, new Color(0.5f, 0.5f, 0.5f, 0.5f))
                : Visuals.Additive(Visuals.White, new Color(0.5f, 0.5f, 0.5f, 0.5f));

            var go = new GameObject("FFW field sphere");
            go.transform.SetParent(f.Go.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = f.Sphere;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = f.SphereMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            f.SphereT = go.transform;
            // Starts hidden; DrawSphere switches it on when the look gives it a radius and alpha.
            go.SetActive(false);
        }

        /// <summary>Air particles: a shell of streaks falling inward.</summary>
        private ParticleSystem AirParticles(Field f)
        {
            // Particles start on a shell at 1.1 r and move inward fast enough to cover that
            // distance in their lifetime. For a 200 m warp field that is 220 m over 2.2 s, or -100
            // m/s.
            float r = (float)f.Spec.Radius;
            float lifetime = f.Spec.Kind == FieldKind.Warp ? 2.2f : 1.4f;
            var ps = NewParticles(f, "FFW air inflow", false, out var mat);

            var main = ps.main;
            main.startLifetime = lifetime;
            main.startSpeed = -r * 1.1f / lifetime;
            main.startSize = new ParticleSystem.MinMaxCurve(r * 0.05f, r * 0.12f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.85f, 0.88f, 0.95f, 0.1f), new Color(0.95f, 0.96f, 1f, 0.18f));
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 1500;

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = r * 1.1f;
            // Zero thickness: emitted on the shell surface only.
            shape.radiusThickness = 0f;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            // Fades in over the first quarter and out at the end of each particle's life.
            col.color = Fade((0f, 0f), (0.25f, 1f), (0.8f, 0.8f), (1f, 0f));

            var pr = ps.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Stretch;
            pr.velocityScale = 0.08f;
            pr.lengthScale = 1.5f;

            var em = ps.emission;
            // Emission starts at zero; LateUpdate turns it on only while the field pulls.
            em.rateOverTime = 0;
            ps.Play();
            return ps;
        }

        /// <summary>Stasis shimmer: motes through the whole field, or a cloud around the camera.</summary>
        private ParticleSystem ShimmerParticles(Field f, bool near)
        {
            // The far cloud fills the field with motes scaled to its radius. The near one is a 40
            // m cloud of small motes around the camera.
            float r = (float)f.Spec.Radius;
            var ps = NewParticles(f, near ? "FFW tachyon shimmer (near)" : "FFW tachyon shimmer",
                true, out var mat);

            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, near ? 0.8f : 3f);
            main.startSize = near ? new ParticleSystem.MinMaxCurve(0.08f, 0.35f)
                : new ParticleSystem.MinMaxCurve(r * 0.004f, r * 0.012f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.3f, 1f, 0.45f, 1f), new Color(0.85f, 1f, 0.9f, 1f));
            // World for the near cloud, which follows the camera, so the motes it leaves
            // stay put; local for the far one.
            main.simulationSpace = near ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            main.maxParticles = near ? 600 : 2500;

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = near ? 40f : r * 0.97f;
            // Emitted through the whole volume.
            shape.radiusThickness = 1f;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            // Seven alpha keys, so motes flicker several times over their life.
            col.color = Fade((0f, 0f), (0.15f, 1f), (0.35f, 0.25f), (0.55f, 1f), (0.75f, 0.3f), (0.9f, 0.9f), (1f, 0f));

            var em = ps.emission;
            em.rateOverTime = 0;

            // Unparented, so it can be moved to the camera.
            if (near) ps.transform.SetParent(null, true);
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Creates a stopped, looping system under the field's root object with a glow material it
        /// records in f.Materials. The system is stopped first because Unity does not allow
        /// main.duration to be set while it plays.
        /// </summary>
        private ParticleSystem NewParticles(Field f, string name, bool additive, out Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(f.Go.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.duration = 1f;

            var pr = go.GetComponent<ParticleSystemRenderer>();
            Shader shader = additive ? Visuals.AdditiveShader
                : (Shader.Find("KSP/Particles/Alpha Blended") ?? Visuals.AdditiveShader);
            mat = new Material(shader) { mainTexture = Visuals.Glow };
            mat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            pr.sharedMaterial = mat;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            // Remove destroys these 3.5 s after the field ends, after the root object has gone at
            // 3 s.
            f.Materials.Add(mat);
            return ps;
        }

        /// <summary>
        /// Each pair is (time, alpha). Both colour keys are white, so the hue comes from the start
        /// colour; Unity gradients accept at most eight alpha keys.
        /// </summary>
        private static Gradient Fade(params (float, float)[] alphas)
        {
            var g = new Gradient();
            var keys = new GradientAlphaKey[alphas.Length];
            for (int i = 0; i < alphas.Length; i++) keys[i] = new GradientAlphaKey(alphas[i].Item2, alphas[i].Item1);
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) }, keys);
            return g;
        }

        private void FixedUpdate()
        {
            // Ticked on every physics step, even with no fields.
            TachyonHit.FixedTick();
            if (fields.Count == 0) return;

            // Zones are refreshed first, so catches and pulls in this pass see the current tachyon
            // speeds.
            RefreshZones();

            float now = Time.time;
            for (int i = fields.Count - 1; i >= 0; i--)
            {
                var f = fields[i];
                float age = now - f.Start;
                FieldLook look = Fields.At(f.Spec, age);
                Vector3 centre = Visuals.FromFrame(f.Where);

                // Below 5% local speed a field's gameplay stops. LocalSpeed is set in Update only
                // for non-tachyon fields, so tachyon fields keep 1.
                bool physics = f.LocalSpeed >= 0.05f;
                bool gameplay = physics && (look.Pulling || look.Destroying);
                // A freezing look catches vessels; otherwise each part of an unstopped, unpacked
                // vessel is either doomed or pulled.
                if (gameplay || look.Freezing)
                {
                    doomed.Clear();
                    foreach (Vessel v in FlightGlobals.VesselsLoaded)
                    {
                        if (v == null || v.packed) continue;
                        if (look.Freezing) Catch(f, v, centre);
                        else if (!TimeStop.Stopped(v))
                            for (int p = 0; p < v.parts.Count; p++)
                            {
                                Part part = v.parts[p];
                                if (part == null || part.rb == null) continue;
                                // Offset from the field centre to the part's rigidbody centre of
                                // mass.
                                Vector3 from = part.rb.worldCenterOfMass - centre;
                                if (gameplay && look.Destroying &&
                                    Fields.Inside(f.Spec.InnerRadius, from.x, from.y, from.z))
                                    doomed.Add(part);
                                else if (gameplay && look.Pulling)
                                {
                                    Fields.Pull(f.Spec, from.x, from.y, from.z,
                                        out double accX, out double accY, out double accZ);
                                    // Zero pulls are skipped. Acceleration mode ignores mass,
                                    // scaled by the field's local speed.
                                    if (accX != 0 || accY != 0 || accZ != 0)
                                        part.rb.AddForce(new Vector3((float)accX, (float)accY, (float)accZ) * f.LocalSpeed, ForceMode.Acceleration);
                                }
                            }
                    }

                    // Parts inside the inner radius are destroyed after the pass, and so are
                    // buildings there.
                    foreach (Part part in doomed)
                        if (part != null) part.explode();
                    // Only buildings gathered at detonation, inside the inner radius, and not
                    // already destroyed.
                    if (gameplay && look.Destroying && f.Buildings != null)
                        foreach (var b in f.Buildings)
                            if (b != null && !b.IsDestroyed &&
                                (b.transform.position - centre).sqrMagnitude < f.Spec.InnerRadius * f.Spec.InnerRadius)
                                b.Demolish();
                }
                // While slowed, each caught stop follows the current speed; once it is not,
                // everything caught is let go.
                if (f.Spec.Kind == FieldKind.Tachyon)
                {
                    if (look.Slowed)
                        foreach (var t in f.Caught) t.Physics(look.Speed);
                    else if (f.Caught.Count > 0)
                        ReleaseAll(f);
                    PauseBlasts(f, centre, look);
                }
                // Rinse reaches only as far as the smaller of the sphere's current radius and the
                // spec radius.
                if (f.Spec.Kind == FieldKind.Rinse && look.Killing && physics)
                    Rinse(f, centre, Mathf.Min((float)look.SphereRadius, (float)f.Spec.Radius));
                if (f.Spec.Kind == FieldKind.Seismic && physics)
                    Cut(f, centre, (float)look.RingRadius2);

                // The bomb's own blast lands once, when the field's duration runs out.
                if (f.Spec.Kind == FieldKind.Gravity && !f.Blasted && age >= f.Spec.Duration)
                {
                    f.Blasted = true;
                    if (f.Spec.BlastTntKg > 0.0)
                    {
                        // Vfxr look-at is set before the explosion is created. There is no
                        // explosion when the spec carries no TNT, but Blasted is still set.
                        Vfxr.SetLookAt(centre, 60f, "none", 1f);
                        Bda.CreateExplosion(centre, (float)f.Spec.BlastTntKg,
                            f.BlastModel, f.BlastSound, f.Source, f.Weapon);
                    }
                }

                // The end sweep starts EndSweepSeconds before Duration + Fields.SpeedUp and is
                // played once.
                if (f.Spec.Kind == FieldKind.Tachyon && !f.EndSound &&
                    age >= f.Spec.Duration + Fields.SpeedUp - EndSweepSeconds)
                {
                    // A sweep up as the field goes out, where the start's sweep is down.
                    f.EndSound = true;
                    f.Audio.PlayOneShot(EndSound());
                }

                // Remove frees the field's objects before it leaves the list; the backward loop
                // keeps indices valid.
                if (look.Over) { Remove(f); fields.RemoveAt(i); }
            }
        }

        // A vessel first entering the range: kill its crew and draw a wave over it, once.
        // A stopped one is skipped.
        private readonly List<Vessel> scratchVessels = new List<Vessel>();

        /// <summary>
        /// Loaded vessels are copied first, so the loop does not walk FlightGlobals.VesselsLoaded
        /// itself while KillCrew explodes parts. Vessels in Rinsed are never checked again.
        /// </summary>
        private void Rinse(Field f, Vector3 centre, float radius)
        {
            scratchVessels.Clear();
            scratchVessels.AddRange(FlightGlobals.VesselsLoaded);
            foreach (Vessel v in scratchVessels)
            {
                if (v == null || f.Rinsed.Contains(v)) continue;
                if (ClosestPart(v, centre) > radius) continue;
                if (TimeStop.Stopped(v)) continue;
                f.Rinsed.Add(v);
                int n = KillCrew(v);
                if (n > 0) Log.Info($"Blue Rinse: {n} Kerbal(s) aboard {v.vesselName} killed.");
                // A wave only where someone died and the vessel is not a kerbal on EVA.
                if (n > 0 && !v.isEVA) ContourWave(v, centre, new Color(0.3f, 0.6f, 1f));
            }
        }

        // The seismic ring: damages each part the ring front crossed since the last tick,
        // once per part, and demolishes the buildings it crosses.
        private void Cut(Field f, Vector3 centre, float ring)
        {
            // Parts are hit when their horizontal distance lies between the last ring minus 2 m
            // and this ring plus 1 m. Going from 100 to 112 covers 98 to 113 m, with a small
            // overlap so no gap opens between ticks.
            Vector3 up = (centre - FlightGlobals.currentMainBody.position).normalized;
            float prev = f.LastRing - 2f, now = ring + 1f;
            // Parts farther above or below the ring's plane than this plus 1 m are missed;
            // buildings get 15 m instead.
            float halfBand = f.RingThickness;
            // Stored before the early return, so a ring at zero resets the window's start.
            f.LastRing = ring;
            if (ring <= 0f) return;

            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                if (v == null) continue;
                foreach (Part p in v.parts)
                {
                    // RingHit keeps each part to one hit per field.
                    if (p == null || f.RingHit.Contains(p)) continue;
                    Vector3 d = p.transform.position - centre;
                    float vert = Vector3.Dot(d, up);
                    float horiz = (d - up * vert).magnitude;
                    if (Mathf.Abs(vert) > halfBand + 1f) continue;
                    if (horiz < prev || horiz > now) continue;
                    f.RingHit.Add(p);
                    Bda.AddDamage(p, f.RingDamage);
                    SmallFlash(p.transform.position, f.Edge, 3f, 0.15f);
                }
            }
            if (f.Buildings != null)
                foreach (var b in f.Buildings)
                {
                    if (b == null || b.IsDestroyed) continue;
                    Vector3 d = b.transform.position - centre;
                    float vert = Vector3.Dot(d, up);
                    float horiz = (d - up * vert).magnitude;
                    if (Mathf.Abs(vert) < halfBand + 15f && horiz >= prev && horiz <= now)
                        b.Demolish();
                }
        }

        // A vessel whose centre of mass is inside the field is caught once, unless it is
        // shielded or already held.
        private void Catch(Field f, Vessel v, Vector3 centre)
        {
            // Checks run in order: already caught, centre of mass outside the radius, shielded. A
            // vessel caught once is not caught again until ReleaseAll clears the sets.
            if (f.CaughtVessels.Contains(v)) return;
            Vector3 from = v.CoM - centre;
            if (!Fields.Inside(f.Spec.Radius, from.x, from.y, from.z)) return;
            if (ModuleFFWTachyonShield.Protects(v)) return;
            // Any slow from a hit gives way; a vessel already held is left alone.
            TachyonHit.Cancel(v);
            if (TimeStop.Held(v)) return;
            f.CaughtVessels.Add(v);
            // The stop shares f.CaughtParts. One that holds no parts is released at once and not
            // kept.
            var stop = new TimeStop(v, f.CaughtParts);
            if (stop.Parts == 0) { stop.Release(); return; }
            f.Caught.Add(stop);
            Log.Info($"Tachyon field caught {v.vesselName} ({v.srfSpeed:0} m/s, {stop.Parts} parts" +
                (v.isEVA ? ", kerbal on EVA" : "") + ").");
        }

        /// <summary>
        /// Releases every stop and empties all three collections, so the same vessels can be caught
        /// again later.
        /// </summary>
        private static void ReleaseAll(Field f)
        {
            foreach (TimeStop t in f.Caught)
            {
                t.Release();
                if (t.Vessel != null) Log.Info($"Tachyon field released {t.Vessel.vesselName}.");
            }
            f.Caught.Clear();
            f.CaughtVessels.Clear();
            f.CaughtParts.Clear();
        }

        // Explosions inside a nearly stopped tachyon field are paused, and resumed with
        // their age credited for the time they were held.
        private void PauseBlasts(Field f, Vector3 centre, FieldLook look)
        {
            // Below 5% speed, every enabled explosion inside the radius is disabled and logged
            // with the time it was paused. Ones already disabled are not added twice.
            float now = Time.time;
            if (look.Slowed && look.Speed < 0.05)
            {
                Bda.LiveExplosions(live);
                float r2 = (float)(f.Spec.Radius * f.Spec.Radius);
                foreach ((Behaviour o, PropertyInfo age) in live)
                {
                    if (!o.enabled) continue;
                    if ((o.transform.position - centre).sqrMagnitude > r2) continue;
                    o.enabled = false;
                    f.PausedBlasts.Add((o, age, now));
                }
            }
            else ResumeBlasts(f);
        }

        private static void ResumeBlasts(Field f)
        {
            float now = Time.time;
            foreach ((Behaviour o, PropertyInfo age, float since) in f.PausedBlasts)
            {
                if (o == null) continue;
                // Age grows by the time held: paused at 10 s and resumed at 14 s adds 4 s. A
                // failing get or set is swallowed.
                try { age.SetValue(o, ((float)age.GetValue(o, null) + (now - since)), null); }
                catch { }
                // Restored even if the credit above failed, or it would freeze for good.
                o.enabled = true;
            }
            f.PausedBlasts.Clear();
        }

        // Registers each slowed tachyon field's zone, so the passes that follow read the
        // current speed.
        private void RefreshZones()
        {
            // Each tachyon field that is slowed and not removed registers a zone with its speed
            // clamped to 0..1; any other tachyon field's zone is removed.
            float now = Time.time;
            foreach (Field f in fields)
                if (f.Spec.Kind == FieldKind.Tachyon)
                {
                    FieldLook look = Fields.At(f.Spec, now - f.Start);
                    if (look.Slowed && !f.Removed)
                        Chrono.Set(f, f.Where, f.Spec.Radius, (float)Math.Max(0, Math.Min(1, look.Speed)));
                    else Chrono.Remove(f);
                }
        }

        private void Update()
        {
            // Refreshed again each frame, so SpeedAt below reads this frame's speeds.
            RefreshZones();
            float dt = Time.deltaTime;

            // How much of this frame an effect at that spot lost to slowed time.
            float Lost(Vector3d where) => dt * (1f - Chrono.SpeedAt(Visuals.FromFrame(where), null));

            // Other fields run their clocks, sound and particles at the local speed.
            bool chrono = Chrono.Active;
            foreach (Field f in fields)
                if (f.Spec.Kind != FieldKind.Tachyon)
                {
                    // Shifting Start forward by the lost share of dt makes the field age at its
                    // local speed. With dt 0.02 and speed 0.25, Start moves 0.015 s and the field
                    // ages 0.005 s.
                    float speed = chrono ? Chrono.SpeedAt(Visuals.FromFrame(f.Where), f) : 1f;
                    f.Start += dt * (1f - speed);
                    // Audio and particles change only when the speed does.
                    if (speed == f.LocalSpeed) continue;
                    f.LocalSpeed = speed;
                    if (f.Audio != null)
                    {
                        // Below 2% the sound is paused rather than pitched down; above it, pitch
                        // tracks speed.
                        if (speed < 0.02f) { if (f.Audio.isPlaying) { f.Audio.Pause(); f.AudioPaused = true; } }
                        else
                        {
                            if (f.AudioPaused) { f.Audio.UnPause(); f.AudioPaused = false; }
                            f.Audio.pitch = speed;
                        }
                    }
                    if (f.Air != null) { var m = f.Air.main; m.simulationSpeed = speed; }
                }

            // The short effects are slowed the same way.
            if (!chrono) return;
            foreach (var fl in flashes) fl.Start += Lost(fl.Where);
            foreach (var lf in lenses) lf.Start += Lost(lf.Where);
            foreach (var r in ripples) r.Start += Lost(r.Where);
            // Waves use Origin, so a wave on a moving vessel is slowed wherever the vessel now is.
            foreach (var w in waves) w.Start += dt * (1f - Chrono.SpeedAt(w.Origin, null));
            foreach (var a in arcs) a.Start += Lost(a.Where);
        }

        private void LateUpdate()
        {
            float now = Time.time;
            Camera cam = Visuals.Camera;
            foreach (Field f in fields)
            {
                float age = now - f.Start;
                FieldLook look = Fields.At(f.Spec, age);
                Vector3 centre = Visuals.FromFrame(f.Where);
                // The root object follows the frame position each frame, taking the sphere, ring
                // and far particles with it.
                f.Go.transform.position = centre;

                // The lens and its rings, then the flash.
                if (look.LensStrength > 0.001 || look.RingAmp > 0.001)
                    Vfxr.LensCore(centre, (float)look.LensRadius, (float)look.LensStrength,
                        (float)look.CoreShare, (float)look.RingRadius, (float)look.RingAmp);
                if (look.InRingAmp > 0.001)
                    Vfxr.LensCore(centre, (float)f.Spec.Radius, 0f, 0f,
                        (float)look.InRingRadius, (float)look.InRingAmp);
                if (look.Flash > 0.003)
                    Vfxr.Glow(centre, (float)look.FlashRadius, (float)look.Flash, 0.2f, f.Edge, f.Core);
                // The fallback light reaches intensity 8 at most, at three times the flash level.
                if (f.Light != null)
                {
                    f.Light.transform.position = centre;
                    f.Light.intensity = Mathf.Min(8f, (float)look.Flash * 3f);
                }

                if (f.Sphere != null) DrawSphere(f, look, centre, cam, age);
                if (f.RingMesh != null) DrawRing(f, centre, (float)look.RingRadius2, (float)look.RingAlpha2);

                // A tachyon field slows time inside it and drives the effects of what it caught.
                if (f.Spec.Kind == FieldKind.Tachyon)
                {
                    if (look.Slowed) Vfxr.TimeScale(centre, (float)f.Spec.Radius, (float)look.Speed);
                    foreach (TimeStop t in f.Caught)
                        t.Effects(look.Speed, Time.deltaTime);
                    // The captured hull shatters as the field opens.
                    if (f.Shatter != null)
                    {
                        // Shatter progress eases out over the first 0.35 of tau: at 0.175 u is 0.5
                        // and progress is 1 - 0.125 = 0.875.
                        double u = Math.Min(1.0, look.Tau / 0.35);
                        f.Shatter.Tick((float)(1.0 - (1.0 - u) * (1.0 - u) * (1.0 - u)),
                            !look.Slowed, Time.deltaTime);
                    }
                }

                if (f.Air != null)
                {
                    var em = f.Air.emission;
                    // Emission is turned on only while the look pulls (or, below, freezes), so
                    // particles stop spawning as soon as that ends.
                    em.rateOverTime = look.Pulling ? (f.Spec.Kind == FieldKind.Warp ? 260 : 160) : 0;
                }
                if (f.Shimmer != null)
                {
                    var em = f.Shimmer.emission;
                    em.rateOverTime = look.Freezing ? 900 : 0;
                }
                if (f.NearShimmer != null)
                {
                    // Only while the camera is inside the field.
                    bool camIn = cam != null && (cam.transform.position - centre).sqrMagnitude
                        < (float)(f.Spec.Radius * f.Spec.Radius);
                    // It is unparented, so it is moved to the camera here.
                    if (cam != null) f.NearShimmer.transform.position = cam.transform.position;
                    var em = f.NearShimmer.emission;
                    em.rateOverTime = look.Freezing && camIn ? 300 : 0;
                }
            }

            // Flashes fade out.
            for (int i = flashes.Count - 1; i >= 0; i--)
            {
                var fl = flashes[i];
                float t = now - fl.Start;
                // An expired flash frees its fallback light along with its entry.
                if (t > fl.Seconds) { if (fl.Light != null) Destroy(fl.Light.gameObject); flashes.RemoveAt(i); continue; }
                Vector3 at = Visuals.FromFrame(fl.Where);
                // A decay scaled by the flash length, times a linear ramp that reaches zero at the
                // end. For a 1 s flash: 2.5 at the start and about 2.5 × 0.368 × 0.7 ≈ 0.64 at 0.3
                // s.
                float brightness = 2.5f * Mathf.Exp(-t / (fl.Seconds * 0.3f)) * (1f - t / fl.Seconds);
                Vfxr.Glow(at, fl.Radius, brightness, 0.2f, fl.Edge, fl.Core);
                if (fl.Light != null) { fl.Light.transform.position = at; fl.Light.intensity = Mathf.Min(8f, brightness * 3f); }
            }

            // Ticked every frame, after the flashes.
            Targets.Tick();
            TachyonHit.Tick();

            // Phase lenses grow as they fade.
            for (int i = lenses.Count - 1; i >= 0; i--)
            {
                var l = lenses[i];
                // k runs from 0 to 1 over the lens life. At k = 0.5, snap is 0.25 and grad 0.5, so
                // the vector is (25.2, 0.4, 0.7, 0).
                float k = (now - l.Start) / PhaseLensSeconds;
                if (k >= 1f)
                {
                    Destroy(l.Go);
                    Destroy(l.Mat);
                    lenses.RemoveAt(i);
                    continue;
                }
                // Snap rises over the first 8% and then falls as (1 - k)²; grad rises over the
                // first 5% and then falls linearly.
                float snap = Mathf.Clamp01(k / 0.08f) * (1f - k) * (1f - k);
                float grad = Mathf.Clamp01(k / 0.05f) * (1f - k);
                l.Go.transform.position = Visuals.FromFrame(l.Where);
                l.Mat.SetVector(PhaseLensId,
                    new Vector4(PhaseLensRadius * (0.6f + 0.6f * k), 1.6f * snap, 1.4f * grad, 0f));
            }

            // Ripples: a positive radius expands, a negative one contracts around a lens core.
            for (int i = ripples.Count - 1; i >= 0; i--)
            {
                var r = ripples[i];
                float t = now - r.Start;
                float k = t / r.Seconds;
                if (k >= 1f) { ripples.RemoveAt(i); continue; }
                float mag = Mathf.Abs(r.Radius);
                // Expanding rings grow from 0.2 to 1.5 × |Radius|, and contracting ones shrink
                // from 1.4 to 0.1 ×. Only contracting ones get a lens core, fading with k.
                float radius = r.Radius < 0 ? mag * (1.4f - 1.3f * k) : mag * (0.2f + 1.3f * k);
                Vfxr.LensCore(Visuals.FromFrame(r.Where), mag,
                    r.Radius < 0 ? 0.3f * (1f - k) : 0f, 0f, radius, 1.2f * (1f - k));
            }

            // The contour waves over touched vessels.
            for (int i = waves.Count - 1; i >= 0; i--)
            {
                var w = waves[i];
                float k = (now - w.Start) / w.Seconds;
                // Waves with overlays taper out after the edge has passed; the others end at once.
                if (k >= 1.25f || (w.Overlays == null && k >= 1f))
                {
                    if (w.Overlays != null) foreach (PartOverlay pw in w.Overlays) pw.Destroy();
                    waves.RemoveAt(i);
                    continue;
                }
                if (w.Overlays != null)
                {
                    // Full strength through the sweep, then a short taper.
                    float fade = k <= 1f ? 1f : 1f - (k - 1f) / 0.25f;
                    Vector3 at = w.Origin;
                    foreach (PartOverlay o in w.Overlays)
                    {
                        // The edge radius stops at 1.1 × Radius while the wave tapers.
                        o.Block.SetVector(WaveId,
                            new Vector4(at.x, at.y, at.z, w.Radius * Mathf.Min(k, 1.1f)));
                        o.Block.SetVector(WaveShapeId,
                            new Vector4(0.35f, 3f, 2.2f * fade, 1f));
                        o.Block.SetColor(WaveColourId, w.Colour);
                        o.Apply();
                    }
                }
                else
                {
                    // Without the shader, a tinted sphere grows and fades instead.
                    Vfxr.TintSphere(w.Origin, Mathf.Max(0.5f, w.Radius * k), new Color(1f, 0.35f, 0.3f),
                        0.35f * (1f - k), w.Colour, 3f * (1f - k * k));
                }
            }

            // Arcs are redrawn every frame: each line shows with 75% chance, runs to a random
            // point 0.4 to 1 radius out with its inner points jittered by 8% of the radius, and
            // thins linearly. Arcs where Chrono reports time stopped keep last frame's shape.
            for (int i = arcs.Count - 1; i >= 0; i--)
            {
                var ar = arcs[i];
                float t = (now - ar.Start) / ar.Seconds;
                if (t >= 1f)
                {
                    foreach (var lr in ar.Lines) if (lr != null) Destroy(lr.gameObject);
                    Destroy(ar.Mat);
                    arcs.RemoveAt(i);
                    continue;
                }
                Vector3 at = Visuals.FromFrame(ar.Where);
                if (Chrono.StoppedAt(at)) continue;
                foreach (var lr in ar.Lines)
                {
                    lr.enabled = UnityEngine.Random.value < 0.75f;
                    Vector3 end = at + UnityEngine.Random.onUnitSphere * ar.Radius * UnityEngine.Random.Range(0.4f, 1f);
                    for (int p = 0; p < lr.positionCount; p++)
                    {
                        float k = (float)p / (lr.positionCount - 1);
                        Vector3 pos = Vector3.Lerp(at, end, k);
                        if (p > 0 && p < lr.positionCount - 1) pos += UnityEngine.Random.insideUnitSphere * ar.Radius * 0.08f;
                        lr.SetPosition(p, pos);
                    }
                    lr.widthMultiplier = Mathf.Max(0.15f, ar.Radius * 0.02f) * (1f - t);
                }
            }

            // Shattered hulls left by ended fields finish at the local speed.
            for (int i = duds.Count - 1; i >= 0; i--)
            {
                // Shatter remnants finish at the local speed of their position.
                duds[i].Tick(0f, true, Time.deltaTime * Chrono.SpeedAt(duds[i].Position, null));
                if (duds[i].Done) duds.RemoveAt(i);
            }
        }

        // Tint and edge of the tachyon sphere when VFX Reconfigured draws it.
        private static readonly Color TachyonTint = new Color(0.55f, 1f, 0.62f);
        private static readonly Color TachyonEdge = new Color(0.3f, 1f, 0.45f);

        /// <summary>
        /// Sizes and colours the field sphere from the look, or hides it. A tachyon sphere is
        /// hidden when Vfxr.TintSphere returns true for it.
        /// </summary>
        private static void DrawSphere(Field f, FieldLook look, Vector3 centre, Camera cam, float t)
        {
            float r = (float)look.SphereRadius;
            bool on = r > 0.5f && look.SphereAlpha > 0.003;

            // When VFX Reconfigured draws the tachyon sphere, the mesh is hidden.
            if (on && f.Spec.Kind == FieldKind.Tachyon &&
                Vfxr.TintSphere(centre, r, TachyonTint, 0.6f * (float)look.SphereAlpha,
                    TachyonEdge, 1.2f * (float)look.SphereAlpha))
                on = false;

            f.SphereT.gameObject.SetActive(on);
            if (!on) return;

            f.SphereT.localScale = Vector3.one * r;
            // Camera position in the sphere's unit space; with no camera, a point ten radii above
            // is used.
            Vector3 viewer = cam != null ? (cam.transform.position - centre) / r : Vector3.up * 10f;
            float alpha = (float)look.SphereAlpha;
            Color tint = f.SphereColour;
            if (f.Spec.Kind == FieldKind.Rinse)
            {
                // A flat wash with a faint rim.
                for (int i = 0; i < f.SphereNormals.Length; i++)
                {
                    Vector3 n = f.SphereNormals[i];
                    // Rim is 1 minus the cosine between the normal and the view ray to that
                    // vertex: near 1 at the silhouette, 0 where the surface faces the viewer.
                    float rim = 1f - Mathf.Abs(Vector3.Dot(n, (n - viewer).normalized));
                    // The rinse wash has alpha between 0.5 and 0.7 of the look's alpha.
                    f.SphereColours[i] = new Color(tint.r, tint.g, tint.b, alpha * (0.5f + 0.2f * rim * rim));
                }
                f.Sphere.colors = f.SphereColours;
                return;
            }
            for (int i = 0; i < f.SphereNormals.Length; i++)
            {
                Vector3 n = f.SphereNormals[i];
                Vector3 toViewer = (n - viewer).normalized;
                float rim = 1f - Mathf.Abs(Vector3.Dot(n, toViewer));
                // The sixth and fortieth powers of rim sharpen the edge over a 0.2 base. A sine
                // along y, moving with age, varies it by up to 15%. With rim 0 the value is 0.2 ×
                // alpha × that wobble.
                float v = alpha * (0.2f + 0.8f * Mathf.Pow(rim, 6) + 0.3f * Mathf.Pow(rim, 40))
                    * (0.85f + 0.15f * Mathf.Sin(n.y * 25f + t * 3f));
                // Colour is premultiplied by v for the additive material.
                f.SphereColours[i] = new Color(tint.r * v, tint.g * v, tint.b * v, v);
            }
            f.Sphere.colors = f.SphereColours;
        }

        /// <summary>
        /// Removed is set first, so any later RefreshZones drops this field's zone. Paused
        /// explosions are always resumed, so none stay disabled after the field is gone.
        /// </summary>
        private void Remove(Field f)
        {
            f.Removed = true;
            Chrono.Remove(f);
            if (f.Caught.Count > 0) ReleaseAll(f);
            ResumeBlasts(f);

            if (f.Shatter != null)
            {
                // An unfinished shatter is handed to duds unless a scene change is under way, in
                // which case it is cleared.
                if (!SceneChanging && !f.Shatter.Done)
                {
                    // Left to finish on its own once the field is gone.
                    f.Shatter.Tick(0f, true, 0f);
                    duds.Add(f.Shatter);
                }
                else f.Shatter.Clear();
                f.Shatter = null;
            }

            if (f.Light != null) Destroy(f.Light.gameObject);
            if (f.SphereT != null) f.SphereT.gameObject.SetActive(false);
            // Emission stops at once; particles already alive fade before their objects are
            // destroyed 3 s later. The near cloud is destroyed separately because it is no longer
            // under the root object.
            foreach (var ps in new[] { f.Air, f.Shimmer, f.NearShimmer })
                if (ps != null) { var em = ps.emission; em.rateOverTime = 0; }
            if (f.NearShimmer != null) Destroy(f.NearShimmer.gameObject, 3f);
            if (f.Go != null) Destroy(f.Go, 3);
            if (f.Sphere != null) Destroy(f.Sphere);
            if (f.RingMesh != null) Destroy(f.RingMesh);
            if (f.RingMat != null) Destroy(f.RingMat);
            if (f.SphereMat != null) Destroy(f.SphereMat);
            foreach (var m in f.Materials) Destroy(m, 3.5f);
        }

        /// <summary>
        /// Frees every remaining field and effect, then clears the static state of the helpers, so
        /// nothing carries over into the next flight scene.
        /// </summary>
        private void OnDestroy()
        {
            GameEvents.onGameSceneSwitchRequested.Remove(OnSceneSwitch);
            foreach (Field f in fields) Remove(f);
            fields.Clear();
            foreach (var fl in flashes) if (fl.Light != null) Destroy(fl.Light.gameObject);
            flashes.Clear();
            foreach (var d in duds) d.Clear();
            duds.Clear();
            foreach (var a in arcs)
            {
                foreach (var l in a.Lines) if (l != null) Destroy(l.gameObject);
                Destroy(a.Mat);
            }
            foreach (var w in waves) if (w.Overlays != null) foreach (PartOverlay pw in w.Overlays) pw.Destroy();
            foreach (var l in lenses)
            {
                if (l.Go != null) Destroy(l.Go);
                if (l.Mat != null) Destroy(l.Mat);
            }
            lenses.Clear();
            if (lensQuad != null) Destroy(lensQuad);
            arcs.Clear();
            ripples.Clear();
            waves.Clear();
            Targets.Clear();
            TachyonHit.Clear();
            TimeStop.ClearAll();
            Chrono.Clear();
            Bda.ClearCaches();
            ModuleFFWForceField.ClearAll();
            ModuleFFWCloak.ClearAll();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// State for one live field. Start is pushed forward by Update in slowed time; Where is
        /// stored through Visuals.ToFrame.
        /// </summary>
        private sealed class Field
        {
            public FieldSpec Spec;
            public Vector3d Where;
            public float Start;
            public string Source;
            public string Weapon;
            public string BlastModel;
            public string BlastSound;
            public bool Blasted;
            /// <summary>
            /// Set once the tachyon end sweep has played.
            /// </summary>
            public bool EndSound;
            public Color Edge;
            public Color Core;
            public Color SphereColour;
            public GameObject Go;
            public Light Light;
            public AudioSource Audio;
            public readonly List<Material> Materials = new List<Material>();
            public readonly List<TimeStop> Caught = new List<TimeStop>();
            /// <summary>
            /// Vessels and parts already held by this field; Catch reads them, TimeStop gets the
            /// parts set, and ReleaseAll clears both.
            /// </summary>
            public readonly HashSet<Vessel> CaughtVessels = new HashSet<Vessel>();
            public readonly HashSet<Part> CaughtParts = new HashSet<Part>();
            public Transform SphereT;
            public Mesh Sphere;
            public Material SphereMat;
            public Color[] SphereColours;
            public Vector3[] SphereNormals;
            public ParticleSystem Air;
            public ParticleSystem Shimmer;
            public ParticleSystem NearShimmer;
            public List<DestructibleBuilding> Buildings;
            public ShatterFx Shatter;
            /// <summary>
            /// Each paused explosion with its age property and the Time.time at which it was
            /// paused.
            /// </summary>
            public readonly List<(Behaviour, PropertyInfo, float)> PausedBlasts = new List<(Behaviour, PropertyInfo, float)>();
            public bool Removed;
            public bool AudioPaused;
            /// <summary>
            /// Local time speed from Update. FixedUpdate skips gameplay below 0.05 and scales pulls
            /// by it.
            /// </summary>
            public float LocalSpeed = 1f;
            public float RingDamage;
            public float RingThickness;
            /// <summary>
            /// Ring radius at the previous Cut, the inner end of the next tick's hit window.
            /// </summary>
            public float LastRing;
            public readonly HashSet<Vessel> Rinsed = new HashSet<Vessel>();
            public readonly HashSet<Part> RingHit = new HashSet<Part>();
            public Mesh RingMesh;
            public Material RingMat;
            public Transform RingT;
        }

        private sealed class Flash
        {
            public Vector3d Where;
            public float Start, Seconds, Radius;
            public Color Edge, Core;
            public Light Light;
        }

        private sealed class Ripple
        {
            public Vector3d Where;
            public float Start, Seconds, Radius;
        }

        private sealed class Wave
        {
            public Vector3d Where;
            public float Start, Seconds, Radius;
            public Color Colour;
            public Transform Anchor;
            public Vector3 Local;
            public List<PartOverlay> Overlays;
            /// <summary>
            /// Follows the anchor transform when there is one; otherwise the fixed frame position.
            /// </summary>
            public Vector3 Origin => Anchor != null ? Anchor.TransformPoint(Local) : Visuals.FromFrame(Where);
        }

        private sealed class Arcs
        {
            public Vector3d Where;
            public float Start, Seconds, Radius;
            public LineRenderer[] Lines;
            public Material Mat;
        }

        private sealed class PhaseLensFx
        {
            public Vector3d Where;
            public float Start;
            public GameObject Go;
            public Material Mat;
        }
    }
}
