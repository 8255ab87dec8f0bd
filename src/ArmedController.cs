/*
 * Drives a flying ramming enemy through a five-state loop set in FixedUpdate: approach leftward
 * toward the player, wind up briefly, charge, then either retreat after a hit or reposition after
 * a miss, and return to approach. Every state sets the Rigidbody2D velocity directly, with a
 * vertical "magnet" that steers toward the player's height. Contact with the player damages only
 * during Charge and forces Retreat. The player reference is looked up at throttled intervals, and
 * each physics step pushes the velocity and a charge flag to the visual animator.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody2D))]
public class ArmedController : MonoBehaviour
{
    private enum State
    {
        Approach,
        Windup,
        Charge,
        Retreat,
        Reposition
    }

    [Header("References")]
    [SerializeField] private Transform player;

    [Header("Visuals")]
    [SerializeField] private ArmedVisualAnimator visualAnimator;

    [Header("Auto-find")]
    [SerializeField] private float refetchInterval = 0.25f;

    [Header("Damage")]
    [SerializeField] private int ramDamage = 1;
    [SerializeField] private float hitCooldown = 0.25f;

    [Header("Approach")]
    [SerializeField] private float approachSpeed = 3.5f;
    [SerializeField] private float approachMagnetY = 1.6f;
    [SerializeField] private float maxApproachVy = 5f;

    [Header("Windup Before Charge")]
    [SerializeField] private float chargeTriggerDistanceX = 8f;
    [SerializeField] private float windupDuration = 0.7f;
    [SerializeField] private float windupBackSpeed = 0.8f;
    [SerializeField] private float windupMagnetY = 2.5f;
    [SerializeField] private float maxWindupVy = 5f;

    [Header("Charge")]
    [SerializeField] private float chargeSpeed = 13f;
    [SerializeField] private float chargeMagnetY = 5f;
    [SerializeField] private float maxChargeVy = 10f;
    /// <summary>
    /// Distance in units past the player on the X axis before a charge counts as a miss.
    /// </summary>
    [Tooltip("Насколько далеко Armed должен пролететь за игрока, прежде чем считать промах.")]
    [SerializeField] private float missBehindDistanceX = 8f;

    [Header("Retreat After Hit")]
    [SerializeField] private float retreatAheadX = 10f;
    [SerializeField] private float retreatSpeed = 14f;

    [Header("Reposition After Miss")]
    [SerializeField] private float repositionAheadX = 10f;
    [SerializeField] private float repositionSpeed = 10f;

    [Header("Debug")]
    [SerializeField] private bool debugStateLogs;

    private Rigidbody2D rb;
    private State state;
    private float nextRefetchTime;
    private float nextHitTime;
    private float windupTimer;
    private bool hitDuringThisCharge;

    private void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        // Gravity and rotation are disabled because every state writes the full velocity each
        // physics step.
        rb.gravityScale = 0f;
        rb.freezeRotation = true;

        if (visualAnimator == null)
            visualAnimator = GetComponentInChildren<ArmedVisualAnimator>(true);
    }

    private void OnEnable()
    {
        // Every enable starts a fresh cycle from Approach with cleared timers and a forced player
        // lookup.
        state = State.Approach;
        nextRefetchTime = 0f;
        nextHitTime = 0f;
        windupTimer = 0f;
        hitDuringThisCharge = false;

        EnsurePlayer(true);
        UpdateVisualState();
    }

    private void FixedUpdate()
    {
        EnsurePlayer(false);

        if (player == null)
        {
            // With no player found, the enemy just drifts left at approach speed until a lookup
            // succeeds.
            rb.velocity = Vector2.left * approachSpeed;
            UpdateVisualState();
            return;
        }

        switch (state)
        {
            case State.Approach:
                ApproachMove();
                break;

            case State.Windup:
                WindupMove();
                break;

            case State.Charge:
                ChargeMove();
                break;

            case State.Retreat:
                RetreatMove();
                break;

            case State.Reposition:
                RepositionMove();
                break;
        }

        UpdateVisualState();
    }

    private void ApproachMove()
    {
        float vx = -approachSpeed;
        // Vertical speed is proportional to the height gap, clamped: a gap of 2 gives 3.2 with the
        // defaults, a gap of 4 gives 6.4, clamped to 5.
        float vy = Mathf.Clamp(
            (player.position.y - rb.position.y) * approachMagnetY,
            -maxApproachVy,
            maxApproachVy);

        rb.velocity = new Vector2(vx, vy);

        float dx = rb.position.x - player.position.x;

        // dx above zero means the enemy is still to the right of the player; it enters Windup once
        // that gap is at most 8 units, never when level with or behind the player.
        if (dx <= chargeTriggerDistanceX && dx > 0f)
        {
            windupTimer = windupDuration;
            SetState(State.Windup);
        }
    }

    private void WindupMove()
    {
        // Positive X velocity makes the enemy back off to the right while it winds up.
        float vx = windupBackSpeed;
        float vy = Mathf.Clamp(
            (player.position.y - rb.position.y) * windupMagnetY,
            -maxWindupVy,
            maxWindupVy);

        rb.velocity = new Vector2(vx, vy);

        // Counts down in physics time; 0.7 s is 35 steps at a 0.02 s fixed step.
        windupTimer -= Time.fixedDeltaTime;
        if (windupTimer <= 0f)
        {
            SetState(State.Charge);
        }
    }

    private void ChargeMove()
    {
        float vx = -chargeSpeed;
        float vy = Mathf.Clamp(
            (player.position.y - rb.position.y) * chargeMagnetY,
            -maxChargeVy,
            maxChargeVy);

        rb.velocity = new Vector2(vx, vy);

        // A successful hit already switches to Retreat inside TryHitPlayer, so this branch handles
        // a charge that ends 8 units or more past the player.
        if (rb.position.x < player.position.x - missBehindDistanceX && !hitDuringThisCharge)
        {
            SetState(State.Reposition);
        }
    }

    private void RetreatMove()
    {
        float targetX = player.position.x + retreatAheadX;
        float dx = targetX - rb.position.x;

        // Mathf.Sign returns 1 for zero, so the enemy always moves at full speed until the arrival
        // check; at 14 units/s and a 0.02 s step it moves 0.28 per step, less than the 0.6-wide
        // arrival window.
        float vx = Mathf.Sign(dx) * retreatSpeed;

        // Retreat and Reposition reuse the approach magnet and clamp for height tracking.
        float vy = Mathf.Clamp(
            (player.position.y - rb.position.y) * approachMagnetY,
            -maxApproachVy,
            maxApproachVy);

        rb.velocity = new Vector2(vx, vy);

        // The target X follows the player, so arrival is measured against the player's current
        // position each step.
        if (Mathf.Abs(dx) <= 0.3f)
            SetState(State.Approach);
    }

    private void RepositionMove()
    {
        float targetX = player.position.x + repositionAheadX;
        float dx = targetX - rb.position.x;

        float vx = Mathf.Sign(dx) * repositionSpeed;

        float vy = Mathf.Clamp(
            (player.position.y - rb.position.y) * approachMagnetY,
            -maxApproachVy,
            maxApproachVy);

        rb.velocity = new Vector2(vx, vy);

        if (Mathf.Abs(dx) <= 0.3f)
            SetState(State.Approach);
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        // Trigger and solid contacts share one path; both test the root object so child colliders
        // of the player count.
        TryHitPlayer(other.transform.root);
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        TryHitPlayer(collision.transform.root);
    }

    private void TryHitPlayer(Transform otherRoot)
    {
        if (otherRoot == null)
            return;

        if (!otherRoot.CompareTag("Player"))
            return;

        // Урон только во время атаки, чтобы не было касания возвратом, наездом сзади и т.д.
        if (state != State.Charge)
            return;

        // The cooldown stops repeated contact events from damaging more than once per 0.25 s.
        if (Time.time < nextHitTime)
            return;

        nextHitTime = Time.time + hitCooldown;
        // Marks the charge as a hit, then Retreat replaces the miss handling of ChargeMove.
        hitDuringThisCharge = true;

        PlayerHealth health = otherRoot.GetComponent<PlayerHealth>();
        if (health != null)
        {
            health.TakeDamage(ramDamage);
        }

        SetState(State.Retreat);
    }

    private void EnsurePlayer(bool force)
    {
        // Unforced calls run at most once per refetchInterval; the timer advances even when a
        // player is already assigned.
        if (!force && Time.time < nextRefetchTime)
            return;

        nextRefetchTime = Time.time + refetchInterval;

        // A destroyed player compares equal to null under Unity's object comparison, so a lookup
        // is tried again.
        if (player != null)
            return;

        GameObject p = GameObject.FindGameObjectWithTag("Player");
        if (p != null)
        {
            player = p.transform;
            return;
        }

        // Fallback when no object carries the Player tag: the first ShipMover2D found is used as
        // the target.
        var pc = FindObjectOfType<ShipMover2D>();
        if (pc != null)
        {
            player = pc.transform;
        }
    }

    private void SetState(State newState)
    {
        // Re-entering the current state does nothing, so the sound and flag reset happen only on
        // real transitions.
        if (state == newState)
            return;

        State previousState = state;
        state = newState;

        if (newState == State.Windup && previousState != State.Windup && GameAudioManager.I != null)
            GameAudioManager.I.PlayEnemyActivationGeneric();

        // Each new charge starts with the hit flag cleared so miss detection works again.
        if (newState == State.Charge)
            hitDuringThisCharge = false;

        if (debugStateLogs)
            Debug.Log($"[ArmedController] State: {state}", this);
    }

    private void UpdateVisualState()
    {
        if (visualAnimator == null)
            return;

        visualAnimator.SetVelocity(rb.velocity);
        // Both windup and charge count as charge mode for the visuals.
        visualAnimator.SetChargeMode(state == State.Windup || state == State.Charge);
    }
}
