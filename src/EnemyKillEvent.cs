/// <summary>
/// Event payload for a kill, with enemy id, instance id, KillSource and the instigating GameObject.
/// </summary>
public struct EnemyKillEvent
{
    public string enemyId;
    public long runtimeInstanceId;
    public KillSource source;
    public UnityEngine.GameObject instigator;
}
