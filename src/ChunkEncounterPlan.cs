using System;
using System.Collections.Generic;

/// <summary>
/// The waves EncounterDirector runs for one chunk or sector wave, in order.
/// </summary>
[Serializable]
public class ChunkEncounterPlan
{
    public LevelChunkKind chunkKind;
    public int chunkIndex;
    public float difficulty;
    public bool isBossEncounter;
    public List<EncounterWave> waves = new List<EncounterWave>();

    public bool HasWaves => waves.Count > 0;

    public ChunkEncounterPlan(LevelChunkKind chunkKind, int chunkIndex, float difficulty, bool isBossEncounter)
    {
        this.chunkKind = chunkKind;
        this.chunkIndex = chunkIndex;
        this.difficulty = difficulty;
        this.isBossEncounter = isBossEncounter;
    }

    public void AddWave(EncounterWave wave)
    {
        waves.Add(wave);
    }
}
