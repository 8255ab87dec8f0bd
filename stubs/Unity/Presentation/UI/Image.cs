// Stand-in for the Unity engine API, written for this project (not Unity's code).
namespace UnityEngine.UI
{
    /// <summary>Stores the sprite and fill settings; nothing is drawn.</summary>
    public class Image : MaskableGraphic
    {
        /// <summary>
        /// Only Filled is named here; the default 0, Unity's Simple, has no name in this stub.
        /// </summary>
        public enum Type
        {
            Filled = 3
        }

        public enum FillMethod
        {
            Horizontal = 0
        }

        public enum OriginHorizontal
        {
            Left = 0
        }

        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Type m_Type;
        [SerializeField] private bool m_PreserveAspect;
        [SerializeField] private FillMethod m_FillMethod;
        [SerializeField] private float m_FillAmount = 1f;
        [SerializeField] private bool m_FillClockwise = true;
        [SerializeField] private int m_FillOrigin;

        public Sprite sprite
        {
            get { return m_Sprite; }
            set { m_Sprite = value; }
        }

        public Type type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        public bool preserveAspect
        {
            get { return m_PreserveAspect; }
            set { m_PreserveAspect = value; }
        }

        public FillMethod fillMethod
        {
            get { return m_FillMethod; }
            set { m_FillMethod = value; }
        }

        public float fillAmount
        {
            get { return m_FillAmount; }
            set { m_FillAmount = Mathf.Clamp01(value); }
        }

        public bool fillClockwise
        {
            get { return m_FillClockwise; }
            set { m_FillClockwise = value; }
        }

        public int fillOrigin
        {
            get { return m_FillOrigin; }
            set { m_FillOrigin = value; }
        }
    }
}
