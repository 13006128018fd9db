/*
 * Checks the visual modules of parts in flight by building a scene from scene text with
 * Scene.RunHere, stepping the engine and then reading the transforms, meshes, renderers, material
 * property blocks and emissive colours those modules drive. Missiles sets up one launcher that
 * fires its missile and one that never does, and On picks a module by whether its missile was
 * fired through Bda, so most tests compare the idle look against the fired one. Times turns a
 * colour into a multiple of a base colour, so glow strengths are checked as plain numbers. Modules
 * reads FlightGlobals, so each test runs its scene before looking anything up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using FfwHost;
using UnityEngine;
using Xunit;
using static FarFutureWeaponry.Tests.Jobs.Game;

namespace FarFutureWeaponry.Tests.Jobs
{
    /// <summary>The look of parts (issue 11): each visual module in flight, on its part from GameData.</summary>
    public class LookTests
    {
        // A launcher firing the missile part at a far target, and a second launcher of it that never fires.
        static string Missiles(string part, float after, string shooterParts = "", string target = "5000,1,3000") => $@"
VESSEL {{ name = Shooter  position = 0,1,0  active = true  PART {{ name = probeCoreOcto_v2 }}  PART {{ name = {part}  parent = 0 }} {shooterParts} }}
VESSEL {{ name = Idle  position = 0,1,-3000  PART {{ name = probeCoreOcto_v2 }}  PART {{ name = {part}  parent = 0 }} }}
VESSEL {{ name = Target  position = {target}  PART {{ name = mk1pod_v2  crew = Jebediah Kerman }} }}
TARGET {{ vessel = Shooter  target = Target }}
STEP {{ seconds = 0.5 }}
FIRE {{ vessel = Shooter  part = 1  target = Target }}
STEP {{ seconds = {after} }}";

        /// <summary>
        /// Collects every module of type T from every part of every vessel in flight, skipping null
        /// vessels and parts.
        /// </summary>
        static List<T> Modules<T>() where T : PartModule =>
            FlightGlobals.Vessels.Where(v => v != null).SelectMany(v => v.parts).Where(p => p != null)
                .SelectMany(p => p.FindModulesImplementing<T>()).ToList();

        /// <summary>The module on the fired missile, or on the one left on its launcher.</summary>
        static T On<T>(bool fired) where T : PartModule =>
            Modules<T>().Single(m => Bda.MissileFired(Bda.FindMissile(m.part)) == fired);

        /// <summary>
        /// Reads the shared material's own emissive colour, so this sees what the module wrote to
        /// the material and not a per-renderer property block.
        /// </summary>
        static Color Emissive(Renderer r) => r.sharedMaterial.GetColor("_EmissiveColor");

        /// <summary>
        /// Turns 0-255 channels into Unity's 0-1 range with full alpha, e.g. Rgb(80, 225, 255)
        /// gives about (0.314, 0.882, 1, 1).
        /// </summary>
        static Color Rgb(int r, int g, int b) => new Color(r / 255f, g / 255f, b / 255f, 1f);

        /// <summary>How many times the colour c is (its alpha held at 1); fails when c is not that colour scaled.</summary>
        static float Times(Color c, Color colour)
        {
            // The scale comes from the green channel, so the base colour must have some green;
            // every colour passed here does. For example, a glow of 0.6 times Rgb(80, 255, 110)
            // gives k = 0.6, and red must then be 0.6 × 0.314 ≈ 0.188 to three places.
            float k = c.g / colour.g;
            Assert.Equal(1f, c.a);
            Assert.Equal(colour.r * k, c.r, 3);
            Assert.Equal(colour.b * k, c.b, 3);
            return k;
        }

        // ---- rust ----

        /// <summary>The part wears the bundle's rust overlay at that rust (none at 0).</summary>
        static void AssertRusted(Part p, float rust)
        {
            // The overlay is found by renderer name among the part's model renderers.
            Renderer[] overlays = p.FindModelComponents<Renderer>().Where(r => r.name == "FFW rust").ToArray();
            // At zero rust the overlay must be absent, not just hidden.
            if (rust == 0) { Assert.Empty(overlays); return; }
            var block = new MaterialPropertyBlock();
            Assert.Single(overlays).GetPropertyBlock(block);
            Assert.Equal("FarFutureWeaponry/RustOverlay", overlays[0].sharedMaterial.shader.name);
            // Reads _Rust out of the block's text form, so this depends on that text naming the
            // value as _Rust=number.
            Assert.Equal(rust, float.Parse(Regex.Match(block.ToString(), @"_Rust=([\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture), 0.001f);
        }

        [Fact]
        public void TachyonHitsRustThePartThroughTheRustOverlayAndTheRustSurvivesASaveAndLoad()
        {
            // The cannon fires at the hulk 150 m away for 2 s; after 3 s the scene is saved.
            string log = Scene.RunHere(@"
VESSEL { name = Gunner  position = 0,1,0  active = true  PART { name = DecayCannon } }
VESSEL { name = Hulk  position = 150,1,0  PART { name = mk1pod_v2 } }
TARGET { vessel = Gunner  target = Hulk }
FIRE { vessel = Gunner  part = 0  target = Hulk  seconds = 2 }
STEP { seconds = 3 }
SAVE { }");
            ModuleFFWRust hulk = Modules<ModuleFFWRust>().Single(m => m.vessel.vesselName == "Hulk");
            // each hit closes 5% of the gap to full rust; the tint is taken from the first colours, not the last tint
            int hits = (int)Math.Round(Math.Log(1 - hulk.rust) / Math.Log(0.95));
            Assert.True(hits >= 2, "hits: " + hits);
            // This holds only if every hit shrinks the remaining gap by the same factor of 0.95.
            Assert.Equal(1 - Math.Pow(0.95, hits), hulk.rust, 5);
            AssertRusted(hulk.part, hulk.rust);

            // Takes the rust module's node from the hulk's first part in the last SAVE output.
            ConfigNode saved = Saved(log, "Hulk", 0, "ModuleFFWRust");
            Assert.Equal(hulk.rust, float.Parse(saved.GetValue("rust"), System.Globalization.CultureInfo.InvariantCulture));

            // The saved MODULE node is written into a fresh part, so the value comes back through
            // the module's own loading. The 0.1 s step lets the overlay be built.
            Scene.RunHere("VESSEL { name = Hulk  position = 0,1,0  PART { name = mk1pod_v2 " + saved + " } }  STEP { seconds = 0.1 }");
            // The reloaded scene must hold exactly one rust module.
            ModuleFFWRust loaded = Modules<ModuleFFWRust>().Single();
            Assert.Equal(hulk.rust, loaded.rust);
            AssertRusted(loaded.part, loaded.rust);
        }

        [Fact]
        public void SavedRustOfAThousandthOrLessIsLeftUndrawn()
        {
            // 0.0009 is just under a thousandth: no overlay may be drawn and no rusting line may
            // be logged.
            string log = Scene.RunHere(@"VESSEL { name = Hulk  position = 0,1,0
  PART { name = probeCoreOcto_v2  MODULE { name = ModuleFFWRust  rust = 0.0009 } } }  STEP { seconds = 0.1 }");
            AssertRusted(Modules<ModuleFFWRust>().Single().part, 0);
            Assert.DoesNotContain("rusting", log);
        }

        // ---- black hole core, phase blur ----

        [Fact]
        public void BlackHoleCoreTakesTheBundlesShader()
        {
            Scene.RunHere("VESSEL { name = Bomb  position = 0,1,0  PART { name = BlackHoleBomb } }  STEP { seconds = 0.1 }");
            // The core is the model transform named core on the bomb's part.
            Renderer core = Modules<ModuleFFWBlackHole>().Single().part.FindModelTransform("core").GetComponent<Renderer>();
            Material m = core.sharedMaterial;
            Assert.Equal("FarFutureWeaponry/BlackHole", m.shader.name);
            Assert.Equal(new Vector4(0.18f, 0.36f, 0.42f, 0.35f), m.GetVector("_Shape"));
            Assert.Equal(new Vector4(1.2f, 2.5f, 0f, 0f), m.GetVector("_Swirl"));
            // The core casts no shadow.
            Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.Off, core.shadowCastingMode);
        }

        [Fact]
        public void PhaseBlurThickensOnceItsMissileFiresAndAsItClosesOnTheTarget()
        {
            // The target is 700 m off, and the shooter carries an optical camera; the check comes
            // 1.5 s after firing.
            Scene.RunHere(Missiles("PhaseMissile", 1.5f, "PART { name = OpticalTrackingCamera  parent = 0 }", "700,1,0"));
            // Checks that the overlay has the bundle's shader and the fixed cyan colour, then
            // returns the _Blur vector.
            Vector4 Blur(bool fired, out MeshRenderer overlay)
            {
                Part p = On<ModuleFFWPhaseBlur>(fired).part;
                overlay = p.FindModelTransform("FFW phase blur").GetComponent<MeshRenderer>();
                Assert.Equal("FarFutureWeaponry/PhaseBlur", overlay.sharedMaterial.shader.name);
                var block = new MaterialPropertyBlock();
                overlay.GetPropertyBlock(block);
                Assert.Equal(Rgb(80, 225, 255), block.GetColor(Shader.PropertyToID("_Color")));
                return block.GetVector(Shader.PropertyToID("_Blur"));
            }
            Vector4 idle = Blur(false, out _);
            // The idle blur is pinned on x, z and w; y is left free.
            Assert.Equal(new Vector4(0.3f, idle.y, 0.45f, 0f), idle);

            ModuleFFWPhaseBlur blur = On<ModuleFFWPhaseBlur>(true);
            Vessel target = blur.part.FindModuleImplementing<ModuleFFWSeeker>().Target;
            Assert.Equal("Target", target.vesselName);
            float d = Vector3.Distance(blur.part.transform.position, target.CoM);
            // The missile has closed in on the target but not reached it.
            Assert.InRange(d, 150f, 690f);
            // Fired blur grows linearly as the distance shrinks, from 0.8 at 1000 m to 1.6 at 100
            // m; at d = 550 it is 0.8 + 0.8 × 450 / 900 = 1.2.
            Assert.Equal(0.8f + 0.8f * (1000f - d) / 900f, Blur(true, out MeshRenderer shown).x, 2);

            // the overlay follows its hull's visibility
            Assert.True(shown.enabled);
            // Hiding the hull's renderer for one frame must hide the overlay as well.
            blur.part.FindModelTransform("cube").GetComponent<Renderer>().enabled = false;
            Engine.Step(0.02f);
            Assert.False(shown.enabled);
        }

        // ---- missiles' own looks ----

        [Fact]
        public void HourglassDrainsOnceItsMissileFires()
        {
            // The tachyon bomb is checked 2 s after it was fired.
            Scene.RunHere(Missiles("TachyonFieldBomb", 2));
            // The sand level is the highest vertex z of the sand mesh; the glass is 0.5 high, so
            // dividing by 0.5 gives a fraction.
            float Top(bool fired, string sand) =>
                On<ModuleFFWHourglass>(fired).part.FindModelTransform(sand).GetComponent<MeshFilter>().sharedMesh.vertices.Max(v => v.z);
            Color Glow(bool fired) => Emissive(On<ModuleFFWHourglass>(fired).part.FindModelTransform("sandTop").GetComponent<Renderer>());
            Color green = Rgb(80, 255, 110);

            // on its launcher: 85% of the sand above (the straight glass holds it in a column of 85% height), glowing idle
            Assert.Equal(0.425f, Top(false, "sandTop"), 3);
            // The other 15% lies below: 0.15 × 0.5 = 0.075.
            Assert.Equal(0.075f, Top(false, "sandBottom"), 3);
            // An idle hourglass glows at 0.6 times the green.
            Assert.Equal(0.6f, Times(Glow(false), green), 3);

            // fired 2 s ago: a 40 s glass has run 5% down, and what left the top is in the bottom
            float left = Top(true, "sandTop") / 0.5f;
            // 2 s of a 40 s glass moves 5%, so what is left above must be near 0.85 − 0.05 = 0.80.
            // The bounds 0.7995 to 0.8025 allow for frame timing.
            Assert.InRange(left, 0.85f - 2.02f / 40, 0.85f - 1.9f / 40);
            // Sand is conserved: the bottom's fraction is one minus the top's.
            Assert.Equal(1 - left, Top(true, "sandBottom") / 0.5f, 2);
            // Once fired, the glow sits between 0.85 × 1.4 = 1.19 and 1.4.
            Assert.InRange(Times(Glow(true), green), 0.85f * 1.4f, 1.4f);
            Transform stream = On<ModuleFFWHourglass>(true).part.FindModelTransform("sandStream");
            Assert.True(stream.GetComponent<Renderer>().enabled);
            // A stream scale other than 0.5 shows that the stream has been resized.
            Assert.NotEqual(0.5f, stream.localScale.z);
        }

        [Fact]
        public void ClockHandsSpeedUpExponentiallyOnceItsMissileFires()
        {
            // The clocks are read 3 s after launch.
            Scene.RunHere(Missiles("TachyonFieldBomb", 3));
            // seconds the clock has run since it started from the part's flight id at UT 0
            float Run(bool fired)
            {
                Part p = On<ModuleFFWClock>(fired).part;
                // The minute hand turns 0.1° per second of clock time, so its angle × 10 is
                // seconds. The hour hand's angle × 120 must give the same reading modulo an hour.
                float minute = p.FindModelTransform("minuteHand").localRotation.eulerAngles.y * 10;
                Assert.Equal(minute % 3600, (p.FindModelTransform("hourHand").localRotation.eulerAngles.y * 120) % 3600, 0);
                // Removes the start offset taken from the flight id and wraps the result into
                // 0..3600 s.
                return Mathf.Repeat(minute - p.flightID % 3600, 3600);
            }
            // The idle clock runs at real time, so it matches Time.time within a second.
            Assert.Equal(Time.time, Run(false), 1);
            // 0.5 s at real time, then e^(1.3 t) over the 3 s since the launch: 37 s
            Assert.InRange(Run(true), 36.5f, 38f);
        }

        [Fact]
        public void GlitchJittersItsPiecesHarderOnceItsMissileFiresAndPutsThemBack()
        {
            // The Kraken glitch pieces are watched from 0.5 s after firing.
            Scene.RunHere(Missiles("KrakenMissile", 0.5f));
            // Index 0 is the idle missile's piece and index 1 the fired one's.
            var pieces = new[] { false, true }.Select(f => On<ModuleFFWGlitch>(f).part.FindModelTransform("glitch")).ToArray();
            float[] most = new float[2];
            bool[] back = new bool[2];
            // 200 frames of 0.02 s give 4 s, tracking each piece's largest offset and whether it
            // ever came back to rest.
            for (int frame = 0; frame < 200; frame++)
            {
                Engine.Step(0.02f);
                for (int i = 0; i < 2; i++)
                {
                    float off = pieces[i].localPosition.magnitude;      // the placeholder's piece rests at the model's origin
                    most[i] = Mathf.Max(most[i], off);
                    // Only counts as back after a jitter has been seen, with both position and
                    // rotation exactly at rest.
                    back[i] |= most[i] > 0 && off == 0 && Quaternion.Angle(pieces[i].localRotation, Quaternion.identity) == 0;
                }
            }
            // Idle jitter stays under 40% of 3 cm (1.2 cm); fired jitter goes beyond that, up to 3
            // cm.
            Assert.InRange(most[0], 1e-4f, 0.4f * 0.03f);
            Assert.InRange(most[1], 0.4f * 0.03f, 0.03f);
            Assert.True(back[0] && back[1]);
        }

        [Fact]
        public void GlitchOverlayGhostsFullyOnceItsMissileFires()
        {
            Scene.RunHere(Missiles("KrakenMissile", 0.5f));
            float Ghost(bool fired)
            {
                var block = new MaterialPropertyBlock();
                On<ModuleFFWGlitch>(fired).part.FindModelTransform("FFW kraken glitch").GetComponent<Renderer>().GetPropertyBlock(block);
                Vector4 g = block.GetVector(Shader.PropertyToID("_Glitch"));
                // The last two _Glitch components stay fixed whether fired or not.
                Assert.Equal(new Vector2(0.04f, 7f), new Vector2(g.z, g.w));
                return g.x;
            }
            // The ghosting is 0.35 idle and full once fired.
            Assert.Equal(0.35f, Ghost(false));
            Assert.Equal(1f, Ghost(true));
        }

        [Fact]
        public void PulseBeatsTheFleshAndGlowsBrighterOnceItsMissileFires()
        {
            Scene.RunHere(Missiles("LivingFleshMissile", 2));
            foreach (bool fired in new[] { false, true })
            {
                Transform flesh = On<ModuleFFWPulse>(fired).part.FindModelTransform("flesh");
                // The flesh rests at scale 0.3 and swells by up to 5%, so scale 0.315 gives beat =
                // 1.
                float beat = (flesh.localScale.x / 0.3f - 1) / 0.05f;
                Assert.InRange(beat, 0f, 1.01f);
                // The glow is a base (0.8 idle, 1.6 fired) times 0.6 + 0.4 × beat; a fired flesh
                // at full beat glows at 1.6, an idle one at rest at 0.48.
                Assert.Equal((fired ? 1.6f : 0.8f) * (0.6f + 0.4f * beat), Times(Emissive(flesh.GetComponent<Renderer>()), Rgb(255, 40, 30)), 3);
            }
        }

        [Fact]
        public void BubblesRiseSwellAndPop()
        {
            Scene.RunHere("VESSEL { name = Rinse  position = 0,1,0  PART { name = BlueRinseBomb } }  STEP { seconds = 1 }");
            Transform bubble = Modules<ModuleFFWBubbles>().Single().part.FindModelTransform("bubble");
            var heights = new List<float>();
            for (int i = 0; i < 40; i++)
            {
                // 40 steps of 0.25 s watch the bubble for 10 s.
                Engine.Step(0.25f);
                Vector3 at = bubble.localPosition;
                heights.Add(at.y);
                // The bubble climbs 0.26, from 0.13 up to 0.39.
                Assert.InRange(at.y, 0.13f, 0.39f);
                // Its sideways wobble stays within about 6 mm.
                Assert.InRange(Mathf.Abs(at.x) + Mathf.Abs(at.z), 0f, 0.0061f);
                float up = at.y - 0.13f;
                // The size grows from 0.7 to 1.15 with height, shrinks to zero in the last 1.5 cm
                // (the pop) and grows from zero over the first 1 cm. At up = 0.13 it is 0.925.
                float size = Mathf.Lerp(0.7f, 1.15f, up / 0.26f) * Mathf.Clamp01((0.26f - up) / 0.015f) * Mathf.Clamp01(up / 0.01f);
                Assert.Equal(size, bubble.localScale.x, 3);
            }
            // up at 3 to 7 cm/s, popping at the top and starting again from the bottom
            Assert.True(heights.Zip(heights.Skip(1), (a, b) => b - a).Count(d => d < 0) >= 1);
            // At 3 to 7 cm/s a 0.26 climb takes 3.7 to 8.7 s, so 10 s must show at least one
            // restart (a drop) and mostly rises.
            Assert.True(heights.Zip(heights.Skip(1), (a, b) => b - a).Count(d => d > 0) >= 30);
        }

        [Fact]
        public void TendrilsHangWithGravityThenTrailOnceTheirMissileFlies()
        {
            Scene.RunHere(Missiles("LivingFleshMissile", 2));
            Color red = Rgb(200, 25, 30);
            foreach (bool fired in new[] { false, true })
            {
                Part p = On<ModuleFFWTendrils>(fired).part;
                Transform root = p.FindModelTransform("tendril joint0");
                // Once fired, the tendrils hang 70% of the way from the part's rear towards the
                // reverse of its airspeed. Idle, they hang along gravity.
                Vector3 hang = fired
                    ? Vector3.Slerp(-p.transform.forward, -((Vector3)p.vessel.srf_velocity).normalized, 0.7f)
                    : ((Vector3)FlightGlobals.getGeeForceAtPosition(p.transform.position)).normalized;
                // The root joint's up axis must lie within 25° of that direction.
                Assert.InRange(Vector3.Angle(root.rotation * Vector3.up, hang), 0f, 25f);
                Assert.Equal(10, p.FindModelTransforms("tendril segment").Length);

                var block = new MaterialPropertyBlock();
                p.FindModelTransform("tendril segment").GetComponent<Renderer>().GetPropertyBlock(block);
                float glow = Times(block.GetColor(Shader.PropertyToID("_EmissiveColor")), red);
                // Fired tendrils glow between 0.45 and 1.15 times the red; idle ones hold at 0.25.
                if (fired) Assert.InRange(glow, 0.45f, 1.15f);
                else Assert.Equal(0.25f, glow, 4);
            }
        }

        [Fact]
        public void SparkGapSparksBetweenNearMarksMoreOnceItsMissileFires()
        {
            Scene.RunHere(Missiles("PsionicSeekerMissile", 0.5f));
            // The marks lie 3 cm apart along the x axis.
            var marks = new[] { 0f, 0.03f, 0.06f, 0.09f };
            foreach (bool fired in new[] { false, true })
            {
                LineRenderer[] sparks = On<ModuleFFWSparkGap>(fired).part.FindModelTransforms("FFW spark")
                    .Select(t => t.GetComponent<LineRenderer>()).ToArray();
                Assert.Equal(7, sparks.Length);
                int most = 0;
                // 25 frames (0.5 s) are watched, recording the most sparks lit at once.
                for (int frame = 0; frame < 25; frame++)
                {
                    Engine.Step(0.02f);
                    LineRenderer[] lit = sparks.Where(l => l.enabled).ToArray();
                    most = Math.Max(most, lit.Length);
                    foreach (LineRenderer l in lit)
                    {
                        Vector3 a = l.GetPosition(0), b = l.GetPosition(5);
                        // A lit spark starts exactly on a mark, and its point 5 lies 3 cm away, at
                        // the next mark.
                        Assert.Contains(marks, x => Mathf.Abs(a.x - x) < 1e-5f && a.y == 0 && a.z == 0);
                        Assert.Equal(0.03f, Vector3.Distance(a, b), 4);
                    }
                }
                // A fired spark gap lights 3 to 7 sparks at once, an idle one only 1 or 2.
                if (fired) Assert.InRange(most, 3, 7);
                else Assert.InRange(most, 1, 2);
            }
        }

        [Fact]
        public void ArcsCrackleFromTheDishASecondAfterTheirMissileFires()
        {
            Scene.RunHere(Missiles("CommNetSeekerMissile", 0.5f));
            Transform[] Arcs(bool fired) => On<ModuleFFWArcs>(fired).part.FindModelTransform("arcNode").Cast<Transform>().ToArray();
            // 0.5 s after firing there are no arcs yet; a further second later the fired dish has
            // them and the idle one still has none.
            Assert.Empty(Arcs(true));
            Engine.Step(1);
            Assert.Empty(Arcs(false));
            LineRenderer[] arcs = Arcs(true).Select(t => t.GetComponent<LineRenderer>()).ToArray();
            Assert.Equal(4, arcs.Length);
            Assert.Contains(arcs, a => a.enabled);
            foreach (LineRenderer a in arcs.Where(a => a.enabled))
            {
                Assert.Equal(7, a.positionCount);
                Assert.Equal(Vector3.zero, a.GetPosition(0));
                float step = Vector3.Distance(a.GetPosition(0), a.GetPosition(1));
                // Each arc has 7 points in equal steps from the node's origin, so its length of
                // 0.225 to 0.54 is split into 6 steps.
                Assert.InRange(step, 0.45f * 0.5f / 6 - 1e-5f, 0.45f * 1.2f / 6 + 1e-5f);
                for (int i = 1; i < 6; i++) Assert.Equal(step, Vector3.Distance(a.GetPosition(i), a.GetPosition(i + 1)), 4);
            }
        }

        [Fact]
        public void ArmGlowLightsASecondAfterItsMissileFiresAndPulses()
        {
            Scene.RunHere(Missiles("OpticalSeekerMissile", 0.5f));
            Color Glow(bool fired) => Emissive(On<ModuleFFWArmGlow>(fired).part.FindModelTransform("cube").GetComponent<Renderer>());
            // Still dark 0.5 s after firing; after 1.5 s more the fired arm glows at 0.5 to 1
            // times the blue while the idle one stays black.
            Assert.Equal(new Color(0, 0, 0, 1), Glow(true));
            Engine.Step(1.5f);
            Assert.Equal(new Color(0, 0, 0, 1), Glow(false));
            Assert.InRange(Times(Glow(true), Rgb(90, 165, 255)), 0.5f, 1f);
        }

        // ---- state glow ----

        [Fact]
        public void StateGlowFollowsTheProjectorsActivityAndFlashesAsItStarts()
        {
            Scene.RunHere(@"
VESSEL { name = Decoy  position = 0,1,0  PART { name = HologramProjector } }
VESSEL { name = Idle  position = 0,1,500  PART { name = HologramProjector } }
STEP { seconds = 0.5 }
EVENT { vessel = Decoy  part = 0  module = ModuleFFWHologram  name = Project }
STEP { seconds = 0.1 }");
            // Finds the state glow on the named vessel's projector.
            float Glow(string vessel) => Times(Emissive(Modules<ModuleFFWStateGlow>().Single(m => m.vessel.vesselName == vessel)
                .part.FindModelTransform("cube").GetComponent<Renderer>()), Rgb(90, 165, 255));
            Assert.Equal(0.15f, Glow("Idle"), 4);
            // Starting flashes the glow to 3, fading linearly over 0.6 s; 0.1 s in (bounds 0.08 to
            // 0.12) it is about 3 × (1 − 0.1 / 0.6) = 2.5.
            Assert.InRange(Glow("Decoy"), 3f * (1 - 0.12f / 0.6f), 3f * (1 - 0.08f / 0.6f));
            Engine.Step(1);
            // A second later the glow has settled into a pulse between 1.12 and 1.4.
            Assert.InRange(Glow("Decoy"), 1.4f * 0.8f, 1.4f);
        }

        [Fact]
        public void StateGlowFollowsTheModuleItNamesNotTheFirst()
        {
            // the antimatter cannon's glow names its weapon state, not its containment (first on the part, holding at 1)
            Scene.RunHere(@"
VESSEL { name = Gunner  position = 0,1,0  active = true  PART { name = AntimatterCannon } }
VESSEL { name = Idle  position = 0,1,500  PART { name = AntimatterCannon } }
VESSEL { name = Hulk  position = 300,1,0  PART { name = mk1pod_v2 } }
STEP { seconds = 0.5 }
FIRE { vessel = Gunner  part = 0  target = Hulk  seconds = 3 }
STEP { seconds = 2.5 }");
            List<ModuleFFWStateGlow> glows = Modules<ModuleFFWStateGlow>();
            Assert.Equal(2, glows.Count);
            foreach (ModuleFFWStateGlow glow in glows)
            {
                Part p = glow.part;
                bool gunner = p.vessel.vesselName == "Gunner";
                Assert.Equal(1f, p.FindModuleImplementing<ModuleFFWContainment>().Activity);
                // Containment is at full activity on both cannons, but only the gunner's weapon
                // state is active.
                Assert.Equal(gunner ? 1f : 0f, p.FindModuleImplementing<ModuleFFWWeaponState>().Activity);
                float g = Times(Emissive(p.FindModelTransform("cube").GetComponent<Renderer>()), Rgb(90, 165, 255));
                // The glow follows the weapon state: the idle cannon stays at 0.15 even though its
                // containment reads 1.
                if (gunner) Assert.InRange(g, 1.12f, 3f);
                else Assert.Equal(0.15f, g, 4);
            }
        }
    }
}
