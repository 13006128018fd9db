// Stand-in for Unity's MonoBehaviour: script components that receive messages by method name and run coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool started;

        internal override void EnabledChanged(bool nowEnabled)
        {
            if (!awoken) return;
            SendMessageByName(nowEnabled ? "OnEnable" : "OnDisable");
        }

        /// <summary>Calls the parameterless instance method of that name, if the script has one; exceptions are logged.</summary>
        internal object SendMessageByName(string message)
        {
            MethodInfo m = Messages.Find(GetType(), message);
            if (m == null) return null;
            try
            {
                return m.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            return null;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Coroutines.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.Stop();
        }

        public void StopAllCoroutines()
        {
            Coroutines.StopAll(this);
        }
    }

    /// <summary>Finds message methods: instance, parameterless, any visibility, the most derived one.</summary>
    static class Messages
    {
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> cache = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (!cache.TryGetValue(type, out Dictionary<string, MethodInfo> byName))
            {
                byName = new Dictionary<string, MethodInfo>();
                cache[type] = byName;
            }
            if (byName.TryGetValue(name, out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                // Only parameterless methods are found here, while Unity also calls message
                // methods that take an argument, such as OnTriggerEnter(Collider).
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null && !m.ContainsGenericParameters)
                {
                    found = m;
                    break;
                }
            }
            byName[name] = found;
            return found;
        }
    }
}
