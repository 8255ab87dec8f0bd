/*
 * Builds scene 0 in code and registers that builder with EngineHost for loads and reloads.
 * Register loads Data and builds the prefabs, and only then registers Build. Start then asks
 * EngineHost to load scene 0. Build creates every root through Root, which leaves it inactive and
 * records it in a list. It adds and wires each root's components, builds the level and the whole
 * canvas under the inactive Canvas root, and activates the roots in list order at the end.
 * BuildCanvas builds the HUD, the shop, the result and pause panels, and the archive, and passes
 * the objects they share between those builders.
 */
using System.Collections.Generic;
using Cinemachine;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Scene 0 in code: what the scene file would hold. Every root is built inactive, its components
/// added and their references wired, then the roots are activated in order so each Awake sees its
/// wiring (managers first, in their execution order, as Unity would run their Awake). The level
/// objects from Gameplay.BuildScene activate themselves as they are built; nothing in their Awake
/// needs the managers.
/// </summary>
public static class SceneBuilder
{
    /// <summary>Loads the assets, builds the prefabs and registers scene 0 for loads and reloads.</summary>
    public static void Register()
    {
        // Data loads first because Build and the canvas builders wire Data's databases and balance
        // assets into their components.
        Data.Load();
        Gameplay.BuildPrefabs();
        UiPrefabs.Build();
        // Build is passed as a method, so every load of scene 0, including a reload, builds a
        // fresh set of objects.
        EngineHost.RegisterScene(0, Build);
    }

    /// <summary>Loads scene 0, as the player start would.</summary>
    public static void Start()
    {
        EngineHost.LoadScene(0);
    }

    private static void Build()
    {
        // The order in which roots are added here is the order in which they are activated at the
        // end of Build.
        List<GameObject> roots = new List<GameObject>();

        GameAudioManager audio = Root("GameAudioManager", roots).AddComponent<GameAudioManager>();
        Art.FillClips(audio);
        // Debug hotkeys are switched on for the audio manager in this scene.
        Wire.Set(audio, "debugHotkeys", true);
        Root("LocalizationManager", roots).AddComponent<LocalizationManager>();
        Root("MetaProgressionManager", roots).AddComponent<MetaProgressionManager>();

        ThreatArchiveManager archive = Root("ThreatArchiveManager", roots).AddComponent<ThreatArchiveManager>();
        Wire.Set(archive, "database", Data.ThreatArchiveDatabase);

        AchievementManager achievements = Root("AchievementManager", roots).AddComponent<AchievementManager>();
        Wire.Set(achievements, "database", Data.AchievementDatabase);
        // The achievement manager and the contract manager both receive the same reward balance
        // asset.
        Wire.Set(achievements, "rewardBalance", Data.RewardBalance);

        RunContractManager contracts = Root("RunContractManager", roots).AddComponent<RunContractManager>();
        Wire.Set(contracts, "database", Data.ContractDatabase);
        Wire.Set(contracts, "rewardBalance", Data.RewardBalance);

        Root("CurrencyWallet", roots).AddComponent<CurrencyWallet>();
        Root("MetaProgressDebug", roots).AddComponent<MetaProgressDebug>();
        Root("MobileGameplayInput", roots).AddComponent<MobileGameplayInput>();

        GameObject mainCamera = Root("Main Camera", roots);
        // The camera sits at z −10, behind the 2D plane at z 0, so the level is in front of it.
        mainCamera.tag = "MainCamera";
        mainCamera.transform.position = new Vector3(0f, 0f, -10f);
        Camera camera = mainCamera.AddComponent<Camera>();

        // menuTarget is used both as the virtual camera's Follow and LookAt and as
        // GameFlowManager's cameraFollowTarget.
        Transform menuTarget = Root("CameraMenuTarget", roots).transform;
        // The scene frames the ship left of centre, the camera ahead of it, where the enemies hold
        // their slots (ShooterController anchors to the camera's right edge).
        Root("CameraFollowProxy", roots).AddComponent<CameraFollowProxy2D>().followOffset = new Vector2(3f, 0f);

        GameObject vcamObject = Root("CM vcam1", roots);
        CinemachineVirtualCamera vcam = vcamObject.AddComponent<CinemachineVirtualCamera>();
        // The noise and hit shake components sit on the same object as the virtual camera.
        vcamObject.AddComponent<CinemachineBasicMultiChannelPerlin>();
        vcamObject.AddComponent<CinemachineHitShake2D>();
        vcam.Follow = menuTarget;
        vcam.LookAt = menuTarget;

        // The level is built at this point so that its spawn point can be wired into
        // GameFlowManager below.
        Transform spawnPoint = Gameplay.BuildScene();

        MenuPlayerPreview preview = Root("MenuPlayerPreview", roots).AddComponent<MenuPlayerPreview>();
        // The menu preview and GameFlowManager both receive the same ship prefab. The preview also
        // gets the camera created above.
        Wire.Set(preview, "playerPrefab", Gameplay.ShipPrefab);
        Wire.Set(preview, "previewCamera", camera);

        GameFlowManager flow = Root("GameFlowManager", roots).AddComponent<GameFlowManager>();
        Wire.Set(flow, "playerPrefab", Gameplay.ShipPrefab);
        Wire.Set(flow, "playerSpawnPoint", spawnPoint);
        Wire.Set(flow, "cameraFollowTarget", menuTarget);

        // The Canvas root is created with ui set to true, so it has a RectTransform. The whole UI
        // is built under it while it is still inactive.
        BuildCanvas(Root("Canvas", roots, true).transform, preview);

        // Roots are activated in list order: the managers, then the camera objects, the preview,
        // GameFlowManager and, last, the Canvas.
        foreach (GameObject root in roots)
        {
            root.SetActive(true);
        }
    }

