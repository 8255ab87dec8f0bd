/*
 * Runs the game scene's run lifecycle. It starts runs, reacts to a finished sector, a finished
 * level or the player's death, and moves the player between gameplay, a result panel and an
 * upgrade shop. New runs and returns to the shop reload the active scene, and PlayerPrefs flags
 * (auto-start, pending shop reason) carry the intent across the reload so Start can choose its
 * branch. Each run is reported to GameplayEventHub as started and then ended at most once, guarded
 * by currentRunReported. Starting a run saves a wallet and meta snapshot that a voluntary exit
 * from the pause menu restores. Pausing works through the global Time.timeScale.
 */
using System.Collections;
using Cinemachine;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Scene singleton exposed through Instance; a second copy destroys its own GameObject in Awake.
/// </summary>
public class GameFlowManager : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private UpgradeShopUI shopUI;
    [SerializeField] private CurrencyWallet wallet;
    [SerializeField] private RunResultPanelUI resultPanelUI;

    [Header("Run setup")]
    [SerializeField] private GameObject playerPrefab;
    [SerializeField] private Transform playerSpawnPoint;

    [Header("Camera")]
    [SerializeField] private CinemachineVirtualCamera virtualCam;
    [SerializeField] private Transform cameraFollowTarget;
    [SerializeField] private CameraFollowProxy2D cameraProxy;

    [Header("Cleanup")]
    [SerializeField] private string enemyTag = "Enemy";

    [Header("Scrap Rewards")]
    [SerializeField] private int deathScrapReward = 5;

    /// <summary>
    /// Set by SpawnPlayer, then destroyed and nulled by CleanupRunObjects; HasActiveGameplay
    /// depends on it being present and active.
    /// </summary>
    private GameObject currentPlayer;
    /// <summary>
    /// Kept so that HandlePlayerDied can be unsubscribed from OnDied before the player object is
    /// destroyed.
    /// </summary>
    private PlayerHealth currentPlayerHealth;

    /// <summary>
    /// Set when a scene reload is requested. While true, StartRun, SectorCompleted, death handling
    /// and the pause exit all return early, so a second transition cannot start.
    /// </summary>
    private bool sceneTransitionRunning = false;
    /// <summary>
    /// True from a sector's result until the next StartRun, which then continues the same run in
    /// place instead of reloading the scene.
    /// </summary>
    private bool waitingForSectorContinue = false;
    /// <summary>
    /// Starts at -1, so GetUpcomingRunSectionIndex computes max(0, -1 + 1) = 0 before any sector
    /// has been completed.
    /// </summary>
    private int lastCompletedSectorIndex = -1;
    private bool lastResultWasVictory = false;
    /// <summary>
    /// Set only by LevelCompleted. It sends a closed victory panel down the reload path, and it
    /// makes the upcoming section index 0.
    /// </summary>
    private bool levelCompletedAwaitingRestart = false;
    /// <summary>
    /// True between ReportRunStarted and ReportRunEnded. Both methods check it, so each reported
    /// start is followed by at most one reported end.
    /// </summary>
    private bool currentRunReported = false;
    private bool deleteAllDataRunning = false;

    /// <summary>
    /// These PlayerPrefs keys outlive scene reloads. The first two tell Start what to do after a
    /// reload, and the last three hold the rollback snapshot of one run.
    /// </summary>
    private const string AutoStartKey = "AUTO_START_RUN";
    private const string PendingShopReasonKey = "PENDING_SHOP_REASON";
    private const string DemoCompletedKey = "DEMO_COMPLETED";
    private const string RunRollbackActiveKey = "RUN_ROLLBACK_ACTIVE";
    private const string RunRollbackWalletKey = "RUN_ROLLBACK_WALLET";
    private const string RunRollbackMetaJsonKey = "RUN_ROLLBACK_META_JSON";

    public static GameFlowManager Instance { get; private set; }

    /// <summary>
    /// Read from PlayerPrefs on every access, so the lock survives reloads; in this class only the
    /// full data wipe clears it.
    /// </summary>
    public static bool IsDemoCompleted => PlayerPrefs.GetInt(DemoCompletedKey, 0) == 1;

    public CurrencyWallet Wallet => wallet;

    private int EffectiveDeathScrapReward => VerticalSliceBalance.DeathScrapReward;

    public bool WaitingForSectorContinue => waitingForSectorContinue;

    public GameObject CurrentPlayer => currentPlayer;

    /// <summary>
    /// False while a reload is pending, after CleanupRunObjects has cleared the player, or while
    /// the player object is inactive.
    /// </summary>
    public bool HasActiveGameplay =>
        !sceneTransitionRunning && currentPlayer != null && currentPlayer.activeInHierarchy;

    /// <summary>
    /// Also needs time to be running, so the pause menu cannot open over the shop or a result
    /// panel, which both set timeScale to 0.
    /// </summary>
    public bool CanOpenPauseMenu => HasActiveGameplay && Time.timeScale > 0.0001f;

    void Awake()
    {
        // Keeps the first instance. The duplicate returns at once, so none of the reference
        // lookups below run for it.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;

        // A reference not set in the inspector is searched for in the scene, including inactive
        // objects so that hidden UI panels are still found.
        if (cameraProxy == null)
            cameraProxy = FindFirstObjectByType<CameraFollowProxy2D>(FindObjectsInactive.Include);

        if (wallet == null)
            wallet = FindFirstObjectByType<CurrencyWallet>(FindObjectsInactive.Include);

        if (shopUI == null)
            shopUI = FindFirstObjectByType<UpgradeShopUI>(FindObjectsInactive.Include);

        if (resultPanelUI == null)
            resultPanelUI = FindFirstObjectByType<RunResultPanelUI>(FindObjectsInactive.Include);

        if (virtualCam == null)
            virtualCam = FindFirstObjectByType<CinemachineVirtualCamera>(FindObjectsInactive.Include);

        // Only these three are reported as errors. Without a proxy the camera follows the player
        // directly, and without a result panel the shop or a reload is used instead.
        if (shopUI == null)
            Debug.LogError("[GameFlow] UpgradeShopUI not found.");

        if (wallet == null)
            Debug.LogError("[GameFlow] CurrencyWallet not found.");

        if (virtualCam == null)
            Debug.LogError("[GameFlow] CinemachineVirtualCamera not found.");
    }

    void Start()
    {
        sceneTransitionRunning = false;
        waitingForSectorContinue = false;
        lastResultWasVictory = false;
        levelCompletedAwaitingRestart = false;

        if (resultPanelUI != null)
            resultPanelUI.HideImmediate();

        // After a reload the auto-start flag picks between spawning a player at once and opening
        // the shop.
        bool autoStart = PlayerPrefs.GetInt(AutoStartKey, 0) == 1;

        if (autoStart)
        {
            // The flag is consumed straight away, so any later reload that does not set it again
            // lands in the shop branch.
            PlayerPrefs.SetInt(AutoStartKey, 0);
            PlayerPrefs.DeleteKey(PendingShopReasonKey);
            PlayerPrefs.Save();

            if (IsDemoCompleted)
            {
                OpenUpgradeShop("Demo completed");
                Debug.Log("[GameFlow] Demo is completed. Auto-start was blocked.");
            }
            else
            {
                // Controlled restart already prepared a single valid contract
                // before the scene reload. Opening the shop here would
                // regenerate the contract and could hide it because wallet
                // earnings are not part of the contract target.
                CloseShopAndResume();
                // The meta manager may still hold an active run from before the reload; it is
                // ended as Aborted before SpawnPlayer reports the new start.
                CloseStaleMetaRunIfNeeded();
                SpawnPlayer();
                Debug.Log("[GameFlow] Auto-start run after reload");
            }
        }
        else
        {
            // The reason is written by ReloadIntoUpgradeShop and removed after one use, so it
            // shows on one reload only.
            string pendingShopReason = PlayerPrefs.GetString(PendingShopReasonKey, "");

            if (!string.IsNullOrEmpty(pendingShopReason))
            {
                PlayerPrefs.DeleteKey(PendingShopReasonKey);
                PlayerPrefs.Save();

                OpenUpgradeShop(pendingShopReason);
                Debug.Log("[GameFlow] Shop opened after reset: " + pendingShopReason);
            }
            else
            {
                // With no flag and no pending reason, as on a first launch, the shop opens with a
                // default reason.
                OpenUpgradeShop("Welcome");
            }
        }
    }

    // =========================
    // PUBLIC API
    // =========================

    public void StartRun()
    {
        // StartRun is the shop's entry into gameplay. It is ignored while a reload is pending, and
        // it only refreshes the shop once the demo is completed.
        if (sceneTransitionRunning)
            return;

        if (IsDemoCompleted)
        {
            if (shopUI != null)
                shopUI.RefreshAll();

            Debug.Log("[GameFlow] StartRun blocked: demo already completed.");
            return;
        }

        // Makes sure a contract exists before either the continue path or the reload path runs.
        if (RunContractManager.Instance != null && !RunContractManager.Instance.HasPreparedContract)
            PrepareContractForUpcomingRun();

        // After a completed sector the same run goes on without a reload; only a new run reloads
        // the scene.
        if (waitingForSectorContinue)
        {
            ContinueAfterSectorUpgrade();
            return;
        }

        // Новый забег с чистым player-side state.
        StartNewRunWithReload();
    }

    public void AddScrap(int amount, string reason)
    {
        // The reason string is compared case-insensitively; only "death" is tagged as DeathReward,
        // and all other reasons are tagged Unknown.
        ScrapEarnSource source = string.Equals(reason, "death", System.StringComparison.OrdinalIgnoreCase)
            ? ScrapEarnSource.DeathReward
            : ScrapEarnSource.Unknown;

        // This overload always counts the scrap toward the run contract.
        AddScrap(amount, reason, source, true);
    }

    public void AddScrap(int amount, string reason, ScrapEarnSource source, bool countsTowardRunContract)
    {
        // Zero and negative amounts are ignored, so the wallet only ever gains through this
        // method.
        if (amount <= 0)
            return;

        // The wallet is looked up again here, because this method can be called before or without
        // Awake having found it.
        if (wallet == null)
            wallet = FindFirstObjectByType<CurrencyWallet>(FindObjectsInactive.Include);

        if (wallet == null)
        {
            Debug.LogWarning(
                $"[GameFlow] Cannot add scrap. Wallet missing. Amount={amount}, Reason={reason}");
            return;
        }

        wallet.AddEarned(amount, source, reason, countsTowardRunContract);
        Debug.Log($"[GameFlow] Scrap added: +{amount}. Reason={reason}, Source={source}");
    }

    /// <summary>
    /// The run is reported as ended before the objects are cleared, and time stops after cleanup.
    /// Sector index 0 is shown as "Sector 1" in the messages.
    /// </summary>
    public void SectorCompleted(int sectorIndex)
    {
        if (sceneTransitionRunning)
            return;

        lastCompletedSectorIndex = sectorIndex;
        waitingForSectorContinue = true;
        lastResultWasVictory = true;
        levelCompletedAwaitingRestart = false;
        ReportRunEnded(RunEndReason.SectionComplete, sectorIndex);

        // Without a LevelDirector the panel shows full progress and zero scrap.
        float progress01 = 1f;
        int runScrap = 0;

        if (LevelDirector.Instance != null)
        {
            progress01 = LevelDirector.Instance.CurrentSectorProgress01;
            runScrap = LevelDirector.Instance.CurrentRunScrap;
        }

        // The player is destroyed here, so ContinueAfterSectorUpgrade later spawns a fresh one.
        CleanupRunObjects();
        PauseGame();

        if (resultPanelUI != null)
        {
            resultPanelUI.ShowVictory(progress01, runScrap);
        }
        else
        {
            OpenUpgradeShop($"Sector {sectorIndex + 1} completed");
        }

        RequestParallaxRecenter();

        Debug.Log($"[GameFlow] Sector completed: {sectorIndex + 1}. Result panel opened.");
    }

    public void OnSectorCompleted(int sectorIndex)
    {
        SectorCompleted(sectorIndex);
    }

    /// <summary>
    /// Unlike SectorCompleted, this runs even during a pending transition and clears the transition
    /// flag itself.
    /// </summary>
    public void LevelCompleted()
    {
        waitingForSectorContinue = false;
        sceneTransitionRunning = false;
        lastResultWasVictory = true;
        levelCompletedAwaitingRestart = true;
        int completedSectionIndex = ResolveCurrentSectionIndex(0);
        ReportRunEnded(RunEndReason.LevelComplete, completedSectionIndex);

        // The lock is saved before the panel shows, so every later StartRun is blocked even if the
        // player quits at this point.
        MarkDemoCompleted();

        float progress01 = 1f;
        int runScrap = 0;

        if (LevelDirector.Instance != null)
        {
            progress01 = LevelDirector.Instance.CurrentSectorProgress01;
            runScrap = LevelDirector.Instance.CurrentRunScrap;
        }

        CleanupRunObjects();
        PauseGame();

        // Without a result panel the scene goes straight back to the shop through a reload.
        if (resultPanelUI != null)
            resultPanelUI.ShowDemoCompleted(progress01, runScrap);
        else
            ReloadIntoUpgradeShop("Demo completed");

        RequestParallaxRecenter();

        Debug.Log("[GameFlow] Demo completed. Final panel opened and future runs locked.");
    }

    /// <summary>
    /// A result panel closes three ways: a victory after the whole level reloads, a sector victory
    /// opens the shop in place, and a defeat reloads into the shop.
    /// </summary>
    public void CloseResultAndOpenUpgradeShop(bool resultWasVictory)
    {
        lastResultWasVictory = resultWasVictory;

        if (resultWasVictory && levelCompletedAwaitingRestart)
        {
            ReturnToUpgradeShopAfterDemoCompleted();
            return;
        }

        string reason;

        if (resultWasVictory)
        {
            // waitingForSectorContinue is still true from SectorCompleted, so the next StartRun
            // from this shop continues the run.
            reason = LocalizationManager.T("shop.reason_sector_completed", "Sector completed");
        }
        else
        {
            // Reload through the existing Awake/Start path: that path
            // re-creates the player cleanly, shows the shop via the pending
            // shop flag, and the next StartRun goes through StartNewRunWithReload
            // with a fresh contract.
            if (resultPanelUI != null)
                resultPanelUI.HideImmediate();

            ReloadIntoUpgradeShop(LocalizationManager.T("shop.reason_player_died", "Player died"));
            return;
        }

        // The victory path uses the animated Hide because the scene stays loaded; the reload paths
        // use HideImmediate.
        if (resultPanelUI != null)
            resultPanelUI.Hide();

        OpenUpgradeShop(reason);
    }

    public void ReturnToUpgradeShopAfterDemoCompleted()
    {
        if (sceneTransitionRunning)
            return;

        if (resultPanelUI != null)
            resultPanelUI.HideImmediate();

        ReloadIntoUpgradeShop("Demo completed");
    }

    /// <summary>
    /// The shop reason is saved to PlayerPrefs and the active scene reloads; Start then reads the
    /// reason and opens the shop.
    /// </summary>
    private void ReloadIntoUpgradeShop(string reason)
    {
        if (sceneTransitionRunning)
            return;

        sceneTransitionRunning = true;
        waitingForSectorContinue = false;
        levelCompletedAwaitingRestart = false;

        CleanupEnemyProjectiles();

        PlayerPrefs.SetInt(AutoStartKey, 0);
        // A blank or whitespace reason is replaced with "Player died".
        PlayerPrefs.SetString(PendingShopReasonKey, string.IsNullOrWhiteSpace(reason) ? "Player died" : reason);
        PlayerPrefs.Save();

        // Time.timeScale is global and a scene load does not reset it, so it is set back to 1
        // before loading.
        Time.timeScale = 1f;

        Scene active = SceneManager.GetActiveScene();
        SceneManager.LoadScene(active.buildIndex);
    }

    [ContextMenu("TEST: Delete All Player Data")]
    public void DeleteAllPlayerDataForTesting()
    {
        if (deleteAllDataRunning)
            return;

        StartCoroutine(DeleteAllPlayerDataRoutine());
    }

    /// <summary>
    /// Runs as a coroutine so that it can wait one frame between destroying the meta manager and
    /// wiping PlayerPrefs.
    /// </summary>
    private IEnumerator DeleteAllPlayerDataRoutine()
    {
        deleteAllDataRunning = true;
        sceneTransitionRunning = true;

        Time.timeScale = 1f;

        Debug.LogWarning("[GameFlow] Deleting ALL local player data. PlayerPrefs, wallet, upgrades, meta progress, achievements and contracts will be reset.");

        // Destroy takes effect at the end of the frame. Yielding once lets the manager's object be
        // gone before PlayerPrefs is wiped and the scene reloads.
        if (MetaProgressionManager.Instance != null)
        {
            Destroy(MetaProgressionManager.Instance.gameObject);
            yield return null;
        }

        PlayerPrefs.DeleteAll();
        PlayerPrefs.Save();

        Debug.Log("[GameFlow] All local player data deleted. Reloading the scene as a clean player.");

        Scene active = SceneManager.GetActiveScene();
        SceneManager.LoadScene(active.buildIndex);
    }

    public void DebugLevelCompleted()
    {
        LevelCompleted();
    }

    // =========================
    // RUN LIFECYCLE
    // =========================

    private void StartNewRunWithReload()
    {
        if (IsDemoCompleted)
        {
            if (shopUI != null)
                shopUI.RefreshAll();

            return;
        }

        // A run still open at this point is closed as Aborted before the reload, so the meta side
        // never sees two open runs.
        if (currentRunReported)
            ReportRunEnded(RunEndReason.Aborted, ResolveCurrentSectionIndex(0));

        sceneTransitionRunning = true;
        waitingForSectorContinue = false;
        lastResultWasVictory = false;
        levelCompletedAwaitingRestart = false;

        // AutoStartKey tells Start to spawn the player right after the reload, and the stale shop
        // reason is removed.
        PlayerPrefs.SetInt(AutoStartKey, 1);
        PlayerPrefs.DeleteKey(PendingShopReasonKey);
        PlayerPrefs.Save();

        Time.timeScale = 1f;

        Scene active = SceneManager.GetActiveScene();
        SceneManager.LoadScene(active.buildIndex);
    }

    /// <summary>
    /// Continues the current run after the shop has been shown between sectors.
    /// </summary>
    private void ContinueAfterSectorUpgrade()
    {
        waitingForSectorContinue = false;
        sceneTransitionRunning = false;

        CloseShopAndResume();

        if (currentPlayer == null)
        {
            // The start is not reported here, because the LevelDirector has not yet moved to the
            // next sector.
            SpawnPlayer(false);
        }
        else
        {
            // A player that is still alive is rebuilt so that purchases from the shop take effect.
            ApplyPlayerBuild();
            AssignCameraToPlayer();
        }

        if (LevelDirector.Instance != null)
        {
            LevelDirector.Instance.ContinueToNextSectorAfterUpgrade();
            // The LevelDirector index takes priority. Otherwise, after sector index 0 the fallback
            // is 0 + 1 = 1.
            ReportRunStarted(ResolveCurrentSectionIndex(lastCompletedSectorIndex + 1));
            Debug.Log("[GameFlow] Continued to next sector after upgrade shop.");
        }
        else
        {
            Debug.LogError("[GameFlow] LevelDirector not found. Cannot continue to next sector.");
        }

        RequestParallaxRecenter();
    }

    /// <summary>
    /// Stops time, prepares the next run's contract unless the demo is completed, then shows the
    /// shop.
    /// </summary>
    public void OpenUpgradeShop(string reason)
    {
        PauseGame();
        if (!IsDemoCompleted)
            PrepareContractForUpcomingRun();

        if (shopUI != null)
            shopUI.Show(reason);

        RequestParallaxRecenter();
        Debug.Log("[GameFlow] Shop opened: " + reason);
    }

    public void CloseShopAndResume()
    {
        if (shopUI != null)
            shopUI.Hide();

        ResumeGame();
    }

    // =========================
    // STACK PAUSE MENU
    // =========================

    public bool TryPauseGameplayFromMenu()
    {
        // Returns false when gameplay is not running, so the caller can decline to open the menu.
        if (!CanOpenPauseMenu)
            return false;

        SetParallaxPaused(true);
        PauseGame();

        // The engine loop and the boost are both silenced while paused.
        if (GameAudioManager.I != null)
        {
            GameAudioManager.I.SetPlayerEngineActive(false);
            GameAudioManager.I.SetPlayerEngineBoost(false);
        }

        return true;
    }

    public void ResumeGameplayFromPauseMenu()
    {
        if (sceneTransitionRunning || !HasActiveGameplay)
            return;

        SetParallaxPaused(false);
        ResumeGame();

        if (GameAudioManager.I != null)
            GameAudioManager.I.SetPlayerEngineActive(true);
    }

    /// <summary>
    /// Pause exit is a voluntary retreat from the current expedition. The
    /// shop is the safe destination and the reload must drop unfinished
    /// demo progress exactly like active combat and its bullets.
    /// </summary>
    public void ExitCurrentRunToUpgradeShopFromPause()
    {
        if (sceneTransitionRunning)
            return;

        // With no run to leave, the exit just unpauses.
        if (!HasActiveGameplay)
        {
            SetParallaxPaused(false);
            ResumeGame();
            return;
        }

        // Rolls the wallet and meta progress back to the snapshot taken when the run started,
        // which drops what was earned during the abandoned run.
        if (!RestoreRunRollbackSnapshot())
        {
            Debug.LogError("[GameFlow] Run rollback snapshot is missing. The run will still close, but some progress may remain.", this);
        }

        // The run is dropped without a RunEnded report, since meta state has just been rolled back
        // to before its start.
        currentRunReported = false;
        SetParallaxPaused(false);
        CleanupRunObjects();

        string reason = LocalizationManager.T("shop.reason_run_aborted", "Run abandoned");
        ReloadIntoUpgradeShop(reason);
    }

    /// <summary>
    /// Saves the wallet coins, clamped at 0 or above, and the meta save JSON, then sets the active
    /// flag so that a restore is possible.
    /// </summary>
    private void CaptureRunRollbackSnapshot()
    {
        if (wallet == null)
            wallet = FindFirstObjectByType<CurrencyWallet>(FindObjectsInactive.Include);

        MetaProgressionManager meta = MetaProgressionManager.Instance;

        if (wallet == null || meta == null)
        {
            Debug.LogError("[GameFlow] Cannot capture run rollback snapshot. CurrencyWallet or MetaProgressionManager is missing.", this);
            return;
        }

        PlayerPrefs.SetInt(RunRollbackWalletKey, Mathf.Max(0, wallet.Coins));
        PlayerPrefs.SetString(RunRollbackMetaJsonKey, meta.GetSaveJson(false));
        PlayerPrefs.SetInt(RunRollbackActiveKey, 1);
        PlayerPrefs.Save();

        Debug.Log("[GameFlow] Run rollback snapshot captured. " +
            $"Wallet={wallet.Coins}.");
    }

    /// <summary>
    /// Returns false at once if no snapshot is active. A missing coin key falls back to the
    /// wallet's current coins, or 0 without a wallet.
    /// </summary>
    private bool RestoreRunRollbackSnapshot()
    {
        if (PlayerPrefs.GetInt(RunRollbackActiveKey, 0) != 1)
            return false;

        if (wallet == null)
            wallet = FindFirstObjectByType<CurrencyWallet>(FindObjectsInactive.Include);

        MetaProgressionManager meta = MetaProgressionManager.Instance;
        string metaJson = PlayerPrefs.GetString(RunRollbackMetaJsonKey, string.Empty);
        int coins = PlayerPrefs.GetInt(RunRollbackWalletKey, wallet != null ? wallet.Coins : 0);

        bool metaRestored = meta != null && meta.RestoreFromJson(metaJson, true);

        bool walletRestored = wallet != null;

        if (walletRestored)
            wallet.SetCoins(coins);

        // The snapshot is cleared even when only part of it was restored, so it can be applied
        // only once.
        ClearRunRollbackSnapshot();

        Debug.Log("[GameFlow] Voluntary-exit rollback finished. " +
            $"Meta={metaRestored}, Wallet={walletRestored}, " +
            $"Coins={coins}.");

        // Returns true only when both the meta progress and the wallet were restored.
        return metaRestored && walletRestored;
    }

    private void ClearRunRollbackSnapshot()
    {
        PlayerPrefs.DeleteKey(RunRollbackActiveKey);
        PlayerPrefs.DeleteKey(RunRollbackWalletKey);
        PlayerPrefs.DeleteKey(RunRollbackMetaJsonKey);
        PlayerPrefs.Save();
    }

    private void SetParallaxPaused(bool paused)
    {
        // Inactive layers are included, so they also get the pause state they will need once
        // enabled.
        ParallaxLayer2D[] layers = FindObjectsByType<ParallaxLayer2D>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);

        for (int i = 0; i < layers.Length; i++)
        {
            if (layers[i] != null)
                layers[i].SetPaused(paused);
        }
    }

    /// <summary>
    /// Time.timeScale is global, so this stops every time-scaled update in the game.
    /// </summary>
    private void PauseGame()
    {
        Time.timeScale = 0f;
    }

    private void ResumeGame()
    {
        Time.timeScale = 1f;
    }

    // =========================
    // SPAWN / CLEANUP
    // =========================

    private void CleanupEnemiesOnly()
    {
        GameObject[] enemies = GameObject.FindGameObjectsWithTag(enemyTag);

        for (int i = 0; i < enemies.Length; i++)
        {
            if (enemies[i] != null)
                Destroy(enemies[i]);
        }
    }

    private void CleanupEnemyProjectiles()
    {
        // Active bullets are despawned one by one, and every pool then releases whatever it still
        // counts as active.
        EnemyBullet[] bullets = FindObjectsByType<EnemyBullet>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

        for (int i = 0; i < bullets.Length; i++)
        {
            if (bullets[i] != null)
                bullets[i].DespawnImmediate();
        }

        EnemyBulletPool[] pools = FindObjectsByType<EnemyBulletPool>(FindObjectsInactive.Include, FindObjectsSortMode.None);

        for (int i = 0; i < pools.Length; i++)
        {
            if (pools[i] != null)
                pools[i].ReleaseAllActive();
        }
    }

    /// <summary>
    /// Clears everything left from a run. Callers report the run's end first, because this resets
    /// currentRunReported without reporting.
    /// </summary>
    private void CleanupRunObjects()
    {
        CleanupEnemyProjectiles();
        CleanupEnemiesOnly();

        // The handler is unsubscribed before Destroy, so a death event from the outgoing player
        // cannot start death handling again.
        if (currentPlayerHealth != null)
            currentPlayerHealth.OnDied -= HandlePlayerDied;

        if (currentPlayer != null)
            Destroy(currentPlayer);

        currentPlayer = null;
        currentPlayerHealth = null;
        currentRunReported = false;

        if (cameraProxy != null)
            cameraProxy.player = null;

        if (virtualCam != null)
        {
            // The camera returns to the fixed follow target, or follows nothing when none is set.
            virtualCam.Follow = cameraFollowTarget != null ? cameraFollowTarget : null;
            virtualCam.LookAt = cameraFollowTarget != null ? cameraFollowTarget : null;
        }

        RequestParallaxRecenter();
    }

    /// <summary>
    /// The order matters: the camera, the death subscription, the ship build and the LevelDirector
    /// registration all come before the start is reported, which captures the rollback snapshot.
    /// </summary>
    private void SpawnPlayer(bool reportRunStarted = true)
    {
        if (playerPrefab == null || playerSpawnPoint == null)
        {
            Debug.LogError("[GameFlow] playerPrefab or playerSpawnPoint is missing");
            return;
        }

        currentPlayer = Instantiate(playerPrefab, playerSpawnPoint.position, Quaternion.identity);
        // The Player tag is set on every spawned instance, whatever the prefab carries.
        currentPlayer.tag = "Player";

        AssignCameraToPlayer();

        currentPlayerHealth = currentPlayer.GetComponent<PlayerHealth>();

        if (currentPlayerHealth != null)
            currentPlayerHealth.OnDied += HandlePlayerDied;

        ApplyPlayerBuild();
        // The marker is added only when the prefab does not already have one.
        if (currentPlayer.GetComponent<LevelGameplayPlayerMarker>() == null)
            currentPlayer.AddComponent<LevelGameplayPlayerMarker>();

        if (LevelDirector.Instance != null)
            LevelDirector.Instance.RegisterGameplayPlayer(currentPlayer.transform);

        if (reportRunStarted)
            ReportRunStarted(ResolveCurrentSectionIndex(0));

        RequestParallaxRecenter();
    }

    private void ApplyPlayerBuild()
    {
        if (currentPlayer == null)
            return;

        ShipBuildAndApply shipBuild = currentPlayer.GetComponent<ShipBuildAndApply>();

        if (shipBuild != null)
            shipBuild.RebuildAndApply();
    }

    /// <summary>
    /// The proxy is preferred as the camera target when present; otherwise the camera follows the
    /// player's transform directly.
    /// </summary>
    private void AssignCameraToPlayer()
    {
        if (virtualCam == null || currentPlayer == null)
            return;

        if (cameraProxy != null)
            cameraProxy.player = currentPlayer.transform;

        Transform cameraTarget = cameraProxy != null ? cameraProxy.transform : currentPlayer.transform;

        virtualCam.Follow = cameraTarget;
        virtualCam.LookAt = cameraTarget;

        Debug.Log("[GameFlow] Camera Follow assigned to: " + cameraTarget.name);
    }

    // =========================
    // EVENTS
    // =========================

    private void HandlePlayerDied()
    {
        // Ignores deaths while a reload is pending. Time is set running so the reporting and
        // cleanup below happen first, and the game is paused afterwards.
        if (sceneTransitionRunning)
            return;

        sceneTransitionRunning = false;
        waitingForSectorContinue = false;
        lastResultWasVictory = false;
        levelCompletedAwaitingRestart = false;

        Time.timeScale = 1f;

        int completedSectionIndex = ResolveCurrentSectionIndex(0);
        ReportRunEnded(RunEndReason.Death, completedSectionIndex);

        // The death reward goes to the wallet but does not count toward the run contract.
        AddScrap(EffectiveDeathScrapReward, "death", ScrapEarnSource.DeathReward, false);

        // A defeat defaults to zero progress, while the victory paths default to 1.
        float progress01 = 0f;
        int runScrap = 0;

        if (LevelDirector.Instance != null)
        {
            progress01 = LevelDirector.Instance.CurrentSectorProgress01;
            runScrap = LevelDirector.Instance.CurrentRunScrap;
        }

        // The panel includes the death reward: for example 12 run scrap plus a reward of 5 shows
        // 17.
        runScrap += EffectiveDeathScrapReward;

        CleanupRunObjects();
        PauseGame();

        if (resultPanelUI != null)
        {
            resultPanelUI.ShowDefeat(progress01, runScrap);
        }
        else
        {
            OpenUpgradeShop("Player died");
        }

        RequestParallaxRecenter();

        Debug.Log("[GameFlow] Player died. Result panel opened.");
    }

    /// <summary>
    /// Ends a meta run that is still active from before the reload, using the meta manager's own
    /// section index.
    /// </summary>
    private void CloseStaleMetaRunIfNeeded()
    {
        if (MetaProgressionManager.Instance == null || !MetaProgressionManager.Instance.IsRunActive)
            return;

        GameplayEventHub.ReportRunEnded(
            MetaProgressionManager.Instance.CurrentRunSectionIndex,
            RunEndReason.Aborted);
    }

    private void ReportRunStarted(int sectionIndex)
    {
        // Does nothing if a start was already reported or there is no player, so one run gives one
        // start.
        if (currentRunReported || currentPlayer == null)
            return;

        // The snapshot is taken before GameplayEventHub hears of the start, so the rollback state
        // comes before anything the start triggers.
        CaptureRunRollbackSnapshot();

        PlayerUltimate ultimate = currentPlayer.GetComponent<PlayerUltimate>();
        PlayerWindowRepair windowRepair = currentPlayer.GetComponent<PlayerWindowRepair>();
        bool hasUltimate = ultimate != null && ultimate.HasUltimate;
        bool hasAutoRepair = windowRepair != null && windowRepair.HasAutoRepair;

        GameplayEventHub.ReportRunStarted(
            Mathf.Max(0, sectionIndex),
            currentPlayer,
            hasUltimate,
            hasAutoRepair);

        currentRunReported = true;
        Debug.Log($"[GameFlow] Meta run started. Section={sectionIndex + 1}, " +
                  $"Ultimate={hasUltimate}, AutoRepair={hasAutoRepair}");
    }

    /// <summary>
    /// Does nothing when no start was reported. After reporting, it clears the rollback snapshot,
    /// since a run that ended normally keeps its progress.
    /// </summary>
    private void ReportRunEnded(RunEndReason reason, int sectionIndex)
    {
        if (!currentRunReported)
            return;

        GameplayEventHub.ReportRunEnded(Mathf.Max(0, sectionIndex), reason);
        currentRunReported = false;
        ClearRunRollbackSnapshot();

        Debug.Log($"[GameFlow] Meta run ended. Section={sectionIndex + 1}, Reason={reason}");
    }

    /// <summary>
    /// LevelDirector имеет приоритет над lastCompletedSectorIndex: после
    /// ContinueToNextSectorAfterUpgrade CurrentSectorIndex уже указывает
    /// на новый эпизод, и мета должна привязаться к нему, а не к старому.
    /// </summary>
    private int ResolveCurrentSectionIndex(int fallback)
    {
        if (LevelDirector.Instance != null && LevelDirector.Instance.CurrentSectorIndex >= 0)
            return LevelDirector.Instance.CurrentSectorIndex;

        // A negative fallback is clamped: a fallback of -3 with no valid LevelDirector index gives
        // 0.
        return Mathf.Max(0, fallback);
    }

    /// <summary>
    /// Checks in order: level finished gives 0, waiting after a sector gives the next one, then the
    /// LevelDirector's index, then 0. After sector index 1 it returns 2.
    /// </summary>
    public int GetUpcomingRunSectionIndex()
    {
        if (levelCompletedAwaitingRestart)
            return 0;

        if (waitingForSectorContinue)
            return Mathf.Max(0, lastCompletedSectorIndex + 1);

        if (LevelDirector.Instance != null && LevelDirector.Instance.CurrentSectorIndex >= 0)
            return LevelDirector.Instance.CurrentSectorIndex;

        return 0;
    }

    /// <summary>
    /// Does nothing once the demo is completed or without a contract manager.
    /// </summary>
    private void PrepareContractForUpcomingRun()
    {
        if (IsDemoCompleted || RunContractManager.Instance == null)
            return;

        RunContractManager.Instance.PrepareNextRun(GetUpcomingRunSectionIndex());
    }

    private void MarkDemoCompleted()
    {
        PlayerPrefs.SetInt(DemoCompletedKey, 1);
        // Auto-start is also cleared, so a reload after the demo ends goes to the shop.
        PlayerPrefs.SetInt(AutoStartKey, 0);
        PlayerPrefs.Save();
    }

    private void RequestParallaxRecenter()
    {
        // Only active and enabled layers get the recenter request.
        ParallaxLayer2D[] layers = FindObjectsByType<ParallaxLayer2D>(FindObjectsInactive.Include, FindObjectsSortMode.None);

        for (int i = 0; i < layers.Length; i++)
        {
            if (layers[i] != null && layers[i].isActiveAndEnabled)
                layers[i].RequestRecenter(-1);
        }
    }
}
