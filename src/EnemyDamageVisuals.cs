/*
 * Shows damage decals on an enemy as its health falls, either by revealing hidden hand-placed
 * sprite renderers or by spawning new sprite objects at free random slots, and briefly tints the
 * visible preplaced decals on each hit. Awake resolves the damage layer, then the reference
 * renderer, then the rotation layer, in that order because each lookup reads the one before it.
 * ApplyByHp raises three one-shot stages through ShowDamage. The used-slot list, used-decal list,
 * spawned-object list and stage flags are the shared state that ClearDamage resets. LateUpdate
 * copies the tilt of a visual transform onto the decal layer only.
 */
using System.Collections.Generic;
using UnityEngine;

public class EnemyDamageVisuals : MonoBehaviour
{
    [Header("Mode")]
    [SerializeField] private bool usePreplacedDecals = true;

    [Header("Preplaced Decals")]
    [SerializeField] private SpriteRenderer[] preplacedLightDecals;
    [SerializeField] private SpriteRenderer[] preplacedMediumDecals;
    [SerializeField] private SpriteRenderer[] preplacedHeavyDecals;

    [Header("Auto Hide Preplaced Decals On Awake")]
    [SerializeField] private bool hidePreplacedOnAwake = true;

    [Header("Old Random Spawn Mode")]
    [SerializeField] private Transform damageLayer;
    /// <summary>
    /// Spawn positions for random mode; each slot holds at most one decal until ClearDamage, so the
    /// slot count caps how many decals can appear.
    /// </summary>
    [SerializeField] private Transform[] damageSlots;

    [Header("Random Decal Sprites")]
    [SerializeField] private Sprite[] lightDecals;
    [SerializeField] private Sprite[] mediumDecals;
    [SerializeField] private Sprite[] heavyDecals;

    [Header("Sorting")]
    [SerializeField] private SpriteRenderer referenceRenderer;
    [SerializeField] private bool copySortingLayerFromReference = true;
    [SerializeField] private string fallbackSortingLayerName = "Enemy";
    /// <summary>
    /// Applied to every decal whatever its layer, so it only draws above the body when the body
    /// uses a lower order on the same layer.
    /// </summary>
    [SerializeField] private int sortingOrder = 12;

    [Header("Random Spawn Scale Settings")]
    [SerializeField] private Vector2 decalScaleRange = new Vector2(0.8f, 1.2f);

    [Header("Random Spawn Rotation Settings")]
    [SerializeField] private Vector2 decalRotationRange = new Vector2(-15f, 15f);

    [Header("Follow Visual Tilt")]
    [Tooltip("Визуальный объект, который реально наклоняется при полёте. Обычно это VisualRoot/BodySprite.")]
    [SerializeField] private Transform followTransform;

    [Tooltip("Поворачивает только слой декалей, а НЕ root врага. Так Rigidbody врага больше не начинает крутиться.")]
    [SerializeField] private bool followReferenceRotation = true;

    [Tooltip("Если задано, вращается именно этот слой. Если пусто, скрипт попробует найти child DamageLayer. Root с Rigidbody не вращается никогда.")]
    [SerializeField] private Transform rotationLayerOverride;

    [Header("Hit Feedback")]
    [SerializeField] private bool pulseVisibleDecalsOnHit = true;
    [SerializeField] private Color hitPulseColor = Color.white;
    [SerializeField] private float hitPulseDuration = 0.06f;

    /// <summary>
    /// Slots already holding a spawned decal; GetFreeRandomSlot skips them.
    /// </summary>
    private readonly List<Transform> usedSlots = new List<Transform>();
    /// <summary>
    /// Preplaced renderers already revealed; ShowPreplacedDecal skips them so no decal is picked
    /// twice.
    /// </summary>
    private readonly List<SpriteRenderer> usedPreplacedDecals = new List<SpriteRenderer>();
    /// <summary>
    /// Every spawned decal object, including those parented to the root, so ClearDamage can destroy
    /// them.
    /// </summary>
    private readonly List<GameObject> spawnedDecals = new List<GameObject>();
    /// <summary>
    /// True colors of renderers tinted by a pulse; a renderer's entry is added only once, so an
    /// interrupted pulse cannot record the pulse color as the original.
    /// </summary>
    private readonly Dictionary<SpriteRenderer, Color> originalColors = new Dictionary<SpriteRenderer, Color>();

