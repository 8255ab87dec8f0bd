// Stand-in for the Unity engine API, written for this project (not Unity's code).
namespace UnityEngine
{
    /// <summary>
    /// Operating system languages the game tells apart, with Unity's numeric values.
    /// </summary>
    public enum SystemLanguage
    {
        English = 10,
        Russian = 30,
        Unknown = 42
    }
}
