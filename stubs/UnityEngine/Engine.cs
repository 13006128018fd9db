// Stand-in machinery with no Unity counterpart: the engine loop that drives frames, messages, physics and destruction.
//
// UnityEngine.Engine (static, partial) is how a host or a test runs the stand-in engine:
//   Engine.Step(float seconds)  runs seconds / Time.fixedDeltaTime frames (a remainder carries over to the next Step).
//       Each frame is one fixed step:
//       1. pending Start (enabled MonoBehaviours on active objects that have not started; a Start that returns
//          IEnumerator runs as a coroutine),
//       2. FixedUpdate, 3. the physics step (Rigidbody: accumulated forces -> velocity -> position, non-kinematic
//          bodies; MovePosition/MoveRotation), 4. coroutines waiting on WaitForFixedUpdate   (2-4 skipped at timeScale 0),
//       5. pending Start again (scripts added meanwhile), 6. Update, 7. other coroutines (yield null, WaitForSeconds,
//          a nested Coroutine), 8. LateUpdate, 9. Camera.onPreCull per camera (the OnPreCull partial method, U2's),
//       10. due Destroy calls (Object.Destroy, after its delay), 11. OnGUI, once, as a Repaint event (after the
//          scene's rendering and the frame's destroys, as in Unity; GUI.Label and GUI.DrawTexture record what it
//          drew in Engine.Labels and Engine.Textures, cleared first), 12. Time advances by fixedDeltaTime * timeScale.
//   Engine.LoadScene()  destroys every GameObject whose root is not marked DontDestroyOnLoad (a scene change).
//   Engine.Reset()      destroys everything, drops pending destroys and coroutines, resets Time and reseeds Random.
// Messages go to instance methods without parameters, whatever their visibility; an exception in one is logged
// (Debug.LogException) and the frame goes on. Awake and OnEnable come at AddComponent (or Instantiate) on an active
// object, or when the object becomes active; OnDisable/OnDestroy at deactivation/destruction (OnDestroy only for
// scripts that had their Awake). OnGUI goes to started, enabled scripts on active objects, as Update does.
// Instantiate copies a component's fields as Unity serializes them: public ones that are not [NonSerialized] or
// readonly; values, strings, arrays and List<T> copied, UnityEngine.Object references into the cloned hierarchy
// remapped to the clone, [Serializable] classes deep-copied, other classes left at the clone's own initial value.
// Components declared in the UnityEngine assembly itself also have their private fields copied (other classes shared).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Engine
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Component> components = new List<Component>();
        static readonly List<KeyValuePair<Object, float>> pendingDestroys = new List<KeyValuePair<Object, float>>();
        static readonly HashSet<GameObject> dying = new HashSet<GameObject>();
        static double owed;

        /// <summary>Runs the game for this long, in frames of Time.fixedDeltaTime.</summary>
        public static void Step(float seconds)
        {
            owed += seconds;
            int frames = (int)Math.Floor(owed / Time.fixedDeltaTime + 1e-4);
            owed = Math.Max(0.0, owed - frames * (double)Time.fixedDeltaTime);
            for (int i = 0; i < frames; i++) Frame();
        }

        /// <summary>A scene change: destroys every GameObject not marked DontDestroyOnLoad.</summary>
        public static void LoadScene()
        {
            foreach (GameObject go in Roots())
            {
                if (!go.keepOnLoad) DestroyGameObject(go);
            }
            Cleanup();
            Time.LevelLoaded();
        }

        /// <summary>A fresh game: destroys everything and resets Time and Random.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Roots()) DestroyGameObject(go);
            pendingDestroys.Clear();
            Coroutines.Clear();
            Cleanup();
            objects.Clear();
            components.Clear();
            owed = 0.0;
            Time.ResetClocks();
            Random.Reseed();
            OnReset();
        }

        /// <summary>Fires Camera.onPreCull for each camera (written by the rendering stand-in).</summary>
        static partial void OnPreCull();

        /// <summary>Clears rendering-side static state on Reset (written by the rendering stand-in).</summary>
        static partial void OnReset();

        static void Frame()
        {
            RunStarts();
            if (Time.deltaTime > 0f)
            {
                SendToRunning("FixedUpdate");
                Rigidbody.Simulate(Time.deltaTime);
                Coroutines.RunPhase(Coroutine.Wait.FixedUpdate);
            }
            RunStarts();
            SendToRunning("Update");
            Coroutines.RunPhase(Coroutine.Wait.NextFrame);
            SendToRunning("LateUpdate");
            OnPreCull();
            RunDestroys();
            Cleanup();
            OnGUI();
            Time.EndFrame();
        }

        /// <summary>Sends a message to every started, enabled script on an active object.</summary>
        static void SendToRunning(string message)
        {
            foreach (MonoBehaviour mb in Live<MonoBehaviour>())
            {
                if (!mb.destroyed && mb.started && mb.enabled && mb.gameObject.activeInHierarchy) mb.SendMessageByName(message);
            }
        }

        static void RunStarts()
        {
            foreach (MonoBehaviour mb in Live<MonoBehaviour>())
            {
                if (mb.started || !mb.awoken || mb.destroyed || !mb.enabled || !mb.gameObject.activeInHierarchy) continue;
                mb.started = true;
                if (mb.SendMessageByName("Start") is System.Collections.IEnumerator routine) mb.StartCoroutine(routine);
            }
        }

        /// <summary>A snapshot of the live components of a type, in the order they were added.</summary>
        internal static List<T> Live<T>() where T : Component
        {
            List<T> list = new List<T>();
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed) list.Add(t);
            }
            return list;
        }

        internal static void Register(GameObject go) { objects.Add(go); }

        internal static void Register(Component c) { components.Add(c); }

        /// <summary>Live GameObjects without a parent, in creation order (a snapshot).</summary>
        internal static List<GameObject> Roots()
        {
            List<GameObject> roots = new List<GameObject>();
            foreach (GameObject go in objects)
            {
                if (!go.destroyed && go.transform != null && go.transform.parent == null) roots.Add(go);
            }
            return roots;
        }

        /// <summary>Components (or GameObjects) of a type on active GameObjects.</summary>
        internal static IEnumerable<Object> FindActive(Type type)
        {
            if (type == typeof(GameObject))
            {
                foreach (GameObject go in objects.ToArray())
                {
                    if (go.activeInHierarchy) yield return go;
                }
                yield break;
            }
            foreach (Component c in components.ToArray())
            {
                if (!c.destroyed && type.IsInstanceOfType(c) && c.gameObject.activeInHierarchy) yield return c;
            }
        }

        /// <summary>Awake then OnEnable for a component newly on an active object.</summary>
        internal static void Activate(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            if (!mb.awoken)
            {
                mb.awoken = true;
                mb.SendMessageByName("Awake");
            }
            if (!mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy) mb.SendMessageByName("OnEnable");
        }

        /// <summary>A GameObject's activeInHierarchy flipped: its subtree's scripts wake and enable, or disable.</summary>
        internal static void ActiveChanged(GameObject go, bool active)
        {
            List<GameObject> affected = new List<GameObject>();
            CollectAffected(go.transform, true, affected);
            foreach (GameObject g in affected)
            {
                foreach (Component c in g.components.ToArray())
                {
                    if (c.destroyed || !(c is MonoBehaviour mb)) continue;
                    if (active)
                    {
                        Activate(mb);
                    }
                    else
                    {
                        if (mb.awoken && mb.enabled) mb.SendMessageByName("OnDisable");
                        Coroutines.StopAll(mb);
                    }
                }
            }
        }

        static void CollectAffected(Transform t, bool isRoot, List<GameObject> into)
        {
            if (!isRoot && !t.gameObject.activeSelf) return;
            into.Add(t.gameObject);
            foreach (Transform child in t.children.ToArray()) CollectAffected(child, false, into);
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            pendingDestroys.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj.destroyed) obj.DestroyNow();
        }

        static void RunDestroys()
        {
            float now = Time.time + 1e-4f;
            List<KeyValuePair<Object, float>> due = pendingDestroys.FindAll(p => p.Value <= now);
            pendingDestroys.RemoveAll(p => p.Value <= now);
            foreach (KeyValuePair<Object, float> p in due) DestroyNow(p.Key);
        }

        static void Cleanup()
        {
            objects.RemoveAll(o => o.destroyed);
            components.RemoveAll(c => c.destroyed);
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.destroyed || dying.Contains(go)) return;
            List<GameObject> subtree = new List<GameObject>();
            Collect(go.transform, subtree);
            foreach (GameObject g in subtree) dying.Add(g);
            List<MonoBehaviour> scripts = new List<MonoBehaviour>();
            foreach (GameObject g in subtree) g.CollectOwn(scripts);
            foreach (MonoBehaviour mb in scripts)
            {
                if (mb.awoken && mb.enabled && mb.gameObject.activeInHierarchy) mb.SendMessageByName("OnDisable");
            }
            foreach (MonoBehaviour mb in scripts)
            {
                if (mb.awoken) mb.SendMessageByName("OnDestroy");
            }
            foreach (GameObject g in subtree)
            {
                g.destroyed = true;
                dying.Remove(g);
                foreach (Component c in g.components)
                {
                    if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                    c.destroyed = true;
                }
            }
            go.transform.DetachRaw();
        }

        static void Collect(Transform t, List<GameObject> into)
        {
            into.Add(t.gameObject);
            foreach (Transform child in t.children) Collect(child, into);
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + c.name + "'. Destroy the GameObject instead.");
                return;
            }
            GameObject go = c.gameObject;
            if (c is MonoBehaviour mb)
            {
                if (mb.awoken && mb.enabled && go.activeInHierarchy) mb.SendMessageByName("OnDisable");
                if (mb.awoken) mb.SendMessageByName("OnDestroy");
                Coroutines.StopAll(mb);
            }
            c.destroyed = true;
            go.components.Remove(c);
        }
    }
}
