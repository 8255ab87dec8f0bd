/*
 * Tracks hit points for an armored enemy. Damage and kill requests both lead to an armor break at
 * a health threshold and to a single death sequence. TakeDamage and Kill record the latest
 * DamageInfo and lower hp, then CheckArmorBreak and Die run. Die reports the kill with that
 * recorded info, silences idle audio, stops physics, disables colliders and the listed behaviours,
 * and destroys the object after a delay. isDead keeps damage, kills and the death sequence from
 * running twice.
 */
using UnityEngine;

/// <summary>
/// Вооружённый враг.
/// </summary>
public class ArmedHealth : MonoBehaviour, IDamageableWithInfo, IEnemyHealthInfo
{
    [Header("Meta Progression")]
    [SerializeField] private EnemyIdentity enemyIdentity;

    [Header("Health")]
    [SerializeField] private int maxHP = 8;
    /// <summary>
    /// Fraction of maxHP at or below which the armor breaks: with 8 max HP and 0.5, the break
    /// happens once hp reaches 4.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float armorBreakHpPercent = 0.5f;
    /// <summary>
    /// When false, the armor counts as broken from the start, so CheckArmorBreak returns early and
    /// no fly-off ever plays.
    /// </summary>
    [SerializeField] private bool armorStartsVisible = true;

    [Header("Armor")]
    [SerializeField] private ArmedVisualAnimator visualAnimator;

    [Header("Visuals")]
    [SerializeField] private EnemyVisualController visualController;

    [Header("Death")]
    [SerializeField] private float destroyDelay = 0.9f;
    [SerializeField] private bool stopRigidbodyOnDeath = true;
    [SerializeField] private bool disableCollidersOnDeath = true;

    [Tooltip("Сюда добавь ArmedController и ArmedVisualAnimator. НЕ добавляй EnemyVisualController / EnemyExplosionVisuals / EnemyHitFlash.")]
    [SerializeField] private Behaviour[] behavioursToDisableOnDeath;

    private int hp;
    /// <summary>
    /// Set by ApplyMaxHpReductionOnce so that every later call is ignored.
    /// </summary>
    private bool reductionApplied;
    private bool isDead;
    private bool armorBroken;
    /// <summary>
    /// Die passes this to ReportKilled, so it has to be assigned before Die runs.
    /// </summary>
    private DamageInfo lastDamageInfo;
    private Rigidbody2D rb;
    private Collider2D[] collidersToDisable;

    public int CurrentHp => hp;
    public int MaxHp => maxHP;

    private void Awake()
    {
        hp = maxHP;
        // A zero-amount placeholder, so a death with no recorded hit still reports a value.
        lastDamageInfo = DamageInfo.Unknown(0);
        rb = GetComponent<Rigidbody2D>();
        // Collected once, including inactive children, so that Die can disable colliders that were
        // inactive at Awake.
        collidersToDisable = GetComponentsInChildren<Collider2D>(true);

        if (visualController == null)
        {
            visualController = GetComponentInChildren<EnemyVisualController>(true);
        }

        if (visualAnimator == null)
        {
            visualAnimator = GetComponentInChildren<ArmedVisualAnimator>(true);
        }

        if (enemyIdentity == null)
        {
            enemyIdentity = GetComponent<EnemyIdentity>();
        }

        if (enemyIdentity == null)
        {
            // Fallback for when this component sits on a child of the object that carries the
            // identity.
            enemyIdentity = GetComponentInParent<EnemyIdentity>();
        }

        armorBroken = !armorStartsVisible;

        if (visualAnimator != null)
        {
            // The animator's own Awake may run after this one and show the armor again, so Start
            // sets it once more.
            visualAnimator.SetArmorVisible(armorStartsVisible);
        }
    }

    private void Start()
    {
        if (visualAnimator != null)
            visualAnimator.SetArmorVisible(!armorBroken);
    }

