using UnityEngine;

/// <summary>
/// Sprite frames of the ship's bullet: the spawn frames play once from the start each time the
/// bullet is fired, then the flight frames loop.
/// </summary>
public class BulletVisualAnimator : MonoBehaviour
{
    [SerializeField] private SpriteRenderer spriteRenderer;
    [SerializeField] private Sprite[] spawnFrames;
    [SerializeField] private Sprite[] flightFrames;
    [SerializeField] private float framesPerSecond = 20f;

    private bool inSpawn;
    private int frameIndex;
    private float timer;

    private void Awake()
    {
        if (spriteRenderer == null)
            spriteRenderer = GetComponentInChildren<SpriteRenderer>(true);
    }

    /// <summary>
    /// Called by PlayerGun on every shot, because a pooled bullet keeps the frame it ended on.
    /// </summary>
    public void RestartSpawnAnimation()
    {
        inSpawn = spawnFrames != null && spawnFrames.Length > 0;
        frameIndex = 0;
        timer = 0f;
        ApplyFrame();
    }

    private void Update()
    {
        Sprite[] frames = inSpawn ? spawnFrames : flightFrames;
        if (frames == null || frames.Length == 0)
            return;

        float frameDuration = 1f / Mathf.Max(1f, framesPerSecond);
        timer += Time.deltaTime;

        while (timer >= frameDuration)
        {
            timer -= frameDuration;
            frameIndex++;

            if (frameIndex >= frames.Length)
            {
                // The spawn clip hands over to the flight loop; the flight loop wraps.
                frameIndex = 0;
                inSpawn = false;
                frames = flightFrames;

                if (frames == null || frames.Length == 0)
                    return;
            }

            ApplyFrame();
        }
    }

    private void ApplyFrame()
    {
        Sprite[] frames = inSpawn ? spawnFrames : flightFrames;

        if (spriteRenderer == null || frames == null || frames.Length == 0)
            return;

        frameIndex = Mathf.Clamp(frameIndex, 0, frames.Length - 1);
        spriteRenderer.sprite = frames[frameIndex];
    }
}
