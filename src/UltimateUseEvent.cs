/// <summary>
/// Event payload carrying only the player GameObject that used the ultimate.
/// </summary>
public struct UltimateUseEvent
{
    public UnityEngine.GameObject playerObject;
}
