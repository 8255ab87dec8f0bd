using UnityEngine;

public static class RunContractLocalization
{
    /// <summary>
    /// Uses the game's language when the localization manager exists, otherwise the system
    /// language.
    /// </summary>
    public static bool IsRussian
    {
        get
        {
            if (LocalizationManager.Instance != null)
                return LocalizationManager.Instance.CurrentLanguage == "ru";

            return Application.systemLanguage == SystemLanguage.Russian;
        }
    }

    /// <summary>
    /// Picks the fallback for the active language. If that one is empty, it uses the other
    /// language, trying Russian first. The localization key, when set, still takes priority.
    /// </summary>
    public static string Resolve(string key, string russianFallback, string englishFallback)
    {
        string fallback = IsRussian ? russianFallback : englishFallback;

        if (string.IsNullOrEmpty(fallback))
            fallback = !string.IsNullOrEmpty(russianFallback) ? russianFallback : englishFallback;

        if (string.IsNullOrEmpty(key))
            return fallback ?? string.Empty;

        return LocalizationManager.T(key, fallback ?? string.Empty);
    }
}
