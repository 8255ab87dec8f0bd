// Stand-in for the Unity engine API, written for this project (not Unity's code).
namespace UnityEngine
{
    /// <summary>A plane: points p with Dot(normal, p) + distance == 0.</summary>
    public struct Plane
    {
        internal Vector3 normal;
        internal float distance;

        internal Plane(Vector3 normal, float distance)
        {
            this.normal = normal;
            this.distance = distance;
        }
    }
}
