/*
 * Gives visual feedback when the player loses HP. It polls PlayerHealth each frame, and any drop
 * since the previous frame triggers a white flash of the ship's sprites and a camera shake. The
 * flash swaps the shared material of active sprite renderers under the visual root to a white
 * material and back. It skips renderers under excluded roots and those whose own or ancestor name
 * contains an excluded fragment. The renderer list and original materials are rebuilt at the start
 * of every flash and restored from that record.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PlayerHitFeedback : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private PlayerHealth health;
    [SerializeField] private Transform visualRoot;
    [SerializeField] private CinemachineHitShake2D cameraShake;

    [Header("White Flash")]
    [SerializeField] private bool enableWhiteFlash = true;
    [Tooltip("Материал с shader Custom/Sprite White Flash.")]
    [SerializeField] private Material whiteFlashMaterial;
    [SerializeField] private float flashDuration = 0.16f;
    [SerializeField] private int blinkCount = 1;

    [Header("Camera Shake")]
    [SerializeField] private bool enableCameraShake = true;
    [Tooltip("Длительность shake при уроне.")]
    [SerializeField] private float shakeDuration = 0.10f;
    [Tooltip("Для Cinemachine Noise нормальные значения примерно 0.4–1.2.")]
    [SerializeField] private float shakeAmplitude = 0.6f;
    [SerializeField] private float shakeFrequency = 18f;

    [Header("Exclude")]
    [SerializeField] private Transform[] excludedRoots;
    /// <summary>
    /// Matched as case-sensitive substrings of the renderer's name and of each ancestor name up to
    /// the visual root.
    /// </summary>
    [SerializeField] private string[] excludedNameContains = new[]
    {
        "Smoke",
        "Exhaust",
        "DeathFx",
        "FinalExplosion",
        "MuzzleFlash"
    };

    [Header("Debug")]
    [SerializeField] private bool logFeedback;

    private readonly List<SpriteRenderer> renderers = new List<SpriteRenderer>();
    private readonly Dictionary<SpriteRenderer, Material> originalMaterials = new Dictionary<SpriteRenderer, Material>();

    /// <summary>
    /// A negative value means no HP has been read yet. Update fills it on its first frame if Awake
    /// could not.
    /// </summary>
    private int lastHp = -999;
    private Coroutine flashRoutine;

    void Awake()
    {
        CacheRefsIfNeeded();

        if (health != null)
            lastHp = health.CurrentHP;
    }

    void Update()
    {
        CacheRefsIfNeeded();

        // Nothing is tracked while dead. A rise in HP only moves the baseline, with no feedback.
        if (health == null || health.IsDead)
            return;

        if (lastHp < 0)
            lastHp = health.CurrentHP;

        if (health.CurrentHP < lastHp)
            PlayHitFeedback();

        lastHp = health.CurrentHP;
    }

    public void PlayHitFeedback()
    {
        CacheRefsIfNeeded();

        if (enableWhiteFlash && whiteFlashMaterial != null)
        {
            // A new hit restarts the flash instead of running two overlapping routines. The
            // stopped flash may be in its white phase, so the originals are put back first.
            if (flashRoutine != null)
            {
                StopCoroutine(flashRoutine);
                RestoreMaterials();
            }

            flashRoutine = StartCoroutine(WhiteFlashRoutine());
        }

        if (enableCameraShake && cameraShake != null)
        {
            cameraShake.Shake(
                shakeDuration,
                shakeAmplitude,
                shakeFrequency
            );

            if (logFeedback)
                Debug.Log("[PlayerHitFeedback] Cinemachine camera shake requested", cameraShake);
        }
        else if (logFeedback)
        {
            Debug.LogWarning("[PlayerHitFeedback] Cinemachine camera shake missing", this);
        }
    }

    /// <summary>
    /// Splits flashDuration evenly over the blinks, each 45% white then 55% normal. With 0.16 s and
    /// one blink, that is 0.072 s white and 0.088 s normal.
    /// </summary>
    IEnumerator WhiteFlashRoutine()
    {
        CacheRenderers();

        int safeBlinkCount = Mathf.Max(1, blinkCount);
        float singleBlinkDuration = flashDuration / safeBlinkCount;

        for (int i = 0; i < safeBlinkCount; i++)
        {
            ApplyWhiteMaterial();

            yield return new WaitForSeconds(singleBlinkDuration * 0.45f);

            RestoreMaterials();

            yield return new WaitForSeconds(singleBlinkDuration * 0.55f);
        }

        RestoreMaterials();
        flashRoutine = null;
    }

    /// <summary>
    /// The ContainsKey check keeps the material recorded at caching, so later blinks never store
    /// the white material as an original.
    /// </summary>
    void ApplyWhiteMaterial()
    {
        foreach (SpriteRenderer renderer in renderers)
        {
            if (renderer == null)
                continue;

            if (!originalMaterials.ContainsKey(renderer))
                originalMaterials[renderer] = renderer.sharedMaterial;

            renderer.sharedMaterial = whiteFlashMaterial;
        }
    }

    /// <summary>
    /// Restores every recorded renderer, including ones that were never whitened, and skips
    /// renderers destroyed since caching.
    /// </summary>
    void RestoreMaterials()
    {
        foreach (KeyValuePair<SpriteRenderer, Material> pair in originalMaterials)
        {
            if (pair.Key == null)
                continue;

            pair.Key.sharedMaterial = pair.Value;
        }
    }

    /// <summary>
    /// VisualRoot is only looked for as a direct child. Without it no renderer is cached and the
    /// flash has no visible effect.
    /// </summary>
    void CacheRefsIfNeeded()
    {
        if (health == null)
            health = GetComponent<PlayerHealth>();

        if (visualRoot == null)
        {
            Transform vr = transform.Find("VisualRoot");

            if (vr != null)
                visualRoot = vr;
        }

        if (cameraShake == null)
            cameraShake = FindFirstObjectByType<CinemachineHitShake2D>();
    }

    /// <summary>
    /// Originals are read here, so the renderers must show their own materials when a flash starts.
    /// Inactive renderers are left out, so parts enabled during a flash stay unflashed.
    /// </summary>
    void CacheRenderers()
    {
        renderers.Clear();
        originalMaterials.Clear();

        if (visualRoot == null)
            return;

        SpriteRenderer[] found = visualRoot.GetComponentsInChildren<SpriteRenderer>(true);

        for (int i = 0; i < found.Length; i++)
        {
            SpriteRenderer renderer = found[i];

            if (renderer == null)
                continue;

            if (!renderer.gameObject.activeInHierarchy)
                continue;

            if (ShouldExclude(renderer.transform))
                continue;

            renderers.Add(renderer);
            originalMaterials[renderer] = renderer.sharedMaterial;
        }
    }

    /// <summary>
    /// Returns true for a null transform, for one that is or sits under an excluded root, and for a
    /// name match anywhere from the renderer up to the visual root. For example, a renderer named
    /// Flame under Exhaust_Lv1 is excluded by the Exhaust fragment.
    /// </summary>
    bool ShouldExclude(Transform t)
    {
        if (t == null)
            return true;

        if (excludedRoots != null)
        {
            for (int i = 0; i < excludedRoots.Length; i++)
            {
                Transform root = excludedRoots[i];

                if (root == null)
                    continue;

                if (t == root || t.IsChildOf(root))
                    return true;
            }
        }

        if (excludedNameContains != null)
        {
            Transform cur = t;

            while (cur != null)
            {
                for (int i = 0; i < excludedNameContains.Length; i++)
                {
                    string part = excludedNameContains[i];

                    if (!string.IsNullOrEmpty(part) && cur.name.Contains(part))
                        return true;
                }

                if (cur == visualRoot)
                    break;

                cur = cur.parent;
            }
        }

        return false;
    }
}