    /// <summary>An inactive root object; UI roots carry a RectTransform.</summary>
    private static GameObject Root(string name, List<GameObject> roots, bool ui = false)
    {
        // UI roots come from CreateUIObject so they have a RectTransform; other roots are plain
        // GameObjects.
        GameObject go = ui ? EngineHost.CreateUIObject(name) : new GameObject(name);
        // The root is deactivated before any component is added, so no Awake runs until the loop
        // at the end of Build.
        go.SetActive(false);
        roots.Add(go);
        return go;
    }

    private static void BuildCanvas(Transform canvas, MenuPlayerPreview preview)
    {
        // The HUD is built first. It returns the pause button for BuildPause and the list of
        // gameplay HUD objects that the shop receives.
        List<GameObject> gameplayHud = BuildHud(Ui.Obj("HUD", canvas).transform, out Button pauseButton);

        GameObject debugHud = Ui.Obj("ShipHudDebug", canvas);
        Ui.Text("ShipHudDebugText", debugHud.transform);
        ShipHudDebugUI shipHud = debugHud.AddComponent<ShipHudDebugUI>();
        Wire.Set(shipHud, "baseStats", Data.BaseStats);
        Wire.Set(shipHud, "upgradeDb", Data.UpgradeDatabase);

        GameObject shopPanel = Ui.Obj("ShopPanel", canvas);
        GameObject resultPanel = Ui.Obj("ResultPanel", canvas);
        GameObject pausePanel = Ui.Obj("PausePanel", canvas);
        GameObject archivePanel = Ui.Obj("ArchivePanel", canvas);

        // The archive must be built before the shop, because BuildShop hooks its archive button to
        // this ThreatArchiveUI and fills its badge fields.
        ThreatArchiveUI archiveUI = BuildArchive(archivePanel);
        BuildShop(shopPanel, preview, gameplayHud, archiveUI);
        BuildResult(resultPanel);
        BuildPause(pausePanel, pauseButton);
    }

