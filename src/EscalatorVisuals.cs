/*
 * Drives the sprite look of an escalator that starts closed and can be switched open. SetClosed
 * shows a static sprite, while PlayTransform plays a one-shot frame sequence, may spawn a
 * shockwave and punch the visual root's scale, and then loops idle frames while open. Three
 * coroutine handles track the transform, idle and punch animations, and each start stops the
 * previous handle of its kind. EnsureInitialized must run before any renderer or root access, so
 * every entry point calls it first. The isOpen flag is what keeps the idle loop alive.
 */
using System.Collections;
using UnityEngine;

public class EscalatorVisuals : MonoBehaviour
{
    [Header("Renderer")]
    [SerializeField] private SpriteRenderer bodyRenderer;
    /// <summary>
    /// Scaled by the punch; if left empty, EnsureInitialized finds it.
    /// </summary>
    [SerializeField] private Transform visualRoot;

    [Header("Sprites")]
    [SerializeField] private Sprite closedSprite;
    /// <summary>
    /// Played once in order; a null entry keeps the previous sprite for that frame's duration.
    /// </summary>
    [SerializeField] private Sprite[] transformFrames;
    [SerializeField] private Sprite[] openIdleFrames;

    [Header("Animation Settings")]
    [SerializeField] private float transformFps = 12f;
    [SerializeField] private float openIdleFps = 8f;

    [Header("Transform Punch")]
    [SerializeField] private bool useTransformPunch = true;
    /// <summary>
    /// Multiplier applied to the base scale at the punch peak: a base of (1,1,1) peaks at
    /// (1.08,1.08,1.08).
    /// </summary>
    [SerializeField] private float punchScale = 1.08f;
    [SerializeField] private float punchUpTime = 0.06f;
    [SerializeField] private float punchDownTime = 0.10f;
    [SerializeField] private float shockwaveScale = 1f;

    [Header("Shockwave Optional")]
    [SerializeField] private ShockwaveFX shockwavePrefab;

    [Header("Debug")]
    [SerializeField] private bool debugLogs = false;

    private Coroutine transformRoutine;
    private Coroutine openIdleRoutine;
    private Coroutine punchRoutine;

    /// <summary>
    /// Captured once during initialization; SetClosed and the end of the punch return the root to
    /// it.
    /// </summary>
    private Vector3 visualRootBaseScale = Vector3.one;

    /// <summary>
    /// Set true only when the transform sequence completes; OpenIdleRoutine loops only while it
    /// stays true.
    /// </summary>
    private bool isOpen;
    private bool initialized;

    /// <summary>
    /// Awake and OnEnable both run on first activation, so SetClosed runs twice; each run resets to
    /// the same closed state.
    /// </summary>
    private void Awake()
    {
        EnsureInitialized();
        SetClosed();
    }

    private void OnEnable()
    {
        EnsureInitialized();
        SetClosed();
    }

    private void OnDisable()
    {
        StopAllVisualRoutines();
    }

    /// <summary>
    /// Resolves the renderer and root once. An Inspector assignment wins, then the child path
    /// VisualRoot/BodySprite, then any SpriteRenderer among children including inactive ones. The
    /// root falls back to the renderer's parent, or to the renderer itself when it has no parent.
    /// The initialized flag is never cleared, so the base scale is read only on the first call.
    /// </summary>
    private void EnsureInitialized()
    {
        if (initialized) return;

        if (bodyRenderer == null)
        {
            Transform bodyTransform = transform.Find("VisualRoot/BodySprite");

            if (bodyTransform != null)
            {
                bodyRenderer = bodyTransform.GetComponent<SpriteRenderer>();
            }

            if (bodyRenderer == null)
            {
                bodyRenderer = GetComponentInChildren<SpriteRenderer>(true);
            }
        }

        if (visualRoot == null)
        {
            Transform root = transform.Find("VisualRoot");

            if (root != null)
            {
                visualRoot = root;
            }
            else if (bodyRenderer != null)
            {
                visualRoot = bodyRenderer.transform.parent != null
                    ? bodyRenderer.transform.parent
                    : bodyRenderer.transform;
            }
        }

        if (visualRoot != null)
        {
            visualRootBaseScale = visualRoot.localScale;

            // A near-zero axis would make the base scale, and every punch built from it, flatten
            // the sprite, so the scale is replaced with one on all axes.
            if (Mathf.Abs(visualRootBaseScale.x) < 0.0001f ||
                Mathf.Abs(visualRootBaseScale.y) < 0.0001f ||
                Mathf.Abs(visualRootBaseScale.z) < 0.0001f)
            {
                visualRootBaseScale = Vector3.one;
                visualRoot.localScale = visualRootBaseScale;
            }
        }

        if (bodyRenderer != null)
        {
            // The children search can return a renderer on an inactive object, so it is forced
            // active here.
            bodyRenderer.gameObject.SetActive(true);
            bodyRenderer.enabled = true;
        }

        initialized = true;

        if (debugLogs)
        {
            Debug.Log(
                $"[EscalatorVisuals] Initialized. Renderer={(bodyRenderer != null ? bodyRenderer.name : "NULL")}, " +
                $"VisualRoot={(visualRoot != null ? visualRoot.name : "NULL")}, BaseScale={visualRootBaseScale}",
                this
            );
        }
    }

