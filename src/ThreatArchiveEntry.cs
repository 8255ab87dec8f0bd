/*
 * Defines authored archive content for each enemy: portraits, a threat level and several localized
 * text rows. It also resolves each row's text for the current language. ThreatArchiveLocalization
 * picks a Russian or English fallback and, when a key is set, passes the key to
 * LocalizationManager.T together with that fallback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One localized row for the Threat Archive inline detail block.
/// Use <see cref="ThreatArchiveLocalization.Resolve"/> in gameplay/UI code.
/// </summary>
[Serializable]
public class ArchiveLocalizedText
{
    [Tooltip("Optional key from localization.json.")]
    public string key;

    [TextArea(1, 5)] public string russianFallback;
    [TextArea(1, 5)] public string englishFallback;

    public ArchiveLocalizedText() { }

    public ArchiveLocalizedText(string key, string russianFallback, string englishFallback)
    {
        this.key = key;
        this.russianFallback = russianFallback;
        this.englishFallback = englishFallback;
    }

    public string Resolve()
    {
        return ThreatArchiveLocalization.Resolve(key, russianFallback, englishFallback);
    }
}

/// <summary>
/// Authored archive content for one enemy: narrative text, threat level and
/// optional dedicated portrait/silhouette.
/// </summary>
[Serializable]
public class ThreatArchiveEntry
{
    [Header("Identity")]
    public string enemyId;

    [Header("Visual")]
    public Sprite portrait;

    [Tooltip("Optional. If empty, Portrait will be tinted dark in Unknown state.")]
    public Sprite silhouette;

    [Header("Main data")]
    public ArchiveLocalizedText displayName = new ArchiveLocalizedText();
    public ArchiveLocalizedText type = new ArchiveLocalizedText();

    /// <summary>
    /// Range limits the inspector slider to 1 through 3. It does not clamp values set from script.
    /// </summary>
    [Range(1, 3)]
    public int threatLevel = 1;

    [Header("Detected")]
    public ArchiveLocalizedText detectedText = new ArchiveLocalizedText();

    [Header("Analyzed")]
    public ArchiveLocalizedText description = new ArchiveLocalizedText();

    public List<ArchiveLocalizedText> features = new List<ArchiveLocalizedText>();
    public List<ArchiveLocalizedText> tips = new List<ArchiveLocalizedText>();
}

public static class ThreatArchiveLocalization
{
    /// <summary>
    /// Uses the LocalizationManager language when an instance exists and the device system language
    /// otherwise, so text can resolve before that manager is created.
    /// </summary>
    public static bool IsRussian => LocalizationManager.Instance != null
        ? LocalizationManager.Instance.CurrentLanguage == "ru"
        : Application.systemLanguage == SystemLanguage.Russian;

    /// <summary>
    /// Returns key-backed text when present, otherwise a language-appropriate fallback.
    /// </summary>
    public static string Resolve(string key, string russianFallback, string englishFallback)
    {
        string fallback = IsRussian ? russianFallback : englishFallback;
        // If the fallback for the chosen language is empty, the Russian one is used when present,
        // otherwise the English one. With an English UI, an empty English fallback and a non-empty
        // Russian one, the result is the Russian text.
        if (string.IsNullOrEmpty(fallback))
            fallback = !string.IsNullOrEmpty(russianFallback) ? russianFallback : englishFallback;

        // Without a key the fallback is returned directly, and it is never null.
        if (string.IsNullOrEmpty(key))
            return fallback ?? string.Empty;

        return LocalizationManager.T(key, fallback ?? string.Empty);
    }
}
