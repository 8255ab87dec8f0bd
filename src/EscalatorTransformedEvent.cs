/// <summary>
/// Event payload holding only the runtime instance id of the escalator that transformed.
/// </summary>
public struct EscalatorTransformedEvent
{
    public long runtimeInstanceId;
}
