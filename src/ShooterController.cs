/*
 * Moves a shooter enemy by setting its Rigidbody2D velocity each physics step. It first flies
 * toward a horizontal slot inside the right edge of an orthographic camera, or at an offset from
 * the player. Once within lockToleranceX it switches to Locked, arms its ShooterGun, and keeps
 * escorting that slot. Vertically it hovers around a lane center with a sine bob, and
 * ConfigureFormationSlot spreads shooters of one wave in depth, lane height and bob phase. Player,
 * camera and mover references are looked up again on a throttled interval.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody2D))]
public class ShooterController : MonoBehaviour
{
    [Header("Horizontal Positioning")]
    [Tooltip("If enabled, the shooter keeps its combat position relative to the right edge of the camera, not to the player's nose.")]
    [SerializeField]
    private bool anchorToCameraRightEdge = true;

    [Tooltip("Fallback offset from the player when the gameplay camera cannot be found.")]
    [SerializeField]
    private float desiredOffsetX = 8f;

    [Tooltip("How far inside the visible right edge the first shooter should stay.")]
    [SerializeField, Min(0f)]
    private float rightEdgeInset = 2.6f;

    [Tooltip("Additional horizontal depth between shooters from the same wave.")]
    [SerializeField, Min(0f)]
    private float formationDepthSpacing = 1.7f;

    [SerializeField, Min(0.1f)]
    private float approachSpeed = 7f;

    [SerializeField, Min(0.01f)]
    private float lockToleranceX = 0.35f;

    [SerializeField, Min(0.1f)]
    private float horizontalCorrectionGain = 3f;

    [Header("Hover Formation")]
    [SerializeField, Min(0f)]
    private float bobAmplitude = 0.6f;

    [SerializeField, Min(0.01f)]
    private float bobFrequency = 1f;

    [SerializeField, Min(0.1f)]
    private float maxVerticalSpeed = 6f;

    [Tooltip("Extra vertical distance between shooters from the same wave.")]
    [SerializeField, Min(0f)]
    private float formationYSpacing = 1.6f;

    [Tooltip("Part of a full bob cycle added per formation slot. 0.5 makes two shooters move in opposite phases.")]
    [SerializeField, Range(0f, 1f)]
    private float formationPhaseStep = 0.5f;

    [Tooltip("Keeps the hover target away from the top and bottom edges of the camera.")]
    [SerializeField, Min(0f)]
    private float cameraVerticalPadding = 1.1f;

    [Header("Collision")]
    [Tooltip("Shooters do not physically push or stick to other shooters. Damage trigger colliders continue to work.")]
    [SerializeField]
    private bool ignorePhysicalCollisionWithOtherShooters = true;

    [SerializeField] private Camera targetCamera;
    [Header("Visuals")]
    [SerializeField] private ShooterVisualAnimator visualAnimator;

    [Header("Auto-find")]
    [SerializeField, Min(0.05f)] private float refetchInterval = 0.25f;

    private Rigidbody2D rb;
    private ShooterGun gun;
    private Transform player;
    private ShipMover2D playerMover;
    private float nextRefetchTime;
    /// <summary>
    /// Approaching moves to Locked once; only ResetRuntimeState, run when the object is re-enabled,
    /// returns it to Approaching.
    /// </summary>
    private enum State { Approaching, Locked }
    private State state;
    private float spawnTime;
    private float laneCenterY;
    private float bobPhaseRadians;
    private int formationIndex;
    private int formationCount = 1;
    /// <summary>
    /// Until a slot is assigned, the lane center is the spawn height and the bob phase is zero.
    /// </summary>
    private bool formationConfigured;
private void Awake()
{
    rb = GetComponent<Rigidbody2D>();
    // Gravity is off and rotation frozen because all motion comes from the velocity set in each
    // FixedUpdate.
    rb.gravityScale = 0f;
    rb.freezeRotation = true;
    gun = GetComponentInChildren<ShooterGun>(true);

    if (targetCamera == null)
    {
        targetCamera = Camera.main;
    }

    if (visualAnimator == null)
    {
        visualAnimator = GetComponentInChildren<ShooterVisualAnimator>(true);
    }

    ResetRuntimeState();
}

private void OnEnable()
{
    // Awake runs before the first OnEnable, so state is reset twice on spawn. On later re-enables
    // this restarts the approach from the current position and unlocks the gun.
    ResetRuntimeState();

    if (ignorePhysicalCollisionWithOtherShooters)
    {
        IgnoreSolidCollisionWithOtherShooters();
    }
}

/// <summary>
/// Assigns the wave formation slot. Formation slots split both horizontal depth and vertical bob phase.
/// </summary>
public void ConfigureFormationSlot(int slotIndex, int totalSlots)
{
    formationIndex = Mathf.Max(0, slotIndex);
    formationCount = Mathf.Max(1, totalSlots);
    formationConfigured = true;
    ApplyFormationParameters();

    if (ignorePhysicalCollisionWithOtherShooters)
    {
        IgnoreSolidCollisionWithOtherShooters();
    }
}

private void ResetRuntimeState()
{
    state = State.Approaching;
    spawnTime = Time.time;
    // Zero makes EnsureRefs search on the next physics step instead of waiting out the interval.
    nextRefetchTime = 0f;
    ApplyFormationParameters();

    if (gun != null) gun.SetLocked(false);
}

private void ApplyFormationParameters()
{
    // The lane is built around wherever the body is when this runs, so a later
    // ConfigureFormationSlot call recenters it on the current height.
    float spawnY = rb != null ? rb.position.y : transform.position.y;
    int count = Mathf.Max(1, formationCount);
    int index = Mathf.Clamp(formationIndex, 0, count - 1);
    // Example with 3 slots and spacing 1.6: slots 0, 1 and 2 get centered values −1, 0 and +1,
    // giving lane offsets −1.6, 0 and +1.6. With a phase step of 0.5, their bob phases are 0, π
    // and 2π (the same as 0).
    float centeredSlot = index - ((count - 1) * 0.5f);

    laneCenterY = spawnY + (centeredSlot * formationYSpacing);
    bobPhaseRadians = index * formationPhaseStep * Mathf.PI * 2f;

    if (!formationConfigured)
    {
        laneCenterY = spawnY;
        bobPhaseRadians = 0f;
    }
}

private void FixedUpdate()
{
    EnsureRefs();

    if (player == null || playerMover == null)
    {
        // Without a player, the shooter drifts left at one unit per second and the state machine
        // does not run.
        rb.velocity = Vector2.left;
        UpdateVisualVelocity();
        return;
    }

    switch (state)
    {
        case State.Approaching:
            ApproachToSlot();
            break;
        case State.Locked:
            EscortInSlot();
            break;
    }

    UpdateVisualVelocity();
}

    private void EnsureRefs()
    {
        if (Time.time < nextRefetchTime) return;
        nextRefetchTime = Time.time + refetchInterval;

        if (targetCamera == null) targetCamera = Camera.main;

        if (player == null)
        {
            var go = GameObject.FindGameObjectWithTag("Player");
            if (go != null) player = go.transform;
        }

        if (playerMover == null && player != null)
            playerMover = player.GetComponent<ShipMover2D>();

        // Falls back to any ShipMover2D in the scene and adopts its transform as the player.
        if (playerMover == null)
        {
            playerMover = FindObjectOfType<ShipMover2D>();
            if (playerMover != null) player = playerMover.transform;
        }
    }

private void ApproachToSlot()
{
    float targetX = ResolveTargetX();
    float errorX = targetX - rb.position.x;
    // The player's forward speed plus a proportional correction. For example, forward speed 4 with
    // the slot 1 unit ahead gives 4 + 1 × 3 = 7, then clamped to ±approachSpeed.
    float velocityX = Mathf.Clamp(
        (playerMover != null ? playerMover.ForwardSpeed : 0f) + errorX * horizontalCorrectionGain,
        -approachSpeed,
        approachSpeed);

    float velocityY = ResolveVerticalVelocity();

    rb.velocity = new Vector2(velocityX, velocityY);

    // The lock sound and gun arming happen only on this transition, once per approach.
    if (Mathf.Abs(errorX) <= lockToleranceX)
    {
        state = State.Locked;
        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayEnemyActivationGeneric();

        if (gun != null) gun.SetLocked(true);
    }
}

private void EscortInSlot()
{
    float targetX = ResolveTargetX();
    float errorX = targetX - rb.position.x;
    float velocityX = Mathf.Clamp(
        (playerMover != null ? playerMover.ForwardSpeed : 0f) + errorX * horizontalCorrectionGain,
        -approachSpeed,
        approachSpeed);

    float velocityY = ResolveVerticalVelocity();

    rb.velocity = new Vector2(velocityX, velocityY);
}

    private float ResolveTargetX()
{
    // Each slot sits formationDepthSpacing further left, so with the defaults slot 1 is 1.7 units
    // behind slot 0.
    float depthOffset = Mathf.Max(0, formationIndex) * formationDepthSpacing;

    if (anchorToCameraRightEdge && targetCamera != null && targetCamera.orthographic)
    {
        // Example: orthographic size 5 at 16:9 gives a half width of about 8.89, so slot 0 targets
        // camera x + 8.89 − 2.6, about camera x + 6.29.
        float halfWidth = targetCamera.orthographicSize * targetCamera.aspect;
        return targetCamera.transform.position.x + halfWidth - rightEdgeInset - depthOffset;
    }

    if (player != null) return player.position.x + desiredOffsetX - depthOffset;
    // With neither a usable camera nor a player, the current x is returned, so the horizontal
    // correction is zero.
    return rb.position.x;
}

    private float ResolveVerticalVelocity()
{
    float bobOffset = Mathf.Sin(
        (Time.time - spawnTime) * bobFrequency * Mathf.PI * 2f + bobPhaseRadians
    ) * bobAmplitude;

    float targetY = laneCenterY + bobOffset;

    if (targetCamera != null && targetCamera.orthographic)
    {
        float minY = targetCamera.transform.position.y - targetCamera.orthographicSize + cameraVerticalPadding;
        float maxY = targetCamera.transform.position.y + targetCamera.orthographicSize - cameraVerticalPadding;

        // The clamp is skipped when the padding exceeds the half height, since min would then be
        // above max.
        if (minY <= maxY)
        {
            targetY = Mathf.Clamp(targetY, minY, maxY);
        }
    }

    // Asks to close the whole gap in one physics step. At a 0.02 s step, a gap of 0.05 gives 2.5
    // units/s, and larger gaps are capped at maxVerticalSpeed.
    return Mathf.Clamp(
        (targetY - rb.position.y) / Time.fixedDeltaTime,
        -maxVerticalSpeed,
        maxVerticalSpeed
    );
}

private void IgnoreSolidCollisionWithOtherShooters()
{
    // Includes inactive shooters. Each shooter runs this on enable and on slot assignment, so
    // newly appearing shooters pair themselves with those already present.
    ShooterController[] shooters = FindObjectsOfType<ShooterController>(true);
    Collider2D[] myColliders = GetComponentsInChildren<Collider2D>(true);

    for (int i = 0; i < shooters.Length; i++)
    {
        ShooterController other = shooters[i];
        if (other == null || other == this) continue;

        Collider2D[] otherColliders = other.GetComponentsInChildren<Collider2D>(true);

        for (int a = 0; a < myColliders.Length; a++)
        {
            Collider2D mine = myColliders[a];
            if (mine == null || mine.isTrigger) continue;

            for (int b = 0; b < otherColliders.Length; b++)
            {
                Collider2D theirs = otherColliders[b];
                if (theirs == null || theirs.isTrigger) continue;

                Physics2D.IgnoreCollision(mine, theirs, true);
            }
        }
    }
}

    private void UpdateVisualVelocity()
    {
        if (visualAnimator != null)
        {
            visualAnimator.SetVelocity(rb.velocity);
        }
    }
}
