/*
 * Moves a 2D enemy drone leftward through a repeating three-state cycle run from FixedUpdate. It
 * cruises on a sine bob, slows and levels out once the player is horizontally close, then charges
 * toward the player's height for a fixed time before cruising again. Each state has a move method
 * that overwrites the Rigidbody2D velocity and an update method that counts down a timer or checks
 * distance. State changes go only through SetState, which also drives the attack sound and the
 * visual attack mode. The player Transform is looked up once, in Start.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody2D))]
public class DroneController : MonoBehaviour
{
    private enum State { Cruise, SlowDown, Charge }

    [Header("Speed units")]
    [SerializeField] private float baseSpeed = 1f;
    [SerializeField] private float cruiseSpeedMultiplier = 1f;
    [SerializeField] private float slowDownSpeedMultiplier = 0.35f;
    [SerializeField] private float chargeSpeedMultiplier = 4f;

    [Header("Cruise Movement")]
    [SerializeField] private float bobAmplitude = 0.35f;
    [SerializeField] private float bobFrequency = 1f;

    [Header("When To Start Attack")]
    [SerializeField] private float attackTriggerDistanceX = 6f;
    [SerializeField] private float slowDownDuration = 0.2f;

    [Header("Charge")]
    [SerializeField] private float chargeDuration = 0.9f;
    [SerializeField] private float turnStrength = 6f;
    [SerializeField] private float maxTurnVerticalSpeed = 10f;

    [Header("Rare Miss Settings")]
    [Range(0f, 1f)]
    [SerializeField] private float missChance = 0.12f;
    [SerializeField] private float missOffsetY = 1.5f;

    [Header("Visuals")]
    [SerializeField] private DroneVisualAnimator visualAnimator;

    private Rigidbody2D rb;
    private Transform player;

    /// <summary>
    /// Starts at the enum default, Cruise, before Start runs.
    /// </summary>
    private State state;
    private float spawnTime;
    private float cruiseCenterY;
    private float slowTimer;

    private float chargeTimer;
    private float chargeAimOffsetY;

    private void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        // With no gravity and frozen rotation, the velocity written each physics step is the only
        // thing moving the drone.
        rb.gravityScale = 0f;
        rb.freezeRotation = true;

        // Recording spawnTime makes the bob phase start at zero, so the first cruise target is
        // exactly cruiseCenterY, the height the drone spawned at.
        spawnTime = Time.time;
        cruiseCenterY = rb.position.y;

        if (visualAnimator == null)
            visualAnimator = GetComponentInChildren<DroneVisualAnimator>();
    }

    private void Start()
    {
        GameObject playerObj = GameObject.FindGameObjectWithTag("Player");
        if (playerObj != null)
            player = playerObj.transform;

        // Because state already holds Cruise, this call hits the early return in SetState and
        // makes no animator call.
        SetState(State.Cruise);
    }

    private void FixedUpdate()
    {
        switch (state)
        {
            case State.Cruise:
                CruiseMove();
                CheckAttackStart();
                break;

            case State.SlowDown:
                SlowDownMove();
                UpdateSlowDown();
                break;

            case State.Charge:
                ChargeMove();
                UpdateCharge();
                break;
        }

        if (visualAnimator != null)
            visualAnimator.SetVelocity(rb.velocity);
    }

    private void CheckAttackStart()
    {
        if (player == null)
            return;

        // Only horizontal distance counts, and Abs makes it fire on either side. With the default
        // 6, a drone at x 10 and a player at x 5 gives dx 5 and starts the slow-down. If a charge
        // ends with the drone still within range, the next cruise step starts another attack.
        float dx = Mathf.Abs(player.position.x - rb.position.x);

        if (dx <= attackTriggerDistanceX)
        {
            slowTimer = slowDownDuration;
            SetState(State.SlowDown);
        }
    }

    private void UpdateSlowDown()
    {
        slowTimer -= Time.fixedDeltaTime;

        if (slowTimer <= 0f)
        {
            // With missChance 0.12, about one charge in eight aims off. The offset is drawn
            // uniformly from -missOffsetY to missOffsetY, so a miss can still land near zero.
            bool miss = Random.value < missChance;
            chargeAimOffsetY = miss ? Random.Range(-missOffsetY, missOffsetY) : 0f;

            chargeTimer = chargeDuration;
            SetState(State.Charge);
        }
    }

    private void UpdateCharge()
    {
        chargeTimer -= Time.fixedDeltaTime;

        if (chargeTimer <= 0f)
        {
            SetState(State.Cruise);
        }
    }

    private void CruiseMove()
    {
        // In every state vx is negative, so the drone only ever travels left.
        float vx = -baseSpeed * cruiseSpeedMultiplier;

        // With bobFrequency 1 the target makes one full up-and-down cycle per second, swinging
        // bobAmplitude above and below cruiseCenterY.
        float targetY =
            cruiseCenterY +
            Mathf.Sin((Time.time - spawnTime) * bobFrequency * Mathf.PI * 2f) * bobAmplitude;

        // Velocity is chosen to reach the target height in exactly one physics step, so the bob
        // follows the sine curve directly; the turn speed cap brings the drone back after a charge.
        float vy = Mathf.Clamp((targetY - rb.position.y) / Time.fixedDeltaTime,
            -maxTurnVerticalSpeed, maxTurnVerticalSpeed);

        rb.velocity = new Vector2(vx, vy);
    }

    private void SlowDownMove()
    {
        float vx = -baseSpeed * slowDownSpeedMultiplier;

        // Slow-down levels out toward the bob centre rather than the sine target, using the same
        // one-step rate and speed cap as cruise.
        float vy = Mathf.Clamp((cruiseCenterY - rb.position.y) / Time.fixedDeltaTime,
            -maxTurnVerticalSpeed, maxTurnVerticalSpeed);

        rb.velocity = new Vector2(vx, vy);
    }

    private void ChargeMove()
    {
        if (player == null)
        {
            // Without a player the charge keeps cruise speed and flies level until its timer runs
            // out.
            rb.velocity = new Vector2(-baseSpeed * cruiseSpeedMultiplier, 0f);
            return;
        }

        float vx = -(baseSpeed * chargeSpeedMultiplier);

        float targetY = player.position.y + chargeAimOffsetY;
        // Steering is proportional and capped: a drone 2 units below the target gets 2 × 6 = 12,
        // clamped to 10. Within about 1.67 units of the target the cap stops applying, and vy
        // shrinks as the gap closes.
        float vy = Mathf.Clamp(
            (targetY - rb.position.y) * turnStrength,
            -maxTurnVerticalSpeed,
            maxTurnVerticalSpeed
        );

        rb.velocity = new Vector2(vx, vy);
    }
    
    private void SetState(State newState)
    {
        if (state == newState)
            return;

        State previousState = state;
        state = newState;

        // The activation sound plays on each entry into Charge.
        if (newState == State.Charge && previousState != State.Charge &&
            GameAudioManager.I != null)
            GameAudioManager.I.PlayEnemyActivationGeneric();


        if (visualAnimator != null)
        {
            // Attack mode covers both the slow-down and the charge, and is switched off again on
            // the return to Cruise.
            bool attackMode = state == State.SlowDown || state == State.Charge;
            visualAnimator.SetAttackMode(attackMode);
        }
    }
}
