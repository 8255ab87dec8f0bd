/*
 * Stores two groups of per-object settings, one for open chunks and one for cave chunks. Each
 * group has an override flag, a pass distance, a destroy-after-pass flag and a destroy delay, all
 * exposed read-only, with every number kept at zero or above.
 */
using UnityEngine;

public class EnemyPassSettings2D : MonoBehaviour
{
    [Header("Open Chunks")]
    [SerializeField] private bool overrideOpenSettings = false;
    [SerializeField, Min(0f)] private float openPassDistance = 12f;
    [SerializeField] private bool destroyAfterOpenPass = true;
    [SerializeField, Min(0f)] private float openDestroyDelay = 0.35f;

    [Header("Cave Chunks")]
    [SerializeField] private bool overrideCaveSettings = false;
    [SerializeField, Min(0f)] private float cavePassDistance = 12f;
    [SerializeField] private bool destroyAfterCavePass = true;
    [SerializeField, Min(0f)] private float caveDestroyDelay = 0.35f;

    public bool OverrideOpenSettings => overrideOpenSettings;
    /// <summary>
    /// Clamped again on read, so a negative value that reached the field without passing through
    /// the inspector is still reported as 0.
    /// </summary>
    public float OpenPassDistance => Mathf.Max(0f, openPassDistance);
    public bool DestroyAfterOpenPass => destroyAfterOpenPass;
    public float OpenDestroyDelay => Mathf.Max(0f, openDestroyDelay);

    public bool OverrideCaveSettings => overrideCaveSettings;
    public float CavePassDistance => Mathf.Max(0f, cavePassDistance);
    public bool DestroyAfterCavePass => destroyAfterCavePass;
    public float CaveDestroyDelay => Mathf.Max(0f, caveDestroyDelay);

    /// <summary>
    /// Runs in the editor when inspector values change, writing the clamped values back into the
    /// serialized fields.
    /// </summary>
    private void OnValidate()
    {
        openPassDistance = Mathf.Max(0f, openPassDistance);
        openDestroyDelay = Mathf.Max(0f, openDestroyDelay);

        cavePassDistance = Mathf.Max(0f, cavePassDistance);
        caveDestroyDelay = Mathf.Max(0f, caveDestroyDelay);
    }
}
