/*
 * Stores upgrade definition assets and finds one by id with a linear scan; null entries are
 * skipped, the first match wins, and no match returns null.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Ship/Upgrade Database", fileName = "ShipUpgradeDatabase")]
public class ShipUpgradeDatabaseSO : ScriptableObject
{
    public List<ShipUpgradeDefinitionSO> upgrades = new List<ShipUpgradeDefinitionSO>();

    public ShipUpgradeDefinitionSO Get(ShipUpgradeId id)
    {
        for (int i = 0; i < upgrades.Count; i++)
        {
            if (upgrades[i] != null && upgrades[i].id == id) return upgrades[i];
        }
        return null;
    }
}
