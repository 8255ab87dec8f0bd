/*
 * Drives an enemy that moves to a fixed x offset ahead of the player, then travels alongside at
 * the player's forward speed while bobbing vertically. After a random delay it plays a transform
 * that hands control to health and gun. OnEnable resets state and, if activateOnEnable is set,
 * starts at once; otherwise OnActivated starts it. FixedUpdate sets velocity according to the
 * state, and Update schedules and starts the transform. Reaching within lockToleranceX of the slot
 * switches to Locked and locks the gun. The transform completes in OnTransformAnimationFinished,
 * called either by the visuals or directly.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(Rigidbody2D))]
public class EscalatorController : MonoBehaviour, IActivatableEnemy
{
    /// <summary>
    /// BeginActivation ignores repeat calls, so calling this on an escalator that is already active
    /// has no effect.
    /// </summary>
    public void OnActivated()
    {
        BeginActivation();
    }

    [Header("Activation")]
    [SerializeField] private bool activateOnEnable = true;

    [Header("References")]
    [SerializeField] private Transform player;
    [SerializeField] private ShipMover2D playerMover;
    [SerializeField] private EscalatorHealth health;
    [SerializeField] private EscalatorGun gun;
    [SerializeField] private EscalatorVisuals visuals;

    [Header("Positioning")]
    [SerializeField] private float desiredOffsetX = 8f;
    [SerializeField] private float approachSpeed = 6f;
    [SerializeField] private float lockToleranceX = 0.35f;

    [Header("Hover")]
    [SerializeField] private float bobAmplitude = 0.35f;
    [SerializeField] private float bobFrequency = 0.8f;
    [SerializeField] private float maxVerticalSpeed = 5f;

    [Header("Locked Movement Fallback")]
    [Tooltip("Если ShipMover2D не найден, с такой X-скоростью Escalator будет держаться на месте/сопровождать игрока.")]
    [SerializeField] private float fallbackLockedSpeedX = 0f;

    [Header("Transformation")]
    [SerializeField] private float transformDelayMin = 2f;
    [SerializeField] private float transformDelayMax = 3f;

    [Header("Debug")]
    [SerializeField] private bool debugLogs = false;
    [SerializeField] private bool debugMovementLogs = false;

    private Rigidbody2D rb;

    private enum State
    {
        Approaching,
        Locked
    }

    private State state;

    private float spawnTime;
    /// <summary>
    /// Vertical centre of the bob, captured from the body's y on each enable.
    /// </summary>
    private float laneCenterY;

    /// <summary>
    /// Gates both movement and the transform timer. ResetState clears it on every enable.
    /// </summary>
    private bool activated;

    private bool transformScheduled;
    private bool transformStarted;
    private float transformAt;

    private void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        // With no gravity and rotation frozen, the velocity set each physics step alone positions
        // the body.
        rb.gravityScale = 0f;
        rb.freezeRotation = true;

        AutoWire();

        if (gun != null)
        {
            gun.SetLocked(false);
            gun.SetTransformed(false);
        }

        if (visuals != null)
            visuals.SetClosed();
    }

    private void OnEnable()
    {
        // Clears every per-life flag so a re-enabled escalator approaches, locks and transforms
        // again.
        ResetState();

        if (activateOnEnable)
            BeginActivation();
    }

    private void ResetState()
    {
        state = State.Approaching;
        spawnTime = Time.time;
        laneCenterY = rb != null ? rb.position.y : transform.position.y;

        activated = false;
        transformScheduled = false;
        transformStarted = false;
        transformAt = 0f;

        AutoWire();

        if (gun != null)
        {
            gun.SetLocked(false);
            gun.SetTransformed(false);
        }

        if (visuals != null)
            visuals.SetClosed();
    }

    private void BeginActivation()
    {
        if (activated)
            return;

        activated = true;
        AutoWire();

        if (debugLogs)
            Debug.Log("[EscalatorController] Activated", this);
    }

    private void Update()
    {
        if (!activated)
            return;

        if (health != null && health.IsDead)
            return;

        // Schedules once, only after locking and while untransformed. For example, min 2 and max 3
        // put the transform 2 to 3 seconds after locking.
        if (!transformScheduled
            && state == State.Locked
            && health != null
            && !health.IsTransformed)
        {
            float delay = UnityEngine.Random.Range(transformDelayMin, transformDelayMax);
            transformAt = Time.time + delay;
            transformScheduled = true;

            if (debugLogs)
                Debug.Log($"[EscalatorController] Transform scheduled in {delay} sec", this);
        }

        if (transformScheduled
            && !transformStarted
            && health != null
            && !health.IsTransformed
            && Time.time >= transformAt)
        {
            // Set before the animation starts so Update does not start it again while the callback
            // is pending.
            transformStarted = true;

            if (debugLogs)
                Debug.Log("[EscalatorController] Transform started", this);

            if (visuals != null)
                visuals.PlayTransform(OnTransformAnimationFinished);
            else
                OnTransformAnimationFinished();
        }
    }

    private void FixedUpdate()
    {
        if (!activated)
        {
            // Holds the body still until activation.
            rb.velocity = Vector2.zero;
            return;
        }

        // Runs on every physics step. It only does lookups for references that are still unset.
        AutoWire();

        if (player == null)
        {
            // With no player found, the body drifts left at 1 unit per second.
            rb.velocity = Vector2.left * 1f;
            return;
        }

        switch (state)
        {
            case State.Approaching:
                ApproachToSlot();
                return;

            case State.Locked:
                EscortWithPlayer();
                return;
        }
    }

    private void AutoWire()
    {
        if (player == null)
        {
            GameObject playerObj = GameObject.FindGameObjectWithTag("Player");
            if (playerObj != null)
                player = playerObj.transform;
        }

        if (playerMover == null && player != null)
        {
            playerMover = player.GetComponent<ShipMover2D>();

            if (playerMover == null)
                playerMover = player.GetComponentInParent<ShipMover2D>();

            if (playerMover == null)
                playerMover = player.root.GetComponent<ShipMover2D>();

            if (playerMover == null)
                playerMover = player.root.GetComponentInChildren<ShipMover2D>();
        }

        // Last resort is a scene-wide search, which also supplies the player transform if the tag
        // lookup failed.
        if (playerMover == null)
        {
            playerMover = FindObjectOfType<ShipMover2D>();
            if (playerMover != null && player == null)
                player = playerMover.transform;
        }

        if (health == null)
            health = GetComponent<EscalatorHealth>();

        if (gun == null)
            gun = GetComponent<EscalatorGun>();

        if (visuals == null)
            visuals = GetComponent<EscalatorVisuals>();
    }

    private void ApproachToSlot()
    {
        // Gap to the slot desiredOffsetX right of the player. A positive value means the slot is
        // further right.
        float dx = (player.position.x + desiredOffsetX) - rb.position.x;

        // Asks for the velocity that closes the gap in one physics step, capped at approachSpeed.
        // For example, dx 2 with a 0.02 s step asks for 100, clamped to 6.
        float vx = Mathf.Clamp(dx / Time.fixedDeltaTime, -approachSpeed, approachSpeed);

        // The sine bob has a period of 1/bobFrequency seconds, 1.25 s at 0.8, and swings
        // ±bobAmplitude around laneCenterY.
        float bob = Mathf.Sin((Time.time - spawnTime) * bobFrequency * Mathf.PI * 2f) * bobAmplitude;
        float targetY = laneCenterY + bob;

        // Same one-step correction as x, capped at maxVerticalSpeed so a large offset is closed
        // gradually.
        float vy = Mathf.Clamp((targetY - rb.position.y) / Time.fixedDeltaTime,
            -maxVerticalSpeed,
            maxVerticalSpeed);

        rb.velocity = new Vector2(vx, vy);

        if (debugMovementLogs)
            Debug.Log($"[EscalatorController] Approach dx={dx} velocity={rb.velocity}", this);

        // Checked after velocity is set, so Locked movement starts on the next step. Locked is not
        // left again until the next enable.
        if (Mathf.Abs(dx) <= lockToleranceX)
        {
            state = State.Locked;

            if (gun != null)
                gun.SetLocked(true);

            if (debugLogs)
                Debug.Log("[EscalatorController] Locked", this);
        }
    }

    private void EscortWithPlayer()
    {
        // Moves at the player's forward speed instead of steering toward the slot, so any gap left
        // within lockToleranceX at lock time is not corrected.
        float vx = fallbackLockedSpeedX;

        if (playerMover != null)
            vx = playerMover.ForwardSpeed;

        float bob = Mathf.Sin((Time.time - spawnTime) * bobFrequency * Mathf.PI * 2f) * bobAmplitude;
        float targetY = laneCenterY + bob;

        float vy = Mathf.Clamp((targetY - rb.position.y) / Time.fixedDeltaTime,
            -maxVerticalSpeed,
            maxVerticalSpeed);

        rb.velocity = new Vector2(vx, vy);

        if (debugMovementLogs)
            Debug.Log($"[EscalatorController] Locked velocity={rb.velocity}", this);
    }

    private void OnTransformAnimationFinished()
    {
        // The animation can finish after death, so this check keeps a dead escalator from
        // regaining HP or opening fire.
        if (health == null || health.IsDead)
            return;

        health.TransformNow();

        // Marking the gun transformed is what lets it start firing bursts.
        if (gun != null)
            gun.SetTransformed(true);

        if (debugLogs)
            Debug.Log("[EscalatorController] Transform finished, gun enabled", this);
    }
}
