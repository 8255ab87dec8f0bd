/*
 * Runs an elite enemy that hovers ahead of the player and alternates two attacks. One opens it up
 * to fire a fanned bullet burst while its weakspot is exposed; the other is a wind-up, charge and
 * retreat ram. Update only picks the next attack while the state is HoverClosed and the cooldown
 * has passed. The open attack runs as a coroutine, and FixedUpdate moves the Rigidbody2D by
 * setting its velocity from the current state. Nothing moves or attacks until activation, and
 * missing references are looked up again each frame.
 */
using System.Collections;
using UnityEngine;

[RequireComponent(typeof(Rigidbody2D))]
public class EliteController : MonoBehaviour, IActivatableEnemy
{
    /// <summary>
    /// Entry point for outside activation. BeginActivation ignores repeats, so this has no extra
    /// effect once activate-on-enable has already run.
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
    [SerializeField] private EliteHealth health;
    [SerializeField] private EliteVisuals visuals;
    [SerializeField] private EnemyBulletPool bulletPool;

    [Header("Positioning")]
    [SerializeField] private float xAhead = 6.5f;
    [SerializeField] private float followSmooth = 6f;

    [Header("Vertical Lane")]
    [SerializeField] private float yAmplitude = 1.0f;
    [SerializeField] private float yFrequency = 0.55f;
    /// <summary>
    /// Caps how far the hover target is pulled toward the player's y, on top of the sine lane.
    /// </summary>
    [SerializeField] private float maxChasePlayerY = 0.25f;

    [Header("Fire Points")]
    [SerializeField] private Transform[] firePoints;
    [SerializeField] private GameObject muzzleFlashPrefab;

    [Header("Attack Cycle")]
    [SerializeField] private float initialAttackDelay = 0.8f;
    [SerializeField] private float attackCooldown = 1.6f;

    [Tooltip("Каждая N-я атака будет тараном. Остальные атаки будут раскрытием weakspot.")]
    [SerializeField] private int ramEveryNAttacks = 4;
    [SerializeField] private bool firstAttackAlwaysOpen = true;

    /// <summary>
    /// Counts attacks since the last reset and drives the every-Nth ram rule.
    /// </summary>
    private int attackIndex;

    [Range(0f, 1f)]
    [SerializeField] private float ramChance = 0.33f;

    [Header("Open Attack")]
    [SerializeField] private int burstCount = 4;
    [SerializeField] private float burstInterval = 0.13f;
    [SerializeField] private float bulletSpeed = 9f;
    [SerializeField] private int bulletDamage = 2;
    [SerializeField] private float spreadAngle = 12f;
    [SerializeField] private float openBeforeFireDelay = 0.15f;
    [SerializeField] private float openAfterFireDelay = 0.45f;

    [Header("Ram Attack")]
    [SerializeField] private float ramWindupDuration = 0.55f;
    [SerializeField] private float ramWindupBackSpeed = 1.2f;
    [SerializeField] private float ramChargeSpeed = 13f;
    [SerializeField] private float ramMagnetY = 4f;
    [SerializeField] private float maxRamVy = 8f;
    [SerializeField] private float missBehindDistanceX = 7f;
    [SerializeField] private int ramDamage = 2;
    [SerializeField] private float ramHitCooldown = 0.6f;
    [SerializeField] private float ramRetreatSpeed = 11f;

    [Header("Debug")]
    [SerializeField] private bool debugLogs;

    [Header("Auto-find")]
    [SerializeField] private float refetchInterval = 0.25f;

    private Rigidbody2D rb;

    private enum State
    {
        HoverClosed,
        Opening,
        OpenAttack,
        RamWindup,
        RamCharge,
        RamRetreat
    }

    private State state = State.HoverClosed;
    private float nextRefetchTime;
    /// <summary>
    /// Phase clock for the hover sine. It is randomised on reset and advanced only in hover states.
    /// </summary>
    private float t;
    /// <summary>
    /// Centre of the vertical lane, taken from the body's y on the first physics step after a
    /// reset.
    /// </summary>
    private float anchorY;
    private bool anchorYSet;

    private float nextAttackTime;
    private float ramWindupTimer;
    private float nextRamHitTime;

    private Coroutine openAttackRoutine;
    private bool activated;

    private void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        // Gravity is off and rotation is frozen because all movement is set directly through
        // velocity.
        rb.gravityScale = 0f;
        rb.freezeRotation = true;

