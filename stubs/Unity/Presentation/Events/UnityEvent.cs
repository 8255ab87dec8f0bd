// Stand-in for the Unity engine API, written for this project (not Unity's code).
using System;

namespace UnityEngine.Events
{
    /// <summary>
    /// Runtime listeners only, called in the order added; one that throws is logged and the rest still run.
    /// The listeners live in a delegate field, so Instantiate leaves a clone's event empty, as Unity does.
    /// </summary>
    [Serializable]
    public class UnityEvent
    {
        private UnityAction listeners;

        public void AddListener(UnityAction call)
        {
            listeners += call;
        }

        public void RemoveListener(UnityAction call)
        {
            listeners -= call;
        }

        public void RemoveAllListeners()
        {
            listeners = null;
        }

        public void Invoke()
        {
            if (listeners == null)
            {
                return;
            }
            foreach (UnityAction call in listeners.GetInvocationList())
            {
                try
                {
                    call();
                }
                catch (Exception e)
                {
                    World.LogException(e, call.Method.DeclaringType?.Name + "." + call.Method.Name);
                }
            }
        }
    }
}
