// Stand-in for the Unity engine API, written for this project (not Unity's code).
namespace UnityEngine
{
    public enum RigidbodyType2D
    {
        Dynamic = 0,
        Kinematic = 1,
        Static = 2
    }

    /// <summary>
    /// A 2D body: PhysicsWorld moves it by its velocity each fixed step. Position and rotation
    /// are read from and written to the transform, so the two never drift apart.
    /// </summary>
    public sealed class Rigidbody2D : Component
    {
        private Vector2 velocityValue;
        private float angularVelocityValue;
        private float gravityScaleValue = 1f;
        private RigidbodyType2D bodyTypeValue = RigidbodyType2D.Dynamic;
        private bool simulatedValue = true;
        private bool freezeRotationValue;

        public Rigidbody2D()
        {
            PhysicsWorld.bodies.Add(this);
        }

        public Vector2 velocity
        {
            get { return velocityValue; }
            set { velocityValue = value; }
        }

        /// <summary>Degrees per second about Z.</summary>
        public float angularVelocity
        {
            get { return angularVelocityValue; }
            set { angularVelocityValue = value; }
        }

        public float gravityScale
        {
            get { return gravityScaleValue; }
            set { gravityScaleValue = value; }
        }

        public RigidbodyType2D bodyType
        {
            get { return bodyTypeValue; }
            set { bodyTypeValue = value; }
        }

        /// <summary>A body that is not simulated, and its colliders, take no part in physics.</summary>
        public bool simulated
        {
            get { return simulatedValue; }
            set { simulatedValue = value; }
        }

        public bool freezeRotation
        {
            get { return freezeRotationValue; }
            set { freezeRotationValue = value; }
        }

        public Vector2 position
        {
            get { return transform.position; }
            set { transform.position = new Vector3(value.x, value.y, transform.position.z); }
        }

        /// <summary>Z rotation in degrees.</summary>
        public float rotation
        {
            get { return transform.rotation.eulerAngles.z; }
            set { transform.rotation = Quaternion.Euler(0f, 0f, value); }
        }

        public Vector2 worldCenterOfMass => transform.position;

        /// <summary>One fixed step: gravity for dynamic bodies, then velocity and spin.</summary>
        internal void Integrate(float dt)
        {
            if (bodyTypeValue == RigidbodyType2D.Static)
            {
                return;
            }
            if (bodyTypeValue == RigidbodyType2D.Dynamic)
            {
                velocityValue = velocityValue + PhysicsWorld.Gravity * (gravityScaleValue * dt);
            }
            if (velocityValue.x != 0f || velocityValue.y != 0f)
            {
                position = position + velocityValue * dt;
            }
            if (angularVelocityValue != 0f && !freezeRotationValue)
            {
                rotation = rotation + angularVelocityValue * dt;
            }
        }
    }

    /// <summary>The 3D body: only its type is used (to tell that an object has one).</summary>
    public sealed class Rigidbody : Component
    {
    }
}
