/*
 * Runs a per-part force field whose state feeds a static registry keyed by vessel. FixedUpdate
 * drains idle ElectricCharge, decides whether the field is up and keeps the vessel's entry
 * current. Harmony prefixes on HitpointTracker find the vessel's field through FieldOn, charge for
 * each blocked hit through Pay, and skip the original method when payment succeeds. LateUpdate
 * drives the shield overlay shader with an expanding wave, a fade and up to four hit ripples.
 * Unshielded and Pierce let damage through for a call or a time span. ClearAll resets the static
 * state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using FarFutureWeaponry.Core;
using UnityEngine;

namespace FarFutureWeaponry
{
    // Force field: a ship-wide shield. While it's on it blocks the damage that
    // goes through BDArmory's HitpointTracker (hull damage, armour loss, EVA
    // Kerbals) and pays for it in ElectricCharge. Damage that doesn't go
    // through HitpointTracker, or lands while the vessel is pierced, still hurts.
    public class ModuleFFWForceField : PartModule, IFFWActivity
    {
        /// <summary>
        /// This is the requested state and is persisted; toggling it changes symmetry counterparts
        /// too.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Force field")]
        [UI_Toggle(disabledText = "Off", enabledText = "On", scene = UI_Scene.All, affectSymCounterparts = UI_Scene.All)]
        public bool fieldOn;
        /// <summary>
        /// EC per second, scaled by the physics step in FixedUpdate.
        /// </summary>
        [KSPField]
        public float idleEc = 3f;
        [KSPField]
        public float ecPerDamage = 2f;
        /// <summary>
        /// EC per unit of armour mass that a hit would remove.
        /// </summary>
        [KSPField]
        public float ecPerArmor = 0.02f;
        [KSPField]
        public string color = "80, 170, 255, 255";
        [KSPField(guiActive = true, guiName = "Field")] public string status = "";

        /// <summary>
        /// The actual state: true only while fieldOn is set and the idle EC was delivered or the
        /// last hit was paid.
        /// </summary>
        bool up;
        /// <summary>
        /// Time of the last change of up, used for the 0.6 s fade-in and fade-out.
        /// </summary>
        float upSince;
        /// <summary>
        /// Starts 10 s in the past so that LastEvent does not read as a fresh hit.
        /// </summary>
        float lastHit = -10f;
        readonly OverlaySet overlays = new OverlaySet();
        /// <summary>
        /// A ring of four hit ripples: xyz holds the world position, w holds the age in seconds,
        /// and a w of -1 marks an empty slot.
        /// </summary>
        readonly Vector4[] hits = new Vector4[4];
        readonly Part[] hitPart = new Part[4];
        readonly Vector3[] hitLocal = new Vector3[4];
        int nextHit;
        Color colour;
        /// <summary>The vessel this module last ran on.</summary>
        Vessel shielded;

        /// <summary>
        /// One entry per vessel. Each up module writes itself every tick, so with several modules
        /// the last to run claims it, and entries are removed only by their owner.
        /// </summary>
        static readonly Dictionary<Vessel, ModuleFFWForceField> fields = new Dictionary<Vessel, ModuleFFWForceField>();
        static readonly int WaveId = Shader.PropertyToID("_Wave");
        static readonly int ColourId = Shader.PropertyToID("_Color");
        static readonly int StateId = Shader.PropertyToID("_ShieldState");
        static readonly int[] HitIds = { Shader.PropertyToID("_Hit0"), Shader.PropertyToID("_Hit1"), Shader.PropertyToID("_Hit2"), Shader.PropertyToID("_Hit3") };

        /// <summary>
        /// Actions set only fieldOn; FixedUpdate applies the change on the next tick.
        /// </summary>
        [KSPAction("Toggle force field")] public void ToggleAction(KSPActionParam p) { fieldOn = !fieldOn; }
        [KSPAction("Force field on")] public void OnAction(KSPActionParam p) { fieldOn = true; }
        [KSPAction("Force field off")] public void OffAction(KSPActionParam p) { fieldOn = false; }

        public override string GetInfo()
        {
            return string.Format("<b>Force field:</b> blocks incoming damage while on, paid for in ElectricCharge ({0:0.#} EC per point of damage; {1:0.#} EC/s idle). Tachyon weapons and phase-shifted missiles get through. Needs Harmony.", ecPerDamage, idleEc);
        }

        public float Activity { get { return up ? 1 : 0; } }
        public float LastEvent { get { return lastHit; } }

        /// <summary>
        /// These dictionaries are static and outlive vessels, so they are emptied wholesale here.
        /// </summary>
        internal static void ClearAll() { fields.Clear(); pierced.Clear(); }

        public override void OnStart(StartState state)
        {
            // Colour is parsed in every scene, but patches and shaders load only in flight.
            colour = Visuals.ToColor(Rgba.Parse(color, new Rgba(0.3f, 0.65f, 1f, 1f)));
            if (!HighLogic.LoadedSceneIsFlight) return;
            InstallPatches();
            FfwShaders.Load();
        }

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;

            bool power = fieldOn;
            if (power)
            {
                // For example, 3 EC/s over a 0.02 s step asks for 0.06 EC; getting less than 99
                // percent of that drops the field.
                double want = idleEc * TimeWarp.fixedDeltaTime;
                if (part.RequestResource("ElectricCharge", want, ResourceFlowMode.ALL_VESSEL) < want * 0.99)
                    power = false;
            }
            // Only a change of state resets upSince, which restarts the fade.
            if (power != up)
            {
                up = power;
                upSince = Time.time;
                if (!HarmonyBridge.Present && up)
                    ScreenMessages.PostScreenMessage("Force field: Harmony isn't installed, so it can't block damage.", 5f, ScreenMessageStyle.UPPER_CENTER);
            }

            // A part decoupled or undocked onto another vessel drops its entry for the one it left.
            if (shielded != null && shielded != vessel && fields.TryGetValue(shielded, out var left) && left == this)
            { fields.Remove(shielded); ClearOverlays(); }
            shielded = vessel;
            if (up) fields[vessel] = this;
            else { ModuleFFWForceField f; if (fields.TryGetValue(vessel, out f) && f == this) fields.Remove(vessel); }

            // Reads "NO POWER" when the field is requested but could not be paid for.
            status = !fieldOn ? "off" : up ? "up" : "NO POWER";
        }

        void LateUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;
            ModuleFFWForceField f;
            // Only the registered module draws, so a second field module on the same vessel does
            // not add a duplicate overlay.
            bool shows = !fields.TryGetValue(vessel, out f) || f == this;
            // Draws while up, or for 0.6 s after dropping when overlays already exist, which lets
            // the shield fade out; otherwise it clears.
            if (!(shows && (up || Time.time - upSince < 0.6f && overlays.Count > 0)) || FfwShaders.Shield == null)
            { ClearOverlays(); return; }
            // A freshly shown shield starts with every hit slot empty.
            if (overlays.Count == 0) for (int i = 0; i < 4; i++) hits[i] = new Vector4(0, 0, 0, -1);

            overlays.Sync(vessel, FfwShaders.Shield, "FFW force field", true);
            float age = Time.time - upSince;
            // The wave radius is at least 5 m, even on small vessels.
            float radius = Mathf.Max(5f, vessel.vesselSize.magnitude);
            Vector3 centre = vessel.CoM;
            // Ramps 0 to 1 over 0.6 s when going up, and 1 to 0 when going down. For example, 0.3
            // s after going up gives 0.5.
            float state = up ? Mathf.Clamp01(age / 0.6f) : 1f - Mathf.Clamp01(age / 0.6f);

            for (int i = 0; i < 4; i++)
            {
                if (hits[i].w < 0) continue;
                hits[i].w += Time.deltaTime;
                if (hitPart[i] != null)
                {
                    Vector3 p = hitPart[i].transform.TransformPoint(hitLocal[i]);    // the part may have moved
                    hits[i].x = p.x; hits[i].y = p.y; hits[i].z = p.z;
                }
            }

            foreach (PartOverlay o in overlays.Overlays)
            {
                // The wave front grows at 0.7 radius per 0.6 s and keeps growing afterward. For
                // example, with a radius of 10 and an age of 0.3 s it is 3.5; a value of -1
                // disables it when down.
                o.Block.SetVector(WaveId, new Vector4(centre.x, centre.y, centre.z, up ? radius * 0.7f * age / 0.6f : -1));
                o.Block.SetVector(StateId, new Vector4(state, Time.time, 0, 0));
                o.Block.SetColor(ColourId, colour);
                for (int i = 0; i < 4; i++) o.Block.SetVector(HitIds[i], hits[i]);
                o.Apply();
            }
        }

        void ClearOverlays()
        {
            overlays.Clear();
        }

        void OnDestroy()
        {
            ClearOverlays();
            ModuleFFWForceField f;
            // Removes the entry only if this module owns it, so another live field on the vessel
            // keeps its place.
            if (vessel != null && fields.TryGetValue(vessel, out f) && f == this) fields.Remove(vessel);
        }

        // ---------------------------------------------------------- the damage hook

        static int bypass;
        static bool patched;

        // Runs `a` with every force field's blocking switched off.
        public static void Unshielded(System.Action a)
        {
            // A counter rather than a flag, so nested calls work; finally restores it even if the
            // action throws.
            bypass++;
            try { a(); }
            finally { bypass--; }
        }

        // Damage gets through to `v` for a while.
        static readonly Dictionary<Vessel, float> pierced = new Dictionary<Vessel, float>();
        /// <summary>
        /// Overwrites any earlier expiry, so a shorter later call can end the piercing sooner.
        /// </summary>
        public static void Pierce(Vessel v, float seconds) { if (v != null) pierced[v] = Time.time + seconds; }

        /// <summary>
        /// Unlike FieldOn, this ignores bypass, piercing and stopped time.
        /// </summary>
        internal static bool Shields(Vessel v) { ModuleFFWForceField f; return v != null && fields.TryGetValue(v, out f) && f != null && f.up; }

        static ModuleFFWForceField FieldOn(Part p)
        {
            // A stopped vessel or an active piercing lets damage through as if no field existed.
            if (bypass > 0 || p == null || p.vessel == null) return null;
            if (TimeStop.Stopped(p.vessel)) return null;
            float until;
            if (pierced.TryGetValue(p.vessel, out until) && Time.time < until) return null;
            ModuleFFWForceField f;
            return fields.TryGetValue(p.vessel, out f) && f != null && f.up ? f : null;
        }

        // Draws the EC for a blocked hit; the field collapses when it can't.
        bool Pay(double ec, Part at)
        {
            // A zero cost always succeeds without touching the vessel's charge.
            if (ec <= 0) return true;
            // On a shortfall the field drops at once, FieldOn then rejects it, and the caller lets
            // the hit land.
            if (part.RequestResource("ElectricCharge", ec, ResourceFlowMode.ALL_VESSEL) < ec * 0.99)
            {
                up = false;
                upSince = Time.time;
                ScreenMessages.PostScreenMessage(vessel.vesselName + ": force field collapsed (out of power).", 4f, ScreenMessageStyle.UPPER_CENTER);
                return false;
            }
            return true;
        }

        void Flash(Part p)
        {
            Vector3 at = p.transform.position;
            // Overwrites the oldest slot in round-robin order. Because the hit point is the part's
            // own position, the stored local point is its origin and the ripple follows the part's
            // centre.
            hits[nextHit] = new Vector4(at.x, at.y, at.z, 0f);
            hitPart[nextHit] = p;
            hitLocal[nextHit] = p.transform.InverseTransformPoint(at);
            nextHit = (nextHit + 1) % 4;
            lastHit = Time.time;
            FieldManager.Instance?.SmallFlash(at, colour, 4f, 0.2f);
        }

        static bool AddDamagePrefix(Component __instance, float partdamage)
        {
            // The patched instance is the HitpointTracker; its part supplies the vessel.
            Part part = (__instance as PartModule)?.part;
            ModuleFFWForceField f = FieldOn(part);
            if (f == null || partdamage <= 0) return true;
            // An unpaid hit returns true, so the original method applies the damage.
            if (!f.Pay(partdamage * f.ecPerDamage, part)) return true;
            f.Flash(part);
            // Returning false makes Harmony skip the original method, so no damage is dealt.
            return false;
        }

        static bool ReduceArmorPrefix(Component __instance, float massToReduce)
        {
            Part part = (__instance as PartModule)?.part;
            ModuleFFWForceField f = FieldOn(part);
            if (f == null || massToReduce <= 0) return true;
            // Blocks armour loss when paid, but shows no flash.
            return !f.Pay(massToReduce * f.ecPerArmor, part);
        }

        static bool KerbalDamagePrefix(KerbalEVA kerbal, float damage)
        {
            ModuleFFWForceField f = FieldOn(kerbal != null ? kerbal.part : null);
            if (f == null || damage <= 0) return true;
            if (!f.Pay(damage * f.ecPerDamage, kerbal.part)) return true;
            f.Flash(kerbal.part);
            return false;
        }

        internal static void InstallPatches()
        {
            // Set before any lookup, so a failed install is not retried.
            if (patched) return;
            patched = true;
            Bda.Init();
            var hp = Bda.FindType("BDArmory.Damage.HitpointTracker");
            if (hp == null)
            {
                Log.Warn("BDArmory's HitpointTracker not found: the force field can't block damage.");
                return;
            }
            // The results are not checked, so a missing method leaves only that kind of damage
            // unblocked.
            HarmonyBridge.Prefix(hp.GetMethod("AddDamage", new[] { typeof(float), typeof(bool) }),
                typeof(ModuleFFWForceField).GetMethod("AddDamagePrefix", BindingFlags.Static | BindingFlags.NonPublic));
            HarmonyBridge.Prefix(hp.GetMethod("ReduceArmor", new[] { typeof(float) }),
                typeof(ModuleFFWForceField).GetMethod("ReduceArmorPrefix", BindingFlags.Static | BindingFlags.NonPublic));
            HarmonyBridge.Prefix(hp.GetMethod("AddDamageToKerbal", new[] { typeof(KerbalEVA), typeof(float) }),
                typeof(ModuleFFWForceField).GetMethod("KerbalDamagePrefix", BindingFlags.Static | BindingFlags.NonPublic));
        }
    }
}
