/*
 * Heals the player during a repair window started by RunRepairWindow. The coroutine waits
 * firstHealDelay, then either applies the whole amount at once or heals 1 HP per tick spaced
 * across the rest of the window. The amount comes from ApplyStats, or from a manual value when
 * testing is enabled. Only one routine runs at a time: starting or stopping a window cancels the
 * previous one.
 */
using System.Collections;
using UnityEngine;

public class PlayerWindowRepair : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private PlayerHealth playerHealth;

    [Header("Runtime Stats")]
    [SerializeField] private int repairHpPerWindow;

    [Header("Timing")]
    [SerializeField] private float firstHealDelay = 0.25f;
    [SerializeField] private bool spreadHealOverWindow = true;

    [Header("Testing")]
    [SerializeField] private bool useManualValueForTesting = false;
    [SerializeField] private int manualRepairHpPerWindow = 1;

    [Header("Debug")]
    [SerializeField] private bool verboseLogs = true;

    private Coroutine repairRoutine;

    public int RepairHpPerWindow => GetCurrentRepairAmount();
    public bool HasAutoRepair => GetCurrentRepairAmount() > 0;

    private void Awake()
    {
        if (playerHealth == null)
            playerHealth = GetComponent<PlayerHealth>();
    }

    public void ApplyStats(ShipRuntimeStats stats)
    {
        // A null stats object sets the amount to 0, which disables repair until valid stats
        // arrive.
        if (stats == null)
        {
            repairHpPerWindow = 0;
            return;
        }

        // Честный сегментный ремонт:
        // designer sets N repair segments -> reactor restores N bonus HP during a window.
        // Later base max HP is also upgradeable, but the repair tempo itself no longer accelerates with max HP.
        repairHpPerWindow = Mathf.Max(0, stats.repairHpPerWindow);

        if (verboseLogs)
        {
            Debug.Log($"[PlayerWindowRepair] Stats applied. RepairWindowHP={repairHpPerWindow}");
        }
    }

    /// <summary>
    /// Restarts rather than queues: a window already running is cancelled and its remaining ticks
    /// are lost.
    /// </summary>
    public void RunRepairWindow(float duration)
    {
        if (repairRoutine != null)
            StopCoroutine(repairRoutine);

        repairRoutine = StartCoroutine(RepairRoutine(duration));
    }

    public void StopRepairWindow()
    {
        if (repairRoutine != null)
            StopCoroutine(repairRoutine);

        repairRoutine = null;
    }

    private IEnumerator RepairRoutine(float duration)
    {
        if (playerHealth == null)
            playerHealth = GetComponent<PlayerHealth>();

        // Read once at the start, so an ApplyStats call during the window does not change the heal
        // already under way.
        int totalHeal = GetCurrentRepairAmount();

        if (verboseLogs)
        {
            Debug.Log(
                $"[PlayerWindowRepair] Repair window started. " +
                $"Heal={totalHeal}, Duration={duration:0.00}s"
            );
        }

        if (totalHeal <= 0)
        {
            repairRoutine = null;
            yield break;
        }

        if (playerHealth == null)
        {
            Debug.LogWarning("[PlayerWindowRepair] PlayerHealth is missing.");
            repairRoutine = null;
            yield break;
        }

        if (firstHealDelay > 0f)
            yield return new WaitForSeconds(firstHealDelay);

        // A single point of heal has nothing to spread, so it takes the same immediate path.
        if (!spreadHealOverWindow || totalHeal == 1)
        {
            HealPlayer(totalHeal);
            repairRoutine = null;
            yield break;
        }

        // Example: duration 3 s, delay 0.25 s and 5 HP give 2.75 s available and 0.55 s per tick.
        // Heals land at 0.25, 0.8, 1.35, 1.9 and 2.45 s. The 0.1 s floor keeps the spacing
        // positive when the delay is as long as the window.
        float availableTime = Mathf.Max(0.1f, duration - firstHealDelay);
        float delayBetweenTicks = availableTime / totalHeal;

        for (int i = 0; i < totalHeal; i++)
        {
            HealPlayer(1);

            // No wait follows the last tick, so the routine finishes right after the final heal.
            if (i < totalHeal - 1)
                yield return new WaitForSeconds(delayBetweenTicks);
        }

        repairRoutine = null;
    }

    private int GetCurrentRepairAmount()
    {
        if (useManualValueForTesting)
            return Mathf.Max(0, manualRepairHpPerWindow);

        return Mathf.Max(0, repairHpPerWindow);
    }

    private void HealPlayer(int amount)
    {
        if (amount <= 0)
            return;

        if (playerHealth == null)
            return;

        playerHealth.Heal(amount, RepairSource.WindowAutoRepair);
    }
}
