/*
 * Fires aimed bursts of pooled bullets, but only after the controller has both locked it and
 * marked it transformed. Update alternates between counting down to the next burst and firing the
 * burst's shots at fixed spacing, then waits burstCooldown before rolling the next burst size.
 * Each shot's direction blends straight left with a lead-adjusted aim at the player, and a muzzle
 * flash is spawned rotated to match. A missing pool, fire point or player is looked up again when
 * needed.
 */
using UnityEngine;

public class EscalatorGun : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private EnemyBulletPool bulletPool;
    [SerializeField] private Transform firePoint;
    [SerializeField] private Transform player;

    [Header("After Transform Burst")]
    [SerializeField] private float bulletSpeed = 10f;
    [SerializeField] private int bulletDamage = 1;
    [SerializeField] private int burstMin = 2;
    [SerializeField] private int burstMax = 3;
    [SerializeField] private float timeBetweenShotsInBurst = 0.12f;
    [SerializeField] private float burstCooldown = 1.2f;

    [Header("Aiming")]
    [Range(0f, 1f)]
    [SerializeField] private float aimStrength = 0.9f;
    [SerializeField] private float aimLeadTime = 0.12f;

    [Header("VFX")]
    [SerializeField] private GameObject muzzleFlashPrefab;
    [SerializeField] private bool rotateMuzzleFlashToShotDirection = true;
    [SerializeField] private bool muzzleFlashSpritePointsLeft = true;

    private bool locked;
    private bool transformed;

    /// <summary>
    /// Time after which a new burst may begin. Enable, lock, transform and the end of each burst
    /// push it forward.
    /// </summary>
    private float nextFireTime;

    /// <summary>
    /// Shots still owed in the current burst. While this is above zero, nextFireTime is ignored.
    /// </summary>
    private int burstShotsRemaining;
    private float nextBurstShotTime;

    private void Awake()
    {
        AutoWire();
    }

    private void OnEnable()
    {
        burstShotsRemaining = 0;
        // Short grace delay after enabling before any burst can begin.
        nextFireTime = Time.time + 0.2f;
        nextBurstShotTime = 0f;
    }

    private void AutoWire()
    {
        if (bulletPool == null)
            bulletPool = FindFirstObjectByType<EnemyBulletPool>();

        if (firePoint == null)
        {
            Transform fp = transform.Find("FirePoint");
            if (fp == null)
            {
                // Falls back to a deep search that includes inactive children and takes the first
                // transform named FirePoint.
                foreach (Transform t in GetComponentsInChildren<Transform>(true))
                {
                    if (t.name == "FirePoint")
                    {
                        fp = t;
                        break;
                    }
                }
            }

            if (fp != null)
                firePoint = fp;
        }

        if (player == null)
        {
            GameObject p = GameObject.FindGameObjectWithTag("Player");
            if (p != null)
                player = p.transform;
        }
    }

    public void SetLocked(bool isLocked)
    {
        locked = isLocked;

        if (locked)
            nextFireTime = Time.time + 0.2f;
    }

    public void SetTransformed(bool isTransformed)
    {
        bool wasTransformed = transformed;

        transformed = isTransformed;

        if (transformed)
        {
            nextFireTime = Time.time + 0.25f;

            // The open sound plays only on a false-to-true change, so repeated calls with true
            // stay silent.
            if (!wasTransformed && GameAudioManager.I != null)
                GameAudioManager.I.PlayEscalatorOpen();
        }
    }

    private void Update()
    {
        if (!locked)
            return;

        // Самое важное: никакого обычного выстрела до transformed.
        if (!transformed)
            return;

        // Wiring is retried here because the pool or fire point may not exist yet when Awake runs.
        if (bulletPool == null || firePoint == null)
        {
            AutoWire();

            if (bulletPool == null || firePoint == null)
                return;
        }

        if (burstShotsRemaining > 0)
        {
            if (Time.time >= nextBurstShotTime)
            {
                FireAimedShot();
                burstShotsRemaining--;

                nextBurstShotTime = Time.time + timeBetweenShotsInBurst;

                // For example, 3 shots at 0.12 s spacing fire at 0, 0.12 and 0.24 s. With a 1.2 s
                // cooldown, the next burst starts at 1.44 s.
                if (burstShotsRemaining <= 0)
                    nextFireTime = Time.time + burstCooldown;
            }

            return;
        }

        if (Time.time >= nextFireTime)
        {
            // The integer overload of Random.Range excludes its upper bound, hence the +1; the
            // defaults give 2 or 3 shots. The first shot fires on the next Update because
            // nextBurstShotTime is already due.
            burstShotsRemaining = Random.Range(burstMin, burstMax + 1);
            nextBurstShotTime = Time.time;
        }
    }

    private void FireAimedShot()
    {
        Vector2 dir = GetShotDirection();

        EnemyBullet b = bulletPool.Get();
        // Rotation is reset to identity because Init is given the travel direction separately.
        b.transform.SetPositionAndRotation(firePoint.position, Quaternion.identity);

        b.Init(bulletPool, dir, bulletSpeed, bulletDamage);

        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayEnemyShot();

        SpawnMuzzleFlash(dir);
    }

    private Vector2 GetShotDirection()
    {
        Vector2 dir = Vector2.left;

        if (player == null)
            AutoWire();

        if (player != null && firePoint != null)
        {
            Vector2 toPlayer = (Vector2)player.position - (Vector2)firePoint.position;
            Rigidbody2D prb = player.GetComponent<Rigidbody2D>();

            // Leads the target by its velocity times aimLeadTime. For example, a velocity of (5,0)
            // with 0.12 s aims 0.6 units ahead.
            if (prb != null)
                toPlayer += prb.velocity * aimLeadTime;

            // Aiming is skipped when the target point is almost on the fire point, where the
            // direction is undefined.
            if (toPlayer.sqrMagnitude > 0.001f)
            {
                Vector2 aimDir = toPlayer.normalized;
                // Blends from straight left toward the target. At 0.9 the shot is mostly aimed; at
                // 0 it always flies left. Lerping between two unit vectors shortens the result,
                // hence the renormalize.
                dir = Vector2.Lerp(Vector2.left, aimDir, aimStrength).normalized;
            }
        }

        return dir;
    }

    private void SpawnMuzzleFlash(Vector2 dir)
    {
        if (muzzleFlashPrefab == null || firePoint == null)
            return;

        Quaternion rot = firePoint.rotation;

        if (rotateMuzzleFlashToShotDirection && dir.sqrMagnitude > 0.001f)
        {
            float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;

            // Adds a half turn when the flash art faces left, so its front points along dir.
            if (muzzleFlashSpritePointsLeft)
                angle += 180f;

            rot = Quaternion.Euler(0f, 0f, angle);
        }

        Instantiate(muzzleFlashPrefab, firePoint.position, rot);
    }
}
