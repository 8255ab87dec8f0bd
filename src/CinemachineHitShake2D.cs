/*
 * Shakes a Cinemachine virtual camera by driving its Basic Multi Channel Perlin noise gains. Shake
 * sets amplitude and frequency and starts a timer. Update then fades the amplitude linearly to
 * zero while the frequency holds. Once the timer runs out, Update writes zero to both gains every
 * frame. References are looked up lazily, so the component can sit on the virtual camera or
 * elsewhere.
 */
using Cinemachine;
using UnityEngine;

public class CinemachineHitShake2D : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] CinemachineVirtualCamera virtualCamera;

    [Header("Default Shake")]
    [SerializeField] float defaultDuration = 0.1f;

    [Tooltip("Для Cinemachine Noise это обычно не 0.05, а примерно 0.4–1.2.")]
    [SerializeField] float defaultAmplitude = 0.7f;

    [SerializeField] float defaultFrequency = 18f;

    [Header("Debug")]
    [SerializeField] bool testWithKey = true;
    [SerializeField] KeyCode testKey = KeyCode.K;
    [SerializeField] bool logShake = true;

    CinemachineBasicMultiChannelPerlin noise;
    float timer;
    float duration;
    float amplitude;
    float frequency;

    void Awake()
    {
        CacheRefs();
        StopShakeImmediate();
    }

    void Update()
    {
        // Debug key; it is checked before the noise lookup, so a missing noise stage still shows
        // Shake's warning.
        if (testWithKey && Input.GetKeyDown(testKey))
        {
            Shake();
        }

        if (noise == null)
        {
            CacheRefs();
        }

        if (noise == null)
            return;

        if (timer <= 0f)
        {
            // Zeroed on every idle frame, which overwrites any gains set on the noise stage
            // elsewhere.
            noise.m_AmplitudeGain = 0f;
            noise.m_FrequencyGain = 0f;
            return;
        }

        timer -= Time.deltaTime;

        // Example: with duration 0.1 and amplitude 0.7, after 0.05 s the amplitude gain is 0.35.
        float t = Mathf.Clamp01(duration <= 0f ? 0f : timer / duration);

        noise.m_AmplitudeGain = amplitude * t;
        noise.m_FrequencyGain = frequency;
    }

    public void Shake()
    {
        Shake(defaultDuration, defaultAmplitude, defaultFrequency);
    }

    public void Shake(float newDuration, float newAmplitude)
    {
        Shake(newDuration, newAmplitude, defaultFrequency);
    }

    public void Shake(float newDuration, float newAmplitude, float newFrequency)
    {
        CacheRefs();

        if (noise == null)
        {
            Debug.LogWarning("[CinemachineHitShake2D] No CinemachineBasicMultiChannelPerlin found. On Virtual Camera set Noise = Basic Multi Channel Perlin.", this);
            return;
        }

        duration = Mathf.Max(0.01f, newDuration);
        timer = duration;

        amplitude = Mathf.Max(0f, newAmplitude);
        frequency = Mathf.Max(0f, newFrequency);

        // Gains are set right away so the shake takes effect before the next Update.
        noise.m_AmplitudeGain = amplitude;
        noise.m_FrequencyGain = frequency;

        if (logShake)
        {
            Debug.Log($"[CinemachineHitShake2D] Shake called. Duration={duration}, Amp={amplitude}, Freq={frequency}", this);
        }
    }

    public void StopShakeImmediate()
    {
        CacheRefs();

        timer = 0f;

        if (noise != null)
        {
            noise.m_AmplitudeGain = 0f;
            noise.m_FrequencyGain = 0f;
        }
    }

    void CacheRefs()
    {
        if (virtualCamera == null)
            virtualCamera = GetComponent<CinemachineVirtualCamera>();

        if (virtualCamera == null)
            virtualCamera = FindFirstObjectByType<CinemachineVirtualCamera>();

        if (virtualCamera != null)
        {
            // Re-read on each call; it stays null when the camera has no Perlin noise stage.
            noise = virtualCamera.GetCinemachineComponent<CinemachineBasicMultiChannelPerlin>();
        }
    }
}