    private static List<GameObject> BuildHud(Transform hud, out Button pauseButton)
    {
        GameObject bars = Ui.Obj("CombatBars", hud);
        Image hpFill = Ui.Fill("HPFill", Ui.Obj("HPBar", bars.transform).transform);
        GameObject ultimateBar = Ui.Obj("UltimateBar", bars.transform);
        Image ultimateFill = Ui.Fill("UltimateFill", ultimateBar.transform);
        PlayerCombatBarsUI combatBars = bars.AddComponent<PlayerCombatBarsUI>();
        Wire.Set(combatBars, "hpFill", hpFill);
        Wire.Set(combatBars, "ultimateFill", ultimateFill);
        // The combat bars get the ultimate bar's root object as well as its fill image.
        Wire.Set(combatBars, "ultimateBarRoot", ultimateBar);

        GameObject energy = Ui.Obj("EnergyBar", hud);
        Image energyFill = Ui.Fill("EnergyFill", energy.transform);
        TMP_Text energyText = Ui.Text("EnergyText", energy.transform);
        EnergyBarUI energyBar = energy.AddComponent<EnergyBarUI>();
        Wire.Set(energyBar, "fillImage", energyFill);
        Wire.Set(energyBar, "valueText", energyText);

        GameObject contract = Ui.Obj("ContractHud", hud);
        GameObject contractPanel = Ui.Obj("ContractPanel", contract.transform);
        GameObject normal = Ui.Obj("ContractNormal", contractPanel.transform);
        GameObject completed = Ui.Obj("ContractCompleted", contractPanel.transform);
        RunContractHudUI contractHud = contract.AddComponent<RunContractHudUI>();
        Wire.Set(contractHud, "root", contractPanel);
        Wire.Set(contractHud, "normalRoot", normal);
        Wire.Set(contractHud, "titleText", Ui.Text("ContractTitle", normal.transform));
        Wire.Set(contractHud, "objectiveText", Ui.Text("ContractObjective", normal.transform));
        Wire.Set(contractHud, "progressText", Ui.Text("ContractProgress", normal.transform));
        Wire.Set(contractHud, "completedRoot", completed);
        Wire.Set(contractHud, "completedText", Ui.Text("ContractCompletedText", completed.transform));
        Wire.Set(contractHud, "completedRewardText", Ui.Text("ContractRewardText", completed.transform));

        pauseButton = Ui.Button("PauseButton", hud);

        GameObject mobile = Ui.Obj("MobileControls", hud);
        // The up button keeps MobileHoldButton's default direction; only the down button has its
        // direction set.
        Ui.Button("MoveUpButton", mobile.transform).gameObject.AddComponent<MobileHoldButton>();
        MobileHoldButton down = Ui.Button("MoveDownButton", mobile.transform).gameObject.AddComponent<MobileHoldButton>();
        Wire.Set(down, "direction", MobileHoldButton.HoldDirection.Down);
        Ui.Button("UltimateButton", mobile.transform).gameObject.AddComponent<MobileUltimateButton>();

        // Only the combat bars, the energy bar and the mobile controls are returned. The contract
        // HUD and the pause button are not in the list the shop receives.
        return new List<GameObject> { bars, energy, mobile };
    }

