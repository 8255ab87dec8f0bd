/*
 * Central static publish point for gameplay events. Each Report method validates or clamps its
 * arguments, packs them into an event value and raises the matching static event synchronously.
 * With no subscribers, the null-conditional invoke does nothing. Because the events are static,
 * subscribers stay attached until they remove themselves. A handler that throws stops the
 * remaining handlers, and the exception propagates to the caller that made the report.
 */
using System;
using UnityEngine;

public static class GameplayEventHub
{
    public static event Action<EnemyEncounterEvent> EnemyEncountered;
    public static event Action<EnemyKillEvent> EnemyKilled;
    public static event Action<WaveClearEvent> WaveCleared;
    public static event Action<SectionClearEvent> SectionCleared;
    public static event Action LevelCompleted;
    public static event Action<ScrapEarnedEvent> ScrapEarned;
    public static event Action<HealthRepairEvent> HealthRepaired;
    public static event Action<UltimateUseEvent> UltimateUsed;
    public static event Action<RunStartEvent> RunStarted;
    public static event Action<RunEndEvent> RunEnded;
    public static event Action<EncounterStartEvent> EncounterStarted;
    public static event Action<EscalatorTransformedEvent> EscalatorTransformed;
    public static event Action<BossPhaseChangedEvent> BossPhaseChanged;

    /// <summary>
    /// The id is normalized again here, so callers may pass raw strings. An id that normalizes to
    /// empty is dropped without raising the event.
    /// </summary>
    public static void ReportEnemyEncountered(string enemyId, long runtimeInstanceId, GameObject enemyObject = null)
    {
        enemyId = EnemyIdUtility.Normalize(enemyId);
        if (string.IsNullOrEmpty(enemyId))
        {
            return;
        }

        EnemyEncountered?.Invoke(new EnemyEncounterEvent
        {
            enemyId = enemyId,
            runtimeInstanceId = runtimeInstanceId,
            enemyObject = enemyObject
        });
    }

    /// <summary>
    /// Follows the same normalize-and-drop rule as encounters. The kill source and instigator are
    /// forwarded unchanged, and instigator may be null.
    /// </summary>
    public static void ReportEnemyKilled(string enemyId, long runtimeInstanceId, KillSource source, GameObject instigator = null)
    {
        enemyId = EnemyIdUtility.Normalize(enemyId);
        if (string.IsNullOrEmpty(enemyId))
        {
            return;
        }

        EnemyKilled?.Invoke(new EnemyKillEvent
        {
            enemyId = enemyId,
            runtimeInstanceId = runtimeInstanceId,
            source = source,
            instigator = instigator
        });
    }

    /// <summary>
    /// Negative indices and HP values are clamped to 0, so a sectionIndex of -1 arrives as 0.
    /// </summary>
    public static void ReportWaveCleared(int sectionIndex, int waveIndex, int currentHp, int maxHp)
    {
        WaveCleared?.Invoke(new WaveClearEvent
        {
            sectionIndex = Mathf.Max(0, sectionIndex),
            waveIndex = Mathf.Max(0, waveIndex),
            currentHp = Mathf.Max(0, currentHp),
            maxHp = Mathf.Max(0, maxHp)
        });
    }

    public static void ReportSectionCleared(int sectionIndex)
    {
        SectionCleared?.Invoke(new SectionClearEvent
        {
            sectionIndex = Mathf.Max(0, sectionIndex)
        });
    }

    public static void ReportLevelCompleted()
    {
        LevelCompleted?.Invoke();
    }

    /// <summary>
    /// Amounts of zero or less are dropped, so a zero-scrap pickup raises nothing. A null reason
    /// becomes the empty string, so handlers need not null-check it. The two flags default to true
    /// and are passed through unchanged for listeners to read.
    /// </summary>
    public static void ReportScrapEarned(
        int amount,
        ScrapEarnSource source,
        string reason = "",
        bool countsAsEarned = true,
        bool countsTowardRunContract = true)
    {
        if (amount <= 0)
        {
            return;
        }

        ScrapEarned?.Invoke(new ScrapEarnedEvent
        {
            amount = amount,
            source = source,
            reason = reason ?? string.Empty,
            countsAsEarned = countsAsEarned,
            countsTowardRunContract = countsTowardRunContract
        });
    }

    /// <summary>
    /// As with scrap, repairs of zero or less are dropped before any event is raised.
    /// </summary>
    public static void ReportHealthRepaired(int amount, RepairSource source)
    {
        if (amount <= 0)
        {
            return;
        }

        HealthRepaired?.Invoke(new HealthRepairEvent
        {
            amount = amount,
            source = source
        });
    }

    public static void ReportUltimateUsed(GameObject playerObject = null)
    {
        UltimateUsed?.Invoke(new UltimateUseEvent
        {
            playerObject = playerObject
        });
    }

    /// <summary>
    /// Only sectionIndex is clamped. playerObject is passed through as given and may be null.
    /// </summary>
    public static void ReportRunStarted(int sectionIndex, GameObject playerObject, bool hasUltimate, bool hasAutoRepair)
    {
        RunStarted?.Invoke(new RunStartEvent
        {
            sectionIndex = Mathf.Max(0, sectionIndex),
            playerObject = playerObject,
            hasUltimate = hasUltimate,
            hasAutoRepair = hasAutoRepair
        });
    }

    public static void ReportRunEnded(int sectionIndex, RunEndReason reason)
    {
        RunEnded?.Invoke(new RunEndEvent
        {
            sectionIndex = Mathf.Max(0, sectionIndex),
            reason = reason
        });
    }

    /// <summary>
    /// All three values are clamped to at least 0, so a negative encounter count arrives as 0.
    /// </summary>
    public static void ReportEncounterStarted(int sectionIndex, int encounterIndex, int encountersInSection)
    {
        EncounterStarted?.Invoke(new EncounterStartEvent
        {
            sectionIndex = Mathf.Max(0, sectionIndex),
            encounterIndex = Mathf.Max(0, encounterIndex),
            encountersInSection = Mathf.Max(0, encountersInSection)
        });
    }

    public static void ReportEscalatorTransformed(long runtimeInstanceId)
    {
        EscalatorTransformed?.Invoke(new EscalatorTransformedEvent
        {
            runtimeInstanceId = runtimeInstanceId
        });
    }

    /// <summary>
    /// Phase numbers start at 1. A phase of 0 or any negative value is raised as phase 1, while 3
    /// stays 3.
    /// </summary>
    public static void ReportBossPhaseChanged(int phaseIndex, long runtimeInstanceId)
    {
        BossPhaseChanged?.Invoke(new BossPhaseChangedEvent
        {
            phaseIndex = Mathf.Max(1, phaseIndex),
            runtimeInstanceId = runtimeInstanceId
        });
    }
}
