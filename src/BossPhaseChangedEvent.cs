/// <summary>
/// Event payload carrying a phase index and the runtime instance id it refers to.
/// </summary>
public struct BossPhaseChangedEvent
{
    public int phaseIndex;
    public long runtimeInstanceId;
}
