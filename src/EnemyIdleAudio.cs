/*
 * Keeps one enemy idle loop from GameAudioManager alive while this object is enabled. Disabling or
 * destroying the object asks that loop to fade out and remove its own object.
 */
using UnityEngine;

public class EnemyIdleAudio : MonoBehaviour
{
    [SerializeField] private EnemyAudioCharacter character = EnemyAudioCharacter.Shooter;

    private GameAudioLoop idleLoop;

    private void OnEnable()
    {
        StartLoop();
    }

    private void OnDisable()
    {
        StopLoop();
    }

    private void OnDestroy()
    {
        StopLoop();
    }

    private void StartLoop()
    {
        if (GameAudioManager.I == null)
            return;

        // The guard stops a second enable from creating another loop. If the manager was missing
        // at enable time, no loop plays until the next enable.
        if (idleLoop != null)
            return;

        idleLoop = GameAudioManager.I.CreateEnemyIdleLoop(gameObject, character);
    }

    private void StopLoop()
    {
        if (idleLoop == null)
            return;

        idleLoop.StopAndDestroy();
        // Clearing the field makes the OnDestroy call after OnDisable a no-op, and lets the next
        // enable create a new loop.
        idleLoop = null;
    }
}
