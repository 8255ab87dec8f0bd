/*
 * Drives a follow point that the camera tracks. Each LateUpdate it takes X from the player plus an
 * offset, and Y from either a fixed world height or the player's height. Both axes are smoothed
 * with SmoothDamp, and a fading random shake is added on top. Zone triggers call EnterCaveMode,
 * EnterOpenMode or SetMode to switch the Y mode. Open mode gives the ship mover vertical limits
 * taken from the camera's visible height, while cave mode widens them to a cave range. On a cave
 * exit, the parallax layers are told to start, and later end, a vertical camera alignment.
 */
using UnityEngine;

public class CameraFollowProxy2D : MonoBehaviour
{
    public enum YMode { LockToFixedY, FollowPlayerY }

    [Header("Target")]
    public Transform player;

    [Header("Camera")]
    public Camera targetCamera;

    [Header("Mode")]
    public YMode mode = YMode.LockToFixedY;

    [Tooltip("Зафиксированный мировой Y камеры в открытой местности.")]
    public float fixedY = 0f;

    [Header("Framing Offset (player position in frame)")]
    [Tooltip("Смещение точки слежения относительно игрока.")]
    public Vector2 followOffset = new(-3f, 0f);

    [Header("Smoothing")]
    [Tooltip("Плавность движения точки слежения по Y. Меньше = быстрее.")]
    public float ySmoothTime = 0.25f;
    [Tooltip("Плавность по X. Обычно 0, чтобы камера не отставала по горизонтали.")]
    public float xSmoothTime = 0.0f;

    [Header("Open Area: Clamp Player Inside Camera")]
    [Tooltip("В открытой местности ограничивать корабль верхней и нижней границей камеры.")]
    public bool clampPlayerYInOpen = true;

    [Tooltip("Дополнительный запас от края камеры в мировых единицах.")]
    [Min(0f)]
    public float clampMargin = 0.2f;

    [Tooltip("Учитывать высоту Collider2D корабля, чтобы за экран не выходил не только центр корабля, но и сам корабль.")]
    public bool includePlayerColliderExtents = true;

    [Header("Cave: Free Vertical Movement")]
    [Tooltip("В пещере снять ограничения открытой зоны. Реальными границами становятся стены пещеры.")]
    public bool unlockPlayerYInCave = true;
    /// <summary>
    /// Wide default range handed to the mover in cave mode; OnValidate swaps the pair if it is
    /// entered in reverse order.
    /// </summary>
    [SerializeField] float caveMinY = -1000f;
    [SerializeField] float caveMaxY = 1000f;

    [Header("Parallax On Cave Exit")]
    [Tooltip("После выхода из пещеры подстроить параллакс по высоте новой зафиксированной камеры.")]
    public bool alignParallaxOnOpenTransition = true;

    [Tooltip("Можно назначить вручную. Если список пуст, активные ParallaxLayer2D будут найдены автоматически.")]
    [SerializeField] ParallaxLayer2D[] parallaxLayers;

    [Tooltip("Сколько секунд параллакс следует за камерой по Y, пока Cinemachine заканчивает переход. Потом Y снова фиксируется.")]
    [Min(0f)]
    public float parallaxVerticalAlignSeconds = 1.0f;

    /// <summary>
    /// SmoothDamp velocity state for each axis, kept between frames; it only changes while the
    /// matching smooth time is above zero.
    /// </summary>
    float velY;
    float velX;

    ShipMover2D cachedMover;
    Collider2D cachedPlayerCollider;
    /// <summary>
    /// Smoothed follow position without shake. Smoothing starts from this value instead of
    /// transform.position, so the shake offset never feeds back into the next frame's damping.
    /// </summary>
    Vector3 baseFollowPosition;

    [Header("Hit Shake")]
    [SerializeField] float defaultShakeDuration = 0.1f;
    [SerializeField] float defaultShakeStrength = 0.05f;

    /// <summary>
    /// Shake countdown, the length it started from, and the peak radius; GetShakeOffset scales the
    /// radius by timer divided by duration.
    /// </summary>
    float shakeTimer;
    float shakeDuration;
    float shakeStrength;

    public YMode Mode => mode;
    public float FixedY => fixedY;

