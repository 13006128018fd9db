using System.Collections.Generic;
using UnityEngine;

namespace FarFutureWeaponry
{
    // tachyon devices (the decay pistol and cannon, the tachyon mine) do what they say to whatever
    // they touch: time runs down for it, rust spreads through it, and it can be shot into bits. all
    // three live here, and each effect gets the same clear.
    //
    // every part hit that is not a bomb also wears the debris look for DebrisSeconds, and is
    // forgotten then
    internal static class TachyonHit
    {
        /// <summary>
        /// a part hit at t = 10.0 s goes back to its own look at 11.5 s; a later hit restarts the
        /// count from that hit's own time
        /// </summary>
        private const float DebrisSeconds = 1.5f;

        /// <summary>
        /// part to the Time.time its debris look ends at. the look is set only when a part first
        /// enters, so a repeat hit just moves the end time
        /// </summary>
        private static readonly Dictionary<Part, float> broken = new Dictionary<Part, float>();
        /// <summary>
        /// scratch lists, reused every tick: entries are collected here and removed after the loop,
        /// since a Dictionary cannot be changed while it is enumerated
        /// </summary>
        private static readonly List<Part> expired = new List<Part>();
        private static readonly Dictionary<Vessel, Slowed> slowed = new Dictionary<Vessel, Slowed>();
        private static readonly List<Vessel> done = new List<Vessel>();

        private sealed class Slowed
        {
            public TimeStop Stop;
            public float Start;
            public float HoldEnd;
            public float Factor;      // the deepest the clock drops, once settled
            public float RustRate;    // how fast it rusts while held
            /// <summary>
            /// written by FixedTick and read by Tick, so the per-frame effects run at the last
            /// physics step's speed
            /// </summary>
            public float Speed = 1f;  // where the clock is now (set on the physics tick)
        }

        public static void Apply(Part part, float slowFactor, float slowSeconds,
                                 float rustPerHit, float rustPerSecond, float damage)
        {
            if (part == null || part.vessel == null) return;
            Vessel v = part.vessel;

            // behind the force field a tachyon device does nothing at all: no time, no rust, no
            // pieces
            if (ModuleFFWTachyonShield.Protects(v)) return;

            // and where time is already stopped, nothing happens either
            if (TimeStop.Stopped(v)) return;

            // a bomb keeps its own look; any other part hit wears the debris look for a moment,
            // and a second hit while it does only runs the time out
            if (damage > 0f && part.FindModuleImplementing<ModuleFFWBomb>() == null)
            {
                if (!broken.ContainsKey(part)) Vfxr.SetPartLook(part, "debris");
                broken[part] = Time.time + DebrisSeconds;
            }

            // only a factor below 1, a positive time and a vessel off rails slow anything; a
            // factor of 1 or more is ignored here
            if (slowFactor < 1f && slowSeconds > 0f && !v.packed)
            {
                Slow(v, slowFactor, slowSeconds, rustPerSecond);
            }

            // rust goes to every part of the vessel
            if (rustPerHit > 0f)
            {
                foreach (Part p in v.parts)
                {
                    if (p != null) ModuleFFWRust.AddRust(p, rustPerHit);
                }
            }

            if (damage > 0f)
            {
                // the damage itself is let past the force field
                ModuleFFWForceField.Unshielded(() => Bda.AddDamage(part, damage));
            }
        }

