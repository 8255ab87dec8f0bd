/*
 * A timed damage beam that a boss turns on through Activate, which restores the saved local
 * transform, clamps damage and duration, makes the renderer and collider visible and starts the
 * laser sound. Update deactivates the object once the deadline passes, and OnDisable stops the
 * sound; audioStarted keeps start and stop paired. While active, the trigger callbacks share one
 * nextDamageTime, so the player takes at most one hit per damageTickCooldown, and each hit is
 * reported to the owner.
 */
using UnityEngine;

public class BossBeam : MonoBehaviour
{
    [Header("Damage")]
    [SerializeField] private float damageTickCooldown = 0.2f;

    /// <summary>
    /// When true, Activate puts position, rotation and scale back to the values captured at first
    /// setup, undoing any changes made while the beam was last active.
    /// </summary>
    [SerializeField] private bool restoreConfiguredLocalTransformOnActivate = true;
    [Header("Visual / Collider")]
    [SerializeField] private SpriteRenderer beamRenderer;
    [SerializeField] private Collider2D beamCollider;

    private MiniBossController owner;
    private int damage;
    /// <summary>
    /// Time.time at which Update switches the object off; only Activate sets it.
    /// </summary>
    private float disableAt;
    /// <summary>
    /// Zero lets the next contact deal damage at once; after a hit it holds Time.time plus the
    /// cooldown.
    /// </summary>
    private float nextDamageTime;
    private bool audioStarted;
    private bool transformCached;
    private Vector3 configuredLocalPosition;
    private Quaternion configuredLocalRotation;
    private Vector3 configuredLocalScale;

    private void Awake()
    {
        ResolveReferences();
        CacheConfiguredTransform();
    }

    private void OnValidate()
    {
        ResolveReferences();
    }

    public void Activate(MiniBossController bossOwner, int dmg, float durationSeconds)
    {
        ResolveReferences();

        // If the object was inactive until now, Awake has not run yet, so the configured transform
        // is captured here before it is restored.
        if (!transformCached)
            CacheConfiguredTransform();

        if (restoreConfiguredLocalTransformOnActivate)
        {
            transform.localPosition = configuredLocalPosition;
            transform.localRotation = configuredLocalRotation;
            transform.localScale = configuredLocalScale;
        }

        owner = bossOwner;
        // Clamped so that, for example, dmg 0 or -3 deals 1, and durationSeconds 0 gives disableAt
        // = Time.time + 0.01.
        damage = Mathf.Max(1, dmg);
        disableAt = Time.time + Mathf.Max(0.01f, durationSeconds);
        nextDamageTime = 0f;
        audioStarted = false;

        // If the object was inactive, this runs OnEnable, which also resets the damage cooldown
        // and visibility.
        gameObject.SetActive(true);
        ForceVisibleState();
        StartLaserAudio();
    }

    private void OnEnable()
    {
        nextDamageTime = 0f;
        ResolveReferences();
        ForceVisibleState();
    }

    private void OnDisable()
    {
        StopLaserAudio();
    }

    private void Update()
    {
        // If disableAt is still 0 because the object was enabled without Activate, this check
        // fails at once and the beam turns off on its first Update.
        if (Time.time < disableAt)
            return;

        // OnDisable calls StopLaserAudio again, but the audioStarted guard makes that second call
        // do nothing.
        StopLaserAudio();
        gameObject.SetActive(false);
    }

    private void ResolveReferences()
    {
        if (beamRenderer == null)
            beamRenderer = GetComponent<SpriteRenderer>();

        if (beamCollider == null)
            beamCollider = GetComponent<Collider2D>();
    }

    private void CacheConfiguredTransform()
    {
        configuredLocalPosition = transform.localPosition;
        configuredLocalRotation = transform.localRotation;
        configuredLocalScale = transform.localScale;
        transformCached = true;
    }

    private void ForceVisibleState()
    {
        if (beamRenderer != null)
        {
            beamRenderer.enabled = true;
            Color c = beamRenderer.color;
            // Only alpha is forced to full; the renderer's RGB tint is kept.
            c.a = 1f;
            beamRenderer.color = c;
        }

        if (beamCollider != null)
            beamCollider.enabled = true;
    }

    private void StartLaserAudio()
    {
        if (audioStarted)
            return;

        // Set even when no audio manager exists, so StopLaserAudio stays balanced with this call.
        audioStarted = true;

        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayEnemyLaser();
    }

    private void StopLaserAudio()
    {
        if (!audioStarted)
            return;

        audioStarted = false;

        if (GameAudioManager.I != null)
            GameAudioManager.I.StopEnemyLaser(0.08f);
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        TryDamage(other);
    }

    private void OnTriggerStay2D(Collider2D other)
    {
        TryDamage(other);
    }

    private void TryDamage(Collider2D other)
    {
        // One cooldown covers every collider and both callbacks, so an enter and a stay in the
        // same step deal damage only once.
        if (Time.time < nextDamageTime)
            return;

        // Tag and health are looked up on the hierarchy root, so touching any child collider of
        // the player counts as a hit.
        Transform root = other.transform.root;
        if (root == null || !root.CompareTag("Player"))
            return;

        PlayerHealth playerHealth = root.GetComponent<PlayerHealth>();
        if (playerHealth == null)
            return;

        playerHealth.TakeDamage(damage);
        // For example, a hit at 5.0 s with the 0.2 s cooldown allows the next hit at 5.2 s, which
        // is about five hits per second of contact.
        nextDamageTime = Time.time + damageTickCooldown;

        // Null when Activate was given no owner, in which case hits go unreported.
        owner?.NotifyBeamHit();
    }
}
