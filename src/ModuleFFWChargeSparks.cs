/*
 * Shows sparks, a flickering point light and an optional generated sound while a BDArmory weapon
 * on the part charges. OnStart runs in flight only. It finds the weapon and the spark transform
 * and disables the module if either is missing. It then builds a local-space particle system that
 * emits only from script, a light and a 3D audio source. Update watches the weapon's charging
 * flag. Its rising edge opens a charge window timed by the weapon's charge time, and a shot, the
 * end of the window or packing closes it. Throughout the window, FxCurves.ChargeSparks scales the
 * spark count and the light. The module owns its material and generated clip and destroys both
 * with itself.
 */
using UnityEngine;
using FarFutureWeaponry.Core;

namespace FarFutureWeaponry
{
    /// <summary>Blue sparks in a ring around the gun's barrel while one of its BDArmory
    /// weapons is charging up. Built at run time, like the other effects here.</summary>
    public class ModuleFFWChargeSparks : PartModule
    {
        [KSPField] public string sparkTransformName = "fireTransform";
        [KSPField] public string color = "110, 170, 255, 255";

        /// <summary>Sparks per second at the end of the charge.</summary>
        [KSPField] public float rate = 160f;
        [KSPField] public float barrelLength = 1.5f;
        [KSPField] public float radius = 0.15f;
        [KSPField] public float sparkSpeed = 5f;
        [KSPField] public float sparkLife = 0.22f;
        [KSPField] public float sparkSize = 0.04f;

        [KSPField] public float lightRange = 8f;
        [KSPField] public float lightIntensity = 2.5f;
        /// <summary>Play the FFW charge sound while charging.</summary>
        [KSPField] public bool chargeSound = true;
        [KSPField] public float soundVolume = 0.8f;
        [KSPField] public float soundRange = 600f;

        /// <summary>
        /// Found once in OnStart and passed back to every Bda query in Update.
        /// </summary>
        private PartModule weapon;
        private ParticleSystem sparks;
        private Light glow;
        private Material mat;
        /// <summary>
        /// The charging flag from the previous frame, used to find its rising and falling edges.
        /// </summary>
        private bool wasCharging;
        /// <summary>
        /// Time.time at the rising edge; the window, the curve and the shot check all measure from
        /// here.
        /// </summary>
        private float chargeStart;
        private float chargeTime;
        private AudioSource audio;
        private AudioClip clip;
        /// <summary>
        /// True from the rising edge until a shot, the window's end or packing, whatever the raw
        /// flag does in between.
        /// </summary>
        private bool active;
        /// <summary>
        /// Caps the flag-duration log at three lines per module.
        /// </summary>
        private int logged;

        /// <summary>
        /// Fractional sparks carried between frames; reset to 0 whenever no charge is active.
        /// </summary>
        private float owed;

        public override void OnStart(StartState state)
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            Bda.Init();
            weapon = Bda.FindWeapon(part);
            var t = part.FindModelTransform(sparkTransformName);
            // Without both, the module disables itself, so Update never runs.
            if (weapon == null || t == null)
            {
                Log.Warn(part.partInfo?.title + ": no " + (weapon == null ? "BDArmory weapon" : "transform " + sparkTransformName) + "; no charge sparks.");
                enabled = false;
                return;
            }
            Log.Info(part.partInfo?.title + ": charge sparks on " + t.name + " (" + (chargeSound ? "with" : "no") + " charge sound).");

            var hue = Visuals.ToColor(Core.Rgba.Parse(color, new Core.Rgba(0.43f, 0.67f, 1f, 1f)));

            var go = new GameObject("FFW charge sparks");
            go.transform.SetParent(t, false);
            // Particles move along with the barrel.
            sparks = go.AddComponent<ParticleSystem>();
            // Stopped before the main settings change, since Unity only allows duration to be set
            // on a stopped system.
            sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = sparks.main;
            main.playOnAwake = false;
            main.loop = true;
            main.duration = 1f;
            // Each range runs from a fraction of the configured value up to it; with the defaults,
            // lifetimes fall between 0.088 and 0.22 s.
            main.startLifetime = new ParticleSystem.MinMaxCurve(sparkLife * 0.4f, sparkLife);
            main.startSpeed = new ParticleSystem.MinMaxCurve(sparkSpeed * 0.3f, sparkSpeed);
            main.startSize = new ParticleSystem.MinMaxCurve(sparkSize * 0.5f, sparkSize);
            main.startColor = new ParticleSystem.MinMaxGradient(hue, Color.Lerp(hue, Color.white, 0.6f));
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // At the default peak of 160 sparks a second, each living at most 0.22 s, well under
            // 400 are alive at once.
            main.maxParticles = 400;

            var shape = sparks.shape;
            shape.enabled = false;       // emits from the script, scattered on the ring

            var cole = sparks.colorOverLifetime;
            cole.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            cole.color = grad;

            var emission = sparks.emission;
            // With the rate at zero, every spark comes from Emit, driven by owed in Update.
            emission.rateOverTime = 0f;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            // Stretch mode draws each spark as a streak along its velocity.
            renderer.velocityScale = 0.04f;
            renderer.lengthScale = 2f;
            mat = Visuals.Additive(
                Visuals.Glow, new Color(hue.r, hue.g, hue.b, 0.5f));
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            sparks.Play();

