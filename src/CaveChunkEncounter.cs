/*
 * Tracks the enemies placed inside one cave chunk and removes them as the player moves through it.
 * At Awake, and again each time the owning LevelChunk calls ConfigureRuntime, enemies under the
 * enemies container each get an EnemyRuntimeMarker and are registered. LevelChunk then calls
 * OnChunkStarted and OnChunkEnded when the player touches its start and end triggers. Between
 * those two calls, Update releases each marker the player has moved far enough past along x, and
 * may destroy it after a delay. At the end, every registered enemy object still present is
 * released as cleanup and destroyed. NotifyEnemyReleased takes a marker out of the active set and
 * counts it by release reason.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Chunk-local encounter for Cave.
///
/// This component lives inside the Cave chunk and uses only FixedEnemies
/// assigned in the level editor.
///
/// Behaviour:
/// 1. If the player reaches Cave EndAnchor, every remaining alive enemy is destroyed.
/// 2. If an enemy moves far enough behind the player, that enemy is destroyed.
/// </summary>
public class CaveChunkEncounter : MonoBehaviour
{
    [Header("Fixed Enemies")]
    [Tooltip("Container where every direct child is treated as one enemy root.")]
    [SerializeField] private Transform fixedEnemiesRoot;

    /// <summary>
    /// When false, every EnemyRuntimeMarker anywhere below the container is registered instead,
    /// including inactive ones, and direct children are used only if no marker is found.
    /// </summary>
    [Tooltip("When enabled, only direct children of FixedEnemies are treated as enemy roots.")]
    [SerializeField] private bool directChildrenAreEnemies = true;

    [Header("Default Pass Logic")]
    [Tooltip("Default distance behind the player before a cave enemy is considered passed.")]
    [FormerlySerializedAs("passDistance")]
    [SerializeField, Min(0f)] private float defaultPassDistance = 12f;

    [Tooltip("Default behaviour for normal cave enemies after they are passed.")]
    [FormerlySerializedAs("destroyPassedEnemies")]
    [SerializeField] private bool defaultDestroyPassedEnemies = true;

    [Tooltip("Small delay after passing, so an enemy never visibly pops at the screen edge.")]
    [SerializeField, Min(0f)] private float defaultDestroyDelayAfterPass = 0.35f;

    [Tooltip("Destroy every enemy that is still alive when the player reaches the cave end.")]
    [SerializeField] private bool clearRemainingEnemiesAtChunkEnd = true;

    [SerializeField] private string playerTag = "Player";

    [Header("Player Resolve")]
    [SerializeField] private Transform player;

    [Header("Debug")]
    [SerializeField] private bool verboseLogs = true;

    /// <summary>
    /// Holds the markers not yet released; NotifyEnemyReleased removes from it, and it drives the
    /// pass check in Update.
    /// </summary>
    private readonly HashSet<EnemyRuntimeMarker> activeEnemies = new HashSet<EnemyRuntimeMarker>();
    /// <summary>
    /// Keeps every marker registered since the last RegisterFixedEnemies, released or not, so that
    /// the chunk-end cleanup can still reach objects that were passed but not yet destroyed.
    /// </summary>
    private readonly List<EnemyRuntimeMarker> registeredEnemies = new List<EnemyRuntimeMarker>();
    /// <summary>
    /// Reused each frame so the pass check can copy the active set without allocating a new list.
    /// </summary>
    private readonly List<EnemyRuntimeMarker> iterationBuffer = new List<EnemyRuntimeMarker>();

    private LevelChunk ownerChunk;
    private bool chunkStarted;
    private bool chunkEnded;

    private int totalRegistered;
    private int releasedCount;
    private int killedEnemyCount;
    private int passedEnemyCount;
    private int cleanedEnemyCount;

    public int ActiveEnemyCount => activeEnemies.Count;
    public int TotalRegistered => totalRegistered;
    public int ReleasedCount => releasedCount;
    public int KilledEnemyCount => killedEnemyCount;
    public int PassedEnemyCount => passedEnemyCount;
    public int CleanedEnemyCount => cleanedEnemyCount;
    public bool IsChunkStarted => chunkStarted;

    private void Reset()
    {
        ResolveEnemiesRoot();
    }

    private void Awake()
    {
        ResolveEnemiesRoot();
        RegisterFixedEnemies();
    }

    private void Update()
    {
        // Pass checks run only between OnChunkStarted and OnChunkEnded; ConfigureRuntime clears
        // both flags, so a reused chunk waits for its start trigger again.
        if (!chunkStarted || chunkEnded)
        {
            return;
        }

        ResolvePlayer();

        if (player == null || activeEnemies.Count == 0)
        {
            return;
        }

        // Copies the set into a list before releasing anything, because a HashSet cannot be
        // changed while a foreach over it is running, and releasing or destroying markers happens
        // inside the loop below.
        iterationBuffer.Clear();

        foreach (EnemyRuntimeMarker marker in activeEnemies)
        {
            // Unity's overloaded == treats destroyed objects as null, so enemies destroyed
            // elsewhere are skipped here.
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

            ResolvePassSettings(
                marker,
                out float passDistance,
                out bool destroyAfterPass,
                out float destroyDelay);

            // An enemy counts as passed once the player's x is at least the enemy's x plus the
            // pass distance. Example: an enemy at x = 5 with distance 12 is passed when the player
            // reaches x = 17; at x = 15 it is skipped this frame. Only x is compared, so height
            // differences never matter.
            if (player.position.x < marker.transform.position.x + passDistance)
            {
                continue;
            }

            marker.ReleaseAsPassed();

            if (destroyAfterPass && marker != null)
            {
                // The delay comes from ResolvePassSettings and is 0.35 seconds by default, so the
                // object disappears a little after it is passed.
                Destroy(marker.gameObject, destroyDelay);
            }
        }
    }

    /// <summary>
    /// Called by LevelChunk.ConfigureRuntime each time the chunk is placed. A null player keeps the
    /// current reference, which ResolvePlayer can later replace by tag. The counters are zeroed
    /// here, while RegisterFixedEnemies zeroes totalRegistered and rebuilds both collections.
    /// </summary>
    public void ConfigureRuntime(LevelChunk chunk, Transform gameplayPlayer)
    {
        ownerChunk = chunk;

        if (gameplayPlayer != null)
        {
            player = gameplayPlayer;
        }

        chunkStarted = false;
        chunkEnded = false;

        releasedCount = 0;
        killedEnemyCount = 0;
        passedEnemyCount = 0;
        cleanedEnemyCount = 0;

        RegisterFixedEnemies();
    }

    public void OnChunkStarted()
    {
        // Repeated start calls are ignored until ConfigureRuntime clears the flag.
        if (chunkStarted)
        {
            return;
        }

        chunkStarted = true;
        ResolvePlayer();

        if (verboseLogs)
        {
            Debug.Log(
                $"[CaveChunkEncounter] Cave started: {name}. Fixed enemies: {activeEnemies.Count}",
                this);
        }
    }

    public void OnChunkEnded()
    {
        // Only the first end call clears enemies and logs; later calls return until
        // ConfigureRuntime clears the flag.
        if (chunkEnded)
        {
            return;
        }

        chunkEnded = true;

        if (clearRemainingEnemiesAtChunkEnd)
        {
            ClearEveryRemainingEnemyObject();
        }

        if (verboseLogs)
        {
            Debug.Log(
                $"[CaveChunkEncounter] Cave ended: {name}. " +
                $"Killed={killedEnemyCount}, Passed={passedEnemyCount}, " +
                $"Cleanup={cleanedEnemyCount}, Total={totalRegistered}",
                this);
        }
    }

    public void NotifyEnemyReleased(
        EnemyRuntimeMarker marker,
        EnemyReleaseReason reason)
    {
        if (marker == null)
        {
            return;
        }

        // Remove returns false for markers that were never registered or were already removed, so
        // each marker is counted at most once.
        if (!activeEnemies.Remove(marker))
        {
            return;
        }

        releasedCount++;

        switch (reason)
        {
            case EnemyReleaseReason.Passed:
                passedEnemyCount++;
                break;

            case EnemyReleaseReason.ChunkCleanup:
                cleanedEnemyCount++;
                break;

            // Every reason other than Passed and ChunkCleanup is counted as a kill.
            default:
                killedEnemyCount++;
                break;
        }
    }

    /// <summary>
    /// Rebuilds registration from scratch, so calling it again never adds duplicates; without a
    /// container, the encounter ends with no enemies.
    /// </summary>
    public void RegisterFixedEnemies()
    {
        activeEnemies.Clear();
        registeredEnemies.Clear();
        totalRegistered = 0;

        ResolveEnemiesRoot();

        if (fixedEnemiesRoot == null)
        {
            return;
        }

        if (directChildrenAreEnemies)
        {
            for (int i = 0; i < fixedEnemiesRoot.childCount; i++)
            {
                // Each child becomes one enemy, and children without a marker get one added at
                // runtime.
                RegisterEnemyRoot(fixedEnemiesRoot.GetChild(i));
            }

            return;
        }

        EnemyRuntimeMarker[] markers =
            fixedEnemiesRoot.GetComponentsInChildren<EnemyRuntimeMarker>(true);

        if (markers.Length > 0)
        {
            for (int i = 0; i < markers.Length; i++)
            {
                RegisterMarker(markers[i]);
            }

            return;
        }

        for (int i = 0; i < fixedEnemiesRoot.childCount; i++)
        {
            RegisterEnemyRoot(fixedEnemiesRoot.GetChild(i));
        }
    }

    private void RegisterEnemyRoot(Transform enemyRoot)
    {
        if (enemyRoot == null)
        {
            return;
        }

        EnemyRuntimeMarker marker =
            enemyRoot.GetComponent<EnemyRuntimeMarker>();

        if (marker == null)
        {
            marker = enemyRoot.gameObject.AddComponent<EnemyRuntimeMarker>();
        }

        RegisterMarker(marker);
    }

    private void RegisterMarker(EnemyRuntimeMarker marker)
    {
        if (marker == null)
        {
            return;
        }

        marker.Initialize(this);

        // HashSet.Add returns false for a marker already present, which keeps totalRegistered and
        // the list free of duplicates when two paths reach the same marker. Initialize is still
        // called on it again.
        if (activeEnemies.Add(marker))
        {
            registeredEnemies.Add(marker);
            totalRegistered++;
        }
    }

    /// <summary>
    /// Starts from the component defaults, clamped to zero or more, and replaces all three values
    /// with the enemy's own EnemyPassSettings2D values only when that component exists and enables
    /// its cave override. The override values are used as given.
    /// </summary>
    private void ResolvePassSettings(
        EnemyRuntimeMarker marker,
        out float passDistance,
        out bool destroyAfterPass,
        out float destroyDelay)
    {
        passDistance = Mathf.Max(0f, defaultPassDistance);
        destroyAfterPass = defaultDestroyPassedEnemies;
        destroyDelay = Mathf.Max(0f, defaultDestroyDelayAfterPass);

        if (marker == null)
        {
            return;
        }

        EnemyPassSettings2D enemySettings =
            marker.GetComponent<EnemyPassSettings2D>();

        if (enemySettings == null || !enemySettings.OverrideCaveSettings)
        {
            return;
        }

        passDistance = enemySettings.CavePassDistance;
        destroyAfterPass = enemySettings.DestroyAfterCavePass;
        destroyDelay = enemySettings.CaveDestroyDelay;
    }

    /// <summary>
    /// Walks the full registered list rather than the active set, so enemies already released as
    /// passed but still waiting for a delayed Destroy are removed at once as well.
    /// </summary>
    private void ClearEveryRemainingEnemyObject()
    {
        for (int i = 0; i < registeredEnemies.Count; i++)
        {
            EnemyRuntimeMarker marker = registeredEnemies[i];

            if (marker == null)
            {
                continue;
            }

            if (!marker.IsReleased)
            {
                marker.ReleaseAsChunkCleanup();
            }

            if (marker != null)
            {
                Destroy(marker.gameObject);
            }
        }

        // Both collections are emptied, so Update and a second cleanup have nothing left to act on
        // until enemies are registered again.
        activeEnemies.Clear();
        registeredEnemies.Clear();
    }

    /// <summary>
    /// Only searches when no container is assigned. It looks for the first descendant named
    /// FixedEnemies, depth first, and falls back to one named Enemy.
    /// </summary>
    private void ResolveEnemiesRoot()
    {
        if (fixedEnemiesRoot != null)
        {
            return;
        }

        fixedEnemiesRoot = FindChildRecursive(transform, "FixedEnemies");

        if (fixedEnemiesRoot == null)
        {
            // Compatibility with older prefabs.
            fixedEnemiesRoot = FindChildRecursive(transform, "Enemy");
        }
    }

    private void ResolvePlayer()
    {
        // A cached player is kept while it is active in the hierarchy; an inactive or destroyed
        // one is dropped and searched for again by tag.
        if (player != null && player.gameObject.activeInHierarchy)
        {
            return;
        }

        player = null;

        if (string.IsNullOrWhiteSpace(playerTag))
        {
            return;
        }

        try
        {
            // FindGameObjectWithTag throws a UnityException for a tag that is not defined; the
            // catch below leaves player null in that case.
            GameObject playerObject =
                GameObject.FindGameObjectWithTag(playerTag);

            if (playerObject != null)
            {
                player = playerObject.transform;
            }
        }
        catch
        {
            // The project can reference tags that are not defined in TagManager.
        }
    }

    /// <summary>
    /// Searches depth first in child order and tests each child's name before descending into it,
    /// so a shallow match under an earlier child wins over a later sibling.
    /// </summary>
    private static Transform FindChildRecursive(
        Transform root,
        string childName)
    {
        if (root == null)
        {
            return null;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform child = root.GetChild(i);

            if (child.name == childName)
            {
                return child;
            }

            Transform nested = FindChildRecursive(child, childName);

            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }
}
