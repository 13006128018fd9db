// Stand-in machinery for Unity's Object.Instantiate: clones a GameObject hierarchy and copies component fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    static class Cloner
    {
        sealed class ByReference : IEqualityComparer<Object>
        {
            public bool Equals(Object a, Object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(Object o) { return RuntimeHelpers.GetHashCode(o); }
        }

        internal static Object Clone(Object original, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = original.CloneObject();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            Dictionary<Object, Object> map = new Dictionary<Object, Object>(new ByReference());
            List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = Shell(source, map, pairs);
            root.name = source.name + "(Clone)";
            foreach (KeyValuePair<Component, Component> p in pairs)
            {
                if (p.Key is Transform from) ((Transform)p.Value).CopyLocalPose(from);
                CopyFields(p.Key, p.Value, map, 0);
            }

            // The copy is a root, placed where asked or where the original is in the world.
            Transform rt = root.transform;
            rt.position = position ?? source.transform.position;
            rt.rotation = rotation ?? source.transform.rotation;

            if (root.activeInHierarchy)
            {
                foreach (KeyValuePair<Component, Component> p in pairs)
                {
                    if (!p.Value.destroyed && p.Value.gameObject.activeInHierarchy) Engine.Activate(p.Value);
                }
            }
            return map[original];
        }

        /// <summary>An empty copy of the hierarchy: GameObjects and components created, no fields copied, no messages.</summary>
        static GameObject Shell(GameObject source, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            GameObject go = new GameObject(source.name, true);
            go.layer = source.layer;
            go.tag = source.tag;
            if (!source.activeSelf) go.SetActiveRaw(false);
            map[source] = go;
            foreach (Component c in source.components.ToArray())
            {
                if (c.destroyed) continue;
                Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in source.transform.children.ToArray())
            {
                GameObject childCopy = Shell(child.gameObject, map, pairs);
                go.transform.AdoptRaw(childCopy.transform);
            }
            return go;
        }

        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                bool engineType = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    if (f.IsNotSerialized || f.IsInitOnly || f.IsLiteral) continue;
                    // Private fields of types outside the engine assembly are never copied here,
                    // even ones marked SerializeField, which Unity's Instantiate does copy; such
                    // fields keep whatever the new instance's constructor and field initializers
                    // gave them.
                    if (!engineType && !f.IsPublic) continue;
                    if (TryCopy(f.FieldType, f.GetValue(from), map, depth, engineType, out object value)) f.SetValue(to, value);
                }
            }
        }

        static bool TryCopy(Type declared, object value, Dictionary<Object, Object> map, int depth, bool engineType, out object copy)
        {
            copy = value;
            if (typeof(Delegate).IsAssignableFrom(declared)) return false;
            // A null field whose type is a Serializable class stays null in the copy here, whereas
            // Unity's serializer gives such a field a new instance.
            if (value == null) return !declared.IsValueType;
            if (value is Object obj)
            {
                if (map.TryGetValue(obj, out Object mapped)) copy = mapped;
                return true;
            }
            Type type = value.GetType();
            // Any struct is copied whole here, with all its fields, even a struct without
            // Serializable or fields Unity would not serialize, which Unity's Instantiate does not
            // copy.
            if (type.IsValueType || type == typeof(string)) return true;
            if (depth > 7) return false;
            if (type.IsArray)
            {
                Array source = (Array)value;
                Type element = type.GetElementType();
                Array array = Array.CreateInstance(element, source.Length);
                for (int i = 0; i < source.Length; i++)
                {
                    if (TryCopy(element, source.GetValue(i), map, depth + 1, engineType, out object item)) array.SetValue(item, i);
                }
                copy = array;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = type.GetGenericArguments()[0];
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    list.Add(TryCopy(element, item, map, depth + 1, engineType, out object c) ? c : null);
                }
                copy = list;
                return true;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && type.GetConstructor(Type.EmptyTypes) != null)
            {
                object inner = Activator.CreateInstance(type);
                CopyFields(value, inner, map, depth + 1);
                copy = inner;
                return true;
            }
            return engineType;
        }
    }
}
