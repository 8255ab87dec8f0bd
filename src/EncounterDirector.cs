/*
 * Spawns and tracks the enemies of one level chunk as a sequence of waves, then reports back
 * through a completion callback. RunEncounter starts a coroutine that counts the spawnable
 * enemies, spawns each wave's entries with their delays, and waits until the wave's tracked
 * enemies are gone before moving on. Spawned enemies carry a marker that reports back through
 * NotifyEnemyReleased, which removes them from the shared active set and updates the kill, pass
 * and cleanup counters that drive progress. Enemies left behind the player, a per-wave timeout,
 * SkipActiveEncounter and StopCurrentEncounter are the ways a wave can end without every enemy
 * being killed. Initialize must supply the prefab catalog before any encounter, or nothing counts
 * as spawnable.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using UnityEngine;

public class EncounterDirector : MonoBehaviour
{
    [Header("Safety")]
    [SerializeField] private float waveSafetyTimeout = 90f;
    [SerializeField] private bool verboseLogs = true;

    [Header("Spawn Formation")]
    [SerializeField] private float formationXSpacing = 2.6f;
    [SerializeField] private float formationYSpacing = 0.75f;
    [SerializeField] private float randomXJitter = 0.8f;

    [Header("Passed Enemy Cleanup")]
    [Tooltip("If an open-area enemy is left behind, release it from the wave so progression cannot lock forever.")]
    [SerializeField] private bool releaseEnemiesPassedByPlayer = true;

    [Tooltip("Default distance behind the player before an open-area enemy is considered passed.")]
    [SerializeField, Min(0f)] private float defaultOpenPassDistance = 12f;

    [Tooltip("Destroy normal open-area enemies after they have been released as passed.")]
    [SerializeField] private bool defaultDestroyPassedEnemies = true;

    [Tooltip("Small delay prevents a visible pop exactly at the screen edge.")]
    [SerializeField, Min(0f)] private float defaultDestroyDelayAfterPass = 0.35f;

    private EnemyPrefabCatalog enemyPrefabs;
    private Transform enemyParent;
    private Transform player;

    /// <summary>
    /// Markers of enemies spawned by the current encounter and not yet released; a wave ends when
    /// this set is empty.
    /// </summary>
    private readonly HashSet<EnemyRuntimeMarker> activeEnemies = new HashSet<EnemyRuntimeMarker>();
    /// <summary>
    /// Scratch list shared by the methods that walk the active set while markers may leave it.
    /// </summary>
    private readonly List<EnemyRuntimeMarker> iterationBuffer = new List<EnemyRuntimeMarker>();

    private Coroutine currentRoutine;
    /// <summary>
    /// Held until CompleteEncounter, which clears it before invoking it; StopCurrentEncounter drops
    /// it without calling it.
    /// </summary>
    private Action currentCompletionCallback;

    /// <summary>
    /// Denominator for progress, fixed when an encounter starts; releasedEnemiesThisEncounter is
    /// the numerator.
    /// </summary>
    private int expectedEnemiesThisEncounter;
    private int releasedEnemiesThisEncounter;
    private int killedEnemiesThisEncounter;
    private int passedEnemiesThisEncounter;
    private int cleanedEnemiesThisEncounter;
    private float lastEncounterProgress01;

    public bool IsRunning { get; private set; }
    public int ActiveEnemyCount => activeEnemies.Count;

    /// <summary>
    /// Fraction of expected enemies released while running, for example 3 released of 8 expected
    /// gives 0.375; when not running it returns the last stored value instead.
    /// </summary>
    public float CurrentEncounterProgress01
    {
        get
        {
            if (!IsRunning)
            {
                return lastEncounterProgress01;
            }

            if (expectedEnemiesThisEncounter <= 0)
            {
                return 0f;
            }

            return Mathf.Clamp01(releasedEnemiesThisEncounter / (float)expectedEnemiesThisEncounter);
        }
    }

    public int ExpectedEnemiesThisEncounter => expectedEnemiesThisEncounter;
    public int ReleasedEnemiesThisEncounter => releasedEnemiesThisEncounter;
    public int KilledEnemiesThisEncounter => killedEnemiesThisEncounter;
    public int PassedEnemiesThisEncounter => passedEnemiesThisEncounter;
    public int CleanedEnemiesThisEncounter => cleanedEnemiesThisEncounter;

    public void Initialize(
        EnemyPrefabCatalog prefabs,
        Transform enemyParentTransform,
        Transform playerTransform,
        bool logsEnabled)
    {
        enemyPrefabs = prefabs;
        enemyParent = enemyParentTransform;
        player = playerTransform;
        verboseLogs = logsEnabled;
    }

    public void SetPlayer(Transform playerTransform)
    {
        player = playerTransform;
    }

    public void RunEncounter(
        ChunkEncounterPlan plan,
        LevelChunk chunk,
        int sectorIndex,
        int chunkIndex,
        Action onCompleted)
    {
        if (currentRoutine != null)
        {
            StopCoroutine(currentRoutine);
        }

        currentCompletionCallback = onCompleted;
        // Cleared before starting so the check below can tell whether the new routine already
        // finished, since StartCoroutine runs it up to its first yield right away.
        currentRoutine = null;
        Coroutine routine = StartCoroutine(EncounterRoutine(plan, chunk, sectorIndex, chunkIndex));

        // An encounter that completes in its first step has cleared the handle, and its callback
        // may already have started the next encounter, whose handle stays.
        if (IsRunning && currentRoutine == null)
            currentRoutine = routine;
    }

    /// <summary>
    /// Any release reported without a reason counts as a kill.
    /// </summary>
    public void NotifyEnemyReleased(EnemyRuntimeMarker marker)
    {
        NotifyEnemyReleased(marker, EnemyReleaseReason.Killed);
    }

    public void NotifyEnemyReleased(EnemyRuntimeMarker marker, EnemyReleaseReason reason)
    {
        if (marker == null)
        {
            return;
        }

        // Remove fails for markers not tracked by this encounter or already released, so a marker
        // is counted at most once and late reports after a reset change nothing.
        if (!activeEnemies.Remove(marker))
        {
            return;
        }

        releasedEnemiesThisEncounter++;

        switch (reason)
        {
            case EnemyReleaseReason.Passed:
                passedEnemiesThisEncounter++;
                break;

            case EnemyReleaseReason.ChunkCleanup:
                cleanedEnemiesThisEncounter++;
                break;

            // Killed and any other reason not listed above both land here.
            default:
                killedEnemiesThisEncounter++;
                break;
        }

        // Stored so progress stays readable after the encounter stops running.
        lastEncounterProgress01 = CurrentEncounterProgress01;
    }

    public void KillAllActiveEnemies()
    {
        // Markers are copied first because a HashSet must not change while it is enumerated, and
        // releasing a marker may remove it from the set.
        iterationBuffer.Clear();

        foreach (EnemyRuntimeMarker marker in activeEnemies)
        {
            if (marker != null)
            {
                iterationBuffer.Add(marker);
            }
        }

        for (int i = 0; i < iterationBuffer.Count; i++)
        {
            EnemyRuntimeMarker marker = iterationBuffer[i];

            if (marker == null)
            {
                continue;
            }

            marker.ReleaseAsChunkCleanup();

            // Checked again because the release call may have destroyed the object, and Unity's
            // null comparison reports destroyed objects as null.
            if (marker != null)
            {
                Destroy(marker.gameObject);
            }
        }

        // Clears anything the release calls did not remove, so no enemy from this encounter stays
        // tracked.
        activeEnemies.Clear();
    }

    /// <summary>
    /// Unlike StopCurrentEncounter, this finishes the encounter as if won: progress is forced to 1
    /// and the completion callback runs.
    /// </summary>
    public void SkipActiveEncounter()
    {
        if (!IsRunning && currentRoutine == null)
        {
            return;
        }

        if (currentRoutine != null)
        {
            StopCoroutine(currentRoutine);
        }

        currentRoutine = null;

        KillAllActiveEnemies();

        // Forced to the full count so progress reads complete even though enemies were cleaned up
        // rather than killed.
        releasedEnemiesThisEncounter = expectedEnemiesThisEncounter;
        lastEncounterProgress01 = 1f;

        CompleteEncounter();
    }

    /// <summary>
    /// Aborts without completing: the callback is discarded and every counter and progress value
    /// returns to zero, with enemies left in the scene unless clearEnemies is true.
    /// </summary>
    public void StopCurrentEncounter(bool clearEnemies)
    {
        if (currentRoutine != null)
        {
            StopCoroutine(currentRoutine);
        }

        currentRoutine = null;
        IsRunning = false;
        currentCompletionCallback = null;

        if (clearEnemies)
        {
            KillAllActiveEnemies();
        }

        expectedEnemiesThisEncounter = 0;
        releasedEnemiesThisEncounter = 0;
        killedEnemiesThisEncounter = 0;
        passedEnemiesThisEncounter = 0;
        cleanedEnemiesThisEncounter = 0;
        lastEncounterProgress01 = 0f;
    }

    private IEnumerator EncounterRoutine(
        ChunkEncounterPlan plan,
        LevelChunk chunk,
        int sectorIndex,
        int chunkIndex)
    {
        IsRunning = true;

        // Enemies still alive from an earlier encounter stop being tracked here, so they can no
        // longer hold up this encounter's waves.
        activeEnemies.Clear();

        // Counted before any spawning so progress has its full denominator from the first frame.
        expectedEnemiesThisEncounter = CountExpectedSpawnableEnemies(plan);
        releasedEnemiesThisEncounter = 0;
        killedEnemiesThisEncounter = 0;
        passedEnemiesThisEncounter = 0;
        cleanedEnemiesThisEncounter = 0;
        lastEncounterProgress01 = 0f;

        // With nothing to spawn, the encounter completes during the first step, inside
        // RunEncounter's StartCoroutine call, and the callback runs before RunEncounter returns.
        if (plan == null || !plan.HasWaves || expectedEnemiesThisEncounter <= 0)
        {
            if (verboseLogs)
            {
                Debug.Log($"[EncounterDirector] No spawnable waves for sector {sectorIndex + 1}, chunk {chunkIndex + 1}");
            }

            releasedEnemiesThisEncounter = expectedEnemiesThisEncounter;
            lastEncounterProgress01 = 1f;
            CompleteEncounter();
            yield break;
        }

        if (verboseLogs)
        {
            Debug.Log($"[EncounterDirector] Start encounter: sector {sectorIndex + 1}, chunk {chunkIndex + 1}. Enemies: {expectedEnemiesThisEncounter}");
        }

        for (int waveIndex = 0; waveIndex < plan.waves.Count; waveIndex++)
        {
            EncounterWave wave = plan.waves[waveIndex];

            if (wave == null)
            {
                continue;
            }

            if (verboseLogs)
            {
                Debug.Log("[EncounterDirector] Wave started: " + wave.waveName);
            }

            if (wave.preDelay > 0f)
            {
                yield return new WaitForSeconds(wave.preDelay);
            }

            // Shooter slots are numbered across the whole wave, so entries of 2 and 3 shooters get
            // slots 0 to 4 out of 5.
            int shooterCountInWave = CountEnemyTypeInWave(wave, LevelEnemyId.Shooter);
            int nextShooterSlotIndex = 0;

            for (int spawnIndex = 0; spawnIndex < wave.spawns.Count; spawnIndex++)
            {
                EnemySpawnEntry spawn = wave.spawns[spawnIndex];

                // Uses the same test as the counting step, so entries without a prefab are neither
                // spawned nor counted toward the expected total.
                if (spawn == null || !CanSpawnEnemy(spawn.enemyId))
                {
                    continue;
                }

                if (spawn.startDelay > 0f)
                {
                    yield return new WaitForSeconds(spawn.startDelay);
                }

                for (int enemyNumber = 0; enemyNumber < spawn.count; enemyNumber++)
                {
                    int shooterSlotIndex = -1;

                    if (spawn.enemyId == LevelEnemyId.Shooter)
                    {
                        shooterSlotIndex = nextShooterSlotIndex;
                        nextShooterSlotIndex++;
                    }

                    SpawnOneEnemy(
                        spawn,
                        chunk,
                        sectorIndex,
                        chunkIndex,
                        waveIndex,
                        spawnIndex,
                        enemyNumber,
                        shooterSlotIndex,
                        shooterCountInWave);

                    // No wait after the last enemy of an entry: a count of 3 waits twice.
                    if (spawn.delayBetweenSpawns > 0f && enemyNumber < spawn.count - 1)
                    {
                        yield return new WaitForSeconds(spawn.delayBetweenSpawns);
                    }
                }
            }

            // Measures only the time spent waiting after the wave finished spawning, accumulated
            // frame by frame.
            float waitTimer = 0f;

            // Runs once per frame until every enemy of the wave has been released, whether killed,
            // passed or cleaned up.
            while (activeEnemies.Count > 0)
            {
                waitTimer += Time.deltaTime;

                ReleaseEnemiesPassedByPlayer();

                // For example, with the 90 second default, enemies still alive 90 seconds after
                // spawning ends are cleared and the routine moves on to the post-delay.
                if (waveSafetyTimeout > 0f && waitTimer >= waveSafetyTimeout)
                {
                    Debug.LogWarning("[EncounterDirector] Wave timeout. Clearing enemies. Wave: " + wave.waveName);
                    KillAllActiveEnemies();
                    break;
                }

                yield return null;
            }

            if (wave.postDelay > 0f)
            {
                yield return new WaitForSeconds(wave.postDelay);
            }

            if (verboseLogs)
            {
                Debug.Log("[EncounterDirector] Wave completed: " + wave.waveName);
            }
        }

        // Set to the full count at the end so progress reads 1 even if some enemies were passed,
        // cleaned up or never spawned.
        releasedEnemiesThisEncounter = expectedEnemiesThisEncounter;
        lastEncounterProgress01 = 1f;

        CompleteEncounter();
    }

    /// <summary>
    /// Called every waiting frame; it does nothing when the option is off, no player is set, or the
    /// set is empty.
    /// </summary>
    private void ReleaseEnemiesPassedByPlayer()
    {
        if (!releaseEnemiesPassedByPlayer || player == null || activeEnemies.Count == 0)
        {
            return;
        }

        iterationBuffer.Clear();

        foreach (EnemyRuntimeMarker marker in activeEnemies)
        {
            if (marker != null)
            {
                iterationBuffer.Add(marker);
            }
        }

        for (int i = 0; i < iterationBuffer.Count; i++)
        {
            EnemyRuntimeMarker marker = iterationBuffer[i];

            if (marker == null || marker.IsReleased)
            {
                continue;
            }

            ResolveOpenPassSettings(
                marker,
                out float passDistance,
                out bool destroyAfterPass,
                out float destroyDelay);

            // Compares x only: an enemy at x 10 with a pass distance of 12 stays tracked until the
            // player's x reaches 22.
            if (player.position.x < marker.transform.position.x + passDistance)
            {
                continue;
            }

            marker.ReleaseAsPassed();

            // The null test covers a release call that already destroyed the object; the delay
            // keeps the enemy visible a moment longer before removal.
            if (destroyAfterPass && marker != null)
            {
                Destroy(marker.gameObject, destroyDelay);
            }
        }
    }

    /// <summary>
    /// Gives the inspector defaults, clamped to zero or more, unless the enemy has pass settings
    /// that opt to override them; overriding values are used as given, without clamping.
    /// </summary>
    private void ResolveOpenPassSettings(
        EnemyRuntimeMarker marker,
        out float passDistance,
        out bool destroyAfterPass,
        out float destroyDelay)
    {
        passDistance = Mathf.Max(0f, defaultOpenPassDistance);
        destroyAfterPass = defaultDestroyPassedEnemies;
        destroyDelay = Mathf.Max(0f, defaultDestroyDelayAfterPass);

        if (marker == null)
        {
            return;
        }

        EnemyPassSettings2D settings = marker.GetComponent<EnemyPassSettings2D>();

        if (settings == null || !settings.OverrideOpenSettings)
        {
            return;
        }

        passDistance = settings.OpenPassDistance;
        destroyAfterPass = settings.DestroyAfterOpenPass;
        destroyDelay = settings.OpenDestroyDelay;
    }

    /// <summary>
    /// Sum over all waves of each spawnable entry's count, matching how many enemies the routine
    /// will try to spawn.
    /// </summary>
    private int CountExpectedSpawnableEnemies(ChunkEncounterPlan plan)
    {
        if (plan == null || !plan.HasWaves)
        {
            return 0;
        }

        int count = 0;

        for (int waveIndex = 0; waveIndex < plan.waves.Count; waveIndex++)
        {
            EncounterWave wave = plan.waves[waveIndex];

            if (wave == null)
            {
                continue;
            }

            for (int spawnIndex = 0; spawnIndex < wave.spawns.Count; spawnIndex++)
            {
                EnemySpawnEntry spawn = wave.spawns[spawnIndex];

                if (spawn == null || !CanSpawnEnemy(spawn.enemyId))
                {
                    continue;
                }

                // A spawn count of zero or less spawns nothing, so it adds nothing to the total.
                count += Mathf.Max(0, spawn.count);
            }
        }

        return count;
    }

    /// <summary>
    /// Unlike the encounter total, an entry with a count of zero or less still adds one here.
    /// </summary>
    private int CountEnemyTypeInWave(EncounterWave wave, LevelEnemyId enemyId)
    {
        if (wave == null || wave.spawns == null)
        {
            return 0;
        }

        int count = 0;

        for (int i = 0; i < wave.spawns.Count; i++)
        {
            EnemySpawnEntry spawn = wave.spawns[i];

            if (spawn == null || spawn.enemyId != enemyId)
            {
                continue;
            }

            if (!CanSpawnEnemy(spawn.enemyId))
            {
                continue;
            }

            count += Mathf.Max(1, spawn.count);
        }

        return count;
    }

    /// <summary>
    /// Logs a warning whenever a prefab is missing, and it is asked once per entry both when
    /// counting and when spawning.
    /// </summary>
    private bool CanSpawnEnemy(LevelEnemyId enemyId)
    {
        if (enemyPrefabs == null)
        {
            return false;
        }

        GameObject prefab = enemyPrefabs.GetPrefab(enemyId);

        if (prefab == null)
        {
            if (verboseLogs)
            {
                Debug.LogWarning($"[EncounterDirector] Missing prefab for enemy: {enemyId}");
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Instantiates one enemy under the enemy parent, gives shooters their formation slot, then
    /// ensures a marker exists and tracks it so the wave waits for it.
    /// </summary>
    private void SpawnOneEnemy(
        EnemySpawnEntry spawn,
        LevelChunk chunk,
        int sectorIndex,
        int chunkIndex,
        int waveIndex,
        int spawnIndex,
        int enemyNumber,
        int shooterSlotIndex,
        int shooterSlotCount)
    {
        if (enemyPrefabs == null)
        {
            Debug.LogError("[EncounterDirector] EnemyPrefabCatalog is missing.");
            return;
        }

        GameObject prefab = enemyPrefabs.GetPrefab(spawn.enemyId);

        if (prefab == null)
        {
            return;
        }

        Vector3 spawnPosition = ResolveSpawnPosition(
            spawn,
            chunk,
            sectorIndex,
            chunkIndex,
            waveIndex,
            spawnIndex,
            enemyNumber);

        GameObject spawned = Instantiate(
            prefab,
            spawnPosition,
            Quaternion.identity,
            enemyParent);

        if (spawn.enemyId == LevelEnemyId.Shooter)
        {
            // Searches children, including inactive ones, since the controller need not sit on the
            // prefab root.
            ShooterController shooterController = spawned.GetComponentInChildren<ShooterController>(true);

            if (shooterController != null)
            {
                shooterController.ConfigureFormationSlot(
                    Mathf.Max(0, shooterSlotIndex),
                    Mathf.Max(1, shooterSlotCount));
            }
        }

        EnemyRuntimeMarker marker = spawned.GetComponent<EnemyRuntimeMarker>();

        if (marker == null)
        {
            // Prefabs without a marker get one, so every spawned enemy can report its release.
            marker = spawned.AddComponent<EnemyRuntimeMarker>();
        }

        // Links the marker back to this director before the enemy is tracked.
        marker.Initialize(this);
        activeEnemies.Add(marker);

        if (verboseLogs)
        {
            Debug.Log($"[EncounterDirector] Spawned {spawn.enemyId} at {spawnPosition}");
        }
    }

    /// <summary>
    /// Tries sources in order: a chunk spawn point for the role when preferred and found, the
    /// player plus the player offset, the chunk plus the chunk offset, and last this object's own
    /// position; each gets the formation offset.
    /// </summary>
    private Vector3 ResolveSpawnPosition(
        EnemySpawnEntry spawn,
        LevelChunk chunk,
        int sectorIndex,
        int chunkIndex,
        int waveIndex,
        int spawnIndex,
        int enemyNumber)
    {
        LevelSpawnPointRole role = spawn.preferredSpawnRole;

        // An entry left at Any takes its role from the enemy type, which may itself still be Any.
        if (role == LevelSpawnPointRole.Any)
        {
            role = GetDefaultRoleForEnemy(spawn.enemyId);
        }

        // Deterministic per enemy, so the same plan picks the same spawn points. Example: sector
        // 2, chunk 3, wave 1, spawn 4, enemy 5 gives 231405. Fields overlap once an index reaches
        // its slot width, such as 100 enemies in one entry.
        int seed =
            sectorIndex * 100000 +
            chunkIndex * 10000 +
            waveIndex * 1000 +
            spawnIndex * 100 +
            enemyNumber;

        if (spawn.preferChunkSpawnPoint && chunk != null)
        {
            Transform point = chunk.GetSpawnPoint(role, seed);

            if (point != null)
            {
                Vector3 pointPosition = point.position;
                pointPosition = ApplyFormationOffset(pointPosition, spawn, enemyNumber, spawnIndex);
                return pointPosition;
            }
        }

        // Used whenever a player is set and no chunk spawn point was taken, even if a chunk is
        // available.
        if (player != null)
        {
            Vector3 playerPosition = player.position + (Vector3)spawn.playerRelativeOffset;
            playerPosition = ApplyFormationOffset(playerPosition, spawn, enemyNumber, spawnIndex);
            return playerPosition;
        }

        if (chunk != null)
        {
            Vector3 chunkPosition = chunk.transform.position + (Vector3)spawn.chunkRelativeOffset;
            chunkPosition = ApplyFormationOffset(chunkPosition, spawn, enemyNumber, spawnIndex);
            return chunkPosition;
        }

        Vector3 fallback = transform.position;
        fallback = ApplyFormationOffset(fallback, spawn, enemyNumber, spawnIndex);
        return fallback;
    }

    /// <summary>
    /// Spreads an entry's enemies in a row centered on the base: a count of 3 with 2.6 spacing
    /// gives x offsets of -2.6, 0 and 2.6, and y alternates between +0.375 and -0.375 with 0.75
    /// spacing.
    /// </summary>
    private Vector3 ApplyFormationOffset(
        Vector3 basePosition,
        EnemySpawnEntry spawn,
        int enemyNumber,
        int spawnIndex)
    {
        float centeredIndex = (Mathf.Max(1, spawn.count) - 1) * 0.5f;

        float xOffset = (enemyNumber - centeredIndex) * formationXSpacing;
        float yOffset = ((enemyNumber % 2 == 0) ? 1f : -1f) * formationYSpacing * 0.5f;

        basePosition.x += xOffset;
        // Jitter is random on every call, so positions vary between runs even though spawn point
        // choice is seeded.
        basePosition.x += UnityEngine.Random.Range(-randomXJitter, randomXJitter);

        basePosition.y += yOffset;
        basePosition.y += UnityEngine.Random.Range(-spawn.yJitter, spawn.yJitter);

        // Depth is fixed regardless of where the base position came from.
        basePosition.z = 0.08f;

        return basePosition;
    }

    /// <summary>
    /// Enemy types not listed here fall back to Any.
    /// </summary>
    private LevelSpawnPointRole GetDefaultRoleForEnemy(LevelEnemyId enemyId)
    {
        switch (enemyId)
        {
            case LevelEnemyId.Drone:
            case LevelEnemyId.Shooter:
            case LevelEnemyId.Armed:
            case LevelEnemyId.Elite:
            case LevelEnemyId.Escalator:
                return LevelSpawnPointRole.Air;

            case LevelEnemyId.Mine:
                return LevelSpawnPointRole.Mine;

            case LevelEnemyId.Turret:
                return LevelSpawnPointRole.Turret;

            case LevelEnemyId.MiniBoss:
                return LevelSpawnPointRole.Boss;

            default:
                return LevelSpawnPointRole.Any;
        }
    }

    /// <summary>
    /// Shared end point of the routine and SkipActiveEncounter; it marks the director idle before
    /// calling back, so the callback can start the next encounter.
    /// </summary>
    private void CompleteEncounter()
    {
        IsRunning = false;
        currentRoutine = null;
        lastEncounterProgress01 = 1f;

        if (verboseLogs)
        {
            Debug.Log("[EncounterDirector] Encounter completed.");
        }

        // Cleared before invoking so a new encounter started from the callback keeps its own
        // callback instead of having it wiped afterwards.
        Action callback = currentCompletionCallback;
        currentCompletionCallback = null;

        if (callback != null)
        {
            callback();
        }
    }
}
