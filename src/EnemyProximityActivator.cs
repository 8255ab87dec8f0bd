/*
 * Keeps an enemy's chosen behaviours and colliders switched off until its x position comes within
 * a look-ahead distance of the camera's right edge, then switches them on once. Awake resolves the
 * camera and identity and disables the set. Start finds the player by tag and its mover. Update
 * polls each frame until activation. Activation reports the encounter, re-enables the set and
 * calls OnActivated on every IActivatableEnemy among the children, inactive ones included.
 */
using UnityEngine;

public class EnemyProximityActivator : MonoBehaviour
{
    [Header("When to activate")]
    [SerializeField] private float preActivateSeconds = 1f;
    [SerializeField] private bool alsoRequireEnemyAheadOfCamera = true;

    [SerializeField] private Camera targetCamera;
    [SerializeField] private Transform player;
    [SerializeField] private ShipMover2D playerMover;

    [Header("Meta Progression")]
    [SerializeField] private EnemyIdentity enemyIdentity;

    [Header("What to enable on activate")]
    [SerializeField] private Behaviour[] enableBehaviours;
    [SerializeField] private Collider2D[] enableColliders;

    /// <summary>
    /// Only ever set to true, so activation runs at most once per instance, whether it comes from
    /// Update or ForceActivate.
    /// </summary>
    private bool activated;

    private void Awake()
    {
        if (targetCamera == null) targetCamera = Camera.main;

        if (enemyIdentity == null)
            enemyIdentity = GetComponent<EnemyIdentity>();
        if (enemyIdentity == null)
            enemyIdentity = GetComponentInParent<EnemyIdentity>();

        // With nothing assigned, every child Behaviour that is on now is toggled, so ones that are
        // meant to stay off are left alone.
        if (enableBehaviours == null || enableBehaviours.Length == 0)
            enableBehaviours = System.Array.FindAll(GetComponentsInChildren<Behaviour>(true), b => b.enabled);

        // Runs after the auto-fill so the collected behaviours start disabled. SetEnabled skips
        // the identity and the visibility reporter, so they keep working while the enemy is
        // dormant.
        SetEnabled(false);
    }

    private void Start()
    {
        if (player == null)
        {
            var p = GameObject.FindGameObjectWithTag("Player");
            if (p != null) player = p.transform;
        }

        if (playerMover == null && player != null)
            playerMover = player.GetComponent<ShipMover2D>();
    }

    private void Update()
    {
        if (activated) return;
        if (targetCamera == null) return;

        float camRightEdgeX = GetCameraRightEdgeX(targetCamera);
        float lookAhead = playerMover != null ? playerMover.ForwardSpeed * preActivateSeconds : 6f;

        float triggerX = camRightEdgeX + lookAhead;

        if (alsoRequireEnemyAheadOfCamera)
        {
            // не спешим, пока враг левее панели
            if (transform.position.x < (camRightEdgeX - 1f))
                return;
        }

        // An enemy at or left of the trigger line activates. With the ahead check on, it must also
        // be no more than 1 unit left of the camera edge.
        if (transform.position.x <= triggerX)
            ActivateNow();
    }

    private float GetCameraRightEdgeX(Camera cam)
    {
        // Half the width of an orthographic view is orthographicSize times aspect. For example,
        // size 5 at aspect 1.6 gives 8.
        float halfW = cam.orthographicSize * cam.aspect;
        return cam.transform.position.x + halfW;
    }

    private void ActivateNow()
    {
        if (activated) return;
        activated = true;

        if (enemyIdentity != null)
            enemyIdentity.ReportEncountered();

        SetEnabled(true);

        // Passing true includes inactive children, so dormant child objects also receive
        // OnActivated.
        var all = GetComponentsInChildren<MonoBehaviour>(true);
        foreach (var b in all)
        {
            if (b is IActivatableEnemy ae)
                ae.OnActivated();
        }
    }

    public void ForceActivate()
    {
        if (activated) return;
        ActivateNow();
    }

    private void SetEnabled(bool value)
    {
        if (enableBehaviours != null)
        {
            foreach (var b in enableBehaviours)
            {
                if (b == null) continue;
                // Skipping itself keeps Update running, so the activator can still poll while
                // everything else is off.
                if (b == this) continue;
                if (b is EnemyIdentity) continue;
                if (b is EnemyVisibilityReporter) continue;

                b.enabled = value;
            }
        }

        if (enableColliders != null)
        {
            foreach (var c in enableColliders)
                if (c != null) c.enabled = value;
        }
    }
}
