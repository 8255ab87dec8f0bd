/*
 * Drives the mini-boss sprite through three animations: a looping idle per phase, a timed laser
 * charge, and a one-shot phase transition that flashes the body color. All three share
 * animationRoutine, so starting one stops whichever was running, and a stopped routine never calls
 * its onFinished callback. Charge and transition leave their last frame on screen; only
 * SetPhase1IdleImmediate or SetPhase2IdleImmediate restart the idle loop. Every Update also bobs
 * and tilts a separate visual root, with tilt driven by the velocity callers push in through
 * SetVelocity.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Визуальный слой мини-босса:
/// - 6 FPS для idle-анимации;
/// - 10 FPS для charge и мигания между фазами;
/// - лёгкое живое покачивание и наклон корпуса.
/// </summary>
public class MiniBossVisuals : MonoBehaviour
{
    [Header("Renderer")]
    [SerializeField] private SpriteRenderer bodyRenderer;
    [SerializeField] private Transform visualRoot;

    [Header("Main Animations")]
    [SerializeField] private Sprite[] phase1IdleFrames;
    [SerializeField] private Sprite[] phase1LaserChargeFrames;
    [SerializeField] private Sprite[] phase2IdleFrames;
    [SerializeField] private Sprite[] phase2LaserChargeFrames;
    [SerializeField] private Sprite[] phaseTransitionFrames;

    [Header("Animation FPS")]
    [SerializeField] private float idleFps = 6f;
    [SerializeField] private float chargeFps = 10f;
    [SerializeField] private float transitionFps = 10f;

    [Header("Optional extra visuals")]
    [SerializeField] private GameObject phase2OverlayObject;
    [SerializeField] private GameObject smokeRoot;

    [Header("Hover Visual")]
    [SerializeField] private bool useVisualBob = true;
    [SerializeField] private float visualBobAmplitude = 0.03f;
    [SerializeField] private float visualBobFrequency = 0.55f;

    [Header("Tilt")]
    [SerializeField] private bool useTilt = true;
    [SerializeField] private float tiltByVerticalVelocity = 0.08f;
    [SerializeField] private float maxTilt = 2.0f;
    [SerializeField] private float tiltSmoothing = 4f;

    [Header("Flash")]
    [SerializeField] private Color normalColor = Color.white;
    [SerializeField] private Color phaseChangeFlashColor = new Color(1f, 0.35f, 0.35f, 1f);

    /// <summary>
    /// Holds the single running animation coroutine, whether idle, charge or transition.
    /// </summary>
    private Coroutine animationRoutine;
    private Coroutine flashRoutine;

    private bool isPhase2;
    /// <summary>
    /// Cleared by the charge and transition routines so that an idle loop still running exits on
    /// its next frame.
    /// </summary>
    private bool idleLoopActive;

    private Vector3 baseLocalPosition;
    /// <summary>
    /// Captured once in Awake; bob and tilt are applied as offsets from these values, so they do
    /// not accumulate.
    /// </summary>
    private Quaternion baseLocalRotation;

    private Vector2 currentVelocity;
    private float currentTilt;
    /// <summary>
    /// Random phase offset for the bob so that separate instances do not move in step.
    /// </summary>
    private float randomSeed;

    private void Awake()
    {
        if (bodyRenderer == null)
        {
            bodyRenderer = GetComponent<SpriteRenderer>();
        }

        if (visualRoot == null)
        {
            visualRoot = transform;
        }

        baseLocalPosition = visualRoot.localPosition;
        baseLocalRotation = visualRoot.localRotation;

        randomSeed = Random.Range(0f, 100f);

        // Starts the phase 1 idle loop and hides the phase 2 overlay and smoke, so the boss begins
        // in its phase 1 look.
        SetPhase1IdleImmediate();
        SetPhase2DamageState(false);
    }

    private void OnEnable()
    {
        ResetColor();
    }

    private void Update()
    {
        ApplyAliveMotion();
    }

    public void SetVelocity(Vector2 velocity)
    {
        currentVelocity = velocity;
    }

    public void SetPhase1IdleImmediate()
    {
        isPhase2 = false;
        // Resetting the color stops any flash in progress, so the new idle loop is not left
        // tinted.
        ResetColor();
        StartIdleLoop();
    }

    public void SetPhase2IdleImmediate()
    {
        isPhase2 = true;
        ResetColor();
        StartIdleLoop();
    }

    public void SetPhase2DamageState(bool enabled)
    {
        if (phase2OverlayObject != null)
        {
            phase2OverlayObject.SetActive(enabled);
        }

        if (smokeRoot != null)
        {
            smokeRoot.SetActive(enabled);
        }
    }

    public void PlayPhaseTransition(System.Action onFinished = null)
    {
        if (animationRoutine != null)
        {
            StopCoroutine(animationRoutine);
        }

        animationRoutine = StartCoroutine(PhaseTransitionRoutine(onFinished));
    }

    public void PlayLaserCharge(
        bool usePhase2Charge,
        float duration,
        System.Action onFinished = null
    )
    {
        if (animationRoutine != null)
        {
            StopCoroutine(animationRoutine);
        }

        animationRoutine = StartCoroutine(
            LaserChargeRoutine(
                usePhase2Charge,
                duration,
                onFinished
            )
        );
    }

    public void ResetColor()
    {
        if (flashRoutine != null)
        {
            StopCoroutine(flashRoutine);
            flashRoutine = null;
        }

        if (bodyRenderer != null)
        {
            bodyRenderer.color = normalColor;
        }
    }

    private void StartIdleLoop()
    {
        if (animationRoutine != null)
        {
            StopCoroutine(animationRoutine);
        }

        animationRoutine = StartCoroutine(IdleLoopRoutine());
    }

    private IEnumerator IdleLoopRoutine()
    {
        idleLoopActive = true;

        Sprite[] frames = isPhase2
            ? phase2IdleFrames
            : phase1IdleFrames;

        if (frames == null || frames.Length == 0 || bodyRenderer == null)
        {
            yield break;
        }

        int index = 0;
        // Fps values below 1 are treated as 1, so the delay is at most one second. At the default
        // 6 fps each idle frame shows for about 0.167 s.
        float delay = 1f / Mathf.Max(1f, idleFps);

        while (idleLoopActive)
        {
            if (frames[index] != null)
            {
                bodyRenderer.sprite = frames[index];
            }

            index = (index + 1) % frames.Length;

            // Null frames are skipped but still use up their time slot.
            yield return new WaitForSeconds(delay);
        }
    }

    private IEnumerator LaserChargeRoutine(
        bool usePhase2Charge,
        float duration,
        System.Action onFinished
    )
    {
        idleLoopActive = false;

        Sprite[] frames = usePhase2Charge
            ? phase2LaserChargeFrames
            : phase1LaserChargeFrames;

        if (frames == null || frames.Length == 0 || bodyRenderer == null)
        {
            onFinished?.Invoke();
            yield break;
        }

        float startTime = Time.time;
        float delay = 1f / Mathf.Max(1f, chargeFps);
        int index = 0;

        // Time is checked before each frame, so a duration of 1 s at 10 fps shows about ten frames
        // and can overrun by up to one frame delay. A duration of zero or less shows no frames and
        // calls onFinished at once, inside the call that started the routine.
        while (Time.time < startTime + duration)
        {
            if (frames[index] != null)
            {
                bodyRenderer.sprite = frames[index];
            }

            index = (index + 1) % frames.Length;

            yield return new WaitForSeconds(delay);
        }

        onFinished?.Invoke();
    }

    private IEnumerator PhaseTransitionRoutine(System.Action onFinished)
    {
        idleLoopActive = false;

        if (phaseTransitionFrames != null &&
            phaseTransitionFrames.Length > 0 &&
            bodyRenderer != null)
        {
            float delay = 1f / Mathf.Max(1f, transitionFps);

            for (int i = 0; i < phaseTransitionFrames.Length; i++)
            {
                if (phaseTransitionFrames[i] != null)
                {
                    bodyRenderer.sprite = phaseTransitionFrames[i];
                }

                // Flashes on frames 0, 2, 4 and so on. Each flash lasts 0.06 s, shorter than the
                // 0.1 s frame delay at 10 fps, so the color returns to normal between flashes.
                if (i % 2 == 0)
                {
                    StartFlash(phaseChangeFlashColor);
                }

                yield return new WaitForSeconds(delay);
            }
        }

        onFinished?.Invoke();
    }

    private void StartFlash(Color color)
    {
        if (flashRoutine != null)
        {
            StopCoroutine(flashRoutine);
        }

        flashRoutine = StartCoroutine(FlashRoutine(color));
    }

    private IEnumerator FlashRoutine(Color color)
    {
        if (bodyRenderer == null)
        {
            yield break;
        }

        bodyRenderer.color = color;

        yield return new WaitForSeconds(0.06f);

        bodyRenderer.color = normalColor;

        // Cleared here so that ResetColor and StartFlash know no flash is pending.
        flashRoutine = null;
    }

    private void ApplyAliveMotion()
    {
        // Motion is applied only when visualRoot is a separate transform; when it falls back to
        // this object's own transform, nothing is moved.
        if (visualRoot == null || visualRoot == transform)
        {
            return;
        }

        float bobOffset = 0f;

        if (useVisualBob)
        {
            // Sine offset in local units. With the defaults of amplitude 0.03 and 0.55 cycles per
            // second, one full bob takes about 1.8 s.
            bobOffset =
                Mathf.Sin(
                    (Time.time + randomSeed) *
                    visualBobFrequency *
                    Mathf.PI *
                    2f
                ) *
                visualBobAmplitude;
        }

        visualRoot.localPosition =
            baseLocalPosition + new Vector3(0f, bobOffset, 0f);

        if (!useTilt)
        {
            visualRoot.localRotation = baseLocalRotation;
            return;
        }

        // Upward velocity tilts in the negative direction around z. For example, a vertical
        // velocity of 10 with factor 0.08 gives −0.8 degrees, and the result is capped at ±maxTilt
        // degrees.
        float targetTilt =
            Mathf.Clamp(
                -currentVelocity.y * tiltByVerticalVelocity,
                -maxTilt,
                maxTilt
            );

        // Each frame the tilt moves a fraction deltaTime × tiltSmoothing of the way toward the
        // target, so at 60 fps with smoothing 4 about 7% of the remaining gap closes per frame.
        currentTilt =
            Mathf.LerpAngle(
                currentTilt,
                targetTilt,
                Time.deltaTime * tiltSmoothing
            );

        visualRoot.localRotation =
            baseLocalRotation * Quaternion.Euler(0f, 0f, currentTilt);
    }
}
