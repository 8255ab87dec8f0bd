/*
 * Moves a pooled projectile along +x at a set speed and resolves its trigger hits. Enemies take
 * damage scaled by the category read from their EnemyProfile, and colliders on the obstacle layers
 * end the bullet with an impact effect. Init must run after each BulletPool.Get, because it sets
 * speed, damage, multipliers, pierce charges, energy owner and the despawn deadline. Every ending
 * path goes through ReturnToPool, which stops the body and hands the bullet back to its pool. A
 * weak enemy can be passed through while pierce charges remain. Energy is granted only when this
 * hit takes the target's HP from positive to zero or below.
 */
using UnityEngine;

public class Bullet : MonoBehaviour
{
    [SerializeField] private float lifeTime = 3f;

    [Header("Impact FX")]
    [SerializeField] private GameObject impactFxPrefab;

    [Tooltip("Создавать impact даже если пуля пробивает слабого врага и летит дальше.")]
    [SerializeField] private bool spawnImpactOnPierce = true;

    [Tooltip("Если враг выжил после попадания, impact станет его child и будет двигаться вместе с ним.")]
    [SerializeField] private bool attachImpactToLiveTarget = true;

    [Tooltip("Небольшое смещение impact вперёд по направлению полёта пули.")]
    [SerializeField] private float impactForwardOffset = 0.05f;

    [Header("Obstacles / Walls")]
    [Tooltip("Слои стен/земли, об которые пуля должна разбиваться.")]
    [SerializeField] private LayerMask obstacleLayers;

    [Tooltip("Игнорировать trigger-коллайдеры стен/зон, чтобы пуля не взрывалась на invisible triggers.")]
    [SerializeField] private bool ignoreObstacleTriggers = true;

    private float speed;
    private int damage;
    private float despawnTime;
    private Rigidbody2D rb;
    private BulletPool ownerPool;
    /// <summary>
    /// Count of weak enemies the bullet may still pass through; set by Init and lowered by one on
    /// each pierce.
    /// </summary>
    private int pierceWeakLeft;
    private float dmgTurretMul = 1f;
    private float dmgArmoredMul = 1f;
    private float dmgBossMul = 1f;
    /// <summary>
    /// Fraction from 0 to 1, clamped in Init, handed to ApplyMaxHpReductionOnce on Turret and Heavy
    /// targets.
    /// </summary>
    private float turretHeavyHpReduction;
    private PlayerEnergy energyOwner; // <- ЭНЕРГИЯ ЗА УБИЙСТВО
    /// <summary>
    /// Set from the Init argument, or from energyOwner's GameObject when that argument is null;
    /// passed into DamageInfo.
    /// </summary>
    private GameObject damageInstigator;

