/*
 * Animates a drone's sprites and gives it small "alive" motion. Body frames come from an idle or
 * attack sprite set, and a separate engine-glow sprite loop cycles on its own timer. A visual root
 * is bobbed and tilted around the local pose it had at start. Callers push state in through
 * SetAttackMode and SetVelocity, and Update then steps the body, the glow and the motion in that
 * order. Awake captures the start pose and a per-instance phase seed and shows the first frames,
 * so the first drawn frame is already correct.
 */
using UnityEngine;

public class DroneVisualAnimator : MonoBehaviour
{
    [Header("Body")]
    [SerializeField] private SpriteRenderer bodyRenderer;
    [SerializeField] private Transform visualRoot;

    [Header("Body Animations")]
    [SerializeField] private Sprite[] idleFrames;
    [SerializeField] private Sprite[] attackFrames;

    [Header("Body Animation Settings")]
    [SerializeField] private float idleFps = 8f;
    [SerializeField] private float attackFps = 12f;
    [SerializeField] private bool loopAttack = true;

    [Header("Engine Glow")]
    [SerializeField] private SpriteRenderer engineGlowRenderer;
    [SerializeField] private Sprite[] engineGlowFrames;
    [SerializeField] private float engineGlowFps = 16f;

    [Header("Small Alive Motion")]
    [SerializeField] private bool useVisualBob = true;
    [SerializeField] private float visualBobAmplitude = 0.04f;
    [SerializeField] private float visualBobFrequency = 2.2f;

    [Header("Tilt")]
    [SerializeField] private bool useTilt = true;
    [SerializeField] private float tiltByVerticalVelocity = 0.8f;
    [SerializeField] private float maxVisualTilt = 8f;
    [SerializeField] private float attackExtraTilt = -4f;
    [SerializeField] private float tiltSmoothing = 12f;

    private bool attackMode;
    private int bodyFrameIndex;
    private float bodyTimer;
    private int engineFrameIndex;
    private float engineTimer;
    private Vector2 currentVelocity;
    /// <summary>
    /// Base pose captured in Awake. The bob writes the root's local position relative to this every
    /// frame, so any other change to that local position is overwritten.
    /// </summary>
    private Vector3 visualRootStartLocalPosition;
    private float currentTiltZ;
    /// <summary>
    /// Time offset in the 0..100 s range, so several drones spawned together do not bob in step.
    /// </summary>
    private float randomSeed;

    private void Awake()
    {
        if (bodyRenderer == null)
        {
            // GetComponentInChildren also checks this object itself. If no renderer is found, the
            // visual root stays null and all motion is skipped.
            bodyRenderer = GetComponentInChildren<SpriteRenderer>();
        }

        if (visualRoot == null)
        {
            if (bodyRenderer != null)
                visualRoot = bodyRenderer.transform;
        }

        if (visualRoot != null)
        {
            visualRootStartLocalPosition = visualRoot.localPosition;
        }

        randomSeed = Random.Range(0f, 100f);

        ApplyBodyFrame();
        ApplyEngineFrame();
    }

    private void Update()
    {
        AnimateBody();
        AnimateEngineGlow();
        ApplyAliveMotion();
    }

    public void SetAttackMode(bool active)
    {
        // Repeated calls with the same value return here, so calling this every frame does not
        // keep rewinding the animation.
        if (attackMode == active)
        {
            return;
        }

        attackMode = active;
        // A real switch restarts at frame 0 and shows it at once, instead of waiting for the next
        // frame tick.
        bodyFrameIndex = 0;
        bodyTimer = 0f;
        ApplyBodyFrame();
    }

    public void SetVelocity(Vector2 velocity)
    {
        // Only the y component is read, by the tilt in ApplyAliveMotion.
        currentVelocity = velocity;
    }