        // slows the vessel's clock down to factor for the time given. a second strike while it
        // is slowed only adds to how deep it goes and how long it holds, it never brings the clock
        // back up
        private static void Slow(Vessel v, float factor, float seconds, float rustPerSecond)
        {
            float now = Time.time;

            // a second strike while it is already slowing only deepens it and runs the hold out
            if (slowed.TryGetValue(v, out Slowed already))
            {
                // Start is kept, so the profile's length, HoldEnd - Start, grows. a hold ending at
                // 12 s, hit again at 5 s for 4 s, still ends at 12 s
                already.HoldEnd = Mathf.Max(already.HoldEnd, now + seconds);
                // the deeper factor wins: 0.5 then 0.3 gives 0.3, and 0.3 then 0.5 stays 0.3
                already.Factor = Mathf.Min(already.Factor, factor);
                already.RustRate = Mathf.Max(already.RustRate, rustPerSecond);
                return;
            }

            // a vessel another time stop already holds is left to it
            if (TimeStop.Held(v)) return;

            TimeStop stop = new TimeStop(v, new HashSet<Part>());
            // a stop that holds no parts is not recorded, so the next strike tries again from
            // scratch
            if (stop.Parts == 0) { stop.Release(); return; }
            slowed[v] = new Slowed {
                Stop = stop,
                Start = now,
                HoldEnd = now + seconds,
                Factor = factor,
                RustRate = rustPerSecond,
            };
            Log.Info($"{v.vesselName}: tachyon decay, time at {factor * 100f:0}% for {seconds:0.#} s.");
        }

        // whether a vessel is being slowed by one of these
        public static bool IsSlowed(Vessel v)
        {
            return v != null && slowed.ContainsKey(v);
        }

        // the cancel button. safe to call any time: a no-op for a vessel which is not being slowed
        public static void Cancel(Vessel v)
        {
            if (v == null || !slowed.TryGetValue(v, out Slowed one)) return;
            // the clock is handed back before the entry goes, so IsSlowed is false only once the
            // vessel runs at full speed
            one.Stop.Release();
            slowed.Remove(v);
        }

        // the slow on every physics step: the clock follows Core.Slow's profile, and the vessel
        // is released once the profile ends (or forgotten once it is gone)
        public static void FixedTick()
        {
            if (slowed.Count == 0) return;
            float now = Time.time;
            done.Clear();
            foreach (KeyValuePair<Vessel, Slowed> kv in slowed)
            {
                Slowed one = kv.Value;
                // a vessel Unity has destroyed compares equal to null, but the key is still a live
                // reference, so the Remove below still finds it
                if (kv.Key == null) { done.Add(kv.Key); continue; }
                float elapsed = now - one.Start;
                // Core.Slow.End is given the hold length; the release comes in the first physics
                // step at or past that end
                if (elapsed >= Core.Slow.End(one.HoldEnd - one.Start))
                {
                    // released only once, in the physics step the slow ends in
                    one.Stop.Release();
                    done.Add(kv.Key);
                    continue;
                }
                one.Speed = (float)Core.Slow.Profile(elapsed, one.Factor, one.HoldEnd - one.Start);
                one.Stop.Physics(one.Speed);
            }
            // removed only after the enumeration above has finished
            foreach (Vessel v in done) slowed.Remove(v);
        }

        // the effects at the speed the physics tick already chose, and the debris looks running out
        public static void Tick()
        {
            float now = Time.time, dt = Time.deltaTime;
            foreach (KeyValuePair<Vessel, Slowed> kv in slowed)
            {
                Slowed one = kv.Value;
                if (kv.Key == null) continue;
                one.Stop.Effects(one.Speed, dt);
                // it keeps rusting all the time it is being held, until HoldEnd
                if (one.RustRate > 0f && now < one.HoldEnd)
                    foreach (Part p in kv.Key.parts)
                        if (p != null) ModuleFFWRust.AddRustLinear(p, one.RustRate * dt);
            }

            // returning here skips only the debris expiry; the slowed vessels have already had
            // their effects this frame
            if (broken.Count == 0) return;
            expired.Clear();
            // a destroyed part expires at once, whatever its time; its look is not touched
            foreach (KeyValuePair<Part, float> kv in broken)
                if (kv.Key == null || now > kv.Value) expired.Add(kv.Key);
            foreach (Part p in expired)
            {
                if (p != null) Vfxr.SetPartLook(p, null);
                broken.Remove(p);
            }
        }

        public static void Clear()
        {
            // every stop is released before the tables are emptied; debris looks are dropped from
            // the table, not reset
            foreach (KeyValuePair<Vessel, Slowed> kv in slowed) kv.Value.Stop.Release();
            slowed.Clear();
            broken.Clear();
        }
    }
}
