/*
 * Reports each enemy's release once to whichever owner Initialize assigned. On enable or
 * initialization it also starts a coroutine that waits for the player and then marks every solid
 * enemy/player collider pair as ignored. The released flag means the first of ReleaseAsPassed,
 * ReleaseAsChunkCleanup, OnDisable or OnDestroy sets the reason, and later calls do nothing. Each
 * Initialize overload clears the other owner and resets the flag and reason.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Enemy lifetime marker.
/// Прежде всего гарантирует уведомление владельца (EncounterDirector / CaveChunkEncounter) об освобождении врага при любом сценарии Despawn/Destroy.
/// Дополнительно игнорирует только solid-столкновение врага с игроком, чтобы корабли могли проходить сквозь друг друга.
/// Trigger-коллайдеры не трогаются: атаки и урон обрабатываются обычной логикой.
/// </summary>
public class EnemyRuntimeMarker : MonoBehaviour
{
    [Header("Player Collision")]
    [Tooltip("Игнорирует только физические столкновения между solid-коллайдерами игрока и врага. Trigger-коллайдеры урона продолжают работать.")]
    [SerializeField] private bool ignorePhysicalCollisionWithPlayer = true;

    [Tooltip("Сколько кадров пытаться дождаться gameplay-player, если он ещё не создан.")]
    [SerializeField, Min(1)] private int playerResolveFrames = 120;

    [Header("Debug")]
    [SerializeField] private bool logCollisionSetup = false;

    private EncounterDirector encounterOwner;
    private CaveChunkEncounter caveOwner;
    private bool released;
    /// <summary>
    /// Killed is the default reason, and it is also the reason OnDisable and OnDestroy use.
    /// </summary>
    private EnemyReleaseReason releaseReason = EnemyReleaseReason.Killed;
    private Coroutine collisionSetupRoutine;
    private Transform configuredPlayer;

    public bool IsReleased => released;
    public EnemyReleaseReason ReleaseReason => releaseReason;

    private void OnEnable()
    {
        // Runs on every enable, so a re-enabled enemy searches for the player again.
        StartPlayerCollisionSetup();
    }

    public void Initialize(EncounterDirector director)
    {
        encounterOwner = director;
        caveOwner = null;
        // Resetting released lets the same object report to a new owner after an earlier release.
        released = false;
        releaseReason = EnemyReleaseReason.Killed;
        StartPlayerCollisionSetup();
    }

    public void Initialize(CaveChunkEncounter caveEncounter)
    {
        caveOwner = caveEncounter;
        encounterOwner = null;
        released = false;
        releaseReason = EnemyReleaseReason.Killed;
        StartPlayerCollisionSetup();
    }

    public void ReleaseAsPassed()
    {
        Release(EnemyReleaseReason.Passed);
    }

    public void ReleaseAsChunkCleanup()
    {
        Release(EnemyReleaseReason.ChunkCleanup);
    }

    private void OnDisable()
    {
        StopCollisionSetupRoutine();
        // Disabling counts as Killed unless ReleaseAsPassed or ReleaseAsChunkCleanup was called
        // first. A following OnDestroy then finds the flag set and does nothing.
        Release(EnemyReleaseReason.Killed);
    }

    private void OnDestroy()
    {
        StopCollisionSetupRoutine();
        Release(EnemyReleaseReason.Killed);
    }

    private void StartPlayerCollisionSetup()
    {
        // Coroutines cannot start on an inactive object, which is why isActiveAndEnabled is
        // checked. With the option off, setup is skipped altogether.
        if (!ignorePhysicalCollisionWithPlayer || !isActiveAndEnabled)
            return;

        // Stopping the previous run keeps only one search going when both OnEnable and Initialize
        // start it.
        if (collisionSetupRoutine != null)
            StopCoroutine(collisionSetupRoutine);

        collisionSetupRoutine = StartCoroutine(PlayerCollisionSetupRoutine());
    }

    private IEnumerator PlayerCollisionSetupRoutine()
    {
        configuredPlayer = null;
        // The Max call guards against a zero set outside the inspector. At the default 120 and 60
        // frames per second, the search lasts about two seconds.
        int remainingFrames = Mathf.Max(1, playerResolveFrames);

        while (remainingFrames-- > 0)
        {
            Transform player = ResolveGameplayPlayer();
            if (player != null)
            {
                IgnoreSolidColliderPairs(player);
                configuredPlayer = player;
                collisionSetupRoutine = null;
                yield break;
            }

            // Waits one frame between attempts.
            yield return null;
        }

        if (logCollisionSetup)
        {
            Debug.LogWarning(
                $"[EnemyRuntimeMarker] Gameplay player was not found. Physical player/enemy collision was not ignored for {name}.",
                this);
        }

        collisionSetupRoutine = null;
    }

    private Transform ResolveGameplayPlayer()
    {
        // Lookup order is the level's registered gameplay player, then the first
        // LevelGameplayPlayerMarker in the scene, then any object tagged Player.
        if (LevelDirector.Instance != null && LevelDirector.Instance.GameplayPlayer != null)
            return LevelDirector.Instance.GameplayPlayer;

        LevelGameplayPlayerMarker marker = FindFirstObjectByType<LevelGameplayPlayerMarker>();
        if (marker != null)
            return marker.transform;

        GameObject taggedPlayer = GameObject.FindGameObjectWithTag("Player");
        return taggedPlayer != null ? taggedPlayer.transform : null;
    }

    private void IgnoreSolidColliderPairs(Transform player)
    {
        if (player == null)
            return;

        Collider2D[] enemyColliders = GetComponentsInChildren<Collider2D>(true);
        Collider2D[] playerColliders = player.GetComponentsInChildren<Collider2D>(true);
        int ignoredPairs = 0;

        for (int enemyIndex = 0; enemyIndex < enemyColliders.Length; enemyIndex++)
        {
            Collider2D enemyCollider = enemyColliders[enemyIndex];
            // Triggers are skipped on both sides, so damage and attack triggers keep firing.
            if (enemyCollider == null || enemyCollider.isTrigger)
                continue;

            for (int playerIndex = 0; playerIndex < playerColliders.Length; playerIndex++)
            {
                Collider2D playerCollider = playerColliders[playerIndex];
                if (playerCollider == null || playerCollider.isTrigger)
                    continue;

                // Every solid enemy collider is paired with every solid player collider, so 2
                // enemy and 3 player colliders give 6 ignored pairs. Colliders added after this
                // point are not covered.
                Physics2D.IgnoreCollision(enemyCollider, playerCollider, true);
                ignoredPairs++;
            }
        }

        if (logCollisionSetup)
        {
            Debug.Log($"[EnemyRuntimeMarker] Ignored {ignoredPairs} solid player/enemy collider pair(s) for {name}.", this);
        }
    }

    private void StopCollisionSetupRoutine()
    {
        if (collisionSetupRoutine == null)
            return;

        StopCoroutine(collisionSetupRoutine);
        collisionSetupRoutine = null;
    }

    private void Release(EnemyReleaseReason reason)
    {
        if (released)
            return;

        released = true;
        releaseReason = reason;

        // At most one of these owners is set; with neither set, the release is only recorded
        // locally.
        if (encounterOwner != null)
            encounterOwner.NotifyEnemyReleased(this, reason);

        if (caveOwner != null)
            caveOwner.NotifyEnemyReleased(this, reason);
    }
}
