using UnityEngine;

/// <summary>Builds scene 0 through the host's own builder and drives it with the host's commands.</summary>
public abstract class SceneTest : WorldTest
{
    protected SceneTest()
    {
        Start();
    }

    /// <summary>A new start of the game on the same saves, as a second launch would be.</summary>
    protected void Restart()
    {
        EngineHost.Reset();
        Start();
    }

    private static void Start()
    {
        SceneBuilder.Register();
        SceneBuilder.Start();
        EngineHost.Step(2);
    }

    protected static string Run(string command)
    {
        return Commands.Run(command);
    }

    protected static T Find<T>() where T : Object
    {
        return Object.FindFirstObjectByType<T>(FindObjectsInactive.Include);
    }
}
