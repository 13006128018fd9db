// Stand-in for Unity's Component: something attached to a GameObject.
using System;

namespace UnityEngine
{
    public partial class Component : Object
    {
        [NonSerialized] GameObject owner;

        internal void Attach(GameObject go) { owner = go; }

        public GameObject gameObject { get { return owner; } }

        public Transform transform { get { return owner?.transform; } }

        public override string name
        {
            get { return owner != null ? owner.name : base.name; }
            set
            {
                if (owner != null) owner.name = value;
                else base.name = value;
            }
        }

        /// <summary>
        /// An undefined tag just compares unequal in this stub. Unity reports an error for it.
        /// </summary>
        public bool CompareTag(string tag) { return owner.tag == tag; }

        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public T[] GetComponents<T>() { return owner.GetComponents<T>(); }
        public T[] GetComponentsInChildren<T>() { return owner.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return owner.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return owner.GetComponentInParent<T>(); }

        internal override void DestroyNow()
        {
            Engine.DestroyComponent(this);
        }
    }

    public partial class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObject != null && !destroyed && gameObject.activeInHierarchy) EnabledChanged(value);
            }
        }

        public bool isActiveAndEnabled { get { return isEnabled && gameObject != null && gameObject.activeInHierarchy; } }

        /// <summary>Called when enabled flips on an active object (MonoBehaviour sends OnEnable/OnDisable).</summary>
        internal virtual void EnabledChanged(bool nowEnabled)
        {
        }
    }
}
