// Stand-in for the Unity engine API, written for this project (not Unity's code).
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick => m_OnClick;

        /// <summary>A click from the host: calls onClick when the button is interactable, active and enabled.</summary>
        internal bool Press()
        {
            if (!interactable || !isActiveAndEnabled)
            {
                return false;
            }
            m_OnClick.Invoke();
            return true;
        }
    }
}