            glow = go.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = hue;
            glow.range = lightRange;
            // Starts dark; Update switches it on and sets its intensity only during an active
            // charge.
            glow.intensity = 0f;
            glow.shadows = LightShadows.None;
            glow.enabled = false;

            if (chargeSound)
            {
                audio = gameObject.AddComponent<AudioSource>();
                audio.playOnAwake = false;
                audio.loop = false;
                // Fully 3D with no Doppler shift, heard at full level within 5 m and falling off
                // logarithmically out to soundRange.
                audio.spatialBlend = 1f;
                audio.dopplerLevel = 0f;
                audio.rolloffMode = AudioRolloffMode.Logarithmic;
                audio.minDistance = 5f;
                audio.maxDistance = soundRange;
            }
        }

        /// <summary>
        /// Reuses the generated clip while its length is within 0.01 s of the requested charge
        /// time. Otherwise it destroys the old clip and makes a new mono 44.1 kHz clip of that
        /// length, seeded by the part's flight ID, or by 1 when the ID is 0. The volume follows the
        /// game's ship volume setting.
        /// </summary>
        private void PlayCharge(float seconds)
        {
            if (audio == null || seconds <= 0f) return;
            if (clip == null || Mathf.Abs(clip.length - seconds) > 0.01f)
            {
                if (clip != null) Destroy(clip);
                var samples = ChargeSound.Generate(44100, seconds, part.flightID != 0 ? (int)part.flightID : 1);
                clip = AudioClip.Create("FFW charge", samples.Length, 1, 44100, false);
                clip.SetData(samples, 0);
            }
            audio.clip = clip;
            audio.volume = soundVolume * GameSettings.SHIP_VOLUME;
            audio.Play();
        }

        /// <summary>
        /// Positions are local to the spark transform: a point on a circle of the given radius
        /// around the z axis, pushed back along minus z by up to barrelLength. Velocity points
        /// mostly outward with some random scatter, at 30 to 100% of sparkSpeed.
        /// </summary>
        private void Emit(int n)
        {
            // A ring around the barrel, scattered a little along it, so the charge has a
            // spread rather than a point.
            var ep = new ParticleSystem.EmitParams();
            for (int i = 0; i < n; i++)
            {
                float a = Random.value * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                ep.position = dir * radius + new Vector3(0f, 0f, -Random.value * barrelLength);
                ep.velocity = (dir + Random.insideUnitSphere * 0.6f).normalized * sparkSpeed * Random.Range(0.3f, 1f);
                sparks.Emit(ep, 1);
            }
        }

        private void Update()
        {
            if (sparks == null) return;
            // A packed vessel counts as not charging.
            bool now = Bda.IsCharging(weapon) && !vessel.packed;
            float t = Time.time;

            // The charge keys off the weapon's own charging flag and starts on the flag
            // rising.
            if (now && !wasCharging && !active)
            {
                chargeStart = t;
                // The weapon's charge time, floored at 0.1 s so the window is never shorter than
                // that.
                chargeTime = Mathf.Max(0.1f, Bda.ChargeTime(weapon));
                active = true;
                PlayCharge(chargeTime);
            }
            // On the falling edge, logs how long the flag was actually up against the expected
            // charge time.
            if (!now && wasCharging && logged < 3)
            {
                logged++;
                Log.Info(string.Format("{0}: charge flag up for {1:0.00} s of {2:0.00} s.",
                    part.partInfo?.title, t - chargeStart, chargeTime));
            }
            wasCharging = now;

            // A shot releases the charge at once; otherwise it ends shortly after the
            // charge time.
            if (active)
            {
                // A fire time more than 50 ms after the charge began means this charge was
                // released as a shot.
                bool fired = Bda.TimeFired(weapon) > chargeStart + 0.05f;
                // With a 2 s charge and no shot, the window closes at 2.1 s.
                if (fired || t - chargeStart > chargeTime + 0.1f || vessel.packed)
                {
                    active = false;
                    // The sound is cut only when the charge ends early without a shot; after a
                    // shot or a full charge the clip plays out.
                    if (!fired && audio != null && audio.isPlaying && t - chargeStart < chargeTime - 0.05f)
                        audio.Stop();
                }
            }
            float charge = active ? FxCurves.ChargeSparks(t - chargeStart, chargeTime) : 0f;

            // Sparks accumulate fractionally each frame so the rate holds whatever the
            // frame rate.
            owed = active ? owed + rate * charge * Time.deltaTime : 0f;
            // At most 50 sparks a frame; anything beyond stays owed for later frames.
            int make = Mathf.Min(50, (int)owed);
            if (make > 0) { owed -= make; Emit(make); }

            glow.enabled = active && charge > 0f;
            // A random factor of 40 to 120% each frame makes the light flicker.
            glow.intensity = active ? lightIntensity * charge * Random.Range(0.4f, 1.2f) : 0f;
        }

        private void OnDestroy()
        {
            // Frees the spark material and the generated clip when the module goes away.
            if (mat != null) Destroy(mat);
            if (clip != null) Destroy(clip);
        }
    }
}
