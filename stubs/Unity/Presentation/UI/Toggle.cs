// Stand-in for the Unity engine API, written for this project (not Unity's code).
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        [SerializeField] private bool m_IsOn;
        [SerializeField] private ToggleEvent m_OnValueChanged = new ToggleEvent();

        public ToggleEvent onValueChanged => m_OnValueChanged;

        /// <summary>Setting a new value calls onValueChanged with it.</summary>
        public bool isOn
        {
            get { return m_IsOn; }
            set
            {
                if (m_IsOn == value)
                {
                    return;
                }
                m_IsOn = value;
                m_OnValueChanged.Invoke(value);
            }
        }

        /// <summary>A click from the host: flips isOn when the toggle is interactable, active and enabled.</summary>
        internal bool Press()
        {
            if (!interactable || !isActiveAndEnabled)
            {
                return false;
            }
            isOn = !isOn;
            return true;
        }
    }
}
