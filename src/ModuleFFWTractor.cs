using System;
using System.Collections.Generic;
using UnityEngine;
using FarFutureWeaponry.Core;

namespace FarFutureWeaponry
{
    // ---------------------------------------------------------------
    // A tractor beam: a *visible* cone of force emitting from the
    // muzzle. Every loaded craft inside the cone is pulled in and held
    // a set distance out along the axis, so a craft caught in the beam
    // keeps station with the emitting vessel.
    //
    // The beam is BDArmory's laser. Ours:
    //   - a visible cone, a banded additive mesh around the axis, plus
    //     soft lens cores along it,
    //   - the pull, a damped spring on each caught craft,
    //   - ElectricCharge cost while the beam fires,
    //   - no hit effects: BDArmory's hit sparks and sounds are skipped
    //     for our beams.
    // ---------------------------------------------------------------
    public class ModuleFFWTractor : PartModule
    {
        [KSPField] public float range = 250f;          // m from the emitter
        [KSPField] public float halfAngle = 5f;        // deg, cone half-angle at the emitter
        [KSPField] public float holdDistance = 5f;     // m the held craft keeps from the muzzle
        [KSPField] public float stiffness = 1.5f;      // 1/s^2, spring rate
        [KSPField] public float maxAccel = 60f;        // m/s^2 either way
        [KSPField] public float ecPerSecond = 200f;
        [KSPField] public string color = "140, 200, 255, 255"; // RGBA, 0-255
        [KSPField] public float lensStrength = 0.12f;  // distortion of the lens cores
        [KSPField] public string muzzleTransform = "fireTransform";

        private PartModule weapon;
        private Transform muzzle;
        private GameObject cone;
        private Material mat;
        private Color colour;
        private AudioSource hum;
        private float power;           // 0..1 eased, for the view and the sound
        private float scroll;
        private bool firing, paid, warned;
        // Our own velocity (Krakensbane frame included) and its smoothed
        // rate of change.
        private Vector3 ownVel, ownAcc;
        private bool haveVel;
        private int holding;
        private static int tractorFrame = -1;

        public override void OnStart(PartModule.StartState state)
        {
            if (!HighLogic.LoadedSceneIsFlight)
                return;
            Bda.Init();
            Vfxr.Init();
            weapon = Bda.FindWeapon(part);
            muzzle = part.FindModelTransform(muzzleTransform) ?? transform;
            colour = Visuals.ToColor(Rgba.Parse(color, new Rgba(0.55f, 0.78f, 1f, 1f)));
            MakeCone();
            Unsmoke();
            // The hum: a looped low drone while the cone is up.
            hum = gameObject.AddComponent<AudioSource>();
            hum.clip = Hum();
            hum.loop = true;
            hum.playOnAwake = false;
            // Fully 3D and fading linearly to silence at 600 m. With no Doppler, relative speed
            // leaves the pitch alone.
            hum.spatialBlend = 1f;
            hum.rolloffMode = AudioRolloffMode.Linear;
            hum.minDistance = 10f;
            hum.maxDistance = 600f;
            hum.dopplerLevel = 0f;
            hum.volume = 0f; // the power fade
        }

        public override string GetInfo()
        {
            return string.Format(
                "<b>Tractor beam:</b> pulls everything in its cone (out to {0:0} m) in and holds it {1:0} m from the muzzle. No damage. {2:0} ElectricCharge a second while it fires.",
                range, holdDistance, ecPerSecond);
        }

