/*
 * Applies gameplay events to the save object it wraps, changing the global counters and per-enemy
 * archive entries in place. It holds a reference to the same MetaProgressionSaveData as the
 * manager, so every change shows up in the manager's save and JSON export. It never saves or
 * raises events itself. Zero-based section and encounter indices from events become one-based best
 * values through Math.Max, so the best values only rise. Archive entries are found by normalized
 * enemy id with a linear search and created on demand.
 */
using System;
using UnityEngine;

public sealed class PlayerMetaStats
{
    private readonly MetaProgressionSaveData saveData;

    public GlobalMetaStatsSave Global => saveData.globalStats;

    /// <summary>
    /// Throws on null and fills any null members, so Global and enemyArchive can be used from here
    /// on.
    /// </summary>
    public PlayerMetaStats(MetaProgressionSaveData saveData)
    {
        this.saveData = saveData ?? throw new ArgumentNullException(nameof(saveData));
        this.saveData.EnsureInitialized();
    }

    public void ApplyRunStarted(RunStartEvent evt)
    {
        Global.totalRuns++;
        // Section index 0 records bestReachedSection as 1. An index lower than the stored best
        // leaves it unchanged.
        Global.bestReachedSection = Math.Max(Global.bestReachedSection, evt.sectionIndex + 1);
    }

    public void ApplyRunEnded(RunEndEvent evt)
    {
        Global.bestReachedSection = Math.Max(Global.bestReachedSection, evt.sectionIndex + 1);

        // A run that ends on a completed section or level also records that section as completed.
        if (evt.reason == RunEndReason.SectionComplete || evt.reason == RunEndReason.LevelComplete)
            Global.bestCompletedSection = Math.Max(Global.bestCompletedSection, evt.sectionIndex + 1);
    }

    public void ApplyEnemyEncountered(EnemyEncounterEvent evt)
    {
        EnemyArchiveProgressSave archive = GetOrCreateEnemyProgress(evt.enemyId);
        archive.encounterCount++;
    }

    public void ApplyEnemyKilled(EnemyKillEvent evt)
    {
        // A kill for an enemy never reported as encountered still gives it one encounter, so it
        // counts as discovered in the archive.
        EnemyArchiveProgressSave archive = GetOrCreateEnemyProgress(evt.enemyId);

        if (archive.encounterCount <= 0)
            archive.encounterCount = 1;

        archive.killCount++;

        Global.totalEnemiesKilled++;

        // A source other than the four listed raises only totalEnemiesKilled.
        switch (evt.source)
        {
            case KillSource.MainGun:
                Global.mainGunKills++;
                break;

            case KillSource.Ultimate:
                Global.ultimateKills++;
                break;

            case KillSource.Collision:
                Global.collisionKills++;
                break;

            case KillSource.Environment:
                Global.environmentKills++;
                break;
        }
    }

    public void ApplyWaveCleared(WaveClearEvent evt)
    {
        Global.totalWavesCleared++;
        Global.bestReachedSection = Math.Max(
            Global.bestReachedSection,
            evt.sectionIndex + 1);
    }

    public void ApplySectionCleared(SectionClearEvent evt)
    {
        Global.totalSectionsCleared++;
        Global.bestReachedSection = Math.Max(
            Global.bestReachedSection,
            evt.sectionIndex + 1);
        Global.bestCompletedSection = Math.Max(
            Global.bestCompletedSection,
            evt.sectionIndex + 1);
    }

    public void ApplyEncounterStarted(EncounterStartEvent evt)
    {
        Global.bestReachedSection = Math.Max(
            Global.bestReachedSection,
            evt.sectionIndex + 1);

        Global.bestReachedEncounter = Math.Max(
            Global.bestReachedEncounter,
            evt.encounterIndex + 1);
    }

    public void ApplyScrapEarned(ScrapEarnedEvent evt)
    {
        // Scrap flagged as not earned, or a zero or negative amount, leaves the total unchanged.
        if (!evt.countsAsEarned || evt.amount <= 0)
            return;

        Global.totalScrapEarned += evt.amount;
    }

    public void ApplyHealthRepaired(HealthRepairEvent evt)
    {
        // Zero or negative repairs are ignored before the source check.
        if (evt.amount <= 0)
            return;

        // Keep pure Debug keys out of persistent lifetime repair statistics.
        if (evt.source == RepairSource.Debug)
            return;

        Global.healthRepaired += evt.amount;
    }

    public void ApplyUltimateUsed(UltimateUseEvent evt)
    {
        Global.ultimateUses++;
    }

    public void ApplyLevelCompleted()
    {
        Global.levelCompleted = true;
        // Completing the level raises bestCompletedSection to at least
        // VirtualCompletedSectionCount, even if no section-clear events were recorded.
        Global.bestCompletedSection = Math.Max(Global.bestCompletedSection, VerticalSliceBalance.VirtualCompletedSectionCount);
    }

    // ------------------------------------------------------------
    // Archive queries
    // ------------------------------------------------------------

    public EnemyArchiveProgressSave GetOrCreateEnemyProgress(string enemyId)
    {
        // A new entry stores the normalized id, and stored ids are normalized again when compared.
        // Null entries are skipped and the first match wins.
        enemyId = EnemyIdUtility.Normalize(enemyId);

        for (int i = 0; i < saveData.enemyArchive.Count; i++)
        {
            EnemyArchiveProgressSave e = saveData.enemyArchive[i];
            if (e != null && EnemyIdUtility.Normalize(e.enemyId) == enemyId)
                return e;
        }

        EnemyArchiveProgressSave created = new EnemyArchiveProgressSave
        {
            enemyId = enemyId,
            encounterCount = 0,
            killCount = 0,
            hasBeenSeenInArchive = false
        };

        saveData.enemyArchive.Add(created);
        return created;
    }

    public EnemyArchiveProgressSave FindEnemyProgress(string enemyId)
    {
        // Uses the same match as GetOrCreateEnemyProgress but returns null instead of adding an
        // entry, so read-only queries never grow the archive.
        enemyId = EnemyIdUtility.Normalize(enemyId);

        for (int i = 0; i < saveData.enemyArchive.Count; i++)
        {
            EnemyArchiveProgressSave e = saveData.enemyArchive[i];
            if (e != null && EnemyIdUtility.Normalize(e.enemyId) == enemyId)
                return e;
        }

        return null;
    }

    public int GetEnemyEncounterCount(string enemyId)
    {
        EnemyArchiveProgressSave entry = FindEnemyProgress(enemyId);
        return entry == null ? 0 : entry.encounterCount;
    }

    public int GetEnemyKillCount(string enemyId)
    {
        EnemyArchiveProgressSave entry = FindEnemyProgress(enemyId);
        return entry == null ? 0 : entry.killCount;
    }

    public int GetCaveThreatKillCount()
    {
        // Sums the kill counts for the "mine" and "turret" ids; an id with no entry adds 0.
        return GetEnemyKillCount("mine") +
               GetEnemyKillCount("turret");
    }
}