    private static void BuildShop(GameObject shop, MenuPlayerPreview preview, List<GameObject> gameplayHud, ThreatArchiveUI archiveUI)
    {
        Transform t = shop.transform;
        TMP_Text title = Ui.Text("ShopTitle", t);
        TMP_Text coins = Ui.Text("CoinsText", t);
        GameObject items = Ui.Obj("Items", t);
        Button play = Ui.Button("PlayButton", t, "PLAY");
        Toggle debugToggle = Ui.Obj("DebugDowngradeToggle", t).AddComponent<Toggle>();
        // The debug label is the object given to the shop as debugDowngradeRoot, separate from the
        // toggle itself.
        GameObject debugRoot = Ui.Text("DebugDowngradeLabel", t, "DEBUG DOWNGRADE").gameObject;

        Button archiveButton = Ui.Button("ArchiveButton", t);
        Ui.Localized("ArchiveButtonText", archiveButton.transform, "archive.ui.title", "THREAT ARCHIVE");
        // Clicking the archive button calls OpenArchive on the ThreatArchiveUI built earlier.
        archiveButton.onClick.AddListener(archiveUI.OpenArchive);
        GameObject archiveNewBadge = Ui.Obj("ArchiveNewBadge", archiveButton.transform);
        TMP_Text archiveNewCount = Ui.Text("ArchiveNewBadgeCount", archiveNewBadge.transform);
        Wire.Set(archiveUI, "menuNewBadgeRoot", archiveNewBadge);
        Wire.Set(archiveUI, "menuNewBadgeCountText", archiveNewCount);

        GameObject badgesObject = Ui.Obj("MenuBadges", t);
        GameObject achievementsBadge = Ui.Obj("AchievementsBadge", badgesObject.transform);
        GameObject archiveBadge = Ui.Obj("ArchiveBadge", badgesObject.transform);
        MetaMenuBadgesUI badges = badgesObject.AddComponent<MetaMenuBadgesUI>();
        Wire.Set(badges, "showCounts", true);
        Wire.Set(badges, "achievementsBadgeRoot", achievementsBadge);
        Wire.Set(badges, "achievementsBadgeCountText", Ui.Text("AchievementsBadgeCount", achievementsBadge.transform));
        Wire.Set(badges, "archiveBadgeRoot", archiveBadge);
        Wire.Set(badges, "archiveBadgeCountText", Ui.Text("ArchiveBadgeCount", archiveBadge.transform));

        Button language = Ui.Button("LanguageButton", t, "EN");
        LanguageSwitchButton languageSwitch = language.gameObject.AddComponent<LanguageSwitchButton>();
        Wire.Set(languageSwitch, "button", language);
        // Ui.Label finds the "LanguageButtonText" child that Ui.Button created for the "EN" label.
        Wire.Set(languageSwitch, "labelText", Ui.Label(language));

        // The type string is used twice: as the toggle's toggleType and as the sprite name prefix.
        // "Music" gives the sprites "MusicOn" and "MusicOff".
        AudioToggle("MusicToggleButton", t, "Music");
        AudioToggle("SoundsToggleButton", t, "Sounds");

        Button quit = Ui.Button("QuitButton", t, "QUIT");
        // QuitGameButton sits on the button's own object and is given that same button.
        Wire.Set(quit.gameObject.AddComponent<QuitGameButton>(), "quitButton", quit);

        UpgradeShopUI shopUI = shop.AddComponent<UpgradeShopUI>();
        Wire.Set(shopUI, "upgradeDb", Data.UpgradeDatabase);
        Wire.Set(shopUI, "titleText", title);
        Wire.Set(shopUI, "coinsText", coins);
        Wire.Set(shopUI, "playButton", play);
        Wire.Set(shopUI, "playButtonText", Ui.Label(play));
        Wire.Set(shopUI, "menuPlayerPreview", preview);
        // The list is handed over as an array, so later changes to the list do not reach the
        // shop's field.
        Wire.Set(shopUI, "gameplayHudObjects", gameplayHud.ToArray());
        Wire.Set(shopUI, "debugDowngradeToggle", debugToggle);
        Wire.Set(shopUI, "debugDowngradeRoot", debugRoot);
        Wire.Set(shopUI, "itemsParent", items.transform);
        // Shop items use the item prefab from UiPrefabs under the Items object, so UiPrefabs.Build
        // has to run before Build.
        Wire.Set(shopUI, "itemPrefab", UiPrefabs.ShopItem);
    }

    private static void AudioToggle(string name, Transform parent, string type)
    {
        // An empty string is not null, so Ui.Button still creates a label child, and Ui.Label then
        // finds it.
        Button button = Ui.Button(name, parent, "");
        GameObject icon = Ui.Obj(name + "Icon", button.transform);
        AudioToggleButtonUI toggle = button.gameObject.AddComponent<AudioToggleButtonUI>();
        Wire.Set(toggle, "toggleType", type);
        Wire.Set(toggle, "button", button);
        Wire.Set(toggle, "label", Ui.Label(button));
        Wire.Set(toggle, "icon", icon.AddComponent<Image>());
        Wire.Set(toggle, "onSprite", Art.Sprite(type + "On"));
        Wire.Set(toggle, "offSprite", Art.Sprite(type + "Off"));
    }

