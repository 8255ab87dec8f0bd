using System;
using UnityEngine;

/// <summary>
/// One group of enemies of the same kind in a wave, and where they appear.
/// </summary>
[Serializable]
public class EnemySpawnEntry
{
    public LevelEnemyId enemyId;
    public int count;
    public float startDelay;
    public float delayBetweenSpawns;
    public Vector2 playerRelativeOffset;
    public Vector2 chunkRelativeOffset;
    public float yJitter;
    public bool preferChunkSpawnPoint;
    public LevelSpawnPointRole preferredSpawnRole;

    public EnemySpawnEntry(
        LevelEnemyId enemyId,
        int count,
        float startDelay,
        float delayBetweenSpawns,
        Vector2 playerRelativeOffset,
        Vector2 chunkRelativeOffset,
        float yJitter,
        bool preferChunkSpawnPoint,
        LevelSpawnPointRole preferredSpawnRole)
    {
        this.enemyId = enemyId;
        this.count = count;
        this.startDelay = startDelay;
        this.delayBetweenSpawns = delayBetweenSpawns;
        this.playerRelativeOffset = playerRelativeOffset;
        this.chunkRelativeOffset = chunkRelativeOffset;
        this.yJitter = yJitter;
        this.preferChunkSpawnPoint = preferChunkSpawnPoint;
        this.preferredSpawnRole = preferredSpawnRole;
    }
}
