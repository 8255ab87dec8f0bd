/*
 * Animates an enemy's body sprite, adds visual-only bob and tilt, and spawns a detached armor
 * sprite when the armor breaks. Each Update steps through idleFrames at idleFps. It then eases the
 * visual root toward a sine bob and a tilt, both driven by the velocity and charge state supplied
 * through SetVelocity and SetChargeMode. BreakArmorAndFlyOff copies the armor sprite onto a new
 * object carrying ArmedArmorPieceFlyOff and hides the original. Awake caches the root's starting
 * local position, which the bob offsets from every frame.
 */
using UnityEngine;

public class ArmedVisualAnimator : MonoBehaviour
{
    [Header("Body")]
    [SerializeField] private SpriteRenderer bodyRenderer;
    [SerializeField] private Transform visualRoot;

    [Header("Armor")]
    [SerializeField] private SpriteRenderer armorRenderer;

    [Header("Armor Break Fly Off")]
    [SerializeField] private Vector2 armorBreakVelocity = new Vector2(4.5f, -2f);
    [SerializeField] private float armorBreakDuration = 0.7f;
    [SerializeField] private float armorBreakRotationSpeed = -420f;

    [Header("Idle Animation")]
    [SerializeField] private Sprite[] idleFrames;
    /// <summary>
    /// Values below 1 are treated as 1 fps in AnimateBody.
    /// </summary>
    [SerializeField] private float idleFps = 8f;

    [Header("Alive Motion")]
    [SerializeField] private bool useVisualBob = true;
    [SerializeField] private float visualBobAmplitude = 0.01f;
    [SerializeField] private float visualBobFrequency = 0.9f;
    /// <summary>
    /// Used as a per-second lerp factor: at 60 fps (dt ≈ 0.0167) a value of 8 closes about 13% of
    /// the remaining gap each frame.
    /// </summary>
    [SerializeField] private float bobSmoothing = 8f;

    [Header("Tilt")]
    [SerializeField] private bool useTilt = true;
    /// <summary>
    /// Degrees per unit of vertical speed, negated: a y velocity of 5 gives -1.75°, then the result
    /// is clamped to ±maxVisualTilt.
    /// </summary>
    [SerializeField] private float tiltByVerticalVelocity = 0.35f;
    [SerializeField] private float maxVisualTilt = 4f;
    /// <summary>
    /// Added after the clamp, so a charge can tilt past maxVisualTilt.
    /// </summary>
    [SerializeField] private float chargeExtraTilt = -3f;
    [SerializeField] private float tiltSmoothing = 6f;

    private int bodyFrameIndex;
    private float bodyTimer;

    private Vector2 currentVelocity;
    private Vector3 startLocalPosition;

    private float currentBobY;
    private float currentTiltZ;
    /// <summary>
    /// Phase offset, so enemies created at the same moment do not bob in step.
    /// </summary>
    private float randomSeed;

    private bool chargeMode;
    /// <summary>
    /// Kept separately from the health component's flag; only the first break spawns a piece.
    /// </summary>
    private bool armorBroken;

    private void Awake()
    {
        if (bodyRenderer == null)
        {
            bodyRenderer = GetComponentInChildren<SpriteRenderer>(true);
        }

        if (visualRoot == null && bodyRenderer != null)
        {
            // Without an explicit root, the body sprite itself receives the bob and tilt.
            visualRoot = bodyRenderer.transform;
        }

        if (visualRoot != null)
        {
            // Captured once; every frame overwrites localPosition relative to this value, so any
            // other change to the root's local position is lost.
            startLocalPosition = visualRoot.localPosition;
        }

        randomSeed = Random.Range(0f, 100f);

        ApplyFrame();
        // The armor is shown by default; ArmedHealth sets the real state in its own Awake and
        // Start.
        SetArmorVisible(true);
    }

    private void Update()
    {
        AnimateBody();
        ApplyAliveMotion();
    }

    public void SetVelocity(Vector2 velocity)
    {
        currentVelocity = velocity;
    }

    public void SetChargeMode(bool active)
    {
        chargeMode = active;
    }

    public void SetArmorVisible(bool visible)
    {
        if (armorRenderer != null)
        {
            armorRenderer.enabled = visible;
        }
    }

