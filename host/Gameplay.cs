using UnityEngine;

/// <summary>
/// The gameplay half of what the scene and prefab files would hold: builds the prefabs once, and
/// the level objects of scene 0 (LevelDirector with its EncounterDirector, the two bullet pools,
/// the parallax layers and the player spawn point) each time the scene is built.
/// EnemyVisibilityTracker is a static counter in the game's code, so it needs no scene object.
/// </summary>
internal static class Gameplay
{
    internal static GameObject ShipPrefab { get; private set; }
    internal static Bullet BulletPrefab { get; private set; }

    /// <summary>Background tile art, one sprite per layer (assets, shared by every scene build).</summary>
    private static Sprite[] parallaxTiles;

    /// <summary>Builds every prefab asset. Needs Data.Load() first (the ship's stat assets).</summary>
    internal static void BuildPrefabs()
    {
        PrefabEffects.Build();
        PrefabEnemies.Build();
        PrefabChunks.Build();
        BulletPrefab = PrefabShip.BuildBullet();
        ShipPrefab = PrefabShip.BuildShip();
        parallaxTiles = new[]
        {
            PrefabKit.Blank("Parallax_Far", 20f, 12f),
            PrefabKit.Blank("Parallax_Mid", 20f, 12f),
            PrefabKit.Blank("Parallax_Near", 20f, 12f)
        };
    }

    /// <summary>
    /// Builds the level objects of scene 0 and returns the player spawn point. Call it after the
    /// main camera object exists: the parallax layers are wired to it.
    /// </summary>
    internal static Transform BuildScene()
    {
        BuildLevelDirector();
        BuildBulletPool();
        BuildEnemyBulletPool();
        BuildDroneSpawner();
        BuildParallax();

        GameObject spawnPoint = new GameObject("PlayerSpawnPoint");
        spawnPoint.transform.position = new Vector3(-2f, 0f, 0f);
        return spawnPoint.transform;
    }

    /// <summary>The level origin is the director's own position: the first chunk starts at x = 0.</summary>
    private static void BuildLevelDirector()
    {
        GameObject root = PrefabKit.InactiveRoot("LevelDirector");
        EncounterDirector encounter = root.AddComponent<EncounterDirector>();
        LevelDirector director = root.AddComponent<LevelDirector>();

        Wire.Set(director, "encounterDirector", encounter);
        Wire.Set(director, "chunkParent", PrefabKit.Child(root, "Chunks").transform);
        Wire.Set(director, "enemyParent", PrefabKit.Child(root, "Enemies").transform);
        Wire.Set(director, "rewardParent", PrefabKit.Child(root, "Rewards").transform);
        Wire.Set(director, "enemyPrefabs", PrefabEnemies.Catalog());
        Wire.Set(director, "straightChunkPrefabs", new[] { PrefabChunks.StraightA, PrefabChunks.StraightB });
        Wire.Set(director, "caveChunkPrefabs", new[] { PrefabChunks.Cave });
        Wire.Set(director, "fallbackChunkLength", PrefabChunks.StraightLength);
        Wire.Set(director, "scrapCirclePrefab", PrefabEffects.ScrapCircle);

        root.SetActive(true);
    }

    private static void BuildBulletPool()
    {
        GameObject root = PrefabKit.InactiveRoot("BulletPool");
        BulletPool pool = root.AddComponent<BulletPool>();
        Wire.Set(pool, "bulletPrefab", BulletPrefab);
        root.SetActive(true);
    }

    private static void BuildEnemyBulletPool()
    {
        GameObject root = PrefabKit.InactiveRoot("EnemyBulletPool");
        EnemyBulletPool pool = root.AddComponent<EnemyBulletPool>();
        Wire.Set(pool, "bulletPrefab", PrefabEnemies.Bullet);
        root.SetActive(true);
    }

    /// <summary>
    /// The early free-flight drone spawner, left in the scene switched off (LevelDirector's waves
    /// spawn the drones now); enabling it starts its timer.
    /// </summary>
    private static void BuildDroneSpawner()
    {
        GameObject root = PrefabKit.InactiveRoot("DroneSpawner");
        DroneSpawner spawner = root.AddComponent<DroneSpawner>();
        Wire.Set(spawner, "dronePrefab", PrefabEnemies.Drone);
        spawner.enabled = false;
        root.SetActive(true);
    }

    /// <summary>Three background layers, far to near, each with two 20 x 12 tiles side by side.</summary>
    private static void BuildParallax()
    {
        Camera sceneCamera = MainCamera();
        GameObject root = PrefabKit.InactiveRoot("Parallax");
        ParallaxLayer("Parallax_Far", root, sceneCamera, parallaxTiles[0], -0.3f, 0.4f, -30);
        ParallaxLayer("Parallax_Mid", root, sceneCamera, parallaxTiles[1], -0.8f, 0.2f, -20);
        ParallaxLayer("Parallax_Near", root, sceneCamera, parallaxTiles[2], -1.5f, 0f, -10);
        root.SetActive(true);
    }

    /// <summary>The scene's camera tagged MainCamera, even while its object is not yet active.</summary>
    private static Camera MainCamera()
    {
        foreach (GameObject go in EngineHost.SceneObjects())
        {
            if (go.tag == "MainCamera" && go.GetComponent<Camera>() != null)
                return go.GetComponent<Camera>();
        }

        return Camera.main;
    }

    private static void ParallaxLayer(string name, GameObject parent, Camera sceneCamera, Sprite tile, float scrollSpeed, float parallaxFactor, int sortingOrder)
    {
        GameObject layerObject = PrefabKit.Child(parent, name);
        Transform tile1 = PrefabKit.Renderer(PrefabKit.Child(layerObject, "Tile_1", 0f, 0f), tile, sortingOrder).transform;
        Transform tile2 = PrefabKit.Renderer(PrefabKit.Child(layerObject, "Tile_2", 20f, 0f), tile, sortingOrder).transform;

        ParallaxLayer2D layer = layerObject.AddComponent<ParallaxLayer2D>();
        layer.tile1 = tile1;
        layer.tile2 = tile2;
        layer.scrollSpeed = scrollSpeed;
        layer.parallaxFactor = parallaxFactor;
        layer.targetCamera = sceneCamera;
    }
}
