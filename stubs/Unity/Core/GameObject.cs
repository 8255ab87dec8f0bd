// Stand-in for the Unity engine API, written for this project (not Unity's code).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        internal bool dontDestroyOnLoad;
        internal bool isAssetRoot;
        internal long sequence;
        private string tagValue = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            sequence = World.NextSequence();
            World.Register(this);
            AddComponentInternal(typeof(Transform));
        }

        internal GameObject(string name, Type transformType)
        {
            this.name = name;
            sequence = World.NextSequence();
            World.Register(this);
            AddComponentInternal(transformType);
        }

        public Transform transform => (Transform)components[0];

        /// <summary>
        /// Any int is kept here, while Unity only accepts layers 0 to 31 and reports an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }

        public string tag
        {
            get { return tagValue; }
            // Any string is stored here, unlike Unity, which throws when the tag is not defined in
            // the project.
            set { tagValue = value; }
        }

        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !activeSelfValue)
                {
                    return false;
                }
                Transform parent = transform.parent;
                return ReferenceEquals(parent, null) || parent.gameObject.activeInHierarchy;
            }
        }

        /// <summary>True for prefab assets and their children: they take no part in the running world.</summary>
        internal bool IsAsset
        {
            get
            {
                for (Transform t = transform; !ReferenceEquals(t, null); t = t.parent)
                {
                    if (t.gameObject.isAssetRoot)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>Active in the running world (not an asset, active in hierarchy).</summary>
        internal bool IsLive => activeInHierarchy && !IsAsset;

        internal bool CompareTag(string tag)
        {
            return tagValue == tag;
        }

        public void SetActive(bool value)
        {
            if (activeSelfValue == value)
            {
                return;
            }
            List<GameObject> affected = World.Hierarchy(this).ToList();
            bool[] before = affected.Select(g => g.IsLive).ToArray();
            activeSelfValue = value;
            World.ApplyActivationChanges(affected, before);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponentInternal(typeof(T));
        }

        internal Component AddComponentInternal(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type needed in new[] { require.m_Type0, require.m_Type1 })
                {
                    if (needed != null && !components.Any(c => needed.IsInstanceOfType(c)))
                    {
                        AddComponentInternal(needed);
                    }
                }
            }
            Component component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            components.Add(component);
            World.ComponentAdded(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return transform.GetComponent<T>();
        }

        public Component GetComponent(string type)
        {
            return components.FirstOrDefault(c => !c.destroyed && c.GetType().Name == type);
        }

        public T GetComponentInChildren<T>()
        {
            return transform.GetComponentInChildren<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return transform.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return transform.GetComponentsInChildren<T>(includeInactive);
        }

        internal IEnumerable<T> GetComponentsInParentInternal<T>()
        {
            for (Transform t = transform; !ReferenceEquals(t, null); t = t.parent)
            {
                foreach (T found in t.gameObject.components.Where(c => !c.destroyed && (!(c is Behaviour b) || b.enabledValue)).OfType<T>())
                {
                    yield return found;
                }
            }
        }

        public static GameObject Find(string name)
        {
            // The name is compared whole, so a name containing '/' never matches here, whereas
            // Unity treats such a name as a path through the hierarchy.
            return World.LiveObjects().FirstOrDefault(g => g.name == name);
        }

        public static GameObject FindGameObjectWithTag(string tag)
        {
            // An undefined tag simply finds nothing here, whereas Unity throws.
            return World.LiveObjects().FirstOrDefault(g => g.CompareTag(tag));
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            return World.LiveObjects().Where(g => g.CompareTag(tag)).ToArray();
        }
    }
}
