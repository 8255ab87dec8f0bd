using System;
using System.Collections.Generic;

/// <summary>
/// One wave of an encounter: its spawn entries, run in order, with pauses before and after.
/// </summary>
[Serializable]
public class EncounterWave
{
    public string waveName;
    public float preDelay;
    public float postDelay;
    public List<EnemySpawnEntry> spawns = new List<EnemySpawnEntry>();

    public EncounterWave(string waveName, float preDelay, float postDelay)
    {
        this.waveName = waveName;
        this.preDelay = preDelay;
        this.postDelay = postDelay;
    }

    public void AddSpawn(EnemySpawnEntry spawn)
    {
        spawns.Add(spawn);
    }
}
