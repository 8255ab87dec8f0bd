using System;

/// <summary>
/// Runtime-состояние контракта текущего забега.
/// </summary>
[Serializable]
public sealed class ActiveRunContract
{
    public string contractId;

    /// <summary>Индекс секции на момент назначения.</summary>
    public int sectionIndex;

    public int currentProgress;
    /// <summary>
    /// Progress is compared against this target; the HUD shows at least 1.
    /// </summary>
    public int targetProgress;

    /// <summary>Сумма фиксирована на момент назначения контракта.</summary>
    public int rewardAmount;

    /// <summary>
    /// Lifecycle flags for the run and this contract.
    /// </summary>
    public bool runStarted;
    public bool runFinished;
    public bool completed;
    /// <summary>
    /// Kept separate from completed so the reward can be tracked apart from reaching the target.
    /// </summary>
    public bool rewardGranted;
}

/// <summary>
/// Результат контракта по завершении забега.
/// </summary>
[Serializable]
public sealed class RunContractResult
{
    public bool hasContract;
    public string contractId;
    public bool completed;
    public bool rewardGranted;
    public int rewardAmount;

    /// <summary>
    /// Причина завершения забега.
    /// </summary>
    public RunEndReason endReason;

    /// <summary>
    /// Used when a run ends with no contract; contractId is an empty string rather than null so
    /// readers need no null check.
    /// </summary>
    public static RunContractResult Empty()
    {
        return new RunContractResult
        {
            hasContract = false,
            contractId = string.Empty,
            completed = false,
            rewardGranted = false,
            rewardAmount = 0,
            endReason = RunEndReason.Unknown
        };
    }
}
