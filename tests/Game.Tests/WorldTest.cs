/*
 * Gives each test a fresh temporary data directory, exported as GAME_DATA_DIR, along with a reset
 * engine host and a fixed random seed. Dispose resets the host and removes the directory. Parallel
 * test runs are turned off because the environment variable and engine state are shared by the
 * whole process.
 */
using System;
using System.IO;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test gets its own GAME_DATA_DIR and a reset world.</summary>
public abstract class WorldTest : IDisposable
{
    protected readonly string DataDir;

    protected WorldTest()
    {
        DataDir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataDir);
        Environment.SetEnvironmentVariable("GAME_DATA_DIR", DataDir);
        EngineHost.Reset();
        // A fixed seed makes Unity's random draws repeat from one run to the next.
        UnityEngine.Random.InitState(1234);
    }

    protected static T Make<T>(string name = null) where T : Component
    {
        return new GameObject(name ?? typeof(T).Name).AddComponent<T>();
    }

    public void Dispose()
    {
        EngineHost.Reset();
        // An IOException while deleting leaves the directory behind instead of failing the test.
        try
        {
            Directory.Delete(DataDir, true);
        }
        catch (IOException)
        {
        }
    }
}
