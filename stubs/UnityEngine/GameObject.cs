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

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        /// <summary>A GameObject with these components; a RectTransform among them takes the Transform's place.</summary>
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            AddComponentInternal(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in components)
            {
                if (t != typeof(RectTransform)) AddComponent(t);
            }
        }

        /// <summary>A GameObject without a Transform yet; Instantiate fills it in.</summary>
        internal GameObject(string name, bool bare)
        {
            this.name = name;
            Engine.Register(this);
        }

        public Transform transform { get { return ownTransform; } }

        /// <summary>
        /// This stub accepts any int as a layer. Unity accepts only layers 0 to 31 and logs an
        /// error for any other value.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// This stub accepts any string. Unity throws when the tag is not defined in the project's
        /// tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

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
            // Only the requested type is created. Unlike Unity, a [RequireComponent] attribute
            // adds nothing here, and a second Transform or a duplicate [DisallowMultipleComponent]
            // script is not refused.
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

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            CollectOwn(found);
            return found.ToArray();
        }

        internal void CollectOwn<T>(List<T> found)
        {
            foreach (Component c in components)
            {
                if (c is T match && !c.destroyed) found.Add(match);
            }
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            CollectInChildren(ownTransform, found, includeInactive);
            return found.ToArray();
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

        internal override void DestroyNow()
        {
            Engine.DestroyGameObject(this);
        }
    }
}
