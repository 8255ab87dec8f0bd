/*
 * Offers context-menu commands for testing meta progression. Each command that uses the manager
 * first calls ResolveManager and returns without acting if no manager is found. The contract,
 * achievement and reset commands do not reach the manager; they only log a warning.
 */
using UnityEngine;

public class MetaProgressDebug : MonoBehaviour
{
    [SerializeField] private MetaProgressionManager manager;

    [Header("Reset Protection")]
    [SerializeField][Min(1f)] private float resetConfirmationWindow = 5f;

    private float resetArmedUntil = -1f;

    private void Awake()
    {
        ResolveManager();
    }

    [ContextMenu("Add 1 Drone Kill")]
    public void AddOneDroneKill()
    {
        if (!ResolveManager()) return;

        // The literal "drone" matches EnemyIdUtility.Drone, the normalized id form, and the kill
        // is attributed to KillSource.MainGun.
        manager.DebugAddEnemyKill("drone", KillSource.MainGun);
    }

    [ContextMenu("Add 100 Scrap Earned")]
    public void AddOneHundredScrapEarned()
    {
        if (!ResolveManager()) return;

        manager.DebugAddScrapEarned(100);
    }

    [ContextMenu("Unlock All Archive Entries")]
    public void UnlockAllArchiveEntries()
    {
        if (!ResolveManager()) return;

        manager.DebugUnlockAllArchiveEntries();
    }

    [ContextMenu("Complete Current Contract")]
    public void CompleteCurrentContract()
    {
        SendDebugMessageToScene("DebugCompleteCurrentContract");
    }

    [ContextMenu("Complete All Achievements")]
    public void CompleteAllAchievements()
    {
        SendDebugMessageToScene("DebugCompleteAllAchievements");
    }

    [ContextMenu("Print Save Data")]
    public void PrintSaveData()
    {
        if (!ResolveManager()) return;

        manager.PrintSaveJson();
    }

    [ContextMenu("RESET: Arm Reset")]
    public void ArmReset()
    {
        Debug.LogWarning("[MetaProgressDebug] Reset is available only in Editor or Development Build.");
    }

    [ContextMenu("RESET: Confirm Reset")]
    public void ConfirmReset()
    {
        Debug.LogWarning("[MetaProgressDebug] Reset is available only in Editor or Development Build.");
    }

    /// <summary>
    /// Checks in order the serialized field, the MetaProgressionManager.Instance singleton, and
    /// then any object in the scene, inactive ones included. The first manager found is cached in
    /// the field. If all three fail, it logs an error and returns false.
    /// </summary>
    private bool ResolveManager()
    {
        if (manager == null)
        {
            manager = MetaProgressionManager.Instance;
        }

        if (manager == null)
        {
            manager = FindFirstObjectByType<MetaProgressionManager>(FindObjectsInactive.Include);
        }

        if (manager == null)
        {
            Debug.LogError("[MetaProgressDebug] MetaProgressionManager is missing.", this);
            return false;
        }

        return true;
    }

    private void SendDebugMessageToScene(string methodName)
    {
        Debug.LogWarning("[MetaProgressDebug] Debug completion is available only in Editor or Development Build.");
    }
}