        public void FixedUpdate()
        {
            if (weapon == null || vessel == null)
                return;
            Rigidbody own = part.Rigidbody; // null on a packed or vanishing vessel
            Vector3 beamFrom, beamTo;
            firing = Bda.LaserBeam(weapon, out beamFrom, out beamTo);
            if (own != null)
            {
                // Krakensbane shifts the physics frame. Adding its velocity keeps v continuous, so
                // a shift does not show up as a spike in ownAcc.
                Vector3 v = own.velocity + (Vector3)Krakensbane.GetFrameVelocity();
                if (haveVel)
                    ownAcc = Vector3.Lerp(ownAcc, (v - ownVel)
                        / Mathf.Max(0.0001f, Time.fixedDeltaTime), 0.3f);
                ownVel = v;
                haveVel = true;
            }
            // Cleared every step, so a beam that stops or runs dry shows nothing and the hum loses
            // its holding pitch.
            paid = false;
            holding = 0;
            if (!firing)
                return;
            // Charged per physics step: 200 EC/s over a 0.02 s step asks 4 EC.
            double need = ecPerSecond * TimeWarp.fixedDeltaTime;
            double got = part.RequestResource("ElectricCharge", need);
            // A shortfall of up to 5% still counts as paid. Unpaid, the beam neither pulls nor
            // shows, since LateUpdate needs paid too.
            paid = got >= need * 0.95;
            if (!paid)
            {
                if (!warned && vessel.isActiveVessel)
                    ScreenMessages.PostScreenMessage(string.Format(
                        "Tractor beam: not enough ElectricCharge ({0:0}/s).", ecPerSecond),
                        3f, ScreenMessageStyle.UPPER_LEFT);
                // Warns once per shortage. It is cleared below once power is paid again, so the
                // next shortage warns anew.
                warned = true;
                return;
            }
            warned = false;
            Vector3 from = muzzle.position;
            Vector3 axis = muzzle.forward;
            float tanHalf = Mathf.Tan(halfAngle * Mathf.Deg2Rad);
            Vector3 emitterVel = own != null ? own.velocity : Vector3.zero;
            // At the default stiffness of 1.5, damping comes to about 2.45 1/s.
            float damping = 2f * Mathf.Sqrt(stiffness); // critically damped
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                if (v == null || v == vessel || v.packed || TimeStop.Stopped(v) || v.rootPart == null)
                    continue;
                Vector3 rel = v.CoM - from;
                float along = Vector3.Dot(rel, axis);
                // Size counts inward: a big piece's edge is in the cone
                // while its own overall CoM is not.
                float size = 0.5f * Mathf.Max(v.vesselSize.x, Mathf.Max(v.vesselSize.y, v.vesselSize.z));
                // Skips craft behind the muzzle, or whose nearest side is past range.
                if (along <= 0f || along - size > range)
                    continue;
                Vector3 radial = rel - axis * along;
                // At 5 degrees the cone is about 8.75 m in radius 100 m out, widened here by the
                // craft's half size.
                if (radial.magnitude > along * tanHalf + size)
                    continue;
                // Hold a point holdDistance out along the axis; spring the
                // vessel's CoM to it, damped against both motions, plus a
                // feedforward of our own measured acceleration so a braking
                // emitter drags the held craft along and the vessel keeps its
                // offset.
                Vector3 hold = from + axis * (holdDistance + size);
                // The root part's velocity stands for the craft's, taken relative to ours.
                Vector3 rv = (v.rootPart.Rigidbody != null ? v.rootPart.Rigidbody.velocity : Vector3.zero) - emitterVel;
                Vector3 g = (Vector3)FlightGlobals.getGeeForceAtPosition(v.CoM); // cancel gravity on the held craft
                // A damped spring toward the hold point, with our own acceleration fed forward and
                // gravity taken off. The clamp below bounds the whole sum, gravity cancel
                // included.
                Vector3 accel = -stiffness * (v.CoM - hold) - damping * rv + ownAcc - g;
                accel = Vector3.ClampMagnitude(accel, maxAccel);
                foreach (Part p in v.parts)
                {
                    if (p == null || p.Rigidbody == null || p.Rigidbody.isKinematic)
                        continue;
                    // Acceleration mode ignores mass, so every part gets the same pull and the
                    // craft moves as one.
                    p.Rigidbody.AddForce(accel, ForceMode.Acceleration);
                }
                holding++;
            }
        }

        // The model's own particle emitters would smoke over the cone.
        // BDArmory's gapless emitters are found by type name; the stock
        // ones are stopped, unregistered and destroyed.
        private void Unsmoke()
        {
            int removed = 0;
            foreach (MonoBehaviour c in part.FindModelComponents<MonoBehaviour>())
            {
                // Matched by type name, so no compile-time reference to that BDArmory type is
                // needed.
                if (c == null || c.GetType().Name != "BDAGaplessParticleEmitter")
                    continue;
                UnityEngine.Object.Destroy(c);
                removed++;
            }
            foreach (KSPParticleEmitter e in part.FindModelComponents<KSPParticleEmitter>())
            {
                if (e == null)
                    continue;
                e.emit = false;
                // Unregistered before the destroy, so EffectBehaviour holds no destroyed emitter.
                EffectBehaviour.RemoveParticleEmitter(e);
                UnityEngine.Object.Destroy(e);
                removed++;
            }
            if (removed > 0)
                Log.Info(string.Format("{0}: removed {1} of the model's particle emitter(s).",
                    part.partInfo.title, removed));
        }

        // --- BDArmory's beam makes hit effects wherever it touches; a
        //     tractor beam makes none. Harmony wraps ``LaserBeam``: the
        //     prefix flags the call when the weapon's part carries one of
        //     our emitters, the postfix clears the flag, and a
        //     ``CreateBulletHit`` made inside a flagged call in the same
        //     frame is skipped.
        private static bool inTractorBeam;
        private static bool patched;
        private static Texture2D bands;
        private const int Rings = 14;
        private const int Around = 40;

