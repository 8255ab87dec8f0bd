// Stand-in for the Unity engine API, written for this project (not Unity's code).
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            T instance = (T)Activator.CreateInstance(typeof(T), true);
            instance.name = typeof(T).Name;
            World.Send(instance, "Awake");
            World.Send(instance, "OnEnable");
            return instance;
        }
    }
}
