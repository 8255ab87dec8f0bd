/*
 * Event payload naming an enemy by string id and runtime instance id, plus its scene GameObject.
 */
using UnityEngine;

public struct EnemyEncounterEvent
{
    public string enemyId;
    public long runtimeInstanceId;
    public GameObject enemyObject;
}
