/*
 * Plays a sprite sequence once on the attached SpriteRenderer, then stops. When done it may hide
 * the renderer and deactivate the object, and it raises Finished. PlayFromStart, called on enable
 * when playOnEnable is set, resets to frame 0 and shows the renderer. Update then advances by
 * accumulated deltaTime. StopAndHide ends playback early without raising Finished.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(SpriteRenderer))]
public class SpriteFlipbookOneShot : MonoBehaviour
{
    [Header("Frames")]
    [SerializeField] private Sprite[] frames;

    [Header("Timing")]
    [SerializeField] private float framesPerSecond = 14f;
    [SerializeField] private bool playOnEnable = true;

    [Header("Behaviour")]
    [SerializeField] private bool hideWhenFinished = true;
    [SerializeField] private bool disableObjectWhenFinished;

    private SpriteRenderer sr;
    private int frameIndex;
    private float timer;
    private float frameDuration;

    public bool IsPlaying { get; private set; }
    /// <summary>
    /// Raised after hiding and deactivation, so handlers already see the final state.
    /// </summary>
    public event Action Finished;

    private void Awake()
    {
        sr = GetComponent<SpriteRenderer>();
        // Rate floor of 1 fps: 14 fps gives about 0.0714 s per frame. PlayFromStart recomputes it,
        // so changed values apply on the next play.
        frameDuration = 1f / Mathf.Max(1f, framesPerSecond);

        if (!playOnEnable)
        {
            // Without autoplay, the renderer starts hidden until PlayFromStart runs.
            ClearSprite();
        }
    }

    private void OnEnable()
    {
        if (playOnEnable)
        {
            PlayFromStart();
        }
    }

    private void Update()
    {
        if (!IsPlaying || frames == null || frames.Length == 0) return;

        timer += Time.deltaTime;
        while (timer >= frameDuration)
        {
            timer -= frameDuration;
            frameIndex++;
            // The last frame stays up for a full duration before finishing, so 5 frames at 14 fps
            // take about 0.357 s.
            if (frameIndex >= frames.Length)
            {
                FinishPlayback();
                return;
            }

            sr.sprite = frames[frameIndex];
        }
    }

    public void PlayFromStart()
    {
        if (sr == null)
        {
            sr = GetComponent<SpriteRenderer>();
        }

        if (frames == null || frames.Length == 0)
        {
            Debug.LogWarning($"[SpriteFlipbookOneShot] No frames assigned on {name}", this);
            return;
        }

        frameDuration = 1f / Mathf.Max(1f, framesPerSecond);
        frameIndex = 0;
        timer = 0f;
        IsPlaying = true;
        sr.enabled = true;
        sr.sprite = frames[0];
    }

    public void StopAndHide()
    {
        IsPlaying = false;
        ClearSprite();

        if (disableObjectWhenFinished)
        {
            gameObject.SetActive(false);
        }
    }

    private void FinishPlayback()
    {
        IsPlaying = false;

        if (hideWhenFinished)
        {
            ClearSprite();
        }

        if (disableObjectWhenFinished)
        {
            // Deactivation runs OnDisable, and with playOnEnable, reactivating the object plays
            // the sequence from the start again.
            gameObject.SetActive(false);
        }

        Finished?.Invoke();
    }

    private void ClearSprite()
    {
        if (sr == null)
        {
            sr = GetComponent<SpriteRenderer>();
        }

        // Both clears the sprite and disables the renderer, so nothing draws until PlayFromStart
        // enables it again.
        sr.sprite = null;
        sr.enabled = false;
    }
}