    /// <summary>
    /// One-shot flags: each stage fires only the first time HP drops to its threshold, until
    /// ClearDamage resets them.
    /// </summary>
    private bool lightStageApplied;
    private bool mediumStageApplied;
    private bool heavyStageApplied;

    private Coroutine hitPulseRoutine;
    /// <summary>
    /// Receives the copied tilt; null when the only candidate was a root carrying a Rigidbody.
    /// </summary>
    private Transform rotationLayer;

    private void Awake()
    {
        // Resolved first because FindBestReferenceRenderer and ResolveRotationLayer both read
        // damageLayer.
        if (damageLayer == null)
        {
            damageLayer = FindDirectOrNestedChild(transform, "DamageLayer");
        }

        if (referenceRenderer == null)
        {
            referenceRenderer = FindBestReferenceRenderer();
        }

        // With nothing assigned, the decals tilt with the reference sprite.
        if (followTransform == null && referenceRenderer != null)
        {
            followTransform = referenceRenderer.transform;
        }

        rotationLayer = ResolveRotationLayer();

        ApplySortingToPreplacedDecals();

        if (hidePreplacedOnAwake)
        {
            HideAllPreplacedDecals();
        }
    }

    /// <summary>
    /// Runs after Update and animation, so it copies the tilt the visual has in this frame. Only
    /// local rotation is copied, so the world rotations match only when both transforms have
    /// parents with the same world rotation.
    /// </summary>
    private void LateUpdate()
    {
        if (!followReferenceRotation) return;
        if (followTransform == null) return;

        // If nothing was resolved in Awake, resolution is retried every frame, so a DamageLayer
        // that appears later is picked up.
        Transform target = rotationLayer != null ? rotationLayer : ResolveRotationLayer();

        if (target == null)
        {
            return;
        }

        // Safety: if something accidentally assigns the root with Rigidbody, never rotate it.
        if (target == transform && HasRigidbodyOnThisTransform())
        {
            return;
        }

        target.localRotation = followTransform.localRotation;
    }

    /// <summary>
    /// Restarting stops the previous pulse during its wait; its renderers keep the pulse color, but
    /// originalColors still holds their true colors, so the new pulse restores them.
    /// </summary>
    public void PulseHitFeedback()
    {
        if (!pulseVisibleDecalsOnHit) return;

        if (hitPulseRoutine != null)
        {
            StopCoroutine(hitPulseRoutine);
        }

        hitPulseRoutine = StartCoroutine(HitPulseRoutine());
    }

    private System.Collections.IEnumerator HitPulseRoutine()
    {
        // Only preplaced renderers are collected; decals spawned in random mode never pulse.
        List<SpriteRenderer> visible = CollectVisibleDecals();

        if (visible.Count == 0)
        {
            // Cleared before exiting so later calls do not try to stop a finished routine.
            hitPulseRoutine = null;
            yield break;
        }

        for (int i = 0; i < visible.Count; i++)
        {
            SpriteRenderer sr = visible[i];

            if (sr == null) continue;

            if (!originalColors.ContainsKey(sr))
            {
                originalColors.Add(sr, sr.color);
            }

            sr.color = hitPulseColor;
        }

        // Renderers revealed during the wait are not in the list and stay untinted; renderers
        // destroyed meanwhile are skipped by the null check.
        yield return new WaitForSeconds(hitPulseDuration);

        for (int i = 0; i < visible.Count; i++)
        {
            SpriteRenderer sr = visible[i];

            if (sr == null) continue;

            if (originalColors.TryGetValue(sr, out Color original))
            {
                sr.color = original;
            }
        }

        // Clearing lets the next pulse record fresh colors.
        originalColors.Clear();
        hitPulseRoutine = null;
    }

