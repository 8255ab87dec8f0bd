// Stand-in for the Unity engine API, written for this project (not Unity's code).
using System;

namespace UnityEngine.Serialization
{
    /// <summary>
    /// An earlier name of a serialized field; JsonUtility also accepts it when reading.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true, Inherited = false)]
    public class FormerlySerializedAsAttribute : Attribute
    {
        private readonly string m_oldName;

        public FormerlySerializedAsAttribute(string oldName)
        {
            m_oldName = oldName;
        }

        public string oldName
        {
            get { return m_oldName; }
        }
    }
}
