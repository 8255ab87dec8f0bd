/*
 * Animates an elite's sprite through a small set of coroutine states. The closed idle loop plays
 * while closed. The open transition is followed by the open idle loop. The close transition plays
 * the open frames in reverse and then returns to the closed idle loop. StartAnimation keeps a
 * single animation coroutine running, and the isOpen flag is what ends each idle loop. A separate
 * color-flash coroutine briefly tints the renderer for armor and weakspot hits; ResetColor cancels
 * it. Every frame, Update bobs and tilts visualRoot, using the velocity last given through
 * SetVelocity.
 */
using System.Collections;
using UnityEngine;

public class EliteVisuals : MonoBehaviour
{
    [Header("Renderer")]
    [SerializeField] private SpriteRenderer bodyRenderer;
    [SerializeField] private Transform visualRoot;

    [Header("FPS")]
    [SerializeField] private float closedIdleFps = 6f;
    [SerializeField] private float openFps = 10f;
    [SerializeField] private float closeFps = 12f;
    [SerializeField] private float openIdleFps = 8f;

    [Header("Animations")]
    [SerializeField] private Sprite[] closedIdleFrames;
    [SerializeField] private Sprite[] openFrames;
    [SerializeField] private Sprite[] openIdleFrames;

    [Header("Hover Visual")]
    [SerializeField] private bool useVisualBob = true;
    [SerializeField] private float visualBobAmplitude = 0.015f;
    /// <summary>
    /// Cycles per second of the bob; 0.6 gives a period of about 1.67 seconds.
    /// </summary>
    [SerializeField] private float visualBobFrequency = 0.6f;

    [Header("Tilt")]
    [SerializeField] private bool useTilt = true;
    /// <summary>
    /// Degrees of tilt per unit of vertical speed, before the clamp to maxVisualTilt.
    /// </summary>
    [SerializeField] private float tiltByVerticalVelocity = 0.08f;
    [SerializeField] private float maxVisualTilt = 1.5f;
    [SerializeField] private float tiltSmoothing = 4f;

    [Header("Hit Feedback")]
    [SerializeField] private Color normalColor = Color.white;
    [SerializeField] private Color armorBlockedColor = new Color(0.55f, 0.65f, 0.8f, 1f);
    [SerializeField] private Color weakspotHitColor = new Color(1f, 0.2f, 0.1f, 1f);
    [SerializeField] private float flashDuration = 0.06f;

    /// <summary>
    /// Handle of the one running animation coroutine; StartAnimation stops it before starting the
    /// next one.
    /// </summary>
    private Coroutine animationRoutine;
    private Coroutine flashRoutine;

    private Vector2 currentVelocity;
    private Vector3 baseLocalPosition;
    private Quaternion baseLocalRotation;

    private float currentTiltZ;
    /// <summary>
    /// A random phase offset, so several elites do not bob in sync.
    /// </summary>
    private float randomSeed;
    /// <summary>
    /// Loop condition for both idle routines; the open transition sets it only after its last
    /// frame, and the close transition clears it before its first.
    /// </summary>
    private bool isOpen;

    private void Awake()
    {
        if (bodyRenderer == null)
            bodyRenderer = GetComponentInChildren<SpriteRenderer>(true);

        if (visualRoot == null && bodyRenderer != null)
            visualRoot = bodyRenderer.transform;

        // The rest pose that the bob offsets from and that the tilt-disabled branch restores.
        if (visualRoot != null)
        {
            baseLocalPosition = visualRoot.localPosition;
            baseLocalRotation = visualRoot.localRotation;
        }

        randomSeed = Random.Range(0f, 100f);

        SetClosed();
    }

    private void OnEnable()
    {
        // Each time the object is re-enabled, it restarts in the closed state with normal color.
        SetClosed();
    }

    private void Update()
    {
        ApplyAliveMotion();
    }

    /// <summary>
    /// Supplies the velocity used for tilt; nothing here reads the rigidbody, so the tilt only
    /// follows what callers pass in.
    /// </summary>
    public void SetVelocity(Vector2 velocity)
    {
        currentVelocity = velocity;
    }

    public void SetClosed()
    {
        isOpen = false;
        ResetColor();
        StartAnimation(ClosedIdleRoutine());
    }

    /// <summary>
    /// Cancels any running flash and replaces the current animation with the open transition. The
    /// optional callback fires once the last open frame has shown, before the open idle loop
    /// starts.
    /// </summary>
    public void PlayOpen(System.Action onFinished = null)
    {
        ResetColor();
        StartAnimation(OpenRoutine(onFinished));
    }

    /// <summary>
    /// Replaces the current animation with the reversed open frames; the callback fires after the
    /// last reversed frame, and the routine then switches to the closed idle loop.
    /// </summary>
    public void PlayClose(System.Action onFinished = null)
    {
        ResetColor();
        StartAnimation(CloseRoutine(onFinished));
    }

    public void PlayArmorBlockedFlash()
    {
        PlayColorFlash(armorBlockedColor);
    }

    public void PlayWeakspotHitFlash()
    {
        PlayColorFlash(weakspotHitColor);
    }

    public void ResetColor()
    {
        if (flashRoutine != null)
        {
            StopCoroutine(flashRoutine);
            flashRoutine = null;
        }

        if (bodyRenderer != null)
            bodyRenderer.color = normalColor;
    }

