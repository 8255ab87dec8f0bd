/*
 * Drives the whole game loop the way a player would, through the text commands of Commands.Run
 * ("click", "key", "wait", "call"), and checks what the screen shows, what is logged and what ends
 * up in PlayerPrefs. FlowSceneTest provides the shared steps: reading on-screen texts, capturing
 * console output, starting a run, dying, and pausing then exiting. Scene reloads replace manager
 * instances, so the helpers read singletons anew on each access. Several tests subscribe to static
 * GameplayEventHub events and remove the handler in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cinemachine;
using UnityEngine;
using Xunit;

/// <summary>Helpers of the run-flow and economy tests: texts on screen, the log, a started run.</summary>
public abstract class FlowSceneTest : SceneTest
{
    /// <summary>The n-th (from 1) text the screen shows for objects of that name, or null.</summary>
    protected static string Shown(string name, int n = 1)
    {
        // The screen dump is one "name: text" line per object. Lines are matched on the name plus
        // ": " and the prefix is cut off; n counts from 1, so Shown("CostText", 3) is the third
        // match. ElementAtOrDefault gives null when there are fewer than n matches, which tests
        // use to show that an object is hidden.
        string prefix = name + ": ";
        return Run("screen").Split('\n')
            .Where(line => line.StartsWith(prefix))
            .Select(line => line.Substring(prefix.Length))
            .ElementAtOrDefault(n - 1);
    }

    /// <summary>Everything the game logs while the action runs.</summary>
    protected static string Logged(Action action)
    {
        TextWriter before = Console.Out;
        StringWriter log = new StringWriter();
        // Console.Out is swapped for the duration of the action, and the finally restores it even
        // when the action throws, so later output is not captured by mistake.
        Console.SetOut(log);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(before);
        }
        return log.ToString();
    }

    /// <summary>Play in the shop, then time for the fly-out and the reload.</summary>
    protected static void StartRun()
    {
        // The one-second wait covers the preview fly-out and the scene reload that follows; Job 2
        // shows that no run exists yet at 0.2 seconds.
        Assert.Equal("clicked PlayButton", Run("click PlayButton"));
        Run("wait 1");
        Assert.Equal("True", Run("call GameFlowManager.HasActiveGameplay"));
    }

    protected static void Die()
    {
        // 99 damage is far above the ship's HP (6 stock, 7 with one Hull level). The 1.5-second
        // wait covers the delay before the run ends; Job 5 shows the run has not ended at 0.2
        // seconds.
        Run("call PlayerHealth.TakeDamage 99");
        Run("wait 1.5");
    }

    protected static void PauseAndExit()
    {
        // Each wait gives the pause menu and then the exit time to act before the next command.
        Run("key Escape");
        Run("wait 0.5");
        Assert.Equal("clicked ExitToMenuButton", Run("click ExitToMenuButton"));
        Run("wait 0.5");
    }

    /// <summary>
    /// Read through Instance on every access, because a reload or a data wipe replaces the manager
    /// (Job 9 checks this).
    /// </summary>
    protected static GlobalMetaStatsSave MetaStats => MetaProgressionManager.Instance.Stats.Global;

    /// <summary>
    /// Found by name among the scene objects; First throws if the preview ship is missing.
    /// </summary>
    protected static GameObject PreviewShip => EngineHost.SceneObjects().First(g => g.name == "MENU_PREVIEW_Player");
}

public class RunFlowJobTests : FlowSceneTest
{
    // Job 1
    [Fact]
    public void Job01_BootOpensTheWelcomeShopAndAutoStartsOnceWhenAsked()
    {
        // A restart with no start flag must land in the welcome shop with no gameplay running.
        string log = Logged(Restart);
        Assert.Contains("[GameFlow] Shop opened: Welcome", log);
        Assert.Equal("PLAY", Shown("PlayButtonText"));
        Assert.Equal("False", Run("call GameFlowManager.HasActiveGameplay"));

        // A launch that finds the start flag (as a reload from Play leaves it) goes straight into a run.
        PlayerPrefs.SetInt("AUTO_START_RUN", 1);
        PlayerPrefs.Save();
        Restart();
        Assert.Equal("True", Run("call GameFlowManager.HasActiveGameplay"));
        Assert.Null(Shown("PlayButtonText"));
        // The flag is consumed on use: it reads back as 0, not as the -1 default, so it was
        // written back rather than deleted.
        Assert.Equal(0, PlayerPrefs.GetInt("AUTO_START_RUN", -1));

        // Because the flag was cleared, the next launch stays in the shop.
        Restart();
        Assert.Equal("False", Run("call GameFlowManager.HasActiveGameplay"));
    }

    // Job 2
    [Fact]
    public void Job02_PlayFliesThePreviewOutThenReloadsIntoARunWithTheShipWired()
    {
        List<RunStartEvent> starts = new List<RunStartEvent>();
        Action<RunStartEvent> onStart = e => starts.Add(e);
        GameplayEventHub.RunStarted += onStart;
        try
        {
            Run("call CurrencyWallet.Add 20");
            // Twenty coins buy Hull level 1 (the first shop row) and leave the wallet at 0, which
            // is why the rollback snapshot below is 0 and the ship has 7 HP.
            Run("click BuyButton 1");
            GameFlowManager shopFlow = GameFlowManager.Instance;
            float previewX = PreviewShip.transform.position.x;

            Run("click PlayButton");
            Run("wait 0.2");
            // At 0.2 seconds the preview has moved more than one unit right while the same flow
            // manager remains and no run has started: the fly-out comes before the reload.
            Assert.True(PreviewShip.transform.position.x > previewX + 1f);
            Assert.Same(shopFlow, GameFlowManager.Instance);
            Assert.Empty(starts);

            Run("wait 0.8");
            GameFlowManager flow = GameFlowManager.Instance;
            // A different GameFlowManager instance after the full second shows that the scene was
            // reloaded.
            Assert.NotSame(shopFlow, flow);
            GameObject ship = flow.CurrentPlayer;
            Assert.NotNull(ship);
            Assert.Equal(7, ship.GetComponent<PlayerHealth>().MaxHP);
            CameraFollowProxy2D proxy = Find<CameraFollowProxy2D>();
            Assert.Same(ship.transform, proxy.player);
            Assert.Same(proxy.transform, Find<CinemachineVirtualCamera>().Follow);
            Assert.Same(ship.transform, LevelDirector.Instance.GameplayPlayer);
            // The run start records the rollback markers: the active flag and the wallet value to
            // restore if the run is abandoned (0 here).
            Assert.Equal(1, PlayerPrefs.GetInt("RUN_ROLLBACK_ACTIVE", 0));
            Assert.Equal(0, PlayerPrefs.GetInt("RUN_ROLLBACK_WALLET", -1));
            // Exactly one RunStarted event, and it carries the ship the flow manager holds.
            RunStartEvent start = Assert.Single(starts);
            Assert.Same(ship, start.playerObject);
        }
        finally
        {
            GameplayEventHub.RunStarted -= onStart;
        }
    }

    // Job 3
    [Fact]
    public void Job03_EscapeAndThePauseButtonsPauseAndResume()
    {
        // In the shop the pause button is inactive, so the click is refused.
        Assert.Equal("PauseButton is not active", Run("click PauseButton"));
        StartRun();

        Run("key Escape");
        Run("wait 0.5");
        Assert.Equal(0f, Time.timeScale);
        Assert.Equal("PAUSE", Shown("PauseTitle"));
        Vector3 paused = GameFlowManager.Instance.CurrentPlayer.transform.position;
        Run("wait 0.5");
        // With the time scale at 0 the ship does not move across half a second of waiting.
        Assert.Equal(paused, GameFlowManager.Instance.CurrentPlayer.transform.position);

        Run("click ContinueButton");
        Run("wait 0.5");
        Assert.Equal(1f, Time.timeScale);
        Assert.Null(Shown("PauseTitle"));

        Assert.Equal("clicked PauseButton", Run("click PauseButton"));
        Run("wait 0.5");
        Assert.Equal(0f, Time.timeScale);
        // Escape also resumes a pause opened by the button.
        Run("key Escape");
        Run("wait 0.5");
        Assert.Equal(1f, Time.timeScale);
        Assert.Null(Shown("PauseTitle"));

        // An exit that finds no gameplay left only unpauses; the same menu pauses the next time.
        Run("key Escape");
        Run("wait 0.5");
        // The ship is turned off only for the exit click, so the exit finds no gameplay left; it
        // is turned back on so that the next Escape can pause again.
        GameFlowManager.Instance.CurrentPlayer.SetActive(false);
        Run("click ExitToMenuButton");
        GameFlowManager.Instance.CurrentPlayer.SetActive(true);
        Run("key Escape");
        Run("wait 0.5");
        Assert.Equal(0f, Time.timeScale);
        Assert.Equal("PAUSE", Shown("PauseTitle"));
    }

    // Job 4
    [Fact]
    public void Job04_ExitFromPauseRollsTheRunBackAndReloadsIntoTheShop()
    {
        Run("call CurrencyWallet.Add 100");
        StartRun();
        // Scrap collected during the run is saved at once: 100 plus 40 gives 140 coins in
        // PlayerPrefs.
        Run("call GameFlowManager.AddScrap 40 pickup");
        Assert.Equal(140, PlayerPrefs.GetInt("COINS", -1));
        Assert.Equal(1, MetaStats.totalRuns);

        string log = Logged(PauseAndExit);

        Assert.Contains("[GameFlow] Shop opened after reset: Run abandoned", log);
        // Abandoning restores the wallet to its value at run start (100) and removes the run and
        // its scrap from the meta stats.
        Assert.Equal("Coins: 100", Shown("CoinsText"));
        Assert.Equal(100, PlayerPrefs.GetInt("COINS", -1));
        Assert.Equal(0, MetaStats.totalRuns);
        Assert.Equal(0, MetaStats.totalScrapEarned);
        Assert.Equal("False", Run("call GameFlowManager.HasActiveGameplay"));
    }

    // Job 5
    [Fact]
    public void Job05_DeathStopsTheShipPaysTheRewardAndItsPanelLeadsToTheShop()
    {
        List<RunEndEvent> ends = new List<RunEndEvent>();
        Action<RunEndEvent> onEnd = e => ends.Add(e);
        GameplayEventHub.RunEnded += onEnd;
        try
        {
            StartRun();
            GameObject ship = GameFlowManager.Instance.CurrentPlayer;
            Run("call PlayerHealth.TakeDamage 99");
            Run("wait 0.2");
            // Right after the fatal hit, movement and shooting are turned off, but RunEnded has
            // not fired yet.
            Assert.False(ship.GetComponent<ShipMover2D>().enabled);
            Assert.False(ship.GetComponent<PlayerGun>().enabled);
            Assert.Empty(ends);

            Run("wait 1.3");
            Assert.Equal(RunEndReason.Death, Assert.Single(ends).reason);
            // After the delay a single Death end arrives. The wallet, empty at start with nothing
            // collected, holds 12; Job 7 adds the same 12 on top of the run's scrap.
            Assert.Equal(12, PlayerPrefs.GetInt("COINS", -1));
            Assert.Equal("DEFEAT", Shown("ResultTitle"));
            // The result panel holds the game at time scale 0 until its button is pressed.
            Assert.Equal(0f, Time.timeScale);

            string log = Logged(() =>
            {
                Run("click ResultContinueButton");
                Run("wait 0.5");
            });
            Assert.Contains("[GameFlow] Shop opened after reset: Player died", log);
            Assert.Equal("Coins: 12", Shown("CoinsText"));
            Assert.Null(Shown("ResultTitle"));
        }
        finally
        {
            GameplayEventHub.RunEnded -= onEnd;
        }
    }

    // Job 6
    [Fact]
    public void Job06_CompletingTheSectorEndsTheDemoAndLocksPlay()
    {
        List<SectionClearEvent> cleared = new List<SectionClearEvent>();
        int levelCompleted = 0;
        Action<SectionClearEvent> onCleared = e => cleared.Add(e);
        Action onLevel = () => levelCompleted++;
        GameplayEventHub.SectionCleared += onCleared;
        GameplayEventHub.LevelCompleted += onLevel;
        try
        {
            StartRun();
            Run("call LevelDirector.DebugCompleteCurrentSector");
            Run("wait 0.5");

            // Completing the sector reports section 0 as cleared and the level as completed once,
            // and stores the demo flag.
            Assert.Equal(0, Assert.Single(cleared).sectionIndex);
            Assert.Equal(1, levelCompleted);
            Assert.Equal(1, PlayerPrefs.GetInt("DEMO_COMPLETED", 0));
            Assert.Equal("YOU COMPLETED THE DEMO!", Shown("ResultTitle"));
            Assert.Equal("TO MENU", Shown("ResultContinueButtonText"));
            // The demo-complete panel offers "TO MENU", and gameplay has already stopped.
            Assert.Equal("False", Run("call GameFlowManager.HasActiveGameplay"));

            string log = Logged(() =>
            {
                Run("click ResultContinueButton");
                Run("wait 0.5");
            });
            Assert.Contains("[GameFlow] Shop opened after reset: Demo completed", log);
            Assert.Equal("DEMO COMPLETED", Shown("PlayButtonText"));
            // Back in the shop, Play is relabelled and not interactable, and waiting a second
            // starts nothing.
            Assert.Equal("PlayButton is not interactable", Run("click PlayButton"));
            Run("wait 1");
            Assert.Equal("False", Run("call GameFlowManager.HasActiveGameplay"));
        }
        finally
        {
            GameplayEventHub.SectionCleared -= onCleared;
            GameplayEventHub.LevelCompleted -= onLevel;
        }
    }

    // Job 7
    [Fact]
    public void Job07_ResultPanelShowsProgressScrapContractAndTotal()
    {
        // Two lost runs move the scripted contracts on to "clear wave 1".
        for (int i = 0; i < 2; i++)
        {
            StartRun();
            Die();
            Run("click ResultContinueButton");
            Run("wait 0.5");
        }
        StartRun();
        // The first wave is flown through and part of its reward collected.
        Run("wait 7");
        // Progress and run scrap are read before death, because the panel shows the values from
        // the moment of the run's end.
        float progress = LevelDirector.Instance.CurrentSectorProgress01;
        int runScrap = LevelDirector.Instance.CurrentRunScrap;
        // The seven-second flight must have left the sector partly done, between 1% and 50%.
        Assert.InRange(progress, 0.01f, 0.5f);
        Die();

        // Shown as a rounded percent: for example 0.234 becomes 23.
        int percent = Mathf.RoundToInt(progress * 100f);
        int reward = RunContractManager.Instance.LastRunResult.rewardAmount;
        // The third scripted contract pays on this run, so the contract line is not zero.
        Assert.True(reward > 0);
        Assert.Equal("DEFEAT", Shown("ResultTitle"));
        Assert.Equal("Progress: " + percent + "%", Shown("ResultProgress"));
        Assert.Equal("RUN SCRAP: " + (runScrap + 12), Shown("ResultScrap"));
        Assert.Equal("CONTRACT: +" + reward + " SCRAP", Shown("ResultContractText"));
        // Total = run scrap + 12 + contract reward.
        Assert.Equal("TOTAL: " + (runScrap + 12 + reward), Shown("ResultTotalScrap"));
        // The fill is printed with two decimals in invariant culture, so 0.234 shows as "fill
        // 0.23" whatever the machine's locale.
        Assert.Equal("fill " + progress.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), Shown("ResultProgressFill"));
        Assert.Equal("UPGRADES", Shown("ResultContinueButtonText"));
    }

    // Job 8
    [Fact]
    public void Job08_QuitButtonQuitsTheApplication()
    {
        // The host records the quit request instead of closing the process, so the test can assert
        // on it.
        Assert.False(EngineHost.QuitRequested);
        string log = Logged(() => Assert.Equal("clicked QuitButton", Run("click QuitButton")));
        Assert.True(EngineHost.QuitRequested);
        Assert.Contains("[QuitGameButton] Application.Quit()", log);
    }

    // Job 9
    [Fact]
    public void Job09_DeleteAllPlayerDataEmptiesTheSavesAndReloadsAsANewPlayer()
    {
        Run("call CurrencyWallet.Add 100");
        Run("click BuyButton 1");
        StartRun();
        MetaProgressionManager oldMeta = MetaProgressionManager.Instance;
        // The started run has already been counted, so the wipe below must remove it.
        Assert.Equal(1, MetaStats.totalRuns);

        Run("call GameFlowManager.DeleteAllPlayerDataForTesting");
        Run("wait 0.5");

        Assert.Equal("False", Run("call GameFlowManager.HasActiveGameplay"));
        Assert.Equal("Coins: 0", Shown("CoinsText"));
        Assert.Equal("Lv 0/7", Shown("LevelText", 1));
        Assert.Equal(0, PlayerPrefs.GetInt("SHIP_UPG_Hull", 0));
        // A new MetaProgressionManager instance shows that the data wipe reloaded the scene.
        Assert.NotSame(oldMeta, MetaProgressionManager.Instance);
        Assert.Equal(0, MetaStats.totalRuns);
        // The stored JSON no longer contains the counted run.
        Assert.DoesNotContain("\"totalRuns\":1", PlayerPrefs.GetString("META_PROGRESSION_SAVE_V1", string.Empty));
    }
}
