// Stand-in for the Unity engine API, written for this project (not Unity's code).
namespace UnityEngine
{
    public struct ContactPoint2D
    {
        internal Vector2 pointValue;
        internal Vector2 normalValue;

        public Vector2 point => pointValue;

        /// <summary>Points from the other collider towards the one receiving the message.</summary>
        public Vector2 normal => normalValue;
    }

    /// <summary>What a collision message tells one side about the other (one contact point).</summary>
    public class Collision2D
    {
        private readonly Collider2D otherCollider;
        private readonly Rigidbody2D otherBody;
        private readonly ContactPoint2D contact;

        internal Collision2D(Collider2D otherCollider, Rigidbody2D otherBody, Vector2 point, Vector2 normal)
        {
            this.otherCollider = otherCollider;
            this.otherBody = otherBody;
            contact = new ContactPoint2D { pointValue = point, normalValue = normal };
        }

        /// <summary>The other side's body object when it has one, else its collider's object.</summary>
        public GameObject gameObject => otherBody != null ? otherBody.gameObject : otherCollider.gameObject;

        public Transform transform => otherBody != null ? otherBody.transform : otherCollider.transform;

        public int contactCount => 1;

        public ContactPoint2D GetContact(int index)
        {
            if (index != 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(index));
            }
            return contact;
        }
    }

    public struct RaycastHit2D
    {
        internal Collider2D colliderValue;

        public Collider2D collider => colliderValue;
    }

    /// <summary>Queries over the live colliders, and pairs told to ignore each other.</summary>
    public static class Physics2D
    {
        /// <summary>Every layer but Ignore Raycast (2), as Unity's default query mask.</summary>
        private const int DefaultRaycastLayers = ~(1 << 2);

        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore)
        {
            PhysicsWorld.SetIgnored(collider1, collider2, ignore);
        }

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius)
        {
            return OverlapCircleAll(point, radius, DefaultRaycastLayers);
        }

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask)
        {
            return PhysicsWorld.OverlapCircle(point, radius, layerMask);
        }

        /// <summary>The nearest collider along the ray (triggers too; one holding the origin is hit at 0).</summary>
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask)
        {
            return new RaycastHit2D { colliderValue = PhysicsWorld.Raycast(origin, direction.normalized, distance, layerMask) };
        }
    }
}
