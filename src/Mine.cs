/*
 * Runs a proximity mine that idles, arms when the player touches it or when a hit leaves it alive,
 * and explodes after armDelay seconds. The State field moves from Idle to Arming to Exploded, and
 * only OnEnable sets it back to Idle. Every coroutine loop checks the state, so changing it is
 * what ends the idle animation and the beep loops. A single beepRoutine handle is shared. The idle
 * watcher beeps only while the player is within idleBeepAudibleDistance, and Activate replaces it
 * with an arming beep whose pitch rises and interval shrinks as the fuse runs. Exploding plays a
 * sound, hides the sprite, disables colliders, spawns an effect, damages at most one player and
 * destroys the object 0.05 s later.
 */
using System.Collections;
using UnityEngine;

[RequireComponent(typeof(Rigidbody2D))]
public class Mine : MonoBehaviour, IDamageableWithInfo, IEnemyHealthInfo
{
    private enum State
    {
        Idle,
        Arming,
        Exploded
    }

    [Header("Meta Progression")]
    [SerializeField] private EnemyIdentity enemyIdentity;

    [SerializeField] private LayerMask playerMask;
    /// <summary>
    /// When false, the explosion overlap checks every layer and filters by the Player tag alone.
    /// </summary>
    [SerializeField] private bool usePlayerMask = false;

    [Header("Audio")]
    [SerializeField] private ExplosionSize explosionSoundSize;

    [Header("Stats")]
    [SerializeField] private int maxHp = 1;
    [SerializeField] private int damage = 1;

    [Header("Explosion")]
    [SerializeField] private float armDelay = 0.65f;
    [SerializeField] private float explosionRadius = 2.5f;
    [Tooltip("Idle beep работает только когда игрок ближе этой дистанции.")]
    [SerializeField] private float idleBeepAudibleDistance = 6f;
    [Tooltip("Задержка первого idle beep после появления мины.")]
    [SerializeField] private float firstIdleBeepDelay = 0.35f;
    [SerializeField] private float idleBeepInterval = 0.5f;
    /// <summary>
    /// The arming beep gap shrinks linearly from start to end over the fuse, and the pitch rises
    /// the same way.
    /// </summary>
    [SerializeField] private float armingBeepStartInterval = 0.28f;
    [SerializeField] private float armingBeepEndInterval = 0.07f;
    [SerializeField] private float idleBeepPitch = 1f;
    [SerializeField] private float armingBeepStartPitch = 1.08f;
    [SerializeField] private float armingBeepEndPitch = 1.65f;
    [SerializeField] private float idleBeepVolumeMultiplier = 0.45f;
    [SerializeField] private float armingBeepVolumeMultiplier = 0.85f;

    /// <summary>
    /// Frames per second for the idle and arming sprite loops; under 1 is treated as 1.
    /// </summary>
    [SerializeField] private float idleFps = 4f;
    [SerializeField] private float activationFps = 12f;

    [Header("Visual")]
    [SerializeField] private SpriteRenderer spriteRenderer;
    [SerializeField] private Sprite[] idleFrames;
    [SerializeField] private Sprite[] activationFrames;

    [Header("Arming Feedback")]
    [SerializeField] private bool useScalePulse = true;
    [SerializeField] private float pulseScale = 1.12f;
    [SerializeField] private Color armedTint = new Color(1f, 0.45f, 0.25f, 1f);
    [SerializeField] private Color normalTint = Color.white;

    [Header("VFX")]
    [SerializeField] private MineExplosionFX explosionFxPrefab;
    [SerializeField] private float explosionFxScale = 1f;

    [Header("Death")]
    [SerializeField] private bool explodeWhenShot = true;
    [SerializeField] private bool hideRendererOnExplode = true;
    [SerializeField] private bool disableCollidersOnExplode = true;

    private int hp;
    private State state = State.Idle;
    private DamageInfo lastDamageInfo;

    private Coroutine idleRoutine;
    private Coroutine armingRoutine;
    private Coroutine beepRoutine;

    private Rigidbody2D rb;
    private Collider2D[] colliders;
    /// <summary>
    /// Captured in Awake; OnEnable and Explode restore it after the arming pulse has changed the
    /// scale.
    /// </summary>
    private Vector3 baseScale;

    /// <summary>
    /// Fuse window shared by ArmingRoutine and ArmingBeepRoutine, so both map the same moment to
    /// the same 0..1 progress.
    /// </summary>
    private float armingStartTime;
    private float armingEndTime;
    /// <summary>
    /// Cached after the first successful tag lookup; while it is null, each idle proximity check
    /// searches again.
    /// </summary>
    private Transform player;

