// Stand-in for the Unity engine API, written for this project (not Unity's code).
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        internal static bool quitRequested;

        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        /// <summary>$GAME_DATA_DIR when set, else a folder under the user's home.</summary>
        public static string persistentDataPath
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("GAME_DATA_DIR");
                if (string.IsNullOrEmpty(dir))
                {
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "side-shooter");
                }
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static SystemLanguage systemLanguage => SystemLanguage.English;

        public static void Quit()
        {
            World.Broadcast("OnApplicationQuit");
            PlayerPrefs.Save();
            quitRequested = true;
        }
    }
}
