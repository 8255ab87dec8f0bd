/*
 * Defines the plain serializable objects that MetaProgressionManager writes to PlayerPrefs as
 * JSON: global counters, per-enemy archive entries, achievement flags, recent contract ids and the
 * active run contract. The manager calls EnsureInitialized after loading and before saving to
 * replace any missing member. Because of that, other code can index the lists directly.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Persistent meta-progress save.
///
/// This is deliberately a POCO. Persistence of this object is owned by:
/// MetaProgressionManager.
///
/// Keep fields public and simple for PlayerPrefs/JSON stability.
/// </summary>
[Serializable]
public class MetaProgressionSaveData
{
    /// <summary>
    /// EnsureInitialized only raises a value below 3 to 3 and leaves every other field as loaded.
    /// </summary>
    public int saveVersion = 3;

    public GlobalMetaStatsSave globalStats = new GlobalMetaStatsSave();
    public List<EnemyArchiveProgressSave> enemyArchive = new List<EnemyArchiveProgressSave>();
    public List<AchievementProgressSave> achievements = new List<AchievementProgressSave>();

    public List<string> recentContractIds = new List<string>();
    public RunContractProgressSave activeRunContract = new RunContractProgressSave();

    public MetaProgressionSaveData()
    {
    }

    /// <summary>
    /// Each null member is replaced with an empty instance, and existing data is kept. Repeated
    /// calls on every load and save therefore change nothing further.
    /// </summary>
    public void EnsureInitialized()
    {
        if (saveVersion < 3)
            saveVersion = 3;

        if (globalStats == null)
            globalStats = new GlobalMetaStatsSave();

        if (enemyArchive == null)
            enemyArchive = new List<EnemyArchiveProgressSave>();

        if (achievements == null)
            achievements = new List<AchievementProgressSave>();

        if (recentContractIds == null)
            recentContractIds = new List<string>();

        if (activeRunContract == null)
            activeRunContract = new RunContractProgressSave();
    }
}

/// <summary>
/// Lifetime/global counters.
/// Keep save payload small; these are simple scalars.
/// </summary>
[Serializable]
public class GlobalMetaStatsSave
{
    public int totalRuns;
    public int totalEnemiesKilled;
    public int totalScrapEarned;
    public int totalWavesCleared;
    public int totalSectionsCleared;

    public int mainGunKills;
    public int ultimateKills;
    public int collisionKills;
    public int environmentKills;

    public int ultimateUses;
    public int healthRepaired;

    /// <summary>
    /// PlayerMetaStats stores these best values one-based, so 0 means nothing has been reached yet.
    /// </summary>
    public int bestReachedEncounter;
    public int bestReachedSection;
    public int bestCompletedSection;

    public bool levelCompleted;
}

[Serializable]
public class EnemyArchiveProgressSave
{
    /// <summary>
    /// Entries created through PlayerMetaStats store the id in the form EnemyIdUtility.Normalize
    /// returns.
    /// </summary>
    public string enemyId;

    public int encounterCount;
    public int killCount;

    /// <summary>
    /// Archive NEW marker. While false and encounterCount > 0, the entry
    /// counts as not yet viewed in the archive.
    /// </summary>
    public bool hasBeenSeenInArchive;
}

[Serializable]
public class AchievementProgressSave
{
    public string achievementId;

    public bool completed;
    public bool rewardClaimed;
}

[Serializable]
public class RunContractProgressSave
{
    public bool hasContract;
    public string contractId;

    public int sectionIndex;
    public int currentProgress;
    public int targetProgress;
    public int rewardAmount;

    public bool runStarted;
    public bool runFinished;
    public bool completed;
    public bool rewardGranted;

    /// <summary>
    /// Returns the contract to an empty state. Every flag becomes false and every counter becomes
    /// zero, except targetProgress, which becomes 1.
    /// </summary>
    public void Clear()
    {
        hasContract = false;
        contractId = string.Empty;
        sectionIndex = 0;
        currentProgress = 0;
        targetProgress = 1;
        rewardAmount = 0;
        runStarted = false;
        runFinished = false;
        completed = false;
        rewardGranted = false;
    }
}
