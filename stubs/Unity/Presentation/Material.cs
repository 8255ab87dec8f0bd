// Stand-in for the Unity engine API, written for this project (not Unity's code).
namespace UnityEngine
{
    /// <summary>A material asset; it holds nothing, since nothing is drawn.</summary>
    public class Material : Object
    {
    }
}
