/*
 * Plays a one-shot explosion when enabled and then destroys its own GameObject. OnEnable records
 * the current scale and color and starts PlayRoutine. PlayRoutine steps through the frames at fps
 * while scaling from startScale to endScale, then can fade alpha to zero. With no frames it runs a
 * timed scale-and-fade pulse instead, and with no renderer it only waits fallbackDuration before
 * destroying.
 */
using System.Collections;
using UnityEngine;

public class MineExplosionFX : MonoBehaviour
{
    [Header("Renderer")]
    [SerializeField] private SpriteRenderer spriteRenderer;

    [Header("Animation")]
    [SerializeField] private Sprite[] explosionFrames;
    [SerializeField] private float fps = 18f;

    [Header("Scale")]
    [SerializeField] private bool useScaleAnimation = true;
    [SerializeField] private float startScale = 0.75f;
    [SerializeField] private float endScale = 1.25f;

    [Header("Fade")]
    [SerializeField] private bool fadeOut = true;
    [SerializeField] private float finalFadeDuration = 0.12f;

    [Header("Lifetime fallback")]
    [SerializeField] private float fallbackDuration = 0.35f;

    /// <summary>
    /// The animation multiplies this by a factor, so scales stay relative to the prefab's own size.
    /// </summary>
    private Vector3 baseScale;
    private Color baseColor;

    private void Awake()
    {
        if (spriteRenderer == null)
            spriteRenderer = GetComponentInChildren<SpriteRenderer>(true);

        baseScale = transform.localScale;

        if (spriteRenderer != null)
            baseColor = spriteRenderer.color;
    }

    private void OnEnable()
    {
        // Recaptured at each enable because playback starts here.
        baseScale = transform.localScale;

        if (spriteRenderer != null)
            baseColor = spriteRenderer.color;

        StartCoroutine(PlayRoutine());
    }

    private IEnumerator PlayRoutine()
    {
        if (spriteRenderer == null)
        {
            // With nothing to draw, the object simply lives for fallbackDuration.
            yield return new WaitForSeconds(fallbackDuration);
            Destroy(gameObject);
            yield break;
        }

        spriteRenderer.enabled = true;
        spriteRenderer.color = baseColor;

        if (explosionFrames == null || explosionFrames.Length == 0)
        {
            yield return PlayFallbackPulse();
            Destroy(gameObject);
            yield break;
        }

        // At the default 18 fps each frame lasts about 0.056 s; any fps below 1 is treated as 1
        // frame per second.
        float frameDelay = 1f / Mathf.Max(1f, fps);
        int frameCount = explosionFrames.Length;

        for (int i = 0; i < frameCount; i++)
        {
            // A null entry keeps the previous sprite but still uses up its time slot and scale
            // step.
            if (explosionFrames[i] != null)
                spriteRenderer.sprite = explosionFrames[i];

            // Spreads t evenly from 0 to 1. With 5 frames, t is 0, 0.25, 0.5, 0.75 and 1, giving
            // scales of 0.75, 0.875, 1.0, 1.125 and 1.25. A single frame goes straight to
            // endScale.
            float t = frameCount <= 1 ? 1f : (float)i / (frameCount - 1);

            if (useScaleAnimation)
            {
                float scale = Mathf.Lerp(startScale, endScale, t);
                transform.localScale = baseScale * scale;
            }

            yield return new WaitForSeconds(frameDelay);
        }

        if (fadeOut)
        {
            float timer = 0f;

            // A finalFadeDuration of 0 or less skips the fade, and the object is destroyed at full
            // alpha.
            while (timer < finalFadeDuration)
            {
                timer += Time.deltaTime;
                // p reaches 1 on the last pass, so alpha ends at exactly 0 before the loop exits.
                float p = Mathf.Clamp01(timer / finalFadeDuration);

                Color c = baseColor;
                c.a = Mathf.Lerp(baseColor.a, 0f, p);
                spriteRenderer.color = c;

                yield return null;
            }
        }

        Destroy(gameObject);
    }

    private IEnumerator PlayFallbackPulse()
    {
        float timer = 0f;

        while (timer < fallbackDuration)
        {
            timer += Time.deltaTime;
            // With fallbackDuration 0.35, at timer 0.175 p is 0.5, giving a scale of 1.0 and half
            // the base alpha.
            float p = Mathf.Clamp01(timer / fallbackDuration);

            if (useScaleAnimation)
            {
                float scale = Mathf.Lerp(startScale, endScale, p);
                transform.localScale = baseScale * scale;
            }

            if (fadeOut)
            {
                Color c = baseColor;
                c.a = Mathf.Lerp(baseColor.a, 0f, p);
                spriteRenderer.color = c;
            }

            yield return null;
        }
    }
}
