/*
 * Tracks the player's hit points and applies damage, with a short invulnerability window after
 * each accepted hit. It runs a one-time death sequence. Every HP change is announced through
 * OnHealthChanged with the current and maximum values. On death it first zeroes velocity and
 * disables the movement, gun, ultimate, auto-repair and exhaust components, then after a delay it
 * raises OnDied and can destroy the player. All heals go through one routine that caps the result
 * and reports auto-repair amounts to GameplayEventHub inside a gameplay level.
 */
using System;
using System.Collections;
using UnityEngine;

public class PlayerHealth : MonoBehaviour
{
    [Header("HP")]
    [SerializeField] private int maxHP = 5;
    [SerializeField] private int currentHP;

    [Header("Invulnerability")]
    [SerializeField] private float iFrameSeconds = 0.5f;
    private float nextDamageTime;
    private bool isDead;

    [Header("Death Sequence")]
    [Tooltip("Пауза перед открытием defeat/upgrade canvas. Должна быть примерно равна длительности взрыва.")]
    [SerializeField] private float deathUiDelay = 1.2f;
    [Tooltip("Удалять Player после death sequence.")]
    [SerializeField] private bool destroyAfterDeath = true;
    [Tooltip("Дополнительная задержка после открытия UI перед удалением Player.")]
    [SerializeField] private float destroyDelayAfterUi = 0.1f;
    private bool deathSequenceStarted;

    public int MaxHP => maxHP;
    public int CurrentHP => currentHP;
    public bool IsDead => isDead;

    /// <summary>
    /// The fraction of maximum HP from 0 to 1, so 3 of 5 gives 0.6. A non-positive maximum reads as
    /// 0.
    /// </summary>
    public float Health01
    {
        get
        {
            if (maxHP <= 0)
                return 0f;

            return Mathf.Clamp01((float)currentHP / maxHP);
        }
    }

    public event Action OnDied;
    public event Action<int, int> OnHealthChanged;

    void Awake()
    {
        ResetToFull();
    }

    /// <summary>
    /// Sends the values again after all Awake calls, for listeners that subscribed after the first
    /// notification.
    /// </summary>
    void Start()
    {
        NotifyHealthChanged();
    }

    /// <summary>
    /// A null stats object is ignored. Otherwise the maximum becomes at least 1 and HP refills to
    /// it.
    /// </summary>
    public void ApplyStats(ShipRuntimeStats s)
    {
        if (s == null) return;

        maxHP = Mathf.Max(1, s.maxHp);
        ResetToFull();
    }

    /// <summary>
    /// Also clears the dead and death-sequence flags and the invulnerability timer.
    /// </summary>
    public void ResetToFull()
    {
        isDead = false;
        deathSequenceStarted = false;
        nextDamageTime = 0f;
        currentHP = Mathf.Max(1, maxHP);
        NotifyHealthChanged();
    }

    public void TakeDamage(int amount)
    {
        if (isDead)
            return;

        if (amount <= 0)
            return;

        // Hits inside the window are dropped, not queued. With 0.5 s, a hit at 3.0 blocks further
        // damage until 3.5.
        if (Time.time < nextDamageTime)
            return;

        nextDamageTime = Time.time + iFrameSeconds;

        currentHP = Mathf.Max(0, currentHP - amount);
        NotifyHealthChanged();

        Debug.Log($"Player took {amount} damage. HP: {currentHP}/{maxHP}");

        // The damage sound plays only when the player survives. A lethal hit gets the explosion
        // sound from Die instead.
        if (currentHP <= 0)
        {
            Die();
            return;
        }

        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayPlayerDamage();
    }

    void Die()
    {
        // Prevents the death routine from starting a second time.
        if (deathSequenceStarted)
            return;

        currentHP = 0;
        NotifyHealthChanged();

        isDead = true;
        deathSequenceStarted = true;

        Debug.Log("Player death sequence started");

        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayExplosionBig();

        StopPlayerImmediately();

        StartCoroutine(DeathSequenceRoutine());
    }

    void NotifyHealthChanged()
    {
        OnHealthChanged?.Invoke(currentHP, maxHP);
    }

    void StopPlayerImmediately()
    {
        Rigidbody2D rb = GetComponent<Rigidbody2D>();

        if (rb != null)
        {
            rb.velocity = Vector2.zero;
            rb.angularVelocity = 0f;
        }

        ShipMover2D mover = GetComponent<ShipMover2D>();
        if (mover != null)
            mover.enabled = false;

        PlayerGun gun = GetComponent<PlayerGun>();
        if (gun != null)
            gun.enabled = false;

        PlayerUltimate ultimate = GetComponent<PlayerUltimate>();
        if (ultimate != null)
            ultimate.enabled = false;

        PlayerAutoRepair repair = GetComponent<PlayerAutoRepair>();
        if (repair != null)
            repair.enabled = false;

        PlayerExhaustVisual exhaust = GetComponent<PlayerExhaustVisual>();
        if (exhaust != null)
            exhaust.enabled = false;
    }

    /// <summary>
    /// WaitForSeconds uses scaled time, so the delay stretches when the game is slowed and does not
    /// advance at a time scale of 0.
    /// </summary>
    IEnumerator DeathSequenceRoutine()
    {
        yield return new WaitForSeconds(deathUiDelay);

        Debug.Log("Player is DEAD");

        OnDied?.Invoke();

        // Destruction is scheduled after OnDied, so listeners still find the object during the
        // callback.
        if (destroyAfterDeath)
            Destroy(gameObject, destroyDelayAfterUi);
    }

    /// <summary>
    /// These two overloads discard the healed amount and report no source.
    /// </summary>
    public void Heal(int amount)
    {
        HealInternal(amount, maxHP, RepairSource.Unknown);
    }

    public void Heal(int amount, int healCap)
    {
        HealInternal(amount, healCap, RepairSource.Unknown);
    }

    public int Heal(int amount, RepairSource source)
    {
        return HealInternal(amount, maxHP, source);
    }

    public int Heal(int amount, int healCap, RepairSource source)
    {
        return HealInternal(amount, healCap, source);
    }

    private int HealInternal(int amount, int healCap, RepairSource source)
    {
        if (isDead || amount <= 0)
            return 0;

        // The cap is clamped to the range 1 to maxHP. Example: at 2/5 HP, healing 4 with a cap of
        // 3 gives 3 HP and returns 1; HP already above the cap stays as it is.
        int allowedMax = Mathf.Clamp(healCap, 1, maxHP);
        int before = currentHP;
        currentHP = Mathf.Max(before, Mathf.Clamp(currentHP + amount, 0, allowedMax));
        int healedAmount = currentHP - before;

        // A heal with zero gain sends no event and no report.
        if (healedAmount <= 0)
            return 0;

        NotifyHealthChanged();

        if (ShouldReportRepair(source))
            GameplayEventHub.ReportHealthRepaired(healedAmount, source);

        return healedAmount;
    }

    /// <summary>
    /// Only window and passive auto-repair heals count, and only when a LevelGameplayPlayerMarker
    /// is on this object or a parent.
    /// </summary>
    private bool ShouldReportRepair(RepairSource source)
    {
        if (source != RepairSource.WindowAutoRepair && source != RepairSource.PassiveAutoRepair)
            return false;

        return GetComponentInParent<LevelGameplayPlayerMarker>() != null;
    }
}
