using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Jobs 35-38: language, audio, camera and visuals, and the developer's debug commands.</summary>
public class SettingsJobTests : FlowSceneTest
{
    // Job 35
    [Fact]
    public void Job35_LanguageButtonSwitchesToRussianSavesItAndTheNextStartKeepsIt()
    {
        // The system language is English; the button names the language it switches to.
        Assert.Equal("RU", Shown("LanguageButtonText"));
        Assert.Equal("THREAT ARCHIVE", Shown("ArchiveButtonText"));

        Run("click LanguageButton");
        Assert.Equal("EN", Shown("LanguageButtonText"));
        Assert.Equal("АРХИВ УГРОЗ", Shown("ArchiveButtonText"));
        Assert.Equal("ru", PlayerPrefs.GetString("STARBORN_BREAKER_LANGUAGE", ""));

        Restart();
        Assert.Equal("АРХИВ УГРОЗ", Shown("ArchiveButtonText"));
        Assert.Equal("EN", Shown("LanguageButtonText"));
    }

    // Job 36
    [Fact]
    public void Job36_MuteTogglesAreSavedAndTheMusicFollowsTheShopIntoTheLevel()
    {
        AudioSource music = GameAudioManager.I.transform.Find("GeneratedAudioSources/MusicSource").GetComponent<AudioSource>();
        Assert.Equal("musicMenu", music.clip.name);
        Assert.True(music.isPlaying);
        Assert.Equal("0.85", Run("call GameAudioManager.GetSfxVolumeMultiplier"));

        // A loop made silent waits for SetOn, and a switcher without a panel keeps the music it
        // was told to play.
        GameAudioLoop loop = GameAudioManager.I.CreateLoop(null, music.clip, 0.5f, playOnStart: false);
        GameAudioPanelMusicSwitcher switcher = Make<GameAudioPanelMusicSwitcher>();
        Run("wait 0.1");
        loop.SetOn(true);
        Assert.True(loop != null && loop.GetComponent<AudioSource>().isPlaying);
        switcher.NotifyPanelOpened();
        Run("wait 1");
        Assert.Equal("musicMenu", music.clip.name);
        Object.Destroy(switcher.gameObject);

        Run("click MusicToggleButton");
        Run("click SoundsToggleButton");
        Assert.Equal("Music: OFF", Shown("MusicToggleButtonText"));
        Assert.Equal("Sounds: OFF", Shown("SoundsToggleButtonText"));
        Assert.Equal(1, PlayerPrefs.GetInt("SB_AUDIO_MUSIC_MUTED", 0));
        Assert.Equal(1, PlayerPrefs.GetInt("SB_AUDIO_SFX_MUTED", 0));
        Assert.Equal("0", Run("call GameAudioManager.GetSfxVolumeMultiplier"));
        Assert.Equal(0f, music.volume);

        StartRun();
        Run("wait 1");
        Assert.Equal("musicLevel", music.clip.name);
        Assert.Equal(0f, music.volume);

        Restart();
        Assert.Equal("Music: OFF", Shown("MusicToggleButtonText"));
        Assert.Equal("Sounds: OFF", Shown("SoundsToggleButtonText"));
    }

    // Job 37
    [Fact]
    public void Job37_CameraFramesTheShipParallaxPausesWithTheGameAndBoughtGunLevelsShowOnTheShip()
    {
        Run("call CurrencyWallet.Add10000");
        Run("click BuyButton 2");
        Run("click BuyButton 2");
        StartRun();
        Transform ship = LevelDirector.Instance.GameplayPlayer;
        Transform view = Camera.main.transform;
        CameraFollowProxy2D proxy = Find<CameraFollowProxy2D>();

        // Gun level 2 shows the second gun in place of the stock one.
        Assert.Equal(new[] { false, false, true }, new[] { "Gun_Stock", "Gun_Lv1", "Gun_Lv2" }
            .Select(slot => ship.Find("VisualRoot/" + slot).gameObject.activeSelf));

        // Open area: the camera keeps its height and its offset ahead of the ship, and the ship
        // stays inside the view when it climbs.
        Run("axis 1");
        Run("wait 2");
        Assert.Equal(ship.position.x + proxy.followOffset.x, view.position.x, 1);
        Assert.Equal(proxy.FixedY, view.position.y, 2);
        Assert.InRange(ship.position.y, 3f, view.position.y + 5f);

        // Cave mode: the camera follows the ship's height.
        Run("axis 0");
        Run("call CameraFollowProxy2D.EnterCaveMode");
        Run("wait 1.5");
        Assert.Equal(ship.position.y, view.position.y, 1);

        // Pause stops every parallax layer; continuing lets them scroll again.
        ParallaxLayer2D[] layers = Object.FindObjectsOfType<ParallaxLayer2D>(false);
        Run("key Escape");
        Run("wait 0.1");
        Vector3 tile = layers[0].tile1.position;
        Run("wait 0.5");
        Assert.All(layers, layer => Assert.True(layer.IsPaused));
        Assert.Equal(tile, layers[0].tile1.position);
        Run("click ContinueButton");
        Run("wait 0.5");
        Assert.All(layers, layer => Assert.False(layer.IsPaused));
        Assert.NotEqual(tile, layers[0].tile1.position);

        // A flipbook started with Play and no Restart still moves on to its next frame.
        GameObject flipbookObject = new GameObject("Flipbook");
        flipbookObject.SetActive(false);
        SpriteRenderer frameRenderer = flipbookObject.AddComponent<SpriteRenderer>();
        SpriteFlipbookLoop flipbook = flipbookObject.AddComponent<SpriteFlipbookLoop>();
        Sprite[] frames = { TestKit.BlankSprite(), TestKit.BlankSprite() };
        Wire.Set(flipbook, "frames", frames);
        Wire.Set(flipbook, "playOnEnable", false);
        flipbookObject.SetActive(true);
        flipbook.Play();
        Run("wait 0.1");
        Assert.Same(frames[1], frameRenderer.sprite);

        // A decal spawned on an enemy without a damage layer goes when the damage is cleared.
        GameObject enemy = new GameObject("Enemy");
        enemy.SetActive(false);
        EnemyDamageVisuals damage = enemy.AddComponent<EnemyDamageVisuals>();
        Wire.Set(damage, "usePreplacedDecals", false);
        Wire.Set(damage, "damageSlots", new[] { new GameObject("Slot").transform });
        Wire.Set(damage, "lightDecals", frames);
        enemy.SetActive(true);
        damage.ApplyByHp(5f, 10f);
        Assert.NotNull(enemy.transform.Find("DamageDecal"));
        damage.ClearDamage();
        Run("wait 0.05");
        Assert.Null(enemy.transform.Find("DamageDecal"));
    }

