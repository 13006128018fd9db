using System;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>
    /// A dial whose hands show the time, but spin faster and faster once the
    /// missile has been launched. The speed builds up exponentially after
    /// firing until it reaches <see cref="maxRate"/>.
    /// </summary>
    public class ModuleFFWClock : PartModule
    {
        [KSPField] public string hourHand = "hourHand";
        [KSPField] public string minuteHand = "minuteHand";
        [KSPField] public string secondHand = "secondHand";

        /// <summary>+1 or -1: which way the hands go around.</summary>
        [KSPField] public float direction = 1f;

        /// <summary>How fast (per second) the spin-up grows after the launch.</summary>
        [KSPField] public float spinUp = 1.3f;

        /// <summary>Fastest the hands spin, as a factor above real time.</summary>
        [KSPField] public float maxRate = 3000f;

        Transform hour, minute, second;
        Quaternion h0, m0, s0;
        PartModule missile;
        double clock;
        float firedAt = -1f;

        public override void OnStart(StartState state)
        {
            hour = part.FindModelTransform(hourHand);
            minute = part.FindModelTransform(minuteHand);
            second = part.FindModelTransform(secondHand);
            if (hour != null) h0 = hour.localRotation;
            if (minute != null) m0 = minute.localRotation;
            if (second != null) s0 = second.localRotation;

            // Start from the game clock, offset per part.
            clock = (Planetarium.GetUniversalTime() + part.flightID % 3600) % 43200;

            if (HighLogic.LoadedSceneIsFlight)
            {
                Bda.Init();
                missile = Bda.FindMissile(part);
            }
        }

        void Update()
        {
            // Nothing to turn when the model has none of the three hands.
            if (hour == null && minute == null && second == null) return;

            float rate = 1f;
            // firedAt latches on the first frame the missile reports fired, and the launcher is
            // not polled after that.
            if (missile != null && firedAt < 0f && Bda.MissileFired(missile))
            {
                firedAt = Time.time;
            }
            if (firedAt >= 0f)
            {
                // Exp of zero is 1, so the speed-up starts from real time with no jump. With
                // spinUp 1.3 the rate is about 13.5x after 2 s and reaches the 3000x cap after
                // ln(3000)/1.3 ≈ 6.2 s.
                rate = Mathf.Min(maxRate, Mathf.Exp(spinUp * (Time.time - firedAt)));
            }
            clock += Time.deltaTime * rate;

            // The second hand snaps at one second per tick normally; at full
            // blur it just becomes a smear, which is what we want.
            double t = rate > 1.5f ? clock % 60 : Math.Floor(clock % 60);
            // The second hand turns 6 degrees per second. The minute hand makes one turn per 3600
            // s (/10) and the hour hand one turn per 43200 s (/120).
            Set(second, s0, (float)(t * 6));
            Set(minute, m0, (float)((clock % 3600) / 10));
            Set(hour, h0, (float)((clock % 43200) / 120));
        }

        void Set(Transform t, Quaternion rest, float degrees)
        {
            if (t != null) t.localRotation = rest * Quaternion.AngleAxis(direction * degrees, Vector3.up);
        }
    }
}
