// Stand-in for the Unity engine API, written for this project (not Unity's code).
using System;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public interface IPointerDownHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface IPointerExitHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public class PointerEventData
    {
        internal PointerEventData(int pointerId)
        {
            this.pointerId = pointerId;
        }

        public int pointerId { get; set; }
    }

    /// <summary>
    /// Sends a pointer event as the event system does: to the active, enabled handlers on the
    /// object, or on its nearest parent that has one.
    /// </summary>
    internal static class PointerEvents
    {
        /// <summary>The left mouse button's pointer id.</summary>
        private const int MousePointerId = -1;

        internal static bool Send<T>(GameObject target, Action<T, PointerEventData> handle)
        {
            for (Transform t = target.transform; !ReferenceEquals(t, null); t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy)
                {
                    return false;
                }
                T[] handlers = t.gameObject.components
                    .Where(c => !c.destroyed && c is T && (!(c is Behaviour b) || b.isActiveAndEnabled))
                    .Cast<T>()
                    .ToArray();
                if (handlers.Length > 0)
                {
                    PointerEventData data = new PointerEventData(MousePointerId);
                    foreach (T handler in handlers)
                    {
                        try
                        {
                            handle(handler, data);
                        }
                        catch (Exception e)
                        {
                            World.LogException(e, typeof(T).Name);
                        }
                    }
                    return true;
                }
            }
            return false;
        }
    }
}