    /// <summary>
    /// Thresholds are checked in the order light 0.7, medium 0.4, heavy 0.2, and one call can pass
    /// several: maxHp 100 and currentHp 35 give 0.35, so light and medium both fire, and heavy
    /// waits for 20 or less. Healing above a threshold hides nothing. A non-positive maxHp is
    /// ignored, which avoids dividing by zero.
    /// </summary>
    public void ApplyByHp(float currentHp, float maxHp)
    {
        if (maxHp <= 0f) return;

        float percent = currentHp / maxHp;

        if (!lightStageApplied && percent <= 0.7f)
        {
            lightStageApplied = true;
            ShowDamage(lightDecals, preplacedLightDecals);
        }

        if (!mediumStageApplied && percent <= 0.4f)
        {
            mediumStageApplied = true;
            // In preplaced mode the first call marks its pick as used, so the second reveals a
            // different medium decal if one is free; in random mode each call takes a different
            // slot.
            ShowDamage(mediumDecals, preplacedMediumDecals);
            ShowDamage(mediumDecals, preplacedMediumDecals);
        }

        if (!heavyStageApplied && percent <= 0.2f)
        {
            heavyStageApplied = true;
            ShowDamage(heavyDecals, preplacedHeavyDecals);
        }
    }

    /// <summary>
    /// Returns the component to its undamaged state. It stops any pulse and restores colors before
    /// touching renderers, destroys spawned objects, hides preplaced decals and resets all tracking
    /// and stage flags.
    /// </summary>
    public void ClearDamage()
    {
        if (hitPulseRoutine != null)
        {
            StopCoroutine(hitPulseRoutine);
            hitPulseRoutine = null;
        }

        RestorePulseColors();

        if (damageLayer != null)
        {
            // Every child of the damage layer that is not a preplaced decal is destroyed,
            // including objects placed there that were never in spawnedDecals.
            for (int i = damageLayer.childCount - 1; i >= 0; i--)
            {
                Transform child = damageLayer.GetChild(i);

                bool isPreplaced =
                    ContainsRenderer(preplacedLightDecals, child) ||
                    ContainsRenderer(preplacedMediumDecals, child) ||
                    ContainsRenderer(preplacedHeavyDecals, child);

                if (!isPreplaced)
                {
                    Destroy(child.gameObject);
                }
            }
        }

        // Decals spawned on the root, when there is no damage layer, are removed here as well.
        for (int i = 0; i < spawnedDecals.Count; i++)
        {
            if (spawnedDecals[i] != null)
                Destroy(spawnedDecals[i]);
        }

        spawnedDecals.Clear();
        // Preplaced renderers are only hidden, never destroyed, so they can be revealed again.
        HideAllPreplacedDecals();

        usedSlots.Clear();
        usedPreplacedDecals.Clear();

        lightStageApplied = false;
        mediumStageApplied = false;
        heavyStageApplied = false;
    }

    /// <summary>
    /// Chooses one mode per call, with no fallback to random spawning when a stage's preplaced
    /// decals are used up.
    /// </summary>
    private void ShowDamage(Sprite[] randomSprites, SpriteRenderer[] preplaced)
    {
        if (usePreplacedDecals)
        {
            ShowPreplacedDecal(preplaced);
            return;
        }

        SpawnRandomDecal(randomSprites);
    }

    /// <summary>
    /// A null or empty array, or one whose entries are all used or null, leaves the stage showing
    /// nothing.
    /// </summary>
    private void ShowPreplacedDecal(SpriteRenderer[] decals)
    {
        if (decals == null || decals.Length == 0)
        {
            return;
        }

        List<SpriteRenderer> free = new List<SpriteRenderer>();

        for (int i = 0; i < decals.Length; i++)
        {
            if (decals[i] != null && !usedPreplacedDecals.Contains(decals[i]))
            {
                free.Add(decals[i]);
            }
        }

        if (free.Count == 0)
        {
            // If all preplaced slots are already used, do not create random decals in Preplaced Mode.
            return;
        }

        SpriteRenderer selected = free[Random.Range(0, free.Count)];

        // Both the object and the renderer are switched on, so a renderer disabled in the scene
        // still shows and AddVisible counts it.
        selected.gameObject.SetActive(true);
        selected.enabled = true;

        ApplySorting(selected);

        usedPreplacedDecals.Add(selected);
    }