        private static void LaserBeamPrefix(PartModule __instance)
        {
            inTractorBeam = __instance != null && __instance.part != null
                && __instance.part.FindModuleImplementing<ModuleFFWTractor>() != null;
            // Stamps the frame that BulletHitPrefix checks against.
            tractorFrame = Time.frameCount;
        }
        private static void LaserBeamPostfix() { inTractorBeam = false; }

        /// <summary>
        /// BDArmory's hit hook: ``BulletHitFX.CreateBulletHit`` inside our
        /// beam's call in the same frame. False skips the hit effect.
        /// </summary>
        private static bool BulletHitPrefix()
        {
            // Both the flag and the frame must match, so a flag left standing (say the postfix
            // never ran) cannot mute hits in a later frame. These statics are shared by every
            // tractor.
            return !inTractorBeam || tractorFrame != Time.frameCount;
        }

        /// <summary>
        /// Installs the Harmony hooks once; later calls do nothing.
        /// </summary>
        internal static void InstallPatch()
        {
            // Set before the lookup, so a missing BDArmory method warns once and is not retried.
            if (patched) return;
            patched = true;
            Type weaponType = Bda.FindType("BDArmory.Weapons.ModuleWeapon");
            Type hitType = Bda.FindType("BDArmory.FX.BulletHitFX");
            // The one LaserBeam taking a single string, declared on ModuleWeapon itself.
            var beam = weaponType?.GetMethod("LaserBeam",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly,
                null, new Type[] { typeof(string) }, null);
            var hit = hitType?.GetMethod("CreateBulletHit",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly);
            if (beam == null || hit == null)
            {
                Log.Warn("BDArmory's ModuleWeapon.LaserBeam or BulletHitFX.CreateBulletHit not found: tractor beams make hit sparks and sounds.");
                return;
            }
            var flag = typeof(ModuleFFWTractor).GetMethod("LaserBeamPrefix",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            var clear = typeof(ModuleFFWTractor).GetMethod("LaserBeamPostfix",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            var skip = typeof(ModuleFFWTractor).GetMethod("BulletHitPrefix",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            // The hit prefix goes in only if the flagging patch took. The name strings above must
            // match these methods.
            if (HarmonyBridge.Patch(beam, flag, clear))
                HarmonyBridge.Prefix(hit, skip);
        }

        // --- The cone: a tube of light along the muzzle's forward, its
        //     rings bunched toward the emitter, faded in over the first
        //     metres and out toward full range; the banded texture
        //     scrolls down the cone to show the flux moving. --------------
        private void MakeCone()
        {
            cone = new GameObject("FFW tractor cone");
            cone.layer = muzzle.gameObject.layer;
            // Local +z, where the rings lie, becomes the muzzle's forward.
            cone.transform.SetParent(muzzle, false);
            Mesh cm = new Mesh { name = "FFW tractor cone" };
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var cols = new List<Color>();
            var tri = new List<int>();
            float tan = Mathf.Tan(halfAngle * Mathf.Deg2Rad);
            for (int i = 0; i <= Rings; i++)
            {
                float f = (float)i / Rings;
                // Rings sit at range times f squared. With 250 m and 14 rings the first is about
                // 1.3 m out and the last at full range.
                float along = range * f * f; // bunched at the emitter
                // Dead at the emitter, fading out toward full range.
                float profile = Mathf.Pow(1f - f, 1.6f) * Mathf.Clamp01(along / 3f);
                for (int j = 0; j <= Around; j++)
                {
                    float t = (float)j / Around * Mathf.PI * 2f;
                    // The 0.06 m floor keeps the first ring from collapsing to a point.
                    float rad = Mathf.Max(0.06f, along * tan);
                    v.Add(new Vector3(Mathf.Cos(t) * rad, Mathf.Sin(t) * rad, along));
                    // u wraps the texture three times around. v repeats every 18 m, with two bands
                    // per repeat.
                    uv.Add(new Vector2(j / (float)Around * 3f, along / 18f));
                    cols.Add(new Color(1f, 1f, 1f, profile));
                }
            }
            // One extra vertex per ring duplicates the seam, so u runs 0 to 3 without a quad
            // wrapping back across it. 15 rings of 41 make 615 vertices.
            int each = Around + 1;
            for (int i = 0; i < Rings; i++)
            for (int j = 0; j < Around; j++)
            {
                int a = i * each + j;
                int b = a + each;
                tri.Add(a); tri.Add(b); tri.Add(a + 1);
                tri.Add(a + 1); tri.Add(b); tri.Add(b + 1);
            }
            cm.SetVertices(v);
            cm.SetUVs(0, uv);
            cm.SetColors(cols);
            cm.SetTriangles(tri, 0);
            cm.RecalculateBounds();
            cone.AddComponent<MeshFilter>().sharedMesh = cm;
            var mr = cone.AddComponent<MeshRenderer>();
            mat = Visuals.Additive(Bands(),
                new Color(colour.r * 0.5f, colour.g * 0.5f, colour.b * 0.5f, 0.5f));
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            cone.SetActive(false);
        }

        // Soft bands along v, broken up by noise; shared by every cone.
        private static Texture2D Bands()
        {
            // Built once and shared, so a cone's OnDestroy leaves it alone.
            if (bands != null) return bands;
            var t = new Texture2D(64, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, name = "FFW tractor bands" };
            bands = t;
            var px = new Color[64 * 128];
            for (int y = 0; y < 128; y++)
            for (int x = 0; x < 64; x++)
            {
                float v = y / 128f, u = x / 64f;
                // Two whole sine cycles per texture height, so the Repeat wrap shows no seam.
                float wave = 0.5f + 0.5f * Mathf.Sin(v * Mathf.PI * 2f * 2f);
                float band = 0.35f + 0.65f * Mathf.Pow(wave, 3f);
                float irr = 0.75f + 0.25f * Mathf.PerlinNoise(u * 12f, v * 3f);
                float c = band * irr;
                px[y * 64 + x] = new Color(c, c, c, c);
            }
            t.SetPixels(px);
            // Builds mipmaps, then drops the CPU copy; the pixels cannot be rewritten after this.
            t.Apply(true, true);
            return t;
        }

        // --- The sound: a 70 Hz drone with its overtones and a 1.5 Hz
        //     throb, 2 s, looped with the part. -------
        private static AudioClip Hum()
        {
            if (humClip != null) return humClip;
            const int rate = 44100;
            float[] d = new float[rate * 2];
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)rate;
                // 9.4247779608 is 2π × 1.5 and 439.823 is 2π × 70. Both make whole cycles in 2 s,
                // so the loop joins without a click.
                float throb = 1f + 0.5f * Mathf.Sin(9.4247779608f * t);
                // The peak is at most 0.3 × (1 + 0.75 + 0.2) = 0.585, inside ±1.
                d[i] = 0.3f * (Mathf.Sin(439.823f * t)
                    + 0.5f * Mathf.Sin(879.646f * t) * throb
                    + 0.2f * Mathf.Sin(1325.7522f * t));
            }
            humClip = AudioClip.Create("FFW tractor hum", d.Length, 1, rate, false);
            humClip.SetData(d, 0);
            humClip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return humClip;
        }
        private static AudioClip humClip;

        private void LateUpdate()
        {
            if (cone == null)
                return;
            bool on = firing && paid;
            // A full fade in or out takes 0.25 s.
            power = Mathf.MoveTowards(power, on ? 1f : 0f, Time.deltaTime * 4f);
            if (hum != null)
            {
                hum.volume = power * 0.6f * GameSettings.SHIP_VOLUME;
                // Runs from 0.9 at idle to 1.0 at full power, 0.05 higher while any craft is held.
                hum.pitch = 0.9f + 0.1f * power + (holding > 0 ? 0.05f : 0f);
                if (power > 0f && !hum.isPlaying)
                    hum.Play();
                else if (power <= 0f && hum.isPlaying)
                    hum.Stop(); // rewinds for the next beam
            }
            // Hidden once the fade is through: an inert cone costs nothing.
            cone.SetActive(power > 0f);
            if (power <= 0f)
                return;
            // Wrapped to 0..1 so the offset keeps float precision over long flights.
            scroll = Mathf.Repeat(scroll + Time.deltaTime * 0.6f, 1f);
            mat.SetTextureOffset("_MainTex", new Vector2(Time.time * 0.03f, scroll));
            float flicker = 0.9f + 0.1f * Mathf.PerlinNoise(Time.time * 7f, 0.3f);
            mat.SetColor("_TintColor",
                new Color(colour.r * 0.5f, colour.g * 0.5f, colour.b * 0.5f, 0.5f * power * flicker));
            // The lens cores -- the soft edges -- at three points along
            // the beam, weaker further out.
            float tan = Mathf.Tan(halfAngle * Mathf.Deg2Rad);
            float[] fr = { 0.15f, 0.4f, 0.7f };
            for (int i = 0; i < 3; i++)
            {
                float a = range * fr[i];
                Vfxr.LensCore(muzzle.position + muzzle.forward * a,
                    Mathf.Max(3f, a * tan * 1.2f), lensStrength * power * (1f - fr[i] * 0.6f),
                    0f, 0f, 0f);
            }
        }

        private void OnDestroy()
        {
            if (cone != null)
            {
                // Destroying the GameObject alone does not free a Mesh built in code.
                Destroy(cone.GetComponent<MeshFilter>()?.sharedMesh);
                Destroy(cone);
            }
            if (mat != null)
                Destroy(mat);
        }
    }
}
