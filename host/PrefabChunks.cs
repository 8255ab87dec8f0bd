using UnityEngine;

/// <summary>
/// Level chunk prefabs: two open straight chunks (one with an energy pickup) and the long cave with
/// its walls, corridor limits, split gate, camera zones and fixed enemies (three mines, a gun turret
/// and a laser turret, the counts LevelDirector's manual section list gives).
/// The camera is orthographic size 5 at 16:9, so a view is about 17.8 x 10 units.
/// </summary>
internal static class PrefabChunks
{
    internal const float StraightLength = 40f;
    internal const float CaveLength = 80f;

    private const float TriggerHeight = 14f;

    internal static GameObject StraightA { get; private set; }
    internal static GameObject StraightB { get; private set; }
    internal static GameObject Cave { get; private set; }

    internal static void Build()
    {
        StraightA = BuildStraight("Chunk_Straight_A", false);
        StraightB = BuildStraight("Chunk_Straight_B", true);
        Cave = BuildCave();
    }

    private static GameObject BuildStraight(string name, bool energyPickup)
    {
        GameObject root = EngineHost.CreatePrefab(name);
        LevelChunk chunk = Frame(root, StraightLength);

        CameraZone(root, "CameraZone_Open", 1.5f, CameraZone2D.ZoneType.OpenArea_LockY);
        SpawnPoints(root, 25f);

        if (energyPickup)
            Place(PrefabEffects.EnergyPickup, root, "EnergyPickup", 24f, 2f);

        Wire.Set(chunk, "fallbackChunkLength", StraightLength);
        return root;
    }

    /// <summary>
    /// Layout along X: camera follows Y from 2, corridor set at 3, a floor rock at 20 (the ship
    /// slides over its edge), the split gate at 35 with an upper and a lower branch around a
    /// divider (38..50), the gun turret on the ceiling at 48, the laser turret at 64, the parallax
    /// exit zone at 74; mines at 14, 27 and 56. Ceiling and floor faces sit at +-4.9, just outside
    /// the open-area clamp, so a ship entering at the screen edge does not hit their ends.
    /// </summary>
    private static GameObject BuildCave()
    {
        GameObject root = EngineHost.CreatePrefab("Chunk_Cave");
        LevelChunk chunk = Frame(root, CaveLength);
        CaveChunkEncounter encounter = root.AddComponent<CaveChunkEncounter>();

        CameraZone(root, "CameraZone_Cave", 2f, CameraZone2D.ZoneType.Cave_FollowY);
        CameraZone(root, "CameraZone_CaveExit", 74f, CameraZone2D.ZoneType.CaveExit_PrepareParallax);

        GameObject limits = PrefabKit.Child(root, "CorridorLimits", 3f, 0f);
        PrefabKit.Box(limits, 1f, TriggerHeight, true);
        SetLimitsZone limitsZone = limits.AddComponent<SetLimitsZone>();
        Wire.Set(limitsZone, "minY", -4.2f);
        Wire.Set(limitsZone, "maxY", 4.2f);

        GameObject walls = PrefabKit.Child(root, "Walls");
        Wall(walls, "Ceiling", CaveLength * 0.5f, 5.5f, CaveLength, 1.2f);
        Wall(walls, "Floor", CaveLength * 0.5f, -5.5f, CaveLength, 1.2f);
        Wall(walls, "Rock", 20f, -3.95f, 2f, 1.9f);
        Wall(walls, "Divider", 44f, 0f, 12f, 1.2f);

        GameObject gateObject = PrefabKit.Child(root, "SplitGate", 35f, 0f);
        PrefabKit.Box(gateObject, 0.5f, TriggerHeight, true);
        SplitGate gate = gateObject.AddComponent<SplitGate>();
        Wire.Set(gate, "decisionY", 0f);
        Wire.Set(gate, "upperEntry", PrefabKit.Child(root, "UpperEntry", 37f, 2.1f).transform);
        Wire.Set(gate, "lowerEntry", PrefabKit.Child(root, "LowerEntry", 37f, -2.1f).transform);

        GameObject fixedEnemies = PrefabKit.Child(root, "FixedEnemies");
        Place(PrefabEnemies.Mine, fixedEnemies, "Mine_1", 14f, 1.5f);
        Place(PrefabEnemies.Mine, fixedEnemies, "Mine_2", 27f, -1f);
        Place(PrefabEnemies.Mine, fixedEnemies, "Mine_3", 56f, -1.5f);
        Place(PrefabEnemies.Turret, fixedEnemies, "Turret_Gun", 48f, 4.45f);
        Place(PrefabEnemies.LaserTurret, fixedEnemies, "Turret_Laser", 64f, 4.45f);
        Wire.Set(encounter, "fixedEnemiesRoot", fixedEnemies.transform);

        SpawnPoints(root, 30f);

        Wire.Set(chunk, "caveEncounter", encounter);
        Wire.Set(chunk, "fallbackChunkLength", CaveLength);
        return root;
    }

