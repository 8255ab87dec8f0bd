/*
 * Picks one contract for each upcoming run section, tracks its progress from gameplay events
 * during that run, and pays its currency reward when the run ends. PrepareNextRun filters the
 * database by section range, upgrades, enemy encounter history and level content. It then prefers
 * a scripted vertical-slice contract and otherwise makes a difficulty-weighted pick that avoids
 * recent ids. Handlers subscribed to GameplayEventHub feed AddProgress, which clamps progress
 * toward the target and marks completion, and HandleRunEnded grants the reward once and publishes
 * a result. State changes are mirrored into the meta-progression save through SaveActiveContract,
 * and Awake restores a saved contract that was prepared but not finished.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The negative execution order runs this Awake before scripts with a higher order, so Instance and
/// any restored contract already exist when those scripts run.
/// </summary>
[DefaultExecutionOrder(-780)]
[DisallowMultipleComponent]
public sealed class RunContractManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to run Awake; a later duplicate disables itself and leaves this
    /// pointing at the first.
    /// </summary>
    public static RunContractManager Instance { get; private set; }

    [Header("Data")]
    [SerializeField] private RunContractDatabaseSO database;
    [SerializeField] private MetaRewardBalanceSO rewardBalance;

    [Header("Runtime References")]
    [SerializeField] private MetaProgressionManager metaProgression;
    [SerializeField] private CurrencyWallet wallet;
    [SerializeField] private LevelDirector levelDirector;

    [Header("Selection Weights")]
    [SerializeField, Min(0f)] private float easyWeight = 55f;
    [SerializeField, Min(0f)] private float mediumWeight = 35f;
    [SerializeField, Min(0f)] private float hardWeight = 10f;

    [Header("History")]
    [SerializeField, Range(0, 5)] private int recentContractsToExclude = 2;

    [Header("Debug")]
    [SerializeField] private bool verboseLogs;

    /// <summary>
    /// Null when no contract could be prepared. Within one run its flags move forward as
    /// runStarted, then completed, then rewardGranted, then runFinished.
    /// </summary>
    private ActiveRunContract activeContract;
    private RunContractResult lastRunResult;
    /// <summary>
    /// Runtime instance ids of escalators that transformed during the current run; killing one of
    /// these does not count for EscalatorBeforeTransform. Cleared on preparation and at run start.
    /// </summary>
    private readonly HashSet<long> transformedEscalators = new HashSet<long>();

    /// <summary>
    /// Guards Subscribe and Unsubscribe, so Awake followed by OnEnable adds each handler once and
    /// OnDisable followed by OnDestroy removes them once.
    /// </summary>
    private bool subscribed;
    /// <summary>
    /// True from a handled run start until its run end; every progress handler and the escalator
    /// tracker ignore events while it is false.
    /// </summary>
    private bool runActive;

    public event Action ContractChanged;
    public event Action ContractCompleted;
    public event Action<RunContractResult> ContractRunFinished;

    public RunContractDatabaseSO Database => database;
    public MetaRewardBalanceSO RewardBalance => rewardBalance;
    public ActiveRunContract ActiveContract => activeContract;
    /// <summary>
    /// Callers never get null; the getter falls back to an empty result.
    /// </summary>
    public RunContractResult LastRunResult => lastRunResult ?? RunContractResult.Empty();
    public RunContractDefinition ActiveDefinition
    {
        get
        {
            if (activeContract == null || database == null)
                return null;

            return database.GetById(activeContract.contractId);
        }
    }

    /// <summary>
    /// True for a contract that is prepared or in progress, false once the run that used it has
    /// ended or when there is no contract.
    /// </summary>
    public bool HasPreparedContract => activeContract != null && !activeContract.runFinished;
    public bool IsRunActive => runActive;

    private void Awake()
    {
        // A duplicate disables itself and skips all setup below, so it never takes over Instance
        // or the save slot.
        if (Instance != null && Instance != this)
        {
            enabled = false;
            return;
        }

        Instance = this;
        lastRunResult = RunContractResult.Empty();
        // References are resolved first because restoring reads metaProgression and the database.
        ResolveReferences();
        RestorePreparedContractFromSave();
        Subscribe();
    }

    private void OnEnable()
    {
        // Covers re-enabling after OnDisable; right after Awake the subscribed flag makes the
        // Subscribe call a no-op.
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

    public void PrepareNextRun(int sectionIndex)
    {
        PrepareNextRun(sectionIndex, false);
    }

    /// <summary>
    /// Negative sections are treated as section 0. Without forceNew, an unstarted contract for the
    /// same section is kept and only listeners are notified, and an active run blocks replacement.
    /// With forceNew both checks are skipped.
    /// </summary>
    public void PrepareNextRun(int sectionIndex, bool forceNew)
    {
        sectionIndex = Mathf.Max(0, sectionIndex);
        ResolveReferences();

        if (!forceNew && activeContract != null && !activeContract.runStarted && !activeContract.runFinished &&
            activeContract.sectionIndex == sectionIndex)
        {
            NotifyChanged();
            return;
        }

        if (runActive && !forceNew)
        {
            Debug.LogWarning("[RunContractManager] Cannot replace a contract during an active run.", this);
            return;
        }

        // With nothing available, the contract, last result and saved slot are all cleared, and
        // the log shows the section 1-based.
        List<RunContractDefinition> available = GetAvailableContracts(sectionIndex);
        if (available.Count == 0)
        {
            activeContract = null;
            lastRunResult = RunContractResult.Empty();
            ClearSavedContract();
            Debug.LogWarning($"[RunContractManager] No valid contracts for section {sectionIndex + 1}.", this);
            NotifyChanged();
            return;
        }

        // A scripted vertical-slice contract takes priority over the weighted random pick.
        RunContractDefinition definition = TrySelectVerticalSliceContract(available);
        if (definition == null)
        {
            // If every available contract is recent, the full list is used instead so a contract
            // can still be chosen.
            List<RunContractDefinition> notRecent = ExcludeRecentContracts(available);
            List<RunContractDefinition> pool = notRecent.Count > 0 ? notRecent : available;
            definition = SelectWeighted(pool);
        }

        if (definition == null)
        {
            activeContract = null;
            ClearSavedContract();
            NotifyChanged();
            return;
        }

        // Target and reward are fixed here and stored, so a prepared contract keeps them
        // regardless of later balance lookups; without a balance asset the reward is 0.
        int target = ResolveTarget(definition, sectionIndex);
        int reward = rewardBalance != null
            ? rewardBalance.GetContractReward(sectionIndex, definition.difficulty)
            : 0;

        // Target is at least 1, so completion always needs at least one unit of progress.
        activeContract = new ActiveRunContract
        {
            contractId = definition.contractId,
            sectionIndex = sectionIndex,
            currentProgress = 0,
            targetProgress = Mathf.Max(1, target),
            rewardAmount = Mathf.Max(0, reward),
            runStarted = false,
            runFinished = false,
            completed = false,
            rewardGranted = false
        };

        runActive = false;
        transformedEscalators.Clear();
        lastRunResult = RunContractResult.Empty();
        SaveActiveContract();
        // Recording the id makes it count as recent for the next preparation whenever
        // recentContractsToExclude is 1 or more.
        RememberRecentContract(definition.contractId);

        if (verboseLogs)
        {
            Debug.Log($"[RunContractManager] Prepared {definition.contractId} " +
                      $"for section {sectionIndex + 1}. " +
                      $"Target={activeContract.targetProgress}, Reward={reward}.", this);
        }

        NotifyChanged();
    }

    public int GetCurrentProgress()
    {
        // With no contract these accessors return progress 0 and target 1, so a progress ratio
        // built from them never divides by zero.
        return activeContract != null ? Mathf.Max(0, activeContract.currentProgress) : 0;
    }

    public int GetTargetProgress()
    {
        return activeContract != null ? Mathf.Max(1, activeContract.targetProgress) : 1;
    }

    public int GetRewardAmount()
    {
        return activeContract != null ? Mathf.Max(0, activeContract.rewardAmount) : 0;
    }

    public string GetActiveDescription()
    {
        return GetDescription(ActiveDefinition, GetTargetProgress());
    }

    public string GetActiveShortLabel()
    {
        RunContractDefinition definition = ActiveDefinition;
        return definition != null ? definition.shortLabel.Resolve() : string.Empty;
    }

    /// <summary>
    /// Substitutes the target, at least 1, into the template's first placeholder; for example "Kill
    /// {0}" with target 5 gives "Kill 5". A template that string.Format rejects is returned
    /// unformatted.
    /// </summary>
    public string GetDescription(RunContractDefinition definition, int resolvedTarget)
    {
        if (definition == null)
            return string.Empty;

        string template = definition.description.Resolve();
        if (string.IsNullOrEmpty(template))
            return string.Empty;

        try
        {
            return string.Format(template, Mathf.Max(1, resolvedTarget));
        }
        catch (FormatException)
        {
            return template;
        }
    }

    /// <summary>
    /// Scans the database in order and skips null entries; returns an empty list when no database
    /// is assigned.
    /// </summary>
    public List<RunContractDefinition> GetAvailableContracts(int sectionIndex)
    {
        ResolveReferences();
        List<RunContractDefinition> available = new List<RunContractDefinition>();

        if (database == null)
            return available;

        for (int i = 0; i < database.Count; i++)
        {
            RunContractDefinition definition = database.Contracts[i];
            if (definition != null && IsContractAvailable(definition, sectionIndex))
                available.Add(definition);
        }

        return available;
    }

    /// <summary>
    /// Checks run in order: inclusive section range, upgrade requirements from saved upgrade
    /// levels, the known-enemy requirement from encounter counts, and whether the section's content
    /// can supply the target. For example, min 1 and max 3 reject section 4.
    /// </summary>
    public bool IsContractAvailable(RunContractDefinition definition, int sectionIndex)
    {
        if (definition == null)
            return false;

        sectionIndex = Mathf.Max(0, sectionIndex);
        if (sectionIndex < definition.minimumSectionIndex || sectionIndex > definition.maximumSectionIndex)
            return false;

        // The requiresUltimate flag is checked against the Reactor upgrade level; a level of 0 or
        // below rejects the contract.
        if (definition.requiresUltimate && ShipUpgradeSave.LoadLevel(ShipUpgradeId.Reactor) <= 0)
            return false;

        if (definition.requiresAutoRepair && ShipUpgradeSave.LoadLevel(ShipUpgradeId.AutoRepair) <= 0)
            return false;

        string normalizedEnemyId = EnemyIdUtility.Normalize(definition.targetEnemyId);
        if (definition.requiresKnownEnemy)
        {
            if (string.IsNullOrEmpty(normalizedEnemyId) ||
                metaProgression == null ||
                metaProgression.Stats == null ||
                metaProgression.Stats.GetEnemyEncounterCount(normalizedEnemyId) <= 0)
            {
                return false;
            }
        }

        // Without a LevelDirector the section cannot be inspected, so only UseUltimate and
        // RepairHp contracts backed by their upgrade flag are offered.
        if (levelDirector == null)
            return IsContractIndependentFromLevelContent(definition);

        // Content checks compare against the resolved target; for example, KillAnyEnemy with
        // target 10 needs at least 10 enemies in the section.
        int target = ResolveTarget(definition, sectionIndex);
        switch (definition.conditionType)
        {
            case ContractConditionType.KillSpecificEnemy:
                if (string.IsNullOrEmpty(normalizedEnemyId))
                    return false;
                return levelDirector.GetEnemyCountInSection(sectionIndex, normalizedEnemyId) >= target;
            case ContractConditionType.EscalatorBeforeTransform:
                return levelDirector.GetEnemyCountInSection(sectionIndex, "escalator") >= 1;
            case ContractConditionType.KillAnyEnemy:
            case ContractConditionType.KillWithMainGun:
                return levelDirector.GetTotalEnemyCountInSection(sectionIndex) >= target;
            case ContractConditionType.ClearWave:
            case ContractConditionType.ClearWaveWithHalfHp:
                return levelDirector.GetEncounterCountInSection(sectionIndex) >= 1;
            // Requires a second encounter because HandleEncounterStarted only gives progress for
            // encounterIndex 1 or higher.
            case ContractConditionType.ReachEncounter:
                return levelDirector.GetEncounterCountInSection(sectionIndex) >= 2;
            // Offered only when the section can pay out at least the target amount of scrap.
            case ContractConditionType.CollectScrap:
                return target > 0 && levelDirector.GetMaximumEarnableScrapInSection(sectionIndex) >= target;
            case ContractConditionType.UseUltimate:
                return definition.requiresUltimate;
            case ContractConditionType.RepairHp:
                return definition.requiresAutoRepair && target > 0;
            // Condition types not listed here are offered without content checks.
            default:
                return true;
        }
    }

    [ContextMenu("Debug: Complete Current Contract")]
    public void DebugCompleteCurrentContract()
    {
        // Only logs a warning; contract state is left unchanged.
        Debug.LogWarning("[RunContractManager] Debug completion is available only in Editor or Development Build.", this);
    }

    [ContextMenu("Debug: Print Available Contracts")]
    public void DebugPrintAvailableContracts()
    {
        // The section comes from ResolveUpcomingSectionIndex, and the log shows it 1-based.
        int section = ResolveUpcomingSectionIndex();
        List<RunContractDefinition> available = GetAvailableContracts(section);
        Debug.Log($"[RunContractManager] Available contracts for section {section + 1}: {available.Count}", this);
        for (int i = 0; i < available.Count; i++)
            Debug.Log($"  {available[i].contractId} ({available[i].difficulty})", this);
    }

    /// <summary>
    /// A missing, finished or other-section contract is replaced with forceNew, so the run starts
    /// with a contract for its own section whenever one is available.
    /// </summary>
    private void HandleRunStarted(RunStartEvent evt)
    {
        if (activeContract == null || activeContract.runFinished || activeContract.sectionIndex != evt.sectionIndex)
            PrepareNextRun(evt.sectionIndex, true);

        if (activeContract == null)
            return;

        // Progress and flags are reset even for a contract that was restored or prepared earlier,
        // so nothing carries over into the new run.
        runActive = true;
        transformedEscalators.Clear();
        activeContract.runStarted = true;
        activeContract.runFinished = false;
        activeContract.currentProgress = 0;
        activeContract.completed = false;
        activeContract.rewardGranted = false;
        SaveActiveContract();

        if (verboseLogs)
            Debug.Log($"[RunContractManager] Run started with contract {activeContract.contractId}.", this);

        NotifyChanged();
    }

    private void HandleRunEnded(RunEndEvent evt)
    {
        // An end with no started, unfinished contract only clears runActive, so a repeated end
        // event cannot pay twice or overwrite the last result.
        if (activeContract == null || !activeContract.runStarted || activeContract.runFinished)
        {
            runActive = false;
            return;
        }

        runActive = false;
        activeContract.runFinished = true;

        // The reward is paid only here, at run end, and only for a completed contract. If the
        // wallet is missing, rewardGranted stays false and the result reports a reward of 0.
        if (activeContract.completed && !activeContract.rewardGranted)
            GrantReward();

        lastRunResult = new RunContractResult
        {
            hasContract = true,
            contractId = activeContract.contractId,
            completed = activeContract.completed,
            rewardGranted = activeContract.rewardGranted,
            rewardAmount = activeContract.completed && activeContract.rewardGranted ? activeContract.rewardAmount : 0,
            endReason = evt.reason
        };

        SaveActiveContract();
        // The scripted sequence advances only for Death, SectionComplete and LevelComplete; other
        // end reasons leave it on the same step.
        AdvanceVerticalSliceSequence(evt.reason);

        if (verboseLogs)
        {
            Debug.Log($"[RunContractManager] Run ended. Contract={activeContract.contractId}, " +
                      $"Completed={activeContract.completed}, " +
                      $"Reward={lastRunResult.rewardAmount}.", this);
        }

        NotifyChanged();
        // Listeners are notified of the state change before receiving the finished-run result.
        ContractRunFinished?.Invoke(lastRunResult);
    }

    private void HandleEnemyKilled(EnemyKillEvent evt)
    {
        if (!CanReceiveProgress())
            return;

        RunContractDefinition definition = ActiveDefinition;
        if (definition == null)
            return;

        switch (definition.conditionType)
        {
            case ContractConditionType.KillSpecificEnemy:
                // Both ids are normalized before comparing, so formatting differences between
                // event and definition ids do not block a match.
                if (EnemyIdUtility.Normalize(evt.enemyId) == EnemyIdUtility.Normalize(definition.targetEnemyId))
                    AddProgress(1);
                break;
            case ContractConditionType.KillAnyEnemy:
                AddProgress(1);
                break;
            case ContractConditionType.KillWithMainGun:
                if (evt.source == KillSource.MainGun)
                    AddProgress(1);
                break;
            case ContractConditionType.EscalatorBeforeTransform:
                // A kill counts only if this escalator instance was not recorded as transformed
                // earlier in the run.
                if (EnemyIdUtility.Normalize(evt.enemyId) == "escalator" &&
                    !transformedEscalators.Contains(evt.runtimeInstanceId))
                    AddProgress(1);
                break;
        }
    }

    private void HandleWaveCleared(WaveClearEvent evt)
    {
        if (!CanReceiveProgress())
            return;

        RunContractDefinition definition = ActiveDefinition;
        if (definition == null)
            return;

        if (definition.conditionType == ContractConditionType.ClearWave)
        {
            AddProgress(1);
        }
        else if (definition.conditionType == ContractConditionType.ClearWaveWithHalfHp &&
                 evt.maxHp > 0 &&
                 evt.currentHp > 0 &&
                 ((float)evt.currentHp / evt.maxHp) >= 0.5f)
        {
            AddProgress(1);
        }
    }

    private void HandleScrapEarned(ScrapEarnedEvent evt)
    {
        // Scrap flagged as not counting is ignored; GrantReward pays with that flag false, so a
        // contract reward cannot feed a scrap contract.
        if (!CanReceiveProgress() || !evt.countsTowardRunContract)
            return;

        RunContractDefinition definition = ActiveDefinition;
        if (definition != null && definition.conditionType == ContractConditionType.CollectScrap)
            AddProgress(evt.amount);
    }

    private void HandleHealthRepaired(HealthRepairEvent evt)
    {
        if (!CanReceiveProgress())
            return;

        RunContractDefinition definition = ActiveDefinition;
        if (definition != null && definition.conditionType == ContractConditionType.RepairHp)
            AddProgress(evt.amount);
    }

    private void HandleUltimateUsed(UltimateUseEvent evt)
    {
        if (!CanReceiveProgress())
            return;

        RunContractDefinition definition = ActiveDefinition;
        if (definition != null && definition.conditionType == ContractConditionType.UseUltimate)
            AddProgress(1);
    }

    private void HandleEncounterStarted(EncounterStartEvent evt)
    {
        if (!CanReceiveProgress())
            return;

        RunContractDefinition definition = ActiveDefinition;
        if (definition != null && definition.conditionType == ContractConditionType.ReachEncounter &&
            evt.encounterIndex >= 1)
        {
            // Adds the whole target once, so the first encounter with index 1 or higher completes
            // the contract in one step.
            AddProgress(activeContract.targetProgress);
        }
    }

    private void HandleEscalatorTransformed(EscalatorTransformedEvent evt)
    {
        // Transforms outside a run are not recorded.
        if (!runActive)
            return;

        transformedEscalators.Add(evt.runtimeInstanceId);
    }

    /// <summary>
    /// Non-positive amounts are ignored and progress is capped at the target. For example, target
    /// 100 at 90 plus 25 becomes 100 and completes; that path saves and notifies inside
    /// CompleteContract, so this method returns early.
    /// </summary>
    private void AddProgress(int amount)
    {
        if (amount <= 0 || activeContract == null || activeContract.completed)
            return;

        activeContract.currentProgress = Mathf.Clamp(
            activeContract.currentProgress + amount,
            0,
            activeContract.targetProgress);

        if (activeContract.currentProgress >= activeContract.targetProgress)
        {
            CompleteContract();
            return;
        }

        SaveActiveContract();
        NotifyChanged();
    }

    /// <summary>
    /// Marks completion and raises ContractCompleted but pays nothing; payment waits for
    /// HandleRunEnded.
    /// </summary>
    private void CompleteContract()
    {
        if (activeContract == null || activeContract.completed)
            return;

        activeContract.currentProgress = activeContract.targetProgress;
        activeContract.completed = true;
        SaveActiveContract();

        if (verboseLogs)
            Debug.Log($"[RunContractManager] Contract completed: {activeContract.contractId}", this);

        NotifyChanged();
        ContractCompleted?.Invoke();
    }

    /// <summary>
    /// rewardGranted is set and saved before paying, so a reward of 0 still marks the contract as
    /// granted without a wallet call. A missing wallet leaves the flag false.
    /// </summary>
    private void GrantReward()
    {
        if (activeContract == null || activeContract.rewardGranted)
            return;

        ResolveReferences();
        if (wallet == null)
        {
            Debug.LogError("[RunContractManager] CurrencyWallet missing. Contract reward could not be granted.", this);
            return;
        }

        int amount = Mathf.Max(0, activeContract.rewardAmount);
        activeContract.rewardGranted = true;
        SaveActiveContract();

        if (amount <= 0)
            return;

        wallet.AddEarned(
            amount,
            ScrapEarnSource.ContractReward,
            activeContract.contractId,
            countsTowardRunContract: false);
    }

    private bool CanReceiveProgress()
    {
        return runActive &&
               activeContract != null &&
               activeContract.runStarted &&
               !activeContract.runFinished &&
               !activeContract.completed;
    }

    /// <summary>
    /// Scrap and repair targets come from the balance asset by section when it exists; every other
    /// type uses the definition's targetValue. The result is always at least 1.
    /// </summary>
    private int ResolveTarget(RunContractDefinition definition, int sectionIndex)
    {
        if (definition == null)
            return 1;

        if (rewardBalance != null)
        {
            if (definition.conditionType == ContractConditionType.CollectScrap)
                return Mathf.Max(1, rewardBalance.GetScrapContractTarget(sectionIndex));
            if (definition.conditionType == ContractConditionType.RepairHp)
                return Mathf.Max(1, rewardBalance.GetRepairContractTarget(sectionIndex));
        }

        return Mathf.Max(1, definition.targetValue);
    }

    /// <summary>
    /// Used only when no LevelDirector is found: just upgrade-backed UseUltimate and RepairHp
    /// contracts pass.
    /// </summary>
    private bool IsContractIndependentFromLevelContent(RunContractDefinition definition)
    {
        if (definition == null)
            return false;

        switch (definition.conditionType)
        {
            case ContractConditionType.UseUltimate:
                return definition.requiresUltimate;
            case ContractConditionType.RepairHp:
                return definition.requiresAutoRepair;
            default:
                return false;
        }
    }

    /// <summary>
    /// Matches the current scripted id case-insensitively against the available list. Returns null
    /// when there is no scripted id or it is not available, which hands over to weighted selection.
    /// </summary>
    private RunContractDefinition TrySelectVerticalSliceContract(List<RunContractDefinition> available)
    {
        if (available == null || available.Count == 0)
            return null;

        string targetId = VerticalSliceBalance.GetCurrentScriptedContractId();
        if (string.IsNullOrWhiteSpace(targetId))
            return null;

        for (int i = 0; i < available.Count; i++)
        {
            RunContractDefinition candidate = available[i];
            if (candidate == null)
                continue;

            if (string.Equals(candidate.contractId, targetId, StringComparison.OrdinalIgnoreCase))
            {
                if (verboseLogs)
                {
                    Debug.Log($"[RunContractManager] Vertical-slice contract step " +
                              $"{VerticalSliceBalance.GetCurrentContractSequenceStep() + 1}: {targetId}",
                        this);
                }

                return candidate;
            }
        }

        if (verboseLogs)
        {
            Debug.LogWarning($"[RunContractManager] Scripted contract '{targetId}' is currently unavailable. " +
                             "Falling back to normal selection.", this);
        }

        return null;
    }

    private static void AdvanceVerticalSliceSequence(RunEndReason reason)
    {
        if (reason == RunEndReason.Death ||
            reason == RunEndReason.SectionComplete ||
            reason == RunEndReason.LevelComplete)
        {
            VerticalSliceBalance.AdvanceContractSequence();
        }
    }

    /// <summary>
    /// Compares trimmed lowercase ids against the last recentContractsToExclude history entries.
    /// For example, history [a, b, c] with 2 excludes b and c; with 0, start equals the count and
    /// nothing is excluded.
    /// </summary>
    private List<RunContractDefinition> ExcludeRecentContracts(List<RunContractDefinition> source)
    {
        List<RunContractDefinition> filtered = new List<RunContractDefinition>();
        if (source == null || source.Count == 0)
            return filtered;

        HashSet<string> recent = new HashSet<string>();
        if (metaProgression != null && metaProgression.Data != null && metaProgression.Data.recentContractIds != null)
        {
            List<string> history = metaProgression.Data.recentContractIds;
            int start = Mathf.Max(0, history.Count - recentContractsToExclude);
            for (int i = start; i < history.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(history[i]))
                    recent.Add(history[i].Trim().ToLowerInvariant());
            }
        }

        for (int i = 0; i < source.Count; i++)
        {
            RunContractDefinition definition = source[i];
            if (definition == null)
                continue;

            string id = definition.contractId.Trim().ToLowerInvariant();
            if (!recent.Contains(id))
                filtered.Add(definition);
        }

        return filtered;
    }

    /// <summary>
    /// Rolls within the summed weights of non-empty tiers and walks easy, medium, then hard,
    /// subtracting each weight. For example, with 55, 35 and 10 all present the total is 100: a
    /// roll of 70 passes easy, leaves 15, which falls under 35 and picks medium. A zero total picks
    /// uniformly from the whole list.
    /// </summary>
    private RunContractDefinition SelectWeighted(List<RunContractDefinition> source)
    {
        if (source == null || source.Count == 0)
            return null;

        List<RunContractDefinition> easy = FilterByDifficulty(source, ContractDifficulty.Easy);
        List<RunContractDefinition> medium = FilterByDifficulty(source, ContractDifficulty.Medium);
        List<RunContractDefinition> hard = FilterByDifficulty(source, ContractDifficulty.Hard);

        float total = 0f;
        if (easy.Count > 0)
            total += Mathf.Max(0f, easyWeight);
        if (medium.Count > 0)
            total += Mathf.Max(0f, mediumWeight);
        if (hard.Count > 0)
            total += Mathf.Max(0f, hardWeight);

        if (total <= 0f)
            return source[UnityEngine.Random.Range(0, source.Count)];

        float roll = UnityEngine.Random.Range(0f, total);

        if (easy.Count > 0)
        {
            float weight = Mathf.Max(0f, easyWeight);
            if (roll < weight)
                return easy[UnityEngine.Random.Range(0, easy.Count)];
            roll -= weight;
        }

        if (medium.Count > 0)
        {
            float weight = Mathf.Max(0f, mediumWeight);
            if (roll < weight)
                return medium[UnityEngine.Random.Range(0, medium.Count)];
            roll -= weight;
        }

        // Hard takes whatever roll remains, so it needs no comparison.
        if (hard.Count > 0)
            return hard[UnityEngine.Random.Range(0, hard.Count)];

        // Reached when the hard tier is empty and the roll is not below the easy and medium
        // weights, which can happen because Unity's float Random.Range may return its maximum.
        return source[UnityEngine.Random.Range(0, source.Count)];
    }

    private static List<RunContractDefinition> FilterByDifficulty(List<RunContractDefinition> source,
        ContractDifficulty difficulty)
    {
        List<RunContractDefinition> filtered = new List<RunContractDefinition>();
        for (int i = 0; i < source.Count; i++)
        {
            RunContractDefinition definition = source[i];
            if (definition != null && definition.difficulty == difficulty)
                filtered.Add(definition);
        }

        return filtered;
    }

    /// <summary>
    /// Appends the normalized id and drops the oldest entries until at most max(2,
    /// recentContractsToExclude) remain, then commits. For example, with a limit of 2, [a, b] plus
    /// c becomes [b, c].
    /// </summary>
    private void RememberRecentContract(string contractId)
    {
        ResolveReferences();
        if (metaProgression == null || metaProgression.Data == null)
            return;

        List<string> history = metaProgression.Data.recentContractIds;
        if (history == null)
        {
            history = new List<string>();
            metaProgression.Data.recentContractIds = history;
        }

        string normalized = string.IsNullOrWhiteSpace(contractId) ? string.Empty : contractId.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(normalized))
            return;

        history.Add(normalized);
        int maxHistory = Mathf.Max(2, recentContractsToExclude);
        while (history.Count > maxHistory)
            history.RemoveAt(0);

        metaProgression.CommitExternalProgressChange();
    }

    /// <summary>
    /// Restores only an unfinished contract whose id still exists in the database; anything else
    /// clears the saved slot and saves at once. A restored contract keeps its saved target and
    /// reward, but progress and flags are reset, so it returns to the prepared state.
    /// </summary>
    private void RestorePreparedContractFromSave()
    {
        ResolveReferences();
        if (metaProgression == null || metaProgression.Data == null || metaProgression.Data.activeRunContract == null)
            return;

        RunContractProgressSave saved = metaProgression.Data.activeRunContract;
        if (!saved.hasContract || string.IsNullOrWhiteSpace(saved.contractId))
            return;

        RunContractDefinition definition = database != null ? database.GetById(saved.contractId) : null;
        if (definition == null || saved.runFinished)
        {
            saved.Clear();
            metaProgression.SaveNow();
            return;
        }

        activeContract = new ActiveRunContract
        {
            contractId = definition.contractId,
            sectionIndex = Mathf.Max(0, saved.sectionIndex),
            currentProgress = 0,
            targetProgress = Mathf.Max(1, saved.targetProgress),
            rewardAmount = Mathf.Max(0, saved.rewardAmount),
            runStarted = false,
            runFinished = false,
            completed = false,
            rewardGranted = false
        };

        runActive = false;
        transformedEscalators.Clear();
        lastRunResult = RunContractResult.Empty();
        SaveActiveContract();

        if (verboseLogs)
        {
            Debug.Log($"[RunContractManager] Restored prepared contract {activeContract.contractId} " +
                      $"for section {activeContract.sectionIndex + 1}.", this);
        }
    }

    /// <summary>
    /// Writes every field with a trimmed lowercase id and clamped numbers, or clears the slot when
    /// there is no contract, then commits through meta-progression.
    /// </summary>
    private void SaveActiveContract()
    {
        ResolveReferences();
        if (metaProgression == null || metaProgression.Data == null)
            return;

        if (metaProgression.Data.activeRunContract == null)
            metaProgression.Data.activeRunContract = new RunContractProgressSave();

        RunContractProgressSave save = metaProgression.Data.activeRunContract;
        if (activeContract == null)
        {
            save.Clear();
        }
        else
        {
            save.hasContract = true;
            save.contractId = string.IsNullOrWhiteSpace(activeContract.contractId)
                ? string.Empty
                : activeContract.contractId.Trim().ToLowerInvariant();
            save.sectionIndex = Mathf.Max(0, activeContract.sectionIndex);
            save.currentProgress = Mathf.Max(0, activeContract.currentProgress);
            save.targetProgress = Mathf.Max(1, activeContract.targetProgress);
            save.rewardAmount = Mathf.Max(0, activeContract.rewardAmount);
            save.runStarted = activeContract.runStarted;
            save.runFinished = activeContract.runFinished;
            save.completed = activeContract.completed;
            save.rewardGranted = activeContract.rewardGranted;
        }

        metaProgression.CommitExternalProgressChange();
    }

    /// <summary>
    /// Creates the save slot if it is missing, so a cleared slot always exists afterwards.
    /// </summary>
    private void ClearSavedContract()
    {
        ResolveReferences();
        if (metaProgression == null || metaProgression.Data == null)
            return;

        if (metaProgression.Data.activeRunContract == null)
            metaProgression.Data.activeRunContract = new RunContractProgressSave();

        metaProgression.Data.activeRunContract.Clear();
        metaProgression.CommitExternalProgressChange();
    }

    /// <summary>
    /// Prefers the game flow's upcoming section, then the level director's current sector if it is
    /// not negative, else 0.
    /// </summary>
    private int ResolveUpcomingSectionIndex()
    {
        if (GameFlowManager.Instance != null)
            return GameFlowManager.Instance.GetUpcomingRunSectionIndex();
        if (levelDirector != null && levelDirector.CurrentSectorIndex >= 0)
            return levelDirector.CurrentSectorIndex;
        return 0;
    }

    /// <summary>
    /// Only fills references that are still unset, so ones assigned in the inspector are kept; the
    /// scene searches include inactive objects.
    /// </summary>
    private void ResolveReferences()
    {
        if (metaProgression == null)
            metaProgression = MetaProgressionManager.Instance;

        if (wallet == null)
            wallet = FindFirstObjectByType<CurrencyWallet>(FindObjectsInactive.Include);

        if (levelDirector == null)
            levelDirector = FindFirstObjectByType<LevelDirector>(FindObjectsInactive.Include);
    }

    private void Subscribe()
    {
        if (subscribed)
            return;

        GameplayEventHub.RunStarted += HandleRunStarted;
        GameplayEventHub.RunEnded += HandleRunEnded;
        GameplayEventHub.EnemyKilled += HandleEnemyKilled;
        GameplayEventHub.WaveCleared += HandleWaveCleared;
        GameplayEventHub.ScrapEarned += HandleScrapEarned;
        GameplayEventHub.HealthRepaired += HandleHealthRepaired;
        GameplayEventHub.UltimateUsed += HandleUltimateUsed;
        GameplayEventHub.EncounterStarted += HandleEncounterStarted;
        GameplayEventHub.EscalatorTransformed += HandleEscalatorTransformed;
        subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!subscribed)
            return;

        GameplayEventHub.RunStarted -= HandleRunStarted;
        GameplayEventHub.RunEnded -= HandleRunEnded;
        GameplayEventHub.EnemyKilled -= HandleEnemyKilled;
        GameplayEventHub.WaveCleared -= HandleWaveCleared;
        GameplayEventHub.ScrapEarned -= HandleScrapEarned;
        GameplayEventHub.HealthRepaired -= HandleHealthRepaired;
        GameplayEventHub.UltimateUsed -= HandleUltimateUsed;
        GameplayEventHub.EncounterStarted -= HandleEncounterStarted;
        GameplayEventHub.EscalatorTransformed -= HandleEscalatorTransformed;
        subscribed = false;
    }

    /// <summary>
    /// Raises ContractChanged; state-changing paths call this after updating the contract and save.
    /// </summary>
    private void NotifyChanged()
    {
        ContractChanged?.Invoke();
    }
}
