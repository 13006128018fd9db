// Stand-in for Unity's GameObject: a named, layered, activatable holder of components in a transform hierarchy.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] Transform ownTransform;
        [NonSerialized] bool selfActive = true;
        [NonSerialized] internal bool keepOnLoad;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            Engine.Register(this);
            AddComponentInternal(typeof(Transform));
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        /// <summary>A GameObject without a Transform yet; Instantiate fills it in.</summary>
        internal GameObject(string name, bool bare)
        {
            this.name = name;
            Engine.Register(this);
        }

        public Transform transform { get { return ownTransform; } }

        public GameObject gameObject { get { return this; } }

        public int layer { get; set; }

        public string tag { get; set; } = "Untagged";

        public bool CompareTag(string t) { return tag == t; }

        public bool activeSelf { get { return selfActive; } }

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                for (Transform t = ownTransform; t != null; t = t.parent)
                {
                    if (!t.gameObject.selfActive) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            bool before = activeInHierarchy;
            selfActive = value;
            bool after = activeInHierarchy;
            if (before != after) Engine.ActiveChanged(this, after);
        }

        /// <summary>Sets activeSelf without messages (used by Instantiate before the copy is live).</summary>
        internal void SetActiveRaw(bool value) { selfActive = value; }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            Component c = AddComponentInternal(componentType);
            if (activeInHierarchy) Engine.Activate(c);
            return c;
        }

        /// <summary>Creates and attaches a component without sending it messages.</summary>
        internal Component AddComponentInternal(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType) && ownTransform != null)
            {
                if (componentType.IsInstanceOfType(ownTransform)) return ownTransform;
                // A Transform subtype (RectTransform) replaces the plain Transform, keeping the hierarchy.
                Transform replacement = (Transform)Activator.CreateInstance(componentType, true);
                replacement.Attach(this);
                replacement.TakeOver(ownTransform);
                components[components.IndexOf(ownTransform)] = replacement;
                ownTransform.destroyed = true;
                ownTransform = replacement;
                return replacement;
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            ComponentAdded(c);
            return c;
        }

        internal void Attach(Component c)
        {
            c.Attach(this);
            components.Add(c);
            if (c is Transform t && ownTransform == null) ownTransform = t;
            Engine.Register(c);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T match && !c.destroyed) return match;
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            }
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in components)
            {
                if (c.GetType().Name == type && !c.destroyed) return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            CollectOwn(found);
            return found.ToArray();
        }

        public Component[] GetComponents(Type type)
        {
            List<Component> found = new List<Component>();
            foreach (Component c in components)
            {
                if (type.IsInstanceOfType(c) && !c.destroyed) found.Add(c);
            }
            return found.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            CollectOwn(results);
        }

        internal void CollectOwn<T>(List<T> found)
        {
            foreach (Component c in components)
            {
                if (c is T match && !c.destroyed) found.Add(match);
            }
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            List<Component> found = new List<Component>();
            CollectInChildren(ownTransform, found, includeInactive);
            foreach (Component c in found)
            {
                if (type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            CollectInChildren(ownTransform, found, includeInactive);
            return found.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(ownTransform, results, includeInactive);
        }

        /// <summary>Depth first, this object first; inactive objects only when asked.</summary>
        static void CollectInChildren<T>(Transform t, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            t.gameObject.CollectOwn(found);
            foreach (Transform child in t.children) CollectInChildren(child, found, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = ownTransform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public T[] GetComponentsInParent<T>() { return GetComponentsInParent<T>(false); }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            for (Transform t = ownTransform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                t.gameObject.CollectOwn(found);
            }
            return found.ToArray();
        }

        /// <summary>The active GameObject with this name, or at this path of names separated by '/'.</summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in Engine.Roots())
            {
                if (!go.activeSelf) continue;
                if (name.Contains("/"))
                {
                    string path = name.TrimStart('/');
                    int slash = path.IndexOf('/');
                    if (slash < 0 || path.Substring(0, slash) != go.name) continue;
                    Transform found = go.transform.Find(path.Substring(slash + 1));
                    if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
                    continue;
                }
                GameObject hit = FindByName(go.transform, name);
                if (hit != null) return hit;
            }
            return null;
        }

        static GameObject FindByName(Transform t, string name)
        {
            if (!t.gameObject.activeSelf) return null;
            if (t.name == name) return t.gameObject;
            foreach (Transform child in t.children)
            {
                GameObject hit = FindByName(child, name);
                if (hit != null) return hit;
            }
            return null;
        }

        internal override void DestroyNow()
        {
            Engine.DestroyGameObject(this);
        }
    }
}