    private static void BuildResult(GameObject panel)
    {
        // The result panel has no dimmer button and does not close on a dimmer click. All content
        // goes into the returned window.
        Transform window = Ui.Panel(panel, "Result", false, false);
        RunResultPanelUI result = panel.AddComponent<RunResultPanelUI>();
        Wire.Set(result, "titleText", Ui.Text("ResultTitle", window));
        Wire.Set(result, "progressText", Ui.Text("ResultProgress", window));
        Wire.Set(result, "scrapText", Ui.Text("ResultScrap", window));
        GameObject contract = Ui.Obj("ResultContract", window);
        Wire.Set(result, "contractResultRoot", contract);
        Wire.Set(result, "contractResultText", Ui.Text("ResultContractText", contract.transform));
        Wire.Set(result, "totalScrapText", Ui.Text("ResultTotalScrap", window));
        Wire.Set(result, "progressFill", Ui.Fill("ResultProgressFill", Ui.Obj("ResultProgressBar", window).transform));
        // The empty label creates a label child, which is passed on as continueButtonText.
        Button continueButton = Ui.Button("ResultContinueButton", window, "");
        Wire.Set(result, "continueButton", continueButton);
        Wire.Set(result, "continueButtonText", Ui.Label(continueButton));
    }

    private static void BuildPause(GameObject panel, Button pauseButton)
    {
        Transform window = Ui.Panel(panel, "Pause", false, false);
        Ui.Text("PauseTitle", window, "PAUSE");
        Button continueButton = Ui.Button("ContinueButton", window, "CONTINUE");
        Button exitButton = Ui.Button("ExitToMenuButton", window);
        // The exit label follows the "run_result.to_menu" key and shows "TO MENU" as its starting
        // text.
        Ui.Localized("ExitToMenuButtonText", exitButton.transform, "run_result.to_menu", "TO MENU");
        PauseMenuController pause = panel.AddComponent<PauseMenuController>();
        Wire.Set(pause, "pauseButton", pauseButton);
        Wire.Set(pause, "continueButton", continueButton);
        Wire.Set(pause, "exitToMenuButton", exitButton);
    }

    private static ThreatArchiveUI BuildArchive(GameObject panel)
    {
        // Only the archive panel gets a dimmer button and closes when the dimmer is clicked.
        Transform window = Ui.Panel(panel, "Archive", true, true);
        ThreatArchiveUI archive = panel.AddComponent<ThreatArchiveUI>();
        Wire.Set(archive, "closeButton", Ui.Button("ArchiveCloseButton", window, "X"));
        Wire.Set(archive, "titleText", Ui.Text("ArchiveTitle", window));
        Wire.Set(archive, "detectedCountText", Ui.Text("ArchiveDetectedCount", window));
        Wire.Set(archive, "analyzedCountText", Ui.Text("ArchiveAnalyzedCount", window));
        Wire.Set(archive, "contentRoot", (RectTransform)Ui.Obj("ArchiveContent", window).transform);
        Wire.Set(archive, "entryPrefab", UiPrefabs.ArchiveEntry);

        // The panel's events call the archive's handlers, as the scene's persistent listeners would.
        StarbornUIPanel animated = panel.GetComponent<StarbornUIPanel>();
        UnityEvent opened = new UnityEvent();
        opened.AddListener(archive.HandlePanelOpened);
        UnityEvent closed = new UnityEvent();
        closed.AddListener(archive.HandlePanelClosed);
        Wire.Set(animated, "onOpened", opened);
        // Each event is a new UnityEvent with one listener. It is passed in place of the panel's
        // own onOpened and onClosed fields.
        Wire.Set(animated, "onClosed", closed);
        return archive;
    }
}
