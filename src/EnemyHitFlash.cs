/*
 * Makes an enemy's sprites flash on a hit, by swapping in a flash material or, without one,
 * tinting them a flat color, and then restoring them. Awake caches each renderer's material and
 * color by array index, and every restore writes those cached values back, so the cache arrays
 * line up with targetRenderers.
 */
using System.Collections;
using UnityEngine;

public class EnemyHitFlash : MonoBehaviour
{
    [Header("Renderers")]
    [SerializeField] private SpriteRenderer[] targetRenderers;

    [Header("Materials")]
    [SerializeField] private Material flashMaterial;

    [Header("Settings")]
    [SerializeField] private float flashDuration = 0.06f;
    [SerializeField] private int flashCount = 1;

    [Header("Fallback Color Flash")]
    [SerializeField] private bool useColorFlashIfNoMaterial = true;
    [SerializeField] private Color fallbackFlashColor = Color.white;

    private Material[] originalMaterials;
    private Color[] originalColors;
    private Coroutine flashRoutine;

    private void Awake()
    {
        if (targetRenderers == null || targetRenderers.Length == 0)
        {
            targetRenderers = GetComponentsInChildren<SpriteRenderer>(true);
        }

        originalMaterials = new Material[targetRenderers.Length];
        originalColors = new Color[targetRenderers.Length];

        for (int i = 0; i < targetRenderers.Length; i++)
        {
            if (targetRenderers[i] != null)
            {
                originalMaterials[i] = targetRenderers[i].sharedMaterial;
                originalColors[i] = targetRenderers[i].color;
            }
        }
    }

    /// <summary>
    /// A new flash stops any running one; restores use Awake-time values, so the next flash still
    /// ends with the cached originals.
    /// </summary>
    public void Flash()
    {
        if (targetRenderers == null || targetRenderers.Length == 0) return;
        if (flashMaterial == null && !useColorFlashIfNoMaterial) return;

        if (flashRoutine != null)
        {
            StopCoroutine(flashRoutine);
        }

        flashRoutine = StartCoroutine(FlashRoutine());
    }

    /// <summary>
    /// Each cycle is on for flashDuration and then restored, with an equal gap between cycles but
    /// none after the last: flashCount 2 at 0.06 s gives on, off, on, about 0.18 s in all. A
    /// flashCount of 0 or less shows nothing.
    /// </summary>
    private IEnumerator FlashRoutine()
    {
        for (int i = 0; i < flashCount; i++)
        {
            SetFlashState();

            yield return new WaitForSeconds(flashDuration);

            // Both are restored whichever mode ran, so any color or material set by other code
            // after Awake is replaced too.
            RestoreMaterials();
            RestoreColors();

            if (i < flashCount - 1)
            {
                yield return new WaitForSeconds(flashDuration);
            }
        }

        flashRoutine = null;
    }

    private void SetFlashState()
    {
        for (int i = 0; i < targetRenderers.Length; i++)
        {
            if (targetRenderers[i] == null) continue;

            if (flashMaterial != null)
            {
                // Assigning sharedMaterial swaps the renderer's material reference without
                // creating a per-renderer copy.
                targetRenderers[i].sharedMaterial = flashMaterial;
            }
            else if (useColorFlashIfNoMaterial)
            {
                targetRenderers[i].color = fallbackFlashColor;
            }
        }
    }

    private void RestoreMaterials()
    {
        for (int i = 0; i < targetRenderers.Length; i++)
        {
            if (targetRenderers[i] == null) continue;
            if (originalMaterials == null || i >= originalMaterials.Length) continue;

            targetRenderers[i].sharedMaterial = originalMaterials[i];
        }
    }

    private void RestoreColors()
    {
        for (int i = 0; i < targetRenderers.Length; i++)
        {
            if (targetRenderers[i] == null) continue;
            if (originalColors == null || i >= originalColors.Length) continue;

            targetRenderers[i].color = originalColors[i];
        }
    }

    /// <summary>
    /// A flash stopped here would otherwise stay on screen, so the originals are written back
    /// directly.
    /// </summary>
    private void OnDisable()
    {
        if (flashRoutine != null)
        {
            StopCoroutine(flashRoutine);
            flashRoutine = null;
        }

        RestoreMaterials();
        RestoreColors();
    }
}