    /// <summary>
    /// Starting a new routine while another runs would let both write the sprite, so the previous
    /// one is stopped first.
    /// </summary>
    private void StartAnimation(IEnumerator routine)
    {
        if (animationRoutine != null)
            StopCoroutine(animationRoutine);

        animationRoutine = StartCoroutine(routine);
    }

    private IEnumerator ClosedIdleRoutine()
    {
        if (bodyRenderer == null)
            yield break;

        if (closedIdleFrames == null || closedIdleFrames.Length == 0)
            yield break;

        int index = 0;
        // FPS values below 1 are treated as 1, so frames never wait longer than one second; 6 FPS
        // gives about 0.167 seconds per frame.
        float delay = 1f / Mathf.Max(1f, closedIdleFps);

        while (!isOpen)
        {
            if (closedIdleFrames[index] != null)
                bodyRenderer.sprite = closedIdleFrames[index];

            // Wraps to 0 after the last frame, so the loop repeats; null frames keep the previous
            // sprite for their slot.
            index = (index + 1) % closedIdleFrames.Length;

            yield return new WaitForSeconds(delay);
        }
    }

    private IEnumerator OpenRoutine(System.Action onFinished)
    {
        // Without a renderer the callback still fires at once, but isOpen stays false.
        if (bodyRenderer == null)
        {
            onFinished?.Invoke();
            yield break;
        }

        if (openFrames != null && openFrames.Length > 0)
        {
            float delay = 1f / Mathf.Max(1f, openFps);

            for (int i = 0; i < openFrames.Length; i++)
            {
                if (openFrames[i] != null)
                    bodyRenderer.sprite = openFrames[i];

                yield return new WaitForSeconds(delay);
            }
        }

        // Set before the callback, so code run by onFinished sees the visuals as open.
        isOpen = true;

        onFinished?.Invoke();

        // Runs the open idle loop inside this coroutine, so stopping animationRoutine also stops
        // the idle loop.
        yield return OpenIdleRoutine();
    }

    private IEnumerator CloseRoutine(System.Action onFinished)
    {
        if (bodyRenderer == null)
        {
            onFinished?.Invoke();
            yield break;
        }

        // Cleared first so that, once closing starts, nothing treats the visuals as open.
        isOpen = false;

        if (openFrames != null && openFrames.Length > 0)
        {
            float delay = 1f / Mathf.Max(1f, closeFps);

            for (int i = openFrames.Length - 1; i >= 0; i--)
            {
                if (openFrames[i] != null)
                    bodyRenderer.sprite = openFrames[i];

                yield return new WaitForSeconds(delay);
            }
        }

        onFinished?.Invoke();

        // Hands off to the closed idle loop through StartAnimation, which also replaces the stored
        // coroutine handle.
        StartAnimation(ClosedIdleRoutine());
    }

    private IEnumerator OpenIdleRoutine()
    {
        if (bodyRenderer == null)
            yield break;

        if (openIdleFrames == null || openIdleFrames.Length == 0)
            yield break;

        int index = 0;
        float delay = 1f / Mathf.Max(1f, openIdleFps);

        while (isOpen)
        {
            if (openIdleFrames[index] != null)
                bodyRenderer.sprite = openIdleFrames[index];

            index = (index + 1) % openIdleFrames.Length;

            yield return new WaitForSeconds(delay);
        }
    }

    /// <summary>
    /// Rebuilds the local position from the rest pose each frame instead of adding to it, so the
    /// bob does not drift.
    /// </summary>
    private void ApplyAliveMotion()
    {
        if (visualRoot == null)
            return;

        float bobOffset = 0f;

        if (useVisualBob)
        {
            bobOffset = Mathf.Sin(
                (Time.time + randomSeed) *
                visualBobFrequency *
                Mathf.PI * 2f
            ) * visualBobAmplitude;
        }

        visualRoot.localPosition =
            baseLocalPosition + new Vector3(0f, bobOffset, 0f);

        if (!useTilt)
        {
            visualRoot.localRotation = baseLocalRotation;
            return;
        }

        // Upward motion tilts clockwise: a vertical speed of 10 gives -0.8 degrees, and -25 would
        // give 2, which the clamp cuts to 1.5.
        float targetTilt = Mathf.Clamp(
            -currentVelocity.y * tiltByVerticalVelocity,
            -maxVisualTilt,
            maxVisualTilt
        );

        // Moves a fraction deltaTime × tiltSmoothing of the remaining angle each frame, which
        // eases the tilt toward its target.
        currentTiltZ = Mathf.LerpAngle(
            currentTiltZ,
            targetTilt,
            Time.deltaTime * tiltSmoothing
        );

        visualRoot.localRotation =
            Quaternion.Euler(0f, 0f, currentTiltZ);
    }

    /// <summary>
    /// A new flash stops the old one, so rapid hits restart the timer instead of stacking color
    /// changes.
    /// </summary>
    private void PlayColorFlash(Color color)
    {
        if (flashRoutine != null)
            StopCoroutine(flashRoutine);

        flashRoutine = StartCoroutine(ColorFlashRoutine(color));
    }

    /// <summary>
    /// Shows the color for flashDuration seconds (0.06 by default), then restores normalColor and
    /// clears the handle so ResetColor has nothing to stop.
    /// </summary>
    private IEnumerator ColorFlashRoutine(Color color)
    {
        if (bodyRenderer == null)
            yield break;

        bodyRenderer.color = color;

        yield return new WaitForSeconds(flashDuration);

        bodyRenderer.color = normalColor;

        flashRoutine = null;
    }
}
