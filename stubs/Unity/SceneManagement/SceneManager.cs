// Stand-in for the Unity engine API, written for this project (not Unity's code).
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
    }

    /// <summary>LoadScene takes effect at the end of the frame through the builder the host registered.</summary>
    public static class SceneManager
    {
        public static Scene GetActiveScene()
        {
            return new Scene { buildIndex = World.activeScene };
        }

        public static void LoadScene(int sceneBuildIndex)
        {
            World.pendingScene = sceneBuildIndex;
        }
    }
}
