/// <summary>
/// Six ship upgrade ids, declared from Hull (0) to ArmorPierce (5).
/// </summary>
public enum ShipUpgradeId
{
    Hull,
    Gun,
    Engine,
    Reactor,
    AutoRepair,
    ArmorPierce
}
