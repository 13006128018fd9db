/*
 * Runs the self-destruct of one ship from countdown to explosion. Start creates at most one
 * counting run per ModuleFFWSelfDestruct, snapshots the ship's parts and name, and registers the
 * run in the static runs list. While counting, Update keeps the object on the start part, beeps at
 * a shrinking interval and calls Blow once Left reaches zero. Blow sets blowing and fills a
 * time-stamped queue through a breadth-first walk of the part tree; FixedUpdate then explodes each
 * due part with a Firecracker and destroys the run once the queue is empty. OnGUI draws the timer
 * only until blowing starts, and OnDestroy unregisters the run.
 */
using System.Collections.Generic;
using UnityEngine;
namespace FarFutureWeaponry
{
    // A running self-destruct countdown for one ship. It beeps faster as the end nears, shows a timer on
    // screen, and at zero blows the ship's parts up in waves that spread from the button through the part
    // tree.
    internal sealed class SelfDestructRun : MonoBehaviour
    {
        // One beep: a short tone with its first overtone, a quick fade in and a short fade out.
        private static AudioClip beep;

        /// <summary>
        /// Cleared by Cancel and Orphan; it is compared by Of and used for the active-ship check in
        /// OnGUI.
        /// </summary>
        private ModuleFFWSelfDestruct button;
        /// <summary>
        /// Part the explosion waves start from and that the object follows. Orphan moves it to a
        /// neighbour or to null.
        /// </summary>
        private Part from;
        private Vessel vessel;
        /// <summary>
        /// Snapshot of the ship's parts taken at Start. Dooms checks membership here, and Blow only
        /// picks new wave roots from this list.
        /// </summary>
        private readonly List<Part> ship = new List<Part>();
        private string shipName;
        /// <summary>
        /// end is the absolute Time.time of zero. total is the countdown floored at 0.1 and serves
        /// as the divisor for left/total. spread is the delay in seconds between wave layers.
        /// </summary>
        private float end, total, spread;
        private bool cancellable = true, blowing;
        /// <summary>
        /// Starting far in the past makes OnGUI's since clamp to 1, so the timer is not flashing
        /// before the first beep.
        /// </summary>
        private float lastBeep = -10f;
        private float nextBeep;
        private float beatLength = 1f;
        /// <summary>
        /// Each part paired with the absolute time at which FixedUpdate should explode it.
        /// </summary>
        private readonly List<(Part part, float time)> queue = new List<(Part, float)>();
        private AudioSource audio;
        private GUIStyle style;
        private GUIStyle timerStyle;
        private static Texture2D white;

        /// <summary>
        /// Every run that has not yet been destroyed, across all ships. Entries are added in Start
        /// and removed in OnDestroy.
        /// </summary>
        private static readonly List<SelfDestructRun> runs = new List<SelfDestructRun>();

        public float Left
        {
            // Negative once the countdown has passed.
            get { return end - Time.time; }
        }

        // The time of the last beep.
        public float LastBeep
        {
            get { return lastBeep; }
        }

        /// <summary>
        /// True only for a part in a run that is already blowing; a run that is still counting
        /// never marks its parts as doomed.
        /// </summary>
        public static bool Dooms(Part p)
        {
            foreach (SelfDestructRun run in runs)
                if (run != null && run.blowing && run.ship.Contains(p)) return true;
            return false;
        }

        /// <summary>
        /// Returns only a run that is still counting, so a run that has started blowing is ignored
        /// by Start, Cancel and this lookup.
        /// </summary>
        public static SelfDestructRun Of(ModuleFFWSelfDestruct b)
        {
            foreach (SelfDestructRun run in runs)
                if (run != null && run.button == b && !run.blowing) return run;
            return null;
        }

