/*
 * Holds achievement data edited in the Inspector and turns its two-language text into a display
 * string. Both Resolve methods run the same steps. They pick the Russian or English fallback for
 * the active language. If that one is empty, they use whichever of the two is non-empty, Russian
 * first. They then ask LocalizationManager.T for the key, which returns that fallback when the key
 * is missing, or the key itself when the fallback is empty. With no key the fallback is returned
 * directly, and a null fallback becomes an empty string.
 */
using System;
using UnityEngine;

[Serializable]
public class AchievementLocalizedText
{
    [Tooltip("Optional key from localization.json.")]
    public string key;

    [TextArea(1, 4)]
    public string russianFallback;

    [TextArea(1, 4)]
    public string englishFallback;

    public AchievementLocalizedText()
    {
    }

    public AchievementLocalizedText(string key, string russianFallback, string englishFallback)
    {
        this.key = key;
        this.russianFallback = russianFallback;
        this.englishFallback = englishFallback;
    }

    public string Resolve()
    {
        string fallback = AchievementLocalization.IsRussian ? russianFallback : englishFallback;

        if (string.IsNullOrEmpty(fallback))
            fallback = !string.IsNullOrEmpty(russianFallback) ? russianFallback : englishFallback;

        if (string.IsNullOrEmpty(key))
            return fallback ?? string.Empty;

        return LocalizationManager.T(key, fallback ?? string.Empty);
    }
}

public static class AchievementLocalization
{
    /// <summary>
    /// Follows the manager's current language once a manager exists; before that it uses the
    /// device's system language.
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

[Serializable]
public class AchievementDefinition
{
    [Header("Identity")]
    public string achievementId;
    public string familyId;
    public bool isSpecial;

    [Header("Condition")]
    public AchievementConditionType conditionType;

    [Header("Visual")]
    [Tooltip("One icon per family is enough. Assign it to Tier 1; UI will reuse it for the family.")]
    public Sprite icon;

    [Header("Tier")]
    [Range(1, 3)]
    public int tier = 1;

    [Min(1)]
    public int targetValue = 1;

    [Header("Text")]
    public AchievementLocalizedText title = new AchievementLocalizedText();
    public AchievementLocalizedText description = new AchievementLocalizedText();
}
