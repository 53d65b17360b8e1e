// Stand-in for the Unity engine: Object, with "destroyed equals null", deferred Destroy and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] private string objectName = "";
        [NonSerialized] internal bool isDestroyed;

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => objectName;

        internal virtual void SetName(string value) => objectName = value;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.isDestroyed;
            bool bNull = b is null || b.isDestroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o is not null && !o.isDestroyed;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && isDestroyed;

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public override string ToString() => isDestroyed ? "null" : $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => StandInPlayer.ScheduleDestroy(obj);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (!original)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject root = original as GameObject ?? (original as Component)?.gameObject;
            if (root is null)
            {
                // This copy is shallow, so arrays, lists and serializable class instances stay
                // shared with the original; Unity copies the serialized data of such an object.
                var copy = (Object)original.MemberwiseClone();
                copy.objectName = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject rootCopy = CopyTree(root, map);
            rootCopy.name = root.name + "(Clone)";
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
            {
                if (pair.Key is Component from)
                {
                    CopyFields(from, pair.Value, from.GetType(), map);
                }
            }
            rootCopy.transform.SetParent(parent, worldPositionStays);
            rootCopy.activeSelfFlag = root.activeSelfFlag;
            if (rootCopy.activeInHierarchy)
            {
                StandInPlayer.Activate(rootCopy);
            }
            return (T)map[original];
        }

        // Builds the copied objects inactive, so that no message runs before the fields are copied.
        private static GameObject CopyTree(GameObject from, Dictionary<object, object> map)
        {
            var copy = new GameObject(from.name, from.transform.GetType());
            copy.activeSelfFlag = false;
            map[from] = copy;
            map[from.transform] = copy.transform;
            foreach (Component c in from.components)
            {
                if (c is not Transform)
                {
                    map[c] = copy.AddComponentRaw(c.GetType());
                }
            }
            foreach (Transform child in from.transform.children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
                childCopy.activeSelfFlag = child.gameObject.activeSelfFlag;
            }
            return copy;
        }

        private static readonly Assembly engineAssembly = typeof(Object).Assembly;

        // Unity's serialized fields: public or [SerializeField], neither readonly nor [NonSerialized], of a serializable type.
        private static void CopyFields(object from, object to, Type type, Dictionary<object, object> map)
        {
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || !IsSerializable(f.FieldType)
                        || (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)))
                    {
                        continue;
                    }
                    f.SetValue(to, CloneValue(f.GetValue(from), map));
                }
            }
        }

        private static bool IsSerializable(Type type)
        {
            if (typeof(Delegate).IsAssignableFrom(type))
            {
                return false;
            }
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type) || typeof(UnityEventBase).IsAssignableFrom(type))
            {
                return true;
            }
            if (type.IsArray)
            {
                return IsSerializable(type.GetElementType());
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerializable(type.GetGenericArguments()[0]);
            }
            if (type.Namespace != null && type.Namespace.StartsWith("System"))
            {
                return false;
            }
            return type.IsDefined(typeof(SerializableAttribute), false) || (type.IsValueType && type.Assembly == engineAssembly);
        }

        private static object CloneValue(object value, Dictionary<object, object> map)
        {
            // Null strings and null serializable class fields stay null in the copy; Unity
            // serialization gives an empty string and a fresh instance instead.
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum)
            {
                return value;
            }
            if (value is Object o)
            {
                return map.TryGetValue(o, out object mapped) ? mapped : o;
            }
            if (map.TryGetValue(value, out object done))
            {
                return done;
            }
            if (value is UnityEventBase ev)
            {
                return map[value] = ev.CloneFor(map);
            }
            Type type = value.GetType();
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CloneValue(array.GetValue(i), map), i);
                }
                return copy;
            }
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (object item in list)
                {
                    copy.Add(CloneValue(item, map));
                }
                return copy;
            }
            if (!IsSerializable(type))
            {
                return value;
            }
            object clone = type.IsValueType ? value
                : type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                    ? Activator.CreateInstance(type, true)
                    : RuntimeHelpers.GetUninitializedObject(type);
            // Two fields holding the same class instance end up sharing one copy here; Unity
            // serializes such instances inline by value, so they come out as separate copies.
            if (!type.IsValueType)
            {
                map[value] = clone;
            }
            CopyFields(value, clone, type, map);
            return clone;
        }
    }
}
