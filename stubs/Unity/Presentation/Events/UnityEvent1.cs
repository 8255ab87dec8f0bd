// Stand-in for the Unity engine API, written for this project (not Unity's code).
using System;

namespace UnityEngine.Events
{
    /// <summary>The one-argument event; listeners behave as in UnityEvent.</summary>
    [Serializable]
    public class UnityEvent<T0>
    {
        private UnityAction<T0> listeners;

        public void AddListener(UnityAction<T0> call)
        {
            listeners += call;
        }

        public void RemoveListener(UnityAction<T0> call)
        {
            listeners -= call;
        }

        public void Invoke(T0 arg0)
        {
            if (listeners == null)
            {
                return;
            }
            foreach (UnityAction<T0> call in listeners.GetInvocationList())
            {
                try
                {
                    call(arg0);
                }
                catch (Exception e)
                {
                    World.LogException(e, call.Method.DeclaringType?.Name + "." + call.Method.Name);
                }
            }
        }
    }
}
