/*
 * Tracks hit points for an armored enemy with a closed phase and an open weakspot phase.
 * Closed-phase body hits are scaled down and their fractions are accumulated. Open-phase weakspot
 * hits, forwarded by EliteWeakspotDamageable, are multiplied. Generic TakeDamage calls and
 * ultimate body hits go through the body path. SetWeakspotVulnerable switches the flag that picks
 * the multiplier and enables or disables the weakspot, body and contact collider groups. Every
 * damage path ends in ApplyRealDamage or Kill, and both lead to Die once HP reaches zero. Die
 * reports the last DamageInfo, stops motion, disables colliders and behaviours, and destroys the
 * object after a delay.
 */
using UnityEngine;

public class EliteHealth : MonoBehaviour, IDamageableWithInfo, IEnemyHealthInfo
{
    [Header("Health")]
    [SerializeField] private int maxHp = 12;
    [SerializeField] private int currentHp;

    [Header("Meta Progression")]
    [SerializeField] private EnemyIdentity enemyIdentity;

    [Header("Damage Rules")]
    [SerializeField] private float bodyDamageMultiplier = 0.2f;
    [Tooltip("Когда элит открыт, урон по корпусу проходит нормально, чтобы открытая фаза не ощущалась багом.")]
    [SerializeField] private float openBodyDamageMultiplier = 1f;
    /// <summary>
    /// Integer, so weakspot damage stays whole: a 3-damage hit becomes 12, which empties the
    /// default 12 HP in one shot.
    /// </summary>
    [SerializeField] private int weakspotMultiplier = 4;

    [Header("Hitbox Control")]
    [Tooltip("Большие коллайдеры корпуса, которые принимают слабый урон.")]
    [SerializeField] private Collider2D[] bodyDamageColliders;

    [Tooltip("Коллайдеры weakspot/core.")]
    [SerializeField] private Collider2D[] weakspotColliders;

    [Tooltip("Root/contact collider для тарана/контакта. Можно отключать во время open, чтобы он не ловил пули раньше weakspot.")]
    [SerializeField] private Collider2D[] contactColliders;
    /// <summary>
    /// When false, SetWeakspotVulnerable keeps the body colliders enabled in both phases.
    /// </summary>
    [SerializeField] private bool disableBodyCollidersWhenWeakspotOpen = false;
    /// <summary>
    /// When false, SetWeakspotVulnerable leaves the contact colliders in whatever state they
    /// already have.
    /// </summary>
    [SerializeField] private bool disableContactCollidersWhenWeakspotOpen = true;

    [Header("Visuals")]
    [SerializeField] private EliteVisuals eliteVisuals;
    [SerializeField] private EnemyVisualController visualController;


    [Header("Death")]
    [SerializeField] private float destroyDelay = 1.5f;
    [SerializeField] private bool stopRigidbodyOnDeath = true;
    [SerializeField] private bool disableCollidersOnDeath = true;

    [Tooltip("Сюда добавь EliteController. Не добавляй EnemyVisualController / EnemyExplosionVisuals.")]
    [SerializeField] private Behaviour[] behavioursToDisableOnDeath;

    /// <summary>
    /// Set by the first effective call to ApplyMaxHpReductionOnce so that later calls do nothing.
    /// </summary>
    private bool reductionApplied;
    private bool isDead;
    private bool weakspotVulnerable;
    /// <summary>
    /// Holds the fractional closed-phase body damage between hits; it is only read and changed on
    /// the closed branch of TakeBodyHit.
    /// </summary>
    private float bodyDamageAccumulator;
    /// <summary>
    /// Passed to EnemyIdentity.ReportKilled in Die; ApplyRealDamage and Kill overwrite it just
    /// before HP can reach zero.
    /// </summary>
    private DamageInfo lastDamageInfo;

    private Rigidbody2D rb;
    private Collider2D[] allColliders;

    public bool IsDead => isDead;
    public int CurrentHp => currentHp;
    public int MaxHp => maxHp;

    private void Awake()
    {
        currentHp = maxHp;
        lastDamageInfo = DamageInfo.Unknown();

        rb = GetComponent<Rigidbody2D>();
        // Includes inactive children so that Die can switch off every collider in the hierarchy,
        // including weakspot colliders that are disabled at that moment.
        allColliders = GetComponentsInChildren<Collider2D>(true);

        if (eliteVisuals == null)
            eliteVisuals = GetComponentInChildren<EliteVisuals>(true);

        if (visualController == null)
            visualController = GetComponentInChildren<EnemyVisualController>(true);
        if (enemyIdentity == null)
            enemyIdentity = GetComponent<EnemyIdentity>();
        // Falls back to a parent lookup when the identity component is not on this object.
        if (enemyIdentity == null)
            enemyIdentity = GetComponentInParent<EnemyIdentity>();

        // Starts in the closed phase: weakspot colliders off and body colliders on; contact
        // colliders are switched on only when disableContactCollidersWhenWeakspotOpen is set.
        SetWeakspotVulnerable(false);
    }