    public int CurrentHp => hp;
    public int MaxHp => maxHp;
    public bool IsDead => state == State.Exploded;

    /// <summary>
    /// Forces a kinematic body with no gravity or rotation, so forces and gravity do not move the
    /// mine. Colliders are cached once, including inactive children, so they can be toggled on
    /// explode and on re-enable.
    /// </summary>
    private void Awake()
    {
        hp = maxHp;
        lastDamageInfo = DamageInfo.Unknown();

        rb = GetComponent<Rigidbody2D>();
        rb.bodyType = RigidbodyType2D.Kinematic;
        rb.gravityScale = 0f;
        rb.freezeRotation = true;

        colliders = GetComponentsInChildren<Collider2D>(true);

        if (spriteRenderer == null)
        {
            spriteRenderer = GetComponentInChildren<SpriteRenderer>(true);
        }

        if (enemyIdentity == null)
        {
            enemyIdentity = GetComponent<EnemyIdentity>();
        }

        if (enemyIdentity == null)
        {
            enemyIdentity = GetComponentInParent<EnemyIdentity>();
        }

        baseScale = transform.localScale;
    }

    /// <summary>
    /// Undoes everything Explode changes: restores full health, Idle state, base scale, normal
    /// tint, a visible renderer and enabled colliders. It then restarts the idle animation and the
    /// beep watcher.
    /// </summary>
    private void OnEnable()
    {
        hp = maxHp;
        state = State.Idle;
        lastDamageInfo = DamageInfo.Unknown();

        transform.localScale = baseScale;

        if (spriteRenderer != null)
        {
            spriteRenderer.enabled = true;
            spriteRenderer.color = normalTint;
        }

        if (colliders != null)
        {
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                {
                    colliders[i].enabled = true;
                }
            }
        }

