/*
 * Shows and hides a panel made of a dimmer and a window: it fades their CanvasGroup alphas and
 * moves the window's scale and anchored position between an opened pose and a closed pose derived
 * from it. Open and Close each start one coroutine, kept in _animationRoutine, and any new
 * transition first stops the running one. IsOpen changes as soon as a transition starts, while
 * IsAnimating stays true until the coroutine finishes. The Immediate variants jump straight to the
 * end state. Timing uses unscaled time, so the animations still run while Time.timeScale is zero.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class StarbornUIPanel : MonoBehaviour
{
    [Header("Hierarchy")]
    [Tooltip("Полноэкранный объект, содержащий Dimmer и Window.")]
    [SerializeField] private GameObject screenRoot;
    [SerializeField] private CanvasGroup dimmerCanvasGroup;
    [SerializeField] private Button dimmerButton;
    [SerializeField] private RectTransform window;
    [SerializeField] private CanvasGroup windowCanvasGroup;

    [Header("Behaviour")]
    [SerializeField] private bool startClosed = true;
    [SerializeField] private bool closeOnDimmerClick = true;

    [Header("Open Animation")]
    [Range(0f, 1f)]
    [SerializeField] private float dimmerTargetAlpha = 0.72f;
    [Min(0.01f)]
    [SerializeField] private float openDuration = 0.18f;
    [Range(0.8f, 1f)]
    [SerializeField] private float closedScale = 0.96f;
    [SerializeField] private Vector2 closedOffset = new Vector2(0f, -18f);

    [Header("Close Animation")]
    [Min(0.01f)]
    [SerializeField] private float closeDuration = 0.13f;

    [Header("Events")]
    [SerializeField] private UnityEvent onOpened;
    [SerializeField] private UnityEvent onClosed;

    /// <summary>
    /// Opened pose is captured once in Awake. The closed pose is derived from it: opened scale
    /// (1,1,1) times closedScale 0.96 gives 0.96, and opened position (0,0) plus closedOffset gives
    /// (0,-18).
    /// </summary>
    private Vector3 _openedScale;
    private Vector2 _openedPosition;
    /// <summary>
    /// Non-null only while a transition runs. The coroutine clears it at its end, and
    /// StopCurrentAnimation clears it on interruption.
    /// </summary>
    private Coroutine _animationRoutine;

    public bool IsOpen { get; private set; }
    public bool IsAnimating => _animationRoutine != null;

    /// <summary>
    /// Editor callback that fills screenRoot with the first child when the component is added or
    /// reset.
    /// </summary>
    private void Reset()
    {
        if (transform.childCount > 0)
            screenRoot = transform.GetChild(0).gameObject;
    }

    private void Awake()
    {
        if (window != null)
        {
            // Must run before CloseImmediate below, which shrinks and offsets the window;
            // otherwise the closed pose would be stored as the opened one.
            _openedScale = window.localScale;
            _openedPosition = window.anchoredPosition;
        }

        if (dimmerButton != null)
            dimmerButton.onClick.AddListener(HandleDimmerClicked);

        // Sets the initial state without animation and without firing onOpened or onClosed.
        if (startClosed)
            CloseImmediate();
        else
            OpenImmediate();
    }

    private void OnDestroy()
    {
        if (dimmerButton != null)
            dimmerButton.onClick.RemoveListener(HandleDimmerClicked);
    }

    public void Open()
    {
        // Returns only when the panel is already fully open. During a close it reverses, and
        // during an open it restarts from the closed pose.
        if (IsOpen && !IsAnimating)
            return;

        StopCurrentAnimation();

        if (screenRoot != null)
            screenRoot.SetActive(true);

        IsOpen = true;
        _animationRoutine = StartCoroutine(OpenRoutine());
    }

    public void Close()
    {
        // Returns only when fully closed. A repeated Close restarts from the current values, so
        // the window does not jump.
        if (!IsOpen && !IsAnimating)
            return;

        StopCurrentAnimation();
        IsOpen = false;
        _animationRoutine = StartCoroutine(CloseRoutine());
    }

    public void Toggle()
    {
        // IsOpen holds the target state, so toggling mid-animation reverses the current direction.
        if (IsOpen)
            Close();
        else
            Open();
    }

    public void OpenImmediate()
    {
        StopCurrentAnimation();

        if (screenRoot != null)
            screenRoot.SetActive(true);

        IsOpen = true;
        SetDimmerAlpha(dimmerTargetAlpha);
        SetWindowAlpha(1f);

        if (window != null)
        {
            window.localScale = _openedScale;
            window.anchoredPosition = _openedPosition;
        }

        SetInteractionState(true);
    }

    public void CloseImmediate()
    {
        StopCurrentAnimation();
        IsOpen = false;
        SetDimmerAlpha(0f);
        SetWindowAlpha(0f);
        SetInteractionState(false);

        if (window != null)
        {
            window.localScale = _openedScale * closedScale;
            window.anchoredPosition = _openedPosition + closedOffset;
        }

        if (screenRoot != null)
            screenRoot.SetActive(false);
    }

    /// <summary>
    /// Always starts from zero alpha and the closed pose, so an open that interrupts a close snaps
    /// to hidden first.
    /// </summary>
    private IEnumerator OpenRoutine()
    {
        SetInteractionState(false);
        SetDimmerAlpha(0f);
        SetWindowAlpha(0f);

        Vector3 startScale = _openedScale * closedScale;
        Vector2 startPosition = _openedPosition + closedOffset;

        if (window != null)
        {
            window.localScale = startScale;
            window.anchoredPosition = startPosition;
        }

        float elapsed = 0f;
        while (elapsed < openDuration)
        {
            // At 60 fps the default 0.18 s open takes about 11 frames. The dimmer follows progress
            // linearly, while the window uses the eased value.
            elapsed += Time.unscaledDeltaTime;
            float progress = Mathf.Clamp01(elapsed / openDuration);
            float eased = EaseOutCubic(progress);

            SetDimmerAlpha(Mathf.Lerp(0f, dimmerTargetAlpha, progress));
            SetWindowAlpha(eased);

            if (window != null)
            {
                window.localScale = Vector3.LerpUnclamped(startScale, _openedScale, eased);
                window.anchoredPosition = Vector2.LerpUnclamped(startPosition, _openedPosition, eased);
            }

            yield return null;
        }

        // Snaps to exact end values regardless of how large the last frame step was.
        SetDimmerAlpha(dimmerTargetAlpha);
        SetWindowAlpha(1f);

        if (window != null)
        {
            window.localScale = _openedScale;
            window.anchoredPosition = _openedPosition;
        }

        SetInteractionState(true);
        // Cleared before onOpened fires, so handlers see IsAnimating as false and can call Close
        // or Open directly.
        _animationRoutine = null;
        onOpened?.Invoke();
    }

    private IEnumerator CloseRoutine()
    {
        SetInteractionState(false);

        // Starts from the current values so it can smoothly take over from an interrupted open.
        // The fallbacks cover missing components.
        float startDimmerAlpha = dimmerCanvasGroup != null ? dimmerCanvasGroup.alpha : dimmerTargetAlpha;
        float startWindowAlpha = windowCanvasGroup != null ? windowCanvasGroup.alpha : 1f;
        Vector3 startScale = window != null ? window.localScale : _openedScale;
        Vector2 startPosition = window != null ? window.anchoredPosition : _openedPosition;
        Vector3 targetScale = _openedScale * closedScale;
        Vector2 targetPosition = _openedPosition + closedOffset;

        float elapsed = 0f;
        while (elapsed < closeDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float progress = Mathf.Clamp01(elapsed / closeDuration);
            // Ease-in: at progress 0.5 the eased value is 0.125, so the window stays mostly
            // visible and then drops out.
            float eased = EaseInCubic(progress);

            SetDimmerAlpha(Mathf.Lerp(startDimmerAlpha, 0f, progress));
            SetWindowAlpha(Mathf.Lerp(startWindowAlpha, 0f, eased));

            if (window != null)
            {
                window.localScale = Vector3.LerpUnclamped(startScale, targetScale, eased);
                window.anchoredPosition = Vector2.LerpUnclamped(startPosition, targetPosition, eased);
            }

            yield return null;
        }

        SetDimmerAlpha(0f);
        SetWindowAlpha(0f);

        if (window != null)
        {
            window.localScale = targetScale;
            window.anchoredPosition = targetPosition;
        }

        if (screenRoot != null)
            screenRoot.SetActive(false);

        _animationRoutine = null;
        onClosed?.Invoke();
    }

    private void HandleDimmerClicked()
    {
        if (closeOnDimmerClick)
            Close();
    }

    /// <summary>
    /// Called with false at the start of each animation and with true only when an open completes,
    /// so clicks, including dimmer clicks, are ignored during motion.
    /// </summary>
    private void SetInteractionState(bool active)
    {
        if (dimmerCanvasGroup != null)
        {
            dimmerCanvasGroup.interactable = active;
            dimmerCanvasGroup.blocksRaycasts = active;
        }

        if (windowCanvasGroup != null)
        {
            windowCanvasGroup.interactable = active;
            windowCanvasGroup.blocksRaycasts = active;
        }
    }

    private void SetDimmerAlpha(float value)
    {
        if (dimmerCanvasGroup != null)
            dimmerCanvasGroup.alpha = value;
    }

    private void SetWindowAlpha(float value)
    {
        if (windowCanvasGroup != null)
            windowCanvasGroup.alpha = value;
    }

    /// <summary>
    /// Stopping skips the rest of the routine, so an interrupted transition fires no event and
    /// leaves interaction disabled.
    /// </summary>
    private void StopCurrentAnimation()
    {
        if (_animationRoutine == null)
            return;

        StopCoroutine(_animationRoutine);
        _animationRoutine = null;
    }

    private static float EaseOutCubic(float value)
    {
        // Maps 0 to 0 and 1 to 1; at 0.5 it returns 1 - 0.125 = 0.875.
        return 1f - Mathf.Pow(1f - value, 3f);
    }

    private static float EaseInCubic(float value)
    {
        return value * value * value;
    }
}
