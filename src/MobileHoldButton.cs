/*
 * An on-screen hold button that feeds its direction into the shared input counters. It adds one
 * hold for each pointer that presses it and removes that hold on pointer up, on exit when enabled,
 * on disable or on focus loss. A set of pointer ids pairs each press with exactly one release.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Кнопка для удержания. На телефоне работает через touch,
/// в Editor/WebGL/ПК можно тестировать мышью.
/// </summary>
public sealed class MobileHoldButton : MonoBehaviour,
    IPointerDownHandler,
    IPointerUpHandler,
    IPointerExitHandler
{
    public enum HoldDirection
    {
        /// <summary>
        /// These values are the signs passed to AddVerticalHold and RemoveVerticalHold, so the cast
        /// gives +1 for up and -1 for down.
        /// </summary>
        Up = 1,
        Down = -1
    }

    [Header("Direction")]
    [SerializeField] private HoldDirection direction = HoldDirection.Up;

    [Header("Behaviour")]
    [Tooltip("Если палец/мышь ушли за пределы кнопки, удержание прекращается.")]
    [SerializeField] private bool releaseOnPointerExit = true;

    private readonly HashSet<int> activePointerIds = new HashSet<int>();

    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData == null)
            return;

        // A pointer that is already tracked is not counted a second time.
        if (!activePointerIds.Add(eventData.pointerId))
            return;

        MobileGameplayInput.AddVerticalHold((int)direction);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        ReleasePointer(eventData);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (!releaseOnPointerExit)
            return;

        ReleasePointer(eventData);
    }

    private void OnDisable()
    {
        ReleaseAllPointers();
    }

    /// <summary>
    /// Losing focus resets the shared counters, and no pointer-up may follow for the held touches,
    /// so they are released here too.
    /// </summary>
    private void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus)
            ReleaseAllPointers();
    }

    private void ReleasePointer(PointerEventData eventData)
    {
        if (eventData == null)
            return;

        // Untracked pointers are ignored, so an exit followed by an up for the same pointer
        // removes the hold only once.
        if (!activePointerIds.Remove(eventData.pointerId))
            return;

        MobileGameplayInput.RemoveVerticalHold((int)direction);
    }

    private void ReleaseAllPointers()
    {
        // One removal is made for each tracked pointer. If the shared counter is already zero, the
        // clamp in RemoveVerticalHold keeps it there.
        int count = activePointerIds.Count;

        for (int i = 0; i < count; i++)
            MobileGameplayInput.RemoveVerticalHold((int)direction);

        activePointerIds.Clear();
    }
}