    /// <summary>
    /// Cancels every animation, restores the base scale, shows closedSprite if set and resets the
    /// tint to white. A missing closedSprite leaves whatever sprite was showing.
    /// </summary>
    public void SetClosed()
    {
        EnsureInitialized();

        isOpen = false;

        StopAllVisualRoutines();

        if (visualRoot != null)
        {
            visualRoot.localScale = visualRootBaseScale;
        }

        if (bodyRenderer != null)
        {
            bodyRenderer.gameObject.SetActive(true);
            bodyRenderer.enabled = true;

            if (closedSprite != null)
            {
                bodyRenderer.sprite = closedSprite;
            }

            bodyRenderer.color = Color.white;
        }
        else
        {
            Debug.LogWarning(
                "[EscalatorVisuals] Body SpriteRenderer was not found. Assign BodySprite manually in the Inspector.",
                this
            );
        }
    }

    /// <summary>
    /// Calling this mid-sequence restarts from the first transform frame. A running punch is left
    /// alone, and onFinished fires when the frames end, not after the punch.
    /// </summary>
    public void PlayTransform(System.Action onFinished = null)
    {
        EnsureInitialized();

        if (transformRoutine != null)
        {
            StopCoroutine(transformRoutine);
        }

        if (openIdleRoutine != null)
        {
            StopCoroutine(openIdleRoutine);
            openIdleRoutine = null;
        }

        transformRoutine = StartCoroutine(TransformRoutine(onFinished));
    }

    private IEnumerator TransformRoutine(System.Action onFinished)
    {
        isOpen = false;

        // With no renderer the callback still fires at once, and isOpen stays false, so no idle
        // loop starts.
        if (bodyRenderer == null)
        {
            onFinished?.Invoke();
            transformRoutine = null;
            yield break;
        }

        bodyRenderer.gameObject.SetActive(true);
        bodyRenderer.enabled = true;

        if (transformFrames != null && transformFrames.Length > 0)
        {
            // Total length is frame count times delay, e.g. 6 frames at 12 fps take 0.5 s.
            float delay = 1f / Mathf.Max(1f, transformFps);

            for (int i = 0; i < transformFrames.Length; i++)
            {
                if (transformFrames[i] != null)
                {
                    bodyRenderer.sprite = transformFrames[i];
                }

                yield return new WaitForSeconds(delay);
            }
        }

        if (shockwavePrefab != null)
        {
            ShockwaveFX wave = Instantiate(
                shockwavePrefab,
                transform.position,
                Quaternion.identity
            );

            wave.transform.localScale *= shockwaveScale;
        }

        if (useTransformPunch)
        {
            PlayPunch();
        }

        // Set before StartOpenIdle, because OpenIdleRoutine runs synchronously up to its first
        // wait and exits at once if it reads false.
        isOpen = true;

        onFinished?.Invoke();

        StartOpenIdle();

        transformRoutine = null;
    }

    private void StartOpenIdle()
    {
        if (openIdleRoutine != null)
        {
            StopCoroutine(openIdleRoutine);
        }

        openIdleRoutine = StartCoroutine(OpenIdleRoutine());
    }

    /// <summary>
    /// Cycles openIdleFrames with wraparound, e.g. 4 frames show 0,1,2,3,0 and so on. The flag is
    /// only checked between waits, which is why SetClosed also stops the coroutine directly.
    /// </summary>
    private IEnumerator OpenIdleRoutine()
    {
        if (bodyRenderer == null)
        {
            openIdleRoutine = null;
            yield break;
        }

        if (openIdleFrames == null || openIdleFrames.Length == 0)
        {
            openIdleRoutine = null;
            yield break;
        }

        int index = 0;
        float delay = 1f / Mathf.Max(1f, openIdleFps);

        while (isOpen)
        {
            if (openIdleFrames[index] != null)
            {
                bodyRenderer.sprite = openIdleFrames[index];
            }

            index = (index + 1) % openIdleFrames.Length;

            yield return new WaitForSeconds(delay);
        }

        openIdleRoutine = null;
    }

    private void PlayPunch()
    {
        if (visualRoot == null) return;

        if (punchRoutine != null)
        {
            StopCoroutine(punchRoutine);
        }

        punchRoutine = StartCoroutine(PunchRoutine());
    }

    /// <summary>
    /// Two linear phases driven by frame time: base to base times punchScale over punchUpTime, then
    /// back over punchDownTime, with durations under 0.01 s clamped. Vector3.Lerp clamps t above 1,
    /// so each phase ends exactly on its target. Example: punchUpTime 0.06 at 60 fps adds about
    /// 0.28 per frame and reaches the peak on the fourth frame.
    /// </summary>
    private IEnumerator PunchRoutine()
    {
        Vector3 startScale = visualRootBaseScale;
        Vector3 punchTargetScale = visualRootBaseScale * punchScale;

        float t = 0f;

        while (t < 1f)
        {
            t += Time.deltaTime / Mathf.Max(0.01f, punchUpTime);

            visualRoot.localScale = Vector3.Lerp(
                startScale,
                punchTargetScale,
                t
            );

            yield return null;
        }

        t = 0f;

        while (t < 1f)
        {
            t += Time.deltaTime / Mathf.Max(0.01f, punchDownTime);

            visualRoot.localScale = Vector3.Lerp(
                punchTargetScale,
                startScale,
                t
            );

            yield return null;
        }

        visualRoot.localScale = visualRootBaseScale;

        punchRoutine = null;
    }

    /// <summary>
    /// Each handle is nulled after stopping, so later starts see no running animation to stop.
    /// </summary>
    private void StopAllVisualRoutines()
    {
        if (transformRoutine != null)
        {
            StopCoroutine(transformRoutine);
            transformRoutine = null;
        }

        if (openIdleRoutine != null)
        {
            StopCoroutine(openIdleRoutine);
            openIdleRoutine = null;
        }

        if (punchRoutine != null)
        {
            StopCoroutine(punchRoutine);
            punchRoutine = null;
        }
    }
}
