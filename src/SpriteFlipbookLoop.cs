/*
 * Plays a looping sprite animation on the attached SpriteRenderer in LateUpdate. On Awake and
 * OnEnable it may first disable an Animator on the same object. Restart picks a per-instance rate
 * and start frame and shows that frame at once. Play resumes from the current frame, and Stop
 * freezes it. A timer accumulates scaled or unscaled delta time and may advance several frames in
 * one update.
 */
using UnityEngine;

/// <summary>
/// Manual flipbook loop driven by Unity Time.
/// Useful when Animator does not animate SpriteRenderer.sprite reliably,
/// and when the object also has another script that would overwrite sprite in Update.
/// </summary>
[RequireComponent(typeof(SpriteRenderer))]
public class SpriteFlipbookLoop : MonoBehaviour
{
    [Header("Frames")]
    [SerializeField] private Sprite[] frames;

    [Header("Timing")]
    [SerializeField] private float framesPerSecond = 12f;
    [SerializeField] private bool randomStartFrame = true;
    /// <summary>
    /// Half-width of a random spread around framesPerSecond: 12 with 1.5 gives a rate from 10.5 to
    /// 13.5.
    /// </summary>
    [SerializeField] private float randomFpsOffset = 1.5f;
    [SerializeField] private bool useUnscaledTime;

    [Header("Conflict Protection")]
    [Tooltip("Отключает Animator на этом же объекте, чтобы он не перезаписывал sprite.")]
    [SerializeField] private bool disableAnimatorOnThisObject = true;

    [Header("Runtime")]
    [SerializeField] private bool playOnEnable = true;

    [Header("Debug")]
    [SerializeField] private bool logFrames;
    /// <summary>
    /// Mirrors the shown frame index so it can be watched in the inspector.
    /// </summary>
    [SerializeField] private int currentFrameDebug;

    private SpriteRenderer sr;

    private int frameIndex;
    private float timer;
    private float actualFps;
    private bool isPlaying;

    private void Awake()
    {
        CacheRefs();
        DisableAnimatorIfNeeded();
    }

    private void OnEnable()
    {
        CacheRefs();
        DisableAnimatorIfNeeded();

        if (playOnEnable)
        {
            Restart();
        }
    }

    private void LateUpdate()
    {
        if (!isPlaying)
        {
            return;
        }

        if (frames == null || frames.Length == 0)
        {
            return;
        }

        float dt = useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
        timer += dt;

        // actualFps is at least 1 after Restart or Play, so the frame duration is never infinite.
        float frameDuration = 1f / actualFps;

        // At 12 fps a frame lasts about 0.0833 s, so a 0.2 s hitch advances two frames and carries
        // about 0.033 s over.
        while (timer >= frameDuration)
        {
            timer -= frameDuration;
            frameIndex++;

            if (frameIndex >= frames.Length)
            {
                frameIndex = 0;
            }

            ApplyFrame();
        }
    }

    public void Restart()
    {
        CacheRefs();

        if (frames == null || frames.Length == 0)
        {
            isPlaying = false;
            return;
        }

        actualFps = framesPerSecond;

        if (randomFpsOffset > 0f)
        {
            actualFps += Random.Range(-randomFpsOffset, randomFpsOffset);
        }

        // A floor of 1 fps; a configured 0.5 with no spread plays at 1.
        actualFps = Mathf.Max(1f, actualFps);

        // The integer Random.Range excludes its upper bound, so the start frame lies in
        // 0..Length-1.
        frameIndex = randomStartFrame ? Random.Range(0, frames.Length) : 0;
        timer = 0f;
        isPlaying = true;

        // The first frame appears at once instead of after one frame duration.
        ApplyFrame();
    }

    public void Play()
    {
        if (frames == null || frames.Length == 0)
        {
            return;
        }

        if (!isPlaying)
        {
            // Without an earlier Restart the rate is still 0, so the base rate is taken.
            if (actualFps <= 0f)
                actualFps = Mathf.Max(1f, framesPerSecond);

            isPlaying = true;
            ApplyFrame();
        }
    }

    /// <summary>
    /// Frame index and timer are kept, so Play continues from the same frame.
    /// </summary>
    public void Stop()
    {
        isPlaying = false;
    }

    public void SetUseUnscaledTime(bool value)
    {
        useUnscaledTime = value;
    }

    private void CacheRefs()
    {
        if (sr == null)
        {
            sr = GetComponent<SpriteRenderer>();
        }
    }

    private void DisableAnimatorIfNeeded()
    {
        if (!disableAnimatorOnThisObject)
        {
            return;
        }

        Animator anim = GetComponent<Animator>();
        if (anim != null)
        {
            anim.enabled = false;
        }
    }

    private void ApplyFrame()
    {
        if (sr == null || frames == null || frames.Length == 0)
        {
            return;
        }

        // Guards against an index left out of range when the frames array has shrunk since it was
        // set.
        frameIndex = Mathf.Clamp(frameIndex, 0, frames.Length - 1);

        sr.sprite = frames[frameIndex];
        currentFrameDebug = frameIndex;

        if (logFrames)
        {
            Debug.Log($"[SpriteFlipbookLoop] {name} frame {frameIndex}", this);
        }
    }
}