    public void SetWeakspotVulnerable(bool vulnerable)
    {
        // After death the colliders stay as Die left them.
        if (isDead) return;

        weakspotVulnerable = vulnerable;

        SetCollidersEnabled(weakspotColliders, vulnerable);

        // Важно для открытой фазы: если body collider остаётся включённым поверх weakspot,
        // пули могут попадать "в пустоту" и исчезать. По умолчанию включено, чтобы не ломать прошлое поведение.
        if (disableBodyCollidersWhenWeakspotOpen)
            SetCollidersEnabled(bodyDamageColliders, !vulnerable);
        else
            SetCollidersEnabled(bodyDamageColliders, true);

        if (disableContactCollidersWhenWeakspotOpen)
            SetCollidersEnabled(contactColliders, !vulnerable);
    }

    /// <summary>
    /// Returns to the closed phase but forces all three collider groups into their closed state
    /// regardless of the disable flags. Unlike SetWeakspotVulnerable(false), this re-enables
    /// contact colliders even when disableContactCollidersWhenWeakspotOpen is false.
    /// </summary>
    public void RestoreNormalHitboxes()
    {
        if (isDead) return;

        weakspotVulnerable = false;

        SetCollidersEnabled(weakspotColliders, false);
        SetCollidersEnabled(bodyDamageColliders, true);
        SetCollidersEnabled(contactColliders, true);
    }

    // Универсалка: если какой-то урон случайно попал через IDamageable.
    public void TakeDamage(int amount)
    {
        TakeDamage(DamageInfo.Unknown(amount));
    }

    /// <summary>
    /// Damage arriving through the shared damage interface on this component counts as a body hit,
    /// never as a weakspot hit.
    /// </summary>
    public void TakeDamage(DamageInfo damageInfo)
    {
        TakeBodyHit(damageInfo);
    }

    public void TakeBodyHit(int amount)
    {
        TakeBodyHit(DamageInfo.Unknown(amount));
    }

    /// <summary>
    /// Picks the multiplier from the current phase. When open, the hit is rounded and applied
    /// immediately. When closed, it is added to the accumulator and only the whole part is applied.
    /// Zero or negative amounts and hits after death are ignored.
    /// </summary>
    public void TakeBodyHit(DamageInfo damageInfo)
    {
        if (isDead) return;
        if (damageInfo.amount <= 0) return;

        float damageMultiplier = weakspotVulnerable
            ? openBodyDamageMultiplier
            : bodyDamageMultiplier;

        // The armor flash plays on every closed-phase body hit, even when the accumulator has not
        // yet reached a whole point.
        if (!weakspotVulnerable && eliteVisuals != null)
            eliteVisuals.PlayArmorBlockedFlash();

        int finalDamage;

        // В открытой фазе считаем, что WeakspotDamageable почти всегда обработает тяжёлый урон.
        // Если body-коллайдер всё-таки словит выстрел, отдаём урон полностью.
        if (weakspotVulnerable)
        {
            // Rounded and raised to at least 1, so an open-phase body hit always costs HP: with a
            // multiplier of 0.2, a 1-damage hit rounds to 0 and becomes 1.
            finalDamage = Mathf.Max(
                1,
                Mathf.RoundToInt(damageInfo.amount * damageMultiplier)
            );
        }
        else
        {
            // Накапливаем дробный урон, чтобы много выстрелов не умирали на округлении.
            // Например: 10 * 0.2 = 2 накопленных, 20 * 0.2 = 4, итого 6 урона.
            bodyDamageAccumulator += damageInfo.amount * damageMultiplier;

            // Example with the 0.2 multiplier: a 3-damage shot adds 0.6 and floors to 0; a second
            // one brings the total to 1.2, deals 1 and leaves 0.2.
            finalDamage = Mathf.FloorToInt(bodyDamageAccumulator);

            // The hit visual still fires with unchanged HP so the enemy reacts to shots too weak
            // to deal damage yet.
            if (finalDamage <= 0)
            {
                // Можно оставить пустой OnHit, чтобы визуально реагировать без реального урона.
                if (visualController != null)
                    visualController.OnHit(currentHp, maxHp);

                return;
            }

            // Only the whole part is removed, so the remainder carries over to the next hit.
            bodyDamageAccumulator -= finalDamage;
        }


        ApplyRealDamage(finalDamage, damageInfo);
    }

    public void TakeWeakspotHit(int amount)
    {
        TakeWeakspotHit(DamageInfo.Unknown(amount));
    }

    /// <summary>
    /// Multiplies the hit only while the weakspot is open; while closed, the hit is handed to
    /// TakeBodyHit and gets the reduced body multiplier and the armor flash instead.
    /// </summary>
    public void TakeWeakspotHit(DamageInfo damageInfo)
    {
        if (isDead) return;
        if (damageInfo.amount <= 0) return;

        // Если weakspot закрыт — обычная пуля всё ещё попадает только в корпус (0.2x).
        if (!weakspotVulnerable)
        {
            TakeBodyHit(damageInfo);
            return;
        }

        // The lower bound of 1 only matters if weakspotMultiplier is set to zero or below, since
        // the amount is already positive here.
        int finalDamage = Mathf.Max(
            1,
            damageInfo.amount * weakspotMultiplier
        );

        if (eliteVisuals != null)
            eliteVisuals.PlayWeakspotHitFlash();

        ApplyRealDamage(finalDamage, damageInfo);
    }

