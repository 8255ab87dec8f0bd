/*
 * Describes one placed piece of level: its start and end points, its start and end triggers, its
 * spawn points and an optional cave encounter. LevelDirector configures the chunk with
 * ConfigureRuntime, which resets the trigger latches, gives the triggers this chunk as owner,
 * refreshes the spawn cache and sets up the cave. The triggers call OnPlayerEnteredStart and
 * OnPlayerReachedEnd. Each of these fires once per configuration, informs the cave first and then
 * hands control to the director. Without a director and with legacy mode not suppressed, the chunk
 * falls back to activating its next chunk and deactivating its previous one.
 */
using System.Collections.Generic;
using UnityEngine;

public class LevelChunk : MonoBehaviour
{
    [Header("Runtime Anchors")]
    [SerializeField] private Transform startAnchor;
    [SerializeField] private Transform endAnchor;

    [Header("Triggers")]
    [SerializeField] private ChunkStartTrigger startTrigger;
    [SerializeField] private ChunkEndTrigger endTrigger;

    [Header("Optional Cave")]
    [SerializeField] private CaveChunkEncounter caveEncounter;

    [Header("Legacy Links - Not Used By LevelDirector")]
    [SerializeField] private LevelChunk nextChunk;
    [SerializeField] private LevelChunk previousChunk;
    [SerializeField] private bool isLastChunk;

    /// <summary>
    /// Used only when no end anchor is set, as the distance along world x from the chunk's origin
    /// to its end.
    /// </summary>
    [SerializeField] private float fallbackChunkLength = 35f;

    private LevelDirector ownerDirector;
    private LevelSpawnPoint[] cachedSpawnPoints;

    private bool endReached;
    private bool startEntered;
    private bool legacyModeSuppressed;

    private int runtimeSectorIndex = -1;
    private int runtimeChunkIndex = -1;

    public LevelChunk NextChunk => nextChunk;
    public LevelChunk PreviousChunk => previousChunk;
    public bool IsLastChunk => isLastChunk;
    public bool HasRuntimeOwner => ownerDirector != null;
    public bool EndReached => endReached;
    public bool StartEntered => startEntered;
    public int RuntimeSectorIndex => runtimeSectorIndex;
    public int RuntimeChunkIndex => runtimeChunkIndex;
    public CaveChunkEncounter CaveEncounter => caveEncounter;
    public bool IsCaveChunk => caveEncounter != null;

    /// <summary>
    /// Falls back to the chunk's own origin when no start anchor is assigned.
    /// </summary>
    public Vector3 StartWorldPosition
    {
        get
        {
            if (startAnchor != null)
            {
                return startAnchor.position;
            }

            return transform.position;
        }
    }

    public Vector3 EndWorldPosition
    {
        get
        {
            if (endAnchor != null)
            {
                return endAnchor.position;
            }

            // Example: a chunk at (10, 0, 0) with no end anchor ends at (45, 0, 0) with the
            // default length of 35.
            return transform.position + Vector3.right * fallbackChunkLength;
        }
    }

    private void Reset()
    {
        startTrigger = GetComponentInChildren<ChunkStartTrigger>(true);
        endTrigger = GetComponentInChildren<ChunkEndTrigger>(true);

        if (startAnchor == null)
        {
            startAnchor = FindChildRecursive(transform, "StartAnchor");
        }

        if (endAnchor == null)
        {
            endAnchor = FindChildRecursive(transform, "EndAnchor");
        }

        if (caveEncounter == null)
        {
            caveEncounter = GetComponent<CaveChunkEncounter>();
        }
    }

    /// <summary>
    /// Owners and spawn points are set up here too, so a chunk placed in a scene works before any
    /// director configures it.
    /// </summary>
    private void Awake()
    {
        AssignTriggerOwners();
        RefreshSpawnPoints();

        if (caveEncounter == null)
        {
            caveEncounter = GetComponent<CaveChunkEncounter>();
        }
    }

