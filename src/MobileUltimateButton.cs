/*
 * Turns a press of an on-screen button into a one-shot ultimate request and ignores presses that
 * land within a short cooldown.
 */
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Кнопка ультимейта. Нажатие вызывает одноразовый запрос ульты.
/// </summary>
public sealed class MobileUltimateButton : MonoBehaviour,
    IPointerDownHandler
{
    [Tooltip("Защита от случайного двойного нажатия в один момент.")]
    [SerializeField]
    [Min(0f)]
    private float pressCooldown = 0.08f;

    private float nextAllowedPressTime;

    public void OnPointerDown(PointerEventData eventData)
    {
        // Unscaled time keeps the cooldown running even while the time scale is zero.
        if (Time.unscaledTime < nextAllowedPressTime)
            return;

        nextAllowedPressTime = Time.unscaledTime + pressCooldown;
        MobileGameplayInput.RequestUltimate();
    }
}
