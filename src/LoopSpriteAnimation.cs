/*
 * Cycles a SpriteRenderer through a sprite array at a fixed rate, restarting on each enable at
 * frame 0 or at a random frame.
 */
using UnityEngine;

[RequireComponent(typeof(SpriteRenderer))]
public class LoopSpriteAnimation : MonoBehaviour
{
    [SerializeField] private SpriteRenderer spriteRenderer;
    [SerializeField] private Sprite[] frames;
    [SerializeField] private float framesPerSecond = 12f;
    [SerializeField] private bool randomStartFrame = true;

    private int currentFrame;
    private float timer;

    private void Awake()
    {
        if (spriteRenderer == null)
            spriteRenderer = GetComponent<SpriteRenderer>();

        ResetAnimation();
    }

    private void OnEnable()
    {
        ResetAnimation();
    }

    private void Update()
    {
        if (frames == null || frames.Length == 0 || spriteRenderer == null)
            return;

        // A single frame is shown without any timing.
        if (frames.Length == 1)
        {
            spriteRenderer.sprite = frames[0];
            return;
        }

        // The rate is floored at 1 fps. At 12 fps each frame lasts about 0.083 s, so a 0.2 s hitch
        // advances two frames and carries about 0.033 s over.
        float frameTime = 1f / Mathf.Max(1f, framesPerSecond);
        timer += Time.deltaTime;

        while (timer >= frameTime)
        {
            timer -= frameTime;
            currentFrame = (currentFrame + 1) % frames.Length;
            spriteRenderer.sprite = frames[currentFrame];
        }
    }

    private void ResetAnimation()
    {
        timer = 0f;

        if (frames == null || frames.Length == 0 || spriteRenderer == null)
            return;

        // A random start lets copies enabled together show different frames.
        currentFrame = randomStartFrame
            ? Random.Range(0, frames.Length)
            : 0;

        spriteRenderer.sprite = frames[currentFrame];
    }
}
