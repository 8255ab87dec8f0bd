// Stand-in for the Unity engine API, written for this project (not Unity's code).
namespace UnityEngine
{
    public struct Bounds
    {
        private Vector3 centerValue;
        private Vector3 extentsValue;

        public Bounds(Vector3 center, Vector3 size)
        {
            centerValue = center;
            extentsValue = size * 0.5f;
        }

        public Vector3 center => centerValue;
        public Vector3 extents => extentsValue;
        public Vector3 size => extentsValue * 2f;
        public Vector3 min => centerValue - extentsValue;
        public Vector3 max => centerValue + extentsValue;
    }
}
