/*
 * Runs a side-scrolling level. It builds a hard-coded sector plan of enemy waves, streams chunk
 * prefabs end to end along +X as the player advances, and plays each wave through
 * EncounterDirector, following non-final waves with a timed repair window that drops scrap
 * pickups. Awake applies fixed balance overrides and builds the plan; Start or
 * RegisterGameplayPlayer then waits for a valid tagged player before StartLevelRun calls
 * StartSector, which clears runtime state, preloads chunks and starts SectorRoutine. In sector 0 a
 * dynamic flow creates chunk kinds on demand and slots one long cave after a set number of
 * finished waves, while other sectors walk the plan's fixed chunk layout. Update resolves the
 * player and streams chunks each frame, sharing the chunk dictionaries, the player chunk index and
 * the cave flags with the coroutines. A sector completes once its waves are done and its end is
 * reached, which pays clear scrap into a CurrencyWallet and notifies GameFlowManager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Only one instance is kept in the static Instance. A later copy destroys its own GameObject in
/// Awake before touching any shared state.
/// </summary>
public class LevelDirector : MonoBehaviour
{
    [Header("Progress Bar Logic")]
    [SerializeField] private float expectedWaveFightSeconds = 9f;
    /// <summary>
    /// Caps how much of a wave slot the timer alone can fill. With 12 expected seconds and 0.55, a
    /// fight 6 s in gives 0.5 × 0.55 = 0.275 of the slot unless enemy progress is higher.
    /// </summary>
    [SerializeField] private float passiveProgressPartOfWave = 0.55f;

    [Header("Repair Balance")]
    [SerializeField] private float repairDurationMultiplier = 2.2f;
    [SerializeField] private float minRepairWindowSeconds = 2.6f;
    /// <summary>
    /// Scrap from a repair window is configured to live for the window duration plus this value; a
    /// 2.4 s window gives 6.4 s.
    /// </summary>
    [SerializeField] private float extraScrapLifeAfterRepair = 4f;
    /// <summary>
    /// When false, RepairWindowRoutine destroys all active reward circles as soon as the window
    /// timer runs out.
    /// </summary>
    [SerializeField] private bool keepScrapAfterRepairWindow = true;

    [Header("Final Wave")]
    [SerializeField] private float finalLootCollectDelay = 1.4f;
    [SerializeField] private float finalScrapLifeTime = 4f;

    [Header("Currency")]
    [SerializeField] private CurrencyWallet currencyWallet;
    /// <summary>
    /// The clear reward is base + sectorIndex × step; with 20 and 10, sector index 2 pays 40. Awake
    /// replaces the base with VerticalSliceBalance.SectorClearScrapReward and sets the step to 0.
    /// </summary>
    [SerializeField] private int sectorClearScrapBase = 20;
    [SerializeField] private int sectorClearScrapStep = 10;

    public static LevelDirector Instance { get; private set; }
    /// <summary>
    /// Static so other components can read it without a reference. RepairWindowRoutine sets it, and
    /// it is cleared when a window ends or is skipped, when coroutines stop, when a sector starts
    /// and in OnDestroy.
    /// </summary>
    public static bool IsGlobalRepairWindowActive { get; private set; }

    [Header("Player Repair")]
    [SerializeField] private PlayerWindowRepair playerRepair;

    /// <summary>
    /// Reset to 0 at the start of each wave and advanced by Time.deltaTime only while
    /// RunSectorWaveRoutine waits for the encounter callback.
    /// </summary>
    private float currentWaveFightTimer = 0f;
    /// <summary>
    /// Timer / duration of the active repair window, clamped to 0..1, and reset to 0 whenever the
    /// window ends or is skipped.
    /// </summary>
    public float CurrentRepairWindowProgress01 { get; private set; }

    [Header("Main Links")]
    [SerializeField] private Transform player;
    [SerializeField] private EncounterDirector encounterDirector;

    [Header("Player Resolve")]
    [SerializeField] private bool waitForGameplayPlayer = true;
    [SerializeField] private bool autoFindPlayerByTag = true;
    /// <summary>
    /// Used both to search for the player and, when not blank, as a tag every accepted player must
    /// carry.
    /// </summary>
    [SerializeField] private string playerTag = "Player";

    [Header("Parents")]
    [SerializeField] private Transform chunkParent;
    [SerializeField] private Transform enemyParent;
    [SerializeField] private Transform rewardParent;

    [Header("Enemy Prefabs")]
    [SerializeField] private EnemyPrefabCatalog enemyPrefabs = new EnemyPrefabCatalog();

    [Header("Chunk Prefabs")]
    [SerializeField] private GameObject[] straightChunkPrefabs;
    [FormerlySerializedAs("caveInteriorChunkPrefabs")]
    [SerializeField] private GameObject[] caveChunkPrefabs;
    /// <summary>
    /// Part of the dynamic-flow condition and the switch that lets non-Straight kinds use
    /// caveChunkPrefabs. Awake forces it to true.
    /// </summary>
    [SerializeField] private bool allowCaveChunks = false;

    [Header("Level Start")]
    [SerializeField] private Transform levelOrigin;
    [SerializeField] private bool startAutomatically = true;

    [Header("Chunk Streaming")]
    [SerializeField] private int preloadChunksAhead = 2;
    /// <summary>
    /// Chunks whose index is below playerChunkIndex minus this value become candidates for
    /// destruction; the default 0 allows any chunk behind the current one.
    /// </summary>
    [SerializeField] private int keepChunksBehind;
    /// <summary>
    /// Seeds measuredChunkLength (at least 1) and stands in for the length of any chunk whose
    /// positions are not recorded.
    /// </summary>
    [SerializeField] private float fallbackChunkLength = 40f;
    /// <summary>
    /// A chunk behind the player is destroyed only after player X passes that chunk's end X by more
    /// than this distance.
    /// </summary>
    [SerializeField] private float chunkDestroySafetyDistance = 3f;


    [Header("Single Cave Flow")]
    [Tooltip("В первом секторе открытые чанки подкидываются сколько нужно. Пещера ставится только после указанного количества полностью завершённых волн.")]
    [SerializeField] private bool useSingleCaveFlowInSector1 = true;
    [Tooltip("После скольких полностью завершённых волн поставить пещеру. Ремонт после этой волны тоже должен закончиться.")]
    [SerializeField, Min(1)] private int caveAfterCompletedWaves = 3;
    [Tooltip("Сколько чистых открытых чанков дать после последней волны перед завершением сектора.")]
    [SerializeField, Min(1)] private int openChunksAfterFinalWave = 1;
    [Tooltip("Защита от бесконечного создания чанков при ошибке.")]
    [SerializeField, Min(16)] private int dynamicChunkSafetyLimit = 512;

    [Header("Cave Exit")]
    [Tooltip("Минимальное время после выхода, в течение которого пещера ещё не удаляется.")]
    [SerializeField, Min(0f)] private float caveUnloadDelaySeconds = 2.5f;
    [Tooltip("На сколько юнитов игрок должен отлететь от EndAnchor пещеры перед её удалением.")]
    [SerializeField, Min(0f)] private float caveUnloadExtraDistance = 10f;
    [Tooltip("Базовая длительность окна ремонта после пещеры. К ней применяется Repair Duration Multiplier.")]
    [SerializeField, Min(0f)] private float caveRepairSeconds = 1.3f;

    [Header("Cave Parallax Pre-Alignment")]
    [Tooltip("Сколько секунд после выхода параллакс продолжает следовать за камерой по Y, пока Cinemachine возвращается в открытую зону.")]
    [SerializeField, Min(0f)] private float caveParallaxSettleSeconds = 2f;
    [Tooltip("Сколько кадров подряд принудительно центрировать параллакс после входа/выхода из пещеры.")]
    [SerializeField, Min(1)] private int caveParallaxRecenterFrames = 8;

    [Header("Demo Finish")]
    [Tooltip("Для вертикального среза завершить сектор сразу после последней волны/босса, не заставляя игрока лететь через пустой финальный чанк.")]
    [SerializeField] private bool finishDemoImmediatelyAfterFinalWave = true;
    [Tooltip("Небольшая пауза после последней волны перед экраном победы. Наградной delay уже учитывается отдельно.")]
    [SerializeField, Min(0f)] private float demoVictoryDelay = 0.35f;
    [Tooltip("Сколько скрапа выдаётся за одного реально уничтоженного врага в пещере.")]
    [SerializeField, Min(0)] private int caveScrapPerKilledEnemy = 1;
    [Header("Contract Availability - Manual Enemies")]
    [Tooltip("Враги, вручную расставленные в чанках и поэтому отсутствующие в списках волн. Нужны только для фильтрации контрактов.")]
    [SerializeField] private List<ManualSectionEnemyCount> manualSectionEnemyCounts = new List<ManualSectionEnemyCount>
    {
        new ManualSectionEnemyCount { sectionIndex = 0, enemyId = LevelEnemyId.Mine, count = 1 },
        new ManualSectionEnemyCount { sectionIndex = 0, enemyId = LevelEnemyId.Turret, count = 1 },
    };

    [Serializable]
    private sealed class ManualSectionEnemyCount
    {
        [Min(0)] public int sectionIndex;
        public LevelEnemyId enemyId;
        [Min(0)] public int count = 1;
    }
    [Header("Scene Cleanup")]
    [SerializeField] private bool disableLegacySceneChunksOnAwake = true;

    [Header("Reward Placeholder")]
    [SerializeField] private GameObject scrapCirclePrefab;
    [SerializeField] private Vector2 rewardSpawnOffsetFromPlayer = new Vector2(7f, 0f);
    [SerializeField] private float rewardScatterRadius = 1.2f;
    [SerializeField] private int maxRewardCircles = 8;

    [Header("Timing")]
    [SerializeField] private float sectorTransitionDelay = 1f;
    [SerializeField] private float delayBeforeFirstWave = 0.35f;
    [SerializeField] private float delayBetweenWaves = 0.15f;

    [Header("Debug")]
    [SerializeField] private bool verboseLogs = true;
    [SerializeField] private bool showDebugGui = true;

    /// <summary>
    /// Filled only by BuildLevelDatabase; index i is sector i.
    /// </summary>
    private readonly List<SectorRuntimePlan> sectorPlans = new List<SectorRuntimePlan>();
    /// <summary>
    /// Keyed by runtime chunk index. Entries leave when a chunk is destroyed behind the player,
    /// trimmed or cleared.
    /// </summary>
    private readonly Dictionary<int, LevelChunk> activeChunks = new Dictionary<int, LevelChunk>();
    /// <summary>
    /// Start and end positions are recorded at spawn and kept after a chunk is destroyed behind the
    /// player, so chunk index resolution and the next chunk's placement still work. Only trimming
    /// and ClearRuntimeObjects remove them.
    /// </summary>
    private readonly Dictionary<int, Vector3> chunkStartPositions = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Vector3> chunkEndPositions = new Dictionary<int, Vector3>();
    private readonly List<GameObject> activeRewards = new List<GameObject>();
    /// <summary>
    /// Dynamic flow only: entry i is the kind chunk i will be spawned as. It grows on demand and is
    /// cut back when the cave or the final route is scheduled.
    /// </summary>
    private readonly List<LevelChunkKind> runtimeChunkKinds = new List<LevelChunkKind>();

    private const string FlowVersion = "VerticalSlice_15Min_v1";

    /// <summary>
    /// Cave lifecycle flags advance in order: requested (scheduled), spawned (a kind slot
    /// assigned), completed (its end reached) and repair completed (its repair window finished).
    /// </summary>
    private bool dynamicCaveRequested;
    private bool dynamicCaveSpawned;
    private bool dynamicCaveCompleted;
    private bool dynamicCaveRepairCompleted;
    /// <summary>
    /// Runtime index of the cave chunk; it stays -1 until EnsureRuntimeChunkKindsUntil assigns the
    /// slot.
    /// </summary>
    private int dynamicCaveChunkIndex = -1;
    private int dynamicCaveKilledEnemies;
    /// <summary>
    /// Time.time when the cave end was reached. A value of -1 means not yet exited, which blocks
    /// the cave from unloading.
    /// </summary>
    private float dynamicCaveExitTime = -1f;
    private bool caveParallaxAlignmentActive;
    /// <summary>
    /// Once set, the dynamic flow does not create or spawn chunks past dynamicFinalChunkIndex.
    /// </summary>
    private bool dynamicFinalChunkArmed;
    private int dynamicFinalChunkIndex = -1;

    private SectorRuntimePlan currentSector;
    private Coroutine autoStartRoutine;
    private Coroutine sectorRoutine;
    private Coroutine repairWindowRoutine;
    /// <summary>
    /// Holds the active window's callback so that StopRepairWindowImmediately can still resume
    /// whichever routine is waiting on it.
    /// </summary>
    private Action repairWindowFinished;
    private Sprite debugCircleSprite;

    private Vector3 currentSectorStartPosition;
    /// <summary>
    /// Length of the most recently spawned chunk longer than 1 unit; used to estimate positions of
    /// chunks that have none recorded.
    /// </summary>
    private float measuredChunkLength;

    private int currentSectorIndex = -1;
    private int currentWaveIndex = -1;
    private int completedWaveCount = 0;
    private int lastSpawnedChunkIndex = -1;
    /// <summary>
    /// Index of the chunk the player is in. It is recomputed by streaming each frame and raised by
    /// chunk start triggers.
    /// </summary>
    private int playerChunkIndex = 0;
    /// <summary>
    /// Pickups plus sector clear rewards for this run; reset by StartLevelRun.
    /// </summary>
    private int collectedScrapThisRun;

    private bool levelRunStarted;
    /// <summary>
    /// Both flags below must be true before TryCompleteCurrentSector finishes a sector.
    /// </summary>
    private bool levelRunCompleted;
    /// <summary>
    /// Set when completion begins and reset by StartSector; while set, streaming stops and every
    /// waiting loop in the coroutines exits.
    /// </summary>
    private bool sectorCompleting;
    private bool currentSectorWavesCompleted;
    private bool currentSectorEndReached;

    private bool debugPanelExpanded;

    public Transform GameplayPlayer => player;
    public int CurrentSectorIndex => currentSectorIndex;
    public int CurrentWaveIndex => currentWaveIndex;
    public int CompletedWaveCount => completedWaveCount;
    public string CurrentSectorName => currentSector == null ? "SECTOR" : currentSector.sectorName;
    public int CurrentRunScrap => collectedScrapThisRun;
    public int SectorCount => sectorPlans.Count;

    /// <summary>
    /// Returns the number of wave steps in the section, or 0 for an out-of-range index or a missing
    /// plan.
    /// </summary>
    public int GetEncounterCountInSection(int sectionIndex)
    {
        if (sectionIndex < 0 || sectionIndex >= sectorPlans.Count)
            return 0;

        var section = sectorPlans[sectionIndex];
        return section == null || section.waves == null ? 0 : section.waves.Count;
    }

    /// <summary>
    /// Adds the manual counts to the counts of matching wave spawns, where each spawn entry adds at
    /// least 1. For section 0, "drone" sums 2+2+2+1+1+2+2+1+1+2 = 16 across the waves, plus any
    /// manual drone entries, provided the normalized id matches the string made from the enum.
    /// </summary>
    public int GetEnemyCountInSection(int sectionIndex, string enemyId)
    {
        enemyId = EnemyIdUtility.Normalize(enemyId);
        if (string.IsNullOrEmpty(enemyId) || sectionIndex < 0 || sectionIndex >= sectorPlans.Count)
            return 0;

        // Manual authored enemies are outside the wave database.
        int count = GetManualEnemyCountInSection(sectionIndex, enemyId);
        var section = sectorPlans[sectionIndex];
        if (section == null || section.waves == null)
            return count;

        for (int i = 0; i < section.waves.Count; i++)
        {
            var step = section.waves[i];
            EncounterWave wave = step != null ? step.wave : null;
            if (wave == null || wave.spawns == null) continue;

            for (int j = 0; j < wave.spawns.Count; j++)
            {
                EnemySpawnEntry spawn = wave.spawns[j];
                if (spawn == null) continue;

                string spawnId = EnemyIdUtility.FromLevelEnemyId(spawn.enemyId);
                if (spawnId == enemyId)
                    count += Mathf.Max(1, spawn.count);
            }
        }

        return count;
    }

    /// <summary>
    /// Sums eight fixed ids; an enemy type outside this list is never counted. Manual mines and
    /// turrets come in through GetEnemyCountInSection.
    /// </summary>
    public int GetTotalEnemyCountInSection(int sectionIndex)
    {
        if (sectionIndex < 0 || sectionIndex >= sectorPlans.Count)
            return 0;

        return 0
            + GetEnemyCountInSection(sectionIndex, "drone")
            + GetEnemyCountInSection(sectionIndex, "shooter")
            + GetEnemyCountInSection(sectionIndex, "armed")
            + GetEnemyCountInSection(sectionIndex, "turret")
            + GetEnemyCountInSection(sectionIndex, "mine")
            + GetEnemyCountInSection(sectionIndex, "escalator")
            + GetEnemyCountInSection(sectionIndex, "elite")
            + GetEnemyCountInSection(sectionIndex, "miniboss");
    }

    /// <summary>
    /// Gives the upper bound if every enemy dies. For section 0 the wave rewards sum to
    /// 8+9+10+11+12+13+14+15+16+18+20+28 = 174, plus the clear reward, plus (3 mines + 2 turrets) ×
    /// caveScrapPerKilledEnemy.
    /// </summary>
    public int GetMaximumEarnableScrapInSection(int sectionIndex)
    {
        if (sectionIndex < 0 || sectionIndex >= sectorPlans.Count)
            return 0;

        var section = sectorPlans[sectionIndex];
        int total = 0;

        if (section != null && section.waves != null)
        {
            for (int i = 0; i < section.waves.Count; i++)
            {
                var step = section.waves[i];
                if (step != null)
                    total += Mathf.Max(0, step.scrapReward);
            }
        }

        // Same formula as GetSectorClearScrapReward, but it uses the queried index instead of the
        // current sector.
        total += sectorClearScrapBase + Mathf.Max(0, sectionIndex) * sectorClearScrapStep;

        // Manual mines and turrets are priced as cave kills, since those are the enemies placed by
        // hand in chunks.
        int mineAndTurretCount = GetManualEnemyCountInSection(sectionIndex, "mine") + GetManualEnemyCountInSection(sectionIndex, "turret");
        total += mineAndTurretCount * Mathf.Max(0, caveScrapPerKilledEnemy);
        return Mathf.Max(0, total);
    }

    /// <summary>
    /// A minimumCount below 1 is treated as 1, so asking for 0 still requires at least one enemy.
    /// </summary>
    public bool SectionContainsEnemy(int sectionIndex, string enemyId, int minimumCount = 1)
    {
        return GetEnemyCountInSection(sectionIndex, enemyId) >= Mathf.Max(1, minimumCount);
    }

    /// <summary>
    /// Sums every matching entry, so duplicate entries for the same section and enemy add up.
    /// Negative counts add nothing.
    /// </summary>
    private int GetManualEnemyCountInSection(int sectionIndex, string enemyId)
    {
        if (manualSectionEnemyCounts == null)
            return 0;

        int total = 0;
        for (int i = 0; i < manualSectionEnemyCounts.Count; i++)
        {
            var entry = manualSectionEnemyCounts[i];
            if (entry == null || entry.sectionIndex != sectionIndex)
                continue;
            if (EnemyIdUtility.FromLevelEnemyId(entry.enemyId) != enemyId)
                continue;
            total += Mathf.Max(0, entry.count);
        }

        return total;
    }
    /// <summary>
    /// Divides finished slots by the wave count plus one slot for the cave. With 12 waves and the
    /// cave flow there are 13 slots: 2 waves done and half of the third gives 2.5/13 ≈ 0.19, and 5
    /// waves done after the cave gives 6/13 ≈ 0.46.
    /// </summary>
    public float CurrentSectorProgress01
    {
        get
        {
            if (levelRunCompleted)
                return 1f;
            if (currentSector == null || currentSector.waves == null || currentSector.waves.Count == 0)
                return 0f;

            // Guards the division; the empty case has already returned 0.
            int waveCount = Mathf.Max(1, currentSector.waves.Count);
            bool dynamicCaveEnabled = IsDynamicSingleCaveFlowActive();
            int totalProgressSlots = waveCount + (dynamicCaveEnabled ? 1 : 0);

            if (currentSectorWavesCompleted)
                return 1f;

            float currentWaveProgress = 0f;

            // While a repair window runs, the current wave adds nothing, because
            // completedWaveCount already includes that wave.
            if (!IsGlobalRepairWindowActive && currentWaveIndex >= 0)
            {
                float enemyProgress01 = 0f;
                if (encounterDirector != null && encounterDirector.IsRunning)
                    enemyProgress01 = encounterDirector.CurrentEncounterProgress01;

                float timerProgress01 = 0f;
                if (encounterDirector != null && encounterDirector.IsRunning)
                {
                    timerProgress01 = Mathf.Clamp01(currentWaveFightTimer / Mathf.Max(0.1f, expectedWaveFightSeconds));
                    timerProgress01 *= Mathf.Clamp01(passiveProgressPartOfWave);
                }

                // The larger of real enemy progress and the capped timer fraction, so the bar
                // keeps creeping during a slow fight.
                currentWaveProgress = Mathf.Clamp01(Mathf.Max(timerProgress01, enemyProgress01));
            }

            float slotsDone = completedWaveCount + currentWaveProgress;
            if (dynamicCaveEnabled)
            {
                // Same clamp as the dynamic routine's cave gate, so the cave slot sits after wave
                // 3 when there are at least 3 waves.
                int caveSlot = Mathf.Clamp(caveAfterCompletedWaves, 1, waveCount);

                if (dynamicCaveCompleted)
                {
                    slotsDone += 1f;
                }
                else if (dynamicCaveRequested && completedWaveCount >= caveSlot)
                {
                    slotsDone = caveSlot + CurrentCaveProgress01;
                }
            }

            return Mathf.Clamp01(slotsDone / Mathf.Max(1, totalProgressSlots));
        }
    }

    /// <summary>
    /// Player X as a fraction of the cave span. With the cave from x=100 to x=300 and the player at
    /// 150, this is 0.25. It stays 0 until the cave is spawned and its positions are recorded.
    /// </summary>
    public float CurrentCaveProgress01
    {
        get
        {
            if (!IsDynamicSingleCaveFlowActive())
                return 0f;

            if (dynamicCaveCompleted)
                return 1f;

            if (!dynamicCaveSpawned || dynamicCaveChunkIndex < 0 || player == null)
                return 0f;

            if (!chunkStartPositions.TryGetValue(dynamicCaveChunkIndex, out Vector3 start))
                return 0f;

            if (!chunkEndPositions.TryGetValue(dynamicCaveChunkIndex, out Vector3 end))
                return 0f;

            float range = end.x - start.x;
            // A near-zero span would divide by almost nothing, so it reports 0 instead.
            if (Mathf.Abs(range) < 0.001f)
                return 0f;

            return Mathf.Clamp01((player.position.x - start.x) / range);
        }
    }

    public int CurrentCaveKilledEnemyCount => dynamicCaveKilledEnemies;

    /// <summary>
    /// The order matters: references first so EncounterDirector exists, then the overrides, so that
    /// BuildLevelDatabase and its logged maximum scrap use the overridden balance and manual
    /// counts.
    /// </summary>
    private void Awake()
    {
        Debug.Log("[LevelDirector] Flow version: " + FlowVersion);

        if (Instance != null && Instance != this)
        {
            Debug.LogWarning("[LevelDirector] Duplicate LevelDirector found. Destroying duplicate.");
            Destroy(gameObject);
            return;
        }

        Instance = this;

        AutoAssignReferences();
        ApplyVerticalSliceRuntimeOverrides();
        BuildLevelDatabase();

        // Scene-placed chunks not owned by this director are switched off so they cannot overlap
        // the streamed ones.
        if (disableLegacySceneChunksOnAwake)
        {
            DisableLegacySceneChunks();
        }
    }

    private void Start()
    {
        if (startAutomatically)
        {
            BeginAutoStart();
        }
    }

    /// <summary>
    /// Re-resolving first lets streaming pick up a replaced or re-enabled player in the same frame;
    /// streaming does nothing while the player is missing.
    /// </summary>
    private void Update()
    {
        TryResolveGameplayPlayer();
        UpdateChunkStreaming();
    }

    /// <summary>
    /// Clears Instance only if this object held it.
    /// </summary>
    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;

        IsGlobalRepairWindowActive = false;
    }

    /// <summary>
    /// Lets a spawner hand over the player directly. A rejected candidate leaves the current player
    /// untouched, and an accepted one also starts the run if auto-start is on and no run has begun.
    /// </summary>
    public bool RegisterGameplayPlayer(Transform candidate)
    {
        if (!IsValidGameplayPlayer(candidate))
            return false;

        player = candidate;

        if (encounterDirector != null)
            encounterDirector.SetPlayer(player);

        if (verboseLogs)
            Debug.Log("[LevelDirector] Gameplay player registered: " + player.name);

        if (startAutomatically && !levelRunStarted)
        {
            BeginAutoStart();
        }

        return true;
    }

    /// <summary>
    /// Starts sector 0 at levelOrigin, or at this object's position when no origin is set, and
    /// resets the run scrap. Without a player it queues the auto-start coroutine, which calls back
    /// here once one is found.
    /// </summary>
    public void StartLevelRun()
    {
        if (waitForGameplayPlayer && !TryResolveGameplayPlayer())
        {
            BeginAutoStart();
            return;
        }

        levelRunStarted = true;
        levelRunCompleted = false;
        collectedScrapThisRun = 0;

        Vector3 origin = transform.position;

        if (levelOrigin != null)
            origin = levelOrigin.position;

        StartSector(0, origin);
    }

    /// <summary>
    /// Resets all per-sector state and starts the sector routine. Coroutines are stopped before
    /// objects are cleared so that no wave or repair routine keeps running against chunks and
    /// rewards that are about to be destroyed.
    /// </summary>
    public void StartSector(int sectorIndex, Vector3 sectorStartPosition)
    {
        if (sectorIndex < 0 || sectorIndex >= sectorPlans.Count)
        {
            Debug.LogError($"[LevelDirector] Invalid sector index: {sectorIndex}");
            return;
        }

        if (waitForGameplayPlayer && !TryResolveGameplayPlayer())
        {
            Debug.LogWarning("[LevelDirector] Cannot start sector yet. Gameplay player is missing.");
            BeginAutoStart();
            return;
        }

        StopRuntimeCoroutines();
        ClearRuntimeObjects();

        // The sector index is set before any IsDynamicSingleCaveFlowActive check, because that
        // check depends on it being 0.
        currentSectorIndex = sectorIndex;
        currentSector = sectorPlans[sectorIndex];
        currentSectorStartPosition = sectorStartPosition;

        currentWaveIndex = -1;
        completedWaveCount = 0;
        lastSpawnedChunkIndex = -1;
        playerChunkIndex = 0;
        measuredChunkLength = Mathf.Max(1f, fallbackChunkLength);
        sectorCompleting = false;
        currentSectorWavesCompleted = false;
        currentSectorEndReached = false;
        IsGlobalRepairWindowActive = false;
        CurrentRepairWindowProgress01 = 0f;
        // ClearRuntimeObjects has already reset these flags; doing it again keeps StartSector's
        // state complete on its own.
        ResetDynamicChunkFlow();

        if (IsDynamicSingleCaveFlowActive())
        {
            // Первый runtime-чанк всегда открытый.
            // Остальное добавляется только по факту прохождения правила спавна.
            runtimeChunkKinds.Add(LevelChunkKind.Straight);
        }

        // Without an EncounterDirector the sector keeps its reset state but spawns no chunks and
        // starts no routine.
        if (encounterDirector == null)
        {
            Debug.LogError("[LevelDirector] EncounterDirector is missing.");
            return;
        }

        encounterDirector.Initialize(enemyPrefabs, enemyParent != null ? enemyParent : transform, player, verboseLogs);

        if (verboseLogs)
        {
            Debug.Log($"[LevelDirector] Sector started: {currentSector.sectorName}. " +
                      $"Flow={FlowVersion}, DynamicCave={IsDynamicSingleCaveFlowActive()}, " +
                      $"CaveAfterWaves={caveAfterCompletedWaves}");
        }

        // Preloads chunks 0..preloadChunksAhead so the player has ground before the first wave
        // starts.
        EnsureChunksSpawnedUntil(Mathf.Max(0, preloadChunksAhead));

        if (sectorRoutine != null)
            StopCoroutine(sectorRoutine);

        sectorRoutine = StartCoroutine(SectorRoutine());
    }

    /// <summary>
    /// Called by chunks when the player crosses their start. Events from another sector's chunk are
    /// ignored, and this path only ever raises playerChunkIndex.
    /// </summary>
    public void HandleChunkStartEntered(LevelChunk chunk)
    {
        if (chunk == null)
            return;

        if (chunk.RuntimeSectorIndex != currentSectorIndex)
            return;

        playerChunkIndex = Mathf.Max(playerChunkIndex, chunk.RuntimeChunkIndex);

        if (IsDynamicSingleCaveFlowActive() && chunk.RuntimeChunkIndex == dynamicCaveChunkIndex)
        {
            BeginCaveParallaxAlignment();
        }

        if (verboseLogs)
            Debug.Log($"[LevelDirector] Player entered chunk start: {chunk.RuntimeChunkIndex + 1}");
    }

    /// <summary>
    /// Called by chunks when the player crosses their end. In the dynamic flow this records the
    /// cave exit (time and kill count) and the arrival at the armed final chunk; in the static flow
    /// only the chunk flagged last ends the sector.
    /// </summary>
    public void HandleChunkEndReached(LevelChunk chunk)
    {
        if (chunk == null)
            return;

        if (chunk.RuntimeSectorIndex != currentSectorIndex)
            return;

        if (verboseLogs)
            Debug.Log($"[LevelDirector] Player reached chunk end: {chunk.RuntimeChunkIndex + 1}");

        if (IsDynamicSingleCaveFlowActive())
        {
            if (chunk.RuntimeChunkIndex == dynamicCaveChunkIndex)
            {
                EndCaveParallaxAlignment();
                dynamicCaveCompleted = true;
                // The exit time starts the cave's unload delay in DestroyChunksBehind.
                dynamicCaveExitTime = Time.time;
                var caveEncounter = chunk.CaveEncounter;
                dynamicCaveKilledEnemies = caveEncounter != null ? Mathf.Max(0, caveEncounter.KilledEnemyCount) : 0;

                if (verboseLogs)
                {
                    Debug.Log($"[LevelDirector] Long cave fully completed. " +
                              $"Killed enemies: {dynamicCaveKilledEnemies}. Open-wave flow may continue.");
                }
            }

            if (dynamicFinalChunkArmed && chunk.RuntimeChunkIndex == dynamicFinalChunkIndex)
            {
                currentSectorEndReached = true;
                TryCompleteCurrentSector();
            }

            return;
        }

        if (chunk.IsLastChunk)
        {
            currentSectorEndReached = true;
            TryCompleteCurrentSector();
        }
    }

    /// <summary>
    /// Adds collected scrap to both the run total and the wallet. Zero and negative amounts are
    /// dropped.
    /// </summary>
    public void NotifyRewardCollected(int amount)
    {
        amount = Mathf.Max(0, amount);

        if (amount <= 0)
            return;

        collectedScrapThisRun += amount;
        AddScrap(amount, "pickup");

        if (verboseLogs)
        {
            Debug.Log($"[LevelDirector] Scrap collected: +{amount}. Run scrap: {collectedScrapThisRun}");
        }
    }

    /// <summary>
    /// Looks for a wallet on every call, in order: the serialized field, GameFlowManager's wallet,
    /// then a scene search that includes inactive objects. If none is found, the scrap is logged
    /// and lost.
    /// </summary>
    private void AddScrap(int amount, string reason)
    {
        if (amount <= 0)
            return;

        var wallet = currencyWallet;

        if (wallet == null && GameFlowManager.Instance != null)
            wallet = GameFlowManager.Instance.Wallet;

        if (wallet == null)
            wallet = FindFirstObjectByType<CurrencyWallet>(FindObjectsInactive.Include);

        if (wallet == null)
        {
            Debug.LogWarning($"[LevelDirector] Cannot add scrap. CurrencyWallet missing. Amount={amount}, Reason={reason}");
            return;
        }

        // Only the exact reason "sector_clear", in any letter case, is counted as a sector clear;
        // every other reason is an enemy or wave pickup.
        ScrapEarnSource source = string.Equals(reason, "sector_clear", StringComparison.OrdinalIgnoreCase)
            ? ScrapEarnSource.SectorClear
            : ScrapEarnSource.EnemyOrWavePickup;

        wallet.AddEarned(amount, source, reason, true);

        if (verboseLogs)
            Debug.Log($"[LevelDirector] Wallet scrap added: +{amount}. Reason={reason}, Source={source}");
    }

    /// <summary>
    /// Base plus step per sector index; with the Awake overrides the step is 0, so every sector
    /// pays the same base.
    /// </summary>
    private int GetSectorClearScrapReward()
    {
        return sectorClearScrapBase + Mathf.Max(0, currentSectorIndex) * sectorClearScrapStep;
    }

    /// <summary>
    /// Restarts from the stored start position of the current sector, or runs the whole level if no
    /// sector has started.
    /// </summary>
    public void DebugRestartCurrentSector()
    {
        if (currentSectorIndex < 0)
        {
            StartLevelRun();
            return;
        }

        StartSector(currentSectorIndex, currentSectorStartPosition);
    }

    /// <summary>
    /// Clearing the started flag keeps an auto-start triggered by a late player from running a
    /// second time later; StartLevelRun sets it again.
    /// </summary>
    public void DebugResetFullRun()
    {
        levelRunStarted = false;
        StartLevelRun();
    }

    public void DebugKillActiveEnemies()
    {
        if (encounterDirector != null)
            encounterDirector.KillAllActiveEnemies();
    }

    /// <summary>
    /// During a repair window this ends the window and resumes the waiting routine instead of
    /// touching the encounter.
    /// </summary>
    public void DebugSkipEncounter()
    {
        if (IsGlobalRepairWindowActive)
        {
            StopRepairWindowImmediately();
            return;
        }

        if (encounterDirector != null)
            encounterDirector.SkipActiveEncounter();
    }

    /// <summary>
    /// Forces both completion conditions; this still does nothing while completion is already under
    /// way or no sector is loaded.
    /// </summary>
    public void DebugCompleteCurrentSector()
    {
        currentSectorWavesCompleted = true;
        currentSectorEndReached = true;
        TryCompleteCurrentSector();
    }

    /// <summary>
    /// Picks the flow once, when the sector starts; the dynamic flow applies only while
    /// currentSectorIndex is 0.
    /// </summary>
    private IEnumerator SectorRoutine()
    {
        if (IsDynamicSingleCaveFlowActive())
        {
            yield return DynamicSingleCaveSectorRoutine();
            yield break;
        }

        yield return StaticSectorRoutine();
    }

    /// <summary>
    /// Runs the waves in order and inserts the cave at the gate. With 12 waves and gate 3, waves
    /// 0–2 run, each with its repair window; at cursor 3 the cave is scheduled, the routine waits
    /// for its end and its repair window, and then waves 3–11 run.
    /// </summary>
    private IEnumerator DynamicSingleCaveSectorRoutine()
    {
        if (delayBeforeFirstWave > 0f)
            yield return new WaitForSeconds(delayBeforeFirstWave);

        if (currentSector == null)
            yield break;

        int waveCursor = 0;
        // With an empty wave list, Mathf.Clamp(3, 1, 0) returns 0, so the loop is skipped and the
        // block after it still schedules the cave.
        int caveGate = Mathf.Clamp(caveAfterCompletedWaves, 1, currentSector.waves.Count);

        while (waveCursor < currentSector.waves.Count)
        {
            if (sectorCompleting || levelRunCompleted)
                yield break;

            // Checked at the top of each pass, so the cave comes only after the previous wave's
            // repair window has finished.
            if (!dynamicCaveRequested && waveCursor >= caveGate)
            {
                ScheduleLongCaveAsNextChunk();

                while (!dynamicCaveCompleted)
                {
                    if (sectorCompleting || levelRunCompleted)
                        yield break;

                    yield return null;
                }

                yield return RunCaveExitRepairWindow();
            }

            yield return RunSectorWaveRoutine(waveCursor);
            waveCursor++;
        }

        // With a gate equal to the wave count, the cursor leaves the loop before the gate check
        // can fire, so the cave is scheduled here instead.
        if (!dynamicCaveRequested && caveGate >= currentSector.waves.Count)
        {
            // Страховка для конфигурации, где пещера попросила стать за пределами волн.
            // После последней волны она всё ещё должна появиться перед концом сектора.
            ScheduleLongCaveAsNextChunk();

            while (!dynamicCaveCompleted)
            {
                if (sectorCompleting || levelRunCompleted)
                    yield break;

                yield return null;
            }

            yield return RunCaveExitRepairWindow();
        }

        currentSectorWavesCompleted = true;
        // Pins the index to the last wave for readers once all waves are done.
        currentWaveIndex = currentSector.waves.Count - 1;

        if (finishDemoImmediatelyAfterFinalWave)
        {
            if (demoVictoryDelay > 0f)
                yield return new WaitForSeconds(demoVictoryDelay);

            currentSectorEndReached = true;
            TryCompleteCurrentSector();
            yield break;
        }

        // Otherwise, straight chunks are appended ahead of the player, and completion waits until
        // HandleChunkEndReached sees the player reach the armed final chunk's end.
        ArmDynamicFinalOpenChunks();

        if (verboseLogs)
            Debug.Log("[LevelDirector] All sector waves completed. Waiting for the final open chunk end.");

        while (!currentSectorEndReached)
        {
            if (sectorCompleting || levelRunCompleted)
                yield break;

            yield return null;
        }

        TryCompleteCurrentSector();
    }

    /// <summary>
    /// Walks the plan's chunk layout. For each chunk it spawns ahead, waits for the chunk object,
    /// waits for the player to enter, runs that chunk's share of waves, then waits for the exit.
    /// The sector 0 layout splits 2+1+0+2+2+2+3 = 12 waves across seven chunks.
    /// </summary>
    private IEnumerator StaticSectorRoutine()
    {
        if (delayBeforeFirstWave > 0f)
            yield return new WaitForSeconds(delayBeforeFirstWave);

        if (currentSector == null)
            yield break;

        int waveCursor = 0;

        for (int chunkIndex = 0; chunkIndex < currentSector.visualChunkCount; chunkIndex++)
        {
            if (sectorCompleting || levelRunCompleted)
                yield break;

            EnsureChunksSpawnedUntil(chunkIndex + preloadChunksAhead);

            LevelChunk chunk = null;

            // Spawning can fail, for example when a prefab is missing, so it retries once per
            // frame until the chunk exists or the sector ends.
            while (chunk == null)
            {
                if (sectorCompleting || levelRunCompleted)
                    yield break;

                chunk = GetChunk(chunkIndex);

                if (chunk == null)
                {
                    EnsureChunksSpawnedUntil(chunkIndex);
                    yield return null;
                }
            }

            while (!chunk.StartEntered)
            {
                if (sectorCompleting || levelRunCompleted)
                    yield break;

                // Fires the start event from player X as well, in case the chunk's own trigger has
                // not fired.
                if (player != null && player.position.x >= chunk.StartWorldPosition.x)
                {
                    chunk.OnPlayerEnteredStart();
                }

                yield return null;
            }

            var chunkStep = currentSector.GetChunkStep(chunkIndex);
            int wavesInThisChunk = chunkStep != null ? chunkStep.waveCount : 0;

            if (verboseLogs)
            {
                LevelChunkKind chunkKind = chunkStep != null ? chunkStep.kind : LevelChunkKind.Straight;
                Debug.Log($"[LevelDirector] Chunk phase started: {chunkIndex + 1}/{currentSector.visualChunkCount}, " +
                          $"Kind={chunkKind}, Waves={wavesInThisChunk}");
            }

            for (int localWaveIndex = 0; localWaveIndex < wavesInThisChunk; localWaveIndex++)
            {
                // Stops early when the layout asks for more waves than the sector has.
                if (waveCursor >= currentSector.waves.Count)
                    break;

                yield return RunSectorWaveRoutine(waveCursor);
                waveCursor++;
            }

            while (!chunk.EndReached)
            {
                if (sectorCompleting || levelRunCompleted)
                    yield break;

                if (player != null && player.position.x >= chunk.EndWorldPosition.x)
                {
                    chunk.OnPlayerReachedEnd();
                }

                yield return null;
            }

            chunk = null;
        }

        // Waves left over when the layout has too few slots run back to back here after the last
        // chunk.
        while (waveCursor < currentSector.waves.Count)
        {
            Debug.LogWarning($"[LevelDirector] Chunk layout has fewer wave slots than the sector contains. " +
                            $"Running remaining wave {waveCursor + 1}/{currentSector.waves.Count} at the sector end.");

            yield return RunSectorWaveRoutine(waveCursor);
            waveCursor++;
        }

        currentSectorWavesCompleted = true;
        currentSectorEndReached = true;
        currentWaveIndex = currentSector.waves.Count - 1;

        if (verboseLogs)
            Debug.Log("[LevelDirector] All sector chunks and waves completed.");

        TryCompleteCurrentSector();
    }

    /// <summary>
    /// Runs at most once per sector. The reward is kills × per-kill scrap, so 4 kills at 1 scrap
    /// drop 4 circles. With the overrides the window lasts max(2.4, 1.6 × 2.0) = 3.2 s.
    /// </summary>
    private IEnumerator RunCaveExitRepairWindow()
    {
        if (dynamicCaveRepairCompleted)
            yield break;

        int caveScrap = Mathf.Max(
            0,
            dynamicCaveKilledEnemies * Mathf.Max(0, caveScrapPerKilledEnemy)
        );

        bool repairFinished = false;

        // Only one repair window runs at a time, so a previous one is stopped before this one
        // starts.
        if (repairWindowRoutine != null)
            StopCoroutine(repairWindowRoutine);

        repairWindowRoutine = StartCoroutine(RepairWindowRoutine(
            caveScrap,
            caveRepairSeconds,
            delegate
            {
                repairFinished = true;
            }
        ));

        if (verboseLogs)
        {
            Debug.Log($"[LevelDirector] Cave repair window requested. " +
                      $"Killed={dynamicCaveKilledEnemies}, Scrap={caveScrap}");
        }

        while (!repairFinished)
        {
            if (sectorCompleting || levelRunCompleted)
                yield break;

            yield return null;
        }

        // Not set if the sector ends while waiting, so the flag marks only a window that actually
        // finished.
        dynamicCaveRepairCompleted = true;
    }

    /// <summary>
    /// Plays one wave and then its reward. A step with no wave counts as cleared at once with no
    /// reward or repair. The last wave drops its loot without a repair window; other waves open a
    /// window when they carry a reward or repair time.
    /// </summary>
    private IEnumerator RunSectorWaveRoutine(int waveIndex)
    {
        if (currentSector == null)
            yield break;

        if (waveIndex < 0 || waveIndex >= currentSector.waves.Count)
            yield break;

        if (sectorCompleting || levelRunCompleted)
            yield break;

        currentWaveIndex = waveIndex;
        currentWaveFightTimer = 0f;
        var step = currentSector.waves[waveIndex];

        if (step == null || step.wave == null)
        {
            // Clamped so repeated calls cannot push the count past the wave total.
            completedWaveCount = Mathf.Clamp(completedWaveCount + 1, 0, currentSector.waves.Count);
            ReportWaveClearedEvent(waveIndex);
            yield break;
        }

        // No pause before the first wave; delayBeforeFirstWave already covers it.
        if (delayBetweenWaves > 0f && waveIndex > 0)
            yield return new WaitForSeconds(delayBetweenWaves);

        bool waveFinished = false;

        // A one-wave plan. The boss flag passes through from the step, and the encounter is
        // anchored to the player's chunk or the nearest live one.
        var plan = new ChunkEncounterPlan(
            LevelChunkKind.Straight,
            0,
            0f,
            step.isBossWave
        );

        plan.AddWave(step.wave);

        if (verboseLogs)
        {
            Debug.Log($"[LevelDirector] Begin sector wave {waveIndex + 1}/{currentSector.waves.Count}: {step.debugName}");
        }

        GameplayEventHub.ReportEncounterStarted(currentSectorIndex, waveIndex, currentSector.waves.Count);

        encounterDirector.RunEncounter(
            plan,
            GetCurrentOrNearestChunk(),
            currentSectorIndex,
            waveIndex,
            delegate
            {
                waveFinished = true;
            }
        );

        while (!waveFinished)
        {
            // If the sector ends, the routine leaves without counting the wave.
            if (sectorCompleting || levelRunCompleted)
                yield break;

            currentWaveFightTimer += Time.deltaTime;

            yield return null;
        }

        completedWaveCount = Mathf.Clamp(completedWaveCount + 1, 0, currentSector.waves.Count);
        ReportWaveClearedEvent(waveIndex);

        if (verboseLogs)
        {
            Debug.Log($"[LevelDirector] Sector wave completed {completedWaveCount}/{currentSector.waves.Count}: {step.debugName}");
        }

        // Uses the encounter's kill and expected counters, so it must run before another encounter
        // starts.
        int openWaveReward = CalculateOpenWaveScrapReward(step.scrapReward);
        bool isFinalWave = waveIndex >= currentSector.waves.Count - 1;

        if (verboseLogs && step.scrapReward > 0 && encounterDirector != null)
        {
            Debug.Log($"[LevelDirector] Open wave reward: {openWaveReward}/{step.scrapReward}. " +
                      $"Killed={encounterDirector.KilledEnemiesThisEncounter}, " +
                      $"Passed={encounterDirector.PassedEnemiesThisEncounter}, " +
                      $"Cleanup={encounterDirector.CleanedEnemiesThisEncounter}, " +
                      $"Expected={encounterDirector.ExpectedEnemiesThisEncounter}");
        }

        if (isFinalWave)
        {
            if (openWaveReward > 0)
            {
                SpawnRepairRewards(openWaveReward, finalScrapLifeTime);

                if (finalLootCollectDelay > 0f)
                    yield return new WaitForSeconds(finalLootCollectDelay);
            }

            yield break;
        }

        // With the sector 0 data every step has repair seconds above 0, so every non-final wave
        // opens a window even when all enemies escaped.
        if (openWaveReward > 0 || step.repairSeconds > 0f)
        {
            bool repairFinished = false;

            if (repairWindowRoutine != null)
                StopCoroutine(repairWindowRoutine);

            repairWindowRoutine = StartCoroutine(RepairWindowRoutine(
                openWaveReward,
                step.repairSeconds,
                delegate
                {
                    repairFinished = true;
                }
            ));

            while (!repairFinished)
            {
                if (sectorCompleting || levelRunCompleted)
                    yield break;

                yield return null;
            }
        }
    }

    /// <summary>
    /// Reads HP from the player root, or else from any child including inactive ones; without a
    /// PlayerHealth it reports 0/0.
    /// </summary>
    private void ReportWaveClearedEvent(int waveIndex)
    {
        int hp = 0;
        int maxHp = 0;

        if (player != null)
        {
            PlayerHealth health = player.GetComponent<PlayerHealth>();
            if (health == null)
                health = player.GetComponentInChildren<PlayerHealth>(true);

            if (health != null)
            {
                hp = health.CurrentHP;
                maxHp = health.MaxHP;
            }
        }

        GameplayEventHub.ReportWaveCleared(currentSectorIndex, waveIndex, hp, maxHp);
    }

    /// <summary>
    /// Scales the configured reward by the share of expected enemies killed. W3 pays 10 with 3
    /// expected and 2 killed: 10 × 0.667 = 6.67, rounded to 7. Mathf.RoundToInt rounds halves to
    /// even, so 9 × 0.5 = 4.5 gives 4.
    /// </summary>
    private int CalculateOpenWaveScrapReward(int configuredReward)
    {
        configuredReward = Mathf.Max(0, configuredReward);

        if (configuredReward <= 0)
            return 0;

        // Without a director there are no counters, so the full reward is paid.
        if (encounterDirector == null)
            return configuredReward;

        int expected = Mathf.Max(0, encounterDirector.ExpectedEnemiesThisEncounter);
        // Kills are clamped to the expected count, so the ratio never exceeds 1.
        int killed = Mathf.Clamp(encounterDirector.KilledEnemiesThisEncounter, 0, expected);

        // With no expected enemies the wave pays nothing.
        if (expected <= 0)
            return 0;

        float ratio = (float)killed / expected;
        int reward = Mathf.RoundToInt(configuredReward * ratio);

        return Mathf.Clamp(reward, 0, configuredReward);
    }

    /// <summary>
    /// Publishes the global repair flag, starts the player's repair for the same duration, drops
    /// the scrap, and ticks progress each frame. At the end it clears the flags and its own handle
    /// and then calls onFinished, which is how the waiting wave or cave routine resumes.
    /// </summary>
    private IEnumerator RepairWindowRoutine(int scrapReward, float repairSeconds, Action onFinished)
    {
        IsGlobalRepairWindowActive = true;
        CurrentRepairWindowProgress01 = 0f;
        // Stored so that a skip can call the same callback even though stopping the coroutine
        // skips its ending.
        repairWindowFinished = onFinished;

        float duration = Mathf.Max(minRepairWindowSeconds, repairSeconds * repairDurationMultiplier);
        float scrapLifeTime = duration + extraScrapLifeAfterRepair;

        ResolvePlayerRepair();

        if (playerRepair != null)
        {
            playerRepair.RunRepairWindow(duration);
        }

        SpawnRepairRewards(scrapReward, scrapLifeTime);

        if (verboseLogs)
            Debug.Log($"[LevelDirector] Repair window started: {duration:0.0}s");

        float timer = 0f;

        // A zero duration skips the loop, so the progress division never runs with a zero divisor.
        while (timer < duration)
        {
            timer += Time.deltaTime;
            CurrentRepairWindowProgress01 = Mathf.Clamp01(timer / duration);
            yield return null;
        }

        if (!keepScrapAfterRepairWindow)
            ClearRewards();

        IsGlobalRepairWindowActive = false;
        CurrentRepairWindowProgress01 = 0f;
        repairWindowRoutine = null;

        if (verboseLogs)
            Debug.Log("[LevelDirector] Repair window ended.");

        if (onFinished != null)
            onFinished();
    }

    /// <summary>
    /// Keeps the current PlayerWindowRepair while its object is active in the hierarchy; otherwise
    /// it takes one from the player root, adding one if the player has none.
    /// </summary>
    private void ResolvePlayerRepair()
    {
        if (playerRepair != null && playerRepair.gameObject.activeInHierarchy)
            return;

        playerRepair = null;

        if (player == null)
            return;

        playerRepair = player.GetComponent<PlayerWindowRepair>();

        if (playerRepair == null)
            playerRepair = player.gameObject.AddComponent<PlayerWindowRepair>();
    }

    /// <summary>
    /// Ends the window early. Unlike a normal end, it always destroys the uncollected rewards.
    /// </summary>
    private void StopRepairWindowImmediately()
    {
        if (repairWindowRoutine != null)
        {
            // Stopping the coroutine skips its own end, so its onFinished is called below and a
            // routine waiting on it goes on.
            StopCoroutine(repairWindowRoutine);
            repairWindowRoutine = null;
        }

        ClearRewards();

        IsGlobalRepairWindowActive = false;
        CurrentRepairWindowProgress01 = 0f;

        if (verboseLogs)
            Debug.Log("[LevelDirector] Repair window skipped.");

        // The callback is taken and cleared before it is invoked, so a second skip cannot resume
        // the waiter twice.
        Action finished = repairWindowFinished;
        repairWindowFinished = null;

        if (finished != null)
            finished();
    }

    /// <summary>
    /// Gate for finishing a sector: a loaded sector, no completion in progress, all waves done and
    /// the end reached.
    /// </summary>
    private void TryCompleteCurrentSector()
    {
        if (currentSector == null)
            return;

        if (sectorCompleting || levelRunCompleted)
            return;

        if (!currentSectorWavesCompleted)
            return;

        if (!currentSectorEndReached)
            return;

        CompleteCurrentSector();
    }

    /// <summary>
    /// Pays out and tears down the sector. sectorCompleting stays set until the next StartSector,
    /// which halts streaming and ends every waiting loop. If more sectors remain, it waits for
    /// ContinueToNextSectorAfterUpgrade; with the single sector built here, it finishes the whole
    /// run.
    /// </summary>
    private void CompleteCurrentSector()
    {
        if (sectorCompleting || levelRunCompleted)
            return;

        sectorCompleting = true;

        if (verboseLogs)
            Debug.Log($"[LevelDirector] Sector completed: {currentSectorIndex + 1}");

        GameplayEventHub.ReportSectionCleared(currentSectorIndex);

        int sectorClearScrap = GetSectorClearScrapReward();
        AddScrap(sectorClearScrap, "sector_clear");
        // The clear reward is added to the run total here; for pickups, NotifyRewardCollected does
        // it.
        collectedScrapThisRun += sectorClearScrap;

        if (verboseLogs)
            Debug.Log($"[LevelDirector] Sector clear reward: +{sectorClearScrap} scrap.");

        StopRuntimeCoroutines();
        ClearRuntimeObjects();

        int nextSectorIndex = currentSectorIndex + 1;

        if (nextSectorIndex < sectorPlans.Count)
        {
            TryNotifyGameFlowSectorCompleted();

            if (verboseLogs)
            {
                Debug.Log($"[LevelDirector] Sector {currentSectorIndex + 1} completed. Waiting for result panel / upgrade shop.");
            }
        }
        else
        {
            CompleteWholeLevelRun();
        }
    }

    /// <summary>
    /// Builds a spawn entry whose X offset is raised to the enemy type's minimum. A shooter at 20
    /// is pushed to 25, while W3's shooter at 28 stays at 28.
    /// </summary>
    private EnemySpawnEntry SpawnAt(
        float startDelay,
        LevelEnemyId enemyId,
        int count,
        float offsetXFromPlayer,
        float offsetYFromPlayer,
        float delayBetween,
        float yJitter,
        LevelSpawnPointRole role)
    {
        float safeOffsetX = Mathf.Max(offsetXFromPlayer, GetSafeSpawnOffsetX(enemyId));

        return new EnemySpawnEntry(
            enemyId,
            count,
            startDelay,
            delayBetween,
            new Vector2(safeOffsetX, offsetYFromPlayer),
            Vector2.zero,
            yJitter,
            false,
            role
        );
    }

    private void TryNotifyGameFlowSectorCompleted()
    {
        if (GameFlowManager.Instance == null)
        {
            Debug.LogWarning("[LevelDirector] GameFlowManager.Instance is missing. Sector completion was logged only.");
            return;
        }

        GameFlowManager.Instance.SectorCompleted(currentSectorIndex);
    }

    /// <summary>
    /// Starts the next sector from levelOrigin again rather than from where the last one ended;
    /// chunk indexes restart at 0 because completion cleared them.
    /// </summary>
    public void ContinueToNextSectorAfterUpgrade()
    {
        if (currentSector == null)
            return;

        int nextSectorIndex = currentSectorIndex + 1;

        if (nextSectorIndex >= sectorPlans.Count)
        {
            CompleteWholeLevelRun();
            return;
        }

        Vector3 nextStartPosition = transform.position;

        if (levelOrigin != null)
            nextStartPosition = levelOrigin.position;

        StartSector(nextSectorIndex, nextStartPosition);
    }

    /// <summary>
    /// Same start as ContinueToNextSectorAfterUpgrade, but after sectorTransitionDelay.
    /// </summary>
    private IEnumerator StartNextSectorAfterDelay(int nextSectorIndex, Vector3 nextSectorStartPosition)
    {
        if (sectorTransitionDelay > 0f)
            yield return new WaitForSeconds(sectorTransitionDelay);

        StartSector(nextSectorIndex, nextSectorStartPosition);
    }

    /// <summary>
    /// Runs once per run. Runtime objects are cleared again here because this can be reached
    /// directly from ContinueToNextSectorAfterUpgrade.
    /// </summary>
    private void CompleteWholeLevelRun()
    {
        if (levelRunCompleted)
            return;

        levelRunCompleted = true;
        GameplayEventHub.ReportLevelCompleted();

        ClearRuntimeObjects();

        if (verboseLogs)
        {
            Debug.Log($"[LevelDirector] Full level completed. Test scrap collected: {collectedScrapThisRun}");
        }

        TryNotifyGameFlowLevelCompleted();
    }

    /// <summary>
    /// Static-flow streaming. With preload 2 and the player in chunk 3, chunks up to 5 are spawned
    /// (clamped to the last chunk, 6); with keepChunksBehind 0, chunks 0–2 are destroyed once the
    /// player is safely past them.
    /// </summary>
    private void UpdateChunkStreaming()
    {
        if (currentSector == null)
            return;

        if (sectorCompleting || levelRunCompleted)
            return;

        if (player == null)
            return;

        if (IsDynamicSingleCaveFlowActive())
        {
            UpdateDynamicChunkStreaming();
            return;
        }

        int totalChunkCount = currentSector.visualChunkCount;
        // Shortcut chunks can overlap. Player X alone must never unlock a future shortcut.
        // Advance only by the current chunk's own EndAnchor: before that point we are still
        // standing in the previous chunk, even if the next chunk's EntryAnchor is already behind the ship.
        playerChunkIndex = ResolvePlayerChunkIndex(player.position.x, Mathf.Max(0, totalChunkCount - 1));

        int targetChunkIndex = Mathf.Clamp(playerChunkIndex + preloadChunksAhead, 0, totalChunkCount - 1);
        EnsureChunksSpawnedUntil(targetChunkIndex);

        int minAllowedChunk = playerChunkIndex - keepChunksBehind;
        DestroyChunksBehind(minAllowedChunk);

        UpdateCurrentChunkTriggers();

        // Also ends the sector by position, in case the last chunk's end trigger was missed.
        LevelChunk lastChunk = GetChunk(totalChunkCount - 1);
        if (lastChunk != null && player.position.x >= lastChunk.EndWorldPosition.x)
        {
            currentSectorEndReached = true;
            TryCompleteCurrentSector();
        }
    }


    /// <summary>
    /// Dynamic-flow streaming. The player index cannot go past the last spawned chunk, and once the
    /// final route is armed, nothing is spawned beyond its final chunk.
    /// </summary>
    private void UpdateDynamicChunkStreaming()
    {
        // Covers a sector that began with nothing spawned in this flow.
        if (lastSpawnedChunkIndex < 0)
        {
            // Экстренная защита на случай, если dynamic flow был включён после Start.
            EnsureChunksSpawnedUntil(Mathf.Max(0, preloadChunksAhead));
        }

        int highestAllowed = Mathf.Max(0, lastSpawnedChunkIndex);
        playerChunkIndex = ResolvePlayerChunkIndex(player.position.x, highestAllowed);

        // В динамическом сценарии не держим заранее позиции, которых ещё нет.
        int targetChunkIndex = playerChunkIndex + Mathf.Max(0, preloadChunksAhead);

        if (dynamicFinalChunkArmed)
            targetChunkIndex = Mathf.Min(targetChunkIndex, dynamicFinalChunkIndex);

        EnsureChunksSpawnedUntil(targetChunkIndex);

        int minAllowedChunk = playerChunkIndex - keepChunksBehind;
        DestroyChunksBehind(minAllowedChunk);

        UpdateCurrentChunkTriggers();

        // Reaching the final chunk's end by X raises the chunk's own end event, which leads to
        // HandleChunkEndReached.
        if (dynamicFinalChunkArmed)
        {
            LevelChunk finalChunk = GetChunk(dynamicFinalChunkIndex);
            if (finalChunk != null && player.position.x >= finalChunk.EndWorldPosition.x)
            {
                finalChunk.OnPlayerReachedEnd();
            }
        }
    }

    /// <summary>
    /// Fires the start and end events of the player's current chunk from X. The chunk's own flags
    /// keep each event from firing twice.
    /// </summary>
    private void UpdateCurrentChunkTriggers()
    {
        LevelChunk currentChunk = GetChunk(playerChunkIndex);

        if (currentChunk == null)
            return;

        if (!currentChunk.StartEntered && player.position.x >= currentChunk.StartWorldPosition.x)
        {
            currentChunk.OnPlayerEnteredStart();
        }

        if (!currentChunk.EndReached && player.position.x >= currentChunk.EndWorldPosition.x)
        {
            currentChunk.OnPlayerReachedEnd();
        }
    }

    /// <summary>
    /// Moves the cached index forward past every chunk whose end the player has crossed, then back
    /// while the player is before a chunk's start. With chunks [0,40] and [40,80], cached index 0,
    /// player X 85 and a limit of 2, it returns 2. It depends on positions being kept after chunks
    /// are destroyed.
    /// </summary>
    private int ResolvePlayerChunkIndex(float playerX, int highestAllowedIndex)
    {
        highestAllowedIndex = Mathf.Max(0, highestAllowedIndex);

        int idx = Mathf.Clamp(playerChunkIndex, 0, highestAllowedIndex);

        // Advance through already-spawned chunks only after the player actually crosses this
        // chunk's EndAnchor.
        while (idx < highestAllowedIndex)
        {
            if (!chunkEndPositions.TryGetValue(idx, out Vector3 end))
                break;

            if (playerX < end.x - 0.001f)
                break;

            // Chunks skipped in one frame still get their end event, so cave and final-chunk logic
            // are not missed.
            LevelChunk endingChunk = GetChunk(idx);
            if (endingChunk != null && !endingChunk.EndReached)
                endingChunk.OnPlayerReachedEnd();

            idx++;
        }

        // If streaming moved our cached index forward too aggressively, step back while the
        // player is still before this chunk's own start.
        while (idx > 0)
        {
            if (!chunkStartPositions.TryGetValue(idx, out Vector3 start))
                break;

            if (playerX >= start.x - 0.001f)
                break;

            idx--;
        }

        return Mathf.Clamp(idx, 0, highestAllowedIndex);
    }

    /// <summary>
    /// Spawns chunks in order up to the clamped target; with last spawned 1 and target 3, it spawns
    /// 2 and then 3. In the dynamic flow the target is capped by the safety limit and the armed
    /// final chunk, and kinds are created first so that each index has a kind.
    /// </summary>
    private void EnsureChunksSpawnedUntil(int targetChunkIndex)
    {
        if (currentSector == null)
            return;

        if (IsDynamicSingleCaveFlowActive())
        {
            int dynamicLimit = Mathf.Max(0, dynamicChunkSafetyLimit - 1);
            targetChunkIndex = Mathf.Clamp(targetChunkIndex, 0, dynamicLimit);

            if (dynamicFinalChunkArmed)
                targetChunkIndex = Mathf.Min(targetChunkIndex, dynamicFinalChunkIndex);

            EnsureRuntimeChunkKindsUntil(targetChunkIndex);
        }
        else
        {
            targetChunkIndex = Mathf.Clamp(targetChunkIndex, 0, currentSector.visualChunkCount - 1);
        }

        while (lastSpawnedChunkIndex < targetChunkIndex)
        {
            // If the spawn fails here, lastSpawnedChunkIndex does not advance and the loop stops
            // instead of asking again.
            int before = lastSpawnedChunkIndex;
            SpawnRuntimeChunk(lastSpawnedChunkIndex + 1);
            if (lastSpawnedChunkIndex == before)
                break;
        }
    }

    /// <summary>
    /// Spawns one chunk at its index. It picks the kind from the runtime list (dynamic) or the plan
    /// (static), instantiates a prefab, aligns its start to the previous chunk's end, and records
    /// its positions and length. A missing prefab logs an error and leaves lastSpawnedChunkIndex
    /// unchanged.
    /// </summary>
    private void SpawnRuntimeChunk(int chunkIndex)
    {
        if (currentSector == null)
            return;

        bool dynamicFlow = IsDynamicSingleCaveFlowActive();

        if (chunkIndex < 0)
            return;

        if (dynamicFlow)
        {
            if (chunkIndex >= dynamicChunkSafetyLimit)
            {
                Debug.LogError($"[LevelDirector] Dynamic chunk safety limit reached: {dynamicChunkSafetyLimit}");
                return;
            }

            EnsureRuntimeChunkKindsUntil(chunkIndex);

            if (chunkIndex >= runtimeChunkKinds.Count)
                return;
        }
        else if (chunkIndex >= currentSector.visualChunkCount)
        {
            return;
        }

        if (activeChunks.ContainsKey(chunkIndex))
            return;

        LevelChunkKind chunkKind;

        if (dynamicFlow)
        {
            // Safe to index: the guard above returned unless the kinds list covers this index.
            chunkKind = runtimeChunkKinds[chunkIndex];
        }
        else
        {
            var chunkStep = currentSector.GetChunkStep(chunkIndex);
            chunkKind = chunkStep != null ? chunkStep.kind : LevelChunkKind.Straight;
        }

        GameObject prefab = GetChunkPrefab(chunkKind, currentSectorIndex, chunkIndex);

        if (prefab == null)
        {
            Debug.LogError($"[LevelDirector] Missing chunk prefab for kind: {chunkKind}");
            return;
        }

        Transform parent = chunkParent != null ? chunkParent : transform;
        GameObject chunkObject = Instantiate(prefab, parent);

        chunkObject.name = $"Sector_{currentSectorIndex + 1}_Chunk_{chunkIndex + 1}_{chunkKind}_{prefab.name}";

        // Prefabs may be saved inactive; the chunk must be active for its triggers to work.
        if (!chunkObject.activeSelf)
            chunkObject.SetActive(true);

        LevelChunk chunk = chunkObject.GetComponent<LevelChunk>();

        if (chunk == null)
            chunk = chunkObject.AddComponent<LevelChunk>();

        // The dynamic flow marks only the armed final chunk as last; the static flow marks the
        // last layout entry.
        bool lastChunkFlag = dynamicFlow
            ? (dynamicFinalChunkArmed && chunkIndex == dynamicFinalChunkIndex)
            : (chunkIndex == currentSector.visualChunkCount - 1);
        chunk.ConfigureRuntime(this, currentSectorIndex, chunkIndex, lastChunkFlag);

        // Configured before alignment so the chunk knows its owner and index when it is moved.
        Vector3 chunkStartPosition = ResolveChunkStartPosition(chunkIndex);
        chunk.AlignStartTo(chunkStartPosition);

        chunk.SetActiveChunk(true);

        Vector3 start = chunk.StartWorldPosition;
        Vector3 end = chunk.EndWorldPosition;

        chunkStartPositions[chunkIndex] = start;
        chunkEndPositions[chunkIndex] = end;

        float realLength = Mathf.Abs(end.x - start.x);

        // Lengths of 1 or less are ignored so that a chunk without proper anchors does not shrink
        // the estimate.
        if (realLength > 1f)
        {
            measuredChunkLength = realLength;
        }

        activeChunks[chunkIndex] = chunk;
        lastSpawnedChunkIndex = Mathf.Max(lastSpawnedChunkIndex, chunkIndex);

        if (verboseLogs)
        {
            string total = dynamicFlow
                ? (dynamicFinalChunkArmed ? (dynamicFinalChunkIndex + 1).ToString() : "dynamic")
                : currentSector.visualChunkCount.ToString();
            Debug.Log($"[LevelDirector] Spawned chunk {chunkIndex + 1}/{total}: " +
                      $"Kind={chunkKind}, Length={realLength:0.##}, Name={chunk.name}");
        }
    }

    /// <summary>
    /// Chunk 0 starts at the sector start and each later chunk at the recorded end of the one
    /// before. Without that record, the position is estimated: with the start at x=0 and length 40,
    /// chunk 3 is placed at x=120.
    /// </summary>
    private Vector3 ResolveChunkStartPosition(int chunkIndex)
    {
        if (chunkIndex <= 0)
            return currentSectorStartPosition;

        if (chunkEndPositions.TryGetValue(chunkIndex - 1, out Vector3 previousEnd))
            return previousEnd;

        return currentSectorStartPosition + Vector3.right * measuredChunkLength * chunkIndex;
    }

    /// <summary>
    /// Destroys chunks behind the allowed index once the player is past their end plus the safety
    /// distance. The cave also waits for caveUnloadDelaySeconds after its exit and uses at least
    /// caveUnloadExtraDistance, so with its end at 300 and extra 10, player X must exceed 310. Keys
    /// are collected and removed after the loop because the dictionary cannot change during
    /// foreach.
    /// </summary>
    private void DestroyChunksBehind(int minAllowedChunk)
    {
        if (activeChunks.Count == 0)
            return;

        List<int> toRemove = null;

        foreach (var pair in activeChunks)
        {
            int chunkIndex = pair.Key;
            LevelChunk chunk = pair.Value;

            if (chunkIndex < minAllowedChunk)
            {
                // A destroyed chunk or a missing player skips the distance test, so the entry is
                // removed at once.
                if (chunk != null && player != null)
                {
                    float safetyDistance = Mathf.Max(0f, chunkDestroySafetyDistance);

                    if (IsDynamicSingleCaveFlowActive() && chunkIndex == dynamicCaveChunkIndex)
                    {
                        // A cave that has not been exited (time -1) or has left only recently
                        // stays loaded.
                        if (dynamicCaveExitTime < 0f || Time.time < dynamicCaveExitTime + Mathf.Max(0f, caveUnloadDelaySeconds))
                            continue;

                        safetyDistance = Mathf.Max(safetyDistance, Mathf.Max(0f, caveUnloadExtraDistance));
                    }

                    float passThreshold = chunk.EndWorldPosition.x + safetyDistance;

                    if (player.position.x <= passThreshold)
                        continue;
                }

                if (toRemove == null)
                    toRemove = new List<int>();

                toRemove.Add(chunkIndex);

                if (chunk != null)
                    Destroy(chunk.gameObject);
            }
        }

        if (toRemove == null)
            return;

        for (int i = 0; i < toRemove.Count; i++)
        {
            activeChunks.Remove(toRemove[i]);
        }
    }

    private LevelChunk GetChunk(int chunkIndex)
    {
        if (activeChunks.TryGetValue(chunkIndex, out LevelChunk chunk))
            return chunk;

        return null;
    }

    /// <summary>
    /// Returns the player's chunk, or else the live chunk closest by index; on a tie the first one
    /// enumerated wins. Returns null when no chunks are alive.
    /// </summary>
    private LevelChunk GetCurrentOrNearestChunk()
    {
        LevelChunk current = GetChunk(playerChunkIndex);

        if (current != null)
            return current;

        if (activeChunks.Count == 0)
            return null;

        LevelChunk best = null;
        int bestDistance = int.MaxValue;

        foreach (var pair in activeChunks)
        {
            if (pair.Value == null)
                continue;

            int distance = Mathf.Abs(pair.Key - playerChunkIndex);

            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = pair.Value;
            }
        }

        return best;
    }

    /// <summary>
    /// End of the armed final chunk, the last spawned chunk (dynamic) or the last layout chunk
    /// (static). Without a recorded end it is estimated: index 6 at length 40 from x=0 gives x=280.
    /// </summary>
    private Vector3 GetSectorEndPosition()
    {
        int endChunkIndex;

        if (IsDynamicSingleCaveFlowActive())
        {
            endChunkIndex = dynamicFinalChunkArmed ? dynamicFinalChunkIndex : Mathf.Max(0, lastSpawnedChunkIndex);
        }
        else
        {
            endChunkIndex = currentSector != null ? currentSector.visualChunkCount - 1 : 0;
        }

        if (chunkEndPositions.TryGetValue(endChunkIndex, out Vector3 endPosition))
            return endPosition;

        return currentSectorStartPosition + Vector3.right * measuredChunkLength * Mathf.Max(1, endChunkIndex + 1);
    }

    /// <summary>
    /// Player distance from the sector start over the estimated length: 100 units into a 280-unit
    /// sector gives about 0.36.
    /// </summary>
    private float GetTravelProgress01()
    {
        if (currentSector == null || player == null)
            return 0f;

        float estimatedSectorLength = GetEstimatedSectorLength();

        return Mathf.Clamp01((player.position.x - currentSectorStartPosition.x) / Mathf.Max(1f, estimatedSectorLength));
    }

    /// <summary>
    /// Adds each chunk's recorded length (at least 1) or the fallback length; the dynamic flow
    /// counts the kinds created so far.
    /// </summary>
    private float GetEstimatedSectorLength()
    {
        if (currentSector == null)
            return Mathf.Max(1f, fallbackChunkLength);

        int chunkCount = IsDynamicSingleCaveFlowActive()
            ? Mathf.Max(1, runtimeChunkKinds.Count)
            : currentSector.visualChunkCount;

        float total = 0f;

        for (int i = 0; i < chunkCount; i++)
        {
            if (chunkStartPositions.TryGetValue(i, out Vector3 start) &&
                chunkEndPositions.TryGetValue(i, out Vector3 end))
            {
                total += Mathf.Max(1f, Mathf.Abs(end.x - start.x));
            }
            else
            {
                total += Mathf.Max(1f, fallbackChunkLength);
            }
        }

        return Mathf.Max(1f, total);
    }

    /// <summary>
    /// Completed waves plus the running encounter's progress over the wave count. During a repair
    /// window the current encounter counts as 1.
    /// </summary>
    private float GetWaveProgress01()
    {
        if (currentSector == null || currentSector.waves.Count == 0)
            return 0f;

        float encounterProgress = 0f;

        if (encounterDirector != null && encounterDirector.IsRunning)
            encounterProgress = encounterDirector.CurrentEncounterProgress01;

        if (IsGlobalRepairWindowActive)
            encounterProgress = 1f;

        return Mathf.Clamp01((completedWaveCount + encounterProgress) / currentSector.waves.Count);
    }



    /// <summary>
    /// All three must hold. After the Awake overrides this is true exactly while the current sector
    /// index is 0.
    /// </summary>
    private bool IsDynamicSingleCaveFlowActive()
    {
        return useSingleCaveFlowInSector1 &&
               currentSectorIndex == 0 &&
               allowCaveChunks;
    }

    private void BeginCaveParallaxAlignment()
    {
        if (caveParallaxAlignmentActive)
            return;

        caveParallaxAlignmentActive = true;
    }

    /// <summary>
    /// Reaching the cave end hands every active parallax layer a settle period and a run of forced
    /// recenter frames. The search includes inactive objects, but only active, enabled layers are
    /// touched.
    /// </summary>
    private void EndCaveParallaxAlignment()
    {
        caveParallaxAlignmentActive = false;
        ParallaxLayer2D[] layers = UnityEngine.Object.FindObjectsByType<ParallaxLayer2D>(FindObjectsInactive.Include, FindObjectsSortMode.None);

        for (int i = 0; i < layers.Length; i++)
        {
            ParallaxLayer2D layer = layers[i];
            if (layer == null || !layer.isActiveAndEnabled)
                continue;

            layer.EndContinuousVerticalCameraAlignment(caveParallaxSettleSeconds);
            layer.RequestRecenter(caveParallaxRecenterFrames);
        }
    }

    /// <summary>
    /// Stops vertical camera following at once, unlike the settled end used at the cave exit;
    /// recentering is optional.
    /// </summary>
    private void StopCaveParallaxAlignment(bool recenter)
    {
        caveParallaxAlignmentActive = false;
        ParallaxLayer2D[] layers = UnityEngine.Object.FindObjectsByType<ParallaxLayer2D>(FindObjectsInactive.Include, FindObjectsSortMode.None);

        for (int i = 0; i < layers.Length; i++)
        {
            ParallaxLayer2D layer = layers[i];
            if (layer == null || !layer.isActiveAndEnabled)
                continue;

            layer.StopVerticalCameraAlignment();

            if (recenter)
                layer.RequestRecenter(caveParallaxRecenterFrames);
        }
    }

    /// <summary>
    /// Puts the cave and final-route state back to not scheduled and resets the parallax, which
    /// StartSector and ClearRuntimeObjects rely on.
    /// </summary>
    private void ResetDynamicChunkFlow()
    {
        StopCaveParallaxAlignment(true);

        dynamicCaveRequested = false;
        dynamicCaveSpawned = false;
        dynamicCaveCompleted = false;
        dynamicCaveRepairCompleted = false;
        dynamicCaveChunkIndex = -1;
        dynamicCaveKilledEnemies = 0;
        dynamicCaveExitTime = -1f;
        dynamicFinalChunkArmed = false;
        dynamicFinalChunkIndex = -1;
    }

    /// <summary>
    /// Appends kinds up to the target. The first slot appended after the cave is requested becomes
    /// the cave, and all others are Straight. With 5 kinds, the cave requested and target 7, index
    /// 5 becomes the cave and 6–7 are Straight. It never grows past the armed final index.
    /// </summary>
    private void EnsureRuntimeChunkKindsUntil(int targetChunkIndex)
    {
        targetChunkIndex = Mathf.Clamp(targetChunkIndex, 0, Mathf.Max(0, dynamicChunkSafetyLimit - 1));

        while (runtimeChunkKinds.Count <= targetChunkIndex)
        {
            if (dynamicFinalChunkArmed && runtimeChunkKinds.Count > dynamicFinalChunkIndex)
                break;

            if (dynamicCaveRequested && !dynamicCaveSpawned)
            {
                dynamicCaveChunkIndex = runtimeChunkKinds.Count;
                runtimeChunkKinds.Add(LevelChunkKind.CaveInterior);
                dynamicCaveSpawned = true;

                if (verboseLogs)
                    Debug.Log($"[LevelDirector] Long cave assigned to runtime chunk {dynamicCaveChunkIndex + 1}.");
            }
            else
            {
                runtimeChunkKinds.Add(LevelChunkKind.Straight);
            }
        }
    }

    /// <summary>
    /// Places the cave at the first chunk the player has not reached. If the player is in chunk 4
    /// and chunks 5–6 are preloaded ahead, those two are destroyed and trimmed, so that index 5
    /// becomes the cave and is respawned along with preload chunks after it.
    /// </summary>
    private void ScheduleLongCaveAsNextChunk()
    {
        if (dynamicCaveRequested)
            return;

        int insertionIndex = FindNextSafeFutureChunkIndex();
        // The trim must come before the flags are set, so that the next appended kind lands
        // exactly at the insertion index.
        TrimRuntimeChunksFrom(insertionIndex);

        dynamicCaveRequested = true;
        dynamicCaveSpawned = false;
        dynamicCaveCompleted = false;
        dynamicCaveChunkIndex = -1;

        EnsureRuntimeChunkKindsUntil(insertionIndex);
        EnsureChunksSpawnedUntil(insertionIndex + Mathf.Max(0, preloadChunksAhead));

        if (verboseLogs)
        {
            Debug.Log($"[LevelDirector] Wave gate reached after {completedWaveCount} completed waves. " +
                      $"Long cave scheduled at next safe boundary, runtime chunk {dynamicCaveChunkIndex + 1}.");
        }
    }

    /// <summary>
    /// Trims everything ahead of the player and appends openChunksAfterFinalWave Straight chunks,
    /// at least one. With start 20 and count 1, chunk 20 is final. The padding loop fills any gap
    /// between the current kinds and start.
    /// </summary>
    private void ArmDynamicFinalOpenChunks()
    {
        if (dynamicFinalChunkArmed)
            return;

        int start = FindNextSafeFutureChunkIndex();
        TrimRuntimeChunksFrom(start);

        int count = Mathf.Max(1, openChunksAfterFinalWave);

        while (runtimeChunkKinds.Count < start)
            runtimeChunkKinds.Add(LevelChunkKind.Straight);

        for (int i = 0; i < count; i++)
            runtimeChunkKinds.Add(LevelChunkKind.Straight);

        dynamicFinalChunkArmed = true;
        dynamicFinalChunkIndex = start + count - 1;

        EnsureChunksSpawnedUntil(dynamicFinalChunkIndex);

        if (verboseLogs)
        {
            Debug.Log($"[LevelDirector] Final open route armed. " +
                      $"Final runtime chunk: {dynamicFinalChunkIndex + 1}.");
        }
    }

    /// <summary>
    /// Returns the first spawned chunk after the player's chunk whose start lies more than 0.5
    /// units ahead of the player, so no chunk under the ship is replaced. Without one, it returns
    /// the index after the last spawned chunk.
    /// </summary>
    private int FindNextSafeFutureChunkIndex()
    {
        int result = Mathf.Max(0, playerChunkIndex + 1);

        if (player == null)
            return result;

        float playerX = player.position.x;

        for (int i = result; i <= lastSpawnedChunkIndex; i++)
        {
            if (chunkStartPositions.TryGetValue(i, out Vector3 start))
            {
                if (start.x > playerX + 0.5f)
                    return i;

                result = i + 1;
            }
        }

        return Mathf.Max(result, lastSpawnedChunkIndex + 1);
    }

    /// <summary>
    /// Destroys active chunks at or above the index, drops their positions and kinds, then sets
    /// lastSpawnedChunkIndex to the larger of index−1 and the highest chunk still alive. Trimming
    /// at 5 with chunks 3–4 alive gives 4.
    /// </summary>
    private void TrimRuntimeChunksFrom(int firstIndexToRemove)
    {
        firstIndexToRemove = Mathf.Max(0, firstIndexToRemove);

        List<int> toRemove = new List<int>();

        foreach (var pair in activeChunks)
        {
            if (pair.Key >= firstIndexToRemove)
            {
                toRemove.Add(pair.Key);

                if (pair.Value != null)
                    Destroy(pair.Value.gameObject);
            }
        }

        for (int i = 0; i < toRemove.Count; i++)
            activeChunks.Remove(toRemove[i]);

        List<int> positionsToRemove = new List<int>();

        foreach (var pair in chunkStartPositions)
        {
            if (pair.Key >= firstIndexToRemove)
                positionsToRemove.Add(pair.Key);
        }

        for (int i = 0; i < positionsToRemove.Count; i++)
        {
            int key = positionsToRemove[i];
            chunkStartPositions.Remove(key);
            chunkEndPositions.Remove(key);
        }

        if (runtimeChunkKinds.Count > firstIndexToRemove)
        {
            runtimeChunkKinds.RemoveRange(firstIndexToRemove, runtimeChunkKinds.Count - firstIndexToRemove);
        }

        lastSpawnedChunkIndex = firstIndexToRemove - 1;

        foreach (var pair in activeChunks)
            lastSpawnedChunkIndex = Mathf.Max(lastSpawnedChunkIndex, pair.Key);
    }

    /// <summary>
    /// Straight kinds use straight prefabs; other kinds use cave prefabs when caves are allowed and
    /// any exist, and straight ones otherwise. The choice is fixed per position: with two valid
    /// prefabs, sector 0 chunk 3 gives (0 + 51) % 2 = 1.
    /// </summary>
    private GameObject GetChunkPrefab(LevelChunkKind kind, int sectorIndex, int chunkIndex)
    {
        GameObject[] sourcePrefabs = straightChunkPrefabs;

        if (allowCaveChunks && kind != LevelChunkKind.Straight)
        {
            sourcePrefabs = HasAnyPrefab(caveChunkPrefabs) ? caveChunkPrefabs : straightChunkPrefabs;
        }

        // Returns null when the chosen list has no usable prefab; SpawnRuntimeChunk logs that and
        // spawns nothing.
        if (!HasAnyPrefab(sourcePrefabs))
            return null;

        List<GameObject> validPrefabs = new List<GameObject>();

        for (int i = 0; i < sourcePrefabs.Length; i++)
        {
            if (sourcePrefabs[i] != null)
                validPrefabs.Add(sourcePrefabs[i]);
        }

        if (validPrefabs.Count == 0)
            return null;

        int index = Mathf.Abs((sectorIndex * 31 + chunkIndex * 17) % validPrefabs.Count);

        return validPrefabs[index];
    }

    private bool HasAnyPrefab(GameObject[] prefabs)
    {
        if (prefabs == null || prefabs.Length == 0)
            return false;

        for (int i = 0; i < prefabs.Length; i++)
        {
            if (prefabs[i] != null)
                return true;
        }

        return false;
    }
    /// <summary>
    /// Splits the scrap across at most maxRewardCircles circles, giving the remainder one extra
    /// each to the first circles. 20 scrap with 8 circles gives a base of 2 with remainder 4, so
    /// four circles hold 3 and four hold 2. Five scrap makes five circles of 1.
    /// </summary>
    private void SpawnRepairRewards(int scrapReward, float scrapLifeTime)
    {
        // Removes entries for pickups already destroyed elsewhere so the list does not keep dead
        // references.
        ClearNullRewards();

        int circleCount = Mathf.Clamp(scrapReward, 0, maxRewardCircles);

        if (circleCount <= 0)
            return;

        int basePerCircle = scrapReward / circleCount;
        int remainder = scrapReward % circleCount;

        for (int i = 0; i < circleCount; i++)
        {
            int circleScrapAmount = basePerCircle + (i < remainder ? 1 : 0);

            Vector3 spawnPos = ResolveRewardSpawnPosition(i);
            GameObject circle = CreateRewardCircle(spawnPos);

            ScrapCirclePickup pickup = circle.GetComponent<ScrapCirclePickup>();

            if (pickup == null)
                pickup = circle.AddComponent<ScrapCirclePickup>();

            pickup.Configure(this, circleScrapAmount, scrapLifeTime);
            activeRewards.Add(circle);
        }
    }

    private void ClearNullRewards()
    {
        for (int i = activeRewards.Count - 1; i >= 0; i--)
        {
            if (activeRewards[i] == null)
                activeRewards.RemoveAt(i);
        }
    }
    /// <summary>
    /// Places a circle at the player's position plus the offset, scattered randomly within
    /// rewardScatterRadius and flattened to z=0. Without a player, this object's position is the
    /// base.
    /// </summary>
    private Vector3 ResolveRewardSpawnPosition(int rewardIndex)
    {
        Vector3 baseOrigin = transform.position;

        if (player != null)
            baseOrigin = player.position + (Vector3)rewardSpawnOffsetFromPlayer;

        Vector2 randomOffset = UnityEngine.Random.insideUnitCircle * rewardScatterRadius;
        Vector3 spawnPos = baseOrigin + (Vector3)randomOffset;
        spawnPos.z = 0f;

        return spawnPos;
    }

    /// <summary>
    /// Uses the scrap prefab when set. Otherwise it builds a circle with a shared sprite and a
    /// trigger collider of radius 0.5.
    /// </summary>
    private GameObject CreateRewardCircle(Vector3 position)
    {
        Transform parent = rewardParent != null ? rewardParent : transform;
        GameObject circle;

        if (scrapCirclePrefab != null)
        {
            circle = Instantiate(scrapCirclePrefab, position, Quaternion.identity, parent);
        }
        else
        {
            circle = new GameObject("Debug_Scrap_Circle");
            circle.transform.SetParent(parent);
            circle.transform.position = position;
            circle.transform.localScale = Vector3.one * 0.65f;

            SpriteRenderer sr = circle.AddComponent<SpriteRenderer>();
            // One sprite is made for all debug circles, so cleared rewards leave no texture behind.
            if (debugCircleSprite == null)
                debugCircleSprite = CreateDebugCircleSprite();
            sr.sprite = debugCircleSprite;

            // A visual pickup marker must stay in front of the parallax background.
            sr.sortingOrder = 250;

            CircleCollider2D col = circle.AddComponent<CircleCollider2D>();
            col.isTrigger = true;
            col.radius = 0.5f;
        }

        // Lifts every renderer in either kind of circle to at least sorting order 250; higher
        // orders are kept.
        foreach (SpriteRenderer sr in circle.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (sr == null)
                continue;

            if (sr.sortingOrder < 250)
                sr.sortingOrder = 250;
        }

        if (verboseLogs)
            Debug.Log($"[LevelDirector] Spawned repair scrap at {position}");

        return circle;
    }

    /// <summary>
    /// Draws a 32×32 texture with an opaque filled disc and transparent corners. At 32 pixels per
    /// unit the sprite is one unit wide, so the 0.65 scale shows it 0.65 units across.
    /// </summary>
    private Sprite CreateDebugCircleSprite()
    {
        Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);

        Vector2 center = new Vector2(16f, 16f);
        float radius = 13.44f;

        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                Vector2 p = new Vector2(x, y);
                float dist = Vector2.Distance(p, center);

                Color c = dist <= radius
                    ? new Color(1f, 0.78f, 0.12f, 1f)
                    : new Color(1f, 1f, 1f, 0f);

                tex.SetPixel(x, y, c);
            }
        }

        tex.Apply();

        return Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 32f);
    }

    /// <summary>
    /// Destroys every tracked reward still alive and empties the list.
    /// </summary>
    private void ClearRewards()
    {
        for (int i = 0; i < activeRewards.Count; i++)
        {
            GameObject reward = activeRewards[i];

            if (reward != null)
                Destroy(reward);
        }

        activeRewards.Clear();
    }

    /// <summary>
    /// Tears down everything a sector spawned: the encounter, rewards, chunks, recorded positions
    /// and runtime kinds. It leaves no spawned chunk, which lets the next EnsureChunksSpawnedUntil
    /// start from index 0.
    /// </summary>
    private void ClearRuntimeObjects()
    {
        if (encounterDirector != null)
            encounterDirector.StopCurrentEncounter(true);

        ClearRewards();

        foreach (var pair in activeChunks)
        {
            if (pair.Value != null)
                Destroy(pair.Value.gameObject);
        }

        activeChunks.Clear();
        chunkStartPositions.Clear();
        chunkEndPositions.Clear();

        lastSpawnedChunkIndex = -1;
        runtimeChunkKinds.Clear();
        ResetDynamicChunkFlow();
    }

    /// <summary>
    /// Does not touch the auto-start routine, and it does not call the stored repair callback, so
    /// nothing waiting on the window resumes.
    /// </summary>
    private void StopRuntimeCoroutines()
    {
        if (sectorRoutine != null)
        {
            StopCoroutine(sectorRoutine);
            sectorRoutine = null;
        }

        if (repairWindowRoutine != null)
        {
            StopCoroutine(repairWindowRoutine);
            repairWindowRoutine = null;
        }

        IsGlobalRepairWindowActive = false;
        CurrentRepairWindowProgress01 = 0f;
    }

    /// <summary>
    /// Defaults each parent to this object and makes sure an EncounterDirector exists, adding one
    /// to this object if needed.
    /// </summary>
    private void AutoAssignReferences()
    {
        if (chunkParent == null)
            chunkParent = transform;

        if (enemyParent == null)
            enemyParent = transform;

        if (rewardParent == null)
            rewardParent = transform;

        if (encounterDirector == null)
            encounterDirector = GetComponent<EncounterDirector>();

        if (encounterDirector == null)
            encounterDirector = gameObject.AddComponent<EncounterDirector>();

        TryResolveGameplayPlayer();
    }

    /// <summary>
    /// Allows only one auto-start coroutine; later calls while it runs are ignored.
    /// </summary>
    private void BeginAutoStart()
    {
        if (autoStartRoutine != null)
            return;

        autoStartRoutine = StartCoroutine(AutoStartWhenPlayerReadyRoutine());
    }

    /// <summary>
    /// Polls once per frame for a player, then starts the run unless one has already started. The
    /// handle is cleared first, so StartLevelRun can queue a new wait if the player disappears.
    /// </summary>
    private IEnumerator AutoStartWhenPlayerReadyRoutine()
    {
        while (waitForGameplayPlayer && !TryResolveGameplayPlayer())
        {
            yield return null;
        }

        autoStartRoutine = null;

        if (!levelRunStarted)
        {
            StartLevelRun();
        }
    }

    /// <summary>
    /// Keeps the current player while it is valid. Otherwise it clears the player and takes the
    /// first valid object with the tag, passing it to EncounterDirector. FindGameObjectsWithTag
    /// throws for an undefined tag, which is treated as not found.
    /// </summary>
    private bool TryResolveGameplayPlayer()
    {
        if (IsValidGameplayPlayer(player))
            return true;

        player = null;

        if (!autoFindPlayerByTag)
            return false;

        GameObject[] taggedObjects;

        try
        {
            taggedObjects = GameObject.FindGameObjectsWithTag(playerTag);
        }
        catch
        {
            return false;
        }

        for (int i = 0; i < taggedObjects.Length; i++)
        {
            GameObject candidate = taggedObjects[i];

            if (candidate == null)
                continue;

            if (!IsValidGameplayPlayer(candidate.transform))
                continue;

            player = candidate.transform;

            if (encounterDirector != null)
                encounterDirector.SetPlayer(player);

            if (verboseLogs)
                Debug.Log("[LevelDirector] Gameplay player found by tag: " + player.name);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Accepts an active object with the player tag (skipped when the tag is blank) that has no
    /// "Preview" in its own or any parent's name, and no MenuPlayerPreview or UpgradeShopUI
    /// component on it or its parents.
    /// </summary>
    private bool IsValidGameplayPlayer(Transform candidate)
    {
        if (candidate == null)
            return false;

        if (!candidate.gameObject.activeInHierarchy)
            return false;

        if (!string.IsNullOrWhiteSpace(playerTag) && !candidate.CompareTag(playerTag))
            return false;

        if (HasObjectOrParentName(candidate, "Preview"))
            return false;

        if (HasComponentInParentsByName(candidate, "MenuPlayerPreview"))
            return false;

        if (HasComponentInParentsByName(candidate, "UpgradeShopUI"))
            return false;

        return true;
    }

    /// <summary>
    /// Case-insensitive substring test on the names of the object and every ancestor.
    /// </summary>
    private bool HasObjectOrParentName(Transform target, string part)
    {
        if (target == null)
            return false;

        Transform current = target;

        while (current != null)
        {
            if (current.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            current = current.parent;
        }

        return false;
    }

    /// <summary>
    /// Compares short type names, case-insensitively, up the parent chain. Null components, as left
    /// by missing scripts, are skipped.
    /// </summary>
    private bool HasComponentInParentsByName(Transform target, string componentTypeName)
    {
        if (target == null)
            return false;

        Transform current = target;

        while (current != null)
        {
            Component[] components = current.GetComponents<Component>();

            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];

                if (component == null)
                    continue;

                if (string.Equals(component.GetType().Name, componentTypeName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            current = current.parent;
        }

        return false;
    }

    /// <summary>
    /// Finds every LevelChunk, including inactive ones, and suppresses those with no runtime owner
    /// that are not under this director. Only the ones that were active are deactivated and
    /// counted.
    /// </summary>
    private void DisableLegacySceneChunks()
    {
        LevelChunk[] allChunks = FindObjectsOfType<LevelChunk>(true);

        int disabledCount = 0;

        for (int i = 0; i < allChunks.Length; i++)
        {
            LevelChunk chunk = allChunks[i];

            if (chunk == null)
                continue;

            if (chunk.HasRuntimeOwner)
                continue;

            if (chunk.transform.IsChildOf(transform))
                continue;

            chunk.SuppressLegacyMode(true);

            if (chunk.gameObject.activeSelf)
            {
                chunk.gameObject.SetActive(false);
                disabledCount++;
            }
        }

        if (verboseLogs && disabledCount > 0)
        {
            Debug.Log($"[LevelDirector] Disabled legacy scene chunks: {disabledCount}");
        }
    }

    /// <summary>
    /// Runs on every Awake and replaces the inspector values of these fields, so editing them in
    /// the inspector does not change a run.
    /// </summary>
    private void ApplyVerticalSliceRuntimeOverrides()
    {
        allowCaveChunks = true;
        useSingleCaveFlowInSector1 = true;
        caveAfterCompletedWaves = 3;
        openChunksAfterFinalWave = 1;
        expectedWaveFightSeconds = 12f;
        repairDurationMultiplier = 2.0f;
        minRepairWindowSeconds = 2.4f;
        caveRepairSeconds = 1.6f;
        sectorClearScrapBase = VerticalSliceBalance.SectorClearScrapReward;
        sectorClearScrapStep = 0;
        caveScrapPerKilledEnemy = VerticalSliceBalance.CaveScrapPerKill;
        manualSectionEnemyCounts = new List<ManualSectionEnemyCount>
        {
            new ManualSectionEnemyCount { sectionIndex = 0, enemyId = LevelEnemyId.Mine, count = 3 },
            new ManualSectionEnemyCount { sectionIndex = 0, enemyId = LevelEnemyId.Turret, count = 2 },
        };
    }

    /// <summary>
    /// Builds the only sector: twelve wave steps, the last of them a boss, each with a scrap reward
    /// and a repair time, plus a seven-entry chunk layout. The layout is read only by the static
    /// flow.
    /// </summary>
    private void BuildLevelDatabase()
    {
        sectorPlans.Clear();

        SectorRuntimePlan sector1 = new SectorRuntimePlan("Sector 1 — Vertical Slice");

        // Step takes name, scrap, repair seconds and wave. W takes name, pre-delay, post-delay and
        // spawns. SpawnAt takes start delay, enemy, count, X and Y offsets, delay between, Y
        // jitter and role.
        sector1
            .Add(Step("W1 Drone Warmup", 8, 1.2f, W(
                "W1 Drone Warmup", 0.2f, 0.15f,
                SpawnAt(0.0f, LevelEnemyId.Drone, 2, 22f, 0.8f, 0.38f, 0.35f, LevelSpawnPointRole.Air)
            )))
            .Add(Step("W2 Flight Check", 9, 1.2f, W(
                "W2 Flight Check", 0.2f, 0.15f,
                SpawnAt(0.0f, LevelEnemyId.Drone, 2, 23f, 1.1f, 0.45f, 0.40f, LevelSpawnPointRole.Air)
            )))
            .Add(Step("W3 First Shooter", 10, 1.3f, W(
                "W3 First Shooter", 0.2f, 0.15f,
                SpawnAt(0.00f, LevelEnemyId.Drone, 2, 22f, 1.0f, 0.38f, 0.35f, LevelSpawnPointRole.Air),
                SpawnAt(0.85f, LevelEnemyId.Shooter, 1, 28f, -0.6f, 0f, 0.25f, LevelSpawnPointRole.Air)
            )))
            .Add(Step("W4 Armed Introduction", 11, 1.4f, W(
                "W4 Armed Introduction", 0.2f, 0.15f,
                SpawnAt(0.00f, LevelEnemyId.Drone, 1, 22f, 1.0f, 0f, 0.30f, LevelSpawnPointRole.Air),
                SpawnAt(0.65f, LevelEnemyId.Armed, 1, 30f, -0.2f, 0f, 0.25f, LevelSpawnPointRole.Air)
            )))
            .Add(Step("W5 Break the Formation", 12, 1.45f, W(
                "W5 Break the Formation", 0.2f, 0.15f,
                SpawnAt(0.00f, LevelEnemyId.Armed, 1, 30f, 0.7f, 0f, 0.25f, LevelSpawnPointRole.Air),
                SpawnAt(0.55f, LevelEnemyId.Shooter, 1, 27f, -0.8f, 0f, 0.25f, LevelSpawnPointRole.Air),
                SpawnAt(1.10f, LevelEnemyId.Drone, 1, 23f, 1.2f, 0f, 0.30f, LevelSpawnPointRole.Air)
            )))
            .Add(Step("W6 Full Combat Mix", 13, 1.5f, W(
                "W6 Full Combat Mix", 0.2f, 0.15f,
                SpawnAt(0.00f, LevelEnemyId.Drone, 2, 22f, 1.1f, 0.38f, 0.35f, LevelSpawnPointRole.Air),
                SpawnAt(0.55f, LevelEnemyId.Armed, 1, 30f, 0.0f, 0f, 0.25f, LevelSpawnPointRole.Air),
                SpawnAt(1.15f, LevelEnemyId.Shooter, 1, 27f, -1.0f, 0f, 0.25f, LevelSpawnPointRole.Air)
            )))
            .Add(Step("W7 Elite Introduction", 14, 1.55f, W(
                "W7 Elite Introduction", 0.2f, 0.15f,
                SpawnAt(0.00f, LevelEnemyId.Drone, 2, 22f, 0.9f, 0.38f, 0.35f, LevelSpawnPointRole.Air),
                SpawnAt(0.80f, LevelEnemyId.Elite, 1, 31f, -0.3f, 0f, 0.25f, LevelSpawnPointRole.Air)
            )))
            .Add(Step("W8 Escalator Introduction", 15, 1.6f, W(
                "W8 Escalator Introduction", 0.2f, 0.15f,
                SpawnAt(0.00f, LevelEnemyId.Escalator, 1, 32f, 0.1f, 0f, 0.25f, LevelSpawnPointRole.Air),
                SpawnAt(0.65f, LevelEnemyId.Shooter, 1, 27f, -0.9f, 0f, 0.25f, LevelSpawnPointRole.Air),
                SpawnAt(1.20f, LevelEnemyId.Drone, 1, 23f, 1.2f, 0f, 0.30f, LevelSpawnPointRole.Air)
            )))
            .Add(Step("W9 Transformation Test", 16, 1.7f, W(
                "W9 Transformation Test", 0.2f, 0.15f,
                SpawnAt(0.00f, LevelEnemyId.Escalator, 1, 32f, -0.2f, 0f, 0.25f, LevelSpawnPointRole.Air),
                SpawnAt(0.70f, LevelEnemyId.Elite, 1, 31f, 0.9f, 0f, 0.25f, LevelSpawnPointRole.Air),
                SpawnAt(1.30f, LevelEnemyId.Drone, 1, 22f, -1.0f, 0f, 0.30f, LevelSpawnPointRole.Air)
            )))
            .Add(Step("W10 Upgrade Check", 18, 1.8f, W(
                "W10 Upgrade Check", 0.2f, 0.15f,
                SpawnAt(0.00f, LevelEnemyId.Elite, 1, 31f, 0.9f, 0f, 0.25f, LevelSpawnPointRole.Air),
                SpawnAt(0.60f, LevelEnemyId.Armed, 1, 30f, -0.1f, 0f, 0.25f, LevelSpawnPointRole.Air),
                SpawnAt(1.20f, LevelEnemyId.Shooter, 1, 27f, -1.0f, 0f, 0.25f, LevelSpawnPointRole.Air)
            )))
            .Add(Step("W11 Command Ship Guard", 20, 2.2f, W(
                "W11 Command Ship Guard", 0.2f, 0.20f,
                SpawnAt(0.00f, LevelEnemyId.Drone, 2, 22f, 1.0f, 0.38f, 0.38f, LevelSpawnPointRole.Air),
                SpawnAt(0.70f, LevelEnemyId.Shooter, 1, 27f, -0.8f, 0f, 0.25f, LevelSpawnPointRole.Air),
                SpawnAt(1.30f, LevelEnemyId.Armed, 1, 30f, 0.1f, 0f, 0.25f, LevelSpawnPointRole.Air)
            )))
            .Add(Step("W12 Command Ship", 28, 2.2f, W(
                "W12 Command Ship", 0.3f, 0.20f,
                SpawnAt(0.0f, LevelEnemyId.MiniBoss, 1, 34f, 0.4f, 0f, 0.20f, LevelSpawnPointRole.Boss)
            ), isBoss: true));

        sector1
            .AddChunk(LevelChunkKind.Straight, 2)     // чанк 2
            .AddChunk(LevelChunkKind.Straight, 1)     // чанк 3
            .AddChunk(LevelChunkKind.CaveInterior, 0) // длинная пещера
            .AddChunk(LevelChunkKind.Straight, 2)     // чанк 4
            .AddChunk(LevelChunkKind.Straight, 2)     // чанк 5
            .AddChunk(LevelChunkKind.Straight, 2)     // чанк 6
            .AddChunk(LevelChunkKind.Straight, 3);    // чанк 7

        sectorPlans.Add(sector1);

        if (verboseLogs)
        {
            Debug.Log("[LevelDirector] Vertical slice database built. " +
                      $"Sectors={sectorPlans.Count}, Waves={sector1.waves.Count}, " +
                      $"MaxScrap={GetMaximumEarnableScrapInSection(0)}");
        }
    }

    /// <summary>
    /// Wraps the arguments into a SectorWaveStep; the step clamps negative reward and repair values
    /// to 0.
    /// </summary>
    private SectorWaveStep Step(
        string name,
        int scrap,
        float repair,
        EncounterWave wave,
        bool isBoss = false)
    {
        return new SectorWaveStep(name, wave, scrap, repair, isBoss);
    }

    /// <summary>
    /// Spawns are added in argument order.
    /// </summary>
    private EncounterWave W(string name, float preDelay, float postDelay, params EnemySpawnEntry[] spawns)
    {
        EncounterWave wave = new EncounterWave(name, preDelay, postDelay);

        for (int i = 0; i < spawns.Length; i++)
            wave.AddSpawn(spawns[i]);

        return wave;
    }

    /// <summary>
    /// SpawnAt with a zero start delay.
    /// </summary>
    private EnemySpawnEntry Spawn(
        LevelEnemyId enemyId,
        int count,
        float offsetXFromPlayer,
        float offsetYFromPlayer,
        float delayBetween,
        float yJitter,
        LevelSpawnPointRole role)
    {
        return SpawnAt(
            0f,
            enemyId,
            count,
            offsetXFromPlayer,
            offsetYFromPlayer,
            delayBetween,
            yJitter,
            role
        );
    }

    /// <summary>
    /// Minimum X offset from the player for each enemy type; types not listed get 25.
    /// </summary>
    private float GetSafeSpawnOffsetX(LevelEnemyId enemyId)
    {
        switch (enemyId)
        {
            case LevelEnemyId.Drone: return 22f;
            case LevelEnemyId.Shooter: return 25f;
            case LevelEnemyId.Armed: return 28f;
            case LevelEnemyId.Elite: return 30f;
            case LevelEnemyId.Escalator: return 32f;
            case LevelEnemyId.MiniBoss: return 34f;
            default: return 25f;
        }
    }

    /// <summary>
    /// Finds GameFlowManager and its LevelCompleted method by reflection, and calls the method
    /// statically or on the static Instance. Exceptions raised during the call are logged as
    /// warnings.
    /// </summary>
    private void TryNotifyGameFlowLevelCompleted()
    {
        Type gameFlowType = FindTypeByName("GameFlowManager");

        if (gameFlowType == null)
        {
            Debug.LogWarning("[LevelDirector] GameFlowManager type not found. Level completion was logged only.");
            return;
        }

        object instance = null;
        PropertyInfo instanceProperty = gameFlowType.GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

        if (instanceProperty != null)
        {
            instance = instanceProperty.GetValue(null, null);
        }

        // Invoke passes no arguments, so the method found must take none.
        MethodInfo method = gameFlowType.GetMethod("LevelCompleted", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);

        if (method == null)
        {
            Debug.LogWarning("[LevelDirector] GameFlowManager.LevelCompleted method not found.");
            return;
        }

        try
        {
            if (method.IsStatic)
            {
                method.Invoke(null, null);
            }
            else if (instance != null)
            {
                method.Invoke(instance, null);
            }
            else
            {
                Debug.LogWarning("[LevelDirector] GameFlowManager.Instance is null.");
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[LevelDirector] Failed to notify GameFlowManager: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the first match across the loaded assemblies. Assembly.GetType needs the
    /// namespace-qualified name, so the bare name finds only a type in the global namespace.
    /// </summary>
    private Type FindTypeByName(string typeName)
    {
        Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();

        for (int i = 0; i < assemblies.Length; i++)
        {
            Type type = assemblies[i].GetType(typeName);

            if (type != null)
                return type;
        }

        return null;
    }

    /// <summary>
    /// A chainable builder of a sector's waves and chunk layout.
    /// </summary>
    private sealed class SectorRuntimePlan
    {
        public string sectorName;

        // waves = сколько реальных волн в секторе.
        // chunks = контейнеры, внутри которых эти волны проигрываются.
        public readonly List<SectorWaveStep> waves = new List<SectorWaveStep>();
        public readonly List<SectorChunkStep> chunks = new List<SectorChunkStep>();

        /// <summary>
        /// At least 1, so a plan without chunks still has a last chunk at index 0.
        /// </summary>
        public int visualChunkCount => Mathf.Max(1, chunks.Count);

        public SectorRuntimePlan(string sectorName)
        {
            this.sectorName = string.IsNullOrWhiteSpace(sectorName) ? "Sector" : sectorName;
        }

        public SectorRuntimePlan Add(SectorWaveStep step)
        {
            if (step != null)
                waves.Add(step);

            return this;
        }

        public SectorRuntimePlan AddChunk(LevelChunkKind kind, int waveCount)
        {
            chunks.Add(new SectorChunkStep(kind, waveCount));
            return this;
        }

        /// <summary>
        /// Returns null when out of range; callers then use a Straight chunk with no waves.
        /// </summary>
        public SectorChunkStep GetChunkStep(int chunkIndex)
        {
            if (chunkIndex < 0 || chunkIndex >= chunks.Count)
                return null;

            return chunks[chunkIndex];
        }
    }

    /// <summary>
    /// One layout entry: the chunk kind and how many waves play inside it. Negative counts are
    /// stored as 0.
    /// </summary>
    private sealed class SectorChunkStep
    {
        public LevelChunkKind kind;
        public int waveCount;

        public SectorChunkStep(LevelChunkKind kind, int waveCount)
        {
            this.kind = kind;
            this.waveCount = Mathf.Max(0, waveCount);
        }
    }

    /// <summary>
    /// One wave with its reward and repair time. A null wave is allowed and counts as cleared at
    /// once.
    /// </summary>
    private sealed class SectorWaveStep
    {
        public string debugName;
        public EncounterWave wave;
        public int scrapReward;
        public float repairSeconds;
        public bool isBossWave;

        public SectorWaveStep(
            string debugName,
            EncounterWave wave,
            int scrapReward,
            float repairSeconds,
            bool isBossWave)
        {
            this.debugName = string.IsNullOrWhiteSpace(debugName) ? "Wave" : debugName;
            this.wave = wave;
            this.scrapReward = Mathf.Max(0, scrapReward);
            this.repairSeconds = Mathf.Max(0f, repairSeconds);
            this.isBossWave = isBossWave;
        }
    }



}
