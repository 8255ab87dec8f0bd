// Stand-in for the Unity engine API, written for this project (not Unity's code).
namespace UnityEngine
{
    /// <summary>
    /// A 2D collider in world space: its offset goes through the transform, its size is scaled by
    /// the transform's scale. A plain Collider2D (added by RequireComponent) is a point.
    /// </summary>
    public class Collider2D : Behaviour
    {
        private bool isTriggerValue;
        private Vector2 offsetValue;

        public Collider2D()
        {
            PhysicsWorld.colliders.Add(this);
        }

        public bool isTrigger
        {
            get { return isTriggerValue; }
            set { isTriggerValue = value; }
        }

        public Vector2 offset
        {
            get { return offsetValue; }
            set { offsetValue = value; }
        }

        /// <summary>The first Rigidbody2D on this object or its parents.</summary>
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>(true);

        public Bounds bounds
        {
            get
            {
                Shape2D s = GetShape();
                Vector2 c = (s.min + s.max) * 0.5f;
                Vector2 size = s.max - s.min;
                return new Bounds(new Vector3(c.x, c.y, transform.position.z), new Vector3(size.x, size.y, 0f));
            }
        }

        /// <summary>The point of the shape nearest to the position (the position itself when inside).</summary>
        public Vector2 ClosestPoint(Vector2 position)
        {
            return GetShape().ClosestPoint(position);
        }

        internal Vector2 WorldCenter => transform.TransformPoint(new Vector3(offsetValue.x, offsetValue.y, 0f));

        internal virtual Shape2D GetShape()
        {
            return Shape2D.Box(WorldCenter, WorldCenter);
        }
    }

    public sealed class BoxCollider2D : Collider2D
    {
        private Vector2 sizeValue = new Vector2(1f, 1f);

        public Vector2 size
        {
            get { return sizeValue; }
            set { sizeValue = value; }
        }

        /// <summary>The world box around the four transformed corners (rotation gives its enclosing box).</summary>
        internal override Shape2D GetShape()
        {
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < 4; i++)
            {
                float x = offset.x + sizeValue.x * ((i & 1) == 0 ? -0.5f : 0.5f);
                float y = offset.y + sizeValue.y * ((i & 2) == 0 ? -0.5f : 0.5f);
                Vector3 p = transform.TransformPoint(new Vector3(x, y, 0f));
                min = new Vector2(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y));
                max = new Vector2(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y));
            }
            return Shape2D.Box(min, max);
        }
    }

    public sealed class CircleCollider2D : Collider2D
    {
        private float radiusValue = 0.5f;

        public float radius
        {
            get { return radiusValue; }
            set { radiusValue = value; }
        }

        /// <summary>The radius grows with the larger of the X and Y scales, as Unity's does.</summary>
        internal override Shape2D GetShape()
        {
            Vector3 scale = transform.lossyScale;
            float r = radiusValue * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y));
            return Shape2D.Circle(WorldCenter, r);
        }
    }
}
