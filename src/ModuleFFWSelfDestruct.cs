using System;
using System.Reflection;
using FarFutureWeaponry.Core;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// A B.U.T.T.O.N.: press it and a countdown runs, then the whole ship goes up,
    /// part by part outwards from the button. The button is shootable (a HitpointTracker
    /// on the same part), and shooting it starts the countdown.
	    public class ModuleFFWSelfDestruct : PartModule, IFFWActivity
    {
        [KSPField] public float countdown = 5f;       // seconds between button and explosions
        [KSPField] public float spread = 0.075f;
        [KSPField(guiActive = true, guiName = "Self-destruct")] public string status = "ready";

        PartModule hp;
        FieldInfo hpField, armourField;
	        /// <summary>
	        /// hitAt starts far in the past so nothing counts as a recent hit at start.
	        /// </summary>
	        float lastHp = -1f, lastArmour = -1f, hitAt = -100f, watchFrom;

	        /// <summary>
	        /// 1 while a countdown runs for this button; LastEvent is -1 until a beep has sounded.
	        /// </summary>
	        public float Activity => SelfDestructRun.Of(this) != null ? 1f : 0f;
	        public float LastEvent { get { SelfDestructRun run = SelfDestructRun.Of(this); return run != null && run.LastBeep > 0f ? run.LastBeep : -1f; } }

        public override void OnStart(StartState state)
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            Bda.Init();
            // Without BDArmory's HitpointTracker, hp stays null, hits are never watched, and
            // destroying the button only carries on a countdown already running.
            Type t = Bda.FindType("BDArmory.Damage.HitpointTracker");
            if (t != null) foreach (PartModule m in part.Modules) if (t.IsInstanceOfType(m)) { hp = m; break; }
            // A field that isn't found reads as -1.
            hpField = t != null ? t.GetField("Hitpoints", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) : null;
            armourField = t != null ? t.GetField("Armor", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) : null;
            part.OnJustAboutToBeDestroyed += Destroyed;
            // Readings in the first 3 s are ignored and baselines reset, so values settling after
            // load aren't taken as hits.
            watchFrom = Time.time + 3f;
            Refresh();
        }

        [KSPEvent(guiActive = true, guiActiveUnfocused = true, externalToEVAOnly = true,
                  unfocusedRange = 4f, guiName = "Self-destruct")]
        public void Press() { SelfDestructRun.Start(this, true, "B.U.T.T.O.N. pressed"); }

        [KSPEvent(guiActive = true, guiActiveUnfocused = true, externalToEVAOnly = true,
                  unfocusedRange = 4f, guiName = "Cancel self-destruct", active = false)]
        public void Cancel() { SelfDestructRun.Cancel(this); }

        [KSPAction("Self-destruct")]
        public void PressAction(KSPActionParam p) { Press(); }

        [KSPAction("Cancel self-destruct")]
        public void CancelAction(KSPActionParam p) { Cancel(); }

        [KSPAction("Toggle self-destruct")]
        public void ToggleAction(KSPActionParam p) { if (SelfDestructRun.Of(this) != null) Cancel(); else Press(); }

        public override string GetInfo()
        {
            return $"<b>Self-destruct:</b> {countdown:0} s countdown (it can be cancelled), then the whole ship goes up, part by part outwards from the button. " +
                   "Press it from the PAW, an action group, or on EVA. Shooting the button starts the countdown; shooting it to pieces means it can't be stopped.";
        }

        internal void Refresh()
        {
            bool on = SelfDestructRun.Of(this) != null;
            // Exactly one of Press and Cancel is offered at a time.
            Events["Press"].active = !on; Events["Cancel"].active = on;
        }

        /// Shows the countdown and watches the button's hitpoints and armour: a drop is
        /// a hit, and a hit starts the countdown.
        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            SelfDestructRun run = SelfDestructRun.Of(this);
            status = run != null ? $"in {Mathf.Max(0f, run.Left):0.0} s" : "ready";
            // While packed, baselines are kept as they were.
            if (hp == null || vessel == null || vessel.packed) return;
            if (Time.time < watchFrom) { lastHp = lastArmour = -1f; return; }
            float h = Read(hpField), a = Read(armourField);
            // Only a change going DOWN is a hit.
            bool hit = (lastHp >= 0f && h < lastHp - 0.01f) || (lastArmour >= 0f && a < lastArmour - 0.01f);
            lastHp = h; lastArmour = a;
            if (!hit) return;
            hitAt = Time.time;
            // A hit during a countdown only updates hitAt.
            if (run == null) SelfDestructRun.Start(this, true, "B.U.T.T.O.N. hit");
        }

        /// <summary>
        /// Doubles are narrowed to float; any other type reads as -1.
        /// </summary>
        float Read(FieldInfo f) { if (f == null || hp == null) return -1f; object v = f.GetValue(hp); return v is float ? (float)v : v is double ? (float)(double)v : -1f; }

        /// Shot to pieces: a running countdown goes on without the switch, and a button
        /// destroyed by fire starts one that cannot be called off.
        void Destroyed()
        {
            // No new run while the scene is changing or while this part is already being destroyed
            // by a run.
            if (FieldManager.SceneChanging || !HighLogic.LoadedSceneIsFlight || SelfDestructRun.Dooms(part)) return;   // already going up with a run
	            SelfDestructRun run = SelfDestructRun.Of(this);
	            if (run != null) { run.Orphan(); return; }             // the switch is gone; the countdown runs on
            // Counts as shot to pieces when hit in the last 1.5 s or out of hitpoints; false
            // starts a run that cannot be cancelled, orphaned as the button goes.
            if (Time.time - hitAt < 1.5f || (hp != null && Read(hpField) <= 0f))
                SelfDestructRun.Start(this, false, "B.U.T.T.O.N. destroyed")?.Orphan();
        }

        /// <summary>
        /// Unsubscribes so the part never calls back into a destroyed module.
        /// </summary>
        void OnDestroy() { if (part != null) part.OnJustAboutToBeDestroyed -= Destroyed; }
    }
}
