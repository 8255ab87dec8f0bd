/*
 * Moves the player ship on a Rigidbody2D with gravity and rotation disabled. Each physics step it
 * forces a constant forward x speed, eases y velocity toward the summed keyboard and mobile input,
 * and clamps the y position into a corridor. Collision callbacks watch for contacts on chosen
 * layers whose normal points back against forward motion, and open a short auto-slide window with
 * a chosen direction. While that window is open and player input is below the override threshold,
 * FixedUpdate uses the slide direction and a speed of at least autoSlideVerticalSpeed. It also
 * keeps the GameAudioManager engine sound active while enabled and switches its boost on whenever
 * vertical input is nonzero.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody2D))]
public class ShipMover2D : MonoBehaviour
{
    [Header("Movement")]
    [SerializeField] private float forwardSpeed = 6f;
    [SerializeField] private float verticalSpeed = 5f;
    [Tooltip("How quickly the ship reaches the requested vertical speed.")]
    [SerializeField] private float verticalAccel = 25f;

    [Header("Input")]
    [Tooltip("Оставляет управление W/S и стрелками через старый Input Manager.")]
    [SerializeField] private bool useKeyboardInput = true;
    [Tooltip("Разрешает экранные кнопки MobileHoldButton.")]
    [SerializeField] private bool useMobileInput = true;

    [Header("Corridor (Y limits)")]
    [SerializeField] private float minY = -3.5f;
    [SerializeField] private float maxY = 3.5f;

    [Header("Cave Anti-Stuck")]
    [Tooltip("Automatically slides the ship up or down when its nose catches a forward-facing cave wall.")]
    [SerializeField] private bool enableForwardWallAutoSlide = true;
    [Tooltip("Only collisions with these layers can trigger cave auto-slide. Assign CaveWall here.")]
    [SerializeField] private LayerMask autoSlideCollisionLayers = ~0;
    [Tooltip("How strongly the contact normal must point left to be treated as a wall blocking forward movement.")]
    [SerializeField, Range(0.05f, 0.95f)] private float blockingNormalXThreshold = 0.25f;
    [Tooltip("Automatic vertical speed used to slide around a protrusion when the player gives no vertical input.")]
    [SerializeField, Min(0f)] private float autoSlideVerticalSpeed = 5.5f;
    [Tooltip("How long the chosen slide direction remains active after a blocking contact.")]
    [SerializeField, Min(0.01f)] private float autoSlideHoldSeconds = 0.18f;
    [Tooltip("Player input stronger than this always overrides the automatic slide direction.")]
    [SerializeField, Range(0f, 1f)] private float manualInputOverrideThreshold = 0.1f;

    private Rigidbody2D rb;
    private Collider2D mainSolidCollider;
    /// <summary>
    /// Time.time until which the last chosen slide direction stays in force; each qualifying
    /// contact pushes it forward.
    /// </summary>
    private float autoSlideUntil;
    private float autoSlideDirection;

    public float ForwardSpeed => forwardSpeed;
    public float VerticalInput { get; private set; }
    /// <summary>
    /// Any input beyond 0.01 in either direction counts as boosting for the engine sound.
    /// </summary>
    public bool IsVerticalBoosting => Mathf.Abs(VerticalInput) > 0.01f;

    private void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        rb.gravityScale = 0f;
        rb.freezeRotation = true;

        // The first non-trigger collider found, inactive children included, gives the ship's
        // center for choosing a slide direction; triggers are skipped.
        foreach (Collider2D candidate in GetComponentsInChildren<Collider2D>(true))
        {
            if (candidate == null || candidate.isTrigger) continue;
            mainSolidCollider = candidate;
            break;
        }
    }

    private void OnEnable()
    {
        StartPlayerEngineAudio();
    }

    /// <summary>
    /// Called again here, so the engine sound still starts if the audio manager instance only
    /// becomes available after OnEnable.
    /// </summary>
    private void Start()
    {
        StartPlayerEngineAudio();
    }

    private void OnDisable()
    {
        StopPlayerEngineAudio();
    }

    private void FixedUpdate()
    {
        float keyboardInput = useKeyboardInput ? Input.GetAxisRaw("Vertical") : 0f;
        float mobileInput = useMobileInput ? MobileGameplayInput.VerticalAxis : 0f;
        // Both sources add before clamping: keyboard 1 plus mobile 1 gives 1, and keyboard 1 plus
        // mobile -1 cancels to 0.
        VerticalInput = Mathf.Clamp(keyboardInput + mobileInput, -1f, 1f);

        float requestedDirection = VerticalInput;
        // The window is inclusive, so the slide still applies on the step where Time.time equals
        // autoSlideUntil.
        bool slideActive = enableForwardWallAutoSlide && Time.time <= autoSlideUntil;
        if (slideActive && Mathf.Abs(VerticalInput) < manualInputOverrideThreshold)
        {
            requestedDirection = autoSlideDirection;
        }

        float requestedVerticalSpeed = verticalSpeed;
        if (slideActive && Mathf.Abs(VerticalInput) < manualInputOverrideThreshold)
        {
            // The slide is never slower than normal steering: verticalSpeed 5 and
            // autoSlideVerticalSpeed 5.5 give 5.5.
            requestedVerticalSpeed = Mathf.Max(verticalSpeed, autoSlideVerticalSpeed);
        }

        float target = requestedDirection * requestedVerticalSpeed;
        Vector2 vel = rb.velocity;
        // x is overwritten every step, so contact with a wall cannot lower the forward speed for
        // longer than one step.
        vel.x = forwardSpeed;
        // y changes by at most verticalAccel times the step. With 25 and a 0.02 s step that is 0.5
        // per step, so going from 0 to 5 takes 10 steps.
        vel.y = Mathf.MoveTowards(vel.y, target, verticalAccel * Time.fixedDeltaTime);
        rb.velocity = vel;

        // The position is clamped directly and y velocity is left as it is.
        Vector2 pos = rb.position;
        pos.y = Mathf.Clamp(pos.y, minY, maxY);
        rb.position = pos;

        UpdatePlayerEngineAudio();
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        EvaluateBlockingCollision(collision);
    }

    private void OnCollisionStay2D(Collision2D collision)
    {
        EvaluateBlockingCollision(collision);
    }

    private void EvaluateBlockingCollision(Collision2D collision)
    {
        if (!enableForwardWallAutoSlide || collision == null) return;

        // Turns the layer index into its single bit and tests it against the mask.
        int collisionLayerMask = 1 << collision.gameObject.layer;
        if ((autoSlideCollisionLayers.value & collisionLayerMask) == 0) return;

        float shipCenterY = mainSolidCollider != null
            ? mainSolidCollider.bounds.center.y
            : rb.worldCenterOfMass.y;

        for (int i = 0; i < collision.contactCount; i++)
        {
            ContactPoint2D contact = collision.GetContact(i);

            // Ignore ceiling/floor-like contacts. Only treat near-frontal wall contacts
            // (normal pointing left/back against the ship's forward motion) as blocking.
            bool frontalWallContact = contact.normal.x <= -blockingNormalXThreshold;
            if (!frontalWallContact) continue;

            float preferredDirection;
            // Priority is player input sign first, then the sign of the contact normal's y, then
            // which side of the ship's center the contact lies on.
            if (Mathf.Abs(VerticalInput) >= manualInputOverrideThreshold)
            {
                preferredDirection = Mathf.Sign(VerticalInput);
            }
            else if (Mathf.Abs(contact.normal.y) > 0.05f)
            {
                preferredDirection = Mathf.Sign(contact.normal.y);
            }
            else
            {
                // A contact at or above the center pushes the ship down, and one below pushes it
                // up.
                preferredDirection = contact.point.y >= shipCenterY ? -1f : 1f;
            }

            if (Mathf.Approximately(preferredDirection, 0f))
            {
                preferredDirection = autoSlideDirection != 0f ? autoSlideDirection : 1f;
            }

            // Only the first frontal contact sets the direction. OnCollisionStay2D keeps
            // refreshing the window, so the slide lasts while touching plus autoSlideHoldSeconds.
            autoSlideDirection = preferredDirection;
            autoSlideUntil = Time.time + autoSlideHoldSeconds;
            return;
        }
    }

    private void StartPlayerEngineAudio()
    {
        if (GameAudioManager.I == null) return;
        GameAudioManager.I.SetPlayerEngineActive(true);
        GameAudioManager.I.SetPlayerEngineBoost(false);
    }

    private void StopPlayerEngineAudio()
    {
        if (GameAudioManager.I == null) return;
        GameAudioManager.I.SetPlayerEngineActive(false);
        GameAudioManager.I.SetPlayerEngineBoost(false);
    }

    private void UpdatePlayerEngineAudio()
    {
        if (GameAudioManager.I == null) return;
        GameAudioManager.I.SetPlayerEngineActive(true);
        GameAudioManager.I.SetPlayerEngineBoost(IsVerticalBoosting);
    }

    /// <summary>
    /// Runs on inspector edits. It swaps reversed corridor limits and keeps the speeds non-negative
    /// and the hold time at least 0.01 s.
    /// </summary>
    private void OnValidate()
    {
        if (maxY < minY)
        {
            float t = minY;
            minY = maxY;
            maxY = t;
        }

        forwardSpeed = Mathf.Max(0f, forwardSpeed);
        verticalSpeed = Mathf.Max(0f, verticalSpeed);
        verticalAccel = Mathf.Max(0f, verticalAccel);
        autoSlideVerticalSpeed = Mathf.Max(0f, autoSlideVerticalSpeed);
        autoSlideHoldSeconds = Mathf.Max(0.01f, autoSlideHoldSeconds);
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        Gizmos.DrawLine(new Vector3(-1000f, minY, 0f), new Vector3(1000f, minY, 0f));
        Gizmos.DrawLine(new Vector3(-1000f, maxY, 0f), new Vector3(1000f, maxY, 0f));
    }

    /// <summary>
    /// The order of the arguments does not matter: (3, -2) gives min -2 and max 3.
    /// </summary>
    public void SetVerticalLimits(float newMinY, float newMaxY)
    {
        minY = Mathf.Min(newMinY, newMaxY);
        maxY = Mathf.Max(newMinY, newMaxY);
    }

    /// <summary>
    /// Replaces the three movement values with no clamping, unlike OnValidate; the next FixedUpdate
    /// uses them.
    /// </summary>
    public void ApplyStats(ShipRuntimeStats stats)
    {
        forwardSpeed = stats.forwardSpeed;
        verticalSpeed = stats.verticalSpeed;
        verticalAccel = stats.verticalAccel;
    }
}