        /// <summary>
        /// Returns null when there is no button or vessel. If a counting run already exists it is
        /// returned unchanged, so its end time and cancellable flag are not reset.
        /// </summary>
        public static SelfDestructRun Start(ModuleFFWSelfDestruct b, bool cancellable, string why)
        {
            if (b == null || b.vessel == null) return null;
            SelfDestructRun run = Of(b);
            if (run != null) return run;

            GameObject go = new GameObject("FFW self-destruct");
            run = go.AddComponent<SelfDestructRun>();
            run.button = b;
            run.from = b.part;
            run.vessel = b.vessel;
            run.shipName = b.vessel.vesselName;
            run.ship.AddRange(b.vessel.parts);
            // end uses the raw countdown while total is floored. With a countdown of 0, the first
            // Update beeps and then blows in the same frame.
            run.end = Time.time + b.countdown;
            run.spread = Mathf.Max(0.01f, b.spread);
            run.cancellable = cancellable;
            run.total = Mathf.Max(0.1f, b.countdown);
            // Makes the first Update beep right away.
            run.nextBeep = Time.time;
            go.transform.position = b.part.transform.position;
            run.audio = go.AddComponent<AudioSource>();
            run.audio.spatialBlend = 0.7f;
            run.audio.rolloffMode = AudioRolloffMode.Linear;
            run.audio.minDistance = 20f;
            run.audio.maxDistance = 1500f;
            run.audio.dopplerLevel = 0f;
            run.audio.playOnAwake = false;
            runs.Add(run);

            b.Refresh();
            Log.Info(string.Format("{0}: self-destruct in {1:0} s ({2}).", run.shipName, b.countdown, why));
            if (FlightGlobals.ActiveVessel == b.vessel)
                ScreenMessages.PostScreenMessage(string.Format("{0}: self-destruct in {1:0} s.", why, b.countdown), 3f, ScreenMessageStyle.UPPER_LEFT);
            return run;
        }

        /// <summary>
        /// A run that can't be cancelled keeps counting and only posts a message.
        /// </summary>
        public static void Cancel(ModuleFFWSelfDestruct b)
        {
            SelfDestructRun run = Of(b);
            if (run == null) return;
            if (!run.cancellable)
            {
                ScreenMessages.PostScreenMessage("Self-destruct can't be cancelled.", 3f, ScreenMessageStyle.UPPER_LEFT);
                return;
            }
            Log.Info(run.shipName + ": self-destruct cancelled.");
            if (FlightGlobals.ActiveVessel == b.vessel)
                ScreenMessages.PostScreenMessage("Self-destruct cancelled.", 3f, ScreenMessageStyle.UPPER_LEFT);
            // Destroy takes effect at the end of the frame, so button is cleared at once; Of then
            // stops matching this run before b.Refresh runs, even though OnDestroy has not yet
            // removed it from runs.
            Destroy(run.gameObject);
            run.button = null;
            b.Refresh();
        }

        /// <summary>
        /// Detaches the run from its button and makes it uncancellable. The start point moves to
        /// the parent, else the first child, else null. With from null, Update stops moving the
        /// object and Blow starts from the first live part.
        /// </summary>
        public void Orphan()
        {
            cancellable = false;
            if (from != null) from = from.parent != null ? from.parent : (from.children.Count > 0 ? from.children[0] : null);
            button = null;
        }

        private static AudioClip Beep()
        {
            if (beep != null) return beep;
            const int rate = 44100;
            // 0.13 s at 44100 Hz gives 5733 samples.
            float[] samples = new float[(int)(rate * 0.13f)];
            for (int i = 0; i < samples.Length; i++)
            {
                float t = i / (float)rate;
                // 5 ms linear fade in and 30 ms linear fade out, reaching zero at 0.13 s.
                float env = Mathf.Min(1f, t / 0.005f) * Mathf.Min(1f, (0.13f - t) / 0.03f);
                // A 1250 Hz sine plus 0.3 of its 2500 Hz overtone, scaled by 0.5, so the peak
                // stays at or below 0.65.
                samples[i] = 0.5f * env * (Mathf.Sin(2f * Mathf.PI * 1250f * t) + 0.3f * Mathf.Sin(2f * Mathf.PI * 2500f * t));
            }
            beep = AudioClip.Create("FFW beep", samples.Length, 1, rate, false);
            beep.SetData(samples, 0);
            beep.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return beep;
        }

        private void Update()
        {
            // Runs before the blowing check, so the object keeps tracking the part during the
            // explosion as well.
            if (from != null) transform.position = from.transform.position;
            if (blowing) return;
            float left = Left;

            // The cycle gets shorter and the beep louder as the end nears, so the sound itself says how
            // long is left.
            if (left > 0f && Time.time >= nextBeep)
            {
                // The interval is recomputed only when a beep plays, so each gap reflects the time
                // left at the previous beep.
                beatLength = BeepInterval(left / total);
                lastBeep = Time.time;
                nextBeep = Time.time + beatLength;
                if (audio != null)
                {
                    audio.volume = GameSettings.SHIP_VOLUME;
                    // The per-shot volume scale rises from 1 at the start to 1.25 at zero.
                    audio.PlayOneShot(Beep(), Mathf.Lerp(1.25f, 1f, left / total));
                }
            }

            // Reached only once, because blowing makes every later Update return early.
            if (left <= 0f) Blow();
        }

