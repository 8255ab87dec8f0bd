/*
 * Serves as the single scene access point for threat-archive queries, answering them from
 * per-enemy progress held by MetaProgressionManager and from the entries of the assigned database.
 * It binds to MetaProgressionManager.Instance, or else to one on the same GameObject, and
 * re-raises that manager's ProgressChanged as ArchiveChanged so UI can refresh. Query and mark
 * methods retry binding when nothing is bound yet. The negative execution order lets Awake set
 * Instance ahead of scripts with the default order.
 */
using System;
using UnityEngine;

/// <summary>
/// Scene-level facade for the Threat Archive. It keeps UI code out of
/// MetaProgressionManager and translates persistent encounter/kill counters into
/// visual states: Unknown, Detected, or Analyzed.
/// </summary>
[DefaultExecutionOrder(-850)]
[DisallowMultipleComponent]
public sealed class ThreatArchiveManager : MonoBehaviour
{
    /// <summary>
    /// The first instance to Awake claims it; later duplicates disable themselves and leave it
    /// unchanged.
    /// </summary>
    public static ThreatArchiveManager Instance { get; private set; }

    public event Action ArchiveChanged;

    [SerializeField] private ThreatArchiveDatabaseSO database;

    private MetaProgressionManager metaProgression;
    /// <summary>
    /// Records whether HandleProgressChanged is attached, so TryBind does not add it twice and
    /// Unbind only removes what was added.
    /// </summary>
    private bool subscribed;

    public ThreatArchiveDatabaseSO Database => database;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            // A second manager switches itself off and never binds, rather than replacing
            // Instance.
            enabled = false;
            return;
        }

        Instance = this;
        TryBind();
    }

    private void Start()
    {
        // Retries binding after every Awake has run; the notify gives listeners that subscribed
        // earlier an initial refresh.
        TryBind();
        NotifyChanged();
    }

    private void OnEnable()
    {
        TryBind();
    }

    private void OnDisable()
    {
        Unbind();
    }

    private void OnDestroy()
    {
        Unbind();
        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// Unknown means nothing is saved or no encounter was counted, Analyzed needs at least one
    /// kill, and otherwise the state is Detected; for example, 3 encounters and 0 kills give
    /// Detected.
    /// </summary>
    public ThreatArchiveState GetState(string enemyId)
    {
        EnemyArchiveProgressSave progress = GetProgress(enemyId);
        if (progress == null || progress.encounterCount <= 0)
            return ThreatArchiveState.Unknown;

        return progress.killCount > 0
            ? ThreatArchiveState.Analyzed
            : ThreatArchiveState.Detected;
    }

    public EnemyArchiveProgressSave GetProgress(string enemyId)
    {
        if (metaProgression == null)
            TryBind();

        // Returns null when no manager can be bound.
        return metaProgression != null
            ? metaProgression.GetEnemyArchiveProgress(enemyId, false)
            : null;
    }

    public int GetEncounterCount(string enemyId)
    {
        EnemyArchiveProgressSave progress = GetProgress(enemyId);
        // A negative saved count is reported as 0.
        return progress != null ? Mathf.Max(0, progress.encounterCount) : 0;
    }

    public int GetKillCount(string enemyId)
    {
        EnemyArchiveProgressSave progress = GetProgress(enemyId);
        return progress != null ? Mathf.Max(0, progress.killCount) : 0;
    }

    public bool IsNew(string enemyId)
    {
        EnemyArchiveProgressSave progress = GetProgress(enemyId);
        // An entry counts as new once it has been encountered and has not yet been marked as
        // viewed in the archive.
        return progress != null && progress.encounterCount > 0 && !progress.hasBeenSeenInArchive;
    }

    public int GetDetectedCount()
    {
        if (database == null)
            return 0;

        int result = 0;
        // Counts entries whose state is Detected or Analyzed, skipping null slots.
        for (int i = 0; i < database.Count; i++)
        {
            ThreatArchiveEntry entry = database.Entries[i];
            if (entry != null && GetState(entry.enemyId) != ThreatArchiveState.Unknown)
                result++;
        }

        return result;
    }

    public int GetAnalyzedCount()
    {
        if (database == null)
            return 0;

        int result = 0;
        for (int i = 0; i < database.Count; i++)
        {
            ThreatArchiveEntry entry = database.Entries[i];
            if (entry != null && GetState(entry.enemyId) == ThreatArchiveState.Analyzed)
                result++;
        }

        return result;
    }

    public int GetNewCount()
    {
        if (database == null)
            return 0;

        int result = 0;
        for (int i = 0; i < database.Count; i++)
        {
            ThreatArchiveEntry entry = database.Entries[i];
            if (entry != null && IsNew(entry.enemyId))
                result++;
        }

        return result;
    }

    public void MarkEntryViewed(string enemyId)
    {
        if (metaProgression == null)
            TryBind();

        metaProgression?.MarkArchiveEntryViewed(enemyId);
    }

    public void MarkAllEncounteredEntriesViewed()
    {
        if (metaProgression == null)
            TryBind();

        metaProgression?.MarkAllEncounteredArchiveEntriesViewed();
    }

    private void TryBind()
    {
        MetaProgressionManager candidate = MetaProgressionManager.Instance;
        if (candidate == null)
            candidate = GetComponent<MetaProgressionManager>();

        // Still attached to the same manager, so nothing changes; this keeps repeated calls from
        // Awake, OnEnable and Start from stacking handlers.
        if (candidate == metaProgression && subscribed)
            return;

        // Detaches from the previous manager before switching, so a replaced instance no longer
        // triggers ArchiveChanged here.
        Unbind();
        metaProgression = candidate;
        if (metaProgression == null)
            return;

        metaProgression.ProgressChanged += HandleProgressChanged;
        subscribed = true;
    }

    private void Unbind()
    {
        if (subscribed && metaProgression != null)
            metaProgression.ProgressChanged -= HandleProgressChanged;

        // Clearing the reference makes the next query or mark call try to bind again.
        subscribed = false;
        metaProgression = null;
    }

    private void HandleProgressChanged()
    {
        NotifyChanged();
    }

    private void NotifyChanged()
    {
        ArchiveChanged?.Invoke();
    }
}
