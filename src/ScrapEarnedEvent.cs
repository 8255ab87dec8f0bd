/// <summary>
/// Event payload for scrap: amount, source, text reason and two flags for what it counts toward.
/// </summary>
public struct ScrapEarnedEvent
{
    public int amount;
    public ScrapEarnSource source;
    public string reason;
    public bool countsAsEarned;
    public bool countsTowardRunContract;
}
