/*
 * Tracks the mini-boss's hit points and turns reaching zero into death handling. Awake optionally
 * scales the serialized maxHp, then fills currentHp and caches colliders, the Rigidbody2D, the
 * visual controller and the EnemyIdentity. Damage lowers HP, notifies the visual controller and
 * OnHpChanged listeners, and calls Die at zero. Die runs once: it reports the kill with the last
 * recorded damage, silences audio, raises OnDied, freezes physics, disables colliders and listed
 * behaviours, and destroys the object after destroyDelay.
 */
using System;
using UnityEngine;

/// <summary>
/// Здоровье мини-босса.
/// </summary>
public class MiniBossHealth : MonoBehaviour, IDamageableWithInfo, IEnemyHealthInfo
{
    [Header("Health")]
    [SerializeField] private int maxHp = 40;
    [SerializeField] private int currentHp;

    [Header("Polish Balance")]
    [SerializeField] private bool applyPolishHpTuning = true;
    [Tooltip("0.80 = минус 20% от текущего maxHp в prefab. Старое 40 станет 32.")]
    [SerializeField] private float maxHpMultiplier = 0.80f;

    [Header("Meta Progression")]
    [SerializeField] private EnemyIdentity enemyIdentity;

    [Header("Death")]
    [SerializeField] private float destroyDelay = 1.8f;
    [SerializeField] private Behaviour[] behavioursToDisableOnDeath;
    [SerializeField] private bool disableCollidersOnDeath = true;

    [Header("Visual integration")]
    [SerializeField] private EnemyVisualController visualController;

    /// <summary>
    /// Set by ApplyMaxHpReductionOnce so that any later call on this instance does nothing.
    /// </summary>
    private bool reductionApplied;
    private bool isDead;
    /// <summary>
    /// Starts as an unknown zero-damage entry so the kill report always has a value. Only accepted
    /// hits, meaning a positive amount while alive, overwrite it.
    /// </summary>
    private DamageInfo lastDamageInfo;

    private Collider2D[] allColliders;
    private Rigidbody2D rb;

    public int MaxHp => maxHp;
    public int CurrentHp => currentHp;
    /// <summary>
    /// True once Die has run or once HP has reached zero.
    /// </summary>
    public bool IsDead => isDead || currentHp <= 0;

    /// <summary>
    /// Вызывается при изменении HP.
    /// Параметры: currentHp, maxHp.
    /// </summary>
    public Action<int, int> OnHpChanged;

    /// <summary>
    /// Вызывается один раз при смерти игрового объекта.
    /// </summary>
    public Action OnDied;

    private void Awake()
    {
        ApplyRuntimeHpTuning();

        currentHp = maxHp;

        lastDamageInfo = DamageInfo.Unknown(0);

        allColliders = GetComponentsInChildren<Collider2D>(true);

        rb = GetComponent<Rigidbody2D>();

        if (visualController == null)
        {
            visualController = GetComponent<EnemyVisualController>();
        }

        if (enemyIdentity == null)
        {
            enemyIdentity = GetComponent<EnemyIdentity>()
                            ?? GetComponentInParent<EnemyIdentity>();
        }
    }

    private void ApplyRuntimeHpTuning()
    {
        if (!applyPolishHpTuning)
        {
            return;
        }

        // The multiplier is clamped to 0.1–1, so tuning can only lower maxHp. For example, 25 with
        // 0.8 gives 20, and 3 with 0.1 rounds to 0 and is raised to 1.
        maxHpMultiplier = Mathf.Clamp(maxHpMultiplier, 0.10f, 1.0f);
        maxHp = Mathf.Max(1, Mathf.RoundToInt(maxHp * maxHpMultiplier));
    }

    /// <summary>
    /// Старый путь урона. Оставлен для совместимости.
    /// </summary>
    public void TakeDamage(int amount)
    {
        TakeDamage(DamageInfo.Unknown(amount));
    }

    /// <summary>
    /// Основной путь урона для системы upgrades.
    /// </summary>
    public void TakeDamage(DamageInfo damageInfo)
    {
        if (IsDead)
        {
            return;
        }

        if (damageInfo.amount <= 0)
        {
            return;
        }

        // Recorded before HP changes, so the killing blow is the info that ReportKilled receives.
        lastDamageInfo = damageInfo;

        int damage = Mathf.Max(1, damageInfo.amount);

        currentHp -= damage;
        currentHp = Mathf.Max(0, currentHp);

        if (visualController != null)
        {
            visualController.OnHit(currentHp, maxHp);
        }

        OnHpChanged?.Invoke(currentHp, maxHp);

        if (currentHp <= 0)
        {
            Die();
        }
    }

    /// <summary>
    /// Уменьшает maxHp только один раз за спавн.
    /// </summary>
    public void ApplyMaxHpReductionOnce(float reduction01)
    {
        if (reductionApplied)
        {
            return;
        }

        if (reduction01 <= 0f)
        {
            return;
        }

        reductionApplied = true;

        // Example: a reduction of 0.25 on maxHp 32 gives CeilToInt(24) = 24, and currentHp is
        // clamped down to 24. A reduction of 1 or more leaves maxHp at 1. The clamp also keeps
        // currentHp at 1 or above.
        float multiplier = Mathf.Clamp01(1f - reduction01);

        maxHp = Mathf.Max(1, Mathf.CeilToInt(maxHp * multiplier));
        currentHp = Mathf.Clamp(currentHp, 1, maxHp);

        OnHpChanged?.Invoke(currentHp, maxHp);
    }

    private void Die()
    {
        if (isDead)
        {
            return;
        }

        isDead = true;

        if (enemyIdentity != null)
        {
            enemyIdentity.ReportKilled(lastDamageInfo);
        }

        if (GameAudioManager.I != null)
        {
            GameAudioManager.I.PlayExplosionBig();
            GameAudioManager.I.StopEnemyLaser(0f);
        }

        EnemyIdleAudio[] idleAudios = GetComponentsInChildren<EnemyIdleAudio>(true);

        for (int i = 0; i < idleAudios.Length; i++)
        {
            if (idleAudios[i] != null)
            {
                idleAudios[i].enabled = false;
            }
        }

        // Listeners run before the visuals switch to death and before colliders and behaviours are
        // disabled, so they still see the object in its live physical state.
        OnDied?.Invoke();
        if (visualController != null)
        {
            visualController.OnDeath();
        }

        if (rb != null)
        {
            rb.velocity = Vector2.zero;
            rb.angularVelocity = 0f;
        }

        if (disableCollidersOnDeath && allColliders != null)
        {
            for (int i = 0; i < allColliders.Length; i++)
            {
                if (allColliders[i] != null)
                {
                    allColliders[i].enabled = false;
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

        // The object stays in the scene for destroyDelay seconds after death.
        Destroy(gameObject, destroyDelay);
    }
}