    /// <summary>LevelChunk with its anchors and the start and end triggers.</summary>
    private static LevelChunk Frame(GameObject root, float length)
    {
        LevelChunk chunk = root.AddComponent<LevelChunk>();
        GameObject startAnchor = PrefabKit.Child(root, "StartAnchor", 0f, 0f);
        GameObject endAnchor = PrefabKit.Child(root, "EndAnchor", length, 0f);

        GameObject startObject = PrefabKit.Child(root, "StartTrigger", 0.5f, 0f);
        PrefabKit.Box(startObject, 1f, TriggerHeight, true);
        ChunkStartTrigger start = startObject.AddComponent<ChunkStartTrigger>();
        Wire.Set(start, "ownerChunk", chunk);

        GameObject endObject = PrefabKit.Child(root, "EndTrigger", length - 0.5f, 0f);
        PrefabKit.Box(endObject, 1f, TriggerHeight, true);
        ChunkEndTrigger end = endObject.AddComponent<ChunkEndTrigger>();
        Wire.Set(end, "ownerChunk", chunk);

        Wire.Set(chunk, "startAnchor", startAnchor.transform);
        Wire.Set(chunk, "endAnchor", endAnchor.transform);
        Wire.Set(chunk, "startTrigger", start);
        Wire.Set(chunk, "endTrigger", end);
        return chunk;
    }

    private static void CameraZone(GameObject root, string name, float x, CameraZone2D.ZoneType type)
    {
        GameObject zoneObject = PrefabKit.Child(root, name, x, 0f);
        PrefabKit.Box(zoneObject, 1f, TriggerHeight, true);
        CameraZone2D zone = zoneObject.AddComponent<CameraZone2D>();
        Wire.Set(zone, "type", type);
    }

    /// <summary>One spawn point per role, under SpawnPoints.</summary>
    private static void SpawnPoints(GameObject root, float x)
    {
        GameObject points = PrefabKit.Child(root, "SpawnPoints");
        SpawnPoint(points, "SpawnPoint_Air_Upper", LevelSpawnPointRole.Air, x, 2f);
        SpawnPoint(points, "SpawnPoint_Air_Lower", LevelSpawnPointRole.Air, x, -2f);
        SpawnPoint(points, "SpawnPoint_Ground", LevelSpawnPointRole.Ground, x - 5f, -3.2f);
        SpawnPoint(points, "SpawnPoint_Mine", LevelSpawnPointRole.Mine, x - 5f, -1f);
        SpawnPoint(points, "SpawnPoint_Turret", LevelSpawnPointRole.Turret, x + 5f, 3.5f);
        SpawnPoint(points, "SpawnPoint_Boss", LevelSpawnPointRole.Boss, x + 7f, 0f);
        SpawnPoint(points, "SpawnPoint_Reward", LevelSpawnPointRole.Reward, x - 13f, 0f);
    }

    private static void SpawnPoint(GameObject parent, string name, LevelSpawnPointRole role, float x, float y)
    {
        LevelSpawnPoint point = PrefabKit.Child(parent, name, x, y).AddComponent<LevelSpawnPoint>();
        Wire.Set(point, "role", role);
    }

    /// <summary>A solid cave wall on the CaveWall layer, with its sprite.</summary>
    private static void Wall(GameObject parent, string name, float x, float y, float w, float h)
    {
        GameObject wall = PrefabKit.Child(parent, name, x, y);
        wall.layer = PrefabKit.CaveWallLayer;
        PrefabKit.Renderer(wall, PrefabKit.Blank("Cave" + name, w, h), 5);
        PrefabKit.Box(wall, w, h, false);
    }

    /// <summary>A copy of a prefab placed inside a chunk prefab, as a nested prefab instance.</summary>
    private static GameObject Place(GameObject prefab, GameObject parent, string name, float x, float y)
    {
        GameObject copy = Object.Instantiate(prefab, parent.transform);
        copy.name = name;
        copy.transform.localPosition = new Vector3(x, y, 0f);
        return copy;
    }
}
