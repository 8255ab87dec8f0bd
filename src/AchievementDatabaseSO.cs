using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Asset holding every achievement. Tiers of one family share a familyId. The serialized list
/// may contain null slots, which readers skip.
/// </summary>
[CreateAssetMenu(
    menuName = "Meta/Achievement Database",
    fileName = "AchievementDatabase"
)]
public class AchievementDatabaseSO : ScriptableObject
{
    [SerializeField]
    private List<AchievementDefinition> achievements = new List<AchievementDefinition>();

    public IReadOnlyList<AchievementDefinition> Achievements => achievements;

    public int Count => achievements == null ? 0 : achievements.Count;

    /// <summary>
    /// Ids match trimmed and case-insensitively, since saves store them lower-cased. Returns null
    /// when nothing matches.
    /// </summary>
    public AchievementDefinition GetById(string achievementId)
    {
        if (achievements == null || string.IsNullOrWhiteSpace(achievementId))
            return null;

        string id = achievementId.Trim();

        for (int i = 0; i < achievements.Count; i++)
        {
            AchievementDefinition definition = achievements[i];

            if (definition != null && definition.achievementId != null &&
                string.Equals(definition.achievementId.Trim(), id, StringComparison.OrdinalIgnoreCase))
            {
                return definition;
            }
        }

        return null;
    }

    /// <summary>
    /// The achievement of the same family one tier lower, or null for tier 1, an empty family or
    /// a missing tier.
    /// </summary>
    public AchievementDefinition GetPreviousTier(AchievementDefinition definition)
    {
        if (achievements == null || definition == null || string.IsNullOrEmpty(definition.familyId))
            return null;

        int previousTier = definition.tier - 1;

        for (int i = 0; i < achievements.Count; i++)
        {
            AchievementDefinition candidate = achievements[i];

            if (candidate != null && candidate.tier == previousTier &&
                string.Equals(candidate.familyId, definition.familyId, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return null;
    }
}
