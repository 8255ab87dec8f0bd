// Stand-in for the Unity engine API, written for this project (not Unity's code).
namespace UnityEngine
{
    /// <summary>
    /// The keys the game reads, with Unity's numeric values.
    /// </summary>
    public enum KeyCode
    {
        Escape = 27,
        Space = 32,
        Alpha0 = 48,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        K = 107,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290
    }
}