        // From one second at the start down to a tenth of a second at the end.
        private static float BeepInterval(float share)
        {
            // Example: share 0.5 gives 0.5^1.4 ≈ 0.379, so the interval is 0.1 + 0.9 × 0.379 ≈
            // 0.44 s; share 1 gives 1 s and share 0 gives 0.1 s.
            return Mathf.Lerp(0.1f, 1f, Mathf.Pow(Mathf.Clamp01(share), 1.4f));
        }

        private void Blow()
        {
            // Set before anything else, so Of no longer returns this run and Dooms starts
            // reporting its parts.
            blowing = true;
            if (button != null) button.Refresh();

            // Crack order. Waves spread from the button through the part tree, one layer per step;
            // parts the tree did not reach start a new wave from the one nearest to the button.
            Dictionary<Part, int> layer = new Dictionary<Part, int>();
            // Parts from the snapshot that still exist and are not DEAD; new waves are only
            // started from these.
            List<Part> live = new List<Part>();
            foreach (Part p in ship)
                if (p != null && p.State != PartStates.DEAD) live.Add(p);
            Part root = from != null ? from : (live.Count > 0 ? live[0] : null);
            int deepest = -1;
            while (root != null)
            {
                Queue<Part> q = new Queue<Part>();
                // A new wave starts one layer past the deepest layer so far, so it goes off after
                // the earlier waves. If the first wave reaches layer 4, the next root gets layer 5
                // and explodes 5 × spread after Blow.
                layer[root] = deepest + 1;
                q.Enqueue(root);
                while (q.Count > 0)
                {
                    Part p = q.Dequeue();
                    int d = layer[p];
                    deepest = Mathf.Max(deepest, d);
                    // Each part is queued once, because it is marked in layer before it is
                    // enqueued.
                    queue.Add((p, Time.time + d * spread));
                    foreach (Part n in Neighbours(p))
                        if (n != null && !layer.ContainsKey(n) && n.State != PartStates.DEAD)
                        {
                            layer[n] = d + 1;
                            q.Enqueue(n);
                        }
                }
                root = null;
                // Picks the unreached live part closest to this object by squared distance. With
                // from null every distance is 0, so the first unreached part in list order wins.
                // The outer loop ends when no live part is left unreached.
                float best = float.MaxValue;
                foreach (Part p in live)
                {
                    if (p == null || layer.ContainsKey(p)) continue;
                    float d = from != null ? (p.transform.position - transform.position).sqrMagnitude : 0f;
                    if (d < best) { best = d; root = p; }
                }
            }
            Log.Info(string.Format("{0}: self-destruct ({1} parts).", shipName, queue.Count));
        }

        /// <summary>
        /// Parent first, then children, so the walk covers the tree in both directions.
        /// </summary>
        private static IEnumerable<Part> Neighbours(Part p)
        {
            if (p.parent != null) yield return p.parent;
            foreach (Part c in p.children) yield return c;
        }

        private void FixedUpdate()
        {
            if (!blowing) return;
            float t = Time.time;
            // Going backwards lets RemoveAt run without skipping the next entry.
            for (int i = queue.Count - 1; i >= 0; i--)
            {
                (Part part, float time) = queue[i];
                if (t < time) continue;
                queue.RemoveAt(i);
                // Parts already gone or dead, for example from an earlier blast, are dropped
                // without a bang.
                if (part == null || part.State == PartStates.DEAD) continue;
                // The bang size is the part's render bounds extent, clamped to 0.4–2.5.
                Firecracker.Bang(part.transform.position, Mathf.Clamp(PartGeometryUtil.GetPartRendererBound(part).extents.magnitude, 0.4f, 2.5f));
                part.explode();
            }
            // Once every part has gone off, the run destroys itself and OnDestroy takes it out of
            // runs.
            if (queue.Count == 0) Destroy(gameObject);
        }

