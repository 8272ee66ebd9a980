// Stand-in for UnityEngine.Object: identity, destruction at the end of the frame, and Instantiate's copy of a hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId = 1;
        internal static readonly List<Object> PendingDestroy = new List<Object>();

        private readonly int _id = _nextId++;
        private string _name = "";
        internal bool Destroyed;

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public int GetInstanceID() => _id;

        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>
        /// Here a destroyed object is not Equals to null, while in Unity Equals follows the same
        /// null-and-destroyed rules as ==.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed;
            bool bNull = b is null || b.Destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !(o is null) && !o.Destroyed;

        /// <summary>Marks the object to go at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj && !PendingDestroy.Contains(obj))
            {
                PendingDestroy.Add(obj);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj)
            {
                obj.DestroyNow();
            }
        }

        internal virtual void DestroyNow()
        {
            Destroyed = true;
        }

        /// <summary>Runs the destroys asked for during the frame.</summary>
        internal static void FlushDestroys()
        {
            // Unity carries out pending destroys on its own after the frame's updates; in this
            // stub objects stay alive until the host calls FlushDestroys.
            while (PendingDestroy.Count > 0)
            {
                Object obj = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                if (obj)
                {
                    obj.DestroyNow();
                }
            }
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Copy(original, null, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Copy(original, parent, position, rotation);

        private static Object Copy(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            // Only GameObjects and Components can be copied. A Material, Mesh or other Object
            // fails this cast, whereas Unity's Instantiate clones any Object.
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyHierarchy(source, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component component)
                {
                    CopyFields(component, pair.Value, map);
                }
            }

            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            if (position.HasValue)
            {
                copy.transform.position = position.Value;
                copy.transform.rotation = rotation.Value;
            }

            copy.Activated();
            return original is GameObject ? copy : map[original];
        }

        private static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.SetActiveQuiet(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source.Components)
            {
                if (!(component is Transform))
                {
                    map[component] = copy.AttachQuiet(component.GetType());
                }
            }

            foreach (Transform child in source.transform.Children)
            {
                GameObject childCopy = CopyHierarchy(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
            }

            return copy;
        }

        private static readonly Dictionary<Type, List<FieldInfo>> SerializedFields = new Dictionary<Type, List<FieldInfo>>();

        /// <summary>The fields Unity serializes: public ones and those marked [SerializeField], not [NonSerialized].</summary>
        private static List<FieldInfo> FieldsOf(Type type)
        {
            if (SerializedFields.TryGetValue(type, out List<FieldInfo> fields))
            {
                return fields;
            }

            fields = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || (field.Attributes & FieldAttributes.NotSerialized) != 0 ||
                        (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null))
                    {
                        continue;
                    }

                    fields.Add(field);
                }
            }

            SerializedFields[type] = fields;
            return fields;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            // Unity leaves fields it cannot serialize, such as a Dictionary, at their constructed
            // values on the clone. Here each field FieldsOf returns is set, so such a value is
            // shared with the original.
            foreach (FieldInfo field in FieldsOf(from.GetType()))
            {
                field.SetValue(to, CopyValue(field.GetValue(from), map));
            }
        }

        /// <summary>References into the copied hierarchy point at the copies; lists, arrays and [Serializable] classes are copied; all else is shared.</summary>
        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object obj:
                    return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
                case string _:
                    return value;
                case Array array:
                    var newArray = (Array)array.Clone();
                    for (int i = 0; i < newArray.Length; i++)
                    {
                        newArray.SetValue(CopyValue(array.GetValue(i), map), i);
                    }

                    return newArray;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list)
                    {
                        newList.Add(CopyValue(item, map));
                    }

                    return newList;
            }

            Type type = value.GetType();
            // Unity's serializer copies only the public and [SerializeField] fields of a nested
            // [Serializable] class and turns a null one into a new instance. Here every instance
            // field is copied and null stays null.
            if (type.IsClass && (type.Attributes & TypeAttributes.Serializable) != 0 && !type.IsGenericType)
            {
                object copy = RuntimeHelpers.GetUninitializedObject(type);
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    field.SetValue(copy, CopyValue(field.GetValue(value), map));
                }

                return copy;
            }

            return value;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
