using UnityEngine;

/// <summary>Temporary stand-in until host/Gameplay.cs (the prefab helper's) exists; delete then.</summary>
internal static class Gameplay
{
    internal static GameObject ShipPrefab { get; private set; }

    internal static void BuildPrefabs()
    {
        ShipPrefab = EngineHost.CreatePrefab("PlayerShip");
    }

    internal static Transform BuildScene()
    {
        return new GameObject("PlayerSpawnPoint").transform;
    }
}
