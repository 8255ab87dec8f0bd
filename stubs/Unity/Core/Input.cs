// Stand-in for the Unity engine API, written for this project (not Unity's code).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Keys pressed by the host are down for one frame; the Vertical axis holds the host's value.</summary>
    public static class Input
    {
        private static HashSet<KeyCode> pending = new HashSet<KeyCode>();
        private static HashSet<KeyCode> down = new HashSet<KeyCode>();
        internal static float vertical;

        public static bool GetKeyDown(KeyCode key)
        {
            return down.Contains(key);
        }

        public static float GetAxisRaw(string axisName)
        {
            return axisName == "Vertical" ? vertical : 0f;
        }

        internal static void Press(KeyCode key)
        {
            pending.Add(key);
        }

        internal static void BeginFrame()
        {
            down = pending;
            pending = new HashSet<KeyCode>();
        }

        internal static void Reset()
        {
            pending.Clear();
            down.Clear();
            vertical = 0f;
        }
    }
}