    private void OnValidate()
    {
        AssignTriggerOwners();

        if (caveEncounter == null)
        {
            caveEncounter = GetComponent<CaveChunkEncounter>();
        }
    }

    /// <summary>
    /// A director passed here overrides the serialized last-chunk flag and clears legacy
    /// suppression.
    /// </summary>
    public void ConfigureRuntime(
        LevelDirector director,
        int sectorIndex,
        int chunkIndex,
        bool lastChunk)
    {
        ownerDirector = director;
        legacyModeSuppressed = false;

        runtimeSectorIndex = sectorIndex;
        runtimeChunkIndex = chunkIndex;
        isLastChunk = lastChunk;

        // The trigger latches are cleared before the triggers are linked, so a reused chunk can
        // fire its start and end triggers again.
        ResetRuntimeState();
        AssignTriggerOwners();
        RefreshSpawnPoints();

        if (caveEncounter == null)
        {
            caveEncounter = GetComponent<CaveChunkEncounter>();
        }

        if (caveEncounter != null)
        {
            // The cave gets the director's player; without a director it is passed null and keeps
            // or finds its own.
            Transform gameplayPlayer = director != null
                ? director.GameplayPlayer
                : null;

            caveEncounter.ConfigureRuntime(
                this,
                gameplayPlayer);
        }
    }

    public void SuppressLegacyMode(bool suppress)
    {
        legacyModeSuppressed = suppress;
    }

    /// <summary>
    /// Moves the whole chunk by the gap between the target and the current start point. Example: a
    /// start at (10, 0, 0) aligned to (50, 0, 0) moves the chunk 40 units right, anchors and
    /// children included.
    /// </summary>
    public void AlignStartTo(Vector3 targetStartWorldPosition)
    {
        Vector3 delta = targetStartWorldPosition - StartWorldPosition;
        transform.position += delta;
    }

    public void SetActiveChunk(bool value)
    {
        gameObject.SetActive(value);
    }

    public void ActivateChunk()
    {
        if (!gameObject.activeSelf)
        {
            gameObject.SetActive(true);
            Debug.Log("[LevelChunk] Activated chunk: " + name);
        }
    }

    public void DeactivateChunk()
    {
        if (gameObject.activeSelf)
        {
            gameObject.SetActive(false);
            Debug.Log("[LevelChunk] Deactivated chunk: " + name);
        }
    }

    /// <summary>
    /// Runs once per configuration. The cave is ended first, so its enemies are cleared before the
    /// director reacts to the end.
    /// </summary>
    public void OnPlayerReachedEnd()
    {
        if (endReached)
        {
            return;
        }

        endReached = true;

        if (caveEncounter != null)
        {
            caveEncounter.OnChunkEnded();
        }

        // With an owning director, the legacy links and the suppression flag are never consulted.
        if (ownerDirector != null)
        {
            Debug.Log("[LevelChunk] End reached: " + name);
            ownerDirector.HandleChunkEndReached(this);
            return;
        }

        if (legacyModeSuppressed)
        {
            return;
        }

        Debug.Log("[LevelChunk] End reached: " + name);
        LegacyEndReachedBehaviour();
    }

    /// <summary>
    /// Runs once per configuration; the cave's pass checks begin here, before the director is told.
    /// </summary>
    public void OnPlayerEnteredStart()
    {
        if (startEntered)
        {
            return;
        }

        startEntered = true;

        if (caveEncounter != null)
        {
            caveEncounter.OnChunkStarted();
        }

        if (ownerDirector != null)
        {
            Debug.Log("[LevelChunk] Start entered: " + name);
            ownerDirector.HandleChunkStartEntered(this);
            return;
        }

        if (legacyModeSuppressed)
        {
            return;
        }

        Debug.Log("[LevelChunk] Start entered: " + name);
        LegacyStartEnteredBehaviour();
    }

    public void ResetRuntimeState()
    {
        endReached = false;
        startEntered = false;

        if (startTrigger != null)
        {
            startTrigger.ResetRuntimeState();
        }

        if (endTrigger != null)
        {
            endTrigger.ResetRuntimeState();
        }
    }

