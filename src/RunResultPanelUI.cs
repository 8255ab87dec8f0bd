/*
 * Shows the end-of-run result screen in one of three modes and sends the continue button to the
 * game-flow manager. Each public Show call records the mode. ShowInternal then clamps the inputs,
 * fills every wired text and the progress bar, adds any contract bonus from RunContractManager's
 * last result into the total, and opens the panel. Opening and hiding go through a StarbornUIPanel
 * found on this object, a parent or a child; a plain GameObject is toggled only when none is
 * found. The stored mode is read again on click, so it decides which flow method runs.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RunResultPanelUI : MonoBehaviour
{
    [Header("Animated Panel")]
    [SerializeField] private StarbornUIPanel animatedPanel;

    [Header("Legacy Root (fallback)")]
    [SerializeField] private GameObject root;

    [Header("Texts")]
    [SerializeField] private TMP_Text titleText;
    [SerializeField] private TMP_Text progressText;
    [SerializeField] private TMP_Text scrapText;
    [SerializeField] private TMP_Text continueButtonText;

    // Contract-outcome rewards are displayed separately from run-scrap and
    // combined into the total. These fields are optional; unwired ones are skipped.
    [Header("Contract Result")]
    [SerializeField] private GameObject contractResultRoot;
    [SerializeField] private TMP_Text contractResultText;
    [SerializeField] private TMP_Text totalScrapText;

    [Header("Progress")]
    [SerializeField] private Image progressFill;

    [Header("Button")]
    [SerializeField] private Button continueButton;

    /// <summary>
    /// The Show methods set this before ShowInternal runs, and both the texts and
    /// HandleContinueClicked branch on it; it stays Defeat until the first show.
    /// </summary>
    private ResultMode currentMode = ResultMode.Defeat;

    /// <summary>
    /// Unity calls this in the editor when the component is added or reset, so the panel reference
    /// gets filled without manual wiring.
    /// </summary>
    private void Reset()
    {
        ResolveAnimatedPanel();
    }

    private void Awake()
    {
        ResolveAnimatedPanel();

        // OnDestroy removes this listener again, so the button keeps no handler pointing at a
        // destroyed panel.
        if (continueButton != null)
            continueButton.onClick.AddListener(HandleContinueClicked);

        // Without an animated panel the fallback root starts hidden; with one, its visibility is
        // left to the panel.
        if (animatedPanel == null)
            SetLegacyRootActive(false);
    }

    private void OnDestroy()
    {
        if (continueButton != null)
            continueButton.onClick.RemoveListener(HandleContinueClicked);
    }

    /// <summary>
    /// progress01 is expected in 0..1 and is clamped, and a negative scrap count is raised to 0.
    /// </summary>
    public void ShowVictory(float progress01, int scrapCollected)
    {
        currentMode = ResultMode.Victory;
        ShowInternal(progress01, scrapCollected);
    }

    public void ShowDefeat(float progress01, int scrapCollected)
    {
        currentMode = ResultMode.Defeat;
        ShowInternal(progress01, scrapCollected);
    }

    /// <summary>
    /// Demo mode replaces the title, progress line and button label, and fills the bar completely
    /// whatever progress01 is.
    /// </summary>
    public void ShowDemoCompleted(float progress01, int scrapCollected)
    {
        currentMode = ResultMode.DemoCompleted;
        ShowInternal(progress01, scrapCollected);
    }

    public void Hide()
    {
        // Resolves again because the cached reference stays null if no panel was found earlier.
        ResolveAnimatedPanel();
        if (animatedPanel != null)
        {
            animatedPanel.Close();
            return;
        }

        SetLegacyRootActive(false);
    }

    public void HideImmediate()
    {
        // Same routing as Hide, but it calls the panel's immediate close.
        ResolveAnimatedPanel();
        if (animatedPanel != null)
        {
            animatedPanel.CloseImmediate();
            return;
        }

        SetLegacyRootActive(false);
    }

    // =========================
    // INTERNAL
    // =========================

    private void ShowInternal(float progress01, int scrapCollected)
    {
        // Example: 1.37 becomes 1 and shows 100%, and -0.2 becomes 0.
        progress01 = Mathf.Clamp01(progress01);
        scrapCollected = Mathf.Max(0, scrapCollected);

        bool demo = currentMode == ResultMode.DemoCompleted;
        bool victory = currentMode == ResultMode.Victory;

        if (titleText != null)
        {
            if (demo)
            {
                titleText.text = RunContractLocalization.Resolve(
                    "run_result.demo_completed_title",
                    "ВЫ ПРОШЛИ ДЕМОВЕРСИЮ!",
                    "YOU COMPLETED THE DEMO!");
            }
            else
            {
                titleText.text = victory
                    ? LocalizationManager.T("run_result.victory_title", "VICTORY")
                    : LocalizationManager.T("run_result.defeat_title", "DEFEAT");
            }
        }

        if (progressText != null)
        {
            if (demo)
            {
                progressText.text = RunContractLocalization.Resolve(
                    "run_result.demo_completed_message",
                    "Спасибо за игру! Полная версия в разработке.",
                    "Thank you for playing! The full version is in development.");
            }
            else
            {
                // Example: 0.456 * 100 = 45.6, which RoundToInt turns into 46.
                int percent = Mathf.RoundToInt(progress01 * 100f);
                progressText.text = LocalizationManager.Format("run_result.progress", "Progress: {0}%", percent);
            }
        }

        if (scrapText != null)
        {
            // "Скрап за вылет" — label for the scrap earned during the run itself,
            // distinct from contract-bonus scrap shown below.
            string tplRun = RunContractLocalization.Resolve(
                "run_result.scrap", "SCRAP ЗА ВЫЛЕТ: {0}", "RUN SCRAP: {0}");
            // The resolved template carries a {0} placeholder that receives the clamped run scrap.
            scrapText.text = string.Format(tplRun, scrapCollected);
        }

        // Runs even when totalScrapText is not wired, because it also shows or hides the contract
        // block.
        int contractScrapBonus = RefreshContractResult();

        if (totalScrapText != null)
        {
            // Example: 120 run scrap plus a completed 50-scrap contract shows 170; a failed
            // contract adds 0, so the total equals the run scrap.
            int total = scrapCollected + contractScrapBonus;
            string tplTotal = RunContractLocalization.Resolve(
                "run_result.total_scrap", "ИТОГО: {0}", "TOTAL: {0}");
            totalScrapText.text = string.Format(tplTotal, total);
        }

        if (continueButtonText != null)
        {
            continueButtonText.text = demo
                ? RunContractLocalization.Resolve("run_result.to_menu", "В МЕНЮ", "TO MENU")
                : LocalizationManager.T("run_result.to_upgrades", "UPGRADES");
        }

        if (progressFill != null)
        {
            progressFill.type = Image.Type.Filled;
            progressFill.fillMethod = Image.FillMethod.Horizontal;
            // Origin 0 on a horizontal fill is the left edge, so the bar grows from left to right.
            progressFill.fillOrigin = 0;
            progressFill.fillAmount = demo ? 1f : progress01;
        }

        // Opened last so that every text is set before the panel becomes visible.
        OpenPanel();
    }

    // Populates the contract result line from the manager that just resolved
    // (or abandoned) the run's contract. Returns the bonus so the Total
    // field can reflect it in the same frame.
    private int RefreshContractResult()
    {
        RunContractResult result = (RunContractManager.Instance != null)
            ? RunContractManager.Instance.LastRunResult
            : null;

        // A missing manager, a null result, or a result without a contract all hide the contract
        // block and add nothing to the total.
        bool hasContract = result != null && result.hasContract;

        if (contractResultRoot != null)
            contractResultRoot.SetActive(hasContract);

        if (!hasContract)
            return 0;

        if (contractResultText != null)
        {
            if (result.completed)
            {
                string tpl = RunContractLocalization.Resolve(
                    "run_result.contract_completed", "КОНТРАКТ: +{0} SCRAP", "CONTRACT: +{0} SCRAP");
                contractResultText.text = string.Format(tpl, result.rewardAmount);
            }
            else
            {
                contractResultText.text = RunContractLocalization.Resolve(
                    "run_result.contract_failed", "КОНТРАКТ: НЕ ВЫПОЛНЕН", "CONTRACT: FAILED");
            }
        }

        // A failed contract adds 0, and a negative reward is floored to 0 for the total, while the
        // text above prints rewardAmount as stored.
        return result.completed ? Mathf.Max(0, result.rewardAmount) : 0;
    }

    private void OpenPanel()
    {
        ResolveAnimatedPanel();
        if (animatedPanel != null)
        {
            animatedPanel.Open();
            return;
        }

        SetLegacyRootActive(true);
    }

    /// <summary>
    /// Keeps an assigned reference; otherwise it searches this object, then its parents, then its
    /// children. The true argument includes inactive objects, so a hidden panel is still found.
    /// </summary>
    private void ResolveAnimatedPanel()
    {
        if (animatedPanel != null)
            return;

        animatedPanel = GetComponent<StarbornUIPanel>();
        if (animatedPanel == null)
            animatedPanel = GetComponentInParent<StarbornUIPanel>(true);
        if (animatedPanel == null)
            animatedPanel = GetComponentInChildren<StarbornUIPanel>(true);
    }

    private void SetLegacyRootActive(bool active)
    {
        GameObject rootObject = root != null ? root : gameObject;
        // The activeSelf check skips SetActive calls that would change nothing.
        if (rootObject != null && rootObject.activeSelf != active)
            rootObject.SetActive(active);
    }

    // =========================
    // BUTTON
    // =========================

    private void HandleContinueClicked()
    {
        // Without a GameFlowManager the click does nothing and the panel stays open.
        if (GameFlowManager.Instance == null)
            return;

        if (currentMode == ResultMode.DemoCompleted)
        {
            GameFlowManager.Instance.ReturnToUpgradeShopAfterDemoCompleted();
            return;
        }

        // Passes true only for Victory, so Defeat passes false.
        GameFlowManager.Instance.CloseResultAndOpenUpgradeShop(currentMode == ResultMode.Victory);
    }

    /// <summary>
    /// The explicit values keep Defeat as the default value 0.
    /// </summary>
    private enum ResultMode
    {
        Defeat = 0,
        Victory = 1,
        DemoCompleted = 2
    }
}
