/*
 * Runs the upgrade shop panel between runs. On first show it creates one row per known upgrade
 * that the database defines, then keeps coin text and rows current through the wallet's change
 * event and language changes. Showing and hiding the panel also toggles the gameplay HUD, the menu
 * ship preview and the music. A purchase spends coins, saves the new level and pushes it into
 * every ShipBuildAndApply in the scene, followed by a full refresh. The play button sets
 * startingRun, which blocks purchases, downgrades and further clicks while the preview launch
 * plays and the run starts.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UpgradeShopUI : MonoBehaviour
{
    [Header("Data")]
    [SerializeField] private ShipUpgradeDatabaseSO upgradeDb;

    [Header("UI")]
    [SerializeField] private TMP_Text titleText;
    [SerializeField] private TMP_Text coinsText;
    [SerializeField] private Button playButton;
    [SerializeField] private TMP_Text playButtonText;

    [Header("Player preview")]
    [SerializeField] private MenuPlayerPreview menuPlayerPreview;

    /// <summary>
    /// Objects switched off while the shop is open and switched back on when it closes or a run
    /// starts.
    /// </summary>
    [Tooltip("Сюда закинь игровые HUD-объекты: HP bar, ultimate bar, energy bar, gameplay buttons и т.д.")]
    [SerializeField] private GameObject[] gameplayHudObjects;

    [Header("Debug downgrade")]
    [SerializeField] private Toggle debugDowngradeToggle;

    [Tooltip("Необязательно. Если есть отдельная надпись/панель Debug, можно закинуть сюда.")]
    [SerializeField] private GameObject debugDowngradeRoot;

    [Header("Items list")]
    [SerializeField] private Transform itemsParent;
    [SerializeField] private UpgradeShopItemUI itemPrefab;

    [Header("Gameplay HUD visibility")]
    [SerializeField] private bool hideGameplayHudWhileShopOpen = true;

    /// <summary>
    /// Rows created once by BuildItemsIfNeeded; a non-empty list means the rows already exist.
    /// </summary>
    private readonly List<UpgradeShopItemUI> spawned = new();
    private CurrencyWallet wallet;
    /// <summary>
    /// Guards against adding HandleCoinsChanged to the wallet event more than once.
    /// </summary>
    private bool walletSubscribed;
    private string currentReason = "Welcome";
    /// <summary>
    /// Set when Play is accepted; it stays set until the run starts and blocks buying, downgrading
    /// and further Play clicks.
    /// </summary>
    private bool startingRun;

    public bool DebugDowngradeEnabled
    {
        get
        {
            if (debugDowngradeToggle == null) return false;
            return debugDowngradeToggle.isOn;
        }
    }

    private void Awake()
    {
        // This lookup skips inactive objects; ResolveWalletAndSubscribe later retries including
        // inactive ones.
        wallet = FindFirstObjectByType<CurrencyWallet>();

        if (playButton != null)
        {
            // Removing before adding keeps exactly one registration if Awake runs on an already
            // wired button.
            playButton.onClick.RemoveListener(OnPlayClicked);
            playButton.onClick.AddListener(OnPlayClicked);

            if (playButtonText == null)
                playButtonText = playButton.GetComponentInChildren<TMP_Text>(true);
        }

        if (debugDowngradeToggle != null)
        {
            debugDowngradeToggle.onValueChanged.RemoveListener(OnDebugDowngradeToggleChanged);
            debugDowngradeToggle.onValueChanged.AddListener(OnDebugDowngradeToggleChanged);
        }

        // Static event, so it is removed in OnDestroy rather than OnDisable to keep language
        // updates while the panel object exists.
        LocalizationManager.LanguageChanged += OnLanguageChanged;

        BuildItemsIfNeeded();

        if (menuPlayerPreview != null)
            menuPlayerPreview.HidePreview();

        UpdateDebugDowngradeVisibility();
        // Deactivates without touching music, HUD or preview, unlike Hide.
        HidePanelOnly();
    }

    private void OnEnable()
    {
        ResolveWalletAndSubscribe();
        RefreshCoins();
    }

    private void OnDisable()
    {
        UnsubscribeFromWallet();
    }

    private void OnDestroy()
    {
        UnsubscribeFromWallet();
        LocalizationManager.LanguageChanged -= OnLanguageChanged;
    }

    private void OnLanguageChanged()
    {
        // A hidden panel skips the refresh; Show calls RefreshAll anyway.
        if (!gameObject.activeInHierarchy) return;

        RefreshAll();
    }

    public void Show(string reason)
    {
        startingRun = false;
        currentReason = reason;

        // Resolved before activation so coins are correct; the subscribed flag keeps OnEnable from
        // adding a second handler.
        ResolveWalletAndSubscribe();

        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayMusic(GameMusicType.Menu, 0.35f);

        gameObject.SetActive(true);

        if (hideGameplayHudWhileShopOpen)
            SetGameplayHudVisible(false);

        BuildItemsIfNeeded();

        if (menuPlayerPreview != null)
            menuPlayerPreview.ShowPreview();

        RefreshAll();
    }

    public void Hide()
    {
        if (menuPlayerPreview != null)
            menuPlayerPreview.HidePreview();

        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayMusic(GameMusicType.Level, 0.35f);

        if (hideGameplayHudWhileShopOpen)
            SetGameplayHudVisible(true);

        gameObject.SetActive(false);
    }


    private void HidePanelOnly()
    {
        gameObject.SetActive(false);
    }

    private void BuildItemsIfNeeded()
    {
        if (upgradeDb == null) return;
        if (itemPrefab == null) return;
        if (itemsParent == null) return;

        // Rows are built once; later calls return immediately.
        if (spawned.Count > 0) return;

        var list = new ShipUpgradeId[]
        {
            ShipUpgradeId.Hull,
            ShipUpgradeId.Gun,
            ShipUpgradeId.Engine,
            ShipUpgradeId.Reactor,
            ShipUpgradeId.AutoRepair,
            ShipUpgradeId.ArmorPierce
        };

        // Rows appear in this fixed order, and an id the database does not define is skipped
        // without a row.
        foreach (var id in list)
        {
            var def = upgradeDb.Get(id);
            if (def == null) continue;

            var item = Instantiate(itemPrefab, itemsParent);
            item.Bind(def, this);
            spawned.Add(item);
        }
    }

    public void RefreshAll()
    {
        RefreshTitle();
        RefreshCoins();
        RefreshPlayButtonState();
        UpdateDebugDowngradeVisibility();

        for (int i = 0; i < spawned.Count; i++)
            spawned[i].Refresh();

        if (menuPlayerPreview != null)
            menuPlayerPreview.RefreshFromSave();
    }

    private void RefreshPlayButtonState()
    {
        bool demoCompleted = GameFlowManager.IsDemoCompleted;

        if (playButton != null)
            playButton.interactable = !demoCompleted && !startingRun;

        // The button label is replaced only after the demo is completed; otherwise its existing
        // text stays.
        if (demoCompleted && playButtonText != null)
        {
            playButtonText.text = RunContractLocalization.Resolve(
                "shop.demo_completed_button",
                "ДЕМО ПРОЙДЕНА",
                "DEMO COMPLETED");
        }
    }

    private void RefreshTitle()
    {
        if (titleText == null) return;

        string baseTitle = LocalizationManager.T("SHOP_TITLE", "UPGRADES");
        _ = GetLocalizedReason(currentReason);

        titleText.text = baseTitle ?? "";
    }

    private void RefreshCoins()
    {
        if (coinsText == null) return;

        if (wallet == null)
            ResolveWalletAndSubscribe();

        if (wallet == null)
        {
            // With no wallet found the coin text shows 0 instead of staying stale.
            coinsText.text = LocalizationManager.Format("SHOP_COINS", "Coins: {0}", 0);
            return;
        }

        coinsText.text = LocalizationManager.Format("SHOP_COINS", "Coins: {0}", wallet.Coins);
    }

    private void ResolveWalletAndSubscribe()
    {
        // Includes inactive objects so a wallet on a disabled GameObject is still found.
        if (wallet == null)
            wallet = FindFirstObjectByType<CurrencyWallet>(FindObjectsInactive.Include);

        if (wallet == null || walletSubscribed)
            return;

        wallet.OnCoinsChanged += HandleCoinsChanged;
        walletSubscribed = true;
    }

    private void UnsubscribeFromWallet()
    {
        if (!walletSubscribed)
            return;

        // The wallet reference is kept; only the flag is cleared, so the next enable subscribes
        // again.
        if (wallet != null)
            wallet.OnCoinsChanged -= HandleCoinsChanged;

        walletSubscribed = false;
    }

    private void HandleCoinsChanged(int newValue)
    {
        // Uses the value passed by the event rather than reading the wallet again.
        if (coinsText != null)
        {
            coinsText.text = LocalizationManager.Format(
                "SHOP_COINS",
                "Coins: {0}",
                newValue);
        }

        for (int i = 0; i < spawned.Count; i++)
        {
            // Rows are refreshed too, since affordability depends on the coin count.
            if (spawned[i] != null)
                spawned[i].Refresh();
        }
    }

    private string GetLocalizedReason(string reason)
    {
        // Null or empty reasons become an empty string; the two known English reasons map to
        // localization keys with the raw text as fallback, and any other reason is returned as is.
        if (string.IsNullOrEmpty(reason))
            return "";

        switch (reason)
        {
            case "Player died":
                return LocalizationManager.T("SHOP_REASON_PLAYER_DIED", reason);

            case "Level completed":
                return LocalizationManager.T("SHOP_REASON_LEVEL_COMPLETED", reason);

            default:
                return reason;
        }
    }

    public bool TryBuy(ShipUpgradeDefinitionSO def)
    {
        if (startingRun)
            return false;


        if (def == null) return false;

        // Example: saved level 2 with maxLevel 3 buys level 3 at GetCostForLevel(3); at level 3 it
        // returns false before the wallet is touched.
        int currentLevel = ShipUpgradeSave.LoadLevel(def.id);
        if (currentLevel >= def.maxLevel)
            return false;

        int nextLevel = currentLevel + 1;
        int cost = def.GetCostForLevel(nextLevel);

        if (wallet == null)
            ResolveWalletAndSubscribe();

        if (wallet == null)
            return false;

        // Coins are spent before the level is saved, so a failed spend leaves the level unchanged
        // and only plays the not-enough-coins sound.
        if (!wallet.Spend(cost))
        {
            if (GameAudioManager.I != null)
                GameAudioManager.I.PlayUINotEnoughCoins();
            return false;
        }

        SetUpgradeLevel(def.id, nextLevel);

        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayUIUpgradePurchase();

        RefreshAll();
        return true;
    }

    public bool TryDowngrade(ShipUpgradeDefinitionSO def)
    {
        if (startingRun)
            return false;

        if (def == null) return false;
        // Downgrades work only while the debug toggle is on, and no coins are returned to the
        // wallet.
        if (!DebugDowngradeEnabled) return false;

        int currentLevel = ShipUpgradeSave.LoadLevel(def.id);
        if (currentLevel <= 0) return false;

        int previousLevel = currentLevel - 1;

        SetUpgradeLevel(def.id, previousLevel);

        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayUIButtonClick();

        RefreshAll();
        return true;
    }

    private void SetUpgradeLevel(ShipUpgradeId id, int level)
    {
        // Negative levels are stored as 0.
        level = Mathf.Max(0, level);

        ShipUpgradeSave.SaveLevel(id, level);
        // The level is saved first, then applied to ships already in the scene so they rebuild
        // without a reload.
        ApplyUpgradeLevelToAllExistingShips(id, level);
    }

    private void ApplyUpgradeLevelToAllExistingShips(ShipUpgradeId id, int level)
    {
        // The true argument includes inactive builders, so disabled ships also receive the new
        // level.
        var allBuilders = FindObjectsOfType<ShipBuildAndApply>(true);

        foreach (var builder in allBuilders)
        {
            if (builder == null)
                continue;

            builder.State.SetLevel(id, level);
            builder.RebuildAndApply();
        }
    }

    private void OnDebugDowngradeToggleChanged(bool value)
    {
        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayUIButtonClick();

        UpdateDebugDowngradeVisibility();
        // A full refresh follows so every row picks up the changed toggle state.
        RefreshAll();
    }

    private void UpdateDebugDowngradeVisibility()
    {
        if (debugDowngradeRoot != null)
            debugDowngradeRoot.SetActive(DebugDowngradeEnabled);
    }

    private void SetGameplayHudVisible(bool visible)
    {
        if (gameplayHudObjects == null)
            return;

        for (int i = 0; i < gameplayHudObjects.Length; i++)
        {
            if (gameplayHudObjects[i] != null)
                gameplayHudObjects[i].SetActive(visible);
        }
    }

    private void OnPlayClicked()
    {
        if (startingRun || GameFlowManager.IsDemoCompleted)
        {
            RefreshPlayButtonState();
            return;
        }

        // Set before the launch animation so clicks and purchases made while it plays are
        // rejected.
        startingRun = true;

        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayUIButtonClick();

        if (playButton != null)
            playButton.interactable = false;

        if (menuPlayerPreview != null)
        {
            // With a preview present, the run starts from the preview's callback; without one it
            // starts right away.
            menuPlayerPreview.PlayLaunchFlyOut(StartRunAfterPreviewLaunch);
            return;
        }

        StartRunAfterPreviewLaunch();
    }

    /// <summary>
    /// Restores the HUD and level music itself instead of calling Hide, then hands control to
    /// GameFlowManager to begin the run.
    /// </summary>
    private void StartRunAfterPreviewLaunch()
    {
        if (hideGameplayHudWhileShopOpen)
            SetGameplayHudVisible(true);

        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayMusic(GameMusicType.Level, 0.35f);

        GameFlowManager.Instance.StartRun();
    }
}
