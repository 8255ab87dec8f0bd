/// <summary>
/// Ten condition kinds a contract can track, from enemy kills to wave, scrap and repair goals.
/// </summary>
public enum ContractConditionType
{
    KillSpecificEnemy,
    KillAnyEnemy,
    KillWithMainGun,
    ClearWave,
    CollectScrap,
    ClearWaveWithHalfHp,
    UseUltimate,
    RepairHp,
    ReachEncounter,
    EscalatorBeforeTransform
}