        AutoWire();
    }

    private void OnEnable()
    {
        // ResetState clears the activated flag, so re-enabling needs activateOnEnable or a new
        // OnActivated call.
        ResetState();

        if (activateOnEnable)
        {
            BeginActivation();
        }
    }

    private void ResetState()
    {
        state = State.HoverClosed;

        activated = false;
        nextRefetchTime = 0f;
        t = Random.value * 10f;
        anchorYSet = false;

        attackIndex = 0;
        // The first attack delay counts from enable, not from a later activation.
        nextAttackTime = Time.time + initialAttackDelay;
        ramWindupTimer = 0f;
        nextRamHitTime = 0f;

        if (health != null)
        {
            health.SetWeakspotVulnerable(false);
        }

        if (visuals != null)
        {
            visuals.SetClosed();
        }
    }

    private void BeginActivation()
    {
        if (activated)
        {
            return;
        }

        activated = true;
        AutoWire();

        if (debugLogs)
        {
            Debug.Log("[EliteController] Activated", this);
        }
    }

    private void Update()
    {
        if (!activated)
        {
            return;
        }

        if (health != null && health.IsDead)
        {
            return;
        }

        AutoWire();

        // Checking the bullet pool here means no attack of either kind starts without a pool.
        if (player == null || bulletPool == null)
        {
            return;
        }

        // Other states return control by setting HoverClosed and a new nextAttackTime themselves.
        if (state == State.HoverClosed && Time.time >= nextAttackTime)
        {
            ChooseNextAttack();
        }
    }

    private void FixedUpdate()
    {
        if (!activated)
        {
            // Held in place until activated.
            rb.velocity = Vector2.zero;
            return;
        }

        if (health != null && health.IsDead)
        {
            return;
        }

        AutoWire();

        if (player == null)
        {
            rb.velocity = Vector2.zero;
            return;
        }

        if (!anchorYSet)
        {
            anchorY = rb.position.y;
            anchorYSet = true;
        }

        switch (state)
        {
            case State.HoverClosed:
            case State.Opening:
            case State.OpenAttack:
                FollowHoverSlot();
                break;

            case State.RamWindup:
                RamWindupMove();
                break;

            case State.RamCharge:
                RamChargeMove();
                break;

            case State.RamRetreat:
                RamRetreatMove();
                break;
        }

        if (visuals != null)
        {
            // Visuals receive the velocity just set by the state move.
            visuals.SetVelocity(rb.velocity);
        }
    }

    private void ChooseNextAttack()
    {
        // With ramEveryNAttacks 4, attacks 4, 8, 12 and so on ram. firstAttackAlwaysOpen only
        // changes the result when N is 1, since otherwise attack 1 is never divisible.
        attackIndex++;

        bool ram = false;

        if (!firstAttackAlwaysOpen || attackIndex > 1)
        {
            if (ramEveryNAttacks > 0 && attackIndex % ramEveryNAttacks == 0)
            {
                ram = true;
            }
        }

        if (ram)
        {
            StartRamAttack();
        }
        else
        {
            StartOpenAttack();
        }
    }

    private void StartOpenAttack()
    {
        if (openAttackRoutine != null)
        {
            // A running burst is stopped so two routines never drive the same states.
            StopCoroutine(openAttackRoutine);
        }

        if (GameAudioManager.I != null)
        {
            GameAudioManager.I.PlayEnemyActivationGeneric();
        }

        openAttackRoutine = StartCoroutine(OpenAttackRoutine());
    }

    private IEnumerator OpenAttackRoutine()
    {
        SetState(State.Opening);

        if (health != null)
        {
            health.RestoreNormalHitboxes();
        }

        bool opened = false;

        if (visuals != null)
        {
            // Waits for the visuals' callback. With no visuals, opening proceeds at once.
            visuals.PlayOpen(() => opened = true);
        }
        else
        {
            opened = true;
        }

        while (!opened)
        {
            yield return null;
        }

        SetState(State.OpenAttack);

        if (health != null)
        {
            health.SetWeakspotVulnerable(true);
        }

        // Measured after the open animation has finished.
        float openStartTime = Time.time;

        // короткая пауза после раскрытия, чтобы игрок успел увидеть weakspot
        yield return new WaitForSeconds(openBeforeFireDelay);

        for (int i = 0; i < burstCount; i++)
        {
            FireFanBullet(i, burstCount);
            yield return new WaitForSeconds(burstInterval);
        }

        // weakspot открыт дольше обычного перед закрытием
        const float weakspotOpenMinDuration = 2.2f;

        // With defaults, 0.15 + 4 × 0.13 = 0.67 s has passed, so 1.53 s more is waited, then the
        // 0.45 s after-fire delay.
        float elapsed = Time.time - openStartTime;

        if (elapsed < weakspotOpenMinDuration)
        {
            yield return new WaitForSeconds(weakspotOpenMinDuration - elapsed);
        }

        yield return new WaitForSeconds(openAfterFireDelay);

        if (health != null)
        {
            health.RestoreNormalHitboxes();
        }

        bool closed = false;

        if (visuals != null)
        {
            visuals.PlayClose(() => closed = true);
        }
        else
        {
            closed = true;
        }

        while (!closed)
        {
            yield return null;
        }

        SetState(State.HoverClosed);
        // The cooldown starts only once fully closed.
        nextAttackTime = Time.time + attackCooldown;
        openAttackRoutine = null;
    }
    private void StartRamAttack()
    {
        ramWindupTimer = ramWindupDuration;

        if (GameAudioManager.I != null)
        {
            GameAudioManager.I.PlayEnemyActivationGeneric();
        }

        SetState(State.RamWindup);
    }

    private void RamWindupMove()
    {
        // Moves toward +x while the charge goes toward -x, so the elite draws back before lunging.
        float backX = ramWindupBackSpeed;

        float dy = player.position.y - rb.position.y;
        // Tracking gain 1.5. For example, a player 2 units above gives 3, inside the ±4 clamp.
        float wantY = Mathf.Clamp(dy * 1.5f, -4f, 4f);

        rb.velocity = new Vector2(backX, wantY);

        // Counted in fixed steps because this runs from FixedUpdate.
        ramWindupTimer -= Time.fixedDeltaTime;

        if (ramWindupTimer <= 0f)
        {
            SetState(State.RamCharge);
        }
    }

    private void RamChargeMove()
    {
        float vx = -ramChargeSpeed;

        float dy = player.position.y - rb.position.y;
        float vy = Mathf.Clamp(dy * ramMagnetY, -maxRamVy, maxRamVy);

        rb.velocity = new Vector2(vx, vy);

        // With the player at x 0, the charge ends once the elite passes x -7.
        if (rb.position.x < player.position.x - missBehindDistanceX)
        {
            SetState(State.RamRetreat);
        }
    }

    private void RamRetreatMove()
    {
        float wantX = player.position.x + xAhead;
        float dx = wantX - rb.position.x;

        // Only the direction of dx is used, so the return happens at constant speed.
        float vx = Mathf.Sign(dx) * ramRetreatSpeed;

        float wantY = GetHoverTargetY();
        float dy = wantY - rb.position.y;
        float vy = Mathf.Clamp(dy * 3f, -6f, 6f);

        rb.velocity = new Vector2(vx, vy);

        // Within 0.35 units of the slot, hovering resumes and a new cooldown starts.
        if (Mathf.Abs(dx) <= 0.35f)
        {
            SetState(State.HoverClosed);
            nextAttackTime = Time.time + attackCooldown;
        }
    }

    private void FollowHoverSlot()
    {
        t += Time.fixedDeltaTime;

        float targetX = player.position.x + xAhead;
        float targetY = GetHoverTargetY();

        Vector2 target = new Vector2(targetX, targetY);
        // Proportional steering. For example, 2 units off with followSmooth 6 gives 12 units/s,
        // slowing as the gap closes.
        rb.velocity = (target - rb.position) * followSmooth;
    }

    private float GetHoverTargetY()
    {
        // Example: with anchor 0, sine at 0.5 and the player at y 3, the delta 2.5 clamps to 0.25,
        // so the target is 0.75.
        float baseY = anchorY + Mathf.Sin(t * yFrequency * Mathf.PI * 2f) * yAmplitude;

        float playerDelta = player.position.y - baseY;
        float clampedPlayerDelta = Mathf.Clamp(playerDelta, -maxChasePlayerY, maxChasePlayerY);

        return baseY + clampedPlayerDelta;
    }

    public void TryDealRamDamageFromContact(Transform otherRoot)
    {
        if (otherRoot == null)
        {
            return;
        }

        // The tag is checked on the root passed in by EliteContactDamage.
        if (!otherRoot.CompareTag("Player"))
        {
            return;
        }

        if (state != State.RamCharge)
        {
            return;
        }

        if (Time.time < nextRamHitTime)
        {
            return;
        }

        // The cooldown is set before looking for PlayerHealth, so a contact without one still uses
        // it up and still triggers the retreat.
        nextRamHitTime = Time.time + ramHitCooldown;

        PlayerHealth health = otherRoot.GetComponent<PlayerHealth>();
        if (health == null)
        {
            health = otherRoot.GetComponentInChildren<PlayerHealth>();
        }

        if (health != null)
        {
            health.TakeDamage(ramDamage);
        }

        SetState(State.RamRetreat);
    }

    private void FireFanBullet(int index, int total)
    {
        if (bulletPool == null)
        {
            return;
        }

        Vector2 firePos = GetFirePoint(index);
        Vector2 toPlayer = ((Vector2)player.position - firePos).normalized;

        // Spreads shots evenly. With 4 shots and spread 12, the angles are -12, -4, 4 and 12. A
        // single shot goes straight at the player.
        float t01 = total <= 1 ? 0.5f : (float)index / (total - 1);
        float angle = Mathf.Lerp(-spreadAngle, spreadAngle, t01);
        Vector2 dir = Rotate(toPlayer, angle);

        EnemyBullet b = bulletPool.Get();
        b.transform.SetPositionAndRotation(firePos, Quaternion.identity);
        b.Init(bulletPool, dir, bulletSpeed, bulletDamage);

        if (GameAudioManager.I != null)
        {
            GameAudioManager.I.PlayEnemyShot();
        }

        SpawnMuzzleFlash(firePos, dir);
    }

    private Vector2 GetFirePoint(int index)
    {
        if (firePoints != null && firePoints.Length > 0)
        {
            // Shots cycle through fire points. A null entry falls back to the elite's own
            // position.
            Transform fp = firePoints[index % firePoints.Length];

            if (fp != null)
            {
                return fp.position;
            }
        }

        return transform.position;
    }

    private void SpawnMuzzleFlash(Vector2 position, Vector2 dir)
    {
        if (muzzleFlashPrefab == null)
        {
            return;
        }

        // Adds 180 so the flash faces against the bullet. A bullet heading along -x gives 360, the
        // same as 0.
        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg + 180f;
        Quaternion rotation = Quaternion.Euler(0f, 0f, angle);

        Instantiate(muzzleFlashPrefab, position, rotation);
    }

    private void AutoWire()
    {
        // Each lookup runs only while its reference is null, but while nothing is found the scene
        // search repeats every call.
        if (player == null)
        {
            GameObject playerObject = GameObject.FindGameObjectWithTag("Player");

            if (playerObject != null)
            {
                player = playerObject.transform;
            }
        }

        if (playerMover == null && player != null)
        {
            // Looks on the player, then its parents, then anywhere under its root.
            playerMover = player.GetComponent<ShipMover2D>();

            if (playerMover == null)
            {
                playerMover = player.GetComponentInParent<ShipMover2D>();
            }

            if (playerMover == null)
            {
                playerMover = player.root.GetComponentInChildren<ShipMover2D>();
            }
        }

        if (health == null)
        {
            health = GetComponent<EliteHealth>();
        }

        if (visuals == null)
        {
            visuals = GetComponent<EliteVisuals>();
        }

        if (bulletPool == null)
        {
            bulletPool = FindObjectOfType<EnemyBulletPool>();
        }
    }

    private void SetState(State newState)
    {
        // A same-state call is ignored and is not logged.
        if (state == newState)
        {
            return;
        }

        state = newState;

        if (debugLogs)
        {
            Debug.Log("[EliteController] State: " + state, this);
        }
    }

    /// <summary>
    /// Positive degrees rotate counterclockwise.
    /// </summary>
    private static Vector2 Rotate(Vector2 v, float degrees)
    {
        float radians = degrees * Mathf.Deg2Rad;
        float sin = Mathf.Sin(radians);
        float cos = Mathf.Cos(radians);

        return new Vector2(
            v.x * cos - v.y * sin,
            v.x * sin + v.y * cos
        );
    }
}
