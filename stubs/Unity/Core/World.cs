// Stand-in for the Unity engine API, written for this project (not Unity's code).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The running world: objects, message dispatch, activation, destruction and the frame loop.</summary>
    internal static class World
    {
        private static long sequence;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static List<MonoBehaviour> sortedBehaviours;
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly List<KeyValuePair<Object, float>> timedDestroys = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();
        internal static int suspendLifecycle;
        internal static int frameCount;
        internal static int activeScene;
        internal static int pendingScene = -1;
        internal static readonly Dictionary<int, Action> sceneBuilders = new Dictionary<int, Action>();

        internal static long NextSequence()
        {
            return ++sequence;
        }

        internal static void Register(GameObject go)
        {
            objects.Add(go);
        }

        /// <summary>The object and all its descendants, depth first in sibling order.</summary>
        internal static IEnumerable<GameObject> Hierarchy(GameObject root)
        {
            yield return root;
            foreach (Transform child in root.transform.children.ToList())
            {
                foreach (GameObject go in Hierarchy(child.gameObject))
                {
                    yield return go;
                }
            }
        }

        /// <summary>Every scene object (not destroyed, not an asset), in hierarchy order.</summary>
        internal static IEnumerable<GameObject> SceneObjects()
        {
            foreach (GameObject root in objects.Where(g => !g.destroyed && ReferenceEquals(g.transform.parentValue, null) && !g.isAssetRoot).ToList())
            {
                foreach (GameObject go in Hierarchy(root))
                {
                    yield return go;
                }
            }
        }

        internal static IEnumerable<GameObject> LiveObjects()
        {
            return SceneObjects().Where(g => g.activeInHierarchy);
        }

        internal static IEnumerable<T> FindAll<T>(bool includeInactive) where T : Object
        {
            IEnumerable<GameObject> source = includeInactive ? SceneObjects() : LiveObjects();
            if (typeof(T) == typeof(GameObject))
            {
                return source.Cast<T>();
            }
            return source.SelectMany(g => g.components).Where(c => !c.destroyed).OfType<T>();
        }

        // ---- messages ----

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (methodCache.TryGetValue((type, name), out MethodInfo cached))
            {
                return cached;
            }
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(Object) && found == null; t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && !m.IsGenericMethod);
            }
            methodCache[(type, name)] = found;
            return found;
        }

        internal static object Send(object target, string message, params object[] args)
        {
            MethodInfo method = FindMethod(target.GetType(), message);
            if (method == null || method.GetParameters().Length != args.Length)
            {
                return null;
            }
            try
            {
                object result = method.Invoke(target, args);
                if (result is IEnumerator routine && target is MonoBehaviour mb)
                {
                    mb.StartCoroutine(routine);
                }
                return result;
            }
            catch (TargetInvocationException e)
            {
                LogException(e.InnerException ?? e, target.GetType().Name + "." + message);
                return null;
            }
        }

        internal static void LogException(Exception e, string where)
        {
            string first = (e.StackTrace ?? string.Empty).Split('\n').FirstOrDefault()?.Trim();
            Console.Out.WriteLine("Exception in " + where + ": " + e.GetType().Name + ": " + e.Message.Replace("\n", " | ") + " " + first);
        }

        /// <summary>Sends a message to every live behaviour, like Unity's application messages.</summary>
        internal static void Broadcast(string message, params object[] args)
        {
            foreach (MonoBehaviour mb in Sorted().Where(b => !b.destroyed && b.gameObject.IsLive))
            {
                Send(mb, message, args);
            }
        }

        // ---- lifecycle ----

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                behaviours.Add(mb);
                sortedBehaviours = null;
            }
            if (suspendLifecycle == 0 && c.gameObject.IsLive)
            {
                Awaken(c);
            }
        }

        private static void Awaken(Component c)
        {
            if (!c.awoken)
            {
                c.awoken = true;
                Send(c, "Awake");
            }
            if (!c.destroyed && c is Behaviour b && b.enabledValue && c.gameObject.IsLive)
            {
                Send(c, "OnEnable");
            }
        }

        internal static void BehaviourEnabledChanged(Behaviour b)
        {
            if (suspendLifecycle > 0 || !b.gameObject.IsLive)
            {
                return;
            }
            if (b.enabledValue)
            {
                Awaken(b);
            }
            else
            {
                Send(b, "OnDisable");
            }
        }

        internal static void ApplyActivationChanges(List<GameObject> affected, bool[] before)
        {
            for (int i = 0; i < affected.Count; i++)
            {
                GameObject go = affected[i];
                bool now = go.IsLive;
                if (now == before[i] || go.destroyed)
                {
                    continue;
                }
                foreach (Component c in go.components.ToList())
                {
                    if (c.destroyed)
                    {
                        continue;
                    }
                    if (now)
                    {
                        Awaken(c);
                    }
                    else
                    {
                        if (c is Behaviour b && b.enabledValue && c.awoken)
                        {
                            Send(c, "OnDisable");
                        }
                        if (c is MonoBehaviour mb)
                        {
                            StopAll(mb);
                        }
                    }
                }
            }
        }

        internal static void ActivateClone(GameObject root)
        {
            foreach (GameObject go in Hierarchy(root).ToList())
            {
                if (!go.IsLive)
                {
                    continue;
                }
                foreach (Component c in go.components.ToList())
                {
                    if (!c.destroyed && go.IsLive)
                    {
                        Awaken(c);
                    }
                }
            }
        }

        internal static void Reparent(Transform t, Transform newParent)
        {
            List<GameObject> affected = Hierarchy(t.gameObject).ToList();
            bool[] before = affected.Select(g => g.IsLive).ToArray();
            if (!ReferenceEquals(t.parentValue, null))
            {
                t.parentValue.children.Remove(t);
            }
            t.parentValue = newParent;
            if (!ReferenceEquals(newParent, null))
            {
                newParent.children.Add(t);
            }
            ApplyActivationChanges(affected, before);
        }

        private static void StopAll(MonoBehaviour mb)
        {
            foreach (Coroutine c in mb.coroutines.ToList())
            {
                c.Stop();
            }
            mb.coroutines.Clear();
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (delay <= 0f)
            {
                if (!obj.destroyQueued)
                {
                    obj.destroyQueued = true;
                    destroyQueue.Add(obj);
                }
            }
            else
            {
                timedDestroys.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed)
            {
                return;
            }
            if (obj is GameObject go)
            {
                List<GameObject> all = Hierarchy(go).ToList();
                foreach (GameObject g in all.Where(x => x.IsLive))
                {
                    foreach (Behaviour b in g.components.OfType<Behaviour>().Where(b => b.enabledValue && b.awoken && !b.destroyed).ToList())
                    {
                        Send(b, "OnDisable");
                    }
                }
                foreach (GameObject g in all)
                {
                    foreach (Component c in g.components.Where(c => c.awoken && !c.destroyed).ToList())
                    {
                        Send(c, "OnDestroy");
                    }
                }
                foreach (GameObject g in all)
                {
                    foreach (Component c in g.components)
                    {
                        Forget(c);
                    }
                    g.destroyed = true;
                    objects.Remove(g);
                }
                if (!ReferenceEquals(go.transform.parentValue, null))
                {
                    go.transform.parentValue.children.Remove(go.transform);
                }
            }
            else if (obj is Component c)
            {
                if (c is Transform)
                {
                    // A Transform is skipped silently here, while Unity refuses with an error that
                    // Transforms cannot be destroyed.
                    return;
                }
                if (c is Behaviour b && b.enabledValue && b.awoken && c.gameObject.IsLive)
                {
                    Send(c, "OnDisable");
                }
                if (c.awoken)
                {
                    Send(c, "OnDestroy");
                }
                Forget(c);
                c.gameObject.components.Remove(c);
            }
            else
            {
                // Sends only OnDestroy, while Unity also calls OnDisable on a ScriptableObject as
                // it is destroyed.
                Send(obj, "OnDestroy");
                obj.destroyed = true;
            }
        }

        private static void Forget(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                StopAll(mb);
                behaviours.Remove(mb);
                sortedBehaviours = null;
            }
            c.destroyed = true;
        }

        private static void ProcessDestroys()
        {
            for (int i = timedDestroys.Count - 1; i >= 0; i--)
            {
                if (timedDestroys[i].Value <= Time.time)
                {
                    QueueDestroy(timedDestroys[i].Key, 0f);
                    timedDestroys.RemoveAt(i);
                }
            }
            while (destroyQueue.Count > 0)
            {
                List<Object> batch = destroyQueue.ToList();
                destroyQueue.Clear();
                foreach (Object obj in batch)
                {
                    DestroyNow(obj);
                }
            }
        }

        // ---- frame loop ----

        private static List<MonoBehaviour> Sorted()
        {
            if (sortedBehaviours == null)
            {
                // Behaviours that share an execution order run in creation order here, while Unity
                // guarantees no order between them.
                sortedBehaviours = behaviours
                    .OrderBy(b => (b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order) ?? 0)
                    .ThenBy(b => b.sequence)
                    .ToList();
            }
            return sortedBehaviours;
        }

        private static bool Runs(MonoBehaviour b)
        {
            return !b.destroyed && b.enabledValue && b.gameObject.IsLive;
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour b in Sorted().ToList())
            {
                if (!b.started && Runs(b))
                {
                    b.started = true;
                    Send(b, "Start");
                }
            }
        }

        private static void Dispatch(string message)
        {
            foreach (MonoBehaviour b in Sorted().ToList())
            {
                if (b.started && Runs(b) && FindMethod(b.GetType(), message) != null)
                {
                    Send(b, message);
                }
            }
        }

        private static void ResumeCoroutines()
        {
            foreach (MonoBehaviour b in Sorted().ToList())
            {
                foreach (Coroutine c in b.coroutines.ToList())
                {
                    if (!b.destroyed && c.Ready())
                    {
                        c.Step();
                    }
                }
            }
        }

        internal static void Frame()
        {
            // A Destroy made between frames (by the host) belongs to the frame that just ended.
            ProcessDestroys();
            frameCount++;
            Time.BeginFrame();
            Input.BeginFrame();
            RunStarts();
            while (Time.fixedTimeValue + Time.fixedDeltaTime <= Time.timeValue + 0.00001f)
            {
                Time.fixedTimeValue += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                Dispatch("FixedUpdate");
                PhysicsWorld.Step();
                Time.inFixedStep = false;
            }
            RunStarts();
            Dispatch("Update");
            ResumeCoroutines();
            Dispatch("LateUpdate");
            PhysicsWorld.UpdateVisibility();
            ProcessDestroys();
            if (pendingScene >= 0)
            {
                int index = pendingScene;
                pendingScene = -1;
                LoadSceneNow(index);
            }
        }

        internal static void LoadSceneNow(int index)
        {
            foreach (GameObject root in objects.Where(g => !g.destroyed && !g.isAssetRoot && ReferenceEquals(g.transform.parentValue, null) && !g.dontDestroyOnLoad).ToList())
            {
                DestroyNow(root);
            }
            destroyQueue.RemoveAll(o => o.destroyed);
            timedDestroys.RemoveAll(p => p.Key.destroyed);
            activeScene = index;
            if (sceneBuilders.TryGetValue(index, out Action builder))
            {
                builder();
            }
        }

        internal static void Clear()
        {
            foreach (GameObject root in objects.Where(g => !g.destroyed && ReferenceEquals(g.transform.parentValue, null)).ToList())
            {
                DestroyNow(root);
            }
            objects.Clear();
            behaviours.Clear();
            sortedBehaviours = null;
            destroyQueue.Clear();
            timedDestroys.Clear();
            pendingScene = -1;
            activeScene = 0;
            frameCount = 0;
            suspendLifecycle = 0;
        }
    }
}
