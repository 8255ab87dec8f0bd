using System;
using UnityEngine;

/// <summary>
/// One prefab slot per LevelEnemyId. An empty slot returns null, which EncounterDirector treats
/// as an enemy it cannot spawn.
/// </summary>
[Serializable]
public class EnemyPrefabCatalog
{
    [SerializeField] private GameObject dronePrefab;
    [SerializeField] private GameObject shooterPrefab;
    [SerializeField] private GameObject armedPrefab;
    [SerializeField] private GameObject elitePrefab;
    [SerializeField] private GameObject escalatorPrefab;
    [SerializeField] private GameObject miniBossPrefab;
    [SerializeField] private GameObject minePrefab;
    [SerializeField] private GameObject turretPrefab;

    public GameObject GetPrefab(LevelEnemyId id)
    {
        switch (id)
        {
            case LevelEnemyId.Drone: return dronePrefab;
            case LevelEnemyId.Shooter: return shooterPrefab;
            case LevelEnemyId.Armed: return armedPrefab;
            case LevelEnemyId.Elite: return elitePrefab;
            case LevelEnemyId.Escalator: return escalatorPrefab;
            case LevelEnemyId.MiniBoss: return miniBossPrefab;
            case LevelEnemyId.Mine: return minePrefab;
            case LevelEnemyId.Turret: return turretPrefab;
            default: return null;
        }
    }
}
