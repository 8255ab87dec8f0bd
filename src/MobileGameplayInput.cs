/*
 * Holds static touch input shared by every caller: hold counters for up and down, and a one-shot
 * ultimate request. Buttons add and remove holds and raise the request, while readers poll
 * VerticalAxis or consume the press. Any instance resets all of this state on awake, enable,
 * disable and focus loss.
 */
using UnityEngine;

/// <summary>
/// Ручной мобильный input для плеера и ультимейта.
/// Если удерживаются обе кнопки, вертикальный ввод = 0.
/// </summary>
public sealed class MobileGameplayInput : MonoBehaviour
{
    /// <summary>
    /// These are counters rather than flags, so when several buttons or pointers hold the same
    /// direction, it stops only when the last one lets go.
    /// </summary>
    private static int upHoldCount;
    private static int downHoldCount;
    private static bool ultimatePressed;

    /// <summary>
    /// Возвращает -1 / 0 / 1.
    /// </summary>
    public static float VerticalAxis
    {
        get
        {
            bool up = upHoldCount > 0;
            bool down = downHoldCount > 0;

            // Neither button held also gives 0.
            if (up == down)
                return 0f;

            return up ? 1f : -1f;
        }
    }

    public static bool IsUpHeld
    {
        get { return upHoldCount > 0; }
    }

    public static bool IsDownHeld
    {
        get { return downHoldCount > 0; }
    }

    private void Awake()
    {
        ResetAll();
    }

    private void OnEnable()
    {
        ResetAll();
    }

    private void OnDisable()
    {
        ResetAll();
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus)
            ResetAll();
    }

    public static void AddVerticalHold(int direction)
    {
        if (direction > 0)
        {
            upHoldCount++;
            return;
        }

        if (direction < 0)
            downHoldCount++;
    }

    public static void RemoveVerticalHold(int direction)
    {
        if (direction > 0)
        {
            // The count is clamped at zero, so a release that arrives after ResetAll cannot make
            // it negative.
            upHoldCount = Mathf.Max(0, upHoldCount - 1);
            return;
        }

        if (direction < 0)
            downHoldCount = Mathf.Max(0, downHoldCount - 1);
    }

    public static void RequestUltimate()
    {
        ultimatePressed = true;
    }

    public static bool ConsumeUltimatePress()
    {
        // Reading clears the flag, so only the first caller to consume a request sees it.
        if (!ultimatePressed)
            return false;

        ultimatePressed = false;
        return true;
    }

    public static void ResetAll()
    {
        upHoldCount = 0;
        downHoldCount = 0;
        ultimatePressed = false;
    }
}
