using System;
using System.Collections.Generic;
using System.Reflection;
using FarFutureWeaponry.Core;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>
    /// Shared target handling: tracking facts about the target vessel, plus
    /// the combat-support effects of the weapon resources: blackouts, sensor
    /// sabotage, missile and lock breaking.
    /// </summary>
    internal static class Targets
    {
        // === Sensing and tracking (facts and decisions) ===================

        /// <summary>Live sensing facts about a target vessel.</summary>
        public static TargetSense Sense(Vector3 from, Vessel target) =>
            target == null ? default(TargetSense) :
            new TargetSense
            {
                Distance = Vector3.Distance(from, Position(target)),
                Cloaked = Bda.Cloaked(target) || ModuleFFWCloak.IsCloaked(target),
                Scrambled = Hidden(target),
                Connected = Connected(target),
                Crew = target.GetCrewCount()
            };

        /// <summary>A vessel's position whether it is loaded or packed.</summary>
        public static Vector3 Position(Vessel v) =>
            v == null ? Vector3.zero :
            (v.loaded && !v.packed) ? v.CoM : v.GetWorldPos3D();

        /// <summary>Does a module of this kind see this target's facts?</summary>
        public static bool CanSee(TrackerKind kind, Vector3 from, Vessel target) =>
            target != null && (target.loaded || kind == TrackerKind.CommNet) &&
            Tracking.CanSee(kind, Sense(from, target));

        /// <summary>Is this vessel reachable: its antennas working and
        /// communications up? CommNet when the scenario is on, otherwise a
        /// working antenna.</summary>
        public static bool Connected(Vessel v)
        {
            if (v == null || BlackedOut(v)) return false;
            // BlackedOut is checked first, so FFW blackouts hide the vessel here even when the
            // Harmony patch is missing.
            if (CommNet.CommNetScenario.CommNetEnabled)
                return v.connection != null && v.connection.IsConnected;
            // Fallback when CommNet is off: any transmitter that is enabled both as a module and
            // as a behaviour counts. Silence clears both flags.
            foreach (Part p in v.parts)
                foreach (PartModule m in p.Modules)
                    if (m is ModuleDataTransmitter && m.isEnabled &&
                        m.enabled)
                        return true;
            return false;
        }

        /// <summary>The vessel this combat module sees as its target: the
        /// active vessel's flight target in fire control, else its own
        /// target, else its own BDA guard target.</summary>
        public static Vessel Choose(Vessel source)
        {
            if (source == null) return null;
            Vessel t = null;
            if (source.isActiveVessel && FlightGlobals.fetch != null)
                t = FlightGlobals.fetch.VesselTarget?.GetVessel();
            if (t == null) t = source.targetObject?.GetVessel();
            if (t == null) t = Bda.GuardTarget(source);
            // A vessel never chooses itself as a target.
            return t != null && t != source ? t : null;
        }

        /// <summary>Is this vessel's antenna network blacked out?</summary>
        public static bool BlackedOut(Vessel v) =>
            v != null && ((blackoutUntil.TryGetValue(v, out float u) &&
                           UnityEngine.Time.time < u) || SwitchedOff(v));

        /// <summary>Kill communications on a vessel for seconds: its antenna
        /// modules are disabled until the blackout expires, and where the
        /// CanComm patch is installed KSP's own CommNet link drops too.</summary>
        public static void Blackout(Vessel v, float seconds)
        {
            if (v == null || seconds <= 0) return;
            // Read before the expiry is extended, so Silence runs only when a vessel first goes
            // dark. A second Silence during a blackout would record the already-disabled flags as
            // the prior state, and the antennas would stay off after the blackout ends.
            bool was = BlackedOut(v);
            // Keeps the later of the old and new expiry, so a short hit cannot cut a longer
            // blackout. For example, at time 100 with an expiry of 130, a 5 s hit gives max(105,
            // 130) = 130.
            blackoutUntil[v] = Mathf.Max(UnityEngine.Time.time + seconds,
                blackoutUntil.TryGetValue(v, out float u) ? u : 0f);
            if (!was) Silence(v);
            Log.Info(
                $"{v.vesselName}: antennas blacked out for {seconds:0} s.");
        }

        /// <summary>Mark a transmitter module manually powered down: the vessel
        /// is unreachable while any of its modules is switched off.</summary>
        public static void SwitchOff(PartModule manager, bool off)
        {
            if (manager == null) return;
            // Turning back on only drops the mark. Tick restores the antennas once nothing else
            // keeps the vessel blacked out.
            if (!off) { switchedOff.Remove(manager); return; }
            // Same first-transition rule as Blackout: a module switched off on an already silenced
            // vessel does not record prior state again.
            bool was = BlackedOut(manager.vessel);
            switchedOff.Add(manager);
            if (!was && manager.vessel != null) Silence(manager.vessel);
        }

        /// <summary>Any of this vessel's transmitter modules switched off?</summary>
        public static bool SwitchedOff(Vessel v)
        {
            if (v == null || switchedOff.Count == 0) return false;
            foreach (PartModule m in switchedOff)
                if (m != null && m.vessel == v) return true;
            return false;
        }

        /// <summary>Disable (remembering prior state) every antenna module on
        /// a vessel, for the duration of a blackout.</summary>
        private static void Silence(Vessel v)
        {
            foreach (Part p in v.parts)
                foreach (PartModule m in p.Modules)
                    if (m is ModuleDataTransmitter dt)
                    {
                        // Both the behaviour flag and the module flag are recorded because
                        // Connected's fallback path requires both to be set. Tick and Clear put
                        // back exactly these values.
                        silenced.Add((dt, dt.enabled, dt.isEnabled, v));
                        // Tick and Clear remove this entry wherever the transmitter is restored,
                        // so the two registries stay in step.
                        TimeStop.Suppressed[dt] = dt.isEnabled;
                        dt.isEnabled = false;
                        dt.enabled = false;
                    }
        }

        /// <summary>Patch ModuleDataTransmitter.CanComm so blackouts turn off
        /// KSP's own CommNet link, not just what FFW measures. Without Harmony
        /// the blackout keeps its module-disabling path.</summary>
        public static void InstallCommPatch()
        {
            // The flag is set before trying, so a failed patch is not retried and its warning is
            // logged once.
            if (commPatched) return;
            commPatched = true;
            // Selects the overload of CanComm that takes no parameters.
            var original = typeof(ModuleDataTransmitter).GetMethod("CanComm", new Type[0]);
            var postfix = typeof(Targets).GetMethod(
                nameof(CanCommPostfix), BindingFlags.Static | BindingFlags.NonPublic);
            if (!HarmonyBridge.Patch(original, null, postfix))
                Log.Warn(
                    "CommNet blackouts only hide craft from FFW's CommNet tracking " +
                    "(no Harmony): KSP's own CommNet link stays up.");
        }

        /// <summary>Postfix on CanComm: a transmitter on a vessel whose
        /// antennas are blacked out cannot communicate.</summary>
        private static void CanCommPostfix(PartModule __instance, ref bool __result)
        {
            // The postfix can only turn true into false, so it never grants a link KSP denied.
            if (__result && __instance != null && BlackedOut(__instance.vessel))
                __result = false;
        }

        /// <summary>Restore expired radars, flight control and blackouts;
        /// drop state that belonged to destroyed vessels or modules.</summary>
        public static void Tick()
        {
            float now = UnityEngine.Time.time;
            // Destroyed modules are pruned so they no longer keep their vessel switched off.
            if (switchedOff.Count > 0)
                switchedOff.RemoveWhere(m => m == null);
            // Restore any radar we switched off for an expired jammer hit.
            for (int i = radarsOff.Count - 1; i >= 0; i--)
            {
                // Entries stay until they expire. Destroyed radars are dropped without a call.
                if (radarsOff[i].Item1 != null && now < radarsOff[i].Item2) continue;
                if (radarsOff[i].Item1 != null)
                    radarsOff[i].Item1.GetType().GetMethod("EnableRadar")
                        ?.Invoke(radarsOff[i].Item1, null);
                radarsOff.RemoveAt(i);
            }
            // Restore flight control to vessels whose drone jammer burned out.
            scratch.Clear();
            // Expired keys are collected first, because removing from a dictionary while
            // enumerating it throws.
            foreach (var kv in noControl)
                if (kv.Key == null || now > kv.Value.Item1) scratch.Add(kv.Key);
            foreach (Vessel v in scratch)
            {
                // A destroyed vessel cannot be unsubscribed; only its entry is removed.
                if (v != null)
                {
                    v.OnFlyByWire -= noControl[v].Item2;
                    Log.Info($"{v.vesselName}: remote control back.");
                }
                noControl.Remove(v);
            }
            // Restore antenna modules disabled for an expired blackout.
            for (int i = silenced.Count - 1; i >= 0; i--)
            {
                (ModuleDataTransmitter dt, bool was, bool wasModule, Vessel v) = silenced[i];
                // A destroyed module cannot be restored, so its entry is just dropped.
                if (dt == null) { silenced.RemoveAt(i); continue; }
                // Entries stay until the vessel has neither a live blackout nor a switched-off
                // module, so restoring waits for the last cause to clear.
                if (BlackedOut(v)) continue;
                dt.enabled = was;
                dt.isEnabled = wasModule;
                TimeStop.Suppressed.Remove(dt);
                silenced.RemoveAt(i);
            }
        }

        /// <summary>Hide a target from FFW's optical tracking for seconds.</summary>
        public static void Hide(Vessel v, float seconds)
        {
            // Overwrites any earlier expiry, unlike Blackout, which keeps the later one.
            if (v != null) hiddenUntil[v] = UnityEngine.Time.time + seconds;
        }

        /// <summary>Is this vessel currently optically scrambled?</summary>
        public static bool Hidden(Vessel v) =>
            v != null && hiddenUntil.TryGetValue(v, out float until) &&
            UnityEngine.Time.time < until;

        /// <summary>Switch every enabled BDArmory radar module on a vessel off
        /// for seconds (radar jamming).</summary>
        public static void RadarsOff(Vessel v, float seconds)
        {
            // Without BDArmory, FindType yields null and jamming does nothing.
            Type radar = Bda.FindType("BDArmory.Radar.ModuleRadar");
            if (v == null || radar == null) return;
            FieldInfo enabledF = radar.GetField("radarEnabled");
            foreach (Part p in v.parts)
                foreach (PartModule m in p.Modules)
                    if (radar.IsInstanceOfType(m))
                    {
                        // Only radars currently on are switched off and listed, so Tick never
                        // switches on a radar that was off before. A radar already jammed is
                        // skipped, so a new hit does not extend its time.
                        if (enabledF == null || !(bool)enabledF.GetValue(m)) continue;
                        radar.GetMethod("DisableRadar")?.Invoke(m, null);
                        radarsOff.Add((m, UnityEngine.Time.time + seconds));
                    }
        }

        /// <summary>Cut a remote vessel's flight control for seconds: a
        /// FlyByWire subscription neutralizes its input ("lost signal").
        /// Crewed vessels and EVA kerbals are unaffected.</summary>
        public static void NoControl(Vessel v, float seconds)
        {
            // Vessels with crew and EVA kerbals are never affected.
            if (v == null || v.GetCrewCount() > 0 || v.isEVA) return;
            // Extending reuses the existing callback so the vessel holds only one subscription. A
            // second += would leave a handler that the single -= in Tick never removes.
            if (noControl.TryGetValue(v, out var cur))
                noControl[v] = (UnityEngine.Time.time + seconds, cur.Item2);
            else
            {
                FlightInputCallback cb = st => st.Neutralize();
                v.OnFlyByWire += cb;
                noControl[v] = (UnityEngine.Time.time + seconds, cb);
                Log.Info(
                    $"{v.vesselName}: remote control lost for {seconds:0} s.");
            }
        }

        /// <summary>When were this vessel's locks last broken (Time.time), or
        /// negative if never.</summary>
        public static float LockBrokenAt(Vessel v) =>
            v != null && lockBroken.TryGetValue(v, out float t) ? t : -1f;

        /// <summary>Break every lock on this vessel: hostile BDArmory radars
        /// unlock their targets and fired missiles tracking it drop the
        /// target and fly on. New locks can be established.</summary>
        public static void BreakLocks(Vessel v)
        {
            if (v == null) return;
            // Stamped before any radar or missile is looked up, so LockBrokenAt reports the break
            // even without BDArmory or any matching lock.
            lockBroken[v] = UnityEngine.Time.time;
            Type radar = Bda.FindType("BDArmory.Radar.ModuleRadar");
            FieldInfo locked = radar?.GetField("lockedTargets",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            Type missile = Bda.FindType("BDArmory.Weapons.Missiles.MissileBase");
            PropertyInfo tgtProp = missile?.GetProperty("targetVessel",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            int broken = 0, victims = 0;
            // Only loaded vessels are searched; locks held by unloaded craft are untouched.
            foreach (Vessel other in FlightGlobals.VesselsLoaded)
            {
                if (other == null || other == v) continue;
                foreach (Part p in other.parts)
                    foreach (PartModule m in p.Modules)
                    {
                        if (radar != null && locked != null && radar.IsInstanceOfType(m))
                        {
                            var list = locked.GetValue(m) as System.Collections.IList;
                            bool targeted = false;
                            if (list != null)
                                foreach (object tgt in list)
                                {
                                    var lockedVessel = tgt?.GetType().GetField("vessel")
                                                 ?.GetValue(tgt) as Vessel;
                                    // If any one lock is on this vessel, UnlockAllTargets drops
                                    // every lock that radar holds, including locks on other
                                    // vessels.
                                    if (lockedVessel != null && lockedVessel == v) { targeted = true; break; }
                                }
                            if (targeted)
                            {
                                radar.GetMethod("UnlockAllTargets")?.Invoke(m, null);
                                broken++;
                            }
                        }
                        if (missile != null && missile.IsInstanceOfType(m) &&
                            Bda.MissileFired(m) && tgtProp != null)
                        {
                            object tgt = tgtProp.GetValue(m);
                            // The c != null test uses Unity's null check, so a destroyed target
                            // component is skipped.
                            if (tgt is Component c && c != null &&
                                Bda.InfoVessel(tgt) is Vessel tv && tv == v)
                            {
                                // Read-only target properties are left set; the missile is still
                                // steered toward MissileTargetPosition.
                                if (tgtProp.CanWrite) tgtProp.SetValue(m, null, null);
                                Bda.SteerMissile(m, Bda.MissileTargetPosition(m),
                                    Vector3.zero, false);
                                victims++;
                            }
                        }
                    }
            }
            Log.Info(
                $"{v.vesselName}: locks broken ({broken} radar(s), " +
                $"{victims} BDArmory missile(s), and FFW seekers).");
        }

        /// <summary>Register the hologram positions offered by a vessel: a
        /// resolver from hull index to position. Null removes them.</summary>
        public static void SetHolograms(
            Vessel v, Func<int, Vector3?> where)
        {
            if (v == null) return;
            if (where == null) holograms.Remove(v);
            else holograms[v] = where;
        }

        /// <summary>Position of this vessel's i-th hologram hull.</summary>
        public static Vector3? Hologram(Vessel v, int i)
        {
            // The resolver may itself return null for an index with no hull.
            return v != null && holograms.TryGetValue(v, out var where) ? where(i) : null;
        }

        /// <summary>Drop all roster entries (scene change or reload).</summary>
        public static void Clear()
        {
            // Radars are switched back on and FlyByWire handlers unhooked before the lists are
            // emptied. Otherwise they would stay off or neutralized with no record left to undo
            // them.
            foreach ((PartModule m, float _) in radarsOff)
                if (m != null)
                    m.GetType().GetMethod("EnableRadar")?.Invoke(m, null);
            radarsOff.Clear();
            foreach (var kv in noControl)
                if (kv.Key != null)
                    kv.Key.OnFlyByWire -= kv.Value.Item2;
            noControl.Clear();
            hiddenUntil.Clear();
            lockBroken.Clear();
            holograms.Clear();
            // Antenna modules are restored unconditionally here, whatever blackout time remains.
            foreach ((ModuleDataTransmitter dt, bool was, bool wasModule, Vessel _) in silenced)
                if (dt != null)
                {
                    dt.enabled = was;
                    dt.isEnabled = wasModule;
                    TimeStop.Suppressed.Remove(dt);
                }
            silenced.Clear();
            blackoutUntil.Clear();
            switchedOff.Clear();
        }

        /// <summary>
        /// Clear does not reset this, so the patch stays installed across scene changes.
        /// </summary>
        private static bool commPatched;
        private static readonly Dictionary<Vessel, float> blackoutUntil =
            new Dictionary<Vessel, float>();
        private static readonly List<(ModuleDataTransmitter, bool, bool, Vessel)> silenced =
            new List<(ModuleDataTransmitter, bool, bool, Vessel)>();
        private static readonly HashSet<PartModule> switchedOff = new HashSet<PartModule>();
        private static readonly Dictionary<Vessel, float> hiddenUntil =
            new Dictionary<Vessel, float>();
        private static readonly List<(PartModule, float)> radarsOff =
            new List<(PartModule, float)>();
        private static readonly Dictionary<Vessel, (float, FlightInputCallback)> noControl =
            new Dictionary<Vessel, (float, FlightInputCallback)>();
        /// <summary>
        /// Shared buffer reused by Tick to avoid allocating each frame, so Tick must not run
        /// re-entrantly.
        /// </summary>
        private static readonly List<Vessel> scratch = new List<Vessel>();
        private static readonly Dictionary<Vessel, float> lockBroken =
            new Dictionary<Vessel, float>();
        private static readonly Dictionary<Vessel, Func<int, Vector3?>> holograms =
            new Dictionary<Vessel, Func<int, Vector3?>>();
    }
}
