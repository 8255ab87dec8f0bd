// Stand-in for the Unity engine API, written for this project (not Unity's code).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Position, Z rotation and scale of an object in its hierarchy.</summary>
    public class Transform : Component
    {
        internal Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPositionValue;
        private Quaternion localRotationValue = Quaternion.identity;
        private Vector3 localScaleValue = Vector3.one;

        public Vector3 localPosition
        {
            get { return localPositionValue; }
            set { localPositionValue = value; }
        }

        public Quaternion localRotation
        {
            get { return localRotationValue; }
            set { localRotationValue = value; }
        }

        public Vector3 localScale
        {
            get { return localScaleValue; }
            set { localScaleValue = value; }
        }

        /// <summary>
        /// Write only here, while Unity's property can also be read.
        /// </summary>
        public Vector3 localEulerAngles
        {
            set { localRotationValue = Quaternion.Euler(value.x, value.y, value.z); }
        }

        public Transform parent => parentValue;

        public Transform root
        {
            get
            {
                Transform t = this;
                while (!ReferenceEquals(t.parentValue, null))
                {
                    t = t.parentValue;
                }
                return t;
            }
        }

        public int childCount => children.Count;

        public Vector3 position
        {
            get { return ReferenceEquals(parentValue, null) ? localPositionValue : parentValue.TransformPoint(localPositionValue); }
            set { localPositionValue = ReferenceEquals(parentValue, null) ? value : parentValue.InverseTransformPointInternal(value); }
        }

        public Quaternion rotation
        {
            get { return ReferenceEquals(parentValue, null) ? localRotationValue : parentValue.rotation * localRotationValue; }
            set { localRotationValue = ReferenceEquals(parentValue, null) ? value : Inverse(parentValue.rotation) * value; }
        }

        /// <summary>
        /// Multiplies scales per axis and ignores rotation, while Unity's value accounts for
        /// rotated parents.
        /// </summary>
        public Vector3 lossyScale
        {
            get
            {
                if (ReferenceEquals(parentValue, null))
                {
                    return localScaleValue;
                }
                Vector3 p = parentValue.lossyScale;
                return new Vector3(p.x * localScaleValue.x, p.y * localScaleValue.y, p.z * localScaleValue.z);
            }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 scaled = new Vector3(point.x * localScaleValue.x, point.y * localScaleValue.y, point.z * localScaleValue.z);
            Vector3 v = localPositionValue + localRotationValue * scaled;
            return ReferenceEquals(parentValue, null) ? v : parentValue.TransformPoint(v);
        }

        internal Vector3 InverseTransformPointInternal(Vector3 point)
        {
            Vector3 v = ReferenceEquals(parentValue, null) ? point : parentValue.InverseTransformPointInternal(point);
            v = Inverse(localRotationValue) * (v - localPositionValue);
            return new Vector3(Div(v.x, localScaleValue.x), Div(v.y, localScaleValue.y), Div(v.z, localScaleValue.z));
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            localRotationValue = localRotationValue * Quaternion.Euler(xAngle, yAngle, zAngle);
        }

        public void SetParent(Transform parent)
        {
            SetParent(parent, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            World.Reparent(this, parent);
            if (worldPositionStays)
            {
                Vector3 parentScale = ReferenceEquals(parent, null) ? Vector3.one : parent.lossyScale;
                localScaleValue = new Vector3(Div(worldScale.x, parentScale.x), Div(worldScale.y, parentScale.y), Div(worldScale.z, parentScale.z));
                rotation = worldRotation;
                position = worldPosition;
            }
        }

        public Transform GetChild(int index)
        {
            // An index out of range throws the list's ArgumentOutOfRangeException, while Unity
            // throws a UnityException.
            return children[index];
        }

        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                current = current.children.Find(c => !c.destroyed && c.gameObject.name == part);
                if (ReferenceEquals(current, null))
                {
                    return null;
                }
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; !ReferenceEquals(t, null); t = t.parentValue)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }
            return false;
        }

        private static Quaternion Inverse(Quaternion q)
        {
            q.x = -q.x;
            q.y = -q.y;
            q.z = -q.z;
            return q;
        }

        private static float Div(float a, float b)
        {
            return b == 0f ? 0f : a / b;
        }
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// A plain stored value with no link to localPosition or anchors, unlike Unity, where
        /// setting it moves the transform.
        /// </summary>
        public Vector2 anchoredPosition { get; set; }
    }
}
