/*
 * Keeps each upgrade's purchased level in PlayerPrefs under the prefix plus the enum name; a
 * missing key reads as 0, negatives are stored as 0, and each write is flushed with Save.
 */
using UnityEngine;

public static class ShipUpgradeSave
{
    private const string Prefix = "SHIP_UPG_";

    public static int LoadLevel(ShipUpgradeId id)
    {
        return PlayerPrefs.GetInt(Prefix + id.ToString(), 0);
    }

    public static void SaveLevel(ShipUpgradeId id, int level)
    {
        PlayerPrefs.SetInt(Prefix + id.ToString(), Mathf.Max(0, level));
        PlayerPrefs.Save();
    }

    public static void ResetAll()
    {
        foreach (ShipUpgradeId id in System.Enum.GetValues(typeof(ShipUpgradeId)))
            PlayerPrefs.DeleteKey(Prefix + id.ToString());
        PlayerPrefs.Save();
    }
}
