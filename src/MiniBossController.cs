using System.Collections;
using UnityEngine;

/// <summary>
/// Brain of the command ship: hovers ahead of the player, alternates blaster bursts with a charged
/// BossBeam, and below a HP threshold switches to phase 2 with shorter pauses and drone spawns.
/// Everything stops when MiniBossHealth reports its death.
/// </summary>
[RequireComponent(typeof(Rigidbody2D))]
public class MiniBossController : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Transform player;
    [SerializeField] private MiniBossHealth health;
    [SerializeField] private MiniBossVisuals visuals;
    [SerializeField] private MiniBossDroneSpawner droneSpawner;
    [SerializeField] private MiniBossContactDamage contactDamage;
    [SerializeField] private BossBeam beam;
    [SerializeField] private EnemyBulletPool bulletPool;
    [SerializeField] private EnemyIdentity enemyIdentity;

    [Header("Positioning")]
    [SerializeField] private float xAhead = 7f;
    [SerializeField] private float followSmooth = 3f;
    [SerializeField] private float maxSpeedX = 14f;
    [SerializeField] private float maxSpeedY = 2.5f;

    [Tooltip("Attacks start once the boss is this close to its slot on X.")]
    [SerializeField] private float arriveDistanceX = 1.5f;

    [Header("Attack Cycle")]
    [SerializeField] private float initialAttackDelay = 1f;
    [SerializeField] private float phase1AttackPause = 1.6f;
    [SerializeField] private float phase2AttackPause = 0.9f;

    [Header("Blasters")]
    [SerializeField] private Transform[] blasterPoints;
    [SerializeField] private int burstCount = 5;
    [SerializeField] private float burstInterval = 0.14f;
    [SerializeField] private float bulletSpeed = 9f;
    [SerializeField] private int bulletDamage = 1;

    [Header("Laser")]
    [SerializeField] private float laserChargeDuration = 1.1f;
    [SerializeField] private float laserDuration = 0.9f;
    [SerializeField] private int laserDamage = 2;

    [Tooltip("Beam hits one firing may land; the beam is switched off when they are used up.")]
    [SerializeField] private int maxBeamHitsPerShot = 2;

    [Header("Phase 2")]
    [Range(0f, 1f)]
    [SerializeField] private float phase2HpPercent = 0.5f;
    [SerializeField] private int dronesPerSpawn = 2;

    [Tooltip("In phase 2, drones are spawned at the transition and after every N-th attack.")]
    [SerializeField] private int spawnDronesEveryNAttacks = 3;

    private Rigidbody2D rb;
    private Coroutine attackRoutine;

    private bool isPhase2;
    private bool phase2Pending;
    private bool holdY;
    private float heldY;
    private int attackIndex;
    private int beamHitsThisShot;

    private void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        // Steered only by velocity.
        rb.gravityScale = 0f;
        rb.freezeRotation = true;

        if (health == null)
            health = GetComponent<MiniBossHealth>();

        if (visuals == null)
            visuals = GetComponentInChildren<MiniBossVisuals>(true);

        if (droneSpawner == null)
            droneSpawner = GetComponentInChildren<MiniBossDroneSpawner>(true);

        if (contactDamage == null)
            contactDamage = GetComponentInChildren<MiniBossContactDamage>(true);

        if (beam == null)
            beam = GetComponentInChildren<BossBeam>(true);

        if (enemyIdentity == null)
            enemyIdentity = GetComponent<EnemyIdentity>();
        if (enemyIdentity == null)
            enemyIdentity = GetComponentInParent<EnemyIdentity>();

        AutoWire();
    }

    private void OnEnable()
    {
        if (health != null)
        {
            health.OnHpChanged += HandleHpChanged;
            health.OnDied += HandleDied;
        }

        attackRoutine = StartCoroutine(AttackLoop());
    }

    private void OnDisable()
    {
        if (health != null)
        {
            health.OnHpChanged -= HandleHpChanged;
            health.OnDied -= HandleDied;
        }

        StopAttacks();
    }

    /// <summary>
    /// Called by BossBeam for each hit; once the shot's hits are used up the beam goes out early.
    /// </summary>
    public void NotifyBeamHit()
    {
        beamHitsThisShot++;

        if (beam != null && beamHitsThisShot >= maxBeamHitsPerShot)
            beam.gameObject.SetActive(false);
    }

    private void FixedUpdate()
    {
        if (health != null && health.IsDead)
            return;

        AutoWire();

        if (player == null)
        {
            rb.velocity = Vector2.zero;
            return;
        }

        // While the laser charges and fires the height is held, so the ship can leave the line of
        // fire; otherwise the boss drifts toward the ship's height at up to maxSpeedY.
        float targetY = holdY ? heldY : player.position.y;
        Vector2 target = new Vector2(player.position.x + xAhead, targetY);
        Vector2 delta = (target - rb.position) * followSmooth;

        rb.velocity = new Vector2(
            Mathf.Clamp(delta.x, -maxSpeedX, maxSpeedX),
            Mathf.Clamp(delta.y, -maxSpeedY, maxSpeedY));

        if (visuals != null)
            visuals.SetVelocity(rb.velocity);
    }

    private IEnumerator AttackLoop()
    {
        while (player == null || Mathf.Abs(player.position.x + xAhead - rb.position.x) > arriveDistanceX)
            yield return null;

        yield return new WaitForSeconds(initialAttackDelay);

        while (true)
        {
            if (phase2Pending)
                yield return PhaseTransitionRoutine();

            attackIndex++;

            // Blasters and laser alternate: 1 blasters, 2 laser, 3 blasters...
            if (attackIndex % 2 == 0)
                yield return LaserRoutine();
            else
                yield return BlasterRoutine();

            if (isPhase2 && spawnDronesEveryNAttacks > 0 && attackIndex % spawnDronesEveryNAttacks == 0)
                SpawnDrones();

            // The pause is cut short when the phase threshold is crossed.
            float pauseEnd = Time.time + (isPhase2 ? phase2AttackPause : phase1AttackPause);
            while (Time.time < pauseEnd && !phase2Pending)
                yield return null;
        }
    }

    private IEnumerator BlasterRoutine()
    {
        for (int i = 0; i < burstCount; i++)
        {
            FireBlaster(i);
            yield return new WaitForSeconds(burstInterval);
        }
    }

    private IEnumerator LaserRoutine()
    {
        heldY = rb.position.y;
        holdY = true;

        bool charged = false;

        if (visuals != null)
        {
            visuals.PlayLaserCharge(isPhase2, laserChargeDuration, () => charged = true);

            while (!charged)
                yield return null;
        }
        else
        {
            yield return new WaitForSeconds(laserChargeDuration);
        }

        beamHitsThisShot = 0;

        if (beam != null)
            beam.Activate(this, laserDamage, laserDuration);

        yield return new WaitForSeconds(laserDuration);

        holdY = false;
        SetIdleVisual();
    }

    private IEnumerator PhaseTransitionRoutine()
    {
        phase2Pending = false;
        isPhase2 = true;

        if (enemyIdentity != null)
            GameplayEventHub.ReportBossPhaseChanged(2, enemyIdentity.RuntimeInstanceId);

        if (visuals != null)
        {
            bool finished = false;
            visuals.PlayPhaseTransition(() => finished = true);

            while (!finished)
                yield return null;

            visuals.SetPhase2DamageState(true);
        }

        SetIdleVisual();
        SpawnDrones();
    }

    private void HandleHpChanged(int currentHp, int maxHp)
    {
        if (isPhase2 || phase2Pending || currentHp <= 0)
            return;

        // With 32 HP and 0.5 the switch comes at 16 HP or less.
        if (currentHp <= maxHp * phase2HpPercent)
            phase2Pending = true;
    }

    private void HandleDied()
    {
        StopAttacks();

        rb.velocity = Vector2.zero;

        if (contactDamage != null)
            contactDamage.enabled = false;
    }

    private void StopAttacks()
    {
        if (attackRoutine != null)
        {
            StopCoroutine(attackRoutine);
            attackRoutine = null;
        }

        holdY = false;

        if (beam != null)
            beam.gameObject.SetActive(false);
    }

    private void SetIdleVisual()
    {
        if (visuals == null)
            return;

        if (isPhase2)
            visuals.SetPhase2IdleImmediate();
        else
            visuals.SetPhase1IdleImmediate();
    }

    private void SpawnDrones()
    {
        if (droneSpawner != null)
            droneSpawner.SpawnDrones(dronesPerSpawn);
    }

    private void FireBlaster(int index)
    {
        if (bulletPool == null || player == null)
            return;

        Vector2 firePos = transform.position;

        // Blaster points are used in turn, wrapping when a burst has more shots than points.
        if (blasterPoints != null && blasterPoints.Length > 0 && blasterPoints[index % blasterPoints.Length] != null)
            firePos = blasterPoints[index % blasterPoints.Length].position;

        Vector2 toPlayer = (Vector2)player.position - firePos;
        Vector2 dir = toPlayer.sqrMagnitude > 0.001f ? toPlayer.normalized : Vector2.left;

        EnemyBullet bullet = bulletPool.Get();
        if (bullet == null)
            return;

        bullet.transform.SetPositionAndRotation(firePos, Quaternion.identity);
        bullet.Init(bulletPool, dir, bulletSpeed, bulletDamage);

        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayEnemyShot();
    }

    private void AutoWire()
    {
        if (player == null)
        {
            GameObject playerObject = GameObject.FindGameObjectWithTag("Player");

            if (playerObject != null)
                player = playerObject.transform;
        }

        if (bulletPool == null)
            bulletPool = FindFirstObjectByType<EnemyBulletPool>();
    }
}
