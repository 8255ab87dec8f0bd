using System;
using UnityEngine;

/// <summary>
/// One contract a run can be given. The description is a template whose {0} is the target.
/// </summary>
[Serializable]
public class RunContractDefinition
{
    [Header("Identity")]
    public string contractId;
    public ContractDifficulty difficulty;

    [Header("Condition")]
    public ContractConditionType conditionType;

    [Tooltip("Enemy id for KillSpecificEnemy and the known-enemy requirement.")]
    public string targetEnemyId;

    [Min(1)]
    public int targetValue = 1;

    [Header("Availability")]
    [Tooltip("Both section bounds are inclusive.")]
    [Min(0)]
    public int minimumSectionIndex;

    [Min(0)]
    public int maximumSectionIndex = 99;

    public bool requiresUltimate;
    public bool requiresAutoRepair;
    public bool requiresKnownEnemy;

    [Header("Text")]
    public RunContractLocalizedText shortLabel = new RunContractLocalizedText();
    public RunContractLocalizedText description = new RunContractLocalizedText();
}
