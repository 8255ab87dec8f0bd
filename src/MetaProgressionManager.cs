/*
 * Keeps the player's long-term progress across sessions. It loads a MetaProgressionSaveData object
 * from PlayerPrefs as JSON, wraps that same object in a PlayerMetaStats, and routes static
 * GameplayEventHub events into that wrapper. Most gameplay handlers act only between a run start
 * and a run end. Every accepted change goes through CommitProgressChange, which can write the save
 * and then raises ProgressChanged. One live instance is kept through Instance, and Awake loads
 * before subscribing so no handler ever sees a null stats object. Archive and achievement queries,
 * reset, JSON export and restore, and the debug helpers all work on that shared save object.
 */
using System;
using UnityEngine;

/// <summary>
/// Persistent Meta Progression owner.
///
/// Responsibilities:
/// - load and save progress;
/// - subscribe to gameplay events;
/// - update stats, archive, and achievements;
/// - expose save JSON for developer tools.
/// </summary>
[DefaultExecutionOrder(-900)]
public class MetaProgressionManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake by the first instance and cleared in OnDestroy only by that same instance, so a
    /// later duplicate never replaces it. The -900 execution order makes this Awake run before
    /// scripts with the default order, so Instance and the loaded data are ready for them.
    /// </summary>
    public static MetaProgressionManager Instance { get; private set; }

    /// <summary>
    /// PlayerPrefs key that holds the whole save as one JSON string. If the key changes, Load finds
    /// nothing under it and starts a fresh save.
    /// </summary>
    private const string SaveKey = "META_PROGRESSION_SAVE_V1";

    [Header("Lifetime")]
    [SerializeField] private bool dontDestroyOnLoad = true;

    [Header("Saving")]
    [SerializeField] private bool saveAfterEveryMeaningfulEvent = true;
    /// <summary>
    /// Read only by PrintSaveJson; SaveNow always writes compact JSON.
    /// </summary>
    [SerializeField] private bool prettyPrintDebugJson = true;

    [Header("Debug")]
    [SerializeField] private bool verboseLogs = false;

    private MetaProgressionSaveData saveData;
    private PlayerMetaStats stats;

    /// <summary>
    /// Guards Subscribe and Unsubscribe so each handler is attached at most once and removed only
    /// if attached. Adding a handler to a static event twice would make it run twice per event.
    /// </summary>
    private bool subscribed;

    // Runtime-only context.
    private bool runActive;
    /// <summary>
    /// Section index from the last run start or end event, clamped to zero or more. Load, reset and
    /// restore set it back to 0.
    /// </summary>
    private int currentRunSectionIndex;

    /// <summary>
    /// Exposes the live save object, not a copy. Edits made through it are written only on the next
    /// SaveNow, for example through CommitExternalProgressChange.
    /// </summary>
    public MetaProgressionSaveData Data => saveData;
    public PlayerMetaStats Stats => stats;
    public bool IsRunActive => runActive;
    public int CurrentRunSectionIndex => currentRunSectionIndex;

    /// <summary>
    /// Raised after each committed change and after RestoreFromJson, so listeners can refresh. It
    /// fires even when saving after events is switched off.
    /// </summary>
    public event Action ProgressChanged;

    private void Awake()
    {
        // A second manager removes its own GameObject, so only the first one keeps state and event
        // subscriptions.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;

        if (dontDestroyOnLoad)
            DontDestroyOnLoad(gameObject);

        // Load must run before Subscribe so that stats exists before any GameplayEventHub handler
        // can fire.
        Load();
        Subscribe();
    }

    private void OnDestroy()
    {
        // A destroyed duplicate must not unsubscribe, save or clear the state of the surviving
        // instance.
        if (Instance != this)
            return;

        Unsubscribe();
        SaveNow();
        Instance = null;
    }

    private void OnApplicationPause(bool paused)
    {
        // Saves when the app is paused, so progress is written even if the app is later closed
        // without OnApplicationQuit.
        if (paused)
            SaveNow();
    }

    private void OnApplicationQuit()
    {
        SaveNow();
    }

    private void Subscribe()
    {
        if (subscribed)
            return;

        GameplayEventHub.RunStarted += HandleRunStarted;
        GameplayEventHub.RunEnded += HandleRunEnded;

        GameplayEventHub.EnemyEncountered += HandleEnemyEncountered;
        GameplayEventHub.EnemyKilled += HandleEnemyKilled;

        GameplayEventHub.WaveCleared += HandleWaveCleared;
        GameplayEventHub.SectionCleared += HandleSectionCleared;
        GameplayEventHub.LevelCompleted += HandleLevelCompleted;

        GameplayEventHub.EncounterStarted += HandleEncounterStarted;
        GameplayEventHub.ScrapEarned += HandleScrapEarned;
        GameplayEventHub.HealthRepaired += HandleHealthRepaired;
        GameplayEventHub.UltimateUsed += HandleUltimateUsed;

        subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!subscribed)
            return;

        GameplayEventHub.RunStarted -= HandleRunStarted;
        GameplayEventHub.RunEnded -= HandleRunEnded;

        GameplayEventHub.EnemyEncountered -= HandleEnemyEncountered;
        GameplayEventHub.EnemyKilled -= HandleEnemyKilled;

        GameplayEventHub.WaveCleared -= HandleWaveCleared;
        GameplayEventHub.SectionCleared -= HandleSectionCleared;
        GameplayEventHub.LevelCompleted -= HandleLevelCompleted;

        GameplayEventHub.EncounterStarted -= HandleEncounterStarted;
        GameplayEventHub.ScrapEarned -= HandleScrapEarned;
        GameplayEventHub.HealthRepaired -= HandleHealthRepaired;
        GameplayEventHub.UltimateUsed -= HandleUltimateUsed;

        subscribed = false;
    }

    public void Load()
    {
        string json = PlayerPrefs.GetString(SaveKey, string.Empty);

        // A missing key gives an empty string, which starts a fresh save instead of trying to
        // parse.
        if (string.IsNullOrWhiteSpace(json))
        {
            saveData = CreateFreshSave();
        }
        else
        {
            // Malformed JSON is logged and replaced with a fresh save in memory. The bad string
            // stays in PlayerPrefs until the next SaveNow overwrites it.
            try
            {
                saveData = JsonUtility.FromJson<MetaProgressionSaveData>(json);
            }
            catch (Exception e)
            {
                Debug.LogError("[MetaProgression] Save JSON is invalid. A fresh save will be used.\n" + e);
                saveData = CreateFreshSave();
            }
        }

        // Whichever branch ran, a null result falls back to a fresh save here.
        if (saveData == null)
            saveData = CreateFreshSave();

        // Repairs null members and an old saveVersion so later code can use the lists without null
        // checks. The new PlayerMetaStats then wraps this same object.
        saveData.EnsureInitialized();
        stats = new PlayerMetaStats(saveData);

        // Run context is not saved, so a load always starts outside a run, and gated gameplay
        // events are ignored until the next RunStarted.
        runActive = false;
        currentRunSectionIndex = 0;

        if (verboseLogs)
            Debug.Log("[MetaProgression] Save loaded.");
    }

    public void SaveNow()
    {
        if (saveData == null)
            return;

        // Runs again before writing in case outside code set a member to null through Data.
        saveData.EnsureInitialized();

        string json = JsonUtility.ToJson(saveData, false);
        PlayerPrefs.SetString(SaveKey, json);
        // PlayerPrefs.Save writes to storage now instead of waiting for Unity's own write on quit.
        PlayerPrefs.Save();

        if (verboseLogs)
            Debug.Log("[MetaProgression] Save written.");
    }

    public EnemyArchiveProgressSave GetEnemyArchiveProgress(string enemyId, bool createIfMissing = false)
    {
        // Before Load has run there is no stats object, so the call returns null instead of
        // throwing.
        if (stats == null)
            return null;

        // With createIfMissing, the new entry is added to the save but not committed; callers
        // persist it with CommitExternalProgressChange.
        return createIfMissing
            ? stats.GetOrCreateEnemyProgress(enemyId)
            : stats.FindEnemyProgress(enemyId);
    }

    public AchievementProgressSave GetAchievementProgress(string achievementId, bool createIfMissing = false)
    {
        if (saveData == null || string.IsNullOrWhiteSpace(achievementId))
            return null;

        // Ids are matched and stored trimmed and lower-cased, so " First_Win " and "first_win"
        // reach the same entry.
        string id = achievementId.Trim().ToLowerInvariant();

        for (int i = 0; i < saveData.achievements.Count; i++)
        {
            AchievementProgressSave e = saveData.achievements[i];
            // Stored ids are normalized again when compared, so entries loaded from JSON match
            // whatever their case or spacing. The first match wins.
            if (e != null && Normalize(e.achievementId) == id)
                return e;
        }

        if (!createIfMissing)
            return null;

        // A new entry starts as not completed and not claimed. It is neither saved nor announced
        // here.
        AchievementProgressSave created = new AchievementProgressSave
        {
            achievementId = id,
            completed = false,
            rewardClaimed = false
        };

        saveData.achievements.Add(created);
        return created;
    }

    public void MarkArchiveEntryViewed(string enemyId)
    {
        EnemyArchiveProgressSave archiveEntry = GetEnemyArchiveProgress(enemyId, false);
        // Only an entry that has been encountered and is still unviewed changes. Any other case
        // returns without saving or notifying.
        if (archiveEntry == null || archiveEntry.encounterCount <= 0 || archiveEntry.hasBeenSeenInArchive)
            return;

        archiveEntry.hasBeenSeenInArchive = true;
        CommitProgressChange();
    }

    public void MarkAllEncounteredArchiveEntriesViewed()
    {
        if (saveData == null || saveData.enemyArchive == null)
            return;

        bool changed = false;

        for (int i = 0; i < saveData.enemyArchive.Count; i++)
        {
            EnemyArchiveProgressSave archiveEntry = saveData.enemyArchive[i];
            if (archiveEntry == null || archiveEntry.encounterCount <= 0 || archiveEntry.hasBeenSeenInArchive)
                continue;

            archiveEntry.hasBeenSeenInArchive = true;
            changed = true;
        }

        // Commits once for the whole batch, and not at all when nothing changed.
        if (changed)
            CommitProgressChange();
    }

    /// <summary>
    /// Counts entries that are encountered but not yet viewed. For encounter counts 2, 0, 1 with
    /// viewed flags false, false, true, the result is 1.
    /// </summary>
    public int GetUnviewedArchiveEntryCount()
    {
        if (saveData == null || saveData.enemyArchive == null)
            return 0;

        int count = 0;

        for (int i = 0; i < saveData.enemyArchive.Count; i++)
        {
            EnemyArchiveProgressSave archiveEntry = saveData.enemyArchive[i];
            if (archiveEntry == null || archiveEntry.encounterCount <= 0 || archiveEntry.hasBeenSeenInArchive)
                continue;

            count++;
        }

        return count;
    }

    /// <summary>
    /// Lets code that edited Data, or an entry returned by the getters, save and notify under the
    /// same rule as gameplay events.
    /// </summary>
    public void CommitExternalProgressChange()
    {
        CommitProgressChange();
    }


    public void ResetAllProgress()
    {
        saveData = CreateFreshSave();
        stats = new PlayerMetaStats(saveData);

        runActive = false;
        currentRunSectionIndex = 0;

        // The key is deleted and flushed first. CommitProgressChange may then write the fresh,
        // empty save straight back when saving after events is on.
        PlayerPrefs.DeleteKey(SaveKey);
        PlayerPrefs.Save();

        CommitProgressChange();
        Debug.Log("[MetaProgression] All meta progress was reset.");
    }

    public string GetSaveJson(bool prettyPrint)
    {
        // Returns "{}" when no data has been loaded yet.
        if (saveData == null)
            return "{}";

        return JsonUtility.ToJson(saveData, prettyPrint);
    }

    public bool RestoreFromJson(string json, bool saveImmediately = true)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            Debug.LogError("[MetaProgression] Cannot restore an empty snapshot.");
            return false;
        }

        MetaProgressionSaveData restored;

        // Parsing into a local variable first means an empty, invalid or null snapshot returns
        // false and leaves the current progress untouched.
        try
        {
            restored = JsonUtility.FromJson<MetaProgressionSaveData>(json);
        }
        catch (Exception e)
        {
            Debug.LogError("[MetaProgression] Snapshot JSON is invalid.\n" + e);
            return false;
        }

        if (restored == null)
        {
            Debug.LogError("[MetaProgression] Snapshot produced no save data.");
            return false;
        }

        // The restored object replaces the whole save, and run context is cleared as in Load.
        restored.EnsureInitialized();
        saveData = restored;
        stats = new PlayerMetaStats(saveData);

        runActive = false;
        currentRunSectionIndex = 0;

        // Saving here follows saveImmediately, not saveAfterEveryMeaningfulEvent. With false, the
        // restored data lives only in memory until the next SaveNow, while ProgressChanged still
        // fires.
        if (saveImmediately)
            SaveNow();

        ProgressChanged?.Invoke();

        if (verboseLogs)
            Debug.Log("[MetaProgression] Pre-run snapshot restored.");

        return true;
    }

    [ContextMenu("Print Save JSON")]
    public void PrintSaveJson()
    {
        Debug.Log(GetSaveJson(prettyPrintDebugJson));
    }

    public void DebugAddEnemyKill(string enemyId, KillSource source)
    {
        // Ids that EnemyIdUtility does not know are rejected, so this path never adds an archive
        // entry for them.
        if (!EnemyIdUtility.IsKnown(enemyId))
        {
            Debug.LogWarning("[MetaProgression] Unknown debug enemyId: " + enemyId);
            return;
        }

        // The current tick count is used as one runtimeInstanceId for both events, so the
        // encounter and the kill refer to the same instance.
        long fakeId = DateTime.UtcNow.Ticks;

        // Applied straight to stats, bypassing the runActive check, so it works outside a run. The
        // entry gains one encounter and one kill, and the total and per-source kill counters each
        // rise by one.
        stats.ApplyEnemyEncountered(new EnemyEncounterEvent
        {
            enemyId = enemyId,
            runtimeInstanceId = fakeId,
            enemyObject = null
        });

        stats.ApplyEnemyKilled(new EnemyKillEvent
        {
            enemyId = enemyId,
            runtimeInstanceId = fakeId,
            source = source,
            instigator = null
        });

        CommitProgressChange();
    }

    public void DebugAddScrapEarned(int amount)
    {
        if (amount <= 0)
            return;

        // Marked as earned with the Debug source, so it raises totalScrapEarned by amount; a zero
        // or negative amount returns earlier.
        stats.ApplyScrapEarned(new ScrapEarnedEvent
        {
            amount = amount,
            source = ScrapEarnSource.Debug,
            reason = "meta_debug",
            countsAsEarned = true,
            countsTowardRunContract = false
        });

        CommitProgressChange();
    }

    public void DebugUnlockAllArchiveEntries()
    {
        // Each listed id is raised to at least one encounter and one kill and marked unviewed, so
        // all of them show as new entries. Counts already above one are kept.
        string[] required = new string[]
        {
            "drone",
            "shooter",
            "armed",
            "turret",
            "mine",
            "escalator",
            "elite",
            "miniboss"
        };

        for (int i = 0; i < required.Length; i++)
        {
            EnemyArchiveProgressSave e = stats.GetOrCreateEnemyProgress(required[i]);
            e.encounterCount = Mathf.Max(1, e.encounterCount);
            e.killCount = Mathf.Max(1, e.killCount);
            e.hasBeenSeenInArchive = false;
        }

        CommitProgressChange();
    }

    /// <summary>
    /// Accepted even while a run is active, so a repeated start counts as another run. A negative
    /// section index is clamped for the runtime field but passed to stats unchanged.
    /// </summary>
    private void HandleRunStarted(RunStartEvent evt)
    {
        runActive = true;
        currentRunSectionIndex = Mathf.Max(0, evt.sectionIndex);
        stats.ApplyRunStarted(evt);
        CommitProgressChange();
    }

    private void HandleRunEnded(RunEndEvent evt)
    {
        // An end without a matching start is ignored, so a duplicate end event is not applied
        // twice.
        if (!runActive)
            return;

        runActive = false;
        currentRunSectionIndex = Mathf.Max(0, evt.sectionIndex);
        stats.ApplyRunEnded(evt);
        CommitProgressChange();
    }

    private void HandleEnemyEncountered(EnemyEncounterEvent evt)
    {
        // Encounter, kill, wave, section, encounter-start, repair and ultimate events are counted
        // only inside a run.
        if (!runActive)
            return;

        stats.ApplyEnemyEncountered(evt);
        CommitProgressChange();
    }

    private void HandleEnemyKilled(EnemyKillEvent evt)
    {
        if (!runActive)
            return;

        stats.ApplyEnemyKilled(evt);
        CommitProgressChange();
    }

    private void HandleWaveCleared(WaveClearEvent evt)
    {
        if (!runActive)
            return;

        stats.ApplyWaveCleared(evt);
        CommitProgressChange();
    }

    private void HandleSectionCleared(SectionClearEvent evt)
    {
        if (!runActive)
            return;

        stats.ApplySectionCleared(evt);
        CommitProgressChange();
    }

    /// <summary>
    /// Level completion and scrap earnings are applied whether or not a run is active.
    /// </summary>
    private void HandleLevelCompleted()
    {
        stats.ApplyLevelCompleted();
        CommitProgressChange();
    }

    private void HandleEncounterStarted(EncounterStartEvent evt)
    {
        if (!runActive)
            return;

        stats.ApplyEncounterStarted(evt);
        CommitProgressChange();
    }

    private void HandleScrapEarned(ScrapEarnedEvent evt)
    {
        stats.ApplyScrapEarned(evt);
        CommitProgressChange();
    }

    private void HandleHealthRepaired(HealthRepairEvent evt)
    {
        if (!runActive)
            return;

        stats.ApplyHealthRepaired(evt);
        CommitProgressChange();
    }

    private void HandleUltimateUsed(UltimateUseEvent evt)
    {
        if (!runActive)
            return;

        stats.ApplyUltimateUsed(evt);
        CommitProgressChange();
    }

    /// <summary>
    /// The write happens before ProgressChanged is raised, so a listener that throws cannot stop
    /// the save.
    /// </summary>
    private void CommitProgressChange()
    {
        if (saveAfterEveryMeaningfulEvent)
            SaveNow();

        ProgressChanged?.Invoke();
    }

    /// <summary>
    /// Fresh saves also go through EnsureInitialized, which sets saveVersion to at least 3 and
    /// fills every member.
    /// </summary>
    private static MetaProgressionSaveData CreateFreshSave()
    {
        MetaProgressionSaveData save = new MetaProgressionSaveData();
        save.EnsureInitialized();
        return save;
    }

    /// <summary>
    /// A null or whitespace id becomes an empty string, so such a stored entry never matches a
    /// non-empty lookup id.
    /// </summary>
    private static string Normalize(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim().ToLowerInvariant();
    }
}
