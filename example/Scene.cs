using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace FfwHost
{
    /// <summary>
    /// The scene player: does KSP's part and no more. It installs the mod and the stand-ins of the mods it uses as
    /// loaded assemblies, reads GameData (ModuleManager's patches applied), compiles the parts, reaches the main
    /// menu, enters flight with the scene's vessels and plays the scene file, a ConfigNode read top to bottom:
    /// <code>
    /// MODS { skip = VolumetricFXReconfigured }       run as if that mod were not installed (read before anything else)
    /// SETTINGS { possessionChance = 1 }              fields of the settings pages (CustomParameterNode), set when met
    /// SCENARIO { name = FleshScenario ... }          a saved scenario node, loaded at flight start (wherever it stands)
    /// VESSEL { name = A  position = 0,20,0  velocity = 0,0,0  rotation = 0,0,90  active = true
    ///          PART { name = partName }  PART { name = partName  parent = 0  crew = Jebediah Kerman } }
    /// VESSEL { name = Bob  eva = Bob Kerman  position = 30,1,0 }
    ///                                                a PART's MODULE nodes are saved module values, loaded into its
    ///                                                modules by name before they start, as a save's PART loads them;
    ///                                                a PART's uid is its flight id (as SAVE writes it)
    ///                                                vessels before the first command are there when flight starts;
    ///                                                later ones appear when met. parent is an index into the PARTs
    ///                                                (default 0), rotation Euler degrees, crew may repeat.
    /// STEP { seconds = 2 }                           run the game this long (the only command that takes time)
    /// EVENT { vessel = A  part = 1  module = ModuleFFWCloak  name = ToggleAction }
    ///                                                a KSPEvent, or a KSPAction (its KSPActionParam of type
    ///                                                Activate, unless type = Deactivate or Toggle is given)
    /// FIRE { vessel = A  part = 1  target = B  seconds = 1 }
    ///                                                the part's BDArmory weapon starts firing at B for that long (STEP
    ///                                                runs it), or its missile launches at B
    /// TARGET { vessel = A  target = B }              A's target and its weapon managers' guard target
    /// DAMAGE { vessel = B  part = 0  amount = 500 }  BDArmory damage, as a hit deals it
    /// IVA { crew = Jebediah Kerman }                 the IVA view through that crew member of the active vessel
    /// REPORT { }  TREE { vessel = A  part = 1 }  SAVE { }
    ///                                                (REPORT gives a vessel's controls when any is set; TREE { object =
    ///                                                NAME } each root object of that name)
    /// SCREEN { }                                     what the last frame's OnGUI drew (each label's text, rect and
    ///                                                colour, each texture's rect and colour) and the flight UI's
    ///                                                panels (position, scale, alpha)
    /// </code>
    /// A part is named by its vessel's name in the scene and its index among that VESSEL's PARTs (it stays that
    /// part after a split); a vessel made in play (debris, a launched missile) by its name and its parts' order.
    /// </summary>
    public static class Scene
    {
        /// <summary>The mods installed, in GameData's order, by assembly name.</summary>
        public static readonly string[] Mods = { "0Harmony", "BDArmory", "FarFutureWeaponry", "ModuleManager", "VolumetricFXReconfigured" };

        /// <summary>
        /// Plays scene text in this process, printing to standard output. Everything from an earlier run is reset
        /// first (Engine.Reset and the game's machinery) but the mod's own static state and Harmony patches stay
        /// in the process; the game is left as the scene ends. root holds GameData/ and stubs/ (found when null).
        /// </summary>
        public static void Play(string sceneText, string root = null)
        {
            new Player(root ?? FindRoot()).Play(ConfigNode.Parse(sceneText));
        }

        /// <summary>Plays scene text in this process and returns what it printed.</summary>
        public static string RunHere(string sceneText, string root = null)
        {
            TextWriter old = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Play(sceneText, root);
            }
            finally
            {
                Console.SetOut(old);
            }
            return output.ToString();
        }

        /// <summary>
        /// Plays scene text in an AppDomain of its own, as a fresh game process: the mod's static state and its
        /// Harmony patches start anew. Returns what it printed.
        /// </summary>
        public static string Run(string sceneText, string root = null)
        {
            root = root ?? FindRoot();
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory };
            AppDomain domain = AppDomain.CreateDomain("FfwHost scene", null, setup);
            try
            {
                var run = (IsolatedRun)domain.CreateInstanceAndUnwrap(typeof(IsolatedRun).Assembly.FullName, typeof(IsolatedRun).FullName);
                return run.Run(sceneText, root);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>Lives in the scene's own AppDomain.</summary>
        public sealed class IsolatedRun : MarshalByRefObject
        {
            public string Run(string sceneText, string root) => RunHere(sceneText, root);
        }

        /// <summary>The repository root: the current folder or one above it (or above the host) holding GameData/ and stubs/KSP/, else where the host was built from.</summary>
        public static string FindRoot()
        {
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppDomain.CurrentDomain.BaseDirectory })
                for (string d = Path.GetFullPath(start); d != null; d = Path.GetDirectoryName(d))
                    if (Directory.Exists(Path.Combine(d, "GameData")) && Directory.Exists(Path.Combine(d, "stubs", "KSP")))
                        return d;
            return typeof(Scene).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "RepositoryRoot")?.Value ?? Directory.GetCurrentDirectory();
        }

        internal static void Say(string line) => Console.WriteLine("[host] " + line);

        internal static string F(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);

        internal static string F(Vector3 v) => "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";

        internal static string F(Vector3d v) => "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";
    }

    /// <summary>One run of a scene.</summary>
    internal sealed partial class Player
    {
        private readonly string root;
        private bool inFlight;
        private readonly List<ConfigNode> waiting = new List<ConfigNode>();
        // each scene vessel's parts, in the order of its PART nodes
        private readonly Dictionary<string, List<Part>> sceneParts = new Dictionary<string, List<Part>>();
        private readonly Dictionary<Part, string> sceneNames = new Dictionary<Part, string>();
        private Assembly bdarmory;

        public Player(string root)
        {
            this.root = root;
        }

        public void Play(ConfigNode scene)
        {
            Engine.Reset();
            HighLogic.Reset();
            AssemblyLoader.loadedAssemblies.Clear();
            Planetarium.UT = 0;

            Install(new HashSet<string>(scene.GetNodes("MODS").SelectMany(n => n.GetValues("skip"))));
            GameDatabase.Load(Path.Combine(root, "GameData"), Path.Combine(root, "stubs", "KSP", "GameData"));
            Scene.Say(GameDatabase.Instance.root.AllConfigs.Count + " config node(s) read from GameData.");
            ModuleManager();
            PartLoader.LoadParts();

            HighLogic.CurrentGame = new Game();
            foreach (ConfigNode s in scene.GetNodes("SCENARIO"))
            {
                ConfigNode saved = s.CreateCopy();
                saved.name = "SCENARIO";
                HighLogic.CurrentGame.scenarios.Add(new ProtoScenarioModule(saved));
            }

            Scene.Say("main menu");
            HighLogic.LoadScene(GameScenes.MAINMENU);
            Engine.Step(Time.fixedDeltaTime);

            foreach (ConfigNode node in scene.nodes)
            {
                switch (node.name)
                {
                    case "MODS":
                    case "SCENARIO":
                        break;
                    case "SETTINGS":
                        Settings(node);
                        break;
                    case "VESSEL":
                        if (inFlight) Spawn(node);
                        else waiting.Add(node);
                        break;
                    default:
                        if (!inFlight) EnterFlight();
                        Command(node);
                        break;
                }
            }
            if (!inFlight) EnterFlight();
        }

        private void Install(HashSet<string> skip)
        {
            var installed = new List<string>();
            foreach (string mod in Scene.Mods)
            {
                if (skip.Contains(mod)) continue;
                Assembly asm;
                try
                {
                    asm = Assembly.Load(mod);
                }
                catch (FileNotFoundException)
                {
                    continue;
                }
                AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(asm, mod));
                installed.Add(mod);
                if (mod == "BDArmory") bdarmory = asm;
            }
            Scene.Say("installed: " + string.Join(", ", installed) + (skip.Count > 0 ? " (skipped: " + string.Join(", ", skip) + ")" : ""));
        }

        /// <summary>ModuleManager's stand-in patches the database, when it is installed.</summary>
        private static void ModuleManager()
        {
            Assembly mm = AssemblyLoader.loadedAssemblies.Find(a => a.name == "ModuleManager")?.assembly;
            mm?.GetType("ModuleManager.Patcher")?.GetMethod("Apply")?.Invoke(null, new object[] { GameDatabase.Instance });
        }

        private void EnterFlight()
        {
            inFlight = true;
            Scene.Say("flight");
            HighLogic.LoadScene(GameScenes.FLIGHT);
            Vessel active = null;
            foreach (ConfigNode node in waiting)
            {
                Vessel v = Spawn(node);
                bool wanted = false;
                node.TryGetValue("active", ref wanted);
                if (v != null && (active == null || wanted)) active = v;
            }
            waiting.Clear();
            if (active != null) FlightGlobals.ForceSetActiveVessel(active);
            // one frame, so that everything in the scene has started
            Engine.Step(Time.fixedDeltaTime);
        }

        private void Settings(ConfigNode node)
        {
            foreach (ConfigNode.Value v in node.values)
            {
                bool set = false;
                foreach (GameParameters.CustomParameterNode page in HighLogic.CurrentGame.Parameters.customParams)
                {
                    FieldInfo f = page.GetType().GetField(v.name, BindingFlags.Public | BindingFlags.Instance);
                    if (f == null || !ConfigNode.TryParseValue(v.value, f.FieldType, out object value)) continue;
                    f.SetValue(page, value);
                    set = true;
                }
                Scene.Say(set ? "SETTINGS " + v.name + " = " + v.value : "SETTINGS: no setting " + v.name + " takes " + v.value);
            }
        }

        // ---- vessels ----

        private Vessel Spawn(ConfigNode node)
        {
            string name = node.GetValue("name") ?? "Unnamed Vessel";
            Vector3 position = Read(node, "position", Vector3.zero);
            Vector3 velocity = Read(node, "velocity", Vector3.zero);
            Quaternion rotation = Quaternion.Euler(Read(node, "rotation", Vector3.zero));
            string eva = node.GetValue("eva");
            Vessel v;
            if (eva != null)
            {
                AvailablePart info = PartLoader.getPartInfoByName("kerbalEVA")
                    ?? PartLoader.LoadedPartsList.Find(p => p.partPrefab.FindModuleImplementing<KerbalEVA>() != null);
                if (info == null)
                {
                    Scene.Say("VESSEL " + name + ": no EVA kerbal part (a part with KerbalEVA) is loaded.");
                    return null;
                }
                Part kerbal = MakePart(info);
                v = Vessel.CreateEVA(HighLogic.CurrentGame.CrewRoster.GetOrAdd(eva), kerbal, position, velocity);
                v.vesselName = name;
                sceneParts[name] = new List<Part> { kerbal };
                sceneNames[kerbal] = name + " 0";
            }
            else
            {
                var parts = new List<Part>();
                ConfigNode[] partNodes = node.GetNodes("PART");
                foreach (ConfigNode p in partNodes)
                {
                    AvailablePart info = PartLoader.getPartInfoByName(p.GetValue("name"));
                    if (info == null)
                    {
                        Scene.Say("VESSEL " + name + ": no part named " + p.GetValue("name") + ".");
                        foreach (Part made in parts) UnityEngine.Object.DestroyImmediate(made.gameObject);
                        return null;
                    }
                    Part built = MakePart(info);
                    // a saved part keeps its flight id (SAVE writes it as uid)
                    if (uint.TryParse(p.GetValue("uid"), out uint uid)) built.flightID = uid;
                    foreach (ConfigNode m in p.GetNodes("MODULE")) built.Modules[m.GetValue("name") ?? ""]?.Load(m);
                    parts.Add(built);
                }
                if (parts.Count == 0)
                {
                    Scene.Say("VESSEL " + name + ": no parts.");
                    return null;
                }
                for (int i = 1; i < parts.Count; i++)
                {
                    int parent = 0;
                    partNodes[i].TryGetValue("parent", ref parent);
                    parts[i].parent = parent >= 0 && parent < parts.Count && parent != i ? parts[parent] : parts[0];
                }
                v = Vessel.Create(name, parts, position, rotation, velocity);
                for (int i = 0; i < parts.Count; i++)
                {
                    foreach (string crew in partNodes[i].GetValues("crew"))
                        parts[i].AddCrewmember(HighLogic.CurrentGame.CrewRoster.GetOrAdd(crew));
                    sceneNames[parts[i]] = name + " " + i;
                }
                sceneParts[name] = parts;
            }
            Scene.Say("VESSEL " + name + ": " + v.parts.Count + " part(s) at " + Scene.F(position) + ".");
            return v;
        }

        private static Part MakePart(AvailablePart info)
        {
            Part p = UnityEngine.Object.Instantiate(info.partPrefab);
            p.gameObject.name = info.name;
            p.partInfo = info;
            p.gameObject.SetActive(true);
            return p;
        }

        private static Vector3 Read(ConfigNode node, string key, Vector3 fallback)
        {
            Vector3 v = fallback;
            node.TryGetValue(key, ref v);
            return v;
        }

        private Vessel FindVessel(string name)
        {
            if (name == null) return null;
            Vessel v = FlightGlobals.Vessels.Find(x => x != null && x.vesselName == name);
            if (v != null) return v;
            if (sceneParts.TryGetValue(name, out List<Part> parts))
                foreach (Part p in parts)
                    if (p != null && p.vessel != null) return p.vessel;
            return null;
        }

        /// <summary>The vessel's part by its index in the scene (or, for a vessel made in play, in its parts); null when it is gone.</summary>
        private Part FindPart(ConfigNode node)
        {
            string name = node.GetValue("vessel");
            int index = 0;
            node.TryGetValue("part", ref index);
            if (name != null && sceneParts.TryGetValue(name, out List<Part> parts))
                return index >= 0 && index < parts.Count && parts[index] != null ? parts[index] : null;
            Vessel v = FindVessel(name);
            return v != null && index >= 0 && index < v.parts.Count ? v.parts[index] : null;
        }

        /// <summary>How REPORT and TREE name a part: its vessel and index in the scene, when it came from one.</summary>
        internal string SceneName(Part p) => sceneNames.TryGetValue(p, out string s) ? s : null;
    }
}
