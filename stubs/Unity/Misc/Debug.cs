// Stand-in for the Unity engine API, written for this project (not Unity's code).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Prints each message as one line on standard output. Console.Out is read at call time,
    /// so a redirect by the host or a test takes effect at once. The context object is ignored.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message)
        {
            Write(string.Empty, message);
        }

        public static void Log(object message, Object context)
        {
            Write(string.Empty, message);
        }

        public static void LogWarning(object message)
        {
            Write("Warning: ", message);
        }

        public static void LogWarning(object message, Object context)
        {
            Write("Warning: ", message);
        }

        public static void LogError(object message)
        {
            Write("Error: ", message);
        }

        public static void LogError(object message, Object context)
        {
            Write("Error: ", message);
        }

        private static void Write(string prefix, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            text = text.Replace("\r\n", " | ").Replace("\n", " | ").Replace("\r", " | ");
            Console.Out.WriteLine(prefix + text);
        }
    }
}
