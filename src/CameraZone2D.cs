/*
 * Trigger volume that reacts when a valid player collider enters. Depending on its zone type, it
 * switches the shared CameraFollowProxy2D into cave mode, open mode, or the cave-exit parallax
 * preparation step. The collider is forced to be a trigger in the editor and at runtime, and the
 * proxy is searched for in the scene when it isn't assigned. Entering colliders are filtered by
 * tag and by checks that skip preview ships in menus and shops.
 */
using UnityEngine;

[RequireComponent(typeof(Collider2D))]
public class CameraZone2D : MonoBehaviour
{
    public enum ZoneType
    {
        OpenArea_LockY,
        Cave_FollowY,
        CaveExit_PrepareParallax
    }

    [Header("Zone")]
    [SerializeField] ZoneType type = ZoneType.OpenArea_LockY;

    [Header("Open Area")]
    [Tooltip("Включи только если эта Open-зона всегда должна фиксировать камеру на конкретном мировом Y.")]
    [SerializeField] bool overrideFixedY = false;

    [Tooltip("Используется только при включённом Override Fixed Y.")]
    [SerializeField] float fixedY = 0f;

    [Header("Smooth")]
    [SerializeField] float ySmoothTimeInZone = 0.25f;

    [Header("Refs")]
    [SerializeField] CameraFollowProxy2D proxy;

    [Header("Safety")]
    [SerializeField] string playerTag = "Player";
    [SerializeField] bool ignorePreviewObjects = true;

    void Reset()
    {
        // Kept a trigger in Reset, Awake and OnValidate, since OnTriggerEnter2D only fires for
        // trigger contacts.
        GetComponent<Collider2D>().isTrigger = true;
    }

    void Awake()
    {
        GetComponent<Collider2D>().isTrigger = true;
        ResolveProxy();
    }

    void OnValidate()
    {
        Collider2D col = GetComponent<Collider2D>();

        if (col != null)
            col.isTrigger = true;

        ySmoothTimeInZone = Mathf.Max(0f, ySmoothTimeInZone);
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        if (!IsValidPlayer(other))
            return;

        ResolveProxy();

        if (proxy == null)
        {
            Debug.LogWarning($"[CameraZone2D] CameraFollowProxy2D not found for zone: {name}", this);
            return;
        }

        ApplyZone();
    }

    void ApplyZone()
    {
        // Open area is the fallback branch, so every type other than the two checked first enters
        // open mode with this zone's fixedY settings.
        if (type == ZoneType.Cave_FollowY)
        {
            proxy.EnterCaveMode(ySmoothTimeInZone);
            return;
        }

        if (type == ZoneType.CaveExit_PrepareParallax)
        {
            proxy.PrepareCaveExitParallax();
            return;
        }

        proxy.EnterOpenMode(overrideFixedY, fixedY, ySmoothTimeInZone);
    }

    bool IsValidPlayer(Collider2D other)
    {
        if (other == null)
            return false;

        // The tag is checked on both the collider and its rigidbody's object, so a tagged ship
        // with untagged child colliders still counts. A blank playerTag skips the tag test.
        Transform root = other.attachedRigidbody != null
            ? other.attachedRigidbody.transform
            : other.transform;

        if (
            !string.IsNullOrWhiteSpace(playerTag)
            && !other.CompareTag(playerTag)
            && !root.CompareTag(playerTag)
        )
        {
            return false;
        }

        if (!other.gameObject.activeInHierarchy)
            return false;

        if (ignorePreviewObjects)
        {
            // A case-insensitive substring match on the root and every parent, so any object whose
            // name contains Preview anywhere up the chain is ignored.
            if (HasObjectOrParentName(root, "Preview"))
                return false;

            if (HasComponentInParentsByName(root, "MenuPlayerPreview"))
                return false;

            if (HasComponentInParentsByName(root, "UpgradeShopUI"))
                return false;
        }

        return true;
    }

    void ResolveProxy()
    {
        if (proxy != null)
            return;

        // Includes inactive objects; the first one found is kept in the field for later calls.
        proxy = FindFirstObjectByType<CameraFollowProxy2D>(FindObjectsInactive.Include);
    }

    bool HasObjectOrParentName(Transform target, string part)
    {
        for (Transform t = target; t != null; t = t.parent)
        {
            if (t.name.IndexOf(part, System.StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }

        return false;
    }

    bool HasComponentInParentsByName(Transform target, string componentTypeName)
    {
        for (Transform t = target; t != null; t = t.parent)
        {
            Component[] components = t.GetComponents<Component>();

            for (int i = 0; i < components.Length; i++)
            {
                Component c = components[i];

                if (c == null)
                    continue;

                // Matches by short type name as a string, so the filtered component types don't
                // need to be referenced here.
                if (string.Equals(c.GetType().Name, componentTypeName, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        return false;
    }
}
