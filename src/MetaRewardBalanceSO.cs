/*
 * Provides reward and contract-target numbers as a ScriptableObject asset created from the
 * Starborn asset menu. The public getters forward to the static VerticalSliceBalance members, so
 * the values callers receive come from there. The serialized fields hold editable numbers grouped
 * by section and difficulty.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "MetaRewardBalance", menuName = "Starborn/Meta/Reward Balance")]
public class MetaRewardBalanceSO : ScriptableObject
{
    [Header("Achievements — release fallback")]
    [Min(0)] public int achievementTier1Reward = 60;
    [Min(0)] public int achievementTier2Reward = 180;
    [Min(0)] public int achievementTier3Reward = 450;
    [Min(0)] public int specialAchievementReward = 300;

    [Header("Run Contracts — Section 1 release fallback")]
    [Min(0)] public int section1EasyContractReward = 35;
    [Min(0)] public int section1MediumContractReward = 55;
    [Min(0)] public int section1HardContractReward = 80;

    [Header("Run Contracts — Section 2 release fallback")]
    [Min(0)] public int section2EasyContractReward = 55;
    [Min(0)] public int section2MediumContractReward = 85;
    [Min(0)] public int section2HardContractReward = 120;

    [Header("Run Contracts — Section 3 release fallback")]
    [Min(0)] public int section3EasyContractReward = 80;
    [Min(0)] public int section3MediumContractReward = 120;
    [Min(0)] public int section3HardContractReward = 170;

    [Header("Contract Targets — release fallback")]
    [Min(0)] public int section1ScrapTarget = 80;
    [Min(0)] public int section2ScrapTarget = 130;
    [Min(0)] public int section3ScrapTarget = 190;

    [Min(0)] public int section1RepairTarget = 1;
    [Min(0)] public int section2RepairTarget = 2;
    [Min(0)] public int section3RepairTarget = 3;

    public int GetAchievementReward(int tier)
    {
        return VerticalSliceBalance.GetAchievementReward(tier);
    }

    public int GetSpecialAchievementReward()
    {
        return VerticalSliceBalance.SpecialAchievementReward;
    }

    /// <summary>
    /// Only difficulty is forwarded, so the same difficulty returns the same reward in every
    /// section.
    /// </summary>
    public int GetContractReward(int sectionIndex, ContractDifficulty difficulty)
    {
        return VerticalSliceBalance.GetContractReward(difficulty);
    }

    /// <summary>
    /// Returns one shared target for every section index; the repair target below works the same
    /// way.
    /// </summary>
    public int GetScrapContractTarget(int sectionIndex)
    {
        return VerticalSliceBalance.ScrapContractTarget;
    }

    public int GetRepairContractTarget(int sectionIndex)
    {
        return VerticalSliceBalance.RepairContractTarget;
    }


    private int GetSection1Reward(ContractDifficulty difficulty)
    {
        switch (difficulty)
        {
            case ContractDifficulty.Medium:
                return Mathf.Max(0, section1MediumContractReward);

            case ContractDifficulty.Hard:
                return Mathf.Max(0, section1HardContractReward);

            default:
                return Mathf.Max(0, section1EasyContractReward);
        }
    }

    private int GetSection2Reward(ContractDifficulty difficulty)
    {
        switch (difficulty)
        {
            case ContractDifficulty.Medium:
                return Mathf.Max(0, section2MediumContractReward);

            case ContractDifficulty.Hard:
                return Mathf.Max(0, section2HardContractReward);

            default:
                return Mathf.Max(0, section2EasyContractReward);
        }
    }

    private int GetSection3Reward(ContractDifficulty difficulty)
    {
        switch (difficulty)
        {
            case ContractDifficulty.Medium:
                return Mathf.Max(0, section3MediumContractReward);

            case ContractDifficulty.Hard:
                return Mathf.Max(0, section3HardContractReward);

            default:
                return Mathf.Max(0, section3EasyContractReward);
        }
    }
}