    public void BreakArmorAndFlyOff()
    {
        if (armorBroken) return;

        // The flag is set before the null checks, so a missing armor sprite still counts as broken
        // and later calls do not retry.
        armorBroken = true;

        if (armorRenderer == null || armorRenderer.sprite == null)
        {
            return;
        }

        GameObject pieceObject = new GameObject("BrokenArmorPiece");

        pieceObject.transform.position = armorRenderer.transform.position;
        pieceObject.transform.rotation = armorRenderer.transform.rotation;
        // The new object has no parent, so the world scale is copied as its local scale to keep
        // the on-screen size the same.
        pieceObject.transform.localScale = armorRenderer.transform.lossyScale;

        SpriteRenderer pieceRenderer = pieceObject.AddComponent<SpriteRenderer>();
        pieceRenderer.sprite = armorRenderer.sprite;
        pieceRenderer.color = armorRenderer.color;
        // Assigning the shared material avoids creating a per-renderer material copy.
        pieceRenderer.material = armorRenderer.sharedMaterial;
        pieceRenderer.sortingLayerID = armorRenderer.sortingLayerID;
        // Two sorting orders above the armor, so the piece draws above it.
        pieceRenderer.sortingOrder = armorRenderer.sortingOrder + 2;

        ArmedArmorPieceFlyOff flyOff = pieceObject.AddComponent<ArmedArmorPieceFlyOff>();
        flyOff.Init(
            armorBreakVelocity,
            armorBreakDuration,
            armorBreakRotationSpeed
        );

        armorRenderer.enabled = false;
    }

    private void AnimateBody()
    {
        if (bodyRenderer == null) return;
        if (idleFrames == null || idleFrames.Length == 0) return;

        if (idleFrames.Length == 1)
        {
            bodyRenderer.sprite = idleFrames[0];
            return;
        }

        // Example: idleFps 8 gives 0.125 s per frame.
        float frameDuration = 1f / Mathf.Max(1f, idleFps);
        bodyTimer += Time.deltaTime;

        // A long frame advances several sprite frames at once, and the leftover time stays in
        // bodyTimer.
        while (bodyTimer >= frameDuration)
        {
            bodyTimer -= frameDuration;
            bodyFrameIndex = (bodyFrameIndex + 1) % idleFrames.Length;
            ApplyFrame();
        }
    }

    private void ApplyAliveMotion()
    {
        if (visualRoot == null) return;

        float targetBobY = 0f;

        if (useVisualBob)
        {
            // While charging, the bob shrinks to 35% of its amplitude.
            float bobScale = chargeMode ? 0.35f : 1f;

            // With frequency 0.9, one bob cycle takes about 1.11 s, with a swing of
            // ±visualBobAmplitude units.
            targetBobY =
                Mathf.Sin((Time.time + randomSeed) * visualBobFrequency * Mathf.PI * 2f) *
                visualBobAmplitude *
                bobScale;
        }

        currentBobY = Mathf.Lerp(
            currentBobY,
            targetBobY,
            Time.deltaTime * bobSmoothing
        );

        visualRoot.localPosition = startLocalPosition + new Vector3(0f, currentBobY, 0f);

        if (!useTilt) return;

        float targetTiltZ = Mathf.Clamp(
            -currentVelocity.y * tiltByVerticalVelocity,
            -maxVisualTilt,
            maxVisualTilt
        );

        if (chargeMode)
        {
            targetTiltZ += chargeExtraTilt;
        }

        // LerpAngle blends along the shortest way around 360°, so crossing 0° does not spin the
        // sprite.
        currentTiltZ = Mathf.LerpAngle(
            currentTiltZ,
            targetTiltZ,
            Time.deltaTime * tiltSmoothing
        );

        visualRoot.localRotation = Quaternion.Euler(0f, 0f, currentTiltZ);
    }

    private void ApplyFrame()
    {
        if (bodyRenderer == null) return;
        if (idleFrames == null || idleFrames.Length == 0) return;

        // Keeps the index valid if idleFrames has become shorter since the last frame.
        bodyFrameIndex = Mathf.Clamp(
            bodyFrameIndex,
            0,
            idleFrames.Length - 1
        );

        bodyRenderer.sprite = idleFrames[bodyFrameIndex];
    }
}
