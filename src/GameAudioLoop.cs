/*
 * A looping AudioSource whose volume fades toward a target each frame. The target is the base
 * volume times the manager's SFX multiplier or master volume, or zero when the loop is off. Init
 * must run first: it adds the source, which starts silent and fades in. The stop methods only set
 * flags. Update does the actual Stop and destroys either the object or this component once the
 * fade reaches near zero.
 */
using UnityEngine;

/// <summary>
/// Persistent loop helper.
/// Used for enemy idle loops, etc.
/// </summary>
public sealed class GameAudioLoop : MonoBehaviour
{
    private GameAudioManager manager;
    private AudioSource source;

    private float baseVolume;
    private float fadeSpeed = 4.0f;

    private bool useSfxMute;
    private bool isOn;
    private bool destroyObjectOnStop;

    public bool IsOn => isOn;

    public void Init(
        GameAudioManager ownerManager,
        AudioClip clip,
        float startBaseVolume,
        float pitch,
        bool shouldUseSfxMute,
        float spatialBlend,
        float maxDistance,
        bool playOnStart,
        bool shouldDestroyObjectOnStop)
    {
        manager = ownerManager;
        baseVolume = Mathf.Clamp01(startBaseVolume);
        useSfxMute = shouldUseSfxMute;
        isOn = playOnStart;
        destroyObjectOnStop = shouldDestroyObjectOnStop;

        // The source is created here, not in Awake, so Update and SetPitch do nothing until Init
        // has run.
        source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = true;
        source.clip = clip;
        source.pitch = pitch;
        source.volume = 0f;
        source.spatialBlend = Mathf.Clamp01(spatialBlend);

        if (source.spatialBlend > 0f)
        {
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 2f;
            // maxDistance is raised to at least 3 so it stays above the fixed minDistance of 2.
            // For example, a maxDistance of 1 becomes 3.
            source.maxDistance = Mathf.Max(3f, maxDistance);
        }

        if (clip != null && playOnStart)
            source.Play();
    }

    private void Update()
    {
        if (source == null || manager == null)
            return;

        // This restarts playback if the source stopped while the loop is still on.
        if (isOn && !source.isPlaying && source.clip != null)
            source.Play();

        float muteMultiplier = useSfxMute
            ? manager.GetSfxVolumeMultiplier()
            : manager.MasterVolume;

        float targetVolume = isOn
            ? baseVolume * muteMultiplier
            : 0f;

        // Unscaled time keeps fades running while Time.timeScale is 0. At 4 per second, fading
        // from 0 to a target of 0.4 (base 0.8 times multiplier 0.5) takes 0.1 seconds.
        source.volume = Mathf.MoveTowards(
            source.volume,
            targetVolume,
            fadeSpeed * Time.unscaledDeltaTime
        );

        // Destroy(this) removes only this component; the AudioSource stays on the object. A loop
        // that was never started stays, so a later SetOn can still play it.
        if (!isOn && source.isPlaying && source.volume <= 0.001f)
        {
            // The cutoff of 0.001 stands in for reaching zero, so the stop does not wait on float
            // rounding.
            source.Stop();

            if (destroyObjectOnStop)
                Destroy(gameObject);
            else
                Destroy(this);
        }
    }

    public void SetOn(bool value)
    {
        isOn = value;

        // Turning the loop on starts playback now, and Update then fades the volume up from its
        // current level.
        if (isOn && source != null && !source.isPlaying && source.clip != null)
            source.Play();
    }

    public void SetBaseVolume(float value)
    {
        baseVolume = Mathf.Clamp01(value);
    }

    public void SetPitch(float value)
    {
        if (source != null)
            source.pitch = Mathf.Clamp(value, 0.1f, 3.0f);
    }

    public void StopAndDestroy()
    {
        // The stop is not immediate: Update fades the volume to near zero and then destroys the
        // whole object.
        isOn = false;
        destroyObjectOnStop = true;
    }

    public void StopWithoutDestroyingObject()
    {
        // The stop still fades out first, but afterward only this component is removed and the
        // object stays.
        isOn = false;
        destroyObjectOnStop = false;
    }
}
