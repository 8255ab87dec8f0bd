// Stand-in for the Unity engine API, written for this project (not Unity's code).
using System;

namespace UnityEngine
{
    /// <summary>
    /// A camera looking along +Z. Orthographic by default (size 5, 16:9, 1080 pixels high); it sees
    /// the rectangle of half height orthographicSize and half width orthographicSize * aspect.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        private const float PerspectiveFieldOfView = 60f;
        private bool orthographicValue = true;
        private float orthographicSizeValue = 5f;
        private float aspectValue = 16f / 9f;
        private int pixelHeightValue = 1080;

        public Camera()
        {
            PhysicsWorld.cameras.Add(this);
        }

        /// <summary>The first enabled, active camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera cam in PhysicsWorld.cameras)
                {
                    if (!cam.destroyed && cam.enabledValue && cam.gameObject.CompareTag("MainCamera") && cam.gameObject.IsLive)
                    {
                        return cam;
                    }
                }
                return null;
            }
        }

        public bool orthographic
        {
            get { return orthographicValue; }
            set { orthographicValue = value; }
        }

        public float orthographicSize
        {
            get { return orthographicSizeValue; }
            set { orthographicSizeValue = value; }
        }

        /// <summary>Width over height.</summary>
        public float aspect
        {
            get { return aspectValue; }
            set { aspectValue = value; }
        }

        public int pixelHeight => pixelHeightValue;

        /// <summary>Viewport (0..1, 0..1, distance along the view) to world.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float halfHeight = orthographicValue
                ? orthographicSizeValue
                : position.z * (float)Math.Tan(PerspectiveFieldOfView * 0.5f * Mathf.Deg2Rad);
            float halfWidth = halfHeight * aspectValue;
            Vector3 p = transform.position;
            return new Vector3(p.x + (position.x * 2f - 1f) * halfWidth, p.y + (position.y * 2f - 1f) * halfHeight, p.z + position.z);
        }

        /// <summary>The world rectangle the camera shows (its orthographic size is used either way).</summary>
        internal void ViewRect(out Vector2 min, out Vector2 max)
        {
            Vector3 p = transform.position;
            Vector2 half = new Vector2(orthographicSizeValue * aspectValue, orthographicSizeValue);
            min = new Vector2(p.x, p.y) - half;
            max = new Vector2(p.x, p.y) + half;
        }
    }

    /// <summary>Frustum planes of a camera are the four sides of its view rectangle.</summary>
    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            camera.ViewRect(out Vector2 min, out Vector2 max);
            return new[]
            {
                new Plane(new Vector3(1f, 0f, 0f), -min.x),
                new Plane(new Vector3(-1f, 0f, 0f), max.x),
                new Plane(new Vector3(0f, 1f, 0f), -min.y),
                new Plane(new Vector3(0f, -1f, 0f), max.y)
            };
        }

        /// <summary>True unless the box lies wholly outside one of the planes.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center;
            Vector3 e = bounds.extents;
            foreach (Plane plane in planes)
            {
                Vector3 n = plane.normal;
                float reach = Math.Abs(n.x) * e.x + Math.Abs(n.y) * e.y + Math.Abs(n.z) * e.z;
                if (n.x * c.x + n.y * c.y + n.z * c.z + reach + plane.distance < 0f)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
