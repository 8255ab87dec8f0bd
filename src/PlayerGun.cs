/*
 * Fires pooled bullets automatically while EnemyVisibilityTracker reports at least one visible
 * enemy, with a fixed interval between shots. Missing references are looked up on this object, in
 * its children or in the scene, at most once per refetch interval. Shooting pauses with a
 * throttled warning until the pool, fire point and mover are all found. Each bullet takes its
 * speed from the ship's forward speed and its damage modifiers from the build's runtime stats, or
 * neutral values when there are none.
 */
using UnityEngine;

public class PlayerGun : MonoBehaviour
{
    [Header("Bullet")]
    [SerializeField] private BulletPool bulletPool;
    [SerializeField] private Transform firePoint;
    [SerializeField] private ShipMover2D shipMover;

    [Header("Upgrades Source")]
    [SerializeField] private ShipBuildAndApply shipBuild;

    [Header("Fire")]
    [SerializeField] private float shotsPerSecond = 2f;
    [SerializeField] private int damagePerShot = 1;
    [SerializeField] private float bulletSpeedMultiplier = 2f;

    [Header("Energy")]
    [SerializeField] private PlayerEnergy energy;


    [Header("Debug")]
    [SerializeField] private bool logMissingRefs = true;
    [SerializeField] private float refetchInterval = 0.5f;
    [SerializeField] private FxPlayer muzzleFlash;


    private float nextShotTime;
    private float nextRefetchTime;
    private float nextLogTime;
    /// <summary>
    /// Starts far in the past so IsShootingNow reports false before the first shot.
    /// </summary>
    public float LastShotTime { get; private set; } = -999f;

    void Awake()
    {
        EnsureRefs(force: true);
        // Adds a 0.1 s delay after startup before the first shot can fire.
        nextShotTime = Time.time + 0.1f;
    }

    void OnEnable()
    {
        EnsureRefs(force: true);
        nextShotTime = Time.time + 0.1f;
    }

    void Update()
    {
        EnsureRefs(force: false);

       
        if (bulletPool == null || firePoint == null || shipMover == null)
        {
            LogWhyNoShoot();
            return;
        }


        bool shouldShoot = EnemyVisibilityTracker.VisibleCount > 0;

        if (!shouldShoot)
            return;

        if (Time.time >= nextShotTime)
        {
            Shoot();
            LastShotTime = Time.time;
            // The interval is 1 divided by shots per second, with a 0.1 floor on the rate. A rate
            // of 2 gives 0.5 s, while 0 or less gives 10 s.
            nextShotTime = Time.time + 1f / Mathf.Max(0.1f, shotsPerSecond);
        }
    }

    void Shoot()
    {
        if (muzzleFlash != null)
            muzzleFlash.PlayFx();

        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayPlayerShot();
        Bullet b = bulletPool.Get();
        b.transform.SetPositionAndRotation(firePoint.position, Quaternion.identity);

        // Bullet speed scales with the ship: a forward speed of 5 with multiplier 2 gives 10.
        float bulletSpeed = shipMover.ForwardSpeed * bulletSpeedMultiplier;
        ShipRuntimeStats stats = shipBuild != null ? shipBuild.Stats : null;

        if (stats != null)
        {
            b.Init(
                bulletPool,
                bulletSpeed,
                damagePerShot,
                stats.damageVsTurretsMultiplier,
                stats.damageVsArmoredMultiplier,
                stats.damageVsBossMultiplier,
                stats.pierceWeakEnemies,
                stats.turretHeavyHpReduction,
                energy,
                null
            );
        }
        else
        {
            // Without stats the bullet gets neutral modifiers: 1x against every target type, no
            // pierce and no heavy-turret HP reduction.
            b.Init(bulletPool, bulletSpeed, damagePerShot, 1f, 1f, 1f, 0, 0f, energy, null);
        }

        BulletVisualAnimator bulletFx = b.GetComponent<BulletVisualAnimator>();
        if (bulletFx != null)
            bulletFx.RestartSpawnAnimation();
    }

    /// <summary>
    /// Rate and damage are floored at 0.1 shots per second and 1 damage.
    /// </summary>
    public void ApplyStats(ShipRuntimeStats s)
    {
        shotsPerSecond = Mathf.Max(0.1f, s.shotsPerSecond);
        damagePerShot = Mathf.Max(1, s.damagePerShot);
    }

    /// <summary>
    /// True while the last shot lies within graceSeconds. With the default, a shot at 10.0 still
    /// counts at 10.15.
    /// </summary>
    public bool IsShootingNow(float graceSeconds = 0.15f)
    {
        return (Time.time - LastShotTime) <= graceSeconds;
    }

    void EnsureRefs(bool force)
    {
        // Unforced calls run at most once per refetchInterval, while Awake and OnEnable force a
        // lookup.
        if (!force && Time.time < nextRefetchTime)
            return;

        nextRefetchTime = Time.time + refetchInterval;

        if (shipMover == null)
            shipMover = GetComponent<ShipMover2D>();

        if (shipBuild == null)
            shipBuild = GetComponent<ShipBuildAndApply>();

        if (energy == null)
            energy = GetComponent<PlayerEnergy>();

        if (firePoint == null)
        {
            // 1) пробуем найти прямого ребёнка
            var fp = transform.Find("FirePoint");
            if (fp) { firePoint = fp; }
            else
            {
                // 2) если вдруг FirePoint ещё не заспавнен (или вложен), ищем по имени
                var all = GetComponentsInChildren<Transform>(true);
                foreach (var t in all)
                {
                    if (t.name == "FirePoint")
                    {
                        firePoint = t;
                        break;
                    }
                }
            }
        }

        if (bulletPool == null)
            bulletPool = FindFirstObjectByType<BulletPool>(FindObjectsInactive.Include);
    }

    void LogWhyNoShoot()
    {
        // Warnings repeat at most once per second.
        if (!logMissingRefs) return;
        if (Time.time < nextLogTime) return;
        nextLogTime = Time.time + 1f;

        // Names only the first missing reference, in the same order as the check in Update.
        string reason =
            bulletPool == null ? "bulletPool NULL" :
            firePoint == null ? "firePoint NULL (no child named FirePoint?)" :
            shipMover == null ? "shipMover NULL" :
            "unknown";

        Debug.LogWarning("[PlayerGun] Can't shoot: " + reason, this);
    }
}
