using UnityEngine;

/// <summary>
/// Marks the ship that plays the level, as opposed to menu preview ships. Added by
/// GameFlowManager when it spawns the gameplay ship.
/// </summary>
public class LevelGameplayPlayerMarker : MonoBehaviour
{
}
