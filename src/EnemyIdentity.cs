/*
 * Gives an enemy object a normalized id and a runtime number that is new on each enable. It
 * forwards at most one encounter report and one kill report per enable to GameplayEventHub. A kill
 * report first triggers the encounter report, so listeners see the encounter before the kill for
 * the same instance.
 */
using UnityEngine;

public class EnemyIdentity : MonoBehaviour
{
    [Header("Stable Identity")]
    [SerializeField] private string enemyId;

    [Header("Encounter Reporting")]
    [SerializeField] private bool reportEncounterWhenVisible = true;

    private bool encounterReported;
    private bool killReported;
    private long runtimeInstanceId;

    /// <summary>
    /// Shared by every instance. Each enable takes the next value, starting at 1.
    /// </summary>
    private static long nextRuntimeInstanceId = 1;

    public string EnemyId => EnemyIdUtility.Normalize(enemyId);
    public bool ReportEncounterWhenVisible => reportEncounterWhenVisible;
    public bool EncounterReported => encounterReported;
    public bool KillReported => killReported;
    public long RuntimeInstanceId => runtimeInstanceId;

    /// <summary>
    /// Re-enabling an object, for example from a pool, gives it a new runtime id and clears both
    /// flags, so it can report again as a new instance.
    /// </summary>
    private void OnEnable()
    {
        runtimeInstanceId = nextRuntimeInstanceId++;
        encounterReported = false;
        killReported = false;
    }

    public void ReportEncountered()
    {
        if (encounterReported)
        {
            return;
        }

        string id = EnemyId;
        // An empty id logs a warning and returns without setting the flag, so a later call can
        // still report once the id is set.
        if (string.IsNullOrEmpty(id))
        {
            Debug.LogWarning($"[EnemyIdentity] enemyId is empty on {name}.", this);
            return;
        }

        encounterReported = true;
        GameplayEventHub.ReportEnemyEncountered(id, runtimeInstanceId, gameObject);
    }

    public void ReportKilled(KillSource source)
    {
        ReportKilled(source, null);
    }

    public void ReportKilled(KillSource source, GameObject instigator)
    {
        if (killReported)
        {
            return;
        }

        string id = EnemyId;
        if (string.IsNullOrEmpty(id))
        {
            Debug.LogWarning($"[EnemyIdentity] enemyId is empty on {name}.", this);
            return;
        }

        ReportEncountered();
        killReported = true;
        GameplayEventHub.ReportEnemyKilled(id, runtimeInstanceId, source, instigator);
    }

    public void ReportKilled(DamageInfo damageInfo)
    {
        ReportKilled(damageInfo.source, damageInfo.instigator);
    }
}
