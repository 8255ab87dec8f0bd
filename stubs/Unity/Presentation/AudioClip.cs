// Stand-in for the Unity engine API, written for this project (not Unity's code).
namespace UnityEngine
{
    /// <summary>An empty clip: it holds no sound.</summary>
    public sealed class AudioClip : Object
    {
    }
}