        private void OnGUI()
        {
            // The timer only shows for the ship it is counting for and for ships close by.
            if (blowing || Event.current.type != EventType.Repaint) return;
            Vessel active = FlightGlobals.ActiveVessel;
            if (active == null) return;
            bool mine = active == vessel || (button != null && active == button.vessel);
            // Other ships' timers show only within 3000 m of the active vessel's centre of mass.
            if (!mine && Vector3.Distance(active.CoM, transform.position) > 3000f) return;

            float left = Mathf.Max(0f, Left);
            // since is the share of the current beat that has passed. flashy starts at 1 on a beep
            // and reaches 0 at 35% of the beat; with a 1 s beat, 0.175 s after a beep it is 0.5.
            // It stays at 1 once the count reaches zero.
            float since = Mathf.Clamp01((Time.time - lastBeep) / Mathf.Max(0.05f, beatLength));
            float flashy = left <= 0f ? 1f : Mathf.Clamp01(1f - since / 0.35f);

            float scale = Mathf.Max(0.5f, GameSettings.UI_SCALE);
            // The styles are built here because GUI.skin is only available inside OnGUI. They are
            // then reused, with font sizes updated every frame to follow UI_SCALE.
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold, wordWrap = false };
                timerStyle = new GUIStyle(style) { alignment = TextAnchor.LowerCenter };
                // The texture is shared by every countdown, so it is built once.
                if (white == null)
                {
                    white = new Texture2D(1, 1);
                    white.SetPixel(0, 0, Color.white);
                    white.Apply();
                }
            }
            style.fontSize = Mathf.RoundToInt(24f * scale);
            timerStyle.fontSize = Mathf.RoundToInt(52f * scale);

            float w = 340f * scale, h = 124f * scale;
            float m = 16f * scale;

            // At the bottom of the screen, just left of the crew portraits, or in the corner when they
            // are not shown.
            float right = PortraitsLeft() - 8f * scale;
            // The box sits 8 × scale above the bottom of the screen, with its right edge 8 × scale
            // left of the portraits.
            Rect box = new Rect(right - w, Screen.height - h - 8f * scale, w, h);
            Color oldColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(box, white);
            // The red border's alpha goes from 0.35 to 1 as flashy rises, so it pulses with each
            // beep.
            GUI.color = new Color(1f, 0.15f, 0.1f, 0.35f + 0.65f * flashy);
            float line = Mathf.Max(1f, 3f * scale);
            GUI.DrawTexture(new Rect(box.x, box.y, box.width, line), white);
            GUI.DrawTexture(new Rect(box.x, box.yMax - line, box.width, line), white);
            GUI.DrawTexture(new Rect(box.x, box.y, line, box.height), white);
            GUI.DrawTexture(new Rect(box.xMax - line, box.y, line, box.height), white);
            // Restores the colour so later GUI drawing is not tinted.
            GUI.color = oldColor;

            Color body = new Color(0.7f, 0.1f, 0.07f);
            Color bright = new Color(1f, 0.55f, 0.45f);
            style.normal.textColor = timerStyle.normal.textColor = Color.Lerp(body, bright, flashy);
            // The ship's name is only added when the timer belongs to another vessel.
            string header = mine ? "SELF-DESTRUCT" : shipName.ToUpperInvariant() + ": SELF-DESTRUCT";
            Rect text = new Rect(box.x + m * 0.5f, box.y + m * 0.6f, box.width - m, box.height - m * 1.1f);
            GUI.Label(text, header, style);
            GUI.Label(text, string.Format("{0:0.0}", left), timerStyle);
        }

        // Left edge of the portrait gallery when it is on screen, otherwise the right edge, so the
        // timer never covers a kerbal's head.
        private static float PortraitsLeft()
        {
            KSP.UI.Screens.Flight.KerbalPortraitGallery gallery = KSP.UI.Screens.Flight.KerbalPortraitGallery.Instance;
            Camera ui = KSP.UI.UIMasterController.Instance != null ? KSP.UI.UIMasterController.Instance.uiCamera : null;
            // The portraits count only when the gallery is active, a UI camera exists, the gallery
            // has a RectTransform and at least one crew item is shown.
            if (gallery != null && gallery.isActiveAndEnabled && ui != null && gallery.transform is RectTransform rt
                && gallery.ActiveCrewItems != null && gallery.ActiveCrewItems.Count > 0)
            {
                Vector3[] corners = new Vector3[4];
                rt.GetWorldCorners(corners);
                // corners[0] is the bottom-left corner; the UI camera turns it into a screen x
                // position.
                float x = RectTransformUtility.WorldToScreenPoint(ui, corners[0]).x;
                // Any x that is not between 30% of the screen width and the right edge is
                // rejected, and the screen's right edge is used instead.
                if (x > Screen.width * 0.3f && x < Screen.width) return x;
            }
            return Screen.width;
        }

        private void OnDestroy()
        {
            // Runs both for a cancelled run and for one that has finished blowing, so runs holds
            // only live objects.
            runs.Remove(this);
        }
    }
}
