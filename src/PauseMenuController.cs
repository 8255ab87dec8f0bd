/*
 * Pauses and resumes combat through a panel, its buttons and optionally the Escape key, and asks
 * the game flow manager to actually pause, resume or leave the run. Opening succeeds only when the
 * flow manager agrees. Continuing waits for the panel's close animation to finish before resuming,
 * while exiting closes the panel at once and hands the run over. The isPaused and exitInProgress
 * flags guard every entry point, and each frame the pause button's visibility follows whether
 * gameplay is active.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Реальная пауза во время боевого run.
/// </summary>
[DisallowMultipleComponent]
public sealed class PauseMenuController : MonoBehaviour
{
    [Header("Panel")]
    [SerializeField] private StarbornUIPanel pausePanel;

    [Header("Buttons")]
    [SerializeField] private Button pauseButton;
    [SerializeField] private Button continueButton;
    [SerializeField] private Button exitToMenuButton;

    [Header("Input")]
    [Tooltip("Allows Escape to open and close the pause menu on PC.")]
    [SerializeField] private bool useEscapeKey = true;

    [Header("Visibility")]
    [Tooltip("Automatically hides PauseButton while the upgrade shop/result screen is open.")]
    [SerializeField] private bool autoHidePauseButtonOutsideGameplay = true;

    private bool isPaused;
    /// <summary>
    /// Set only while ExitToUpgradeMenu runs, blocking the buttons, Escape and the OnDestroy
    /// time-scale restore during the handover.
    /// </summary>
    private bool exitInProgress;
    /// <summary>
    /// The running close-and-resume coroutine, kept so that a second Continue restarts it and an
    /// exit can stop it.
    /// </summary>
    private Coroutine resumeRoutine;

    public bool IsPaused => isPaused;

    private void Reset()
    {
        pausePanel = GetComponent<StarbornUIPanel>();
    }

    private void Awake()
    {
        if (pausePanel == null)
            pausePanel = GetComponent<StarbornUIPanel>();

        if (pauseButton != null)
            pauseButton.onClick.AddListener(OpenPause);

        if (continueButton != null)
            continueButton.onClick.AddListener(ContinueGame);

        if (exitToMenuButton != null)
            exitToMenuButton.onClick.AddListener(ExitToUpgradeMenu);
    }

    private void Start()
    {
        if (pausePanel != null)
            pausePanel.CloseImmediate();

        RefreshPauseButtonVisibility(true);
    }

    private void Update()
    {
        RefreshPauseButtonVisibility(false);

        // Escape is ignored while the panel animates, so a press in mid-transition cannot start
        // another open or close.
        if (!useEscapeKey || exitInProgress || pausePanel == null || pausePanel.IsAnimating)
            return;

        if (!Input.GetKeyDown(KeyCode.Escape))
            return;

        if (isPaused)
            ContinueGame();
        else
            OpenPause();
    }

    private void OnDestroy()
    {
        if (pauseButton != null)
            pauseButton.onClick.RemoveListener(OpenPause);

        if (continueButton != null)
            continueButton.onClick.RemoveListener(ContinueGame);

        if (exitToMenuButton != null)
            exitToMenuButton.onClick.RemoveListener(ExitToUpgradeMenu);

        // If the object is destroyed while still paused, the time scale is set back to 1 so the
        // scene does not stay frozen.
        if (isPaused && !exitInProgress)
            Time.timeScale = 1f;
    }

    public void OpenPause()
    {
        if (isPaused || exitInProgress || pausePanel == null)
            return;

        var flow = GameFlowManager.Instance;
        // The local flag and the panel change only if the flow manager accepts the pause;
        // otherwise the call has no effect.
        if (flow == null || !flow.TryPauseGameplayFromMenu())
            return;

        isPaused = true;
        pausePanel.Open();
    }

    public void ContinueGame()
    {
        if (!isPaused || exitInProgress)
            return;

        if (resumeRoutine != null)
            StopCoroutine(resumeRoutine);

        resumeRoutine = StartCoroutine(ResumeAfterPanelClose());
    }

    public void ExitToUpgradeMenu()
    {
        if (!isPaused || exitInProgress)
            return;

        exitInProgress = true;

        if (resumeRoutine != null)
        {
            StopCoroutine(resumeRoutine);
            resumeRoutine = null;
        }

        isPaused = false;

        if (pausePanel != null)
            pausePanel.CloseImmediate();

        var flow = GameFlowManager.Instance;
        if (flow != null)
        {
            flow.ExitCurrentRunToUpgradeShopFromPause();
        }
        else
        {
            // With no flow manager, time scale is restored here so the menu stays usable.
            Time.timeScale = 1f;
        }

        // The exit is handed on, so the flag is cleared and the next run can pause again.
        exitInProgress = false;
    }

    private IEnumerator ResumeAfterPanelClose()
    {
        if (pausePanel != null)
        {
            pausePanel.Close();
            // isPaused stays true until the panel has fully closed, so gameplay resumes only after
            // the close animation ends.
            while (pausePanel.IsAnimating)
                yield return null;
        }

        isPaused = false;
        resumeRoutine = null;

        var flow = GameFlowManager.Instance;
        if (flow != null)
            flow.ResumeGameplayFromPauseMenu();
        else
            Time.timeScale = 1f;
    }

    private void RefreshPauseButtonVisibility(bool force)
    {
        if (!autoHidePauseButtonOutsideGameplay || pauseButton == null)
            return;

        bool shouldShow = GameFlowManager.Instance != null &&
                          GameFlowManager.Instance.HasActiveGameplay;

        // SetActive is called only when the state changes, except for the forced call from Start,
        // which applies it regardless.
        if (force || pauseButton.gameObject.activeSelf != shouldShow)
            pauseButton.gameObject.SetActive(shouldShow);
    }
}
