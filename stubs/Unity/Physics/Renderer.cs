// Stand-in for the Unity engine API, written for this project (not Unity's code).
namespace UnityEngine
{
    /// <summary>
    /// Something drawn: nothing is, but its bounds, enabled flag and visibility to the main camera
    /// are real (PhysicsWorld.UpdateVisibility sends OnBecameVisible/OnBecameInvisible).
    /// </summary>
    public class Renderer : Component
    {
        private bool enabledValue = true;
        private Material materialValue;
        private int sortingLayerIDValue;
        private string sortingLayerNameValue = "Default";
        private int sortingOrderValue;

        public Renderer()
        {
            PhysicsWorld.renderers.Add(this);
        }

        /// <summary>A renderer's own switch: it sends no OnEnable/OnDisable.</summary>
        public bool enabled
        {
            get { return enabledValue; }
            set { enabledValue = value; }
        }

        public bool isVisible => PhysicsWorld.IsVisible(this);

        public Bounds bounds => LocalBoundsToWorld();

        public Material material
        {
            get { return materialValue; }
            set { materialValue = value; }
        }

        public Material sharedMaterial
        {
            get { return materialValue; }
            set { materialValue = value; }
        }

        public int sortingLayerID
        {
            get { return sortingLayerIDValue; }
            set { sortingLayerIDValue = value; }
        }

        public string sortingLayerName
        {
            get { return sortingLayerNameValue; }
            set { sortingLayerNameValue = value; }
        }

        public int sortingOrder
        {
            get { return sortingOrderValue; }
            set { sortingOrderValue = value; }
        }

        /// <summary>Whether there is anything to see; a sprite renderer needs a sprite.</summary>
        internal virtual bool HasContent => true;

        /// <summary>Local bounds around the pivot before the transform; a point for plain renderers.</summary>
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        private Bounds LocalBoundsToWorld()
        {
            Bounds local = LocalBounds;
            Vector3 c = local.center;
            Vector3 e = local.extents;
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < 4; i++)
            {
                Vector3 corner = new Vector3(c.x + ((i & 1) == 0 ? -e.x : e.x), c.y + ((i & 2) == 0 ? -e.y : e.y), 0f);
                Vector3 p = transform.TransformPoint(corner);
                min = new Vector2(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y));
                max = new Vector2(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y));
            }
            Vector2 center = (min + max) * 0.5f;
            Vector2 size = max - min;
            return new Bounds(new Vector3(center.x, center.y, transform.position.z), new Vector3(size.x, size.y, 0f));
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        private Color colorValue = Color.white;
        private bool flipXValue;
        private bool flipYValue;
        private Sprite spriteValue;

        public Color color
        {
            get { return colorValue; }
            set { colorValue = value; }
        }

        public bool flipX
        {
            get { return flipXValue; }
            set { flipXValue = value; }
        }

        public bool flipY
        {
            get { return flipYValue; }
            set { flipYValue = value; }
        }

        public Sprite sprite
        {
            get { return spriteValue; }
            set { spriteValue = value; }
        }

        internal override bool HasContent => spriteValue != null;

        /// <summary>The sprite's bounds, mirrored about the pivot by the flips.</summary>
        internal override Bounds LocalBounds
        {
            get
            {
                if (spriteValue == null)
                {
                    return base.LocalBounds;
                }
                Bounds b = spriteValue.bounds;
                Vector3 c = b.center;
                return new Bounds(new Vector3(flipXValue ? -c.x : c.x, flipYValue ? -c.y : c.y, c.z), b.size);
            }
        }
    }

    /// <summary>Only its type is used (a laser's line); it draws nothing.</summary>
    public sealed class LineRenderer : Renderer
    {
    }
}
