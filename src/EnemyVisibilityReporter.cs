/*
 * Tracks when this renderer becomes visible or invisible, keeping the shared
 * EnemyVisibilityTracker count balanced. It also reports the enemy's first encounter once the
 * renderer bounds fall inside the gameplay camera's frustum. OnBecameVisible fires for any camera,
 * so the frustum test against targetCamera confirms that this camera sees the enemy. Update
 * retries each frame while visible until the identity marks the encounter reported.
 */
using UnityEngine;

[RequireComponent(typeof(Renderer))]
public class EnemyVisibilityReporter : MonoBehaviour
{
    [Header("Meta Progression")]
    [SerializeField] private EnemyIdentity enemyIdentity;
    [SerializeField] private Camera targetCamera;

    /// <summary>
    /// Pairs each RegisterVisible with exactly one RegisterInvisible, sent from either
    /// OnBecameInvisible or OnDisable.
    /// </summary>
    private bool isVisible;
    private Renderer cachedRenderer;

    private void Awake()
    {
        cachedRenderer = GetComponent<Renderer>();

        if (enemyIdentity == null)
            enemyIdentity = GetComponentInParent<EnemyIdentity>();

        if (targetCamera == null)
            targetCamera = Camera.main;
    }

    private void Update()
    {
        if (!isVisible)
            return;

        if (enemyIdentity != null && !enemyIdentity.EncounterReported)
            TryReportEncounterToGameplayCamera();
    }

    private void OnBecameVisible()
    {
        if (!isVisible)
        {
            isVisible = true;
            EnemyVisibilityTracker.RegisterVisible();
        }

        // Called even when the enemy was already visible, so a repeated visibility callback gets
        // another chance to report.
        TryReportEncounterToGameplayCamera();
    }

    private void OnBecameInvisible()
    {
        if (!isVisible)
            return;

        isVisible = false;
        EnemyVisibilityTracker.RegisterInvisible();
    }

    private void OnDisable()
    {
        if (isVisible)
        {
            isVisible = false;
            EnemyVisibilityTracker.RegisterInvisible();
        }
    }

    private void TryReportEncounterToGameplayCamera()
    {
        if (enemyIdentity == null)
            return;

        // Enemies that opt out of visibility-based reporting stop here. The proximity activator
        // can still report them.
        if (!enemyIdentity.ReportEncounterWhenVisible)
            return;

        if (enemyIdentity.EncounterReported)
            return;

        if (targetCamera == null)
            targetCamera = Camera.main;

        if (targetCamera == null)
            return;

        if (cachedRenderer == null)
            return;

        // Frustum planes are rebuilt on each call, so a moving camera is tested at its current
        // pose.
        Plane[] frustumPlanes = GeometryUtility.CalculateFrustumPlanes(targetCamera);

        if (GeometryUtility.TestPlanesAABB(frustumPlanes, cachedRenderer.bounds))
            enemyIdentity.ReportEncountered();
    }
}
