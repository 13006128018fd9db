/*
 * Carries out each command node of a scene once flight has started. Command echoes the node with
 * the current game time and dispatches on its name. EVENT, FIRE, TARGET and DAMAGE find parts and
 * vessels through the Player's lookups and reach module and BDArmory methods by reflection, with
 * Invoke logging what a called method throws. REPORT, TREE, SCREEN and SAVE only read game state
 * and build text or a ConfigNode, which Command writes to standard output; Value gives them one
 * invariant-culture format for field values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace FfwHost
{
    /// <summary>The scene's commands once in flight.</summary>
    internal sealed partial class Player
    {
        private void Command(ConfigNode node)
        {
            // Each value is prefixed by two spaces, so a STEP with seconds = 2 at time 1.5 echoes
            // as "> t=1.5 STEP  seconds = 2".
            Console.WriteLine("> t=" + Scene.F(Time.time) + " " + node.name
                + string.Concat(node.values.Select(v => "  " + v.name + " = " + v.value)));
            switch (node.name)
            {
                case "STEP":
                    // A missing seconds value leaves 0, so STEP { } steps zero seconds.
                    float seconds = 0;
                    node.TryGetValue("seconds", ref seconds);
                    Engine.Step(seconds);
                    break;
                case "EVENT":
                    Event(node);
                    break;
                case "FIRE":
                    Fire(node);
                    break;
                case "TARGET":
                    Target(node);
                    break;
                case "DAMAGE":
                    Damage(node);
                    break;
                case "REPORT":
                    Console.Write(Report());
                    break;
                case "TREE":
                    // With object, every root GameObject of that name gets its own tree, and no
                    // match prints nothing; without it, the part is found from vessel and part.
                    string objectName = node.GetValue("object");
                    if (objectName != null)
                        foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null && t.name == objectName))
                            Console.Write(Tree(t.gameObject));
                    else if (FindPart(node) is Part part) Console.Write(Tree(part.gameObject));
                    else Scene.Say("TREE: no such part.");
                    break;
                case "IVA":
                    Iva(node.GetValue("crew"));
                    break;
                case "SAVE":
                    // The ConfigNode's text form is printed, not written to any file.
                    Console.Write(Save().ToString());
                    break;
                case "SCREEN":
                    Console.Write(Drawn());
                    break;
                // An unknown name is reported and play goes on with the next node.
                default:
                    Scene.Say("unknown command " + node.name + ".");
                    break;
            }
        }

        // ---- EVENT, FIRE, TARGET, DAMAGE, IVA ----

        /// <summary>Invokes a module's KSPEvent (no parameters) or KSPAction (a KSPActionParam) by method name.</summary>
        private void Event(ConfigNode node)
        {
            // The lookups run before the null check, so every missing value only shows up in the
            // messages below.
            Part part = FindPart(node);
            string moduleName = node.GetValue("module");
            string method = node.GetValue("name");
            if (part == null)
            {
                Scene.Say("EVENT: no such part.");
                return;
            }
            foreach (PartModule m in part.Modules)
            {
                // Without module, modules are tried in Part.Modules order and the first one with a
                // usable method of that name wins.
                if (moduleName != null && m.moduleName != moduleName) continue;
                MethodInfo mi = m.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (mi == null) continue;
                ParameterInfo[] ps = mi.GetParameters();
                object[] args;
                // A parameterless method takes null arguments; a method with any other signature
                // is skipped and the search goes on.
                if (ps.Length == 0) args = null;
                else if (ps.Length == 1 && ps[0].ParameterType == typeof(KSPActionParam))
                {
                    var type = KSPActionType.Activate;
                    string t = node.GetValue("type");
                    // The type is parsed case-insensitively, so toggle works as well as Toggle; an
                    // unknown type name throws out of Event.
                    if (t != null) type = (KSPActionType)Enum.Parse(typeof(KSPActionType), t, true);
                    args = new object[] { new KSPActionParam(KSPActionGroup.None, type) };
                }
                else continue;
                // Only the first matching module is invoked, so the message below is reached only
                // when no module matched.
                Invoke(mi, m, args);
                return;
            }
            Scene.Say("EVENT: no module " + moduleName + " with an event or action " + method + " on " + part.partInfo?.name + ".");
        }

        /// <summary>Calls the BDArmory stand-in's entry (BDArmory.StandIn) of that name; null without BDArmory.</summary>
        private object CallStandIn(string name, params object[] args)
        {
            // bdarmory is set only when Install loaded BDArmory, so the chain gives null both for
            // a skipped assembly and for a missing type or public static method.
            MethodInfo mi = bdarmory?.GetType("BDArmory.StandIn")?.GetMethod(name, BindingFlags.Public | BindingFlags.Static);
            if (mi == null)
            {
                Scene.Say(name + ": BDArmory is not installed.");
                return null;
            }
            // A null target invokes the method as static; the result is also null when the call
            // threw.
            return Invoke(mi, null, args);
        }

        /// <summary>Calls the method as the game would: what it throws is logged, and null returned.</summary>
        private static object Invoke(MethodInfo mi, object target, object[] args)
        {
            try
            {
                // MethodInfo.Invoke wraps what the method throws in a TargetInvocationException,
                // so logging the inner exception shows the method's own error; argument mismatches
                // are not wrapped and still propagate.
                return mi.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        private void Fire(ConfigNode node)
        {
            Part part = FindPart(node);
            Vessel target = FindVessel(node.GetValue("target"));
            // Without a seconds value, firing lasts one second.
            float seconds = 1;
            node.TryGetValue("seconds", ref seconds);
            if (part == null)
            {
                Scene.Say("FIRE: no such part.");
                return;
            }
            // A missing or unknown target is only reported, and the weapon still fires with a null
            // target.
            if (target == null) Scene.Say("FIRE: no vessel " + node.GetValue("target") + "; firing at nothing.");
            // Only an explicit false return means there is no weapon; a null result, from a
            // missing BDArmory or a failed call, adds no message here.
            if (CallStandIn("Fire", part, target, seconds) is bool fired && !fired)
                Scene.Say("FIRE: " + part.partInfo?.name + " has no BDArmory weapon or missile.");
        }

        private void Target(ConfigNode node)
        {
            Vessel v = FindVessel(node.GetValue("vessel"));
            Vessel target = FindVessel(node.GetValue("target"));
            if (v == null)
            {
                Scene.Say("TARGET: no such vessel.");
                return;
            }
            // This is set even when the target name is missing or unknown, which clears the
            // vessel's target to null.
            v.targetObject = target;
            CallStandIn("SetGuardTarget", v, target);
        }

        private void Damage(ConfigNode node)
        {
            Part part = FindPart(node);
            float amount = 0;
            // Without an amount, DAMAGE deals 0.
            node.TryGetValue("amount", ref amount);
            if (part == null) Scene.Say("DAMAGE: no such part.");
            else CallStandIn("Damage", part, amount);
        }

        /// <summary>The IVA view through a crew member of the active vessel, the way the player's key goes into it.</summary>
        private static void Iva(string crew)
        {
            // Crew names must match exactly; no active vessel, no such crew member or no Kerbal
            // object all lead to the same not-aboard message.
            Kerbal kerbal = FlightGlobals.ActiveVessel?.GetVesselCrew().Find(c => c.name == crew)?.KerbalRef;
            if (kerbal == null) Scene.Say("IVA: " + crew + " isn't aboard the active vessel.");
            else if (!CameraManager.Instance.SetCameraIVA(kerbal, true)) Scene.Say("IVA: refused.");
        }

        // ---- REPORT ----

        /// <summary>Every vessel: its parts with position, velocity, hitpoints, temperature, resources, crew, and every module's KSPFields.</summary>
        private string Report()
        {
            var sb = new StringBuilder();
            sb.Append("REPORT t=").Append(Scene.F(Time.time)).Append(" s, UT ").Append(Scene.F(Planetarium.UT)).Append(" s, ")
                .Append(FlightGlobals.Vessels.Count).Append(" vessel(s)\n");
            // Iterates over a copy of the vessel list and skips null entries.
            foreach (Vessel v in FlightGlobals.Vessels.ToArray())
            {
                if (v == null) continue;
                sb.Append("VESSEL ").Append(v.vesselName);
                if (v.isActiveVessel) sb.Append(" (active)");
                if (v.isEVA) sb.Append(" (EVA)");
                if (v.Landed) sb.Append(" (landed)");
                sb.Append(": ").Append(v.parts.Count).Append(" part(s), CoM ").Append(Scene.F(v.CoMD))
                    .Append(", velocity ").Append(Scene.F(v.srf_velocity)).Append(", altitude ").Append(Scene.F(v.altitude)).Append(" m");
                Vessel target = v.targetObject?.GetVessel();
                if (target != null) sb.Append(", target ").Append(target.vesselName);
                FlightCtrlState c = v.ctrlState;
                // Controls are printed only when at least one of pitch, yaw, roll or throttle is
                // non-zero.
                if (c.pitch != 0 || c.yaw != 0 || c.roll != 0 || c.mainThrottle != 0)
                    sb.Append(", controls pitch ").Append(Scene.F(c.pitch)).Append(" yaw ").Append(Scene.F(c.yaw)).Append(" roll ").Append(Scene.F(c.roll))
                        .Append(" throttle ").Append(Scene.F(c.mainThrottle));
                sb.Append('\n');
                // The index is the part's position in v.parts now, which can differ from its scene
                // index after a split, hence the scene name shown next to it.
                for (int i = 0; i < v.parts.Count; i++)
                {
                    Part p = v.parts[i];
                    if (p == null) continue;
                    sb.Append("  [").Append(i).Append("] ").Append(p.partInfo?.name).Append(" \"").Append(p.partInfo?.title).Append('"');
                    string scene = SceneName(p);
                    if (scene != null) sb.Append(" (scene ").Append(scene).Append(')');
                    sb.Append(": position ").Append(Scene.F(p.transform.position));
                    if (p.rb != null) sb.Append(", velocity ").Append(Scene.F(p.rb.velocity));
                    // A part without a HitpointTracker module gets no hitpoints entry.
                    PartModule hp = p.Modules["HitpointTracker"];
                    if (hp != null)
                        sb.Append(", hitpoints ").Append(Value(hp.Fields["Hitpoints"]?.GetValue())).Append('/').Append(Value(hp.Fields["maxHitPoints"]?.GetValue()));
                    sb.Append(", temperature ").Append(Scene.F(p.temperature)).Append('/').Append(Scene.F(p.maxTemp)).Append(" K");
                    foreach (PartResource r in p.Resources)
                        sb.Append(", ").Append(r.resourceName).Append(' ').Append(Scene.F(r.amount)).Append('/').Append(Scene.F(r.maxAmount));
                    if (p.protoModuleCrew.Count > 0)
                        sb.Append(", crew ").Append(string.Join(", ", p.protoModuleCrew.Select(c => c.name + (c.rosterStatus == ProtoCrewMember.RosterStatus.Dead ? " (dead)" : ""))));
                    sb.Append('\n');
                    foreach (PartModule m in p.Modules)
                    {
                        // Every KSPField of every module is listed on one line, disabled modules
                        // included.
                        sb.Append("    ").Append(m.moduleName).Append(m.enabled ? "" : " (disabled)").Append(':');
                        foreach (BaseField f in m.Fields) sb.Append(' ').Append(f.name).Append('=').Append(Value(f.GetValue()));
                        sb.Append('\n');
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Formats floats, doubles and vectors through Scene.F with at most three decimals, so
        /// 0.12345f gives "0.123" and Vector2 (1, 2.5) gives "(1, 2.5)"; strings are quoted. The
        /// case order matters: string is matched before IFormattable, and the specific Unity
        /// structs before the general fallbacks.
        /// </summary>
        internal static string Value(object o)
        {
            switch (o)
            {
                case null: return "null";
                case float f: return Scene.F(f);
                case double d: return Scene.F(d);
                case Vector2 v: return "(" + Scene.F(v.x) + ", " + Scene.F(v.y) + ")";
                case Vector3 v: return Scene.F(v);
                case Vector3d v: return Scene.F(v);
                case Rect r: return "(" + Scene.F(r.x) + ", " + Scene.F(r.y) + ", " + Scene.F(r.width) + ", " + Scene.F(r.height) + ")";
                case Color c: return "(" + Scene.F(c.r) + ", " + Scene.F(c.g) + ", " + Scene.F(c.b) + ", " + Scene.F(c.a) + ")";
                case string s: return "\"" + s + "\"";
                // Unity's overloaded == makes a destroyed object compare equal to null, so it
                // prints as null rather than by name.
                case UnityEngine.Object u: return u == null ? "null" : u.name;
                // Ints, enums and other IFormattable values use the invariant culture, so the
                // output never depends on the machine's locale.
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return o.ToString();
            }
        }

        // ---- TREE ----

        /// <summary>A GameObject and everything under it: poses, components, enabled flags, materials, line points, particle counts.</summary>
        private string Tree(GameObject root)
        {
            var sb = new StringBuilder();
            Part part = root.GetComponent<Part>();
            // A part from the scene is headed by its scene name, such as "A 1"; other parts fall
            // back to their part name, and plain objects to the GameObject name.
            sb.Append("TREE ").Append(part != null ? SceneName(part) ?? part.partInfo?.name : root.name).Append('\n');
            Tree(root.transform, 0, sb);
            return sb.ToString();
        }

        /// <summary>
        /// Writes the tree depth-first: at depth 2 the object line is indented four spaces, and
        /// each of its components six spaces plus "- ".
        /// </summary>
        private static void Tree(Transform t, int depth, StringBuilder sb)
        {
            string pad = new string(' ', 2 * depth);
            GameObject go = t.gameObject;
            sb.Append(pad).Append(go.name).Append(go.activeSelf ? "" : " (inactive)")
                .Append(" position ").Append(Scene.F(t.position)).Append(" rotation ").Append(Scene.F(t.eulerAngles));
            // Scale is shown only when it is not one, and layer only when it is not 0, which keeps
            // ordinary lines short.
            if (t.localScale != Vector3.one) sb.Append(" scale ").Append(Scene.F(t.localScale));
            if (go.layer != 0) sb.Append(" layer ").Append(go.layer);
            sb.Append('\n');
            foreach (Component c in go.GetComponents<Component>())
            {
                // The Transform is left out because its pose is already on the object line.
                if (c is Transform) continue;
                sb.Append(pad).Append("  - ").Append(Describe(c)).Append('\n');
            }
            foreach (Transform child in t) Tree(child, depth + 1, sb);
        }

        private static string Describe(Component c)
        {
            var sb = new StringBuilder(c.GetType().Name);
            // Only the first matching case runs, so a Light enters the Behaviour case and is
            // handled there; component types without a case show just their type name.
            switch (c)
            {
                case Behaviour b:
                    sb.Append(b.enabled ? "" : " (disabled)");
                    if (b is Light l) sb.Append(" color ").Append(Value(l.color)).Append(" intensity ").Append(Scene.F(l.intensity)).Append(" range ").Append(Scene.F(l.range));
                    break;
                case Renderer r:
                    sb.Append(r.enabled ? "" : " (disabled)");
                    foreach (Material m in r.sharedMaterials) sb.Append(" [").Append(m != null ? m.ToString() : "null").Append(']');
                    // A fresh block is filled with the renderer's per-renderer overrides and is
                    // printed only when it holds any.
                    var block = new MaterialPropertyBlock();
                    r.GetPropertyBlock(block);
                    if (!block.isEmpty) sb.Append(" block ").Append(block);
                    if (r is LineRenderer line)
                    {
                        sb.Append(" points ").Append(line.positionCount).Append(line.useWorldSpace ? " (world)" : " (local)").Append(':');
                        // Points are given in the renderer's own space, world or local, as flagged
                        // just before.
                        for (int i = 0; i < line.positionCount; i++) sb.Append(' ').Append(Scene.F(line.GetPosition(i)));
                    }
                    break;
                case Collider col:
                    sb.Append(col.enabled ? "" : " (disabled)").Append(col.isTrigger ? " trigger" : "");
                    break;
                case MeshFilter mf:
                    Mesh mesh = mf.sharedMesh;
                    sb.Append(' ').Append(mesh != null ? mesh.name + " (" + mesh.vertexCount + " vertices)" : "no mesh");
                    break;
                case ParticleSystem ps:
                    sb.Append(" particles ").Append(ps.particleCount).Append(ps.isPlaying ? " (playing)" : "");
                    break;
                case Rigidbody rb:
                    sb.Append(" mass ").Append(Scene.F(rb.mass)).Append(" velocity ").Append(Scene.F(rb.velocity)).Append(rb.isKinematic ? " kinematic" : "");
                    break;
            }
            return sb.ToString();
        }

        // ---- SCREEN ----

        /// <summary>What the last frame's OnGUI drew (labels, textures) and the flight UI's panels.</summary>
        private static string Drawn()
        {
            var sb = new StringBuilder();
            sb.Append("SCREEN t=").Append(Scene.F(Time.time)).Append(" s\n");
            // Each entry in Engine.Labels is a text, rect and colour triple, and each entry in
            // Engine.Textures a rect and colour pair; both are printed in their stored order.
            foreach (var (text, rect, color) in Engine.Labels)
                sb.Append("  label \"").Append(text).Append("\" rect ").Append(Value(rect)).Append(" color ").Append(Value(color)).Append('\n');
            foreach (var (rect, color) in Engine.Textures)
                sb.Append("  texture rect ").Append(Value(rect)).Append(" color ").Append(Value(color)).Append('\n');
            KSP.UI.UIMasterController ui = KSP.UI.UIMasterController.Instance;
            // Without a UI master controller, only the OnGUI output is returned.
            if (ui == null) return sb.ToString();
            foreach (Canvas canvas in new[] { ui.mainCanvas, ui.appCanvas })
            {
                foreach (Transform panel in canvas.transform)
                {
                    // Only direct children of the main and app canvases are listed, and children
                    // without a RectTransform are skipped.
                    if (!(panel is RectTransform rt)) continue;
                    // A panel without a CanvasGroup is reported with alpha 1.
                    CanvasGroup group = rt.GetComponent<CanvasGroup>();
                    sb.Append("  panel ").Append(canvas.name).Append('/').Append(rt.name).Append(" position ").Append(Value(rt.anchoredPosition))
                        .Append(" scale ").Append(Scene.F(rt.localScale)).Append(" alpha ").Append(Scene.F(group != null ? group.alpha : 1f)).Append('\n');
                }
            }
            return sb.ToString();
        }

        // ---- SAVE ----

        /// <summary>What a quicksave writes: the vessels (parts, crew, resources and each module's Save) and the scenarios' OnSave.</summary>
        private ConfigNode Save()
        {
            // Builds the save in memory only; Command prints it.
            var game = new ConfigNode("GAME");
            ConfigNode flight = game.AddNode("FLIGHTSTATE");
            flight.AddValue("UT", Planetarium.UT);
            foreach (Vessel v in FlightGlobals.Vessels.ToArray())
            {
                if (v == null) continue;
                ConfigNode vn = flight.AddNode("VESSEL");
                vn.AddValue("name", v.vesselName);
                vn.AddValue("position", v.GetWorldPos3D());
                vn.AddValue("velocity", v.srf_velocity);
                foreach (Part p in v.parts)
                {
                    if (p == null) continue;
                    ConfigNode pn = vn.AddNode("PART");
                    pn.AddValue("name", p.partInfo?.name);
                    // The flight id is written as uid, which Spawn reads back into the part's
                    // flightID.
                    pn.AddValue("uid", p.flightID);
                    // parent is the parent's index in this vessel's part list; a root part gets no
                    // parent value.
                    if (p.parent != null) pn.AddValue("parent", v.parts.IndexOf(p.parent));
                    pn.AddValue("temp", p.temperature);
                    foreach (ProtoCrewMember c in p.protoModuleCrew) pn.AddValue("crew", c.name);
                    foreach (PartModule m in p.Modules)
                    {
                        try
                        {
                            // Each module saves into its own MODULE node, which is added before
                            // Save runs. A module that throws is logged and keeps a partial node,
                            // and the remaining modules still save.
                            m.Save(pn.AddNode("MODULE"));
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }
                    }
                    // Resources come after the modules within each PART node.
                    foreach (PartResource r in p.Resources)
                    {
                        ConfigNode rn = pn.AddNode("RESOURCE");
                        rn.AddValue("name", r.resourceName);
                        rn.AddValue("amount", r.amount);
                        rn.AddValue("maxAmount", r.maxAmount);
                    }
                }
            }
            // Scenario nodes are added after FLIGHTSTATE, at the top level of GAME.
            foreach (ConfigNode s in ScenarioRunner.Save()) game.AddNode(s);
            return game;
        }
    }
}
