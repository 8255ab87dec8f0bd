/*
 * Evaluates each achievement in a database against global stats from the meta-progression manager,
 * marks the reached ones completed, and pays scrap to the wallet when a completed one is claimed.
 * Start subscribes to progress and archive change events, runs a full evaluation and raises
 * AchievementsChanged, and every later event re-runs EvaluateAll. Completion and claim flags live
 * in save records fetched through MetaProgressionManager and are written back with
 * CommitExternalProgressChange. Missing references are filled lazily from singletons or a scene
 * search before most public operations.
 */
using System;
using UnityEngine;

/// <summary>Central evaluator and reward authority for achievements.</summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(-800)]
public sealed class AchievementManager : MonoBehaviour
{
    /// <summary>
    /// Used by GetAnalyzedArchiveCount only when no archive manager with a database is present;
    /// each id with at least one recorded kill counts once, so this path returns at most 8.
    /// </summary>
    private static readonly string[] ArchiveEnemyIds =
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

    [Header("Data")]
    [SerializeField] private AchievementDatabaseSO database;
    /// <summary>
    /// Without a balance asset GetReward returns 0 and ClaimReward refuses to run.
    /// </summary>
    [SerializeField] private MetaRewardBalanceSO rewardBalance;

    [Header("Runtime References")]
    [SerializeField] private CurrencyWallet wallet;
    [SerializeField] private MetaProgressionManager metaProgression;
    /// <summary>
    /// Optional: without it the archive count uses the fallback id list and no ArchiveChanged
    /// handler is attached.
    /// </summary>
    [SerializeField] private ThreatArchiveManager threatArchiveManager;

    /// <summary>
    /// Awake, OnEnable and Start can all reach Subscribe, so this flag keeps handlers from being
    /// added twice and keeps Unsubscribe from removing handlers that were never added.
    /// </summary>
    private bool subscribed;
    /// <summary>
    /// Re-entrancy guard: if committing progress raises ProgressChanged synchronously, the
    /// handler's nested EvaluateAll returns at once instead of recursing.
    /// </summary>
    private bool isEvaluating;

    public static AchievementManager Instance { get; private set; }
    public AchievementDatabaseSO Database => database;
    public MetaRewardBalanceSO RewardBalance => rewardBalance;

    public event Action AchievementsChanged;

    private void Awake()
    {
        // A duplicate disables itself and leaves Instance pointing at the first manager.
        if (Instance != null && Instance != this)
        {
            enabled = false;
            return;
        }

        Instance = this;
        ResolveReferences();
    }

    private void Start()
    {
        // Resolved again because singletons that were not yet set during Awake may exist by Start;
        // OnEnable has usually subscribed already, and the flag makes the second call a no-op.
        ResolveReferences();
        Subscribe();
        EvaluateAll();
        NotifyChanged();
    }

    private void OnEnable()
    {
        ResolveReferences();
        Subscribe();
    }

    private void OnDisable()
    {
        Unsubscribe();
    }

