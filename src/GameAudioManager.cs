/*
 * Centralizes the game's sound in one persistent object. Awake claims the static instance,
 * destroys any later duplicate, restores two mute flags from PlayerPrefs and builds child
 * AudioSources: dedicated loops for music, two engine layers, the player laser and the enemy
 * laser, plus a pool for one-shots. Callers use the public Play, Stop and Set methods. One-shots
 * borrow a pool source, laser loops are restarted or faded by coroutines, music switches through a
 * shared fade multiplier, and Update eases the engine layers every frame. Each final volume is a
 * base volume times master and group multipliers, which drop to zero when the matching mute flag
 * is set.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DefaultExecutionOrder(-1000)]
public sealed class GameAudioManager : MonoBehaviour
{
    /// <summary>
    /// Each flag is stored as an int, 1 for muted and 0 for not, under these two keys.
    /// </summary>
    private const string MusicMutedKey = "SB_AUDIO_MUSIC_MUTED";
    private const string SfxMutedKey = "SB_AUDIO_SFX_MUTED";

    /// <summary>
    /// Set by the first instance's Awake and null before that; Instance is only an alias for the
    /// same reference.
    /// </summary>
    public static GameAudioManager I { get; private set; }
    public static GameAudioManager Instance => I;

    public bool IsMusicMuted => musicMuted;
    public bool IsSfxMuted => sfxMuted;
    public float MasterVolume => masterVolume;

    [Header("General")]
    [SerializeField] private bool dontDestroyOnLoad = true;
    [SerializeField] private bool debugHotkeys = false;
    /// <summary>
    /// BuildSources raises this to at least 4, so a value of 2 still yields four pooled sources.
    /// </summary>
    [SerializeField] private int sfxPoolSize = 24;
    /// <summary>
    /// Probability that enemyShot[0] is used when it is assigned; at 0.68 about 68 of 100 enemy
    /// shots use that first clip, and the rest are shared among the other entries.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float enemyShotFirstChance = 0.68f;

    [Header("Main Mix")]
    [SerializeField, Range(0f, 1f)] private float masterVolume = 1f;
    [SerializeField, Range(0f, 1f)] private float musicGroupVolume = 1f;
    [SerializeField, Range(0f, 1f)] private float sfxGroupVolume = 0.85f;
    [SerializeField, Range(0f, 1f)] private float uiGroupVolume = 0.70f;

    [Header("UI Volumes")]
    [SerializeField, Range(0f, 1f)] private float uiButtonClickVolume = 0.58f;
    [SerializeField, Range(0f, 1f)] private float uiUpgradePurchaseVolume = 0.85f;
    [SerializeField, Range(0f, 1f)] private float uiNotEnoughCoinsVolume = 0.82f;

    [Header("Music Clips")]
    [SerializeField] private AudioClip musicMenu;
    [SerializeField] private AudioClip musicLevel;

    [Header("Music Base Volumes")]
    [SerializeField, Range(0f, 1f)] private float menuMusicVolume = 0.26f;
    [SerializeField, Range(0f, 1f)] private float levelMusicVolume = 0.32f;

    [Header("Player Clips")]
    [SerializeField] private AudioClip playerEngineIdleLoop;
    [SerializeField] private AudioClip playerEngineBoostLoop;
    [SerializeField] private AudioClip[] playerShot01;
    [SerializeField] private AudioClip[] playerBulletHit;
    [SerializeField] private AudioClip playerLaserFire;
    [SerializeField] private AudioClip playerDamage;
    [SerializeField] private AudioClip playerUltReady;

    [Header("Player Volumes")]
    [SerializeField, Range(0f, 1f)] private float playerEngineIdleVolume = 0.13f;
    [SerializeField, Range(0f, 1f)] private float playerEngineBoostVolume = 0.22f;
    /// <summary>
    /// While boosting, the idle layer plays at idle volume times this, for example 0.13 * 0.30 =
    /// 0.039, under the boost layer.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float playerEngineIdleDuringBoostMultiplier = 0.30f;
    /// <summary>
    /// The boost source eases toward this pitch every frame, while the idle source eases toward 1.
    /// </summary>
    [SerializeField, Range(0.5f, 2f)] private float playerEngineBoostPitch = 1.16f;
    [SerializeField, Range(0f, 1f)] private float playerShotVolume = 0.42f;
    [SerializeField, Range(0f, 1f)] private float playerBulletHitVolume = 0.45f;
    [SerializeField, Range(0f, 1f)] private float playerLaserVolume = 0.72f;
    [SerializeField, Range(0f, 1f)] private float playerDamageVolume = 0.72f;
    [SerializeField, Range(0f, 1f)] private float playerUltReadyVolume = 0.58f;

    [Header("Explosion Clips")]
    [SerializeField] private AudioClip explosionSmall;
    [SerializeField] private AudioClip explosionMedium;
    [SerializeField] private AudioClip explosionBig;

    [Header("Explosion Volumes")]
    [SerializeField, Range(0f, 1f)] private float explosionSmallVolume = 0.68f;
    [SerializeField, Range(0f, 1f)] private float explosionMediumVolume = 0.82f;
    [SerializeField, Range(0f, 1f)] private float explosionBigVolume = 0.95f;

    [Header("Enemy Clips")]
    [SerializeField] private AudioClip[] enemyShot;
    [SerializeField] private AudioClip enemyLaser;
    [SerializeField] private AudioClip enemyActivationGeneric;
    [SerializeField] private AudioClip turretActivation;
    [SerializeField] private AudioClip escalatorOpen;
    [SerializeField] private AudioClip enemyIdleLoop;

    [Header("Enemy Volumes")]
    [SerializeField, Range(0f, 1f)] private float enemyShotVolume = 0.38f;
    [SerializeField, Range(0f, 1f)] private float enemyLaserVolume = 0.70f;
    [SerializeField, Range(0f, 1f)] private float enemyActivationVolume = 0.50f;
    [SerializeField, Range(0f, 1f)] private float turretActivationVolume = 0.58f;
    [SerializeField, Range(0f, 1f)] private float escalatorOpenVolume = 0.60f;
    [SerializeField, Range(0f, 1f)] private float enemyIdleVolume = 0.075f;
    [SerializeField, Range(0f, 1f)] private float enemyBulletWallImpactVolume = 0.28f;

    [Header("Mine Clips")]
    [SerializeField] private AudioClip mineBeep;

    [Header("Mine Volumes")]
    [SerializeField, Range(0f, 1f)] private float mineBeepVolume = 0.12f;

    [Header("Mine Spatial Audio")]
    [SerializeField, Range(0f, 1f)] private float mineBeepSpatialBlend = 1f;
    /// <summary>
    /// PlaySfxAtPosition raises the minimum to at least 0.1 and keeps the maximum at least 0.1
    /// above the minimum.
    /// </summary>
    [SerializeField] private float mineBeepMinDistance = 0.8f;
    [SerializeField] private float mineBeepMaxDistance = 6f;

    [Header("UI Clips")]
    [SerializeField] private AudioClip uiButtonClick;
    [SerializeField] private AudioClip uiUpgradePurchase;
    [SerializeField] private AudioClip uiNotEnoughCoins;

    [Header("Pitch Randomization")]
    [SerializeField] private Vector2 playerShotPitch = new Vector2(0.96f, 1.04f);
    [SerializeField] private Vector2 hitPitch = new Vector2(0.94f, 1.06f);
    [SerializeField] private Vector2 enemyShotPitch = new Vector2(0.95f, 1.05f);
    [SerializeField] private Vector2 explosionPitch = new Vector2(0.92f, 1.04f);
    [SerializeField] private Vector2 uiPitch = new Vector2(0.98f, 1.02f);

    [Header("Fade Settings")]
    [SerializeField] private float musicFadeTime = 0.45f;
    /// <summary>
    /// Both speeds are units per real second for MoveTowards; at 3.5 the boost layer goes from 0 to
    /// 0.22 in about 0.063 seconds.
    /// </summary>
    [SerializeField] private float engineVolumeFadeSpeed = 3.5f;
    [SerializeField] private float enginePitchFadeSpeed = 3.5f;

    /// <summary>
    /// Filled by BuildSources; every non-looping one-shot is played on one of these.
    /// </summary>
    private readonly List<AudioSource> sfxPool = new List<AudioSource>();

    /// <summary>
    /// Only one enemy laser sound exists at a time, however many enemies fire; the coroutine handle
    /// refers to a fade-out still running and is cleared when it ends.
    /// </summary>
    private AudioSource enemyLaserSource;
    private Coroutine enemyLaserStopRoutine;

    private Transform sourceRoot;

    private AudioSource musicSource;
    private AudioSource playerEngineIdleSource;
    private AudioSource playerEngineBoostSource;
    private AudioSource playerLaserSource;
    private Coroutine playerLaserStopRoutine;

    /// <summary>
    /// Slot where the next search for a free pool source starts, always kept within 0..Count-1.
    /// </summary>
    private int sfxPoolIndex;

    private Coroutine musicRoutine;
    private GameMusicType currentMusicType = GameMusicType.None;

    /// <summary>
    /// Factor between 0 and 1 that the music coroutines animate; ApplyMusicOutput multiplies it
    /// into the music volume.
    /// </summary>
    private float musicFadeMultiplier = 1f;
    /// <summary>
    /// Base volume of the current track (menu or level setting), and 0 when music has been stopped.
    /// </summary>
    private float currentMusicBaseVolume = 0f;

    private bool musicMuted;
    private bool sfxMuted;

    /// <summary>
    /// Set only through the public engine methods or the debug keys, and read each frame by
    /// UpdatePlayerEngine.
    /// </summary>
    private bool playerEngineActive;
    private bool playerEngineBoosted;

    private void Awake()
    {
        // A second manager removes its whole GameObject, so the first instance and its sources
        // stay the only ones.
        if (I != null && I != this)
        {
            Destroy(gameObject);
            return;
        }

        I = this;

        if (dontDestroyOnLoad)
            DontDestroyOnLoad(gameObject);

        // Preferences load before the sources exist so that ApplyMusicOutput, which returns early
        // while musicSource is null, sees the saved mute state; at startup the base volume is 0,
        // so the music source stays silent until PlayMusic runs.
        LoadPrefs();
        BuildSources();
        ApplyMusicOutput();
    }

    private void Update()
    {
        // Runs even while the engine is inactive, so the fade-out and Stop after
        // SetPlayerEngineActive(false) still complete.
        UpdatePlayerEngine();

        if (debugHotkeys)
            HandleDebugHotkeys();
    }

    private void BuildSources()
    {
        // Each call makes a fresh root and fresh sources and points every source field at them.
        var root = new GameObject("GeneratedAudioSources");
        root.transform.SetParent(transform, false);
        sourceRoot = root.transform;

        musicSource = CreateChildSource("MusicSource", loop: true);
        playerEngineIdleSource = CreateChildSource("PlayerEngineIdleSource", loop: true);
        playerEngineBoostSource = CreateChildSource("PlayerEngineBoostSource", loop: true);
        playerLaserSource = CreateChildSource("PlayerLaserSource", loop: true);
        enemyLaserSource = CreateChildSource("EnemyLaserSource", loop: true);

        sfxPool.Clear();

        // For example, a pool size of 24 gives sources SfxSource_00 through SfxSource_23, and 2
        // gives four sources.
        int count = Mathf.Max(4, sfxPoolSize);
        for (int i = 0; i < count; i++)
        {
            sfxPool.Add(CreateChildSource($"SfxSource_{i:00}", loop: false));
        }
    }

    public void PlayEnemyBulletWallImpact(Vector3 worldPosition)
    {
        // Reuses the player bullet hit clips at a lower pitch of 0.78 to 0.92, three quarters 3D,
        // with linear falloff between 1 and 9 units.
        PlaySfxAtPosition(
            PickRandomClip(playerBulletHit),
            worldPosition,
            enemyBulletWallImpactVolume,
            new Vector2(0.78f, 0.92f),
            spatialBlend: 0.75f,
            minDistance: 1f,
            maxDistance: 9f
        );
    }

    /// <summary>
    /// Sources start silent, 2D and not playing; every caller sets clip and volume before Play.
    /// sourceRoot must already be assigned, as BuildSources does first.
    /// </summary>
    private AudioSource CreateChildSource(string sourceName, bool loop)
    {
        var go = new GameObject(sourceName);
        go.transform.SetParent(sourceRoot, false);

        var source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = loop;

        source.spatialBlend = 0f;
        source.volume = 0f;
        source.pitch = 1f;

        return source;
    }

    private void LoadPrefs()
    {
        // Any stored value other than 1, including a missing key, reads as unmuted.
        musicMuted = PlayerPrefs.GetInt(MusicMutedKey, 0) == 1;
        sfxMuted = PlayerPrefs.GetInt(SfxMutedKey, 0) == 1;
    }

    private void SavePrefs()
    {
        PlayerPrefs.SetInt(MusicMutedKey, musicMuted ? 1 : 0);
        PlayerPrefs.SetInt(SfxMutedKey, sfxMuted ? 1 : 0);
        // Writes the preferences to storage at once instead of waiting for the application to
        // quit.
        PlayerPrefs.Save();
    }

    public void ToggleMusicMuted()
    {
        SetMusicMuted(!musicMuted);
    }

    public void ToggleSfxMuted()
    {
        SetSfxMuted(!sfxMuted);
    }

    public void SetMusicMuted(bool muted)
    {
        musicMuted = muted;
        // The music source keeps playing at volume 0 while muted, so unmuting resumes wherever the
        // track has reached.
        SavePrefs();
        ApplyMusicOutput();
    }

    public void SetSfxMuted(bool muted)
    {
        sfxMuted = muted;
        SavePrefs();

        // Muting cuts pooled one-shots and both lasers with no fade. The engine loops are not
        // stopped here; UpdatePlayerEngine eases them to zero because the SFX multiplier becomes
        // 0. Unmuting restarts nothing.
        if (sfxMuted)
        {
            StopAllOneShots();
            StopPlayerLaserFire(0f);
            StopEnemyLaser(0f);
        }
    }

    public void SetMasterVolume(float value)
    {
        masterVolume = Mathf.Clamp01(value);
        ApplyMusicOutput();
    }

    public void SetMusicGroupVolume(float value)
    {
        musicGroupVolume = Mathf.Clamp01(value);
        ApplyMusicOutput();
    }

    /// <summary>
    /// No volume is pushed here: one-shots started later and the engine targets on the next frame
    /// pick up the new value, while playing laser loops and one-shots keep theirs.
    /// </summary>
    public void SetSfxGroupVolume(float value)
    {
        sfxGroupVolume = Mathf.Clamp01(value);
    }

    public float GetSfxVolumeMultiplier()
    {
        if (sfxMuted)
            return 0f;

        // With the defaults this is 1 * 0.85 = 0.85, which one-shots and loops multiply by their
        // own base volume.
        return Mathf.Clamp01(masterVolume * sfxGroupVolume);
    }

    /// <summary>
    /// UI sounds obey the SFX mute flag but use their own group volume, 1 * 0.70 = 0.70 by default.
    /// </summary>
    private float GetUiVolumeMultiplier()
    {
        if (sfxMuted)
            return 0f;

        return Mathf.Clamp01(masterVolume * uiGroupVolume);
    }

    private float GetMusicVolumeMultiplier()
    {
        if (musicMuted)
            return 0f;

        return Mathf.Clamp01(masterVolume * musicGroupVolume);
    }

    private void StopAllOneShots()
    {
        for (int i = 0; i < sfxPool.Count; i++)
            sfxPool[i].Stop();
    }

    public void PlayMenuMusic()
    {
        PlayMusic(GameMusicType.Menu, musicFadeTime);
    }

    public void PlayLevelMusic()
    {
        PlayMusic(GameMusicType.Level, musicFadeTime);
    }

    /// <summary>
    /// A missing clip only logs a warning and leaves current music alone. Otherwise any running
    /// switch or stop coroutine is cancelled first, so only one routine drives the fade multiplier.
    /// </summary>
    public void PlayMusic(GameMusicType musicType, float fadeTime = 0.45f)
    {
        var clip = GetMusicClip(musicType);

        if (clip == null)
        {
            Debug.LogWarning($"[GameAudioManager] Missing music clip for: {musicType}");
            return;
        }

        float nextBaseVolume = GetMusicBaseVolume(musicType);

        if (musicRoutine != null)
            StopCoroutine(musicRoutine);

        // The new routine starts from whatever the multiplier has reached, so an interrupted fade
        // continues from its partial level without jumping.
        musicRoutine = StartCoroutine(SwitchMusicRoutine(clip, musicType, nextBaseVolume, fadeTime));
    }

    public void StopMusic(float fadeTime = 0.35f)
    {
        if (musicRoutine != null)
            StopCoroutine(musicRoutine);

        // Runs even when nothing is playing; the fade then works on a silent source before the
        // reset.
        musicRoutine = StartCoroutine(StopMusicRoutine(fadeTime));
    }

    /// <summary>
    /// None and any other value return null, so PlayMusic(None) only logs a warning.
    /// </summary>
    private AudioClip GetMusicClip(GameMusicType musicType)
    {
        switch (musicType)
        {
            case GameMusicType.Menu:
                return musicMenu;

            case GameMusicType.Level:
                return musicLevel;

            default:
                return null;
        }
    }

    private float GetMusicBaseVolume(GameMusicType musicType)
    {
        switch (musicType)
        {
            case GameMusicType.Menu:
                return menuMusicVolume;

            case GameMusicType.Level:
                return levelMusicVolume;

            default:
                return 0f;
        }
    }

    private IEnumerator SwitchMusicRoutine(AudioClip nextClip, GameMusicType nextType, float nextBaseVolume, float fadeTime)
    {
        // The same clip already playing is not restarted: the type and base volume are updated,
        // and the multiplier fades back to 1 from its current value, for example 0.4 up to 1 after
        // an interrupted stop.
        if (musicSource.clip == nextClip && musicSource.isPlaying)
        {
            currentMusicType = nextType;
            currentMusicBaseVolume = nextBaseVolume;

            yield return FadeMusicMultiplierTo(1f, fadeTime);
            yield break;
        }

        // The old track fades out at its old base volume before the clip is swapped, which gives a
        // fade-out then fade-in, not an overlap.
        if (musicSource.isPlaying)
            yield return FadeMusicMultiplierTo(0f, fadeTime);

        currentMusicType = nextType;
        currentMusicBaseVolume = nextBaseVolume;
        // The multiplier is set to 0 before Play, so the new clip starts silent instead of at the
        // previous level.
        musicFadeMultiplier = 0f;

        musicSource.clip = nextClip;
        musicSource.loop = true;
        musicSource.Play();

        ApplyMusicOutput();

        yield return FadeMusicMultiplierTo(1f, fadeTime);
    }

    private IEnumerator StopMusicRoutine(float fadeTime)
    {
        // After the fade the multiplier resets to 1, but the base volume of 0 keeps the source
        // silent until the next PlayMusic sets both again.
        yield return FadeMusicMultiplierTo(0f, fadeTime);

        musicSource.Stop();
        musicSource.clip = null;

        currentMusicType = GameMusicType.None;
        currentMusicBaseVolume = 0f;
        musicFadeMultiplier = 1f;

        ApplyMusicOutput();
    }

    /// <summary>
    /// Linear fade over real seconds: unscaledDeltaTime keeps it moving while Time.timeScale is 0.
    /// Example: from 1 to 0 over 0.45 s, after 0.15 s t is 0.333 and the multiplier is 0.667. A
    /// duration of 0 or less jumps straight to the target.
    /// </summary>
    private IEnumerator FadeMusicMultiplierTo(float target, float duration)
    {
        float start = musicFadeMultiplier;

        if (duration <= 0f)
        {
            musicFadeMultiplier = target;
            ApplyMusicOutput();
            yield break;
        }

        float timer = 0f;

        while (timer < duration)
        {
            timer += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(timer / duration);

            musicFadeMultiplier = Mathf.Lerp(start, target, t);
            ApplyMusicOutput();
            yield return null;
        }

        // Lands exactly on the target, since the last Lerp can stop just short of it.
        musicFadeMultiplier = target;
        ApplyMusicOutput();
    }

    private void ApplyMusicOutput()
    {
        if (musicSource == null)
            return;

        // Example: level base 0.32 * master 1 * group 1 * fade 0.5 gives 0.16; a music mute makes
        // the first factor, and so the whole volume, 0.
        musicSource.volume = Mathf.Clamp01(
            GetMusicVolumeMultiplier() *
            currentMusicBaseVolume *
            musicFadeMultiplier
        );
    }

    /// <summary>
    /// Activating starts both layers at once. Deactivating only clears the flag, and
    /// UpdatePlayerEngine then fades the layers out and stops them.
    /// </summary>
    public void SetPlayerEngineActive(bool active)
    {
        playerEngineActive = active;

        if (playerEngineActive)
            EnsurePlayerEngineSourcesPlaying();
    }

    /// <summary>
    /// The new boost state takes effect through the per-frame volume easing, not here.
    /// </summary>
    public void SetPlayerEngineBoost(bool boosted)
    {
        playerEngineBoosted = boosted;

        if (playerEngineActive)
            EnsurePlayerEngineSourcesPlaying();
    }

    public void StopPlayerEngine()
    {
        SetPlayerEngineActive(false);
    }

    private void EnsurePlayerEngineSourcesPlaying()
    {
        // Without an idle clip nothing starts. If the boost clip is missing, the idle clip plays
        // on the boost source at the boost pitch.
        if (playerEngineIdleLoop == null)
            return;

        AudioClip boostClip = playerEngineBoostLoop != null
            ? playerEngineBoostLoop
            : playerEngineIdleLoop;

        if (playerEngineIdleSource.clip != playerEngineIdleLoop)
            playerEngineIdleSource.clip = playerEngineIdleLoop;

        if (playerEngineBoostSource.clip != boostClip)
            playerEngineBoostSource.clip = boostClip;

        playerEngineIdleSource.loop = true;
        playerEngineBoostSource.loop = true;

        // Both layers keep running while active; boost on and off only moves volumes, so the
        // switch is a crossfade, not a restart.
        if (!playerEngineIdleSource.isPlaying)
            playerEngineIdleSource.Play();

        if (!playerEngineBoostSource.isPlaying)
            playerEngineBoostSource.Play();
    }

    /// <summary>
    /// Called every frame: targets come from the active and boost flags, and the current volumes
    /// and pitches step toward them at the set fade speeds.
    /// </summary>
    private void UpdatePlayerEngine()
    {
        if (playerEngineIdleSource == null || playerEngineBoostSource == null)
            return;

        if (playerEngineActive)
            EnsurePlayerEngineSourcesPlaying();

        float idleTargetVolume = 0f;
        float boostTargetVolume = 0f;

        if (playerEngineActive && playerEngineIdleLoop != null)
        {
            if (playerEngineBoosted)
            {
                idleTargetVolume = playerEngineIdleVolume * playerEngineIdleDuringBoostMultiplier;
                boostTargetVolume = playerEngineBoostVolume;
            }
            else
            {
                idleTargetVolume = playerEngineIdleVolume;
                boostTargetVolume = 0f;
            }
        }

        // Targets are scaled by the SFX multiplier, so muting or a zero master volume fades the
        // engine to silence.
        float idleFinalTarget = GetSfxVolumeMultiplier() * idleTargetVolume;
        float boostFinalTarget = GetSfxVolumeMultiplier() * boostTargetVolume;

        // MoveTowards limits the change per frame: at speed 3.5 and a 0.016 s frame, volume moves
        // by at most 0.056.
        playerEngineIdleSource.volume = Mathf.MoveTowards(
            playerEngineIdleSource.volume,
            idleFinalTarget,
            engineVolumeFadeSpeed * Time.unscaledDeltaTime
        );

        playerEngineBoostSource.volume = Mathf.MoveTowards(
            playerEngineBoostSource.volume,
            boostFinalTarget,
            engineVolumeFadeSpeed * Time.unscaledDeltaTime
        );

        // Pitches ease regardless of state; sources start at pitch 1, so the boost layer climbs to
        // 1.16 in about 0.046 seconds.
        playerEngineIdleSource.pitch = Mathf.MoveTowards(
            playerEngineIdleSource.pitch,
            1f,
            enginePitchFadeSpeed * Time.unscaledDeltaTime
        );

        playerEngineBoostSource.pitch = Mathf.MoveTowards(
            playerEngineBoostSource.pitch,
            playerEngineBoostPitch,
            enginePitchFadeSpeed * Time.unscaledDeltaTime
        );

        // A layer stops only once the engine is inactive and its volume has dropped below 0.001.
        // An active engine that is muted keeps playing at zero volume.
        if (!playerEngineActive)
        {
            if (playerEngineIdleSource.volume <= 0.001f && playerEngineIdleSource.isPlaying)
                playerEngineIdleSource.Stop();

            if (playerEngineBoostSource.volume <= 0.001f && playerEngineBoostSource.isPlaying)
                playerEngineBoostSource.Stop();
        }
    }

    /// <summary>
    /// PickRandomClip returns null when no clip is assigned, and PlaySfx2D then plays nothing.
    /// </summary>
    public void PlayPlayerShot()
    {
        PlaySfx2D(
            PickRandomClip(playerShot01),
            playerShotVolume,
            playerShotPitch
        );
    }

    public void PlayPlayerBulletHit()
    {
        PlaySfx2D(
            PickRandomClip(playerBulletHit),
            playerBulletHitVolume,
            hitPitch
        );
    }

    /// <summary>
    /// Cancels a pending fade-out first, so that fade cannot stop the loop restarted here. Each
    /// call restarts the clip from its start, and the volume is set once here, so later master or
    /// group changes do not reach a laser already playing.
    /// </summary>
    public void PlayPlayerLaserFire()
    {
        if (playerLaserFire == null || sfxMuted)
            return;

        if (playerLaserStopRoutine != null)
        {
            StopCoroutine(playerLaserStopRoutine);
            playerLaserStopRoutine = null;
        }

        if (playerLaserSource == null)
            return;

        playerLaserSource.Stop();
        playerLaserSource.clip = playerLaserFire;
        playerLaserSource.loop = true;
        playerLaserSource.spatialBlend = 0f;
        playerLaserSource.pitch = 1f;

        playerLaserSource.volume = Mathf.Clamp01(
            GetSfxVolumeMultiplier() *
            playerLaserVolume
        );

        playerLaserSource.Play();
    }

    /// <summary>
    /// Starts a fade even when the laser is silent; a new call replaces any fade already running.
    /// </summary>
    public void StopPlayerLaserFire(float fadeTime = 0.08f)
    {
        if (playerLaserSource == null)
            return;

        if (playerLaserStopRoutine != null)
            StopCoroutine(playerLaserStopRoutine);

        playerLaserStopRoutine = StartCoroutine(StopPlayerLaserFireRoutine(fadeTime));
    }

    private IEnumerator StopPlayerLaserFireRoutine(float fadeTime)
    {
        if (playerLaserSource == null)
            yield break;

        // The fade starts from the current volume, whatever PlayPlayerLaserFire set.
        float startVolume = playerLaserSource.volume;

        // A zero fade stops at once and leaves the volume as it was; the next PlayPlayerLaserFire
        // sets a new one.
        if (fadeTime <= 0f)
        {
            playerLaserSource.Stop();
            playerLaserSource.clip = null;
            playerLaserStopRoutine = null;
            yield break;
        }

        float timer = 0f;

        while (timer < fadeTime)
        {
            timer += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(timer / fadeTime);

            // Example: start 0.85 * 0.72 = 0.612 with default mix; halfway through an 0.08 s fade
            // the volume is 0.306.
            playerLaserSource.volume = Mathf.Lerp(startVolume, 0f, t);
            yield return null;
        }

        playerLaserSource.Stop();
        playerLaserSource.clip = null;
        playerLaserSource.volume = 0f;
        // Clearing the handle marks that no fade is pending, so a later Play does not try to stop
        // a finished routine.
        playerLaserStopRoutine = null;
    }

    public void PlayPlayerDamage()
    {
        PlaySfx2D(
            playerDamage,
            playerDamageVolume,
            new Vector2(0.98f, 1.02f)
        );
    }

    public void PlayPlayerUltReady()
    {
        // An equal range of 1 to 1 always gives pitch exactly 1.
        PlaySfx2D(
            playerUltReady,
            playerUltReadyVolume,
            new Vector2(1f, 1f)
        );
    }

    public void PlayEnemyShot()
    {
        PlaySfx2D(
            PickEnemyShotClip(),
            enemyShotVolume,
            enemyShotPitch
        );
    }

    /// <summary>
    /// Works like the player laser on its own dedicated source: a second call from any enemy
    /// restarts the same sound instead of layering another.
    /// </summary>
    public void PlayEnemyLaser()
    {
        if (enemyLaser == null || sfxMuted)
            return;

        if (enemyLaserStopRoutine != null)
        {
            StopCoroutine(enemyLaserStopRoutine);
            enemyLaserStopRoutine = null;
        }

        if (enemyLaserSource == null)
            return;

        enemyLaserSource.Stop();
        enemyLaserSource.clip = enemyLaser;
        enemyLaserSource.loop = true;
        enemyLaserSource.spatialBlend = 0f;
        enemyLaserSource.pitch = 1f;

        enemyLaserSource.volume = Mathf.Clamp01(
            GetSfxVolumeMultiplier() *
            enemyLaserVolume
        );

        enemyLaserSource.Play();
    }

    public void StopEnemyLaser(float fadeTime = 0.08f)
    {
        if (enemyLaserSource == null)
            return;

        if (enemyLaserStopRoutine != null)
            StopCoroutine(enemyLaserStopRoutine);

        enemyLaserStopRoutine = StartCoroutine(StopEnemyLaserRoutine(fadeTime));
    }

    private IEnumerator StopEnemyLaserRoutine(float fadeTime)
    {
        if (enemyLaserSource == null)
            yield break;

        float startVolume = enemyLaserSource.volume;

        if (fadeTime <= 0f)
        {
            enemyLaserSource.Stop();
            enemyLaserSource.clip = null;
            enemyLaserStopRoutine = null;
            yield break;
        }

        float timer = 0f;

        while (timer < fadeTime)
        {
            timer += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(timer / fadeTime);

            enemyLaserSource.volume = Mathf.Lerp(startVolume, 0f, t);
            yield return null;
        }

        enemyLaserSource.Stop();
        enemyLaserSource.clip = null;
        enemyLaserSource.volume = 0f;
        enemyLaserStopRoutine = null;
    }

    public void PlayEnemyActivationGeneric()
    {
        PlaySfx2D(
            enemyActivationGeneric,
            enemyActivationVolume,
            new Vector2(0.96f, 1.04f)
        );
    }

    public void PlayTurretActivation()
    {
        PlaySfx2D(
            turretActivation,
            turretActivationVolume,
            new Vector2(0.98f, 1.02f)
        );
    }

    public void PlayEscalatorOpen()
    {
        PlaySfx2D(
            escalatorOpen,
            escalatorOpenVolume,
            new Vector2(0.98f, 1.02f)
        );
    }

    /// <summary>
    /// Enemies that give no character get the Shooter settings.
    /// </summary>
    public GameAudioLoop CreateEnemyIdleLoop(GameObject owner)
    {
        return CreateEnemyIdleLoop(owner, EnemyAudioCharacter.Shooter);
    }

    /// <summary>
    /// Scales the shared idle clip per character and draws a random pitch for each loop created, so
    /// two enemies of one kind usually differ. Example: Boss gets 0.075 * 2.40 = 0.18 volume, pitch
    /// 0.48 to 0.60 and 24 units of range. A character with no case here keeps the base volume,
    /// pitch 1, blend 0.55 and range 14.
    /// </summary>
    public GameAudioLoop CreateEnemyIdleLoop(GameObject owner, EnemyAudioCharacter character)
    {
        float volume = enemyIdleVolume;
        float pitch = 1f;
        float spatialBlend = 0.55f;
        float maxDistance = 14f;

        switch (character)
        {
            case EnemyAudioCharacter.Drone:
                volume = enemyIdleVolume * 0.65f;
                pitch = Random.Range(1.16f, 1.28f);
                spatialBlend = 0.55f;
                maxDistance = 10f;
                break;

            case EnemyAudioCharacter.Shooter:
                volume = enemyIdleVolume * 0.85f;
                pitch = Random.Range(1.00f, 1.10f);
                spatialBlend = 0.55f;
                maxDistance = 12f;
                break;

            case EnemyAudioCharacter.Armed:
                volume = enemyIdleVolume * 1.15f;
                pitch = Random.Range(0.88f, 0.97f);
                spatialBlend = 0.60f;
                maxDistance = 14f;
                break;

            case EnemyAudioCharacter.Escalator:
                volume = enemyIdleVolume * 1.20f;
                pitch = Random.Range(0.78f, 0.88f);
                spatialBlend = 0.60f;
                maxDistance = 14f;
                break;

            case EnemyAudioCharacter.Turret:
                volume = enemyIdleVolume * 0.75f;
                pitch = Random.Range(0.72f, 0.82f);
                spatialBlend = 0.70f;
                maxDistance = 11f;
                break;

            case EnemyAudioCharacter.Elite:
                volume = enemyIdleVolume * 1.55f;
                pitch = Random.Range(0.68f, 0.78f);
                spatialBlend = 0.65f;
                maxDistance = 16f;
                break;

            case EnemyAudioCharacter.MiniBoss:
                volume = enemyIdleVolume * 2.10f;
                pitch = Random.Range(0.56f, 0.66f);
                spatialBlend = 0.65f;
                maxDistance = 20f;
                break;

            case EnemyAudioCharacter.Boss:
                volume = enemyIdleVolume * 2.40f;
                pitch = Random.Range(0.48f, 0.60f);
                spatialBlend = 0.65f;
                maxDistance = 24f;
                break;
        }

        // Returns null if no idle clip is assigned; the loop obeys the SFX mute and plays on start
        // with default settings.
        return CreateLoop(
            owner,
            enemyIdleLoop,
            volume,
            pitch,
            true,
            spatialBlend,
            maxDistance
        );
    }
    /// <summary>
    /// The pitch is fixed, not random; a multiplier above 1 can raise the base volume, but the
    /// final volume is clamped to 1.
    /// </summary>
    public void PlayMineBeep(float pitch = 1f, float volumeMultiplier = 1f)
    {
        PlaySfx2D(
            mineBeep,
            mineBeepVolume * volumeMultiplier,
            new Vector2(pitch, pitch)
        );
    }

    public void PlayMineBeepAt(Vector3 worldPosition, float pitch = 1f, float volumeMultiplier = 1f)
    {
        PlaySfxAtPosition(
            mineBeep,
            worldPosition,
            mineBeepVolume * volumeMultiplier,
            new Vector2(pitch, pitch),
            mineBeepSpatialBlend,
            mineBeepMinDistance,
            mineBeepMaxDistance
        );
    }

    /// <summary>
    /// Moves a pooled source to a world point with linear falloff. Distances are corrected so that
    /// min is at least 0.1 and max at least min + 0.1; min 0 and max 0 become 0.1 and 0.2. These
    /// settings stay on the source until PlaySfx2D or PlayUi2D reset them.
    /// </summary>
    private void PlaySfxAtPosition(
        AudioClip clip,
        Vector3 worldPosition,
        float baseVolume,
        Vector2 pitchRange,
        float spatialBlend,
        float minDistance,
        float maxDistance)
    {
        if (clip == null || sfxMuted)
            return;

        var source = GetFreeSfxSource();
        source.Stop();
        // Sets the world position; the 2D methods put the source back at local zero under its
        // root.
        source.transform.position = worldPosition;
        source.clip = clip;
        source.loop = false;
        source.spatialBlend = Mathf.Clamp01(spatialBlend);
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = Mathf.Max(0.1f, minDistance);
        source.maxDistance = Mathf.Max(source.minDistance + 0.1f, maxDistance);
        source.pitch = Random.Range(pitchRange.x, pitchRange.y);
        source.volume = Mathf.Clamp01(
            GetSfxVolumeMultiplier() *
            baseVolume
        );

        source.Play();
    }

    /// <summary>
    /// Sizes without a case here play nothing.
    /// </summary>
    public void PlayExplosion(ExplosionSize size)
    {
        switch (size)
        {
            case ExplosionSize.Small:
                PlayExplosionSmall();
                break;

            case ExplosionSize.Medium:
                PlayExplosionMedium();
                break;

            case ExplosionSize.Big:
                PlayExplosionBig();
                break;
        }
    }

    public void PlayExplosionSmall()
    {
        PlaySfx2D(
            explosionSmall,
            explosionSmallVolume,
            explosionPitch
        );
    }

    public void PlayExplosionMedium()
    {
        PlaySfx2D(
            explosionMedium,
            explosionMediumVolume,
            explosionPitch
        );
    }

    public void PlayExplosionBig()
    {
        PlaySfx2D(
            explosionBig,
            explosionBigVolume,
            explosionPitch
        );
    }

    public void PlayUIClick()
    {
        PlayUi2D(
            uiButtonClick,
            uiButtonClickVolume,
            uiPitch
        );
    }

    public void PlayUIButtonClick()
    {
        PlayUIClick();
    }

    public void PlayUIUpgradePurchase()
    {
        PlayUi2D(
            uiUpgradePurchase,
            uiUpgradePurchaseVolume,
            new Vector2(0.98f, 1.02f)
        );
    }

    public void PlayUINotEnoughCoins()
    {
        PlayUi2D(
            uiNotEnoughCoins,
            uiNotEnoughCoinsVolume,
            new Vector2(0.98f, 1.02f)
        );
    }

    /// <summary>
    /// Returns null for a missing clip. Otherwise a new object is parented to the owner at local
    /// zero, so the loop follows the owner and is destroyed along with it. All settings are passed
    /// to Init unchanged.
    /// </summary>
    public GameAudioLoop CreateLoop(
        GameObject owner,
        AudioClip clip,
        float baseVolume,
        float pitch = 1f,
        bool useSfxMute = true,
        float spatialBlend = 0f,
        float maxDistance = 16f,
        bool playOnStart = true,
        bool destroyObjectOnStop = false)
    {
        if (clip == null)
            return null;

        GameObject loopObject = new GameObject("AudioLoop_" + clip.name);

        if (owner != null)
        {
            loopObject.transform.SetParent(owner.transform, false);
            loopObject.transform.localPosition = Vector3.zero;
        }
        else
        {
            // With no owner the loop hangs under this manager and lives as long as it does, across
            // scene loads when dontDestroyOnLoad is on.
            loopObject.transform.SetParent(transform, false);
            loopObject.transform.localPosition = Vector3.zero;
        }

        GameAudioLoop loop = loopObject.AddComponent<GameAudioLoop>();

        loop.Init(
            this,
            clip,
            baseVolume,
            pitch,
            useSfxMute,
            spatialBlend,
            maxDistance,
            playOnStart,
            destroyObjectOnStop
        );

        return loop;
    }

    /// <summary>
    /// Resets position, rolloff, distances and blend, since a positional play may have left other
    /// values on the same pooled source.
    /// </summary>
    private void PlaySfx2D(AudioClip clip, float baseVolume, Vector2 pitchRange)
    {
        if (clip == null || sfxMuted)
            return;

        var source = GetFreeSfxSource();
        source.Stop();

        source.transform.localPosition = Vector3.zero;

        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.minDistance = 1f;
        source.maxDistance = 500f;

        source.clip = clip;
        source.loop = false;
        source.spatialBlend = 0f;
        source.pitch = Random.Range(pitchRange.x, pitchRange.y);

        source.volume = Mathf.Clamp01(
            GetSfxVolumeMultiplier() *
            baseVolume
        );

        source.Play();
    }

    /// <summary>
    /// Same as PlaySfx2D, except the volume uses the UI multiplier instead of the SFX one.
    /// </summary>
    private void PlayUi2D(AudioClip clip, float baseVolume, Vector2 pitchRange)
    {
        if (clip == null || sfxMuted)
            return;

        var source = GetFreeSfxSource();
        source.Stop();

        source.transform.localPosition = Vector3.zero;

        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.minDistance = 1f;
        source.maxDistance = 500f;

        source.clip = clip;
        source.loop = false;
        source.spatialBlend = 0f;
        source.pitch = Random.Range(pitchRange.x, pitchRange.y);

        source.volume = Mathf.Clamp01(
            GetUiVolumeMultiplier() *
            baseVolume
        );

        source.Play();
    }

    /// <summary>
    /// Round-robin search from the cursor for a source that is not playing. Example: 4 sources,
    /// cursor 2, sources 2 and 3 busy, 0 free: returns 0 and moves the cursor to 1. If every source
    /// is busy, the one at the cursor is cut off and reused.
    /// </summary>
    private AudioSource GetFreeSfxSource()
    {
        // The pool is only empty if BuildSources has not run yet.
        if (sfxPool.Count == 0)
            BuildSources();

        for (int i = 0; i < sfxPool.Count; i++)
        {
            int index = (sfxPoolIndex + i) % sfxPool.Count;

            if (!sfxPool[index].isPlaying)
            {
                sfxPoolIndex = (index + 1) % sfxPool.Count;
                return sfxPool[index];
            }
        }

        // All sources are busy, so the sound at the cursor is cut short to make room for the new
        // one.
        var fallback = sfxPool[sfxPoolIndex];
        sfxPoolIndex = (sfxPoolIndex + 1) % sfxPool.Count;
        fallback.Stop();
        return fallback;
    }

    /// <summary>
    /// Uniform choice among non-null entries: the first pass counts them, the second returns the
    /// chosen one. Example: [A, null, B] gives a count of 2; a draw of 1 skips A and the null and
    /// returns B.
    /// </summary>
    private AudioClip PickRandomClip(AudioClip[] clips)
    {
        if (clips == null || clips.Length == 0)
            return null;

        int count = 0;

        for (int i = 0; i < clips.Length; i++)
        {
            if (clips[i] != null)
                count++;
        }

        if (count == 0)
            return null;

        int chosenIndex = Random.Range(0, count);
        int validIndex = 0;

        for (int i = 0; i < clips.Length; i++)
        {
            if (clips[i] == null)
                continue;

            if (validIndex == chosenIndex)
                return clips[i];

            validIndex++;
        }

        return null;
    }

    /// <summary>
    /// Weighted choice: element 0 wins with probability enemyShotFirstChance, otherwise one of the
    /// other non-null entries is drawn uniformly. Example: [A, B, C] at 0.68 gives A 68%, B 16% and
    /// C 16%. With only A assigned, A always plays, through anyValidClip.
    /// </summary>
    private AudioClip PickEnemyShotClip()
    {
        if (enemyShot == null || enemyShot.Length == 0)
            return null;

        AudioClip anyValidClip = null;

        for (int i = 0; i < enemyShot.Length; i++)
        {
            if (enemyShot[i] != null)
            {
                anyValidClip = enemyShot[i];
                break;
            }
        }

        if (anyValidClip == null)
            return null;

        // When element 0 is null this check never passes, and every shot goes to the uniform draw
        // among the other entries.
        if (enemyShot[0] != null && Random.value < enemyShotFirstChance)
            return enemyShot[0];

        int optionalCount = 0;

        for (int i = 1; i < enemyShot.Length; i++)
        {
            if (enemyShot[i] != null)
                optionalCount++;
        }

        if (optionalCount == 0)
            return anyValidClip;

        int chosenIndex = Random.Range(0, optionalCount);
        int validIndex = 0;

        for (int i = 1; i < enemyShot.Length; i++)
        {
            if (enemyShot[i] == null)
                continue;

            if (validIndex == chosenIndex)
                return enemyShot[i];

            validIndex++;
        }

        return anyValidClip;
    }

    /// <summary>
    /// Uses the legacy Input class. F8 and F9 flip the engine flags, and Alpha0 toggles the SFX
    /// mute, which is also saved to PlayerPrefs.
    /// </summary>
    private void HandleDebugHotkeys()
    {
        if (Input.GetKeyDown(KeyCode.F6))
            PlayMenuMusic();

        if (Input.GetKeyDown(KeyCode.F7))
            PlayLevelMusic();

        if (Input.GetKeyDown(KeyCode.F8))
            SetPlayerEngineActive(!playerEngineActive);

        if (Input.GetKeyDown(KeyCode.F9))
            SetPlayerEngineBoost(!playerEngineBoosted);

        if (Input.GetKeyDown(KeyCode.Alpha6))
            PlayPlayerShot();

        if (Input.GetKeyDown(KeyCode.Alpha7))
            PlayEnemyShot();

        if (Input.GetKeyDown(KeyCode.Alpha8))
            PlayExplosionMedium();

        if (Input.GetKeyDown(KeyCode.Alpha9))
            PlayMineBeep();

        if (Input.GetKeyDown(KeyCode.Alpha0))
            ToggleSfxMuted();
    }
}
