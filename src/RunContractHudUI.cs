/*
 * Shows the active run contract as a small HUD and keeps it in step with
 * RunContractManager.Instance and the UI language. OnEnable rebinds to the singleton, subscribes
 * to the manager's three events and to LanguageChanged, then calls Refresh. Refresh redraws every
 * text from the manager's state, or hides the root when there is no running contract. A completion
 * event starts a realtime timer that can hide the root. A run-finished event hides the root at
 * once. The subscribed flag is shared state that keeps handlers from being attached twice or
 * detached when they were never attached.
 */
using System.Collections;
using TMPro;
using UnityEngine;

/// <summary>
/// Компактный HUD контракта.
/// </summary>
[DisallowMultipleComponent]
public sealed class RunContractHudUI : MonoBehaviour
{
    [Header("Root")]
    [SerializeField] private GameObject root;

    [Header("Normal State")]
    [SerializeField] private GameObject normalRoot;
    [SerializeField] private TMP_Text titleText;
    [SerializeField] private TMP_Text objectiveText;
    [SerializeField] private TMP_Text progressText;

    [Header("Completed State")]
    [SerializeField] private GameObject completedRoot;
    [SerializeField] private TMP_Text completedText;
    [SerializeField] private TMP_Text completedRewardText;

    [Header("Behaviour")]
    [SerializeField, Min(0f)] private float completionVisibleSeconds = 2.5f;
    [SerializeField] private bool hideAfterCompletion = true;

    [Header("Data")]
    [Tooltip("Leave empty. The UI always binds to RunContractManager.Instance.")]
    [SerializeField] private RunContractManager contractManager;

    private bool subscribed;
    /// <summary>
    /// Handle of the running CompletionRoutine. It is cleared before the timer hides the root, so a
    /// later stop does not act on a finished routine.
    /// </summary>
    private Coroutine completionRoutine;

    private void Awake()
    {
        // Nothing is subscribed yet, so this only stores the reference. The HUD starts hidden
        // until Refresh finds a running contract.
        RebindToSingleton();
        SetRootActive(false);
    }

    private void OnEnable()
    {
        RebindToSingleton();
        Subscribe();
        Refresh();
    }

    private void OnDisable()
    {
        StopCompletionRoutine();
        Unsubscribe();
    }

    private void OnDestroy()
    {
        StopCompletionRoutine();
        Unsubscribe();
    }

    public void Refresh()
    {
        RebindToSingleton();

        // All four conditions must hold. With no definition or no active run, the HUD is hidden
        // even when a contract object still exists.
        if (contractManager == null ||
            contractManager.ActiveContract == null ||
            contractManager.ActiveDefinition == null ||
            !contractManager.IsRunActive)
        {
            SetRootActive(false);
            return;
        }

        ActiveRunContract contract = contractManager.ActiveContract;
        SetRootActive(true);

        if (normalRoot != null)
        {
            // The normal and completed panels are switched as opposites, so only one of them shows
            // under the root.
            normalRoot.SetActive(!contract.completed);
        }

        if (completedRoot != null)
        {
            completedRoot.SetActive(contract.completed);
        }

        if (titleText != null)
        {
            titleText.text = RunContractLocalization.Resolve("contract.ui.hud_title", "КОНТРАКТ", "CONTRACT");
        }

        if (objectiveText != null)
        {
            string shortLabel = contractManager.GetActiveShortLabel();
            objectiveText.text = string.IsNullOrEmpty(shortLabel)
                ? contractManager.GetActiveDescription()
                : shortLabel;
        }

        if (progressText != null)
        {
            // Values are clamped only for display. For example, progress -3 with target 0 shows "0
            // / 1", so no zero target is ever shown.
            progressText.text =
                Mathf.Max(0, contract.currentProgress) +
                " / " +
                Mathf.Max(1, contract.targetProgress);
        }

        if (completedText != null)
        {
            completedText.text = RunContractLocalization.Resolve(
                "contract.ui.completed",
                "КОНТРАКТ ВЫПОЛНЕН",
                "CONTRACT COMPLETED");
        }

        if (completedRewardText != null)
        {
            completedRewardText.text = "+" + Mathf.Max(0, contract.rewardAmount) + " SCRAP";
        }
    }

    private void HandleContractChanged()
    {
        Refresh();
    }

    private void HandleContractCompleted()
    {
        Refresh();
        StopCompletionRoutine();
        // Restarting the coroutine means a repeated completion event restarts the full visible
        // time instead of keeping the earlier one.
        completionRoutine = StartCoroutine(CompletionRoutine());
    }

    private void HandleRunFinished(RunContractResult result)
    {
        StopCompletionRoutine();
        SetRootActive(false);
    }

    private IEnumerator CompletionRoutine()
    {
        if (completionVisibleSeconds > 0f)
        {
            // Realtime waiting keeps the timer running when Time.timeScale is 0 or changed.
            yield return new WaitForSecondsRealtime(completionVisibleSeconds);
        }

        completionRoutine = null;

        if (hideAfterCompletion)
        {
            SetRootActive(false);
        }
    }

    private void RebindToSingleton()
    {
        RunContractManager manager = RunContractManager.Instance;
        if (manager == null || contractManager == manager)
        {
            return;
        }

        // When the singleton changes, handlers are moved from the old manager to the new one. They
        // are attached again only while this component is active and enabled.
        bool wasSubscribed = subscribed;
        if (wasSubscribed)
        {
            Unsubscribe();
        }

        contractManager = manager;

        if (wasSubscribed && isActiveAndEnabled)
        {
            Subscribe();
        }
    }

    private void Subscribe()
    {
        if (subscribed || contractManager == null)
        {
            return;
        }

        contractManager.ContractChanged += HandleContractChanged;
        contractManager.ContractCompleted += HandleContractCompleted;
        contractManager.ContractRunFinished += HandleRunFinished;
        LocalizationManager.LanguageChanged += HandleLanguageChanged;
        subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!subscribed)
        {
            return;
        }

        if (contractManager != null)
        {
            contractManager.ContractChanged -= HandleContractChanged;
            contractManager.ContractCompleted -= HandleContractCompleted;
            contractManager.ContractRunFinished -= HandleRunFinished;
        }

        // This handler is removed even when contractManager has become null, because it lives on a
        // static event.
        LocalizationManager.LanguageChanged -= HandleLanguageChanged;
        subscribed = false;
    }

    private void HandleLanguageChanged()
    {
        Refresh();
    }

    private void StopCompletionRoutine()
    {
        if (completionRoutine == null)
        {
            return;
        }

        StopCoroutine(completionRoutine);
        completionRoutine = null;
    }

    private void SetRootActive(bool value)
    {
        // The activeSelf check skips calls that would not change the state.
        if (root != null && root.activeSelf != value)
        {
            root.SetActive(value);
        }
    }
}
