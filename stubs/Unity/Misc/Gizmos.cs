// Stand-in for the Unity engine API, written for this project (not Unity's code).
namespace UnityEngine
{
    /// <summary>
    /// Editor drawing helpers. Nothing is drawn here; the color is only stored.
    /// </summary>
    public static class Gizmos
    {
        public static Color color { get; set; }

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }
    }
}
