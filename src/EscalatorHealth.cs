/*
 * Holds the escalator's hit points through two phases. It starts with a small pool, and
 * TransformNow raises it to a larger pool refilled to full, shrunk by the same fraction as any
 * earlier one-time max-HP reduction. Damage and Kill both record the last DamageInfo so Die can
 * pass it to the enemy identity. Die runs once. It reports the kill, plays audio, silences idle
 * audio, triggers the death visual, stops the body, disables colliders and the listed behaviours,
 * then destroys the object after a delay.
 */
using UnityEngine;

public class EscalatorHealth : MonoBehaviour, IDamageableWithInfo, IDamageable, IEnemyHealthInfo
{
    public bool IsTransformed { get; private set; }

    public bool IsDead => isDead;
    public int CurrentHp => hp;
    public int MaxHp => currentMaxHp;

    [Header("Meta Progression")]
    [SerializeField] private EnemyIdentity enemyIdentity;

    [Header("HP")]
    [SerializeField] private int initialHP = 2;
    [SerializeField] private int transformedHP = 4;

    [Header("Visuals")]
    [SerializeField] private EnemyVisualController visualController;

    [Header("Death")]
    [SerializeField] private float destroyDelay = 0.9f;
    [SerializeField] private bool stopRigidbodyOnDeath = true;
    [SerializeField] private bool disableCollidersOnDeath = true;

    [Tooltip("Сюда добавь EscalatorController, EscalatorGun. Visuals можно не добавлять, чтобы анимация смерти нормально отработала.")]
    [SerializeField] private Behaviour[] behavioursToDisableOnDeath;

    private int hp;
    private int currentMaxHp;

    /// <summary>
    /// Kept so TransformNow can apply the same fraction to the transformed pool.
    /// </summary>
    private bool reductionApplied;
    private float appliedReduction01;

    private bool isDead;
    private DamageInfo lastDamageInfo;

    private Rigidbody2D rb;
    private Collider2D[] collidersToDisable;

    private void Awake()
    {
        currentMaxHp = initialHP;
        hp = initialHP;
        IsTransformed = false;
        // Default cause reported if the enemy dies with no damage recorded.
        lastDamageInfo = DamageInfo.Unknown(0);

        rb = GetComponent<Rigidbody2D>();
        // Collected once here, including inactive children, so Die disables only the colliders
        // that existed at Awake.
        collidersToDisable = GetComponentsInChildren<Collider2D>(true);

        if (visualController == null)
            visualController = GetComponentInChildren<EnemyVisualController>(true);

        if (enemyIdentity == null)
            enemyIdentity = GetComponent<EnemyIdentity>();
        if (enemyIdentity == null)
            enemyIdentity = GetComponentInParent<EnemyIdentity>();
    }

    public void TransformNow()
    {
        if (isDead)
            return;

        if (IsTransformed)
            return;

        IsTransformed = true;

        if (enemyIdentity != null)
            GameplayEventHub.ReportEscalatorTransformed(enemyIdentity.RuntimeInstanceId);

        int finalHP = transformedHP;

        // For example, transformedHP 4 with a 0.3 reduction gives 2.8, rounded up to 3. The result
        // never drops below 1.
        if (reductionApplied && appliedReduction01 > 0f)
        {
            float newFinalHPf = finalHP * Mathf.Clamp01(1f - appliedReduction01);
            finalHP = Mathf.Max(1, Mathf.CeilToInt(newFinalHPf));
        }

        // Max keeps a current maximum that is already larger. HP then refills to the maximum, so
        // transforming also heals.
        currentMaxHp = Mathf.Max(currentMaxHp, finalHP);
        hp = currentMaxHp;
    }

    public void TakeDamage(int amount)
    {
        TakeDamage(DamageInfo.Unknown(amount));
    }

    public void TakeDamage(DamageInfo damageInfo)
    {
        if (isDead)
            return;

        // Zero or negative amounts are ignored and do not overwrite lastDamageInfo.
        if (damageInfo.amount <= 0)
            return;

        lastDamageInfo = damageInfo;
        hp -= damageInfo.amount;

        if (hp <= 0)
        {
            hp = 0;
            Die();
            return;
        }

        if (visualController != null)
            visualController.OnHit(hp, currentMaxHp);
    }

    public void ApplyMaxHpReductionOnce(float reduction01)
    {
        if (reductionApplied)
            return;

        if (reduction01 <= 0f)
            return;

        reductionApplied = true;
        appliedReduction01 = Mathf.Clamp01(reduction01);

        // For example, max 2 with a 0.5 reduction gives 1. Current HP is clamped into 1..max, so
        // the reduction never kills.
        float newMaxHpf = currentMaxHp * Mathf.Clamp01(1f - appliedReduction01);
        currentMaxHp = Mathf.Max(1, Mathf.CeilToInt(newMaxHpf));
        hp = Mathf.Clamp(hp, 1, currentMaxHp);
    }

    public void Kill()
    {
        // Records the remaining HP as the amount that killed it.
        Kill(DamageInfo.Unknown(hp));
    }

    public void Kill(DamageInfo damageInfo)
    {
        if (isDead)
            return;

        lastDamageInfo = damageInfo;
        hp = 0;
        Die();
    }

    private void Die()
    {
        // Guards against a second death report from overlapping damage and kill calls.
        if (isDead)
            return;

        isDead = true;

        if (enemyIdentity != null)
            enemyIdentity.ReportKilled(lastDamageInfo);

        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayExplosionMedium();

        var idleAudios = GetComponentsInChildren<EnemyIdleAudio>(true);
        for (int i = 0; i < idleAudios.Length; i++)
        {
            if (idleAudios[i] != null)
                idleAudios[i].enabled = false;
        }

        if (visualController != null)
            visualController.OnDeath();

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
                    collidersToDisable[i].enabled = false;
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

        // The delay gives death visuals time to play before the object is removed.
        Destroy(gameObject, destroyDelay);
    }
}
