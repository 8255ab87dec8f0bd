/*
 * Shows badges on the meta menu for unclaimed achievement rewards and unviewed archive entries. It
 * looks up the AchievementManager and MetaProgressionManager singletons lazily and subscribes to
 * their change events. Both badges are recomputed on every change, as well as on Awake, OnEnable
 * and Start. Awake only refreshes. OnEnable and Start both subscribe, and per-manager flags keep
 * each handler from being added twice.
 */
using TMPro;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class MetaMenuBadgesUI : MonoBehaviour
{
    [Header("Achievements")]
    [SerializeField] private GameObject achievementsBadgeRoot;
    [SerializeField] private TMP_Text achievementsBadgeCountText;

    [Header("Threat Archive")]
    [SerializeField] private GameObject archiveBadgeRoot;
    [SerializeField] private TMP_Text archiveBadgeCountText;

    [Header("Display")]
    [Tooltip("If disabled, only the NEW badge is shown without a number.")]
    [SerializeField] private bool showCounts;

    private AchievementManager achievementManager;
    private MetaProgressionManager metaProgression;

    private bool achievementSubscribed;
    private bool metaSubscribed;

    private void Awake()
    {
        ResolveReferences();
        RefreshAll();
    }

    private void OnEnable()
    {
        ResolveReferences();
        Subscribe();
        RefreshAll();
    }

    private void Start()
    {
        ResolveReferences();
        Subscribe();
        RefreshAll();
    }

    private void OnDisable()
    {
        Unsubscribe();
    }

    private void OnDestroy()
    {
        Unsubscribe();
    }

    public void RefreshAll()
    {
        ResolveReferences();

        // A missing manager counts as 0, which hides that badge.
        int achievementCount = achievementManager != null
            ? achievementManager.GetUnclaimedRewardCount()
            : 0;

        int archiveCount = metaProgression != null
            ? metaProgression.GetUnviewedArchiveEntryCount()
            : 0;

        SetBadge(achievementsBadgeRoot, achievementsBadgeCountText, achievementCount);
        SetBadge(archiveBadgeRoot, archiveBadgeCountText, archiveCount);
    }

    /// <summary>
    /// Only fills fields that are still null. A destroyed manager compares equal to null in Unity,
    /// so the next call picks up the current Instance.
    /// </summary>
    private void ResolveReferences()
    {
        if (achievementManager == null)
        {
            achievementManager = AchievementManager.Instance;
        }

        if (metaProgression == null)
        {
            metaProgression = MetaProgressionManager.Instance;
        }
    }

    private void Subscribe()
    {
        ResolveReferences();

        if (!achievementSubscribed && achievementManager != null)
        {
            achievementManager.AchievementsChanged += HandleAchievementsChanged;
            achievementSubscribed = true;
        }

        if (!metaSubscribed && metaProgression != null)
        {
            metaProgression.ProgressChanged += HandleMetaProgressChanged;
            metaSubscribed = true;
        }
    }

    /// <summary>
    /// The flags are cleared even when a manager has gone missing, so the next Subscribe after
    /// re-enabling adds the handlers again.
    /// </summary>
    private void Unsubscribe()
    {
        if (achievementSubscribed && achievementManager != null)
        {
            achievementManager.AchievementsChanged -= HandleAchievementsChanged;
        }

        if (metaSubscribed && metaProgression != null)
        {
            metaProgression.ProgressChanged -= HandleMetaProgressChanged;
        }

        achievementSubscribed = false;
        metaSubscribed = false;
    }

    private void HandleAchievementsChanged()
    {
        RefreshAll();
    }

    private void HandleMetaProgressChanged()
    {
        RefreshAll();
    }

    /// <summary>
    /// A count of 0 hides the root and clears the text. A count of 3 shows the root, and shows "3"
    /// only when showCounts is on; otherwise the text object is hidden and emptied.
    /// </summary>
    private void SetBadge(GameObject badgeRoot, TMP_Text countText, int count)
    {
        bool visible = count > 0;

        if (badgeRoot != null)
        {
            badgeRoot.SetActive(visible);
        }

        if (countText == null) return;

        countText.gameObject.SetActive(visible && showCounts);
        countText.text = visible && showCounts ? count.ToString() : string.Empty;
    }
}