    /// <summary>
    /// Needs both a sprite and a free slot; if either is missing nothing spawns and no slot is
    /// marked used.
    /// </summary>
    private void SpawnRandomDecal(Sprite[] decals)
    {
        if (decals == null || decals.Length == 0) return;

        Transform slot = GetFreeRandomSlot();

        if (slot == null) return;

        GameObject obj = new GameObject("DamageDecal");
        Transform parent = damageLayer != null ? damageLayer : transform;

        // World position is kept on parenting, then position and rotation are set in world space,
        // so the decal lands exactly on the slot; the random scale is local and multiplies with
        // the parent's scale.
        obj.transform.SetParent(parent, true);
        obj.transform.position = slot.position;
        obj.transform.rotation = Quaternion.Euler(0f, 0f, Random.Range(decalRotationRange.x, decalRotationRange.y));

        float scale = Random.Range(decalScaleRange.x, decalScaleRange.y);
        obj.transform.localScale = Vector3.one * scale;

        SpriteRenderer sr = obj.AddComponent<SpriteRenderer>();
        sr.sprite = decals[Random.Range(0, decals.Length)];

        ApplySorting(sr);

        // Random.value spans 0 to 1, so flipX happens about half the time and flipY about a
        // quarter.
        if (Random.value > 0.5f) sr.flipX = true;
        if (Random.value > 0.75f) sr.flipY = true;

        usedSlots.Add(slot);
        spawnedDecals.Add(obj);
    }

    private void ApplySortingToPreplacedDecals()
    {
        ApplySortingToArray(preplacedLightDecals);
        ApplySortingToArray(preplacedMediumDecals);
        ApplySortingToArray(preplacedHeavyDecals);
    }

    private void ApplySortingToArray(SpriteRenderer[] decals)
    {
        if (decals == null) return;

        for (int i = 0; i < decals.Length; i++)
        {
            if (decals[i] == null) continue;
            ApplySorting(decals[i]);
        }
    }

    /// <summary>
    /// The layer comes from the reference renderer when copying is on and one exists, otherwise
    /// from the fallback name; the order is always sortingOrder.
    /// </summary>
    private void ApplySorting(SpriteRenderer sr)
    {
        if (sr == null) return;

        if (copySortingLayerFromReference && referenceRenderer != null)
        {
            sr.sortingLayerID = referenceRenderer.sortingLayerID;
        }
        else
        {
            sr.sortingLayerName = fallbackSortingLayerName;
        }

        sr.sortingOrder = sortingOrder;
    }

    private void HideAllPreplacedDecals()
    {
        HideArray(preplacedLightDecals);
        HideArray(preplacedMediumDecals);
        HideArray(preplacedHeavyDecals);
    }

