using UnityEngine;

/// <summary>
/// Loops the shooter's sprite frames and tilts a child visual root by vertical velocity, so the
/// physics body itself is never rotated by this script.
/// </summary>
public class ShooterVisualAnimator : MonoBehaviour
{
    [Header("Body")]
    [SerializeField] private SpriteRenderer bodyRenderer;
    [SerializeField] private Transform visualRoot;

    [Header("Idle Animation")]
    [SerializeField] private Sprite[] idleFrames;
    [SerializeField] private float idleFps = 10f;

    [Header("Tilt")]
    [SerializeField] private float tiltByVerticalVelocity = 0.6f;
    [SerializeField] private float maxVisualTilt = 6f;
    [SerializeField] private float tiltSmoothing = 10f;

    private int frameIndex;
    private float frameTimer;
    private float currentTiltZ;
    private Vector2 currentVelocity;

    private void Awake()
    {
        if (bodyRenderer == null)
            bodyRenderer = GetComponentInChildren<SpriteRenderer>(true);

        if (visualRoot == null && bodyRenderer != null)
            visualRoot = bodyRenderer.transform;

        ApplyFrame();
    }

    private void Update()
    {
        AnimateBody();
        ApplyTilt();
    }

    public void SetVelocity(Vector2 velocity)
    {
        currentVelocity = velocity;
    }

    private void AnimateBody()
    {
        if (bodyRenderer == null || idleFrames == null || idleFrames.Length < 2)
            return;

        float frameDuration = 1f / Mathf.Max(1f, idleFps);
        frameTimer += Time.deltaTime;

        // A loop, so a long frame advances several animation frames and keeps the timing.
        while (frameTimer >= frameDuration)
        {
            frameTimer -= frameDuration;
            frameIndex = (frameIndex + 1) % idleFrames.Length;
            ApplyFrame();
        }
    }

    private void ApplyTilt()
    {
        if (visualRoot == null)
            return;

        float targetTiltZ = Mathf.Clamp(
            -currentVelocity.y * tiltByVerticalVelocity,
            -maxVisualTilt,
            maxVisualTilt);

        currentTiltZ = Mathf.LerpAngle(currentTiltZ, targetTiltZ, Time.deltaTime * tiltSmoothing);
        visualRoot.localRotation = Quaternion.Euler(0f, 0f, currentTiltZ);
    }

    private void ApplyFrame()
    {
        if (bodyRenderer == null || idleFrames == null || idleFrames.Length == 0)
            return;

        frameIndex = Mathf.Clamp(frameIndex, 0, idleFrames.Length - 1);
        bodyRenderer.sprite = idleFrames[frameIndex];
    }
}
