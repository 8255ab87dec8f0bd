// Stand-in for the Unity engine API, written for this project (not Unity's code).
namespace UnityEngine
{
    /// <summary>A sprite's size and pivot in world units; nothing is drawn.</summary>
    public sealed class Sprite : Object
    {
        internal Texture2D texture;
        private Bounds boundsValue;

        private Sprite()
        {
        }

        /// <summary>The bounds are centred so that the pivot (0..1 of the rect) sits at the origin.</summary>
        public Bounds bounds => boundsValue;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            Vector3 size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
            Vector3 center = new Vector3((0.5f - pivot.x) * size.x, (0.5f - pivot.y) * size.y, 0f);
            return new Sprite { texture = texture, boundsValue = new Bounds(center, size) };
        }
    }
}