    /// <summary>
    /// Deactivates the whole GameObject, so any children of a decal are hidden with it.
    /// </summary>
    private void HideArray(SpriteRenderer[] decals)
    {
        if (decals == null) return;

        for (int i = 0; i < decals.Length; i++)
        {
            if (decals[i] == null) continue;
            decals[i].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Matches by transform identity: the child must be the renderer's own transform, not a parent
    /// or child of it.
    /// </summary>
    private bool ContainsRenderer(SpriteRenderer[] decals, Transform child)
    {
        if (decals == null || child == null) return false;

        for (int i = 0; i < decals.Length; i++)
        {
            if (decals[i] == null) continue;

            if (decals[i].transform == child)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds a new list of non-null unused slots on each call and picks one uniformly; returns
    /// null when none are set or all are used.
    /// </summary>
    private Transform GetFreeRandomSlot()
    {
        if (damageSlots == null || damageSlots.Length == 0)
        {
            return null;
        }

        List<Transform> free = new List<Transform>();

        for (int i = 0; i < damageSlots.Length; i++)
        {
            if (damageSlots[i] != null && !usedSlots.Contains(damageSlots[i]))
            {
                free.Add(damageSlots[i]);
            }
        }

        if (free.Count == 0) return null;

        return free[Random.Range(0, free.Count)];
    }

    /// <summary>
    /// A decal counts as visible only when it is active in the hierarchy and its renderer is
    /// enabled.
    /// </summary>
    private List<SpriteRenderer> CollectVisibleDecals()
    {
        List<SpriteRenderer> list = new List<SpriteRenderer>();

        AddVisible(preplacedLightDecals, list);
        AddVisible(preplacedMediumDecals, list);
        AddVisible(preplacedHeavyDecals, list);

        return list;
    }

    private void AddVisible(SpriteRenderer[] decals, List<SpriteRenderer> list)
    {
        if (decals == null) return;

        for (int i = 0; i < decals.Length; i++)
        {
            SpriteRenderer sr = decals[i];

            if (sr == null) continue;
            if (!sr.gameObject.activeInHierarchy) continue;
            if (!sr.enabled) continue;

            list.Add(sr);
        }
    }

    /// <summary>
    /// With no pulse active the map is empty and this does nothing; renderers destroyed since the
    /// pulse began are skipped.
    /// </summary>
    private void RestorePulseColors()
    {
        foreach (var pair in originalColors)
        {
            if (pair.Key != null)
            {
                pair.Key.color = pair.Value;
            }
        }

        originalColors.Clear();
    }

    /// <summary>
    /// A pulse stopped here never reaches its own restore step, so colors are written back
    /// directly.
    /// </summary>
    private void OnDisable()
    {
        if (hitPulseRoutine != null)
        {
            StopCoroutine(hitPulseRoutine);
            hitPulseRoutine = null;
        }

        RestorePulseColors();
    }

    /// <summary>
    /// Order of choice: override, cached damage layer, a fresh search by name, then this transform
    /// only when it has no Rigidbody or Rigidbody2D; otherwise null, and LateUpdate rotates
    /// nothing.
    /// </summary>
    private Transform ResolveRotationLayer()
    {
        // Best option: explicitly assign only the decal layer.
        if (rotationLayerOverride != null)
        {
            return rotationLayerOverride;
        }

        // Preferred: rotate the DamageLayer, not the physical enemy root.
        if (damageLayer != null)
        {
            return damageLayer;
        }

        // If DamageLayer is assigned later through inspector, find it now.
        Transform foundDamageLayer = FindDirectOrNestedChild(transform, "DamageLayer");

        if (foundDamageLayer != null)
        {
            return foundDamageLayer;
        }

        // Safety fallback:
        // Never rotate Rigidbody from root. If there is no decal layer,
        // this component does nothing rather than making the enemy spin.
        if (!HasRigidbodyOnThisTransform())
        {
            // For decorative prefabs without Rigidbody, this is safe.
            return transform;
        }

        return null;
    }

    /// <summary>
    /// Checks this GameObject only, not parents or children.
    /// </summary>
    private bool HasRigidbodyOnThisTransform()
    {
        return GetComponent<Rigidbody2D>() != null || GetComponent<Rigidbody>() != null;
    }

    /// <summary>
    /// Searches this object and all descendants, inactive ones included, and returns the first
    /// renderer outside the damage layer that is not a preplaced decal. If every renderer is
    /// skipped, the first one found is returned anyway, even if it is a decal.
    /// </summary>
    private SpriteRenderer FindBestReferenceRenderer()
    {
        SpriteRenderer[] all = GetComponentsInChildren<SpriteRenderer>(true);

        if (all == null || all.Length == 0)
        {
            return null;
        }

        // Prefer the first renderer outside DamageLayer/preplaced decals.
        for (int i = 0; i < all.Length; i++)
        {
            SpriteRenderer sr = all[i];

            if (sr == null) continue;

            // IsChildOf is also true for the damage layer itself, so a renderer on that object is
            // skipped too.
            if (damageLayer != null && sr.transform.IsChildOf(damageLayer))
            {
                continue;
            }

            if (IsPreplacedDecal(sr))
            {
                continue;
            }

            return sr;
        }

        return all[0];
    }

    private bool IsPreplacedDecal(SpriteRenderer sr)
    {
        return
            ContainsRenderer(preplacedLightDecals, sr != null ? sr.transform : null) ||
            ContainsRenderer(preplacedMediumDecals, sr != null ? sr.transform : null) ||
            ContainsRenderer(preplacedHeavyDecals, sr != null ? sr.transform : null);
    }

    /// <summary>
    /// At each level the direct children are checked before any descent, then each child's subtree
    /// in order. So a deep match under the first child beats a shallower one under a later child.
    /// </summary>
    private static Transform FindDirectOrNestedChild(Transform root, string childName)
    {
        if (root == null || string.IsNullOrEmpty(childName))
        {
            return null;
        }

        // Direct child first.
        for (int i = 0; i < root.childCount; i++)
        {
            Transform child = root.GetChild(i);

            if (child.name == childName)
            {
                return child;
            }
        }

        // Then nested child.
        for (int i = 0; i < root.childCount; i++)
        {
            Transform result = FindDirectOrNestedChild(root.GetChild(i), childName);

            if (result != null)
            {
                return result;
            }
        }

        return null;
    }
}