    public void TakeDamage(int amount)
    {
        TakeDamage(DamageInfo.Unknown(amount));
    }

    public void TakeDamage(DamageInfo damageInfo)
    {
        if (isDead) return;
        // Zero or negative amounts leave both hp and lastDamageInfo untouched, so damage can never
        // heal.
        if (damageInfo.amount <= 0) return;

        lastDamageInfo = damageInfo;
        hp -= damageInfo.amount;

        if (hp < 0)
        {
            hp = 0;
        }

        // Runs before the death check, so a lethal hit that crosses the threshold still triggers
        // the fly-off, because 0 HP is always at or below the threshold.
        CheckArmorBreak();

        if (hp <= 0)
        {
            Die();
        }
        else if (visualController != null)
        {
            // Only surviving hits reach OnHit; a lethal hit goes to Die, which calls OnDeath
            // instead.
            visualController.OnHit(hp, maxHP);
        }
    }

    public void ApplyMaxHpReductionOnce(float reduction01)
    {
        if (reductionApplied) return;
        if (reduction01 <= 0f) return;

        reductionApplied = true;

        float multiplier = Mathf.Clamp01(1f - reduction01);
        // Example: maxHP 8 and reduction 0.3 give multiplier 0.7, 5.6 rounds up to 6, and hp 8 is
        // clamped to 6. A reduction of 1 or more still leaves 1 max HP.
        int newMaxHp = Mathf.Max(1, Mathf.CeilToInt(maxHP * multiplier));

        maxHP = newMaxHp;
        // The lower bound of 1 means this reduction can never kill the enemy.
        hp = Mathf.Clamp(hp, 1, maxHP);

        CheckArmorBreak();
    }

    public void Kill()
    {
        // The current hp is used as the amount, so the report carries the remaining health as the
        // damage dealt.
        Kill(DamageInfo.Unknown(hp));
    }

    public void Kill(DamageInfo damageInfo)
    {
        if (isDead) return;

        lastDamageInfo = damageInfo;
        hp = 0;
        Die();
    }

    private void CheckArmorBreak()
    {
        if (armorBroken) return;
        // Prevents a division by zero in the ratio below.
        if (maxHP <= 0) return;

        float hpPercent = (float)hp / maxHP;

        if (hpPercent <= armorBreakHpPercent)
        {
            armorBroken = true;

            if (visualAnimator != null)
            {
                visualAnimator.BreakArmorAndFlyOff();
            }
        }
    }

    private void Die()
    {
        // Both TakeDamage and Kill can reach this, so the flag is checked again here.
        if (isDead) return;
        isDead = true;

        if (enemyIdentity != null)
        {
            enemyIdentity.ReportKilled(lastDamageInfo);
        }

        if (GameAudioManager.I != null)
        {
            GameAudioManager.I.PlayExplosionMedium();
        }

        // Searched at death time, including inactive children.
        foreach (var idleAudio in GetComponentsInChildren<EnemyIdleAudio>(true))
        {
            if (idleAudio != null)
            {
                idleAudio.enabled = false;
            }
        }

        if (visualController != null)
        {
            visualController.OnDeath();
        }

        if (stopRigidbodyOnDeath && rb != null)
        {
            rb.velocity = Vector2.zero;
            rb.angularVelocity = 0f;
        }

        if (disableCollidersOnDeath && collidersToDisable != null)
        {
            for (int i = 0; i < collidersToDisable.Length; i++)
            {
                if (collidersToDisable[i] != null)
                {
                    collidersToDisable[i].enabled = false;
                }
            }
        }

        if (behavioursToDisableOnDeath != null)
        {
            for (int i = 0; i < behavioursToDisableOnDeath.Length; i++)
            {
                if (behavioursToDisableOnDeath[i] != null)
                {
                    behavioursToDisableOnDeath[i].enabled = false;
                }
            }
        }

        Destroy(gameObject, destroyDelay);
    }
}
