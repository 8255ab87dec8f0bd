/*
 * Places a horizontal laser trigger at a muzzle transform every frame and stretches an optional
 * sprite visual to match. LateUpdate snaps the object to the origin with no rotation or scale,
 * sizes the box collider to run maxRange units to the right of the muzzle, then positions and
 * scales the visual. If the visual references are not assigned, they are looked up from a child
 * named Visual.
 */
using UnityEngine;

[RequireComponent(typeof(BoxCollider2D))]
public class UltimateLaserView : MonoBehaviour
{
    [Header("Config")]
    [SerializeField] private Transform origin;
    [SerializeField] private float maxRange = 40f;

    [SerializeField] private float hitboxHeight = 0.6f;

    [Header("Sprite Visual")]
    [Tooltip("Дочерний объект Visual со SpriteRenderer/Animator.")]
    [SerializeField] private Transform visualRoot;
    [SerializeField] private SpriteRenderer visualRenderer;

    [Tooltip("Высота визуального лазера в world units.")]
    [SerializeField] private float visualHeight = 0.75f;

    [Tooltip("Дополнительная длина свечения, чтобы лазер чуть заходил за хитбокс.")]
    [SerializeField] private float visualExtraLength = 0.8f;

    [Tooltip("Смещение визуала по X относительно центра хитбокса.")]
    [SerializeField] private float visualOffsetX;

    [Tooltip("Смещение визуала по Y относительно точки выстрела.")]
    [SerializeField] private float visualOffsetY;

    [Tooltip("Автоматически растягивать sprite под maxRange.")]
    [SerializeField] private bool autoScaleVisual = true;

    [Header("Old LineRenderer")]
    [Tooltip("Если на объекте остался LineRenderer, выключить его автоматически.")]
    [SerializeField] private bool disableLineRenderer = true;

    private BoxCollider2D box;

    private void Awake()
    {
        box = GetComponent<BoxCollider2D>();
        // The collider is forced to be a trigger, so overlaps are reported as trigger events
        // rather than collisions.
        box.isTrigger = true;

        CacheVisualRefs();

        if (disableLineRenderer)
        {
            LineRenderer line = GetComponent<LineRenderer>();
            if (line != null) line.enabled = false;
        }
    }

    private void OnEnable()
    {
        CacheVisualRefs();

        if (visualRenderer != null)
            visualRenderer.enabled = true;
    }

    private void OnDisable()
    {
        if (visualRenderer != null)
            visualRenderer.enabled = false;
    }

    private void LateUpdate()
    {
        if (origin == null) return;

        Vector3 muzzlePos = origin.position;

        transform.position = muzzlePos;
        // Rotation and scale are reset so the box sizes below are in world units and the beam
        // always points along +X.
        transform.rotation = Quaternion.identity;
        transform.localScale = Vector3.one;

        box.size = new Vector2(maxRange, hitboxHeight);
        // An offset of half the length puts the box's left edge on the muzzle; for example,
        // maxRange 40 gives a box centred 20 units ahead that spans 0 to 40.
        box.offset = new Vector2(maxRange * 0.5f, 0f);

        UpdateVisual();
    }

    private void UpdateVisual()
    {
        if (visualRoot == null)
            return;

        float visualLength = maxRange + visualExtraLength;

        // The visual is centred on the hitbox centre, so with zero offset the extra length sticks
        // out equally at both ends: 0.8 extra adds 0.4 behind the muzzle and 0.4 past the range.
        visualRoot.localPosition = new Vector3(
            maxRange * 0.5f + visualOffsetX,
            visualOffsetY,
            0f
        );

        visualRoot.localRotation = Quaternion.identity;

        if (!autoScaleVisual ||
            visualRenderer == null ||
            visualRenderer.sprite == null)
        {
            return;
        }

        Vector2 spriteSize = visualRenderer.sprite.bounds.size;

        if (spriteSize.x <= 0.0001f || spriteSize.y <= 0.0001f)
            return;

        // Scale converts sprite size to target size; for example, a 2 by 0.5 sprite with a length
        // of 40.8 and a height of 0.75 gets a scale of 20.4 by 1.5.
        float scaleX = visualLength / spriteSize.x;
        float scaleY = visualHeight / spriteSize.y;

        visualRoot.localScale = new Vector3(scaleX, scaleY, 1f);
    }

    private void CacheVisualRefs()
    {
        if (visualRoot == null)
        {
            Transform found = transform.Find("Visual");

            if (found != null)
                visualRoot = found;
        }

        if (visualRenderer == null &&
            visualRoot != null)
        {
            visualRenderer = visualRoot.GetComponent<SpriteRenderer>();
        }
    }

    public void SetOrigin(Transform t) => origin = t;
    public void SetMaxRange(float r) => maxRange = Mathf.Max(1f, r);
}