        FindPlayerIfNeeded();
        StartIdle();
        StartIdleBeepWatcher();
    }

    private void FindPlayerIfNeeded()
    {
        if (player != null) return;

        GameObject playerObject = GameObject.FindGameObjectWithTag("Player");

        if (playerObject != null)
        {
            player = playerObject.transform;
        }
    }

    /// <summary>
    /// Squared distance in the XY plane avoids a square root; with the default 6, the player must
    /// be within 36 squared units. Returns false in any state other than Idle.
    /// </summary>
    private bool IsPlayerCloseEnoughForIdleBeep()
    {
        if (state != State.Idle) return false;

        FindPlayerIfNeeded();

        if (player == null) return false;

        float sqrDistance = ((Vector2)player.position - (Vector2)transform.position).sqrMagnitude;

        return sqrDistance <= idleBeepAudibleDistance * idleBeepAudibleDistance;
    }

    private void OnDisable()
    {
        StopAllAudioCoroutines();
    }

    /// <summary>
    /// Only a call made while Idle has any effect, so repeated triggers or hits never restart the
    /// fuse. The encounter is reported before arming begins.
    /// </summary>
    public void Activate()
    {
        if (state != State.Idle) return;

        if (enemyIdentity != null)
        {
            enemyIdentity.ReportEncountered();
        }

        state = State.Arming;

        armingStartTime = Time.time;
        armingEndTime = armingStartTime + armDelay;

        if (idleRoutine != null)
        {
            StopCoroutine(idleRoutine);
            idleRoutine = null;
        }

        // Replaces the idle beep watcher in the shared beep slot before the fuse coroutine starts.
        StartArmingBeep();

        armingRoutine = StartCoroutine(ArmingRoutine());
    }

    public void TakeDamage(int amount)
    {
        TakeDamage(DamageInfo.Unknown(amount));
    }

    /// <summary>
    /// Ignores hits after exploding and non-positive amounts. A hit that leaves hp above zero only
    /// arms the mine: with maxHp 3, a 1-damage shot starts the fuse, and two more hits during
    /// arming still finish it. Kill credit goes to enemyIdentity only for MainGun or Ultimate
    /// sources. With explodeWhenShot off, the mine is destroyed at once, with no explosion and no
    /// player damage.
    /// </summary>
    public void TakeDamage(DamageInfo damageInfo)
    {
        if (state == State.Exploded) return;
        if (damageInfo.amount <= 0) return;

        lastDamageInfo = damageInfo;
        hp -= Mathf.Max(1, damageInfo.amount);

        if (hp <= 0)
        {
            hp = 0;

            if (IsPlayerDestroyedSource(damageInfo.source) && enemyIdentity != null)
            {
                enemyIdentity.ReportKilled(damageInfo);
            }

            if (explodeWhenShot)
            {
                Explode();
            }
            else
            {
                state = State.Exploded;
                Destroy(gameObject);
            }

            return;
        }

        Activate();
    }

    /// <summary>
    /// Scales maxHp by 1 minus reduction01, rounding up and never going below 1, then clamps
    /// current hp into 1..maxHp. Example: maxHp 3 with 0.5 becomes ceil(1.5) = 2; with 0.25 it
    /// stays ceil(2.25) = 3. Each call compounds on the current maxHp, and OnEnable refills hp to
    /// the reduced value.
    /// </summary>
    public void ApplyMaxHpReductionOnce(float reduction01)
    {
        if (reduction01 <= 0f) return;

        float hpMul = Mathf.Clamp01(1f - reduction01);
        maxHp = Mathf.Max(1, Mathf.CeilToInt(maxHp * hpMul));
        hp = Mathf.Clamp(hp, 1, maxHp);
    }

    private bool IsPlayerDestroyedSource(KillSource source)
    {
        return source == KillSource.MainGun || source == KillSource.Ultimate;
    }

    private void StartIdle()
    {
        if (idleRoutine != null)
        {
            StopCoroutine(idleRoutine);
        }

        idleRoutine = StartCoroutine(IdleRoutine());
    }

    /// <summary>
    /// Exits at once when there is no renderer or no frames. The state check only runs after each
    /// wait, so Activate also stops this coroutine directly.
    /// </summary>
    private IEnumerator IdleRoutine()
    {
        if (spriteRenderer == null)
            yield break;

        if (idleFrames == null || idleFrames.Length == 0)
            yield break;

        int index = 0;
        float delay = 1f / Mathf.Max(1f, idleFps);

        while (state == State.Idle)
        {
            if (idleFrames[index] != null)
            {
                spriteRenderer.sprite = idleFrames[index];
            }

            index = (index + 1) % idleFrames.Length;

            yield return new WaitForSeconds(delay);
        }
    }

    private void StartIdleBeepWatcher()
    {
        if (beepRoutine != null)
        {
            StopCoroutine(beepRoutine);
        }

        beepRoutine = StartCoroutine(IdleBeepWatcherRoutine());
    }

    private void StartArmingBeep()
    {
        if (beepRoutine != null)
        {
            StopCoroutine(beepRoutine);
        }

        beepRoutine = StartCoroutine(ArmingBeepRoutine());
    }

    /// <summary>
    /// After the initial delay, it polls every 0.15 s while the player is out of range and beeps
    /// every idleBeepInterval while in range. It ends once the state leaves Idle.
    /// </summary>
    private IEnumerator IdleBeepWatcherRoutine()
    {
        if (firstIdleBeepDelay > 0f)
        {
            yield return new WaitForSeconds(firstIdleBeepDelay);
        }

        while (state == State.Idle)
        {
            if (IsPlayerCloseEnoughForIdleBeep())
            {
                if (GameAudioManager.I != null)
                {
                    GameAudioManager.I.PlayMineBeepAt(
                        transform.position,
                        idleBeepPitch,
                        idleBeepVolumeMultiplier
                    );
                }

                yield return new WaitForSeconds(idleBeepInterval);
            }
            else
            {
                yield return new WaitForSeconds(0.15f);
            }
        }
    }

    /// <summary>
    /// Progress comes from the shared fuse times. With the defaults, 0.325 s into a 0.65 s fuse
    /// gives t 0.5, pitch 1.365 and a 0.175 s gap. While GameAudioManager.I is null, it retries
    /// every 0.2 s.
    /// </summary>
    private IEnumerator ArmingBeepRoutine()
    {
        while (state == State.Arming)
        {
            if (GameAudioManager.I != null)
            {
                // Жёсткие бипы слышны всегда.
                // Громкость не меняется, меняются pitch и interval.
                float t = Mathf.InverseLerp(
                    armingStartTime,
                    armingEndTime,
                    Time.time
                );

                float pitch = Mathf.Lerp(
                    armingBeepStartPitch,
                    armingBeepEndPitch,
                    t
                );

                float interval = Mathf.Lerp(
                    armingBeepStartInterval,
                    armingBeepEndInterval,
                    t
                );

                GameAudioManager.I.PlayMineBeepAt(
                    transform.position,
                    pitch,
                    armingBeepVolumeMultiplier
                );

                yield return new WaitForSeconds(interval);
            }
            else
            {
                yield return new WaitForSeconds(0.2f);
            }
        }
    }

    /// <summary>
    /// Runs once per frame until the fuse end time, then calls Explode.
    /// </summary>
    private IEnumerator ArmingRoutine()
    {
        float startTime = armingStartTime;
        float endTime = armingEndTime;

        int frameIndex = 0;
        float frameDelay = 1f / Mathf.Max(1f, activationFps);
        float nextFrameTime = 0f;

        while (Time.time < endTime)
        {
            float t = Mathf.InverseLerp(startTime, endTime, Time.time);

            if (spriteRenderer != null)
            {
                // PingPong of t times 6 swings the tint from normal to armed and back three times
                // over the fuse.
                spriteRenderer.color = Color.Lerp(
                    normalTint,
                    armedTint,
                    Mathf.PingPong(t * 6f, 1f)
                );

                // nextFrameTime starts at 0, so the first activation frame shows at once. Later
                // frames advance no faster than activationFps, whatever the frame rate.
                if (activationFrames != null && activationFrames.Length > 0 && Time.time >= nextFrameTime)
                {
                    if (activationFrames[frameIndex] != null)
                    {
                        spriteRenderer.sprite = activationFrames[frameIndex];
                    }

                    frameIndex = (frameIndex + 1) % activationFrames.Length;
                    nextFrameTime = Time.time + frameDelay;
                }
            }

            if (useScalePulse)
            {
                // The sine term gives five full oscillations whose amplitude grows linearly with
                // t, reaching pulseScale minus 1 at the end. With 1.12 at t 0.95 the sine is -1,
                // so the scale is 1 - 0.12*0.95 = 0.886 of base.
                float wave = 1f + Mathf.Sin(t * Mathf.PI * 10f) * (pulseScale - 1f) * t;
                transform.localScale = baseScale * wave;
            }

            yield return null;
        }

        Explode();
    }

    /// <summary>
    /// The guard makes any second call do nothing. State is set before cleanup, so every running
    /// loop sees Exploded.
    /// </summary>
    private void Explode()
    {
        if (state == State.Exploded) return;

        state = State.Exploded;

        StopAllAudioCoroutines();

        if (GameAudioManager.I != null)
        {
            GameAudioManager.I.PlayExplosion(explosionSoundSize);
        }

        if (idleRoutine != null)
        {
            StopCoroutine(idleRoutine);
        }

        if (armingRoutine != null)
        {
            StopCoroutine(armingRoutine);
        }

        transform.localScale = baseScale;

        if (hideRendererOnExplode && spriteRenderer != null)
        {
            spriteRenderer.enabled = false;
        }

        if (disableCollidersOnExplode && colliders != null)
        {
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                {
                    colliders[i].enabled = false;
                }
            }
        }

        SpawnExplosionFx();
        DamagePlayerInRadius();

        Destroy(gameObject, 0.05f);
    }

    private void StopAllAudioCoroutines()
    {
        if (beepRoutine != null)
        {
            StopCoroutine(beepRoutine);
            beepRoutine = null;
        }
    }

    private void SpawnExplosionFx()
    {
        if (explosionFxPrefab == null) return;

        MineExplosionFX fx = Instantiate(
            explosionFxPrefab,
            transform.position,
            Quaternion.identity
        );

        fx.transform.localScale *= explosionFxScale;
    }

    /// <summary>
    /// Walks each overlapping collider up to its hierarchy root and requires the Player tag there.
    /// PlayerHealth is looked up on the root first, then in its children. It returns after the
    /// first damage, so a player with several colliders in range is hit once.
    /// </summary>
    private void DamagePlayerInRadius()
    {
        Collider2D[] hits;

        if (usePlayerMask)
        {
            hits = Physics2D.OverlapCircleAll(transform.position, explosionRadius, playerMask);
        }
        else
        {
            hits = Physics2D.OverlapCircleAll(transform.position, explosionRadius);
        }

        for (int i = 0; i < hits.Length; i++)
        {
            Collider2D hit = hits[i];

            if (hit == null) continue;

            Transform root = hit.transform.root;

            if (root == null) continue;
            if (!root.CompareTag("Player")) continue;

            PlayerHealth playerHealth = root.GetComponent<PlayerHealth>();

            if (playerHealth == null)
            {
                playerHealth = root.GetComponentInChildren<PlayerHealth>();
            }

            if (playerHealth != null)
            {
                playerHealth.TakeDamage(damage);
                return;
            }
        }
    }

    /// <summary>
    /// Checks the root's tag rather than the collider's own, so any child collider of a
    /// Player-tagged hierarchy arms the mine.
    /// </summary>
    private void OnTriggerEnter2D(Collider2D other)
    {
        if (state != State.Idle) return;

        Transform root = other.transform.root;

        if (root == null) return;
        if (!root.CompareTag("Player")) return;

        Activate();
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, explosionRadius);
    }
}
