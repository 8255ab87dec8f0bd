/// <summary>
/// Contract texts follow the same language and fallback rules as achievement texts.
/// </summary>
public static class RunContractLocalization
{
    public static string Resolve(string key, string russianFallback, string englishFallback)
    {
        return AchievementLocalization.Resolve(key, russianFallback, englishFallback);
    }
}