    void Awake()
    {
        if (targetCamera == null)
            targetCamera = Camera.main;

        // A fixedY that is approximately zero is treated as unset and replaced by the object's
        // starting height.
        if (Mathf.Approximately(fixedY, 0f))
            fixedY = transform.position.y;

        baseFollowPosition = transform.position;

        ResolveParallaxLayers();
    }
    void OnValidate()
    {
        ySmoothTime = Mathf.Max(0f, ySmoothTime);
        xSmoothTime = Mathf.Max(0f, xSmoothTime);
        clampMargin = Mathf.Max(0f, clampMargin);
        parallaxVerticalAlignSeconds = Mathf.Max(0f, parallaxVerticalAlignSeconds);

        // Keeps caveMinY at or below caveMaxY so the limits sent to the mover stay ordered.
        if (caveMinY > caveMaxY)
        {
            float tmp = caveMinY;
            caveMinY = caveMaxY;
            caveMaxY = tmp;
        }
    }
    void LateUpdate()
    {
        if (player == null)
            return;

        ResolveRuntimeReferences();

        // In open mode the mover's limits are recomputed every frame because they follow the
        // camera's current Y.
        if (mode == YMode.LockToFixedY && clampPlayerYInOpen && cachedMover != null && targetCamera != null)
        {
            ApplyOpenClampToMover();
        }

        float targetX = player.position.x + followOffset.x;

        // В пещере камера следует за Y игрока с небольшой плавностью.
        // В открытой местности Y остаётся фиксированным, а корабль ограничивается внутри кадра.
        float targetY =
            (mode == YMode.FollowPlayerY
                ? player.position.y
                : fixedY)
            + followOffset.y;

        // A smooth time of zero skips SmoothDamp and snaps straight to the target; zero is the
        // default for X.
        float desiredBaseX = xSmoothTime > 0f
            ? Mathf.SmoothDamp(baseFollowPosition.x, targetX, ref velX, xSmoothTime)
            : targetX;

        float desiredBaseY = ySmoothTime > 0f
            ? Mathf.SmoothDamp(baseFollowPosition.y, targetY, ref velY, ySmoothTime)
            : targetY;

        // Z is carried over from the current transform, so only X and Y are driven here.
        baseFollowPosition = new Vector3(
            desiredBaseX,
            desiredBaseY,
            transform.position.z
        );

        transform.position = baseFollowPosition + GetShakeOffset();
    }
    public void EnterCaveMode(float? newSmooth = null)
    {
        mode = YMode.FollowPlayerY;
        // Calls StopVerticalCameraAlignment on every active parallax layer before switching to
        // player-following Y.
        StopParallaxVerticalAlignment();

        if (newSmooth.HasValue)
            ySmoothTime = Mathf.Max(0f, newSmooth.Value);

        ResolveRuntimeReferences();

        // Cave limits replace the open-area clamp. With unlockPlayerYInCave off, the mover keeps
        // the last limits it was given.
        if (unlockPlayerYInCave && cachedMover != null)
        {
            cachedMover.SetVerticalLimits(caveMinY, caveMaxY);
        }
    }
    public void EnterOpenMode(bool overrideFixedY, float requestedFixedY, float? newSmooth = null)
    {
        // Captured before mode changes, because both the fixedY choice and the parallax step
        // depend on whether a cave is being left.
        bool wasCaveMode = mode == YMode.FollowPlayerY;

        if (newSmooth.HasValue)
            ySmoothTime = Mathf.Max(0f, newSmooth.Value);

        // An explicit value wins. Otherwise, leaving a cave sets fixedY so that fixedY plus
        // followOffset.y equals the player's Y. For example, a player at 12 with an offset of 2
        // gives fixedY 10 and a target of 12, so the camera holds its height. Going from open mode
        // to open mode without an override keeps the old fixedY.
        if (overrideFixedY)
        {
            fixedY = requestedFixedY;
        }
        else if (wasCaveMode && player != null)
        {
            // Плавно фиксируем уровень там, где игрок находился на момент выхода из пещеры.
            fixedY = player.position.y - followOffset.y;
        }

        mode = YMode.LockToFixedY;

        ResolveRuntimeReferences();

        // Applied at once so the ship is bounded from this call on, not only from the next
        // LateUpdate.
        if (clampPlayerYInOpen && cachedMover != null && targetCamera != null)
        {
            ApplyOpenClampToMover();
        }

        // Parallax alignment is only ended on a real cave-to-open switch.
        if (wasCaveMode && alignParallaxOnOpenTransition)
        {
            FinishParallaxExitAlignment();
        }
    }
    /// <summary>
    /// Starts continuous vertical alignment on each active layer; FinishParallaxExitAlignment,
    /// reached from EnterOpenMode, makes the matching end call with parallaxVerticalAlignSeconds.
    /// </summary>
    public void PrepareCaveExitParallax()
    {
        if (!alignParallaxOnOpenTransition)
            return;

        ResolveParallaxLayers();

        if (parallaxLayers == null)
            return;

        for (int i = 0; i < parallaxLayers.Length; i++)
        {
            ParallaxLayer2D layer = parallaxLayers[i];

            if (layer == null || !layer.isActiveAndEnabled)
                continue;

            layer.BeginContinuousVerticalCameraAlignment();
        }
    }
    public void SetMode(YMode newMode, float? newFixedY = null, float? newSmooth = null)
    {
        if (newMode == YMode.FollowPlayerY)
        {
            EnterCaveMode(newSmooth);
            return;
        }

        // Without a new fixedY, the current fixedY is passed with override off, so a cave exit
        // still picks the player-based height.
        EnterOpenMode(newFixedY.HasValue, newFixedY ?? fixedY, newSmooth);
    }
    public void Shake()
    {
        Shake(defaultShakeDuration, defaultShakeStrength);
    }

