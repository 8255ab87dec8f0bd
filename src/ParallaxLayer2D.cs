/*
 * Scrolls a horizontal strip of sprite tiles so that it keeps spanning an orthographic camera's
 * view; the strip starts from two assigned tiles, and clones of the second tile are added when
 * more are needed. Initialize runs lazily from every entry point and fills runtimeTiles. Each
 * LateUpdate does one of two things. It may rebuild the strip at the camera's left edge, which
 * happens on pending recenter frames, after a camera jump, or when coverage has a gap. Otherwise
 * it moves every tile by the scroll speed plus a share of the camera's motion, sends tiles that
 * have left the view to the far end, and closes the seams. Separately, vertical alignment holds
 * the tiles at a captured y offset from the camera, either for a timer or continuously. The
 * execution order of 1000 makes this LateUpdate run after scripts with a lower order, so the
 * camera moves those scripts make in their own LateUpdate are already visible here.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runtime horizontal looping for exactly two background copies.
/// Extra copies are created automatically only when the camera view is wider than the
/// two placed tiles, for example because the game camera uses another FOV/aspect.
/// No static scene duplicates are required.
/// </summary>
[DefaultExecutionOrder(1000)]
public class ParallaxLayer2D : MonoBehaviour
{
    [Header("Tiles (2 base copies)")]
    public Transform tile1;
    public Transform tile2;

    [Header("Motion")]
    [Tooltip("Negative value moves the background to the left.")]
    public float scrollSpeed = -1f;

    [Tooltip("If enabled, the background keeps moving while Time.timeScale is 0.")]
    public bool useUnscaledTime = true;

    [Header("Loop")]
    [Tooltip("How far outside the camera a tile may travel before it is recycled.")]
    [Min(0f)] public float prewarm = 1f;

    [Tooltip("Automatically creates extra runtime copies when two tiles are not wide enough for the camera.")]
    public bool autoCreateExtraTiles = true;

    [Tooltip("Safety limit for automatically created tiles, including the two assigned base tiles.")]
    [Min(2)] public int maxAutoTiles = 12;

    [Header("Seam Fix")]
    [Tooltip("Small overlap between neighbouring tiles in screen pixels. Usually 1-3 pixels is enough.")]
    [Min(0f)] public float seamOverlapPixels = 2f;

    [Tooltip("Additional overlap in world units. Normally leave at 0.")]
    [Min(0f)] public float extraOverlapWorld = 0f;

    [Tooltip("Optional group snapping. Leave at 0 unless you specifically need it.")]
    [Min(0f)] public float snapStep = 0f;

    [Range(0f, 0.5f)]
    public float parallaxFactor = 0f;

    [Header("Camera")]
    public Camera targetCamera;

    [Header("Start / Camera Reset")]
    public bool recenterOnAwake = true;

    [Tooltip("How many LateUpdate frames the layer recenters after a menu/game camera switch.")]
    [Min(1)] public int recenterFrames = 4;

    [Tooltip("A sudden camera movement larger than this value recenters the layer. 0 disables this check.")]
    [Min(0f)] public float cameraTeleportThreshold = 2f;

    /// <summary>
    /// Every tile the layer moves: tile1 first, then tile2 and the clones. Most passes re-sort the
    /// list by left bound, so index order is spatial, not creation order.
    /// </summary>
    private readonly List<Transform> runtimeTiles = new List<Transform>();
    /// <summary>
    /// Camera position after the last handled frame. Camera x motion for parallax and jump
    /// detection is measured from it, which is why recentering, pausing and resuming all reset it.
    /// </summary>
    private Vector3 lastCameraPosition;
    /// <summary>
    /// Number of upcoming LateUpdate frames that rebuild the strip instead of scrolling.
    /// RequestRecenter only ever raises it.
    /// </summary>
    private int pendingRecenterFrames;
    /// <summary>
    /// Widest camera width the tiles were built for. LateUpdate adds tiles only when the current
    /// width exceeds it by more than 0.01.
    /// </summary>
    private float builtForCameraWidth;
    private bool initialized;
    /// <summary>
    /// Shared by both coverage warnings, so at most one of them is logged per component.
    /// </summary>
    private bool warnedAboutTileLimit;

    // Vertical alignment: keeps the tiles at a fixed vertical offset from the camera.
    private bool verticalReferenceCaptured;
    // Vertical offset between the camera position and tile1 (tile1.position.y - camera.position.y), captured on init.
    private float tile1ToCameraYOffset;
    // Remaining time the tiles should keep aligning to the camera vertically; 0 = off.
    private float verticalAlignmentTimer;
    // Set while the tiles should continuously match the camera instead of finishing on a fixed timer.
    private bool continuousVerticalAlignment;

    // While paused, the tiles stop moving but stay visible.
    private bool externallyPaused;

    public bool IsPaused => externallyPaused;

    private void Awake()
    {
        // A failed setup disables the component so LateUpdate stops running. On success the strip
        // is laid out immediately and is also rebuilt over the next recenterFrames frames.
        if (!Initialize())
        {
            enabled = false;
            return;
        }

        if (recenterOnAwake)
            RecenterToCamera();
        else
            AutoAlignTiles();

        RequestRecenter();
    }

    private void OnEnable()
    {
        // lastCameraPosition is stale after a disabled period, so re-enabling rebuilds the strip
        // over the next few frames.
        if (initialized)
            RequestRecenter();
    }

    private void Start()
    {
        RequestRecenter();
    }

    private void LateUpdate()
    {
        if (!Initialize())
            return;

        if (externallyPaused)
        {
            // Tracking the camera while paused keeps movement during the pause from being applied
            // as one parallax jump or treated as a teleport on resume.
            if (targetCamera != null)
                lastCameraPosition = targetCamera.transform.position;
            return;
        }

        float currentCameraWidth = GetCameraWidth(targetCamera);

        // A wider camera, for example after an aspect change, gets extra clones. Clones appear on
        // top of tile2, so a recenter is requested to lay them out.
        if (autoCreateExtraTiles && currentCameraWidth > builtForCameraWidth + 0.01f)
        {
            EnsureEnoughTiles();
            RequestRecenter();
        }

        Vector3 cameraPosition = targetCamera.transform.position;
        // Measured before any branch below can reset lastCameraPosition.
        float cameraMovementX = cameraPosition.x - lastCameraPosition.x;

        // Runs ahead of the recenter branches, so vertical alignment still applies on frames that
        // return early.
        UpdateVerticalCameraAlignment();

        if (pendingRecenterFrames > 0)
        {
            RecenterToCamera();
            pendingRecenterFrames--;
            return;
        }

        // Example: threshold 2, camera x goes from 0 to 5; the movement of 5 is at least 2, so the
        // strip is rebuilt rather than shifted by parallax, which at a factor of 0.2 would move it
        // 1 unit.
        if (cameraTeleportThreshold > 0f && Mathf.Abs(cameraMovementX) >= cameraTeleportThreshold)
        {
            RecenterToCamera();
            return;
        }

        // Catches gaps caused by anything that moved the camera or the tiles outside this
        // component.
        if (!CoversCameraView())
        {
            RecenterToCamera();
            return;
        }

        float deltaTime = useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
        // Example: scrollSpeed -1 and a delta of 0.016 move the strip 0.016 units left this frame.
        // With unscaled time it keeps moving while timeScale is 0.
        float autoScroll = scrollSpeed * deltaTime;

        // Depth factor relative to the camera (0 = no camera-relative drift at all).
        if (parallaxFactor > 0f)
            autoScroll += cameraMovementX * parallaxFactor;

        // Recycling runs before the seam pass, so CloseAllSeams re-packs a recycled tile exactly
        // against its new neighbour.
        MoveAllTiles(autoScroll);
        RecycleOffscreenTiles();
        CloseAllSeams();
        SnapAllTilesAsOneGroup();

        // Coverage can still fail, for example when maxAutoTiles caps the strip below what the
        // camera needs; the strip is then rebuilt.
        if (!CoversCameraView())
        {
            RecenterToCamera();
            return;
        }

        // Only scrolling frames update the reference here; the recenter paths set it inside
        // RecenterToCamera.
        lastCameraPosition = cameraPosition;
    }

    /// <summary>
    /// Call if something teleports the camera in another way.
    /// </summary>
    public void RequestRecenter(int frameCount = -1)
    {
        // A count of zero or less, including the default -1, means recenterFrames. The Max keeps a
        // longer pending request: with 4 pending, a request for 2 leaves 4.
        int frames = frameCount > 0 ? frameCount : recenterFrames;
        pendingRecenterFrames = Mathf.Max(pendingRecenterFrames, frames);
    }

    public void SetPaused(bool paused)
    {
        externallyPaused = paused;

        // Resetting here as well means the first frame after resuming measures camera motion from
        // this point, even if LateUpdate did not run during the pause.
        if (!paused && targetCamera != null)
            lastCameraPosition = targetCamera.transform.position;
    }

    /// <summary>
    /// Repeatedly re-applies the tile/camera vertical alignment for a short time, so the
    /// background doesn't shift vertically after a camera switch.
    /// Harmless if the vertical offset already matches — it just verifies.
    /// </summary>
    public void BeginVerticalCameraAlignment(float durationSeconds)
    {
        if (!Initialize())
            return;

        CaptureVerticalReferenceIfNeeded();
        // A negative duration counts as 0 and gives only the immediate alignment below. The Max
        // keeps a shorter request from cutting a running timer.
        verticalAlignmentTimer = Mathf.Max(verticalAlignmentTimer, Mathf.Max(0f, durationSeconds));

        AlignVerticalToCameraNow();
    }

    /// <summary>
    /// Keeps the tiles aligned to the camera vertically on EVERY LateUpdate frame until
    /// EndContinuousVerticalCameraAlignment is called.
    /// </summary>
    public void BeginContinuousVerticalCameraAlignment()
    {
        if (!Initialize())
            return;

        CaptureVerticalReferenceIfNeeded();
        // The timer is left alone; UpdateVerticalCameraAlignment skips decrementing it while this
        // flag is set.
        continuousVerticalAlignment = true;
        AlignVerticalToCameraNow();
    }

    /// <summary>
    /// Stops the continuous alignment; the tiles keep aligning for settleSeconds afterwards.
    /// </summary>
    public void EndContinuousVerticalCameraAlignment(float settleSeconds)
    {
        if (!Initialize())
            return;

        continuousVerticalAlignment = false;
        // After continuous mode ends, this settle time counts down in LateUpdate.
        verticalAlignmentTimer = Mathf.Max(verticalAlignmentTimer, Mathf.Max(0f, settleSeconds));
        AlignVerticalToCameraNow();
    }

    public void StopVerticalCameraAlignment()
    {
        // Only clears the flags; the tiles stay where they were last aligned.
        continuousVerticalAlignment = false;
        verticalAlignmentTimer = 0f;
    }

    [ContextMenu("Align Vertical To Camera Now")]
    public void AlignVerticalToCameraNow()
    {
        if (!Initialize() || targetCamera == null || tile1 == null)
            return;

        CaptureVerticalReferenceIfNeeded();

        // Example: offset -3 and camera y 10 give a target of 7 for tile1; if tile1 is at 6.5,
        // every tile moves up 0.5, which keeps the tiles' relative heights.
        float desiredTileY = targetCamera.transform.position.y + tile1ToCameraYOffset;
        float yDelta = desiredTileY - tile1.position.y;

        if (Mathf.Approximately(yDelta, 0f))
            return;

        Vector3 delta = new Vector3(0f, yDelta, 0f);

        for (int i = 0; i < runtimeTiles.Count; i++)
        {
            if (runtimeTiles[i] == null)
                continue;

            runtimeTiles[i].position += delta;
        }
    }

    [ContextMenu("Capture Current Vertical Offset")]
    public void CaptureCurrentVerticalOffset()
    {
        if (!Initialize() || targetCamera == null || tile1 == null)
            return;

        // Unlike CaptureVerticalReferenceIfNeeded, this overwrites an offset that was already
        // captured.
        tile1ToCameraYOffset = tile1.position.y - targetCamera.transform.position.y;
        verticalReferenceCaptured = true;
    }

    [ContextMenu("Recenter To Camera")]
    public void RecenterToCamera()
    {
        if (!Initialize())
            return;

        // Any newly needed clones are created first so the layout below includes them.
        EnsureEnoughTiles();

        float overlap = GetSeamOverlapWorld();
        // Example: camera x 0, orthographic size 5, aspect 16:9 gives a width of 17.78; with
        // prewarm 1 the first tile's left bound is -9.89. A 10-wide tile with overlap 0.02 puts
        // the next tile's left bound at 0.09.
        float nextMinX = GetCameraLeftEdgeX(targetCamera) - prewarm;

        for (int i = 0; i < runtimeTiles.Count; i++)
        {
            Transform tile = runtimeTiles[i];
            SetRendererMinX(tile, nextMinX);
            nextMinX = GetBounds(tile).max.x - overlap;
        }

        CloseAllSeams();
        SnapAllTilesAsOneGroup();
        lastCameraPosition = targetCamera.transform.position;
        // Recording the width stops LateUpdate from adding tiles again for this same width.
        builtForCameraWidth = Mathf.Max(builtForCameraWidth, GetCameraWidth(targetCamera));
    }

    [ContextMenu("Auto Align Base Tiles")]
    public void AutoAlignTiles()
    {
        // Needs no Initialize, so it also works from the context menu with an unassigned camera;
        // it only moves tile2 to sit against tile1's right edge.
        if (tile1 == null || tile2 == null)
            return;

        SpriteRenderer firstRenderer = GetSpriteRenderer(tile1);
        SpriteRenderer secondRenderer = GetSpriteRenderer(tile2);

        if (firstRenderer == null || secondRenderer == null || firstRenderer.sprite == null || secondRenderer.sprite == null)
            return;

        float overlap = GetSeamOverlapWorld();
        SetRendererMinX(tile2, firstRenderer.bounds.max.x - overlap);
    }

    private void UpdateVerticalCameraAlignment()
    {
        if (!continuousVerticalAlignment && verticalAlignmentTimer <= 0f)
            return;

        AlignVerticalToCameraNow();

        if (continuousVerticalAlignment)
            return;

        // The timer runs on the same clock as scrolling, so it also counts down while timeScale is
        // 0 when useUnscaledTime is set.
        float deltaTime = useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
        verticalAlignmentTimer = Mathf.Max(0f, verticalAlignmentTimer - deltaTime);
    }

    private void CaptureVerticalReferenceIfNeeded()
    {
        // Captures only once. Initialize calls this, so the offset normally comes from the tiles'
        // scene placement at startup, and only CaptureCurrentVerticalOffset replaces it.
        if (verticalReferenceCaptured || targetCamera == null || tile1 == null)
            return;

        tile1ToCameraYOffset = tile1.position.y - targetCamera.transform.position.y;
        verticalReferenceCaptured = true;
    }

    /// <summary>
    /// Returns at once after the first success. A failure leaves initialized false, so every later
    /// call retries and logs again. A missing camera falls back to Camera.main.
    /// </summary>
    private bool Initialize()
    {
        if (initialized)
            return true;

        if (targetCamera == null)
            targetCamera = Camera.main;

        if (targetCamera == null)
        {
            Debug.LogError("[" + name + "] Main Camera was not found.", this);
            return false;
        }

        if (!ValidateTile(tile1, "tile1") || !ValidateTile(tile2, "tile2"))
            return false;

        runtimeTiles.Clear();
        runtimeTiles.Add(tile1);

        // Assigning the same transform to both fields gives a one-tile list. EnsureEnoughTiles,
        // recycling and seam closing all return early with fewer than two tiles, so that tile
        // scrolls alone.
        if (tile2 != tile1)
            runtimeTiles.Add(tile2);

        EnsureEnoughTiles();
        CaptureVerticalReferenceIfNeeded();

        lastCameraPosition = targetCamera.transform.position;
        builtForCameraWidth = GetCameraWidth(targetCamera);
        initialized = true;
        return true;
    }

    private bool ValidateTile(Transform tile, string fieldName)
    {
        if (tile == null)
        {
            Debug.LogError("[" + name + "] Assign " + fieldName + ".", this);
            return false;
        }

        // GetBounds reads the renderer without a null check, so this validation is what makes
        // those reads valid; clones carry the same components.
        SpriteRenderer spriteRenderer = GetSpriteRenderer(tile);

        if (spriteRenderer == null || spriteRenderer.sprite == null)
        {
            Debug.LogError("[" + name + "] " + fieldName + " must contain a SpriteRenderer with a sprite.", tile);
            return false;
        }

        return true;
    }

    private void EnsureEnoughTiles()
    {
        if (runtimeTiles.Count < 2 || targetCamera == null)
            return;

        float overlap = GetSeamOverlapWorld();
        float narrowestTileWidth = float.MaxValue;

        for (int i = 0; i < runtimeTiles.Count; i++)
            narrowestTileWidth = Mathf.Min(narrowestTileWidth, GetBounds(runtimeTiles[i]).size.x);

        // The 0.01 floor keeps the division positive when the overlap is as wide as a tile.
        float stride = Mathf.Max(0.01f, narrowestTileWidth - overlap);
        // Example: narrowest width 10 and overlap 0.02 give a stride of 9.98; (17.78 + 2) / 9.98 =
        // 1.98, which rounds up to 2, plus one extra tile makes 3. A perspective camera has width
        // 0 here.
        int requiredTileCount = Mathf.CeilToInt((GetCameraWidth(targetCamera) + prewarm * 2f) / stride) + 1;
        requiredTileCount = Mathf.Max(2, requiredTileCount);

        if (!autoCreateExtraTiles)
        {
            WarnIfCoverageIsTooSmall(requiredTileCount);
            return;
        }

        int safeMaxTiles = Mathf.Max(2, maxAutoTiles);
        int targetTileCount = Mathf.Min(requiredTileCount, safeMaxTiles);
        // Clones share the donor's parent, and with that parent their local position puts them on
        // top of the donor until a layout pass moves them.
        Transform donor = tile2 != null ? tile2 : tile1;

        while (runtimeTiles.Count < targetTileCount)
        {
            GameObject copy = Instantiate(donor.gameObject, donor.parent);
            // Names are numbered by the resulting list size, so the third tile gets the suffix
            // _AutoCopy_3.
            copy.name = string.Format("{0}_AutoCopy_{1}", donor.name, runtimeTiles.Count + 1);
            runtimeTiles.Add(copy.transform);
        }

        if (requiredTileCount > safeMaxTiles && !warnedAboutTileLimit)
        {
            warnedAboutTileLimit = true;
            Debug.LogWarning(
                string.Format("[{0}] The camera needs about {1} parallax tiles, ", name, requiredTileCount) +
                string.Format("but Max Auto Tiles is {0}. Increase Max Auto Tiles or make the sprites wider.", safeMaxTiles),
                this);
        }

        builtForCameraWidth = Mathf.Max(builtForCameraWidth, GetCameraWidth(targetCamera));
    }

    private void WarnIfCoverageIsTooSmall(int requiredTileCount)
    {
        if (runtimeTiles.Count >= requiredTileCount || warnedAboutTileLimit)
            return;

        warnedAboutTileLimit = true;
        Debug.LogWarning(
            "[" + name + "] Two tiles are not enough for the current camera width. " +
            string.Format("Enable Auto Create Extra Tiles or add at least {0} tiles.", requiredTileCount),
            this);
    }

    private void MoveAllTiles(float deltaX)
    {
        if (Mathf.Approximately(deltaX, 0f))
            return;

        Vector3 delta = new Vector3(deltaX, 0f, 0f);

        for (int i = 0; i < runtimeTiles.Count; i++)
            runtimeTiles[i].position += delta;
    }

    private void RecycleOffscreenTiles()
    {
        if (runtimeTiles.Count < 2)
            return;

        float cameraLeft = GetCameraLeftEdgeX(targetCamera);
        float cameraRight = GetCameraRightEdgeX(targetCamera);
        float overlap = GetSeamOverlapWorld();

        // The list is re-sorted on each pass, so a large jump can recycle several tiles in one
        // frame; twice the tile count bounds the loop.
        for (int guard = 0; guard < runtimeTiles.Count * 2; guard++)
        {
            SortTilesLeftToRight();

            Transform leftTile = runtimeTiles[0];
            Transform rightTile = runtimeTiles[runtimeTiles.Count - 1];

            Bounds leftBounds = GetBounds(leftTile);
            Bounds rightBounds = GetBounds(rightTile);

            // Example: camera left edge -8.89 and prewarm 1; a tile whose right bound is below
            // -9.89 moves to start just before the rightmost tile's right bound.
            if (leftBounds.max.x < cameraLeft - prewarm)
            {
                SetRendererMinX(leftTile, rightBounds.max.x - overlap);
                continue;
            }

            if (rightBounds.min.x > cameraRight + prewarm)
            {
                SetRendererMaxX(rightTile, leftBounds.min.x + overlap);
                continue;
            }

            break;
        }
    }

    /// <summary>
    /// The leftmost tile stays put, and each following tile is re-packed against its left
    /// neighbour, so gaps or extra overlap cannot persist between frames.
    /// </summary>
    private void CloseAllSeams()
    {
        if (runtimeTiles.Count < 2)
            return;

        SortTilesLeftToRight();
        float overlap = GetSeamOverlapWorld();

        for (int i = 1; i < runtimeTiles.Count; i++)
        {
            Bounds previousBounds = GetBounds(runtimeTiles[i - 1]);
            SetRendererMinX(runtimeTiles[i], previousBounds.max.x - overlap);
        }
    }

    private void SnapAllTilesAsOneGroup()
    {
        if (snapStep <= 0f || runtimeTiles.Count == 0)
            return;

        // The anchor is the leftmost tile's transform x, not its bound. Example: snapStep 0.05 and
        // anchor 1.23 give 1.25, so all tiles shift by 0.02 and the seams are kept.
        float anchorX = runtimeTiles[0].position.x;
        float snappedAnchorX = Mathf.Round(anchorX / snapStep) * snapStep;
        float snapDelta = snappedAnchorX - anchorX;

        if (Mathf.Approximately(snapDelta, 0f))
            return;

        Vector3 delta = new Vector3(snapDelta, 0f, 0f);

        for (int i = 0; i < runtimeTiles.Count; i++)
            runtimeTiles[i].position += delta;
    }

    /// <summary>
    /// Checks only the outer edges of the sorted strip, within 0.001, not gaps between tiles. For a
    /// perspective camera both edges equal the camera's x.
    /// </summary>
    private bool CoversCameraView()
    {
        if (runtimeTiles.Count == 0 || targetCamera == null)
            return false;

        SortTilesLeftToRight();

        float cameraLeft = GetCameraLeftEdgeX(targetCamera);
        float cameraRight = GetCameraRightEdgeX(targetCamera);
        const float epsilon = 0.001f;

        Bounds leftBounds = GetBounds(runtimeTiles[0]);
        Bounds rightBounds = GetBounds(runtimeTiles[runtimeTiles.Count - 1]);

        return leftBounds.min.x <= cameraLeft + epsilon && rightBounds.max.x >= cameraRight - epsilon;
    }

    private void SortTilesLeftToRight()
    {
        runtimeTiles.Sort((a, b) => GetBounds(a).min.x.CompareTo(GetBounds(b).min.x));
    }

    private SpriteRenderer GetSpriteRenderer(Transform tile)
    {
        return tile != null ? tile.GetComponent<SpriteRenderer>() : null;
    }

    private Bounds GetBounds(Transform tile)
    {
        return GetSpriteRenderer(tile).bounds;
    }

    /// <summary>
    /// Moves the transform by the gap between the desired and the current renderer bound, so
    /// placement does not depend on the sprite pivot.
    /// </summary>
    private void SetRendererMinX(Transform tile, float desiredMinX)
    {
        Bounds bounds = GetBounds(tile);
        float delta = desiredMinX - bounds.min.x;
        tile.position += new Vector3(delta, 0f, 0f);
    }

    private void SetRendererMaxX(Transform tile, float desiredMaxX)
    {
        Bounds bounds = GetBounds(tile);
        float delta = desiredMaxX - bounds.max.x;
        tile.position += new Vector3(delta, 0f, 0f);
    }

    private float GetSeamOverlapWorld()
    {
        float pixelOverlapWorld = 0f;

        if (targetCamera != null && targetCamera.orthographic)
        {
            int screenHeight = Mathf.Max(1, targetCamera.pixelHeight);
            // Example: size 5 on a 1080-pixel-high view gives 10 / 1080 ≈ 0.00926 world units per
            // pixel, so 2 pixels ≈ 0.0185. The floor of 1 pixel avoids dividing by zero.
            float worldUnitsPerPixel = targetCamera.orthographicSize * 2f / screenHeight;
            pixelOverlapWorld = seamOverlapPixels * worldUnitsPerPixel;
        }

        // For a non-orthographic camera only extraOverlapWorld applies.
        return Mathf.Max(0f, pixelOverlapWorld + extraOverlapWorld);
    }

    private float GetCameraWidth(Camera cameraToMeasure)
    {
        if (cameraToMeasure == null)
            return 0f;

        if (cameraToMeasure.orthographic)
            return cameraToMeasure.orthographicSize * 2f * cameraToMeasure.aspect;

        // A non-orthographic camera measures 0 wide, so tile counts fall back to the prewarm span
        // and both edges collapse to the camera's x.
        return 0f;
    }

    private float GetCameraLeftEdgeX(Camera cameraToMeasure)
    {
        if (cameraToMeasure == null)
            return 0f;

        if (cameraToMeasure.orthographic)
            return cameraToMeasure.transform.position.x - GetCameraWidth(cameraToMeasure) * 0.5f;

        return cameraToMeasure.transform.position.x;
    }

    private float GetCameraRightEdgeX(Camera cameraToMeasure)
    {
        if (cameraToMeasure == null)
            return 0f;

        if (cameraToMeasure.orthographic)
            return cameraToMeasure.transform.position.x + GetCameraWidth(cameraToMeasure) * 0.5f;

        return cameraToMeasure.transform.position.x;
    }
}