    // Job 38
    [Fact]
    public void Job38_MetaAndContractDebugMenuItemsDoWhatTheyName()
    {
        Run("call MetaProgressDebug.AddOneDroneKill");
        Assert.Equal("1", Shown("ArchiveBadgeCount"));
        Assert.Equal(1, MetaProgressionManager.Instance.Stats.GetEnemyKillCount("drone"));

        Run("call MetaProgressDebug.AddOneHundredScrapEarned");
        Assert.Equal(100, MetaStats.totalScrapEarned);
        Assert.Equal("1", Shown("AchievementsBadgeCount"));

        Assert.Contains("\"totalScrapEarned\": 100", Logged(() => Run("call MetaProgressDebug.PrintSaveData")));

        // In this build reset and the completion items only warn.
        Assert.Contains("Reset is available only in Editor", Logged(() => Run("call MetaProgressDebug.ConfirmReset")));
        Run("call MetaProgressDebug.CompleteCurrentContract");
        Run("call MetaProgressDebug.CompleteAllAchievements");
        Assert.Equal(100, MetaStats.totalScrapEarned);
        Assert.False(RunContractManager.Instance.ActiveContract.completed);

        string available = Logged(() => Run("call RunContractManager.DebugPrintAvailableContracts"));
        Assert.Contains("contract_kill_any_5 (Easy)", available);

        // Rebuild replaces the eight cards with new ones.
        ThreatArchiveEntryUI[] cards = Find<ThreatArchiveUI>().GetComponentsInChildren<ThreatArchiveEntryUI>(true);
        Run("call ThreatArchiveUI.RebuildList");
        Run("wait 0.1");
        Assert.All(cards, card => Assert.True(card == null));
        Assert.Equal(8, Find<ThreatArchiveUI>().GetComponentsInChildren<ThreatArchiveEntryUI>(true).Length);
    }

    // Job 38
    [Fact]
    public void Job38_LevelAndShipDebugMethodsDoWhatTheyName()
    {
        StartRun();
        Run("wait 0.5");
        EncounterDirector encounters = Find<EncounterDirector>();
        using (HubLog<EnemyKillEvent> kills = HubLog.EnemyKilled())
        {
            // Wave 1 is on; its drones are cleared away without a kill.
            Assert.True(encounters.ActiveEnemyCount > 0);
            Run("call LevelDirector.DebugKillActiveEnemies");
            Run("wait 0.1");
            Assert.Equal(0, encounters.ActiveEnemyCount);
            Assert.Empty(kills.Items);
        }

        Run("call LevelDirector.DebugSkipEncounter");
        Run("wait 0.2");
        Assert.Equal(1, LevelDirector.Instance.CompletedWaveCount);
        Assert.True(LevelDirector.IsGlobalRepairWindowActive);
        Run("call LevelDirector.DebugSkipEncounter");
        Assert.False(LevelDirector.IsGlobalRepairWindowActive);
        // The skipped window hands on to wave 2 as if it had run out.
        Run("wait 1");
        Assert.Equal(1, LevelDirector.Instance.CurrentWaveIndex);

        Run("call LevelDirector.DebugRestartCurrentSector");
        Run("wait 0.2");
        Assert.Equal(0, LevelDirector.Instance.CompletedWaveCount);

        Transform ship = LevelDirector.Instance.GameplayPlayer;
        Run("call ShipBuildAndApply.DebugAddLevel Hull");
        Assert.Equal(7, ship.GetComponent<PlayerHealth>().MaxHP);
        Assert.Equal(1, ShipUpgradeSave.LoadLevel(ShipUpgradeId.Hull));

        GameObject stage1 = ship.Find("VisualRoot/Damage_Stage1").gameObject;
        GameObject stage2 = ship.Find("VisualRoot/Damage_Stage2").gameObject;
        Run("call ShipVisualUpgrades.SetDamageStageForTest 2");
        Assert.True(stage2.activeSelf && !stage1.activeSelf);
        Run("call ShipVisualUpgrades.ClearDamageForTest");
        Assert.False(stage2.activeSelf);

        // A hit at stage 3 detaches the Hull 1 piece; the reset shows it again.
        GameObject armor = ship.Find("VisualRoot/Armor_Lv1").gameObject;
        Wire.Set(ship.GetComponent<PlayerArmorBreakVisual>(), "stage3DetachChance", 1f);
        Run("call PlayerHealth.TakeDamage 6");
        Run("wait 0.1");
        Assert.False(armor.activeSelf);
        Assert.Contains("Armor break state reset", Logged(() => Run("call PlayerArmorBreakVisual.ResetBrokenArmorForTest")));
        Assert.True(armor.activeSelf);
        Assert.False(ship.Find("VisualRoot/Armor_Lv2").gameObject.activeSelf);
    }
}