    public void Shake(float duration, float strength)
    {
        // Duration is floored at 0.01 so the fade ratio in GetShakeOffset has a positive divisor.
        // A new call restarts the shake rather than adding to it.
        shakeDuration = Mathf.Max(0.01f, duration);
        shakeTimer = shakeDuration;
        shakeStrength = Mathf.Max(0f, strength);
    }

    void ResolveRuntimeReferences()
    {
        if (targetCamera == null)
            targetCamera = Camera.main;

        if (player == null)
            return;

        // Both lookups are cached and are not searched again once found.
        if (cachedMover == null)
            cachedMover = player.GetComponent<ShipMover2D>();

        if (cachedPlayerCollider == null)
            cachedPlayerCollider = FindBestPlayerCollider();
    }

    Collider2D FindBestPlayerCollider()
    {
        if (player == null)
            return null;

        // Includes inactive children. The first non-trigger collider is returned; if all of them
        // are triggers the first one found is used, and null when there are none.
        Collider2D[] found = player.GetComponentsInChildren<Collider2D>(true);

        Collider2D firstValid = null;

        for (int i = 0; i < found.Length; i++)
        {
            Collider2D col = found[i];

            if (col == null)
                continue;

            if (firstValid == null)
                firstValid = col;

            // Нам нужен collider самого корабля.
            // Trigger-коллайдеры для уровней, кристаллов и зон обычно не нужны для вертикального ограничения.
            if (!col.isTrigger)
                return col;
        }

        return firstValid;
    }

    void ApplyOpenClampToMover()
    {
        if (targetCamera == null || cachedMover == null)
            return;

        // Only an orthographic camera gives a half height. With a perspective camera the band
        // shrinks around camY, by the margin and the collider extents alone.
        float halfHeight = targetCamera.orthographic
            ? targetCamera.orthographicSize
            : 0f;

        float camY = targetCamera.transform.position.y;

        float playerHalfHeight = 0f;

        if (includePlayerColliderExtents && cachedPlayerCollider != null)
        {
            playerHalfHeight = cachedPlayerCollider.bounds.extents.y;
        }

        // Example: camera Y 0, size 5, margin 0.2 and collider half height 0.5 give bottom -4.3
        // and top 4.3.
        float bottom = camY - halfHeight + clampMargin + playerHalfHeight;
        float top = camY + halfHeight - clampMargin - playerHalfHeight;

        // На случай совсем маленького масштаба корабля или странной камеры.
        // Если диапазон схлопнулся, ставим корабль в центр экрана.
        if (bottom > top)
        {
            float center = (bottom + top) * 0.5f;
            top = center;
            bottom = center;
        }

        cachedMover.SetVerticalLimits(bottom, top);
    }

    void FinishParallaxExitAlignment()
    {
        ResolveParallaxLayers();

        if (parallaxLayers == null)
            return;

        for (int i = 0; i < parallaxLayers.Length; i++)
        {
            ParallaxLayer2D layer = parallaxLayers[i];

            if (layer == null || !layer.isActiveAndEnabled)
                continue;

            layer.EndContinuousVerticalCameraAlignment(parallaxVerticalAlignSeconds);
        }
    }

    void StopParallaxVerticalAlignment()
    {
        ResolveParallaxLayers();

        if (parallaxLayers == null)
            return;

        for (int i = 0; i < parallaxLayers.Length; i++)
        {
            ParallaxLayer2D layer = parallaxLayers[i];

            if (layer == null || !layer.isActiveAndEnabled)
                continue;

            layer.StopVerticalCameraAlignment();
        }
    }
    /// <summary>
    /// Searches the scene only when the array is null or empty. A filled array, whether assigned or
    /// found earlier, is reused as is, so layers created later are not added.
    /// </summary>
    void ResolveParallaxLayers()
    {
        if (parallaxLayers != null && parallaxLayers.Length > 0)
            return;

        parallaxLayers = FindObjectsByType<ParallaxLayer2D>(FindObjectsSortMode.None);
    }

    Vector3 GetShakeOffset()
    {
        if (shakeTimer <= 0f)
            return Vector3.zero;

        // The countdown runs here, so the shake advances once per LateUpdate. With duration 0.1,
        // after 0.05 s t is 0.5 and the offset radius is half of shakeStrength.
        shakeTimer -= Time.deltaTime;

        float t = Mathf.Clamp01(shakeDuration <= 0f
            ? 0f
            : shakeTimer / shakeDuration);

        Vector2 random = Random.insideUnitCircle * shakeStrength * t;

        return new Vector3(random.x, random.y, 0f);
    }
}
