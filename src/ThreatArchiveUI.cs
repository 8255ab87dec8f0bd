/*
 * Builds one card per non-null database entry under contentRoot and rebinds every card to the
 * archive manager's state, progress and new flag whenever the archive or the language changes. It
 * also keeps the header counters and an optional main-menu NEW badge in step with the manager.
 * OpenArchive rebuilds and refreshes, then opens the StarbornUIPanel or activates this object.
 * CloseArchive calls the panel's close, or, without a panel, runs HandlePanelClosed itself, which
 * clears NEW flags after a recorded open. Cards are rebuilt only when their count no longer
 * matches the data.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Data-driven Threat Archive screen. Reuses the existing StarbornUIPanel
/// instead of creating a second modal system.
/// </summary>
[DisallowMultipleComponent]
public sealed class ThreatArchiveUI : MonoBehaviour
{
    [Header("Panel")]
    [SerializeField] private StarbornUIPanel panel;
    [SerializeField] private Button closeButton;

    [Header("Data")]
    [SerializeField] private ThreatArchiveManager archiveManager;

    [Header("Header")]
    [SerializeField] private TMP_Text titleText;
    [SerializeField] private TMP_Text detectedCountText;
    [SerializeField] private TMP_Text analyzedCountText;

    [Header("List")]
    [SerializeField] private RectTransform contentRoot;
    [SerializeField] private ThreatArchiveEntryUI entryPrefab;

    [Header("Main Menu Badge")]
    [Tooltip("Optional NEW badge on the main menu Archive button.")]
    [SerializeField] private GameObject menuNewBadgeRoot;
    [Tooltip("Optional number inside the main menu NEW badge.")]
    [SerializeField] private TMP_Text menuNewBadgeCountText;

    [Header("Behaviour")]
    [Tooltip("NEW flags stay visible while the panel is open and are cleared when it closes.")]
    [SerializeField] private bool markNewEntriesViewedOnClose = true;

    /// <summary>
    /// Holds the cards in the order of the non-null entries, and RefreshAll binds them by position,
    /// so card k shows the k-th non-null entry.
    /// </summary>
    private readonly List<ThreatArchiveEntryUI> spawnedEntries = new List<ThreatArchiveEntryUI>();
    private bool subscribed;
    /// <summary>
    /// Makes sure a close that had no open before it does not clear NEW flags.
    /// </summary>
    private bool panelWasOpened;

    private void Awake()
    {
        if (panel == null)
            panel = GetComponent<StarbornUIPanel>();

        if (archiveManager == null)
            archiveManager = ThreatArchiveManager.Instance;

        if (closeButton != null)
            closeButton.onClick.AddListener(CloseArchive);
    }

    private void Start()
    {
        TrySubscribe();
        RebuildList();
        RefreshAll();
    }

    private void OnEnable()
    {
        TrySubscribe();
        // RefreshAll rebuilds the cards itself when their count differs from the data, so enabling
        // the object can produce the first build.
        RefreshAll();
    }

    private void OnDisable()
    {
        Unsubscribe();
    }

    private void OnDestroy()
    {
        if (closeButton != null)
            closeButton.onClick.RemoveListener(CloseArchive);

        Unsubscribe();
    }

    public void OpenArchive()
    {
        TrySubscribe();
        RebuildList();
        RefreshAll();
        // Set before the panel opens, so the matching close marks entries as viewed.
        panelWasOpened = true;

        if (panel != null)
            panel.Open();
        else
            gameObject.SetActive(true);
    }

    public void CloseArchive()
    {
        if (panel != null)
            panel.Close();
        else
        {
            // With no panel there is no panel close, so the close handling runs here before the
            // object is deactivated.
            HandlePanelClosed();
            gameObject.SetActive(false);
        }
    }

    public void HandlePanelOpened()
    {
        panelWasOpened = true;
        RefreshAll();
    }

    public void HandlePanelClosed()
    {
        // Needs both a recorded open and the setting enabled; with no manager the flags stay as
        // they are.
        if (panelWasOpened && markNewEntriesViewedOnClose && archiveManager != null)
            archiveManager.MarkAllEncounteredEntriesViewed();

        panelWasOpened = false;
        RefreshAll();
    }

    [ContextMenu("Rebuild Archive List")]
    public void RebuildList()
    {
        if (archiveManager == null)
            archiveManager = ThreatArchiveManager.Instance;

        // A missing content root, prefab, manager or database leaves any existing cards untouched.
        if (contentRoot == null || entryPrefab == null || archiveManager == null || archiveManager.Database == null)
            return;

        ClearSpawnedEntries();
        IReadOnlyList<ThreatArchiveEntry> entries = archiveManager.Database.Entries;
        for (int i = 0; i < entries.Count; i++)
        {
            ThreatArchiveEntry entry = entries[i];
            if (entry == null)
                continue;

            // Cards are only created here; their content comes from Bind in RefreshAll.
            ThreatArchiveEntryUI instance = Instantiate(entryPrefab, contentRoot);
            instance.name = $"ArchiveEntry_{entry.enemyId}";
            spawnedEntries.Add(instance);
        }

        // The card count now matches the non-null entries, so EnsureCardCount inside RefreshAll
        // returns without rebuilding again.
        RefreshAll();
    }

    public void RefreshAll()
    {
        if (archiveManager == null)
            archiveManager = ThreatArchiveManager.Instance;

        if (archiveManager == null || archiveManager.Database == null)
            return;

        SetHeaderTexts();
        EnsureCardCount();

        IReadOnlyList<ThreatArchiveEntry> entries = archiveManager.Database.Entries;
        int boundCount = 0;
        for (int i = 0; i < entries.Count; i++)
        {
            ThreatArchiveEntry entry = entries[i];
            if (entry == null)
                continue;

            // Stops binding when there are more non-null entries than cards, which happens when a
            // rebuild could not run.
            if (boundCount >= spawnedEntries.Count)
                break;

            ThreatArchiveState state = archiveManager.GetState(entry.enemyId);
            EnemyArchiveProgressSave progress = archiveManager.GetProgress(entry.enemyId);
            bool isNew = archiveManager.IsNew(entry.enemyId);
            // boundCount rather than i picks the card, because null entries are skipped without
            // one; for example, entries A, null, B bind A to card 0 and B to card 1.
            spawnedEntries[boundCount].Bind(entry, state, progress, isNew);
            boundCount++;
        }

        // Extra cards can exist after content data changes in a loaded scene.
        for (int i = boundCount; i < spawnedEntries.Count; i++)
            spawnedEntries[i].gameObject.SetActive(false);

        RefreshMenuBadge();
    }

    private void SetHeaderTexts()
    {
        // knownCount includes null slots, while the detected and analyzed counts skip them.
        int knownCount = archiveManager.Database.Count;
        int detectedCount = archiveManager.GetDetectedCount();
        int analyzedCount = archiveManager.GetAnalyzedCount();

        if (titleText != null)
            titleText.text = ThreatArchiveLocalization.Resolve("archive.ui.title", "АРХИВ УГРОЗ", "THREAT ARCHIVE");

        if (detectedCountText != null)
        {
            string label = ThreatArchiveLocalization.Resolve("archive.ui.detected_count", "ОБНАРУЖЕНО", "DETECTED");
            detectedCountText.text = $"{label}: {detectedCount} / {knownCount}";
        }

        if (analyzedCountText != null)
        {
            string label = ThreatArchiveLocalization.Resolve("archive.ui.analyzed_count", "ПОЛНОСТЬЮ ИЗУЧЕНО", "FULLY ANALYZED");
            analyzedCountText.text = $"{label}: {analyzedCount} / {knownCount}";
        }
    }

    private void RefreshMenuBadge()
    {
        // Example: two new entries show the badge with 2, while zero hides it and empties the
        // text.
        int newCount = archiveManager != null ? archiveManager.GetNewCount() : 0;

        if (menuNewBadgeRoot != null)
            menuNewBadgeRoot.SetActive(newCount > 0);

        if (menuNewBadgeCountText != null)
            menuNewBadgeCountText.text = newCount > 0 ? newCount.ToString() : string.Empty;
    }

    private void EnsureCardCount()
    {
        // Null slots get no card, so only the non-null entries are counted.
        int requiredCount = 0;
        for (int i = 0; i < archiveManager.Database.Count; i++)
            if (archiveManager.Database.Entries[i] != null)
                requiredCount++;

        if (spawnedEntries.Count == requiredCount)
            return;

        // If the database changed in a loaded scene, rebuild the list.
        RebuildList();
    }

    private void ClearSpawnedEntries()
    {
        for (int i = 0; i < spawnedEntries.Count; i++)
        {
            // Destroy takes effect only after the current frame's update, so these cards still
            // appear as children in the loop below.
            ThreatArchiveEntryUI spawned = spawnedEntries[i];
            if (spawned != null)
                Destroy(spawned.gameObject);
        }

        spawnedEntries.Clear();

        if (contentRoot == null)
            return;

        // Also clean previously instantiated editor-time preview cards.
        for (int i = contentRoot.childCount - 1; i >= 0; i--)
        {
            Transform child = contentRoot.GetChild(i);
            // A prefab object placed under contentRoot itself is kept, so it can still be
            // instantiated.
            if (entryPrefab != null && child.gameObject == entryPrefab.gameObject)
                continue;

            ThreatArchiveEntryUI existing = child.GetComponent<ThreatArchiveEntryUI>();
            if (existing != null)
                Destroy(existing.gameObject);
        }
    }

    private void TrySubscribe()
    {
        if (archiveManager == null)
            archiveManager = ThreatArchiveManager.Instance;

        if (subscribed || archiveManager == null)
            return;

        archiveManager.ArchiveChanged += HandleArchiveChanged;
        LocalizationManager.LanguageChanged += HandleLanguageChanged;
        subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!subscribed)
            return;

        if (archiveManager != null)
            archiveManager.ArchiveChanged -= HandleArchiveChanged;

        // LanguageChanged is a static event, so it is detached here as well, whatever happened to
        // the archive manager.
        LocalizationManager.LanguageChanged -= HandleLanguageChanged;
        subscribed = false;
    }

    private void HandleArchiveChanged()
    {
        RefreshAll();
    }

    private void HandleLanguageChanged()
    {
        RefreshAll();
    }
}
