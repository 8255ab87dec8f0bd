using System;
using UnityEngine;

/// <summary>
/// A contract text with a localization key and fallbacks for both languages.
/// </summary>
[Serializable]
public class RunContractLocalizedText
{
    [Tooltip("Optional key from localization.json.")]
    public string key;

    [TextArea(1, 4)]
    public string russianFallback;

    [TextArea(1, 4)]
    public string englishFallback;

    public string Resolve()
    {
        return RunContractLocalization.Resolve(key, russianFallback, englishFallback);
    }
}
