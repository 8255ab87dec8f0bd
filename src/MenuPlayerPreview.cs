/*
 * Spawns a copy of the player prefab under a root transform for a menu screen and strips it of
 * physics, collisions, sound and most scripts. It keeps the copy floating at a fixed viewport
 * point in front of a camera. ShowPreview and PlayLaunchFlyOut both spawn lazily through
 * SpawnIfNeeded and then call RefreshFromSave, which loads saved upgrade levels into the ship,
 * rebuilds it and reapplies the exhaust, hiding and sorting tweaks. Update bobs the root each
 * frame while it is visible and not launching, and the launch coroutine takes the root over,
 * slides it off the right edge, can hide it, and then calls back. All motion uses unscaled time,
 * so it keeps running when Time.timeScale is zero.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MenuPlayerPreview : MonoBehaviour
{
    [Header("Prefab")]
    [SerializeField] private GameObject playerPrefab;
    [SerializeField] private Camera previewCamera;

    [Header("Camera placement")]
    [SerializeField] private bool anchorToCamera = true;

    /// <summary>
    /// Viewport coordinates run from 0 to 1 starting at the bottom-left, so the default 0.5, 0.62
    /// centres the ship horizontally and 62% of the way up the screen.
    /// </summary>
    [SerializeField] private Vector2 viewportPosition = new Vector2(0.5f, 0.62f);
    /// <summary>
    /// Passed as the viewport z, which ViewportToWorldPoint treats as world distance in front of
    /// the camera.
    /// </summary>
    [SerializeField] private float distanceFromCamera = 10f;

    [Header("Spawn")]
    [SerializeField] private Transform previewRoot;
    /// <summary>
    /// These three are applied once to the spawned instance, relative to previewRoot, right after
    /// instantiation.
    /// </summary>
    [SerializeField] private Vector3 spawnedLocalPosition = Vector3.zero;
    [SerializeField] private Vector3 spawnedLocalEulerAngles = Vector3.zero;
    [SerializeField] private Vector3 spawnedLocalScale = Vector3.one;

    [Header("Idle menu flight")]
    [SerializeField] private bool animateIdleFlight = true;
    /// <summary>
    /// The bob amplitudes are world units added to the base position, and tiltAngle is degrees of z
    /// roll.
    /// </summary>
    [SerializeField] private float bobAmplitudeY = 0.12f;
    [SerializeField] private float bobAmplitudeX = 0.04f;
    /// <summary>
    /// Multiplies unscaled time to get the phase that Update feeds into its three sine waves.
    /// </summary>
    [SerializeField] private float bobSpeed = 1.2f;
    [SerializeField] private float tiltAngle = 1.5f;

    [Header("Launch transition")]
    [SerializeField] private float launchFlyOutDuration = 0.45f;
    /// <summary>
    /// Added past the right edge, so the exit point is viewport x = 1 + 0.35 = 1.35, off screen at
    /// the same height as viewportPosition.
    /// </summary>
    [SerializeField] private float launchExitViewportOffsetX = 0.35f;
    /// <summary>
    /// Maps normalized time 0..1 to a blend factor. Because the lerp is unclamped, a curve that
    /// leaves 0..1 overshoots the start or end pose. A null curve means linear motion.
    /// </summary>
    [SerializeField] private AnimationCurve launchFlyOutCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    [SerializeField] private bool hidePreviewAfterLaunch = true;

    [Header("Preview behaviour")]
    [SerializeField] private bool destroyOnHide = false;
    [SerializeField] private bool setPreviewTagToUntagged = true;

    [Header("Menu exhaust")]
    [SerializeField] private bool forceMenuIdleExhaust = true;

    /// <summary>
    /// Exact, case-sensitive short type names (without namespace) of the MonoBehaviours that
    /// PrepareAsMenuPreview leaves enabled; every other script on the instance is disabled.
    /// </summary>
    [Header("Keep these scripts enabled on preview")]
    [SerializeField]
    private string[] keepEnabledBehaviourNames =
    {
        "ShipBuildAndApply",
        "ShipVisualUpgrades",
        "PlayerExhaustVisual",
        "SpriteFlipbookLoop"
    };

    /// <summary>
    /// Any descendant whose name contains one of these entries is deactivated, so an entry matches
    /// as a substring and not only as a full name; blank entries are skipped.
    /// </summary>
    [Header("Force hide objects by name")]
    [SerializeField]
    private string[] forceHideObjectNames =
    {
        "LaserRoot",
        "UltimateLaser",
        "MuzzleFlashPrefab",
        "DeathFx",
        "Damage"
    };

    [Header("Optional sorting override")]
    [SerializeField] private bool overrideSpriteSorting = true;
    [SerializeField] private string sortingLayerName = "Player";
    /// <summary>
    /// Added to each renderer's original order rather than its current one, so repeated refreshes
    /// do not stack the offset.
    /// </summary>
    [SerializeField] private int sortingOrderOffset = 100;

    /// <summary>
    /// Null until SpawnIfNeeded succeeds, and null again after a destroying hide; most helpers
    /// return early while it is null.
    /// </summary>
    private GameObject spawnedPlayer;
    private ShipBuildAndApply shipBuild;
    /// <summary>
    /// Captured once by CacheStartPose. The local position is used only when anchorToCamera is off,
    /// while the rotation is the base for the idle tilt and the launch end pose.
    /// </summary>
    private Vector3 manualRootStartLocalPosition;
    private Quaternion rootStartLocalRotation;
    private bool startPoseCached;

    /// <summary>
    /// previewVisible gates Update, and launchRunning hands the root to the launch coroutine so
    /// that Update stops writing to it.
    /// </summary>
    private bool previewVisible;
    private bool launchRunning;
    private Coroutine launchRoutine;

    /// <summary>
    /// Keys are the renderers of the current instance and are cleared when it is destroyed, so the
    /// offset is always applied to the order each renderer had when first seen.
    /// </summary>
    private readonly Dictionary<SpriteRenderer, int> originalSortingOrders =
        new Dictionary<SpriteRenderer, int>();

    /// <summary>
    /// Caches the pose early, before any show or launch moves the root.
    /// </summary>
    private void Awake()
    {
        CacheStartPose();
    }

    /// <summary>
    /// Each frame builds a base world position, either from the camera viewport point or by
    /// converting the cached local start position to world space through the parent (a root with no
    /// parent uses it directly as world), and then adds the idle bob.
    /// </summary>
    private void Update()
    {
        if (!previewVisible)
            return;

        if (launchRunning)
            return;

        if (previewRoot == null)
            return;

        Vector3 basePosition;

        if (anchorToCamera)
        {
            basePosition = GetCameraWorldPosition(viewportPosition);
        }
        else
        {
            basePosition = previewRoot.parent == null
                ? manualRootStartLocalPosition
                : previewRoot.parent.TransformPoint(manualRootStartLocalPosition);
        }

        Quaternion rotation = rootStartLocalRotation;

        if (animateIdleFlight)
        {
            // Three sines with phase ratios 1, 0.55 and 0.8 keep x, y and roll out of step. For
            // example, at unscaled time 1 with bobSpeed 1.2, t is 1.2 and yOffset is sin(1.2) ×
            // 0.12 ≈ 0.11.
            float t = Time.unscaledTime * bobSpeed;

            float xOffset = Mathf.Sin(t * 0.55f) * bobAmplitudeX;
            float yOffset = Mathf.Sin(t) * bobAmplitudeY;
            float zTilt = Mathf.Sin(t * 0.8f) * tiltAngle;

            // Position is set in world space while rotation is set in local space, so the tilt
            // composes with the cached local rotation.
            previewRoot.position = basePosition + new Vector3(
                xOffset,
                yOffset,
                0f
            );

            previewRoot.localRotation = rotation * Quaternion.Euler(
                0f,
                0f,
                zTilt
            );
        }
        else
        {
            previewRoot.position = basePosition;
            previewRoot.localRotation = rotation;
        }
    }

    /// <summary>
    /// Stops a running launch first, and that launch's onComplete is then never invoked. The root
    /// is placed before spawning so a new instance appears at the preview point, and the saved
    /// build is reapplied on every show.
    /// </summary>
    public void ShowPreview()
    {
        CacheStartPose();

        if (launchRoutine != null)
        {
            StopCoroutine(launchRoutine);
            launchRoutine = null;
        }

        launchRunning = false;
        previewVisible = true;

        PlaceRootInCameraView();

        SpawnIfNeeded();

        if (spawnedPlayer != null)
            spawnedPlayer.SetActive(true);

        RefreshFromSave();
    }

    /// <summary>
    /// Also clears launchRunning, since the launch routine calls this at its end. With
    /// destroyOnHide the references and the sorting cache are dropped together, so a later spawn
    /// starts fresh.
    /// </summary>
    public void HidePreview()
    {
        previewVisible = false;
        launchRunning = false;

        if (spawnedPlayer == null)
            return;

        if (destroyOnHide)
        {
            Destroy(spawnedPlayer);
            spawnedPlayer = null;
            shipBuild = null;
            originalSortingOrders.Clear();
            return;
        }

        spawnedPlayer.SetActive(false);
    }

    /// <summary>
    /// Replaces any earlier launch, and the stopped one never reaches its callback. onComplete may
    /// be null.
    /// </summary>
    public void PlayLaunchFlyOut(System.Action onComplete)
    {
        if (launchRoutine != null)
            StopCoroutine(launchRoutine);

        launchRoutine = StartCoroutine(LaunchFlyOutRoutine(onComplete));
    }

    /// <summary>
    /// The fly-out starts from wherever the root currently is, bob offset included, and ends at the
    /// off-screen exit point with an extra -4 degrees of z roll. If previewRoot is null, the
    /// callback fires at once.
    /// </summary>
    private IEnumerator LaunchFlyOutRoutine(System.Action onComplete)
    {
        CacheStartPose();

        previewVisible = true;
        launchRunning = true;

        SpawnIfNeeded();

        if (spawnedPlayer != null)
            spawnedPlayer.SetActive(true);

        RefreshFromSave();

        if (previewRoot == null)
        {
            onComplete?.Invoke();
            yield break;
        }

        Vector3 startPos = previewRoot.position;
        Vector2 exitViewport = new Vector2(
            1f + launchExitViewportOffsetX,
            viewportPosition.y
        );

        Vector3 endPos = GetCameraWorldPosition(exitViewport);

        Quaternion startRot = previewRoot.localRotation;
        Quaternion endRot = rootStartLocalRotation * Quaternion.Euler(0f, 0f, -4f);

        float elapsed = 0f;
        // Floored at 0.01 s so that a zero or negative setting still finishes almost at once
        // without dividing by zero.
        float duration = Mathf.Max(0.01f, launchFlyOutDuration);

        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;

            float normalized = Mathf.Clamp01(elapsed / duration);
            float curved = launchFlyOutCurve != null
                ? launchFlyOutCurve.Evaluate(normalized)
                : normalized;

            previewRoot.position = Vector3.LerpUnclamped(startPos, endPos, curved);
            previewRoot.localRotation = Quaternion.SlerpUnclamped(startRot, endRot, curved);

            yield return null;
        }

        // Snaps to the exact end pose, because the curve's value at 1 need not be 1.
        previewRoot.position = endPos;
        previewRoot.localRotation = endRot;

        launchRunning = false;
        launchRoutine = null;

        // Hiding happens before the callback, so the callback sees the preview already hidden or
        // destroyed.
        if (hidePreviewAfterLaunch)
            HidePreview();

        onComplete?.Invoke();
    }

    /// <summary>
    /// Order matters here. Saved levels go into the ship's state before RebuildAndApply, and the
    /// exhaust, hide and sorting steps run after it so that their settings are the last ones
    /// written.
    /// </summary>
    public void RefreshFromSave()
    {
        SpawnIfNeeded();

        if (shipBuild == null)
        {
            Debug.LogWarning("[MenuPlayerPreview] ShipBuildAndApply not found on spawned player prefab.", this);
            return;
        }

        ApplySavedUpgradeLevels(shipBuild);

        shipBuild.RebuildAndApply();

        ConfigureExhaustForMenu();
        ForceHidePreviewOnlyObjects();
        ApplySortingOverrideIfNeeded();
    }

    private void SpawnIfNeeded()
    {
        if (spawnedPlayer != null)
            return;

        if (playerPrefab == null)
        {
            Debug.LogWarning("[MenuPlayerPreview] Player prefab is not assigned.", this);
            return;
        }

        // Falls back to this object's transform as the root when none is assigned.
        if (previewRoot == null)
            previewRoot = transform;

        PlaceRootInCameraView();

        spawnedPlayer = Instantiate(playerPrefab, previewRoot);
        spawnedPlayer.name = "MENU_PREVIEW_Player";

        spawnedPlayer.transform.localPosition = spawnedLocalPosition;
        spawnedPlayer.transform.localEulerAngles = spawnedLocalEulerAngles;
        spawnedPlayer.transform.localScale = spawnedLocalScale;

        if (setPreviewTagToUntagged)
            SetTagRecursively(spawnedPlayer, "Untagged");

        // Scripts are disabled before the ShipBuildAndApply lookup, which still finds it because
        // the search includes inactive and disabled components.
        PrepareAsMenuPreview(spawnedPlayer);

        shipBuild = spawnedPlayer.GetComponentInChildren<ShipBuildAndApply>(true);

        // These steps run here as well as in RefreshFromSave, so a fresh instance is set up even
        // when RefreshFromSave exits early because ShipBuildAndApply is missing.
        ConfigureExhaustForMenu();
        ForceHidePreviewOnlyObjects();
        ApplySortingOverrideIfNeeded();
    }

    /// <summary>
    /// Zeroes velocities and turns off simulation so the bodies neither move nor collide, disables
    /// all 2D colliders and audio sources, and enables or disables every script by the keep list.
    /// Inactive children are included.
    /// </summary>
    private void PrepareAsMenuPreview(GameObject root)
    {
        Rigidbody2D[] bodies = root.GetComponentsInChildren<Rigidbody2D>(true);

        for (int i = 0; i < bodies.Length; i++)
        {
            bodies[i].velocity = Vector2.zero;
            bodies[i].angularVelocity = 0f;
            bodies[i].simulated = false;
        }

        Collider2D[] colliders = root.GetComponentsInChildren<Collider2D>(true);

        for (int i = 0; i < colliders.Length; i++)
        {
            colliders[i].enabled = false;
        }

        AudioSource[] audioSources = root.GetComponentsInChildren<AudioSource>(true);

        for (int i = 0; i < audioSources.Length; i++)
        {
            audioSources[i].enabled = false;
        }

        MonoBehaviour[] monos = root.GetComponentsInChildren<MonoBehaviour>(true);

        for (int i = 0; i < monos.Length; i++)
        {
            var mb = monos[i];
            if (mb == null) continue;

            string typeName = mb.GetType().Name;
            mb.enabled = ShouldKeepBehaviourEnabled(typeName);
        }
    }

    /// <summary>
    /// A linear scan, and a null list disables every script.
    /// </summary>
    private bool ShouldKeepBehaviourEnabled(string typeName)
    {
        if (keepEnabledBehaviourNames == null)
            return false;

        for (int i = 0; i < keepEnabledBehaviourNames.Length; i++)
        {
            if (typeName == keepEnabledBehaviourNames[i])
                return true;
        }

        return false;
    }

    /// <summary>
    /// Re-enables exhaust and flipbook scripts even when the keep list left them off. It switches
    /// each exhaust into menu preview mode and refreshes it, and it calls SetUseUnscaledTime(true)
    /// on each flipbook.
    /// </summary>
    private void ConfigureExhaustForMenu()
    {
        if (!forceMenuIdleExhaust)
            return;

        if (spawnedPlayer == null)
            return;

        PlayerExhaustVisual[] exhausts =
            spawnedPlayer.GetComponentsInChildren<PlayerExhaustVisual>(true);

        for (int i = 0; i < exhausts.Length; i++)
        {
            var exhaust = exhausts[i];

            if (exhaust == null)
                continue;

            exhaust.enabled = true;
            exhaust.SetMenuPreviewMode(true, true);
            exhaust.ForceRefresh();
        }

        SpriteFlipbookLoop[] flipbooks =
            spawnedPlayer.GetComponentsInChildren<SpriteFlipbookLoop>(true);

        for (int i = 0; i < flipbooks.Length; i++)
        {
            var flipbook = flipbooks[i];

            if (flipbook == null)
                continue;

            flipbook.enabled = true;
            flipbook.SetUseUnscaledTime(true);
        }
    }

    /// <summary>
    /// Walks every ShipUpgradeId value and copies its saved level into the ship's state, so ids
    /// added to the enum are picked up here without further changes.
    /// </summary>
    private void ApplySavedUpgradeLevels(ShipBuildAndApply targetShip)
    {
        if (targetShip == null)
            return;

        System.Array values = System.Enum.GetValues(typeof(ShipUpgradeId));

        for (int i = 0; i < values.Length; i++)
        {
            ShipUpgradeId id = (ShipUpgradeId)values.GetValue(i);
            int level = ShipUpgradeSave.LoadLevel(id);

            targetShip.State.SetLevel(id, level);
        }
    }

    /// <summary>
    /// Checks every descendant, inactive ones included, against the name list; the first matching
    /// entry deactivates it and ends the inner loop. For example, an entry "Damage" also matches an
    /// object named "DamageSmoke".
    /// </summary>
    private void ForceHidePreviewOnlyObjects()
    {
        if (spawnedPlayer == null)
            return;

        if (forceHideObjectNames == null)
            return;

        Transform[] transforms = spawnedPlayer.GetComponentsInChildren<Transform>(true);

        for (int i = 0; i < transforms.Length; i++)
        {
            Transform current = transforms[i];

            if (current == null)
                continue;

            for (int n = 0; n < forceHideObjectNames.Length; n++)
            {
                string objectName = forceHideObjectNames[n];

                if (string.IsNullOrWhiteSpace(objectName))
                    continue;

                if (current.name == objectName || current.name.Contains(objectName))
                {
                    current.gameObject.SetActive(false);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// For example, a renderer first seen with order 5 gets 105 with an offset of 100, and it stays
    /// at 105 on later calls instead of reaching 205. Renderers that appear after the first call
    /// are cached at the order they have at that point.
    /// </summary>
    private void ApplySortingOverrideIfNeeded()
    {
        if (!overrideSpriteSorting)
            return;

        if (spawnedPlayer == null)
            return;

        SpriteRenderer[] renderers = spawnedPlayer.GetComponentsInChildren<SpriteRenderer>(true);

        for (int i = 0; i < renderers.Length; i++)
        {
            SpriteRenderer renderer = renderers[i];

            if (renderer == null)
                continue;

            if (!originalSortingOrders.ContainsKey(renderer))
                originalSortingOrders.Add(renderer, renderer.sortingOrder);

            renderer.sortingLayerName = sortingLayerName;
            renderer.sortingOrder = originalSortingOrders[renderer] + sortingOrderOffset;
        }
    }

    /// <summary>
    /// Does nothing when not anchored, leaving the root where the scene put it. Otherwise it snaps
    /// the root to the viewport point with the cached rotation and no bob.
    /// </summary>
    private void PlaceRootInCameraView()
    {
        if (!anchorToCamera)
            return;

        if (previewRoot == null)
            previewRoot = transform;

        previewRoot.position = GetCameraWorldPosition(viewportPosition);
        previewRoot.localRotation = rootStartLocalRotation;
    }

    /// <summary>
    /// Prefers the assigned camera over Camera.main. With no camera at all it logs a warning and
    /// returns the root's current position, or the origin when there is no root, so callers leave
    /// the root in place.
    /// </summary>
    private Vector3 GetCameraWorldPosition(Vector2 viewport)
    {
        Camera targetCamera = previewCamera != null
            ? previewCamera
            : Camera.main;

        if (targetCamera == null)
        {
            Debug.LogWarning("[MenuPlayerPreview] No preview camera found. Assign Main Camera.", this);

            if (previewRoot != null)
                return previewRoot.position;

            return Vector3.zero;
        }

        return targetCamera.ViewportToWorldPoint(
            new Vector3(viewport.x, viewport.y, distanceFromCamera)
        );
    }

    /// <summary>
    /// Unity throws when a tag is not defined. The catch only logs, and objects retagged before the
    /// throw keep the new tag.
    /// </summary>
    private void SetTagRecursively(GameObject root, string tagName)
    {
        try
        {
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);

            for (int i = 0; i < transforms.Length; i++)
            {
                transforms[i].gameObject.tag = tagName;
            }
        }
        catch
        {
            Debug.LogWarning("[MenuPlayerPreview] Could not set preview tag. Check that tag exists.", this);
        }
    }

    /// <summary>
    /// Runs only once per component lifetime, so later calls keep the first pose even after the
    /// root has moved.
    /// </summary>
    private void CacheStartPose()
    {
        if (startPoseCached)
            return;

        if (previewRoot == null)
            previewRoot = transform;

        manualRootStartLocalPosition = previewRoot.localPosition;
        rootStartLocalRotation = previewRoot.localRotation;

        startPoseCached = true;
    }
}
