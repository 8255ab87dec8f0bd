using System;

/// <summary>
/// A contract text with a localization key and fallbacks for both languages; it resolves by the
/// same rules as an achievement text.
/// </summary>
[Serializable]
public class RunContractLocalizedText : AchievementLocalizedText
{
}
