// Stand-in for the Unity engine API, written for this project (not Unity's code).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Instantiate: deep clone of a hierarchy, copying serialized fields and remapping references into the clone.</summary>
    internal static class Cloner
    {
        private static readonly object Skip = new object();

        internal static T Clone<T>(T original, Transform parent, bool setPose, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // This stub throws for anything that is neither a GameObject nor a component,
                // unlike Unity, which can also instantiate a ScriptableObject or any other Object.
                throw new NotSupportedException("Instantiate supports GameObjects and components.");
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            World.suspendLifecycle++;
            GameObject root;
            try
            {
                root = CloneObject(source, map);
                root.name = source.name + "(Clone)";
                foreach (KeyValuePair<Object, Object> pair in map.ToList())
                {
                    if (pair.Key is Component from && !(from is Transform))
                    {
                        CopyFields(from, pair.Value, map);
                    }
                }
                World.Reparent(root.transform, parent);
                if (setPose)
                {
                    root.transform.SetPositionAndRotation(position, rotation);
                }
            }
            finally
            {
                World.suspendLifecycle--;
            }
            World.ActivateClone(root);
            return (T)map[original];
        }

        private static GameObject CloneObject(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject clone = new GameObject(source.name, source.transform.GetType());
            map[source] = clone;
            clone.tag = source.tag;
            clone.layer = source.layer;
            clone.activeSelfValue = source.activeSelfValue;
            Transform from = source.transform;
            Transform to = clone.transform;
            map[from] = to;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            if (from is RectTransform rect)
            {
                ((RectTransform)to).anchoredPosition = rect.anchoredPosition;
            }
            foreach (Component c in source.components.Skip(1).Where(c => !c.destroyed))
            {
                Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(clone);
                clone.components.Add(copy);
                World.ComponentAdded(copy);
                map[c] = copy;
                if (c is Behaviour b)
                {
                    ((Behaviour)copy).enabledValue = b.enabledValue;
                }
            }
            foreach (Transform child in from.children.Where(t => !t.destroyed))
            {
                GameObject childClone = CloneObject(child.gameObject, map);
                childClone.transform.parentValue = to;
                to.children.Add(childClone.transform);
            }
            return clone;
        }

        private static bool IsEngineType(Type t)
        {
            return t.Assembly == typeof(Object).Assembly;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                bool engine = IsEngineType(t);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType))
                    {
                        continue;
                    }
                    if (!engine && (f.IsInitOnly || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true))))
                    {
                        continue;
                    }
                    object value = CopyValue(f.GetValue(from), map);
                    if (value != Skip)
                    {
                        f.SetValue(to, value);
                    }
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value == null || value is string)
            {
                return value;
            }
            if (value is Delegate)
            {
                return Skip;
            }
            Type type = value.GetType();
            if (value is Object obj)
            {
                return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
            }
            if (type.IsValueType)
            {
                return value;
            }
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    object element = CopyValue(array.GetValue(i), map);
                    copy.SetValue(element == Skip ? null : element, i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object element in (IList)value)
                {
                    object item = CopyValue(element, map);
                    copy.Add(item == Skip ? null : item);
                }
                return copy;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) || IsEngineType(type))
            {
                if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                {
                    return value;
                }
                object copy = Activator.CreateInstance(type, true);
                CopyFields(value, copy, map);
                return copy;
            }
            return Skip;
        }
    }
}