    private void OnDestroy()
    {
        Unsubscribe();

        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// Maps the condition type to one stat and clamps negative values to 0. Returns 0 for a null
    /// definition, missing stats or an unhandled condition.
    /// </summary>
    public int GetCurrentProgress(AchievementDefinition definition)
    {
        if (definition == null)
            return 0;

        ResolveReferences();

        if (metaProgression == null || metaProgression.Stats == null)
            return 0;

        GlobalMetaStatsSave stats = metaProgression.Stats.Global;

        switch (definition.conditionType)
        {
            case AchievementConditionType.TotalEnemyKills:
                return Mathf.Max(0, stats.totalEnemiesKilled);
            case AchievementConditionType.TotalScrapEarned:
                return Mathf.Max(0, stats.totalScrapEarned);
            case AchievementConditionType.TotalWavesCleared:
                return Mathf.Max(0, stats.totalWavesCleared);
            case AchievementConditionType.MainGunKills:
                return Mathf.Max(0, stats.mainGunKills);
            case AchievementConditionType.UltimateUses:
                return Mathf.Max(0, stats.ultimateUses);
            case AchievementConditionType.CaveThreatKills:
                return Mathf.Max(0, metaProgression.Stats.GetCaveThreatKillCount());
            case AchievementConditionType.HealthRepaired:
                return Mathf.Max(0, stats.healthRepaired);
            case AchievementConditionType.BestCompletedSection:
                // A finished level lifts the section count to at least
                // VirtualCompletedSectionCount; with a best section of 3 the result is whichever
                // of 3 and that constant is larger.
                int section = Mathf.Max(0, stats.bestCompletedSection);
                if (stats.levelCompleted)
                    section = Mathf.Max(section, VerticalSliceBalance.VirtualCompletedSectionCount);
                return section;
            case AchievementConditionType.LevelCompleted:
                return stats.levelCompleted ? 1 : 0;
            case AchievementConditionType.FullThreatArchive:
                return GetAnalyzedArchiveCount();
            default:
                return 0;
        }
    }

    public AchievementProgressSave GetProgress(string achievementId, bool createIfMissing = false)
    {
        ResolveReferences();

        if (metaProgression == null)
            return null;

        return metaProgression.GetAchievementProgress(achievementId, createIfMissing);
    }

    /// <summary>
    /// Checks run in priority order: claimed, then completed, then the tier lock. A completed
    /// tier-2 entry therefore shows CompletedUnclaimed even if tier 1 is not completed.
    /// </summary>
    public AchievementDisplayState GetDisplayState(AchievementDefinition definition)
    {
        if (definition == null)
            return AchievementDisplayState.Locked;

        AchievementProgressSave progress = GetProgress(definition.achievementId, false);

        if (progress != null && progress.rewardClaimed)
            return AchievementDisplayState.Claimed;

        if (progress != null && progress.completed)
            return AchievementDisplayState.CompletedUnclaimed;

        // A non-special entry above tier 1 stays Locked until its previous tier is completed; if
        // the database finds no previous tier, it falls through to InProgress.
        if (!definition.isSpecial && definition.tier > 1 && database != null)
        {
            AchievementDefinition previous = database.GetPreviousTier(definition);

            if (previous != null)
            {
                AchievementProgressSave previousProgress = GetProgress(previous.achievementId, false);

                if (previousProgress == null || !previousProgress.completed)
                    return AchievementDisplayState.Locked;
            }
        }

        return AchievementDisplayState.InProgress;
    }

    public int GetReward(AchievementDefinition definition)
    {
        if (definition == null || rewardBalance == null)
            return 0;

        // Special achievements get one flat amount; all others are priced by tier.
        return definition.isSpecial
            ? rewardBalance.GetSpecialAchievementReward()
            : rewardBalance.GetAchievementReward(definition.tier);
    }

    /// <summary>
    /// Counts completed entries, claimed ones included; createIfMissing is false, so counting never
    /// creates save records.
    /// </summary>
    public int GetCompletedCount()
    {
        if (database == null)
            return 0;

        int count = 0;

        for (int i = 0; i < database.Count; i++)
        {
            AchievementDefinition definition = database.Achievements[i];

            if (definition == null)
                continue;

            AchievementProgressSave progress = GetProgress(definition.achievementId, false);

            if (progress != null && progress.completed)
                count++;
        }

        return count;
    }

    /// <summary>
    /// Counts entries that are completed but not yet claimed.
    /// </summary>
    public int GetUnclaimedRewardCount()
    {
        if (database == null)
            return 0;

        int count = 0;

        for (int i = 0; i < database.Count; i++)
        {
            AchievementDefinition definition = database.Achievements[i];

            if (definition == null)
                continue;

            AchievementProgressSave progress = GetProgress(definition.achievementId, false);

            if (progress != null && progress.completed && !progress.rewardClaimed)
                count++;
        }

        return count;
    }

    public bool ClaimReward(string achievementId)
    {
        ResolveReferences();

        if (database == null || rewardBalance == null || metaProgression == null)
        {
            Debug.LogError("[AchievementManager] Missing database, reward balance or MetaProgressionManager.", this);
            return false;
        }

        if (wallet == null)
        {
            Debug.LogError("[AchievementManager] CurrencyWallet is missing.", this);
            return false;
        }

        AchievementDefinition definition = database.GetById(achievementId);

        if (definition == null)
        {
            Debug.LogWarning("[AchievementManager] Unknown achievement ID: " + achievementId, this);
            return false;
        }

        // A record created here starts uncompleted, so an achievement that was never evaluated as
        // complete is rejected by the next check.
        AchievementProgressSave progress = GetProgress(definition.achievementId, true);

        if (progress == null || !progress.completed || progress.rewardClaimed)
            return false;

        int reward = GetReward(definition);
        // The claim flag is set and committed before the wallet is credited, so a repeat call
        // fails the rewardClaimed check and returns false. A reward of 0 still marks the claim and
        // notifies listeners.
        progress.rewardClaimed = true;
        metaProgression.CommitExternalProgressChange();

        if (reward > 0)
        {
            wallet.AddEarned(
                reward,
                ScrapEarnSource.AchievementReward,
                definition.achievementId,
                false
            );
        }

        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayUIUpgradePurchase();

        NotifyChanged();
        return true;
    }

    /// <summary>
    /// Only ever sets completed to true and never clears it. A definition with target 100 and a
    /// current value of 120 becomes completed. The changes are committed once, after the loop.
    /// </summary>
    public void EvaluateAll()
    {
        if (isEvaluating)
            return;

        ResolveReferences();

        if (database == null || metaProgression == null || metaProgression.Stats == null)
            return;

        isEvaluating = true;
        bool changed = false;

        for (int i = 0; i < database.Count; i++)
        {
            AchievementDefinition definition = database.Achievements[i];

            // Entries without an id are skipped because save records are looked up by
            // achievementId.
            if (definition == null || string.IsNullOrWhiteSpace(definition.achievementId))
                continue;

            int current = GetCurrentProgress(definition);

            if (current < definition.targetValue)
                continue;

            AchievementProgressSave progress = GetProgress(definition.achievementId, true);

            if (progress == null || progress.completed)
                continue;

            progress.completed = true;
            changed = true;
        }

        // Nothing is committed when no entry changed.
        if (changed)
            metaProgression.CommitExternalProgressChange();

        // The guard is cleared before notifying, so listeners that call EvaluateAll are not
        // blocked; the early returns above exit without notifying.
        isEvaluating = false;
        NotifyChanged();
    }

    public void DebugCompleteAllAchievements()
    {
        Debug.LogWarning("[AchievementManager] Debug completion is available only in Editor or Development Build.");
    }

    /// <summary>
    /// Prefers the archive manager's own analyzed count; otherwise it counts fallback ids that have
    /// kills.
    /// </summary>
    private int GetAnalyzedArchiveCount()
    {
        if (threatArchiveManager != null && threatArchiveManager.Database != null)
            return threatArchiveManager.GetAnalyzedCount();

        if (metaProgression == null || metaProgression.Stats == null)
            return 0;

        int count = 0;

        for (int i = 0; i < ArchiveEnemyIds.Length; i++)
        {
            if (metaProgression.Stats.GetEnemyKillCount(ArchiveEnemyIds[i]) > 0)
                count++;
        }

        return count;
    }

    private void HandleMetaProgressChanged()
    {
        EvaluateAll();
    }

    private void HandleArchiveChanged()
    {
        EvaluateAll();
    }

    /// <summary>
    /// Fills only null fields, so references assigned in the inspector take precedence; the wallet
    /// search also finds inactive objects.
    /// </summary>
    private void ResolveReferences()
    {
        if (metaProgression == null)
            metaProgression = MetaProgressionManager.Instance;

        if (threatArchiveManager == null)
            threatArchiveManager = ThreatArchiveManager.Instance;

        if (wallet == null)
            wallet = FindFirstObjectByType<CurrencyWallet>(FindObjectsInactive.Include);
    }

    private void Subscribe()
    {
        if (subscribed)
            return;

        ResolveReferences();

        // Evaluation needs the progression manager, so without it nothing is attached and a later
        // Start or OnEnable tries again.
        if (metaProgression == null)
            return;

        metaProgression.ProgressChanged += HandleMetaProgressChanged;

        // An archive manager resolved after subscribing is never attached, because subscribed is
        // already true by then.
        if (threatArchiveManager != null)
            threatArchiveManager.ArchiveChanged += HandleArchiveChanged;

        subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!subscribed)
            return;

        // Handlers are removed from whichever references are current at this point.
        if (metaProgression != null)
            metaProgression.ProgressChanged -= HandleMetaProgressChanged;

        if (threatArchiveManager != null)
            threatArchiveManager.ArchiveChanged -= HandleArchiveChanged;

        subscribed = false;
    }

    private void NotifyChanged()
    {
        AchievementsChanged?.Invoke();
    }
}