    /// <summary>
    /// The single place where non-lethal HP loss is applied. It records the source, subtracts at
    /// least 1, and either clamps HP to 0 and dies or notifies the visual controller with the new
    /// HP.
    /// </summary>
    private void ApplyRealDamage(int amount, DamageInfo sourceInfo)
    {
        if (isDead) return;

        lastDamageInfo = sourceInfo;
        currentHp -= Mathf.Max(1, amount);

        if (currentHp <= 0)
        {
            currentHp = 0;
            Die();
            return;
        }

        if (visualController != null)
            visualController.OnHit(currentHp, maxHp);
    }

    /// <summary>
    /// Lowers max HP once by a fraction from 0 to 1. A zero or negative fraction returns before the
    /// flag is set, so a later positive call can still apply.
    /// </summary>
    public void ApplyMaxHpReductionOnce(float reduction01)
    {
        // Защита от повторного вызова
        if (reductionApplied)
            return;

        if (reduction01 <= 0f)
            return;

        reductionApplied = true;

        // Example: a reduction of 0.25 on 12 max HP gives a multiplier of 0.75 and a ceiling of 9;
        // a reduction of 1 or more gives 0, and the bound below then raises it to 1.
        float multiplier = Mathf.Clamp01(1f - Mathf.Clamp01(reduction01));

        int newMaxHp = Mathf.Max(
            1,
            Mathf.CeilToInt(maxHp * multiplier)
        );

        maxHp = newMaxHp;
        // Current HP is pulled down to the new maximum: a full 12 becomes 9, and it never drops
        // below 1 here.
        currentHp = Mathf.Clamp(currentHp, 1, maxHp);
    }

    public void TakeUltimateBodyHit(int ultimateDamage)
    {
        TakeBodyHit(new DamageInfo(ultimateDamage, KillSource.Ultimate));
    }

    /// <summary>
    /// Kills outright, recording the remaining HP as the damage amount under the Ultimate source.
    /// </summary>
    public void TakeUltimateReactorHit()
    {
        Kill(new DamageInfo(currentHp, KillSource.Ultimate));
    }

    public void Kill()
    {
        Kill(DamageInfo.Unknown(currentHp));
    }

    /// <summary>
    /// Skips ApplyRealDamage, so no hit visual plays; it records the info, zeroes HP and dies.
    /// </summary>
    public void Kill(DamageInfo damageInfo)
    {
        if (isDead) return;

        lastDamageInfo = damageInfo;
        currentHp = 0;
        Die();
    }

    private void Die()
    {
        if (isDead) return;

        // Set before any side effect so that re-entrant calls from the reporting or visual code
        // return at the top.
        isDead = true;

        if (enemyIdentity != null)
            enemyIdentity.ReportKilled(lastDamageInfo);

        // Итоговый смертельный урон срабатывает на weakspot-выстреле, поэтому
        // используем тот же большой взрыв, что и у обычных врагов.
        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayExplosionBig();

        // Скан-шумы запускаются через EnemyIdleAudio.OnEnable().
        // При смерти объект отключают, но таймер мог остаться запущенным,
        // поэтому отключаем компонент явно, чтобы звук не сработал после Die().
        EnemyIdleAudio[] idleAudioBehaviours = GetComponentsInChildren<EnemyIdleAudio>(true);
        for (int i = 0; i < idleAudioBehaviours.Length; i++)
        {
            if (idleAudioBehaviours[i] != null)
                idleAudioBehaviours[i].enabled = false;
        }

        if (eliteVisuals != null)
            eliteVisuals.ResetColor();

        if (visualController != null)
            visualController.OnDeath();

        // Velocity is zeroed only once; the rigidbody is not made kinematic.
        if (stopRigidbodyOnDeath && rb != null)
        {
            rb.velocity = Vector2.zero;
            rb.angularVelocity = 0f;
        }

        if (disableCollidersOnDeath && allColliders != null)
        {
            for (int i = 0; i < allColliders.Length; i++)
            {
                if (allColliders[i] != null)
                    allColliders[i].enabled = false;
            }
        }

        if (behavioursToDisableOnDeath != null)
        {
            for (int i = 0; i < behavioursToDisableOnDeath.Length; i++)
            {
                if (behavioursToDisableOnDeath[i] != null)
                    behavioursToDisableOnDeath[i].enabled = false;
            }
        }

        // The object stays in the scene for destroyDelay seconds (1.5 by default), with colliders
        // and the listed behaviours already off, while the death visuals play.
        Destroy(gameObject, destroyDelay);
    }

    private void SetCollidersEnabled(Collider2D[] colliders, bool enabled)
    {
        if (colliders == null) return;

        for (int i = 0; i < colliders.Length; i++)
        {
            if (colliders[i] != null)
                colliders[i].enabled = enabled;
        }
    }
}