    /// <summary>
    /// Picks one active spawn point accepting the requested role. If none matches and the role is
    /// not Any, it uses the points that accept Any instead, and it returns null if that also finds
    /// none. The seed chooses the point deterministically.
    /// </summary>
    public Transform GetSpawnPoint(
        LevelSpawnPointRole requestedRole,
        int seed)
    {
        // The cache is refreshed only when it is missing or empty, so points added later to a
        // non-empty cache need an explicit RefreshSpawnPoints.
        if (cachedSpawnPoints == null || cachedSpawnPoints.Length == 0)
        {
            RefreshSpawnPoints();
        }

        if (cachedSpawnPoints == null || cachedSpawnPoints.Length == 0)
        {
            return null;
        }

        List<LevelSpawnPoint> matching =
            new List<LevelSpawnPoint>();

        for (int i = 0; i < cachedSpawnPoints.Length; i++)
        {
            LevelSpawnPoint candidate = cachedSpawnPoints[i];

            if (candidate == null ||
                !candidate.gameObject.activeInHierarchy)
            {
                continue;
            }

            if (!candidate.Accepts(requestedRole))
            {
                continue;
            }

            matching.Add(candidate);
        }

        if (matching.Count == 0 &&
            requestedRole != LevelSpawnPointRole.Any)
        {
            for (int i = 0; i < cachedSpawnPoints.Length; i++)
            {
                LevelSpawnPoint candidate = cachedSpawnPoints[i];

                if (candidate == null ||
                    !candidate.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (!candidate.Accepts(
                    LevelSpawnPointRole.Any))
                {
                    continue;
                }

                matching.Add(candidate);
            }
        }

        if (matching.Count == 0)
        {
            return null;
        }

        // C# % keeps the sign of the seed, so Abs maps negative seeds into range. Example: seed -7
        // with 3 matches gives -7 % 3 = -1, so index 1.
        int index = Mathf.Abs(seed % matching.Count);
        return matching[index].transform;
    }

    public void RefreshSpawnPoints()
    {
        // Inactive points are cached too; GetSpawnPoint filters them out at query time, so a point
        // switched on later can still be chosen.
        cachedSpawnPoints =
            GetComponentsInChildren<LevelSpawnPoint>(true);
    }

    /// <summary>
    /// Missing triggers are looked up among the children, inactive ones included, before ownership
    /// is assigned.
    /// </summary>
    private void AssignTriggerOwners()
    {
        if (startTrigger == null)
        {
            startTrigger = GetComponentInChildren<ChunkStartTrigger>(true);
        }

        if (endTrigger == null)
        {
            endTrigger = GetComponentInChildren<ChunkEndTrigger>(true);
        }

        if (startTrigger != null)
        {
            startTrigger.SetOwner(this);
        }

        if (endTrigger != null)
        {
            endTrigger.SetOwner(this);
        }
    }

    private void LegacyEndReachedBehaviour()
    {
        // Any live LevelDirector instance disables the legacy chaining, even when this chunk has
        // no owner.
        if (LevelDirector.Instance != null)
        {
            return;
        }

        if (isLastChunk)
        {
            Debug.LogWarning("[LevelChunk] Last chunk reached, but no LevelDirector is assigned.");
            return;
        }

        if (nextChunk != null)
        {
            nextChunk.ActivateChunk();
            Debug.Log("[LevelChunk] Legacy activated next chunk: " + nextChunk.name);
            return;
        }

        Debug.LogWarning("[LevelChunk] " + name + " has no nextChunk assigned.");
    }

    private void LegacyStartEnteredBehaviour()
    {
        if (LevelDirector.Instance != null)
        {
            return;
        }

        if (previousChunk != null)
        {
            previousChunk.DeactivateChunk();
            Debug.Log("[LevelChunk] Legacy previous chunk disabled: " + previousChunk.name);
        }
    }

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