    private void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        rb.freezeRotation = true;
    }

    public void Init(
        BulletPool pool,
        float bulletSpeed,
        int bulletDamage,
        float dmgTurretMul = 1f,
        float dmgArmoredMul = 1f,
        float dmgBossMul = 1f,
        int pierceWeak = 0,
        float turretHeavyHpReduction = 0f,
        PlayerEnergy energyOwner = null,
        GameObject damageInstigator = null)
    {
        ownerPool = pool;
        speed = bulletSpeed;
        damage = bulletDamage;

        // A negative multiplier becomes 0; the damage floor in HitEnemy still deals 1 in that
        // case.
        this.dmgTurretMul = Mathf.Max(0f, dmgTurretMul);
        this.dmgArmoredMul = Mathf.Max(0f, dmgArmoredMul);
        this.dmgBossMul = Mathf.Max(0f, dmgBossMul);
        pierceWeakLeft = Mathf.Max(0, pierceWeak);
        this.turretHeavyHpReduction = Mathf.Clamp01(turretHeavyHpReduction);
        this.energyOwner = energyOwner;
        this.damageInstigator = damageInstigator != null
            ? damageInstigator
            : (energyOwner != null ? energyOwner.gameObject : null);

        // Example: Init at Time.time 10 with lifeTime 3 makes Update return the bullet on the
        // first frame at or after 13.
        despawnTime = Time.time + lifeTime;

        // КЛЮЧЕВО: пуля летит строго вправо и не вращается вместе с кораблём
        rb.rotation = 0f;
        // Velocity ignores the shooter's rotation; GetImpactPosition also offsets along +x to
        // match this direction.
        rb.velocity = Vector2.right * speed;
    }

    private void Update()
    {
        if (Time.time >= despawnTime)
            ReturnToPool();
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (other == null)
            return;

        // The Enemy tag is checked before IsObstacle, so an enemy on an obstacle layer is still
        // treated as an enemy.
        if (other.CompareTag("Enemy"))
        {
            HitEnemy(other);
            return;
        }

        if (IsObstacle(other))
        {
            if (GameAudioManager.I != null) GameAudioManager.I.PlayPlayerBulletHit();
            SpawnImpactFx(other);
            ReturnToPool();
        }
    }

    private void HitEnemy(Collider2D other)
    {
        // Searching the parents as well lets hits on child colliders reach the enemy's root
        // components.
        IDamageable dmg = other.GetComponent<IDamageable>()
                          ?? other.GetComponentInParent<IDamageable>();

        if (dmg == null)
        {
            // A tagged enemy with no IDamageable still uses up the bullet, with no sound or
            // impact.
            ReturnToPool();
            return;
        }

        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayPlayerBulletHit();

        // Категория врага берём у EnemyProfile напрямую
        EnemyProfile profile = other.GetComponent<EnemyProfile>()
                               ?? other.GetComponentInParent<EnemyProfile>();

        // With no profile the target counts as Weak, so it can be pierced and is paid as Weak.
        EnemyCategory cat = profile != null ? profile.category : EnemyCategory.Weak;
        bool isWeak = cat == EnemyCategory.Weak || (profile != null && profile.isWeak);

        // До урона заранее ловим состояние цели, чтобы корректно выдать энергию только за реальный kill.
        IEnemyHealthInfo beforeInfo = other.GetComponent<IEnemyHealthInfo>()
                                      ?? other.GetComponentInParent<IEnemyHealthInfo>();
        // -1 marks unknown HP; the kill reward also requires beforeInfo, so -1 never grants
        // energy.
        int hpBefore = beforeInfo != null ? beforeInfo.CurrentHp : -1;

        // Лимит пробития слабого врага.
        bool willPierceWeak = isWeak && pierceWeakLeft > 0;

        GameObject impact = null;
        // When a pierce is coming and spawnImpactOnPierce is off, no impact is spawned.
        if (impactFxPrefab != null && (!willPierceWeak || spawnImpactOnPierce))
            impact = SpawnImpactFx(other);
        // The max-HP reduction is applied before the damage, so this same hit lands on the reduced
        // pool.
        if (turretHeavyHpReduction > 0f && (cat == EnemyCategory.Turret || cat == EnemyCategory.Heavy))
        {
            if (beforeInfo != null)
                beforeInfo.ApplyMaxHpReductionOnce(turretHeavyHpReduction);
        }

        float mul = 1f;
        if (cat == EnemyCategory.Turret) mul *= dmgTurretMul;
        if (cat == EnemyCategory.Armored) mul *= dmgArmoredMul;
        if (cat == EnemyCategory.Boss) mul *= dmgBossMul;

        // Example: damage 10 on Armored with multiplier 0.5 gives 5; a multiplier of 0 gives 0,
        // raised to 1.
        int finalDamage = Mathf.Max(1, Mathf.RoundToInt(damage * mul));
        DamageInfo info = new DamageInfo(finalDamage, KillSource.MainGun, damageInstigator);
        // Targets that accept DamageInfo also receive the kill source and the instigator; the
        // others get the bare number.
        if (dmg is IDamageableWithInfo infoDamage)
            infoDamage.TakeDamage(info);
        else
            dmg.TakeDamage(finalDamage);

        int hpAfter = beforeInfo != null ? beforeInfo.CurrentHp : -1;
        bool targetStillAlive = IsTargetStillAlive(other, beforeInfo, hpAfter);
        // SetParent with worldPositionStays true keeps the effect where it spawned while it
        // follows the surviving enemy.
        if (impact != null && attachImpactToLiveTarget && targetStillAlive)
        {
            Transform impactParent = GetImpactParent(other, dmg, profile);
            if (impactParent != null)
                impact.transform.SetParent(impactParent, true);
        }

        // KILL ONLY: энергия только когда врага реально убили
        // (в одну пулю: hpBefore -> hpAfter)
        if (energyOwner != null && beforeInfo != null && hpBefore > 0 && hpAfter <= 0)
        {
            // The energy amount depends on the target's category, which comes from PlayerEnergy.
            float gain = energyOwner.GetKillGain(cat);
            energyOwner.AddEnergy(gain);
        }

        // Пробитие только слабых
        if (willPierceWeak)
        {
            // Returning here leaves the bullet active with its velocity unchanged, so it keeps
            // flying.
            pierceWeakLeft--;
            // НЕ уничтожаем пулю
            return;
        }

        ReturnToPool();
    }

    private bool IsObstacle(Collider2D other)
    {
        if (ignoreObstacleTriggers && other.isTrigger)
            return false;

        // Example: layer 8 gives bit 256, and the mask must contain that bit for the collider to
        // count as a wall.
        int layerBit = 1 << other.gameObject.layer;
        return (obstacleLayers.value & layerBit) != 0;
    }

    private GameObject SpawnImpactFx(Collider2D other)
    {
        if (impactFxPrefab == null)
            return null;

        Vector3 pos = GetImpactPosition(other);
        return Instantiate(impactFxPrefab, pos, Quaternion.identity);
    }

    private Vector3 GetImpactPosition(Collider2D other)
    {
        // This is used only when there is no collider to measure against.
        Vector3 fallback = transform.position + Vector3.right * impactForwardOffset;

        if (other == null)
            return fallback;

        // Uses the collider point nearest the bullet and keeps the bullet's own z for the effect.
        Vector2 closest = other.ClosestPoint(transform.position);
        return new Vector3(closest.x, closest.y, transform.position.z) + Vector3.right * impactForwardOffset;
    }

    private bool IsTargetStillAlive(Collider2D other, IEnemyHealthInfo info, int hpAfter)
    {
        if (other == null)
            return false;

        // A target deactivated by the damage counts as dead, whatever its health info says.
        if (!other.gameObject.activeInHierarchy)
            return false;

        // Если есть health-info и HP <= 0, враг мёртв.
        return info == null || hpAfter > 0;
    }

    private Transform GetImpactParent(Collider2D other, IDamageable damageable, EnemyProfile profile)
    {
        if (profile != null)
            return profile.transform;

        // The second check uses Unity's overloaded null, which excludes destroyed components.
        if (damageable is Component damageableComponent && damageableComponent != null)
            return damageableComponent.transform;

        if (other != null)
            return other.transform;

        return null;
    }

    private void ReturnToPool()
    {
        rb.velocity = Vector2.zero;
        // Clears the references so an idle pooled bullet holds no owner; Init sets new ones on the
        // next shot.
        damageInstigator = null;
        energyOwner = null;

        // A bullet with no pool is only deactivated and is not queued anywhere.
        if (ownerPool != null)
            ownerPool.Release(this);
        else
            gameObject.SetActive(false);
    }
}
