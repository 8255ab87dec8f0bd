using UnityEngine;

/// <summary>
/// Marks a place in a chunk where enemies may appear. Any on either side matches: a point with
/// role Any takes every request, and a request for Any takes every point.
/// </summary>
public class LevelSpawnPoint : MonoBehaviour
{
    [SerializeField] private LevelSpawnPointRole role = LevelSpawnPointRole.Any;

    public bool Accepts(LevelSpawnPointRole requestedRole)
    {
        return role == LevelSpawnPointRole.Any ||
               requestedRole == LevelSpawnPointRole.Any ||
               role == requestedRole;
    }
}