    private void AnimateBody()
    {
        Sprite[] frames = GetCurrentBodyFrames();
        if (frames == null || frames.Length == 0 || bodyRenderer == null)
        {
            return;
        }

        // A single frame is shown directly and the timer is left untouched.
        if (frames.Length == 1)
        {
            bodyRenderer.sprite = frames[0];
            return;
        }

        float fps = attackMode ? attackFps : idleFps;
        // The fps value is floored at 1, so zero or negative values cannot divide by zero. For
        // example, 8 fps gives 0.125 s per frame.
        float frameTime = 1f / Mathf.Max(1f, fps);

        bodyTimer += Time.deltaTime;

        // Catches up on long frames. A 0.3 s delta at 0.125 s per frame advances two frames and
        // leaves 0.05 s in the timer.
        while (bodyTimer >= frameTime)
        {
            bodyTimer -= frameTime;

            if (attackMode && !loopAttack)
            {
                // A non-looping attack holds on its last frame until SetAttackMode rewinds it.
                bodyFrameIndex = Mathf.Min(bodyFrameIndex + 1, frames.Length - 1);
            }
            else
            {
                bodyFrameIndex = (bodyFrameIndex + 1) % frames.Length;
            }

            ApplyBodyFrame();
        }
    }

    private void AnimateEngineGlow()
    {
        if (engineGlowRenderer == null)
        {
            return;
        }

        if (engineGlowFrames == null || engineGlowFrames.Length == 0)
        {
            return;
        }

        if (engineGlowFrames.Length == 1)
        {
            engineGlowRenderer.sprite = engineGlowFrames[0];
            return;
        }

        float frameTime = 1f / Mathf.Max(1f, engineGlowFps);

        engineTimer += Time.deltaTime;

        while (engineTimer >= frameTime)
        {
            engineTimer -= frameTime;

            engineFrameIndex = (engineFrameIndex + 1) % engineGlowFrames.Length;
            ApplyEngineFrame();
        }
    }

    private void ApplyAliveMotion()
    {
        if (visualRoot == null)
        {
            return;
        }

        float bobY = 0f;

        if (useVisualBob)
        {
            // Attack mode damps the bob, so the default 0.04 amplitude becomes 0.018.
            float modeMultiplier = attackMode ? 0.45f : 1f;
            bobY =
                Mathf.Sin((Time.time + randomSeed) * visualBobFrequency * Mathf.PI * 2f) *
                visualBobAmplitude *
                modeMultiplier;
        }

        visualRoot.localPosition = visualRootStartLocalPosition + new Vector3(0f, bobY, 0f);

        if (!useTilt)
        {
            return;
        }

        // Rising makes a negative tilt. For example, velocity.y 5 times 0.8 gives -4, which is
        // inside the ±8 clamp.
        float targetTilt = Mathf.Clamp(-currentVelocity.y * tiltByVerticalVelocity, -maxVisualTilt, maxVisualTilt);

        if (attackMode)
        {
            // Added after the clamp, so in attack mode the tilt can pass maxVisualTilt. For
            // example, -8 plus -4 gives -12.
            targetTilt += attackExtraTilt;
        }

        // LerpAngle clamps its factor to 1. At 60 fps with smoothing 12, each frame closes about a
        // fifth of the remaining gap.
        currentTiltZ = Mathf.LerpAngle(currentTiltZ, targetTilt, Time.deltaTime * tiltSmoothing);
        visualRoot.localRotation = Quaternion.Euler(0f, 0f, currentTiltZ);
    }

    private Sprite[] GetCurrentBodyFrames()
    {
        // When attack mode has no attack frames, the idle frames are used, played at attackFps.
        if (attackMode && attackFrames != null && attackFrames.Length > 0)
        {
            return attackFrames;
        }

        return idleFrames;
    }

    private void ApplyBodyFrame()
    {
        if (bodyRenderer == null)
        {
            return;
        }

        Sprite[] frames = GetCurrentBodyFrames();
        if (frames == null || frames.Length == 0)
        {
            return;
        }

        // Keeps the index valid for whichever array is current. For example, index 5 with 3 frames
        // shows frame 2.
        bodyFrameIndex = Mathf.Clamp(bodyFrameIndex, 0, frames.Length - 1);
        bodyRenderer.sprite = frames[bodyFrameIndex];
    }

    private void ApplyEngineFrame()
    {
        if (engineGlowRenderer == null)
        {
            return;
        }

        if (engineGlowFrames == null || engineGlowFrames.Length == 0)
        {
            return;
        }

        engineFrameIndex = Mathf.Clamp(engineFrameIndex, 0, engineGlowFrames.Length - 1);
        engineGlowRenderer.sprite = engineGlowFrames[engineFrameIndex];
    }
}
